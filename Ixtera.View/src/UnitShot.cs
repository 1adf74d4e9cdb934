/*
 * Builds soldier and captain figures from the character library, dressed with the stored look
 * design or else the soldier's default kit, and turns soldiers into cached portrait sprites. Of
 * looks up a cache keyed by unit, level and mount. On a miss, Film builds the same dressed,
 * idle-posed figure that Model places in the world, moves it onto a private layer far below the
 * scene, renders it with a one-off orthographic camera and reads the pixels into a sprite. Model
 * and HeroModel leave their animators disabled and hand posing to a CaptainActor.
 */
using System;
using System.Collections.Generic;
using Ixtera.Sim;
using UnityEngine;

namespace Ixtera.View
{
    // One frozen frame of a unit, rendered to a sprite: the same figure and armour
    // the game puts in the field, posed in its idle, under its own camera on a
    // layer of its own so nothing else draws into it. Each shot is made once and
    // kept.
    public static class UnitShot
    {
        /// <summary>
        /// Every part of a filmed figure is moved to this layer, and the shot camera culls
        /// everything else.
        /// </summary>
        private const int Layer = 30;
        private const int Size = 192;
        private static readonly Dictionary<long, Sprite> shots = new Dictionary<long, Sprite>();
        private static int slot;

        public static Sprite Of(PawnDef d)
        {
            if (d == null) return null;
            // Packs id, level and mount into one key: id 7 at level 3, mounted, gives 7031.
            long key = d.Id * 1000L + d.Level * 10 + (d.Mounted ? 1 : 0);
            if (shots.TryGetValue(key, out var cached)) return cached;
            Sprite made = null;
            try { made = Film(d); }
            catch (Exception e) { Debug.LogWarning($"[Ixtera] unit shot {d.Id}: {e.Message}"); }
            // A failed or empty shot is cached as null too, so the same unit is not filmed and
            // logged again on every call.
            shots[key] = made;
            return made;
        }

        // A unit stood in the world: the same model the battle puts on the field,
        // its armour and its own clips, with a CaptainActor to play them.
        public static GameObject Model(PawnDef d, Vector3 at, float yaw)
        {
            var kit = SoldierLooks.For(d);
            if (kit == null) return null;
            SoldierLooks.LookSpec spec = null;
            // Takes the first look with the kit's name, then lets a later look with that name
            // replace it only if its Mounted matches the unit. With an unmounted look followed by
            // a mounted one, a mounted unit gets the second and an unmounted unit the first.
            foreach (var l in SoldierLooks.Looks)
                if (l.Name == kit.Look && (spec == null || l.Mounted == d.Mounted)) spec = l;
            if (spec == null) return null;
            var assets = StoryAssets.Load();
            var model = assets?.characters?.characters.Find(x => x.pack == spec.Pack && x.name == spec.Character);
            if (model == null) return null;
            var go = UnityEngine.Object.Instantiate(model.prefab, at, Quaternion.Euler(0f, yaw, 0f));
            go.transform.localScale = Vector3.one * spec.Size;
            var anim = go.GetComponent<Animator>();
            // The animator stays off so it cannot override the idle pose sampled by hand below;
            // the CaptainActor plays the clips instead.
            if (anim != null) anim.enabled = false;
            HideKitPieces(go, spec);

            // What the store holds for this soldier, or the default look.
            var design = LookStore.Get(LookDesign.SoldierId(spec.Name));
            var dressed = (design ?? new LookDesign()).AsOutfit(0);
            // Weapons come from the stored design first, then the kit, then empty text.
            dressed.right = design?.Right ?? kit.Right ?? "";
            dressed.left = design?.Left ?? kit.Left ?? "";
            OutfitDresser.Apply(go, dressed, assets.outfits, assets.catalog);
            // Hiding runs again after dressing so the look's hide list is applied to the dressed
            // figure as well as the bare one.
            HideKitPieces(go, spec);
            if (design != null)
            {
                LookDresser.Attach(go, design, assets.catalog);
                LookDresser.Tint(go, design, assets.outfits);
                LookSizer.Put(go, design);
            }

            // Clips are sampled on the named child when the model names one; if that child is not
            // found, the whole object is posed.
            Transform anchor = string.IsNullOrEmpty(model.sampleRoot) ? go.transform : go.transform.Find(model.sampleRoot);
            var pose = anchor != null ? anchor.gameObject : go;
            var idle = ClipNamed(assets, spec.IdleClip, model.rig);
            if (idle != null) idle.SampleAnimation(pose, 0f);
            var actor = go.AddComponent<CaptainActor>();
            // Any of the three clips may be null when its name is empty or no clip of that name
            // exists for this rig.
            actor.Unit(pose, idle, ClipNamed(assets, spec.WalkClip, model.rig), ClipNamed(assets, kit.Attack, model.rig));
            return go;
        }

        // Switches off the renderers the look says this soldier does not wear.
        private static void HideKitPieces(GameObject go, SoldierLooks.LookSpec spec)
        {
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                if (Array.IndexOf(spec.Hide, r.gameObject.name) >= 0) r.enabled = false;
        }

        private static AnimationClip ClipNamed(StoryAssets assets, string name, CharacterLibrary.Rig rig)
        {
            if (string.IsNullOrEmpty(name) || assets?.characters == null) return null;
            foreach (var c in assets.characters.clips)
            {
                var clip = assets.characters.For(c, rig);
                if (clip != null && clip.name == name) return clip;
            }
            return null;
        }

