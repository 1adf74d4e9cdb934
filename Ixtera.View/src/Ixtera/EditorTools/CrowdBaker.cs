using System;
using System.Collections.Generic;
using Ixtera.View;
using UnityEngine;

namespace Ixtera.EditorTools
{
    /// Bakes a GPU-crowd population: a character's skinned mesh welded
    /// into one world-space mesh driven by a bone-matrix texture. The texture holds one
    /// row per (clip, sampled frame) with every bone already multiplied by the mesh root
    /// inverse, so the vertex stage is a single weighted sum and the per-instance cost
    /// on the CPU is nothing at all. Each clip is posed and amped exactly the way the
    /// sheet baker (CharacterComposer) plays it — sampled on its sample root, and for a
    /// rider walked up the hierarchy and over the legs it does not drive.
    public static class CrowdBaker
    {
        /// Bone rows per second of clip.
        private const float Fps = 15f;

        /// The outfit library, for Look crowds — set by CharacterShowroom, which already
        /// has it, so the Look baker needs no path of its own.
        public static OutfitLibrary outfitParts;

        /// The prop catalog, for Look crowds.
        public static PropLibrary catalog;

        public sealed class Job
        {
            public string Name;
            public float Length;
            public bool Loop;
            public Action<float> Pose;
        }

        /// A bone's baked row: the bone itself and its bind matrix at bake time. A mesh
        /// may share a root bone while carrying no weights to it (some backing panels do),
        /// so each (bone, bind) pair is its own row — a 3x4 affine only, since the bottom
        /// row of every one of these is 0 0 0 1.
        private sealed class Slot
        {
            public Transform Bone;
            public Matrix4x4 Bind;
        }

        private static bool Lower(string bone)
        {
            return bone == "hips" || bone.StartsWith("upperleg")
                || bone.StartsWith("lowerleg") || bone.StartsWith("foot")
                || bone.StartsWith("toes") || bone == "root";
        }

        /// The MeshRenderers standing rigidly to their own bone — loose hats and
        /// shoulder parts. Hand slots are placed parts: they belong to a weapon crowd.
        public static List<MeshFilter> Rigid(GameObject go, string[] hide)
        {
            var rigid = new List<MeshFilter>();
            foreach (var f in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (Array.IndexOf(hide, f.gameObject.name) >= 0) continue;
                bool inHand = false;
                for (var p = f.transform; p != null; p = p.parent)
                    if (p.name.StartsWith("handslot")) inHand = true;
                if (!inHand) rigid.Add(f);
            }
            return rigid;
        }

        /// The rig's clip of a given name.
        public static AnimationClip Find(CharacterLibrary lib, string name, CharacterLibrary.Rig rig)
        {
            foreach (var c in lib.clips)
                if (c.Name == name) return lib.For(c, rig);
            return null;
        }

        // The library names the tactical idle "Idle_A", not "Idle" — the sheet baker
        // maps before it looks, and so must this one (otherwise crowds bake rigid).
        private static readonly Dictionary<string, string> LibraryClip =
            new Dictionary<string, string>
        {
            ["Idle"] = "Idle_A", ["Walk"] = "Walking_A", ["Hit"] = "Hit_A",
            ["Death"] = "Death_A",
            // A seat: the ride pose the rider really sits at, borrowed from horse-to-stable.
            ["Ride"] = "Sit_Chair_Idle",
        };

