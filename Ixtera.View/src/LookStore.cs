using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Ixtera.View
{
    /// Looks on disk, where an editor SAVE lands. The game reads
    /// Assets/Resources/Looks (baked into the build); the editor writes
    /// that folder directly, so a Save in Play Mode is on disk at once —
    /// no rebuild. A build's own play folder is the fallback, where there
    /// is no source tree to write into.
    public static class LookStore
    {
        /// <summary>
        /// The resolved folder, cached on first read, so the existence test below runs once per
        /// session.
        /// </summary>
        static string folder;
        public static string Folder
        {
            get
            {
                if (folder != null) return folder;
                // The editor reads AND writes Assets/Resources/Looks — the
                // same folder a build bakes in. A build's Application
                // .dataPath is Builds/<name>/<exe>_Data, so three levels up
                // is the folder that holds the unity/ project.
                var source = Application.isEditor
                    ? Path.Combine(Application.dataPath, "Resources", "Looks")
                    : Path.GetFullPath(Path.Combine(Application.dataPath, "..", "..", "..",
                                                    "unity", "Assets", "Resources", "Looks"));
                // Only the parent has to exist: the Looks folder itself may be missing and is made
                // by Save. With no source tree on disk, writes go to the per-user data folder.
                folder = Directory.Exists(Path.GetDirectoryName(source))
                    ? source
                    : Path.Combine(Application.persistentDataPath, "Looks");
                return folder;
            }
        }

        static Dictionary<string, LookDesign> all;

        static void Load()
        {
            // Built once; Reload drops it so the next read rebuilds from both sources.
            if (all != null) return;
            // Baked assets load first and disk files second, so a file on disk with the same id
            // replaces the baked one.
            all = new Dictionary<string, LookDesign>();

            // Baked into the build — every player shares the class defaults.
            foreach (var a in Resources.LoadAll<TextAsset>("Looks")) Add(a.text);

            // Editor saves take priority over the baked file until a rebuild.
            if (Directory.Exists(Folder))
                foreach (var f in Directory.GetFiles(Folder, "*.json")) Add(File.ReadAllText(f));
        }

        /// <summary>
        /// One design by id; a later Add with the same id overwrites. Bad JSON is logged and
        /// skipped so one broken file does not stop the rest from loading.
        /// </summary>
        static void Add(string json)
        {
            try
            {
                var d = JsonUtility.FromJson<LookDesign>(json);
                // A design with no id cannot be looked up, so it is dropped.
                if (d != null && !string.IsNullOrEmpty(d.id)) all[d.id] = d;
            }
            catch (Exception e) { Debug.LogWarning($"[Ixtera] look: {e.Message}"); }
        }

        /// Bumped on every save and reload, so the character sheet knows its
        /// preview been cooked against an old look.
        public static int Version { get; private set; }

        /// <summary>
        /// Null for a null or unknown id; never throws on a miss.
        /// </summary>
        public static LookDesign Get(string id)
        {
            Load();
            return id != null && all.TryGetValue(id, out var d) ? d : null;
        }

        /// Portrait look first, falling back to the class — a bare class
        /// still reaches the character full dressing.
        public static LookDesign ForHero(int heroId, int portrait)
        {
            // A portrait of 0 or below means none, and goes straight to the class look.
            var d = portrait > 0 ? Get(LookDesign.PortraitId(portrait)) : null;
            return d ?? Get(LookDesign.ClassId(heroId));
        }

        /// <summary>
        /// Writes the file and the cache together. The cache holds a copy, so later edits to the
        /// caller's design are not seen until the next Save.
        /// </summary>
        public static void Save(LookDesign d)
        {
            Load();
            Directory.CreateDirectory(Folder);
            // The file name is the id, so saving an id twice overwrites the earlier file.
            File.WriteAllText(Path.Combine(Folder, d.id + ".json"), JsonUtility.ToJson(d, true));
            all[d.id] = d.Copy();
            Version++;
        }

        /// <summary>
        /// Only a disk file is removed; a baked look with the same id comes back on the next
        /// Reload.
        /// </summary>
        public static void Delete(string id)
        {
            Load();
            var f = Path.Combine(Folder, id + ".json");
            if (File.Exists(f)) File.Delete(f);
            all.Remove(id);
            Version++;
        }

        /// <summary>
        /// Disk is not touched here; the next Get rereads everything.
        /// </summary>
        public static void Reload() { all = null; Version++; }
    }

    /// Puts a look's size on a model. Bones scale by the ratio between
    /// their share and their parent's, so every descendant inherits the
    /// size and moves the mesh with it — limbs change length, not just
    /// width. The model's own scale carries the overall height and bulk.
    ///
    /// Sizes ride on the mesh every frame, but the meshes are static —
    /// SkinnedMeshRenderer.BakeMesh snapshots it, and the snapshot is what
    /// the character sheet photographs, so the camera sees a true
    /// proportion change with no scaling illusion.
    public sealed class LookSizer : MonoBehaviour
    {
        /// <summary>
        /// Bones whose scale differs from one, with the local scale each one keeps every frame.
        /// </summary>
        readonly List<(Transform bone, Vector3 scale)> scales = new List<(Transform, Vector3)>();
        Vector3 rootScale = Vector3.one;
        /// <summary>
        /// The model's own scale before any look, restored on Clear so looks never multiply onto
        /// each other.
        /// </summary>
        Vector3 baseScale = Vector3.one;
        /// <summary>
        /// Head meshes swapped for grown copies, with the mesh to put back on Clear.
        /// </summary>
        readonly List<(MeshFilter mf, SkinnedMeshRenderer smr, Mesh original)> swapped =
            new List<(MeshFilter, SkinnedMeshRenderer, Mesh)>();

        /// <summary>
        /// Returns null and removes any sizer when the design does not size. The first sizer
        /// records the model's scale as the base.
        /// </summary>
        public static LookSizer Put(GameObject model, LookDesign d)
        {
            var sizer = model.GetComponent<LookSizer>();
            if (d == null || !d.Sized)
            {
                if (sizer != null) { sizer.Clear(); Destroy(sizer); }
                return null;
            }
            if (sizer == null)
            {
                sizer = model.AddComponent<LookSizer>();
                sizer.baseScale = model.transform.localScale;
            }
            // Clear runs first so a previous look's bones and meshes go back before the new one is
            // laid.
            sizer.Clear();
            sizer.Set(model.transform, d);
            return sizer;
        }

        void Clear()
        {
            // Reset to one, not to a saved value: sized bones are taken to sit at unit scale.
            foreach (var (t, _) in scales) if (t != null) t.localScale = Vector3.one;
            scales.Clear();
            foreach (var (mf, smr, original) in swapped)
            {
                // Only a grown copy still in place goes back; a mesh swapped in since then stays.
                if (mf != null && grown.ContainsValue(mf.sharedMesh)) mf.sharedMesh = original;
                if (smr != null && grown.ContainsValue(smr.sharedMesh)) smr.sharedMesh = original;
            }
            swapped.Clear();
            transform.localScale = baseScale;
        }

        void Set(Transform model, LookDesign d)
        {
            var own = Sizes(d);
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
            {
                // Bones only. Renderers, attachments, outfit parts and anything held in a hand are
                // left alone.
                if (!IsBone(t)) continue;                   // meshes turn with their bone
                // A bone with no slider of its own and no sized ancestor is skipped.
                if (!own.ContainsKey(t.name) && !Inherits(t, own)) continue;
                // Own size over the parent's, because the parent's scale already carries down.
                // Arms 1.2 on the upper arm gives 1.2; the lower arm, also 1.2, gets 1.2/1.2 = 1,
                // so the limb grows once, not twice.
                var scale = Vector3.one * (Own(t, own) / Own(t.parent, own));
                if (scale != Vector3.one) scales.Add((t, scale));
            }
            rootScale = new Vector3(d.width, d.height, d.width);
            // head is not a joint — it is a different mesh on the armature.
            // The head mesh's own verts scaled about its centre, instead:
            // a jointed big head would spin on the joint the neck drew.
            swapped.AddRange(SizeHeadwear(gameObject, d));
            Apply();
        }

        /// <summary>
        /// Grown copies keyed by source mesh and whole percent, so heroes with the same headwear
        /// share one mesh. Entries are never removed.
        /// </summary>
        static readonly Dictionary<(Mesh src, int pct), Mesh> grown = new Dictionary<(Mesh, int), Mesh>();

        /// A worn helmet — a rusty bucket, a wizard shell — rides the mesh
        /// it was draped over; grow that mesh's own verts and the gear
        /// swallows the bigger head in step.
        public static List<(MeshFilter mf, SkinnedMeshRenderer smr, Mesh original)> SizeHeadwear(
            GameObject model, LookDesign d)
        {
            var list = new List<(MeshFilter, SkinnedMeshRenderer, Mesh)>();
            // A headwear of 1 means no change, and no copies are made.
            if (d == null || Mathf.Approximately(d.headwear, 1)) return list;
            // Rounded to whole percent: 1.234 and 1.236 both map to 123 and share a mesh, built
            // with whichever value came first.
            int pct = Mathf.RoundToInt(d.headwear * 100);
            foreach (var r in model.GetComponentsInChildren<Renderer>(true))
            {
                if (OutfitLibrary.SlotOf(LookDresser.PartName(r.transform)) != OutfitSlot.Head) continue;
                var smr = r as SkinnedMeshRenderer;
                var mf = smr == null ? r.GetComponent<MeshFilter>() : null;
                var original = smr != null ? smr.sharedMesh : mf != null ? mf.sharedMesh : null;
                if (original == null || !original.isReadable) continue;   // a mesh that cannot be read cannot be changed
                if (!grown.TryGetValue((original, pct), out var m))
                {
                    m = Instantiate(original);
                    m.name = original.name;
                    var c = original.bounds.center;
                    var vs = m.vertices;
                    // Each vertex is scaled about the bounds centre. At 1.5, a vertex 0.2 from the
                    // centre ends up 0.3 away.
                    for (int i = 0; i < vs.Length; i++) vs[i] = c + (vs[i] - c) * d.headwear;
                    m.vertices = vs;
                    m.RecalculateBounds();
                    grown[(original, pct)] = m;
                }
                // mf cannot be null here, since original came from it when smr is null.
                if (smr != null) smr.sharedMesh = m; else mf.sharedMesh = m;
                list.Add((mf, smr, original));
            }
            return list;
        }

        /// A look's sliders, by the joint that moves each.
        public static Dictionary<string, float> Sizes(LookDesign d)
        {
            var own = new Dictionary<string, float>();
            // A later Put on the same name wins, so every joint name is listed only once below.
            void Put(float v, params string[] names) { foreach (var n in names) own[n] = v; }
            Put(d.body, "spine", "chest");
            Put(d.head, "head");
            Put(d.arms, "upperarm.l", "upperarm.r", "lowerarm.l", "lowerarm.r");
            Put(d.hands, "wrist.l", "wrist.r", "hand.l", "hand.r");
            Put(d.legs, "upperleg.l", "upperleg.r", "lowerleg.l", "lowerleg.r");
            Put(d.feet, "foot.l", "foot.r", "toes.l", "toes.r");
            Put(d.rightSize, "handslot.r");
            Put(d.leftSize, "handslot.l");
            return own;
        }

        static bool IsBone(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                if (t.GetComponent<Renderer>() != null) return false;
                if (t.name == LookDresser.Attached || t.name == "Outfit part") return false;
                // A child of a hand slot is held gear, not the body.
                if (t.parent != null && t.parent.name.StartsWith("handslot")) return false;
            }
            return true;
        }

        static bool Inherits(Transform t, Dictionary<string, float> own)
        {
            for (var p = t.parent; p != null; p = p.parent)
                if (own.ContainsKey(p.name)) return true;
            return false;
        }

        /// <summary>
        /// The size in effect at t: its own, else its nearest sized ancestor, else 1.
        /// </summary>
        static float Own(Transform t, Dictionary<string, float> own)
        {
            for (; t != null; t = t.parent)
                if (own.TryGetValue(t.name, out var v)) return v;
            return 1;
        }

        /// <summary>
        /// Runs every frame so scale written earlier in the frame is put back.
        /// </summary>
        void LateUpdate() => Apply();

        /// The holder — movement, a lunge, the admin scroll wheel — writes
        /// the root's scale late every frame; the look laid over it in
        /// LookDresser's phase ride on top, every frame, or that reset
        /// spins up and down while the look holds its pose.
        void Apply()
        {
            foreach (var (t, s) in scales) if (t != null) t.localScale = s;
            // Height and bulk ride on top of the base scale. Base 2 with width 1.1 gives an x of
            // 2.2.
            transform.localScale = Vector3.Scale(baseScale, rootScale);
        }

        /// Bone scales set once — for the character sheet's bake, which
        /// snapshots the mesh once. The height and bulk go on the given
        /// root bone, not on the model.
        public static void PoseOnce(Transform model, LookDesign d, Transform rootBone)
        {
            // Unlike Set, nothing is recorded, so these scales are never undone by this class.
            if (d == null || !d.Sized) return;
            var own = Sizes(d);
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
                if (IsBone(t) && (own.ContainsKey(t.name) || Inherits(t, own)))
                    t.localScale = Vector3.one * (Own(t, own) / Own(t.parent, own));
            if (rootBone != null) rootBone.localScale = new Vector3(d.width, d.height, d.width);
        }
    }

    /// Lays a design over a finished model — after a class outfit, or to
    /// preview one on its own. Owns the Attached gear and the tint.
    public static class LookDresser
    {
        public const string Attached = "Look attachment";

        /// A dressed hero: the player's look if there is one, else their
        /// class's; outfit, tint and gear. False when there is no look or
        /// no outfit library, and `go` is left as it was.
        public static bool DressHero(GameObject go, int kind, int portraitId,
            Ixtera.Sim.SkinRecord skin, OutfitLibrary lib, PropLibrary catalog,
            Material[] heroSkins)
        {
            // kind indexes the hero table, so it must be in range for Heroes.All.
            var heroId = Ixtera.Sim.Heroes.All[kind];
            var d = PlayerSkins.Merge(LookStore.ForHero(heroId, portraitId), skin,
                                      LookDesign.ClassId(heroId));
            if (d == null || lib == null) return false;
            var outfit = d.AsOutfit(heroId);
            // A negative texture means the design follows the portrait; a portrait of 0 gives look
            // 0.
            if (d.texture < 0)
                outfit.look = portraitId == 0 ? 0
                    : Ixtera.Sim.HeroKit.GetPortrait(portraitId)?.Texture ?? 0;
            Material[] mats = null;
            // Four skin materials per kind: kind 2 takes entries 8 to 11. If the array is too
            // short, mats stays null.
            if (heroSkins != null && heroSkins.Length >= (kind + 1) * 4)
            {
                mats = new Material[4];
                System.Array.Copy(heroSkins, kind * 4, mats, 0, 4);
            }
            // Outfit first, because Attach, Tint and the sizer all read the parts it puts in
            // place.
            OutfitDresser.Apply(go, outfit, lib, catalog, mats);
            Attach(go, d, catalog);
            Tint(go, d, lib);
            LookSizer.Put(go, d);
            return true;
        }

        public static void Apply(GameObject model, LookDesign d, int heroId,
            OutfitLibrary lib, PropLibrary catalog, Material[] skins)
        {
            if (model == null || d == null) return;
            OutfitDresser.Apply(model, d.AsOutfit(heroId), lib, catalog, skins);
            Attach(model, d, catalog);
            Tint(model, d, lib);
            LookSizer.Put(model, d);
        }

        public static void Tint(GameObject model, LookDesign d, OutfitLibrary lib = null)
        {
            // The head and arm meshes with their materials, for the skin
            // paint: head first, arms second, for skin a sleeve covers.
            var heads = new List<(Mesh mesh, Material[] mats)>();
            var arms = new List<(Mesh mesh, Material[] mats)>();
            // Head and arm meshes are only gathered when the design paints skin.
            if (d.Skinned) foreach (var r in model.GetComponentsInChildren<Renderer>(true))
            {
                if (InHand(r.transform) || IsAttached(r.transform)) continue;
                var slot = OutfitLibrary.SlotOf(PartName(r.transform));
                if (slot == OutfitSlot.Head && r.enabled) heads.Add((MeshOf(r), r.sharedMaterials));
                else if (slot == OutfitSlot.Arms) arms.Add((MeshOf(r), r.sharedMaterials));
            }
            foreach (var r in model.GetComponentsInChildren<Renderer>(true))
            {
                // a class outfit hides the kit parts it does not use — they
                // stay disabled, and a look must not bring them back
                if (!r.enabled) continue;
                if (InHand(r.transform)) continue;            // a held item is not the body
                if (IsAttached(r.transform)) continue;        // the gear's own paint stands
                var t = d.Tint(OutfitLibrary.SlotOf(PartName(r.transform)));
                var mats = r.sharedMaterials;
                // Reverting to the white default leaves the last look's
                // clone in place otherwise — and its wrong colours ride
                // along onto the winners board and every reader of it.
                bool wasTinted = System.Array.Exists(mats, m =>
                    m != null && m.name.EndsWith(" (tinted)"));
                // A white tint with no skin paint on an untouched renderer needs no clone.
                if (t == Color.white && !d.Skinned && !wasTinted) continue;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    // A copy the first time, reused after. Stock materials
                    // are shared: colour them in place and every hero who
                    // did not ask would wear this one's paint.
                    var m = mats[i].name.EndsWith(" (tinted)")
                        ? mats[i]
                        : new Material(mats[i]) { name = mats[i].name + " (tinted)" };
                    if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", t);
                    else if (m.HasProperty("_Color")) m.SetColor("_Color", t);
                    var tex = m.HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
                    if (m.HasProperty(tex))
                    {
                        // The unpainted texture is used each time, so repainting does not stack on
                        // the last paint.
                        var baseTex = SkinPaint.Original(m.GetTexture(tex));
                        // Off the fixed atlas (figures, characters) this
                        // rebakes three colours — skin, hair, tunic — into a
                        // procedural body map. Anything else is unreadable;
                        // leave it and the spot colour alone.
                        var painted = d.Skinned && baseTex != null
                            ? SkinPaint.Paint(baseTex, d.skin, heads, arms, lib) : null;
                        m.SetTexture(tex, painted != null ? painted : baseTex);
                    }
                    mats[i] = m;
                }
                r.sharedMaterials = mats;
            }
            // No late pass: LookSizer.LateUpdate re-lays this design's
            // sizes after every late writer (spawn motes and all)
            // has finished, so the gear holds through spawn, poses and
            // scrolling alike.
        }

        static Mesh MeshOf(Renderer r)
            => r is SkinnedMeshRenderer s ? s.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;

        /// Each of the design's attachments as a prop on its bone, the head
        /// by default, shifted, turned and sized as the design says. The
        /// attachments already on the model go first.
        public static void Attach(GameObject model, LookDesign d, PropLibrary catalog)
        {
            if (model == null) return;
            // Old attachments are renamed and hidden at once, because Destroy only takes effect at
            // frame end. The rename stops this pass and the next from matching them again.
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
                if (t != null && t.name == Attached)
                {
                    t.gameObject.SetActive(false);
                    t.name = Attached + " (gone)";
                    UnityEngine.Object.Destroy(t.gameObject);
                }
            if (d?.attachments == null || catalog == null) return;
            var bones = new Dictionary<string, Transform>();
            foreach (var t in model.GetComponentsInChildren<Transform>(true))
                if (!bones.ContainsKey(t.name)) bones[t.name] = t;
            foreach (var a in d.attachments)
            {
                var prop = string.IsNullOrEmpty(a.model) ? null : catalog.Get(a.model);
                // A missing prop or bone skips only that attachment; an empty bone means "head".
                if (prop == null || !bones.TryGetValue(string.IsNullOrEmpty(a.bone) ? "head" : a.bone,
                                                        out var bone)) continue;
                var go = new GameObject(Attached);
                go.transform.SetParent(bone, false);
                go.transform.localPosition = a.shift;
                go.transform.localRotation = Quaternion.Euler(a.turn);
                // A size of zero or below means 1.
                go.transform.localScale = Vector3.one * (a.size > 0 ? a.size : 1);
                PropLibrary.Build(prop, go.transform, model.layer);
            }
        }

        static bool IsAttached(Transform t)
        {
            for (; t != null; t = t.parent)
                if (t.name.StartsWith(Attached)) return true;
            return false;
        }

        /// A renderer's own identity. Every gear slot is one generic
        /// `Outfit part` GameObject, and OutfitDresser swaps its mesh
        /// under it — a tint test on the GameObject name alone (head, hair,
        /// brows) therefore matches NO gear slot. The mesh name is the
        /// character part name, which is exactly what OutfitLibrary.SlotOf
        /// and the tint tables are keyed by.
        public static string PartName(Transform t)
        {
            var smr = t.GetComponent<SkinnedMeshRenderer>();
            if (smr != null && smr.sharedMesh != null && t.name == "Outfit part")
                return smr.sharedMesh.name;
            var mf = t.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null && t.name == "Outfit part")
                return mf.sharedMesh.name;
            return t.name;
        }

        static bool InHand(Transform t)
        {
            for (; t != null; t = t.parent)
                if (t.name.StartsWith("handslot")) return true;
            return false;
        }
    }
}