        public static GameObject HeroModel(HeroLoadout h, Vector3 at, float yaw)
        {
            if (h == null) return null;
            var assets = StoryAssets.Load();
            var portrait = h.PortraitId != 0 ? HeroKit.GetPortrait(h.PortraitId) : null;
            // The class index comes from the portrait's class less one, or else from the hero id.
            // Hero id 9003 gives 2, and anything out of range is clamped into 0 to 3.
            int cls = Mathf.Clamp(portrait != null ? portrait.Class - 1 : h.HeroId - 9001, 0, 3);
            var prefab = assets?.heroPrefabs != null && cls < assets.heroPrefabs.Length ? assets.heroPrefabs[cls] : null;
            if (prefab == null) return null;
            var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, yaw, 0f));
            // A captain with a portrait is dressed as that portrait.
            if (h.PortraitId != 0)
                LookDresser.DressHero(go, cls, h.PortraitId, null, assets.outfits, assets.catalog, assets.heroSkins);
            var anim = go.GetComponent<Animator>();
            if (anim != null)
            {
                // An instantiated animator keeps playing on its own, so it is settled
                // once and handed to the actor.
                anim.Rebind();
                // Rebind and a zero-time update put the animator into its starting pose before it
                // is switched off.
                anim.Update(0f);
                anim.enabled = false;
                go.AddComponent<CaptainActor>().Hero(anim, BattleView.HeroAttack[cls]);
            }
            return go;
        }
        private static Sprite Film(PawnDef d)
        {
            var kit = SoldierLooks.For(d);
            if (kit == null) return null;
            SoldierLooks.LookSpec spec = null;
            foreach (var l in SoldierLooks.Looks)
                if (l.Name == kit.Look && (spec == null || l.Mounted == d.Mounted)) spec = l;
            if (spec == null) return null;
            var assets = StoryAssets.Load();
            var model = assets?.characters?.characters.Find(x => x.pack == spec.Pack && x.name == spec.Character);
            if (model == null) return null;

            // Figures are staged far below and beside the scene, stepping 40 units along x for
            // each shot and wrapping after 16. Slot 0 is at x -900, slot 15 at -1500, and slot 16
            // is back at -900.
            var at = new Vector3(-900 - 40 * (slot++ % 16), -2200, 900);
            var go = UnityEngine.Object.Instantiate(model.prefab, at, Quaternion.Euler(0, 200, 0));
            go.transform.localScale = Vector3.one * spec.Size;
            var anim = go.GetComponent<Animator>();
            if (anim != null) anim.enabled = false;
            HideKitPieces(go, spec);

            // What the portrait wears is what the battle gives it.
            var loadout = LookStore.Get(LookDesign.SoldierId(spec.Name));
            var dressed = (loadout ?? new LookDesign()).AsOutfit(0);
            dressed.right = loadout?.Right ?? kit.Right ?? "";
            dressed.left = loadout?.Left ?? kit.Left ?? "";
            OutfitDresser.Apply(go, dressed, assets.outfits, assets.catalog);
            HideKitPieces(go, spec);
            if (loadout != null)
            {
                LookDresser.Attach(go, loadout, assets.catalog);
                LookDresser.Tint(go, loadout, assets.outfits);
                LookSizer.Put(go, loadout);
            }
            Transform anchor = string.IsNullOrEmpty(model.sampleRoot) ? go.transform : go.transform.Find(model.sampleRoot);
            foreach (var c in assets.characters.clips)
            {
                var clip = assets.characters.For(c, model.rig);
                if (clip != null && clip.name == spec.IdleClip) { clip.SampleAnimation((anchor != null ? anchor : go.transform).gameObject, 0f); break; }
            }
            foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Layer;

            // The whole figure and its gear, whatever shape it is.
            var bounds = new Bounds(at + Vector3.up, Vector3.one);
            var renderers = go.GetComponentsInChildren<Renderer>();
            bool first = true;
            foreach (var r in renderers)
            {
                // Hidden pieces are left out so they do not widen the frame.
                if (!r.enabled) continue;
                if (first) { bounds = r.bounds; first = false; }
                else bounds.Encapsulate(r.bounds);
            }

            var tex = RenderTexture.GetTemporary(Size, Size, 16, RenderTextureFormat.ARGB32);
            var camGo = new GameObject("Unit shot camera", typeof(Camera));
            var cam = camGo.GetComponent<Camera>();
            cam.cullingMask = 1 << Layer;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0, 0, 0, 0);
            cam.orthographic = true;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 40f;
            cam.targetTexture = tex;
            // Left disabled so it draws only on the explicit Render call below.
            cam.enabled = false;
            // Orthographic size is half the view height, so 0.55 of the larger side leaves a 10%
            // margin. A figure 2 tall and 1 wide gets size 1.1, a view 2.2 units across.
            cam.orthographicSize = Mathf.Max(bounds.size.y, bounds.size.x) * 0.55f;
            // Head-on and from a little above.
            var centre = bounds.center;
            // The camera sits 10 units in front of the figure and slightly above, looking back at
            // the bounds centre and a little down.
            var dir = (-go.transform.forward + Vector3.down * 0.15f).normalized;
            camGo.transform.SetPositionAndRotation(centre - dir * 10f, Quaternion.LookRotation(dir));
            cam.Render();

            var prev = RenderTexture.active;
            RenderTexture.active = tex;
            var image = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            image.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
            image.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(tex);
            UnityEngine.Object.Destroy(camGo);
            // Removed at once rather than at frame end, so it cannot appear on the shared layer in
            // another shot taken in the same frame.
            UnityEngine.Object.DestroyImmediate(go);
            var sprite = Sprite.Create(image, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f));
            sprite.name = "unit_" + d.Id;
            return sprite;
        }
    }
}