        /// How many rows a mounted clip can ask for above its base pose: Ride sets the
        /// sit, so every Ride:<attack> row is that attack's upright beats with the legs
        /// (upperleg/lowerleg/foot/toes/hips) taken from the seated pose rather than the
        /// library clip's own lower body — what CharacterShowroom's Bake does, and what
        /// keeps a mounted regular's arms reaching while his legs stay in the saddle.
        public static CrowdLibrary.Look BakeSoldier(string dir, SoldierLooks.LookSpec spec,
            CharacterLibrary.Character c, CharacterLibrary lib, Shader shader,
            LookDesign design = null,     // the skin, dressed and tinted like the admin's look
            CrowdLibrary.Look altFrom = null, // the Look whose materials carry the stock textures this one borrows from
            string lookName = null)       // the key the game asks by — SkinNames, not LookDesign.SoldierId
        {
            var go = UnityEngine.Object.Instantiate(c.prefab);
            go.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            go.transform.localScale = Vector3.one;
            var anim = go.GetComponent<Animator>();
            if (anim != null) anim.enabled = false;   // we drive bones by hand
            // Clips are sampled on the sample root when one is named; Find on the transform
            // returns null if the name is absent, which would throw here.
            var sampleOn = string.IsNullOrEmpty(c.sampleRoot)
                ? go : go.transform.Find(c.sampleRoot).gameObject;

            // An admin's skin: its OWN mesh, dressed
            // and tinted exactly as LookReview shows it — not spec.Hide plus the
            // placeholder's pieces, which is how the admin's shirt came out
            // outsleeved. The look is the fit (per-bone scales from the admin's
            // per-bone offsets) so the animation drives the look the admin tuned.
            if (design == null && dir != null)                       // rig refresh: re-mirror BOTH skin tables
                design = LookStore.Get(LookDesign.SoldierId(spec.Name)); // (std:/mtd:) — a Look expands through
                                                                  // `dir` (composite view)
            if (design != null && outfitParts != null)
            {
                // The per-piece mesh filter the sheet's rig.Hide goes through — the
                // rare spec (a Ottoman, Georgian…) whose piece Hide names.
                foreach (var mr in go.GetComponentsInChildren<Renderer>(true))
                    if (Array.IndexOf(spec.Hide, mr.gameObject.name) >= 0)
                        mr.enabled = false;
                // DressSoldiers.Uniform: the admin design's own Outfit, nothing else.
                OutfitDresser.Apply(go, design.AsOutfit(0), outfitParts, null);
                // Attachments before the tint, the sheet recipe (DressSoldiers): the
                // knee pad tinted its owner's weapons back then and must now.
                LookDresser.Attach(go, design, catalog != null ? catalog
                    : StoryAssets.Load()?.catalog);
                LookDresser.Tint(go, design, outfitParts);
                Debug.Log("[Ixtera] crowd " + spec.Name + ": the admin's look");
            }
            if (design != null) LookSizer.SizeHeadwear(go, design); // the sheet's Size call

            // The rig's own name: several characters ship a second, dress rig
            // under this object (Georgian's child "root" holds the clinging cape).
            var root = Find(go.transform, "root");
            var parts = new List<SkinnedMeshRenderer>();
            foreach (var r in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                // A skin keeps exactly what the look shows: a piece the
                // placeholder's spec hides, or one the design did not enable, stays out.
                if (Array.IndexOf(spec.Hide, r.gameObject.name) < 0
                    && (design == null || r.enabled))             // a relabel the look strips stays stripped
                    parts.Add(r);
            var bones = new List<Transform>(go.GetComponentsInChildren<Transform>(true));

            // Most clips the recipe names are seated clips, and the library already
            // paired one for each base plate (its own SittingPose, in-place: the hips
            // object never moves). A crowd Ride is therefore that plate's own seat.
            var names = new List<string>();
            // Two pose chains: ground soldiers stand, idle, walk and strike; a mounted
            // crowd sits its seat under `Ride` and then strikes from the saddle.
            if (spec.Mounted)
            {
                names.Add("Ride");          // the seat the game poses for a rider (MountPose)
                names.Add("RideHit");       // the rider's own react (Hit_A)
                // A mounted crowd attacks too:
                // every recipe attack gets its rider row, the seat with that attack's
                // upright beats over the legs it does not drive.
                foreach (var a in spec.Attacks) names.Add("Ride:" + a);
            }
            else
            {
                names.Add("Idle");
                names.Add("Walk");
                names.Add("Hit");
                names.AddRange(spec.Attacks);
            }
            names.Add("Death");

            // Looked up once for every row; null when the rig has no seat clip, in which case
            // mounted rows fall back to plain sampling.
            var sit = Find(lib, LibraryClip["Ride"], c.rig);

            // One job per row name: the clip it plays and how it is posed.
            var jobs = new List<Job>();
            foreach (var name in names)
            {
                string want;
                // A Ride:<attack> row asks for the attack's own clip name, unmapped by
                // LibraryClip.
                if (name.StartsWith("Ride:"))    want = name.Substring("Ride:".Length);
                else if (name == "RideHit")     want = LibraryClip["Hit"];
                else if (name == "Idle")        want = spec.IdleClip;    // a lancer's ready pose
                else if (name == "Walk")        want = spec.WalkClip;    // ...and his march
                else if (name == "Death")       want = spec.DeathClip;   // ...and his fall
                else                            want = LibraryClip.TryGetValue(name, out var l) ? l : name;
                var clip = Find(lib, want, c.rig);
                if (clip == null)
                {
                    Debug.LogWarning("[Ixtera] crowd " + spec.Name + ": no clip " + want + " for its rig");
                    // A missing clip drops its row entirely, so the baked clip list can be shorter
                    // than the names list.
                    continue;
                }
                // Every mounted row rides its seat — but only when the seat exists
                // and the row is not the seat itself, so:
                bool riding = SoldierLooks.IsRide(name) && name != "Ride" && sit != null;
                jobs.Add(new Job { Name = name, Length = clip.length,
                    Loop = name == "Idle" || name == "Walk" || name == "Ride" || (spec.Folk && name != "Death" && name != "Hit"),
                    Pose = t =>
                    {
                        if (!riding)
                        {
                            clip.SampleAnimation(sampleOn, t);
                            if (design != null) LookSizer.PoseOnce(go.transform, design, root);
                            return;
                        }
                        // Rider: the seat first, then the clip with its lower body
                        // put back — the sheet baker's pose, row for row.
                        sit.SampleAnimation(sampleOn, Mathf.Repeat(t, sit.length));
                        // The legs and hips as the seat left them, recorded before the attack clip
                        // overwrites them.
                        var lower = new List<(Transform tr, Vector3 pos, Quaternion rot)>();
                        foreach (var tr in bones)
                            if (Lower(tr.name)) lower.Add((tr, tr.localPosition, tr.localRotation));
                        clip.SampleAnimation(sampleOn, t);
                        // Restoring the seated lower body after the attack sample keeps the
                        // rider's legs in the saddle while the arms follow the attack.
                        foreach (var (tr, pos, rot) in lower)
                        {
                            tr.localPosition = pos;
                            tr.localRotation = rot;
                        }
                        if (design != null) LookSizer.PoseOnce(go.transform, design, root);
                    }});
            }
            var look = Core(dir, lookName ?? spec.Name, go, parts, Rigid(go, spec.Hide), Find(go.transform, "handslot.r"),
                Find(go.transform, "handslot.l"), jobs, spec.Size, shader, c.pack + "/" + c.name);
            // Alternative patterns: the same population in the same poses
            // with another canvas pattern — the parole regiment's statue weave, in marble.
            if (look != null && !string.IsNullOrEmpty(spec.Texture))
                foreach (var mat in look.materials)
                {
                    var old = mat != null ? mat.GetTexture("_BaseMap") : null;
                    // Only base maps named ..._texture have alternates; the alternate is looked
                    // for under the name old + "_" + spec.Texture.
                    if (old == null || !old.name.EndsWith("_texture")) continue;
                    Texture alt = null;
                    if (altFrom != null)
                        foreach (var cand in altFrom.materials)
                        {
                            var candTex = cand != null ? cand.GetTexture("_BaseMap") : null;
                            // The last matching candidate in altFrom's materials wins.
                            if (candTex != null && candTex.name == old.name + "_" + spec.Texture) alt = candTex;
                        }
                    if (alt != null) mat.SetTexture("_BaseMap", alt);
                    else Debug.LogWarning("[Ixtera] crowd " + spec.Name + ": no " + old.name + "_" + spec.Texture);
                }

            // A mounted crowd's lower bodies came from the seat (Pose above), so the
            // seat height is measured on it too: the hips over the ground at the
            // seat's first frame, scaled like the crowd.
            if (look != null && look.Get("Ride") != null)
            {
                // Measured only when a Ride clip was baked, which also guarantees sit was found.
                var hips = Find(go.transform, "hips");
                sit.SampleAnimation(sampleOn, 0f);
                // Sampling can move the node, so it is reset before the hips are read in its
                // space.
                go.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
                // Hips height above the node origin times the crowd size; 0.5 stands in when the
                // rig has no hips bone.
                look.seatHeight = (hips != null ? go.transform.InverseTransformPoint(hips.position).y : 0.5f) * spec.Size;
            }
            // The instantiated copy is only a posing scratch object and is destroyed before
            // returning.
            UnityEngine.Object.DestroyImmediate(go);
            return look;
        }

        /// The bake proper, from nodes that already stand in their rest pose: weld the
        /// parts into one mesh with the bones in bone space, pose it clip by clip, and
        /// write the bone texture. Shared by an admin's trained crowd and a head's, which
        /// bake nothing of their own — they ride their soldier's crowd and wear their head
        /// over the seat.
        public static CrowdLibrary.Look Core(string dir, string name, GameObject go,
            List<SkinnedMeshRenderer> parts, List<MeshFilter> rigid,
            Transform handR, Transform handL, List<Job> jobs, float size, Shader shader,
            string source, float fitHeight = 0f, bool ground = false)
        {
            // One row per (bone, bind); a bone can appear with several bind poses when
            // meshes that were bound apart end up side by side on it.
            var slots = new List<Slot>();
            // Linear search keeps slots unique by (bone, bind) pair; the returned index is the row
            // column the vertex weights point at.
            int SlotOf(Transform bone, Matrix4x4 bind)
            {
                for (int s = 0; s < slots.Count; s++)
                    if (slots[s].Bone == bone && slots[s].Bind == bind) return s;
                slots.Add(new Slot { Bone = bone, Bind = bind });
                return slots.Count - 1;
            }

            // The weld: all meshes at rest, with one submesh per distinct look
            // (texture and colour).
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var idx = new List<Vector4>();
            var wts = new List<Vector4>();
            var looks = new List<(Texture tex, Color col)>();
            var tris = new List<List<int>>();

            void AddTriangles(Mesh m, Material[] mats, int offset)
            {
                for (int sm = 0; sm < m.subMeshCount; sm++)
                {
                    // Submeshes past the material array reuse the last material; no materials at
                    // all gives the white untextured look.
                    var look = LookOf(sm < mats.Length ? mats[sm] : mats.Length != 0 ? mats[mats.Length - 1] : null);
                    int li = looks.IndexOf(look);
                    // Submeshes that share a texture and colour are merged into one output
                    // submesh.
                    if (li < 0) { li = looks.Count; looks.Add(look); tris.Add(new List<int>()); }
                    foreach (int v in m.GetTriangles(sm)) tris[li].Add(v + offset);
                }
            }

            foreach (var part in parts)
            {
                var mesh = part.sharedMesh;
                if (mesh == null) continue;
                int off = verts.Count;
                var bonesOf = part.bones;
                var bind = mesh.bindposes;
                var bw = mesh.boneWeights;
                var remap = new int[bonesOf.Length];
                for (int b = 0; b < bonesOf.Length; b++)
                    remap[b] = bonesOf[b] != null ? SlotOf(bonesOf[b], b < bind.Length ? bind[b] : Matrix4x4.identity) : 0;
                var mv = mesh.vertices; var mn = mesh.normals; var mu = mesh.uv;
                for (int v = 0; v < mv.Length; v++)
                {
                    verts.Add(mv[v]);
                    norms.Add(v < mn.Length ? mn[v] : Vector3.up);
                    uvs.Add(v < mu.Length ? mu[v] : Vector2.zero);
                    // Vertices beyond the weight array get the rigid fallback below, weight 1 on
                    // one slot.
                    if (v < bw.Length)
                    {
                        var w = bw[v];
                        idx.Add(new Vector4(remap[w.boneIndex0], remap[w.boneIndex1], remap[w.boneIndex2], remap[w.boneIndex3]));
                        wts.Add(new Vector4(w.weight0, w.weight1, w.weight2, w.weight3));
                    }
                    else
                    {
                        // A part the artist never weighted stands rigidly to its own bone.
                        var owner = part.rootBone != null ? part.rootBone : part.transform;
                        // Identity bind: the vertex is treated as already in that bone's space.
                        idx.Add(new Vector4(SlotOf(owner, Matrix4x4.identity), 0, 0, 0));
                        wts.Add(new Vector4(1, 0, 0, 0));
                    }
                }
                AddTriangles(mesh, part.sharedMaterials, off);
            }
            // Rigid pieces (the bicorne, the belt rolls) are plain mesh renderers, not
            // skinned — here they weld to their own bone at weight 1 like any rigid part.
            foreach (var mf in rigid)
            {
                var mesh = mf.sharedMesh;
                var mr = mf.GetComponent<MeshRenderer>();
                if (mesh == null || mr == null) continue;
                int off = verts.Count;
                // Rigid pieces bind with identity, so their vertices are read in their own
                // transform's space.
                int slot = SlotOf(mf.transform, Matrix4x4.identity);
                var mv = mesh.vertices; var mn = mesh.normals; var mu = mesh.uv;
                for (int v = 0; v < mv.Length; v++)
                {
                    verts.Add(mv[v]);
                    norms.Add(v < mn.Length ? mn[v] : Vector3.up);
                    uvs.Add(v < mu.Length ? mu[v] : Vector2.zero);
                    idx.Add(new Vector4(slot, 0, 0, 0));
                    wts.Add(new Vector4(1, 0, 0, 0));
                }
                AddTriangles(mesh, mr.sharedMaterials, off);
            }
            // Nothing to draw: no look is produced.
            if (verts.Count == 0) return null;

            // The animation. Everything is posed on the node's own matrix path
            // (scale * node.worldToLocalMatrix * bone * bind).
            var look = new CrowdLibrary.Look { name = name };
            var rows = new List<Matrix4x4[]>();
            var hands = new List<(Matrix4x4 r, Matrix4x4 l)>();
            var scale = Matrix4x4.Scale(Vector3.one * size);
            foreach (var job in jobs)
            {
                // At least 2 rows per clip and one more than length*Fps, so frame 0 and the clip's
                // last instant are both sampled: a 1.0 s clip at 15 fps gives 16 rows, a
                // zero-length clip 2 identical rows.
                int frames = Mathf.Max(2, Mathf.CeilToInt(job.Length * Fps) + 1);
                look.clips.Add(new CrowdLibrary.Clip { name = job.Name, start = rows.Count, frames = frames,
                    length = job.Length, loop = job.Loop });
                for (int f = 0; f < frames; f++)
                {
                    // Sample time runs evenly from 0 to Length inclusive; the divisor frames - 1
                    // is never 0 because frames is at least 2.
                    job.Pose(job.Length * f / (frames - 1));
                    // Posing may move the node itself, so it is put back at the origin before each
                    // row is read; the row then holds bones relative to the node, not to the
                    // world.
                    go.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
                    var node = scale * go.transform.worldToLocalMatrix;
                    var row = new Matrix4x4[slots.Count];
                    for (int s = 0; s < slots.Count; s++)
                        row[s] = node * slots[s].Bone.localToWorldMatrix * slots[s].Bind;
                    rows.Add(row);
                    hands.Add((handR != null ? node * handR.localToWorldMatrix : Matrix4x4.identity,
                               handL != null ? node * handL.localToWorldMatrix : Matrix4x4.identity));
                }
            }
            // Every job was skipped or none were given.
            if (rows.Count == 0) return null;

            // The bounds: measured on the first row.
            var mark = Skin(verts, idx, wts, rows[0]);
            var b0 = new Bounds(mark[0], Vector3.zero);
            foreach (var v in mark) b0.Encapsulate(v);
            // Non-short-circuit OR; both operands are plain bools so the result is the same as ||.
            if (fitHeight > 0 | ground)
            {
                // Scale that makes the first frame fitHeight tall; the 0.0001 floor avoids
                // dividing by a flat mesh's zero height.
                float sc = fitHeight > 0 ? fitHeight / Mathf.Max(0.0001f, b0.size.y) : 1f;
                // Scaling first, then lifting by -min.y*sc, puts the first frame's lowest point on
                // y = 0 when ground is set.
                var uniform = Matrix4x4.Translate(new Vector3(0, ground ? -b0.min.y * sc : 0f, 0)) * Matrix4x4.Scale(Vector3.one * sc);
                for (int f = 0; f < rows.Count; f++)
                {
                    for (int s = 0; s < slots.Count; s++) rows[f][s] = uniform * rows[f][s];
                    // Hand matrices get the same correction so attachments stay in the figure's
                    // hands.
                    hands[f] = (uniform * hands[f].r, uniform * hands[f].l);
                }
                // Bounds are measured again after the correction so height and bounds match the
                // baked rows.
                mark = Skin(verts, idx, wts, rows[0]);
                b0 = new Bounds(mark[0], Vector3.zero);
                foreach (var v in mark) b0.Encapsulate(v);
            }

            // 32-bit indices because welded parts can exceed 65535 vertices.
            var crowdMesh = new Mesh { name = "Crowd " + name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            crowdMesh.SetVertices(verts);
            crowdMesh.SetNormals(norms);
            crowdMesh.SetUVs(0, uvs);
            // Bone indices and weights travel in UV channels 1 and 2 as Vector4s, four influences
            // per vertex.
            crowdMesh.SetUVs(1, idx);
            crowdMesh.SetUVs(2, wts);
            crowdMesh.subMeshCount = tris.Count;
            for (int i = 0; i < tris.Count; i++) crowdMesh.SetTriangles(tris[i], i);
            // Unity's automatic bounds are measured at rest, not over the animation.
            // A crowd stands on its feet, so the bound is written to contain the figure
            // for every frame and raised above the head.
            crowdMesh.bounds = new Bounds(new Vector3(0, 1.2f, 0), new Vector3(5, 4, 5));

            // Three texels per slot per row, each the first three matrix rows; linear, half-float,
            // point-filtered and unmipped so the shader reads exact values.
            var tex = new Texture2D(slots.Count * 3, rows.Count, TextureFormat.RGBAHalf, false, true)
            {
                filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                name = name + " bones"
            };
            var px = new Color[slots.Count * 3 * rows.Count];
            for (int f = 0; f < rows.Count; f++)
                for (int s = 0; s < slots.Count; s++)
                    for (int k = 0; k < 3; k++)
                    {
                        var m = rows[f][s];
                        // Texel layout: row f, slot s, matrix row k at x = s*3 + k.
                        px[f * slots.Count * 3 + s * 3 + k] = new Color(m[k, 0], m[k, 1], m[k, 2], m[k, 3]);
                    }
            tex.SetPixels(px);
            tex.Apply(false, false);

            look.handR = new Matrix4x4[hands.Count];
            look.handL = new Matrix4x4[hands.Count];
            for (int f = 0; f < hands.Count; f++)
            {
                look.handR[f] = hands[f].r;
                look.handL[f] = hands[f].l;
            }
            look.height = b0.max.y;
            // Measured on the first posed row after any fit correction.
            look.facing = Facing(go, rows[0], slots, verts, idx, wts, looks, tris);
            look.bounds = b0;

            // Material variants: the shared shader over its own texture, colour and the
            // one shared bone texture, instanced. Only a bake without a directory (the
            // in-game one) carries materials and the mesh.
            if (dir == null)
            {
                look.materials = new Material[looks.Count];
                for (int i = 0; i < looks.Count; i++)
                {
                    var mat = new Material(shader) { name = name + " " + i, enableInstancing = true };
                    mat.SetTexture("_BaseMap", looks[i].tex);
                    mat.SetColor("_BaseColor", looks[i].col);
                    mat.SetTexture("_BoneTex", tex);
                    look.materials[i] = mat;
                }
                look.mesh = crowdMesh;
            }
            Debug.Log($"[Ixtera] crowd {name}: {source}, {verts.Count} vertices, {slots.Count} bones, " +
                $"{rows.Count} frames, {look.clips.Count} clips, {b0.max.y:F2} tall, facing {look.facing:F0} degrees");
            return look;
        }

        /// Which way the mesh looks, in degrees about the up axis: from the four IK feet
        /// when the rig has them (front pair against back pair), otherwise from the
        /// centre of the dark untextured look against the centre of the whole body.
        /// 0 when the mesh says nothing.
        private static float Facing(GameObject go, Matrix4x4[] row, List<Slot> slots,
            List<Vector3> verts, List<Vector4> idx, List<Vector4> wts,
            List<(Texture tex, Color col)> looks, List<List<int>> tris)
        {
            Transform Bone(string b) => Find(go.transform, b);
            var fl = Bone("IKFrontLeft"); var fr = Bone("IKFrontRight");
            var hl = Bone("IKBackLeft");  var hr = Bone("IKBackRight");
            if (fl != null && fr != null && hl != null && hr != null)
            {
                // The front feet's midpoint against the hind feet's, in the node's space.
                var w2l = go.transform.worldToLocalMatrix;
                // Points are taken into node space so the angle is independent of where the node
                // stands.
                var forward = w2l.MultiplyPoint3x4((fl.position + fr.position) * 0.5f)
                            - w2l.MultiplyPoint3x4((hl.position + hr.position) * 0.5f);
                forward.y = 0;
                // Angle from +z toward +x; a degenerate direction yields 0.
                return forward.sqrMagnitude < 1e-8f ? 0f
                    : Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            }
            // No feet to ask: the body's own marks answer alone — the first untextured,
            // near-black look, whose centre sits off the body's centre on the face side.
            int slit = looks.FindIndex(l => l.tex == null && l.col.r < 0.15f && l.col.g < 0.15f && l.col.b < 0.15f);
            // No dark untextured look, or no second submesh to set it against, leaves the facing
            // at 0.
            if (slit < 0 || tris.Count < 2) return 0f;
            var posed = Skin(verts, idx, wts, row);
            var mean = Vector3.zero;
            foreach (var v in posed) mean += v;
            var sum = Vector3.zero;
            // Triangle indices repeat shared vertices, so the mean is weighted by triangle use
            // rather than unique vertices.
            foreach (int t in tris[slit]) sum += posed[t];
            var facing = sum / Mathf.Max(1, tris[slit].Count) - mean / Mathf.Max(1, posed.Count);
            facing.y = 0;
            return facing.sqrMagnitude < 1e-8f ? 0f
                : Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg;
        }

        private static (Texture, Color) LookOf(Material mat)
        {
            if (mat == null) return (null, Color.white);
            var tex = mat.HasProperty("_BaseMap") ? mat.GetTexture("_BaseMap") : mat.mainTexture;
            var col = mat.HasProperty("_BaseColor") ? mat.GetColor("_BaseColor")
                : mat.HasProperty("_Color") ? mat.GetColor("_Color") : Color.white;
            // Untextured materials may carry their colour in the material name.
            if (tex == null && Ixtera.View.Creatures.ColourOf(mat.name, out var known)) col = known;
            return (tex, col);
        }
        private static List<Vector3> Skin(List<Vector3> verts, List<Vector4> idx,
            List<Vector4> wts, Matrix4x4[] row)
        {
            var outv = new List<Vector3>(verts.Count);
            for (int v = 0; v < verts.Count; v++)
            {
                var p = Vector3.zero;
                for (int k = 0; k < 4; k++)
                {
                    float w = wts[v][k];
                    // Zero weights are skipped, so an unused index slot of 0 adds nothing.
                    if (w > 0) p += row[(int)idx[v][k]].MultiplyPoint3x4(verts[v]) * w;
                }
                outv.Add(p);
            }
            return outv;
        }

        public static Transform Find(Transform t, string name)
        {
            // Depth-first, the first match by exact name wins, including the start transform
            // itself.
            if (t.name == name) return t;
            foreach (Transform c in t)
            {
                var f = Find(c, name);
                if (f != null) return f;
            }
            return null;
        }

        /// The in-game baker: its own body, from the designer's
        /// plate and pattern, with the base look's shader and stock textures.
        /// Null when the character or the base look is missing, or the bake fails.
        public static CrowdLibrary.Look BakeInGame(SoldierLooks.LookSpec spec,
            LookDesign design, CharacterLibrary characters, OutfitLibrary outfits,
            CrowdLibrary.Look baseLook, string name)
        {
            var c = characters?.characters.Find(x => x.pack == spec.Pack && x.name == spec.Character);
            if (c == null || baseLook == null || baseLook.materials == null || baseLook.materials.Length == 0) return null;
            // The static outfit library is replaced for this and any later bake.
            outfitParts = outfits;
            try
            {
                // spec.Name is the recipe row (cavalry_03 …) while the roster keys
                // looks by its own names — the caller's key is the only name that
                // finds the uniform at runtime.
                return BakeSoldier(null, spec, c, characters,
                    baseLook.materials[0].shader, design, baseLook, name);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Ixtera] skin bake " + name + ": " + e.Message);
                return null;
            }
        }
    }
}
