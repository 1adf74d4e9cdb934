/*
 * Renders hero and soldier models on layer 30, away from the world and the interface, with cameras
 * that see only that layer. Bust instantiates a prefab far out of sight, dresses it, frames the
 * head with an orthographic camera and renders once into a temporary 256-pixel texture. It copies
 * that texture into a sprite, destroys the model and camera, and caches the sprite by key. Make
 * and MakeSoldier add a HeroStage to a RawImage, place and dress a model, then Film gives it a
 * lasting camera and render texture. Update poses and turns the model each frame from drags and a
 * sway, and OnDestroy removes the model, camera and texture.
 */
using System;
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Ixtera.View
{
    /// <summary>
    /// The hero's showpiece: the hero model turns on its stand, holding an idle pose, turning
    /// into their attack animation on a tap, and settling back into the turn.
    /// Drawn offscreen and handed to the hero card as a render texture.
    /// </summary>
    public sealed class HeroStage : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler, IPointerClickHandler
    {
        /// <summary>
        /// Counts every stage made; with % 8 the models stand 60 apart over eight x positions, and
        /// the ninth stage reuses the first position.
        /// </summary>
        static int slots;
        const int Layer = 30; // its own layer, far from the world and the ui

        GameObject hero;
        Animator anim;
        Camera cam;
        RenderTexture rt;
        int kind;
        /// <summary>
        /// Turn added by drags, in degrees: 0.4 per pixel moved.
        /// </summary>
        float dragged;
        /// <summary>
        /// Set only by MakeSoldier; when set it poses the model by hand instead of the animator.
        /// </summary>
        AnimationClip idle;
        /// <summary>
        /// Where the idle clip is sampled: the character's named sample root when it is found, else
        /// the model's root.
        /// </summary>
        GameObject sampleOn;
        /// <summary>
        /// Shared for the session by every caller; null entries remember a failed render so it is
        /// not tried again.
        /// </summary>
        static readonly Dictionary<int, Sprite> busts = new Dictionary<int, Sprite>();

        /// <summary>The hero's portrait: the model rendered once at head and shoulders, kept per key.</summary>
        /// <param name="kind">A class pick, 0..3.</param>
        public static Sprite ClassBust(int kind) => kind >= 0 && kind <= 3 ? Bust(0, kind) : null;

        /// <summary>
        /// A portrait of 0 gives class -1 and key 0, which yields no prefab, so that call caches
        /// and returns null.
        /// </summary>
        public static Sprite Bust(int portrait) => Bust(portrait, -1);

        static Sprite Bust(int portrait, int classKind)
        {
            // Portraits key by their own id; class picks map to -1 for kind 0 through -4 for kind
            // 3, apart from any positive portrait id.
            int key = portrait != 0 ? portrait : -1 - classKind;
            if (busts.TryGetValue(key, out Sprite cached))
            {
                return cached;
            }
            var p = portrait != 0 ? HeroKit.GetPortrait(portrait) : null;
            var assets = StoryAssets.Load();
            // A portrait's Class counts from 1: Class 2 gives slot 1, and out-of-range values are
            // clamped into 0..3.
            int slot = p != null ? Mathf.Clamp(p.Class - 1, 0, 3) : Mathf.Clamp(classKind, 0, 3);
            GameObject prefab = p == null && classKind < 0 || assets?.heroPrefabs == null || slot >= assets.heroPrefabs.Length
                ? null : assets.heroPrefabs[slot];
            if (prefab == null)
            {
                busts[key] = null;
                return null;
            }
            // Out of sight: the hero dressed in their look, or painted when they wear a portrait skin.
            var at = new Vector3(-600f, -1500f, 700f);
            var o = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, 160f, 0f));
            bool skinned = LookDresser.DressHero(o, slot, portrait, null, assets.outfits, assets.catalog, assets.heroSkins);
            // Skins are laid out four per slot, the plain material first: slot 1 with Texture 2
            // swaps index 4 for index 6. The length check makes sure the slot's four entries
            // exist.
            if (!skinned && p != null && p.Texture > 0 && assets.heroSkins != null && assets.heroSkins.Length >= (slot + 1) * 4)
            {
                var plain = assets.heroSkins[slot * 4];
                var paint = assets.heroSkins[slot * 4 + p.Texture];
                foreach (var r in o.GetComponentsInChildren<Renderer>(true))
                {
                    var mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        if (mats[i] == plain)
                        {
                            mats[i] = paint;
                        }
                    }
                    // The sharedMaterials getter returns a copy, so the edited array must be
                    // assigned back.
                    r.sharedMaterials = mats;
                }
            }
            foreach (var t in o.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = Layer;
            }
            var animator = o.GetComponent<Animator>();
            if (animator != null)
            {
                // Rebind followed by Update(0) poses the model in its default state now, instead
                // of on the next frame.
                animator.Rebind();
                animator.Update(0f);
            }
            // Runs the sizer's LateUpdate at once so its sizing is in place before the single
            // render; with no LookSizer, nothing is sent.
            o.GetComponent<LookSizer>()?.SendMessage("LateUpdate", SendMessageOptions.DontRequireReceiver);

            // Head and shoulders: the head on the middle line.
            Transform head = null;
            foreach (var t in o.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "head")
                {
                    head = t;
                    break;
                }
            }
            // A 0.3 box on the head, or one unit above the placement point, grows to take in
            // renderer centres above it. The box is used only as the aim when no head bone is
            // found.
            var b = new Bounds(head != null ? head.position : at + Vector3.up, Vector3.one * 0.3f);
            foreach (var r in o.GetComponentsInChildren<Renderer>())
            {
                if (r.bounds.center.y > b.center.y - 0.25f)
                {
                    b.Encapsulate(r.bounds.center);
                }
            }
            // ARGB32 keeps the alpha channel, so the clear colour below leaves a transparent
            // background.
            var tex = RenderTexture.GetTemporary(256, 256, 16, RenderTextureFormat.ARGB32);
            var camObj = new GameObject("Bust camera", typeof(Camera));
            var bc = camObj.GetComponent<Camera>();
            // Only the stage's own layer, as the film camera sees it.
            bc.cullingMask = 1 << Layer;
            bc.clearFlags = CameraClearFlags.SolidColor;
            bc.backgroundColor = new Color(0f, 0f, 0f, 0f);
            bc.orthographic = true;
            bc.nearClipPlane = 0.05f;
            bc.farClipPlane = 30f;
            bc.targetTexture = tex;
            // Disabled so it draws only on the explicit Render call below.
            bc.enabled = false;
            Vector3 aim = head != null ? head.position + Vector3.down * 0.05f : b.center;
            // Half the view's height: 0.9 times the head's world scale with a floor of 0.35, or
            // 0.6 when there is no head.
            float half = head != null ? Mathf.Max(0.35f, head.lossyScale.y * 0.9f) : 0.6f;
            bc.orthographicSize = half;
            // Placed 5 units out along the model's forward and looking back at it, well within the
            // 30-unit far plane.
            bc.transform.SetPositionAndRotation(aim + o.transform.forward * 5f, Quaternion.LookRotation(-o.transform.forward));
            bc.Render();
            // ReadPixels copies from the active render texture, so it is switched in and the
            // previous one restored.
            var prev = RenderTexture.active;
            RenderTexture.active = tex;
            var shot = new Texture2D(256, 256, TextureFormat.RGBA32, false);
            shot.ReadPixels(new Rect(0, 0, 256, 256), 0, 0);
            shot.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(tex);
            UnityEngine.Object.Destroy(camObj);
            // Removed at once rather than at the end of the frame, so nothing is left standing out
            // of sight.
            UnityEngine.Object.DestroyImmediate(o);
            var sprite = Sprite.Create(shot, new Rect(0, 0, 256, 256), new Vector2(0.5f, 0.5f));
            sprite.name = "bust_" + key;
            busts[key] = sprite;
            return sprite;
        }

        /// <summary>
        /// A looked-at character as a living page: their own body from the game's look table, their
        /// own size and skins and props, their own clip, turning on the stand in front of the given background.
        /// </summary>

        public static HeroStage MakeSoldier(RawImage img, SoldierLooks.LookSpec spec, LookDesign design, SoldierLooks.Kit kit, Color background)

        {
            // Finds the character by pack and name; with no match, null is returned before any
            // component or model is made.
            var assets = StoryAssets.Load();
            var c = assets?.characters?.characters.Find(x => x.pack == spec.Pack && x.name == spec.Character);
            if (c == null)
            {
                return null;
            }
            var stage = img.gameObject.AddComponent<HeroStage>();
            // A negative kind makes OnPointerClick ignore taps.
            stage.kind = -1; // soldiers come up on their own, in their own clip
            var at = new Vector3(60f * (slots++ % 8), -700f, 400f);
            // Starts at the stage's default yaw of 18 degrees.
            stage.hero = UnityEngine.Object.Instantiate(c.prefab, at, Quaternion.Euler(0f, stage.yaw, 0f));
            stage.hero.transform.localScale = Vector3.one * spec.Size;
            var animator = stage.hero.GetComponent<Animator>();
            if (animator != null)
            {
                animator.enabled = false; // the idle clip is sampled by hand instead
            }
            // When the named child is missing, Find gives null and the model's root is used.
            var root = string.IsNullOrEmpty(c.sampleRoot) ? stage.hero.transform : stage.hero.transform.Find(c.sampleRoot);
            stage.sampleOn = (root != null ? root : stage.hero.transform).gameObject;

            // The look's hidden parts leave the figure, before the outfit goes on and again after.
            void Hide()
            {
                foreach (var r in stage.hero.GetComponentsInChildren<Renderer>(true))
                {
                    if (Array.IndexOf(spec.Hide, r.gameObject.name) >= 0)
                    {
                        r.enabled = false;
                    }
                }
            }

            Hide();
            var o = (design ?? new LookDesign()).AsOutfit(0);
            // Hand props come from the design first, then the kit, else they are left empty.
            o.right = design?.Right ?? kit?.Right ?? "";
            o.left = design?.Left ?? kit?.Left ?? "";

            OutfitDresser.Apply(stage.hero, o, assets.outfits, assets.catalog);
            Hide();
            if (design != null)
            {
                LookDresser.Attach(stage.hero, design, assets.catalog);
                LookDresser.Tint(stage.hero, design, assets.outfits);
                LookSizer.Put(stage.hero, design);
            }
            // Takes the first clip whose version for this rig carries the look's idle name; with
            // none, idle stays null and Update never poses the figure.
            foreach (var clip in assets.characters.clips)
            {
                var a = assets.characters.For(clip, c.rig);
                if (a != null && a.name == spec.IdleClip)
                {
                    stage.idle = a;
                    break;
                }
            }
            stage.Film(img, at, background);
            return stage;
        }

        void Film(RawImage img, Vector3 at, Color background)
        {
            // One layer the camera sees alone, so the world and the ui stay out of the picture.
            foreach (var t in hero.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = Layer;
            }
            if (idle != null)
            {
                idle.SampleAnimation(sampleOn, 0f); // pose it before it is framed
            }
            // Without renderers, framing falls back to a one-unit box a unit above the placement
            // point.
            var b = new Bounds(at + Vector3.up, Vector3.one);
            var all = hero.GetComponentsInChildren<Renderer>();
            if (all.Length > 0)
            {
                b = all[0].bounds;
                foreach (var r in all)
                {
                    b.Encapsulate(r.bounds);
                }
            }
            // Keeps framing sane for tiny or huge bounds: between 0.5 and 6 units tall.
            float height = Mathf.Clamp(b.size.y, 0.5f, 6f);
            var shown = img.rectTransform.rect.size;
            // The texture follows the image's shape: a 700 x 500 image gives 1.4 and a 588 x 420
            // texture. Before layout gives a height above 1, 1.4 is used.
            float shape = shown.y > 1f ? shown.x / shown.y : 1.4f;
            rt = new RenderTexture(Mathf.RoundToInt(420f * shape), 420, 16) { antiAliasing = 2 };
            img.texture = rt;
            var camObj = new GameObject("Hero stage camera", typeof(Camera));
            cam = camObj.GetComponent<Camera>();
            cam.cullingMask = 1 << Layer;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = background;
            cam.fieldOfView = 28f;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 40f;
            cam.targetTexture = rt;
            cam.depth = -5f;
            const float deg = 0.2443461f; // 14 degrees
            // Half the 28-degree view spans 0.62 of the height: a 2-unit figure gives 1.24 / tan
            // 14° ≈ 4.97, framing 2.48 units with room above and below.
            float dist = height * 0.62f / Mathf.Tan(deg);
            var look = new Vector3(at.x, b.center.y, at.z);
            // Set 12% of the height above centre on the +z side, looking back down at the middle
            // of the bounds.
            camObj.transform.SetPositionAndRotation(look + new Vector3(0f, height * 0.12f, dist), Quaternion.LookRotation(new Vector3(0f, -height * 0.12f, -dist)));
        }

        void Play(string clip)
        {
            if (anim == null)
            {
                return;
            }
            // Does nothing for soldier stages, which have no animator; the 0.15-second blend
            // softens the cut between clips.
            anim.CrossFadeInFixedTime(clip, 0.15f);
            playing = clip;
        }

        float yaw = 18;
        float lastDrag = -10f;
        /// <summary>
        /// Update treats this state name as idle and returns to it after one-off clips.
        /// </summary>
        string playing = "Idle_A"; // what the animator holds

        void Update()
        {
            if (hero == null)
            {
                return;
            }
            if (idle != null)
            {
                // Unscaled time keeps the pose moving while the game is paused; the 0.05 floor
                // stops a zero-length clip from breaking Repeat.
                idle.SampleAnimation(sampleOn, Mathf.Repeat(Time.unscaledTime, Mathf.Max(0.05f, idle.length)));
            }
            // A one-off clip returns to Idle_A at 95% of its run.
            if (anim != null && playing != "Idle_A")
            {
                var s = anim.GetCurrentAnimatorStateInfo(0);
                if (s.IsName(playing) && s.normalizedTime >= 0.95f)
                {
                    Play("Idle_A");
                }
            }
            // It idles on the stand; a drag turns it, and a while after the last drag it sways gently.
            float wiggle = Time.unscaledTime - lastDrag > 1.5f ? 10f * Mathf.Sin(Time.unscaledTime * 0.7f) : 0f;
            // With yaw 18 and a 100-pixel drag right (dragged -40), the model faces -22 degrees,
            // plus up to ±10 once 1.5 s have passed since the last drag.
            hero.transform.rotation = Quaternion.Euler(0f, yaw + dragged + wiggle, 0f);
        }

        public void OnBeginDrag(PointerEventData e) => lastDrag = Time.unscaledTime;

        public void OnDrag(PointerEventData e)
        {
            // Moving right lowers the angle; 100 pixels turn it 40 degrees.
            dragged -= e.delta.x * 0.4f;
            lastDrag = Time.unscaledTime;
        }

        public void OnEndDrag(PointerEventData e) => lastDrag = Time.unscaledTime;

        public void OnPointerClick(PointerEventData e)
        {
            // A click that ends a drag, or any tap on a soldier stage, plays nothing.
            if (e.dragging || kind < 0)
            {
                return;
            }
            // The kind is clamped so it always indexes the four-entry attack table.
            Play(BattleView.HeroAttack[Mathf.Clamp(kind, 0, 3)]);
        }

        void OnDestroy()
        {
            if (hero != null)
            {
                Destroy(hero);
            }
            if (cam != null)
            {
                Destroy(cam.gameObject);
            }
            if (rt != null)
            {
                // Releases the texture's GPU memory; the model and camera are separate objects and
                // are destroyed above.
                rt.Release();
            }
        }

        /// <summary>
        /// kind indexes the skin layout and the cast and attack tables; a non-zero portrait lets
        /// its paint stand in when no look is applied.
        /// </summary>
        public static HeroStage Make(RawImage img, GameObject prefab, int kind, Color background, int portrait = 0, SkinRecord skin = null)
        {
            var stage = img.gameObject.AddComponent<HeroStage>();
            stage.kind = kind;
            var at = new Vector3(60f * (slots++ % 8), -700f, 400f);
            stage.hero = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, stage.yaw, 0f));
            // Their own look goes on first; failing that, the portrait skin recolours the plain material.
            var p = portrait != 0 ? HeroKit.GetPortrait(portrait) : null;
            var assets = StoryAssets.Load();
            var heroSkins = assets?.heroSkins;
            bool skinned = LookDresser.DressHero(stage.hero, kind, portrait, skin,
                StoryAssets.Load()?.outfits, StoryAssets.Load()?.catalog, heroSkins);
            // As in Bust, the painted material replaces the plain one, here only when the painted
            // entry exists.
            if (!skinned && p != null && p.Texture > 0 && heroSkins != null && heroSkins.Length >= (kind + 1) * 4
                && heroSkins[kind * 4 + p.Texture] != null)
            {
                var plain = heroSkins[kind * 4];
                var paint = heroSkins[kind * 4 + p.Texture];
                foreach (var r in stage.hero.GetComponentsInChildren<Renderer>(true))
                {
                    var mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        if (mats[i] == plain)
                        {
                            mats[i] = paint;
                        }
                    }
                    r.sharedMaterials = mats;
                }
            }
            stage.anim = stage.hero.GetComponent<Animator>();
            stage.Film(img, at, background);
            // Opens on the hero's cast clip; Update brings it back to Idle_A near that clip's end.
            stage.Play(BattleView.HeroCast[Mathf.Clamp(kind, 0, 3)]);
            return stage;
        }
    }
}
