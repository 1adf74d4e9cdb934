using System;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Ixtera.View
{
    /// <summary>
    /// The storyteller's voice and hands: character speech with a typing effect, and scrim cards.
    /// One each at a time — a new card replaces the last.
    /// </summary>
    public sealed class StoryUi
    {
        // Four panels around the pointed-at rect — a hole, not a blocker.
        private readonly Image[] dim = new Image[4];
        private readonly RectTransform root;
        private readonly Image ring, arrow;
        private readonly PolyRing plotRing;
        private RectTransform dialog, card;
        private string cardTitle;
        private static Sprite arrowSprite;

        public StoryUi(Transform parent, int order = 50)
        {
            var c = Ui.Canvas("Story UI", order);
            c.transform.SetParent(parent, false);
            root = (RectTransform)c.transform;
            for (int i = 0; i < 4; i++)
            {
                dim[i] = Ui.Rect(root, "Dim").gameObject.AddComponent<Image>();
                dim[i].color = new Color(0.05f, 0.06f, 0.1f, 0.62f);
                dim[i].enabled = false;
            }
            ring = Ui.Rect(root, "Ring").gameObject.AddComponent<Image>();
            ring.sprite = Ui.Circle;
            ring.color = new Color(1f, 0.85f, 0.25f, 0.9f);
            ring.raycastTarget = false;
            ring.enabled = false;
            ring.type = Image.Type.Simple;   // sized per target: a tile wants an oval, not a circle
            plotRing = Ui.Rect(root, "Plot ring").gameObject.AddComponent<PolyRing>();
            plotRing.raycastTarget = false;
            plotRing.enabled = false;
            arrow = Ui.Rect(root, "Arrow").gameObject.AddComponent<Image>();
            arrow.sprite = ArrowSprite();
            arrow.color = UiTheme.Gold;
            arrow.raycastTarget = false;
            arrow.enabled = false;
            arrow.gameObject.AddComponent<Outline>().effectColor = new Color(0, 0, 0, 0.5f);
        }

        // Down-pointing — set above its anchor, bobbing TOWARD it, so the tip lands on the target.
        private static Sprite ArrowSprite()
        {
            // The texture is built once and shared by every StoryUi, since the field is static.
            if (arrowSprite != null) return arrowSprite;
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                // Opaque width grows linearly from zero at row 0 to full width at row 63; with the
                // pivot at the bottom centre, the point sits at the anchor.
                float span = y / 64f * 0.5f;
                bool inside = Mathf.Abs(x / 64f - 0.5f) <= span;
                t.SetPixel(x, y, inside ? Color.white : Color.clear);
            }
            t.Apply();
            arrowSprite = Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0f));
            return arrowSprite;
        }

        public void Destroy() => UnityEngine.Object.Destroy(root.gameObject);

        /// <summary>Where Point last pointed — screen space, y-up. What a synthesized touch aims at.</summary>
        public Rect? LastPoint { get; private set; }

        /// <summary>Point at a screen rect (y-up, Input.mousePosition space). Null hides it.</summary>
        public void Point(Rect? screen, bool dimmed = true, Vector2[] plot = null)
        {
            LastPoint = screen;
            bool on = screen != null;
            for (int i = 0; i < 4; i++) dim[i].enabled = on && dimmed;
            ring.enabled = on && plot == null;
            arrow.enabled = on;
            plotRing.enabled = on && plot != null;
            if (!on) return;

            var size = root.rect.size;
            // Converts screen pixels to canvas units by height, so a canvas 1080 tall on a
            // 2160-pixel screen gives s = 0.5; Max(1, …) guards a zero-height screen.
            float s = size.y / Mathf.Max(1, Screen.height);
            var r = screen.Value;
            // Clamping to the canvas keeps a target partly off screen from pushing dim panels to
            // negative sizes; Place also floors sizes at zero.
            float x0 = Mathf.Clamp(r.xMin * s, 0, size.x),
                  x1 = Mathf.Clamp(r.xMax * s, 0, size.x),
                  y0 = Mathf.Clamp(r.yMin * s, 0, size.y), y1 = Mathf.Clamp(r.yMax * s, 0, size.y);
            // The four dim panels tile everything outside the clamped target rect (above, below,
            // left, right), leaving the target itself uncovered and clickable.
            Place(dim[0], 0, y1, size.x, size.y);
            Place(dim[1], 0, 0, size.x, y0);
            Place(dim[2], 0, y0, x0, y1);
            Place(dim[3], x1, y0, size.x, y1);

            float pulse = 1f + 0.08f * Mathf.Sin(Time.unscaledTime * 6f);
            // The ring's alpha swings between 0.1 and 0.6 on the same 6 rad/s clock as the pulse,
            // so size and brightness move together.
            var ringColor = new Color(1f, 0.85f, 0.25f, 0.35f + 0.25f * Mathf.Sin(Time.unscaledTime * 6f));
            if (plot != null)
            {
                // Plot vertices arrive in screen pixels and are scaled into canvas units; the ring
                // fills the whole canvas so those units line up with its local space.
                var poly = new Vector2[plot.Length];
                for (int i = 0; i < plot.Length; i++) poly[i] = plot[i] * s;
                Place(plotRing, 0, 0, size.x, size.y);
                plotRing.Points = poly;
                plotRing.color = new Color(1f, 0.82f, 0.15f, 0.85f + 0.15f * Mathf.Sin(Time.unscaledTime * 6f));
                plotRing.SetVerticesDirty();
            }
            else if (x1 - x0 > (y1 - y0) * 1.6f)
            {
                // A wide thing — a card, a bar — wants a RECTANGLE. A circle around it reads as "a dot here".
                ring.sprite = Ui.Rounded;
                ring.type = Image.Type.Sliced;
                ring.pixelsPerUnitMultiplier = 4;
                // Margin runs 4 to 16 units in step with pulse: (pulse - 1) / 0.08 is the raw
                // sine, so m = 10 + 6·sin.
                float m = 10f + 6f * (pulse - 1f) / 0.08f;
                Place(ring, x0 - m, y0 - m, x1 + m, y1 + m);
                ring.color = ringColor;
            }
            else
            {
                ring.sprite = Ui.Circle;
                ring.type = Image.Type.Simple;
                // Diameter is the longer side grown by up to 8% with the pulse plus 16 units of
                // clearance, centred on the target.
                float d = Mathf.Max(x1 - x0, y1 - y0) * pulse + 16f;
                Place(ring, (x0 + x1 - d) / 2f, (y0 + y1 - d) / 2f, (x0 + x1 + d) / 2f, (y0 + y1 + d) / 2f);
                ring.color = ringColor;
            }
            float bob = 14f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 3.5f));
            // When the target sits within 120 units of the top there is no room for the arrow
            // above it, so it flips below and points up.
            bool below = y1 + 120 > size.y;
            float cx = (x0 + x1) / 2;
            float ay = below ? y0 - 10 - bob : y1 + 10 + bob;
            Place(arrow, cx - 34, ay, cx + 34, ay + 78);
            // The sprite's pivot is at its base, so a 180° turn swings the arrow down from its
            // anchor; the second Place moves that base pivot to the far corner so the rotated
            // arrow sits centred below the target with its tip next to it.
            arrow.rectTransform.localEulerAngles = new Vector3(0, 0, below ? 180f : 0f);
            if (below) Place(arrow, cx + 34, ay, cx + 102, ay + 78); // recomputed so the bob lands on the target
        }

        private static void Place(Graphic g, float x0, float y0, float x1, float y1)
        {
            var r = g.rectTransform;
            r.anchorMin = r.anchorMax = Vector2.zero;
            r.pivot = Vector2.zero;
            r.anchoredPosition = new Vector2(x0, y0);
            r.sizeDelta = new Vector2(Mathf.Max(0, x1 - x0), Mathf.Max(0, y1 - y0));
        }

        public void Say(string speaker, Texture portrait, string text, Action next = null)
        {
            HideDialog();
            // A battle's dialog rides at the bottom; elsewhere it hangs from the top.
            bool battleScene = SceneManager.GetActiveScene().name == "Battle";
            // Height is content-driven: preferred height at the panel width.
            var panel = Ui.Rect(root, "Dialog");
            if (battleScene)
                Ui.At(panel, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 40), new Vector2(1100, 0));
            else
            {
                // On landscape the panel steps aside by up to 480, keeping a 24 px edge on each side.
                float W = root.rect.width;
                float off = 0;
                if (!ScreenFit.Portrait && W > 0)
                    off = Mathf.Clamp(480 - (W - 1100) / 2, 0, Mathf.Max(0, (W - 1100) / 2 - 24));
                Ui.At(panel, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(off, ScreenFit.Portrait ? -440 : -112), new Vector2(1100, 0));
            }
            Ui.FitContent(panel, false, true);
            Ui.VStack(panel, 0);   // it may grow; bottom-clamping it would cut the tail
            dialog = panel;
            // Records the most recent instance for Shown; an instance that never speaks is not
            // tracked.
            current = this;

            var card = Gui.Card(panel, 1100, "BasicFrame_Rectangle_04_Border_Ivory", 24, 22);
            Ui.Size(card, 1100, -1, -1);
            // The card comes with a vertical layout; it is swapped for a horizontal one so
            // portrait, words and Next sit in one row. DestroyImmediate is needed because a
            // GameObject cannot hold both layout groups at once.
            UnityEngine.Object.DestroyImmediate(card.GetComponent<VerticalLayoutGroup>());
            var hStack = card.gameObject.AddComponent<HorizontalLayoutGroup>();
            hStack.spacing = 20; hStack.padding = new RectOffset(24, 24, 22, 22);
            hStack.childAlignment = TextAnchor.MiddleLeft;
            hStack.childControlWidth = true; hStack.childControlHeight = true;
            hStack.childForceExpandWidth = false; hStack.childForceExpandHeight = false;

            if (portrait != null)
            {
                var frame = Gui.Spawn("ItemFrame_01_Normal_Brown", card);
                Ui.Size(frame, 156, 156, -1);
                var face = Ui.Rect(frame, "Face").gameObject.AddComponent<RawImage>();
                face.texture = portrait;
                face.raycastTarget = false;
                Ui.Fill(face.rectTransform, 12);
            }

            var col = Ui.Rect(card, "Words");
            Ui.VStack(col, 8);
            Ui.Size(col, portrait != null ? 720 : 900, -1, 1);  // min 1 so the right edge is FIXED

            if (!string.IsNullOrEmpty(speaker))
            {
                var nameTab = Gui.Spawn("Label_Tapered_02_Blue", col);
                var nm = Gui.SetText(nameTab, speaker);
                float w = nm != null ? nm.GetPreferredValues(speaker).x + 70 : 260;
                Ui.Size(nameTab, Mathf.Clamp(w, 160, 520), 50, -1);
                nameTab.GetComponent<LayoutElement>().flexibleWidth = 0;   // hugs its text
                // Without turning off forced expansion, the name tab would stretch to the full
                // column width and ignore its own preferred width.
                col.GetComponent<VerticalLayoutGroup>().childForceExpandWidth = false;
            }

            var line = Gui.Text(col, text, 31f, GuiPro.Ink, TextAlignmentOptions.Left);
            Ui.Size(line, portrait != null ? 720 : 900);
            // Text starts hidden and is revealed by the tween. Reveal time is length / 55 s, kept
            // between 0.3 and 2.2 s, so 110 characters take 2 s.
            line.maxVisibleCharacters = 0;
            int len = text.Length;
            Tween.To(line, Mathf.Clamp(len / 55f, 0.3f, 2.2f), t =>
            {
                line.maxVisibleCharacters = Mathf.CeilToInt(t * len);
            }, Ease.Linear, delay: 0.15f);

            var reveal = line.gameObject.AddComponent<UiButton>();
            line.raycastTarget = true;
            reveal.Background = card.GetComponent<Image>();
            // Tapping the text skips the typing: the tween stops and every character is shown.
            reveal.OnClick = () => { Tween.Kill(line); line.maxVisibleCharacters = 99999; };

            if (next != null)
            {
                var nextButton = Gui.Button(card, "Next", ButtonStyle.Go, next, 88, 160);
                Tween.Bounce((RectTransform)nextButton.transform, 0.35f, 0.25f);
            }

            Tween.SlideIn(panel, new Vector2(0, 60f));
        }

        public void HideDialog()
        {
            if (dialog != null) UnityEngine.Object.Destroy(dialog.gameObject);
            dialog = null;
        }

        /// <summary>The live dialog panel, while it hangs from the top of the screen.</summary>
        static StoryUi current;
        /// <summary>
        /// An anchor above 0.5 means the panel hangs from the top, which is never true of the
        /// bottom-anchored battle layout.
        /// </summary>
        public static RectTransform Shown => current != null && current.dialog != null && current.dialog.anchorMin.y > 0.5f
            ? current.dialog : null;

        // ---- scrim cards (level up, game over) ----

        public RectTransform Card(string title, string text, params (string, ButtonStyle, Action)[] buttons)
        {
            // Checked before HideCard clears card; a card reopened under the same title skips the
            // fade, bounce and pop animations.
            bool reused = card != null && cardTitle == title;
            HideCard();
            cardTitle = title;
            var dim = Ui.Rect(root, "Shade").gameObject.AddComponent<Image>();
            dim.color = new Color(0.03f, 0.04f, 0.08f, 0.6f);
            Ui.Fill(dim.rectTransform);
            // The scrim is the card root, so destroying it in HideCard takes the panel with it.
            card = dim.rectTransform;
            // A reopened card is the same card: a snap, not a flash — the pop is for the first reveal.
            if (!reused) Tween.Fade(dim, 1f, 0.25f, 0);
            // Height is content-driven, like Say's: a card's copy wraps.
            var panel = Gui.Card(card, 1040, "Popup_Box_02_DecoLine_Basic", 56, 44, 18);
            Ui.At(panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1040, 0));
            var head = Gui.Spawn("Title_01_NoDeco_Tangerine", panel);
            Ui.Size(head, -1, 110, -1);   // fits 54pt copy
            var heading = Gui.SetText(head, title);
            if (heading != null)
            {
                if (Gui.Pro != null && Gui.Pro.wordsOutline != null) heading.font = Gui.Pro.wordsOutline;
                heading.color = Color.white;
                heading.fontSize = 54;
                heading.enableAutoSizing = true;
                heading.fontSizeMin = 30; heading.fontSizeMax = 54;
            }

            Gui.Text(panel, text, 32f, GuiPro.InkSoft, TextAlignmentOptions.Center);

            if (buttons.Length > 0)
            {
                var row = Ui.Rect(panel, "Buttons");
                Ui.HStack(row, 18, alignment: TextAnchor.MiddleCenter);
                Ui.Size(row, -1, 100, -1);
                int k = 0;
                foreach (var (label, style, action) in buttons)
                {
                    var b = Gui.Button(row, label,
                        style == ButtonStyle.Go ? ButtonStyle.Go : style, action, 96, -1);
                    // Buttons bounce one after another, 70 ms apart, starting after the scrim's
                    // 0.25 s fade.
                    if (!reused) Tween.Bounce((RectTransform)b.transform, amount: 0.4f, delay: 0.25f + k * 0.07f);
                    k++;
                }
            }

            // A reopened card is the same card — the pop is for the first reveal.
            if (!reused) Tween.PopIn(panel, 0.38f);
            return panel;
        }

        /// <summary>Take the cards down — and the scrim that dims the screen behind them. A dim that
        /// outlives its card is a dark panel with nothing in it, which reads as "broken".</summary>
        public void HideCard()
        {
            if (card != null) UnityEngine.Object.Destroy(card.gameObject);
            card = null;
        }

        /// <summary>Forgets the last title, so the next Card plays its reveal again.</summary>
        public void ForgetCard() => cardTitle = null;

        public void Clear() { Point(null); HideDialog(); HideCard(); }

        public RectTransform Root => root;
    }

    /// <summary>A ring traced around a POLYGON — the plot's own boundary, vertex for vertex. A circle
    /// reads as "a thing HERE"; the shape IS the identification.</summary>
    public sealed class PolyRing : UnityEngine.UI.MaskableGraphic
    {
        /// <summary>In rect-local UI units, closed implicitly.</summary>
        public Vector2[] Points;
        public float Width = 11f;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // Fewer than three points encloses no area, so nothing is drawn.
            if (Points == null || Points.Length < 3) return;
            int n = Points.Length;
            Vector2 c = Vector2.zero;
            foreach (var p in Points) c += p;
            // The vertex average is used as the fan centre. The fill is only right when every edge
            // can be seen from that point, as in a convex shape.
            c /= n;
            // A fill at a quarter the stroke's opacity: the plot reads as AREA before it reads as a
            // line, and two idle lots sitting side by side no longer look like one object.
            Color fill = new Color(color.r, color.g, color.b, color.a * 0.22f);
            int mid = vh.currentVertCount;
            vh.AddVert(c, fill, Vector2.zero);
            for (int i = 0; i < n; i++) vh.AddVert(Points[i], fill, Vector2.zero);
            // Fan triangles from the centre to each edge; the modulo closes the last edge back to
            // vertex 0.
            for (int i = 0; i < n; i++) vh.AddTriangle(mid, mid + 1 + i, mid + 1 + (i + 1) % n);
            for (int i = 0; i < n; i++)
            {
                Vector2 a = Points[i], b = Points[(i + 1) % n];
                Vector2 o = (c - a).normalized, d = (c - b).normalized;   // toward the centre
                int v = vh.currentVertCount;
                // Each edge becomes a quad that reaches 0.5·Width outward and Width inward along
                // the direction to the centre, so the stroke leans inward.
                vh.AddVert(a - o * Width * 0.5f, color, Vector2.zero);
                vh.AddVert(b - d * Width * 0.5f, color, Vector2.zero);
                vh.AddVert(b + d * Width, color, Vector2.zero);
                vh.AddVert(a + o * Width, color, Vector2.zero);
                vh.AddTriangle(v, v + 1, v + 2);
                vh.AddTriangle(v, v + 2, v + 3);
            }
        }
    }

    /// <summary>
    /// Offscreen thumbnails of 3D prefabs, made by the same pipeline the game uses. Each build is shot
    /// on its own layer by an orthographic camera, and baked a few per frame so filling a tray never hitches.
    /// </summary>
    public sealed class ThumbShooter
    {
        public static readonly Quaternion Front = Quaternion.Euler(12, 25, 0);
        public static readonly Quaternion Side = Quaternion.Euler(28, -35, 0);

        const int Layer = 31;
        readonly int size;
        readonly Camera cam;
        readonly RenderTexture rt;
        readonly System.Collections.Generic.Dictionary<string, Texture2D> done = new();
        readonly System.Collections.Generic.List<(string, Func<GameObject>, Quaternion, RawImage)> queue = new();

        public ThumbShooter(int size, Color background)
        {
            this.size = size;
            cam = new GameObject("Thumbnail camera", typeof(Camera)).GetComponent<Camera>();
            cam.enabled = false;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = background;
            // int.MinValue has only bit 31 set, which is the mask for layer 31.
            cam.cullingMask = int.MinValue;        // layer 31 alone
            cam.orthographic = true;
            rt = new RenderTexture(size, size, 16);
            cam.targetTexture = rt;
            foreach (var c in Camera.allCameras)
                if (c != cam) c.cullingMask &= ~int.MinValue;   // …and keep it away from every other camera
        }

        /// <summary>Bakes on demand, a few per frame — waiting for a whole drawer to fill reads as a hang.</summary>
        public void Want(string key, Func<GameObject> build, Quaternion view, RawImage img)
        {
            // Cached keys are served at once; any other request waits in a FIFO queue, so the same
            // key queued twice is shot only once.
            if (done.TryGetValue(key, out var tex)) { img.texture = tex; return; }
            queue.Add((key, build, view, img));
        }

        /// <summary>The tray changed: everything still waiting may no longer be on screen to bake.</summary>
        public void Forget() => queue.Clear();

        public void Serve(int perFrame = 4)
        {
            for (int k = 0; k < perFrame && queue.Count > 0; k++)
            {
                var (key, build, view, img) = queue[0];
                queue.RemoveAt(0);
                // A destroyed RawImage compares equal to null in Unity, so requests whose tray is
                // gone are dropped without rendering. Each one still uses up a slot in this
                // frame's budget.
                if (img == null) continue;   // its tray was rebuilt meanwhile
                if (!done.TryGetValue(key, out var tex)) done[key] = tex = Shoot(build, view);
                img.texture = tex;
            }
        }

        Texture2D Shoot(Func<GameObject> build, Quaternion view)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGB24, false);
            GameObject g = null;
            try { g = build(); } catch (Exception e) { Debug.LogWarning("[Ixtera] thumb: " + e.Message); }
            // A failed or null build yields a blank texture, and that blank is cached under its
            // key as well.
            if (g == null) return tex;
            // Moved far below the world so it stays clear of scene geometry while it is being
            // shot.
            g.transform.position += new Vector3(0, -1000, 0);
            Bounds b = default; bool any = false;
            foreach (var t in g.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Layer;
            foreach (var r in g.GetComponentsInChildren<Renderer>(true))
            {
                // Only renderers that will actually draw count toward the framing bounds.
                if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                // Skinned bounds only refit while the renderer is on screen.
                if (r is SkinnedMeshRenderer smr) smr.updateWhenOffscreen = true;
                if (any) b.Encapsulate(r.bounds); else { b = r.bounds; any = true; }
            }
            if (any)
            {
                // Pad by the LONGEST axis, not a constant: a 9-head body used to crop off the top.
                float m = Mathf.Max(b.size.x, b.size.y, b.size.z, 0.01f);
                cam.orthographicSize = m * 0.6f;
                cam.transform.SetPositionAndRotation(b.center - view * Vector3.forward * m * 3f, view);
                cam.nearClipPlane = 0.01f;
                cam.farClipPlane = m * 8f;
                // Through the render pipeline where it takes a request; a plain Render otherwise.
                var req = new UnityEngine.Rendering.Universal.UniversalRenderPipeline.SingleCameraRequest
                    { destination = rt };
                if (UnityEngine.Rendering.RenderPipeline.SupportsRenderRequest(cam, req))
                    UnityEngine.Rendering.RenderPipeline.SubmitRenderRequest(cam, req);
                else
                    cam.Render();
                // ReadPixels copies from the active render texture, so the previous one is put
                // back afterwards.
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                tex.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                tex.Apply();
                RenderTexture.active = prev;
            }
            // Removed in the same frame, so the model never appears in a normal frame on layer 31.
            UnityEngine.Object.DestroyImmediate(g);
            return tex;
        }
    }

    /// <summary>
    /// Drag hand-off: a horizontal drag from a draggable row carries a copy until release, so a
    /// drag STARTED over a ScrollRect still takes it when it clearly goes that way. Vertical drags
    /// scroll normally.
    /// </summary>
    public sealed class DragOut : MonoBehaviour, UnityEngine.EventSystems.IBeginDragHandler, UnityEngine.EventSystems.IDragHandler, UnityEngine.EventSystems.IEndDragHandler
    {
        public string Label;
        public Action Dropped;       // called with pointer up OVER THE WORLD

        UnityEngine.UI.ScrollRect scroll;
        bool carrying;
        RectTransform ghost;

        public void OnBeginDrag(UnityEngine.EventSystems.PointerEventData e)
        {
            scroll = GetComponentInParent<UnityEngine.UI.ScrollRect>();
            // The first movement decides the mode for the whole drag: mostly horizontal carries a
            // copy, otherwise the drag goes to the parent ScrollRect.
            carrying = Mathf.Abs(e.delta.x) > Mathf.Abs(e.delta.y);
            if (!carrying) { if (scroll != null) scroll.OnBeginDrag(e); return; }
            var canvas = GetComponentInParent<Canvas>().rootCanvas;
            ghost = Ui.Rect((RectTransform)canvas.transform, "Dragging");
            ghost.sizeDelta = new Vector2(260, 46);
            var img = ghost.gameObject.AddComponent<Image>();
            img.color = new Color(0.25f, 0.55f, 0.95f, 0.85f);
            img.raycastTarget = false;
            var l = Ed.Label(ghost, Label, 20f, Color.white, TextAlignmentOptions.Center, true);
            l.raycastTarget = false;
            Ui.Fill(l.rectTransform, 2);
            // Places the ghost under the pointer right away instead of waiting for the next drag
            // event.
            OnDrag(e);
        }

        public void OnDrag(UnityEngine.EventSystems.PointerEventData e)
        {
            if (!carrying) { if (scroll != null) scroll.OnDrag(e); return; }
            if (ghost != null) ghost.position = e.position;
        }

        public void OnEndDrag(UnityEngine.EventSystems.PointerEventData e)
        {
            if (!carrying) { if (scroll != null) scroll.OnEndDrag(e); return; }
            carrying = false;
            if (ghost != null) Destroy(ghost.gameObject);
            ghost = null;
            // Dropped fires only when the release lands outside the UI; a drop back on a panel
            // does nothing.
            if (!Ui.OverUi(e.position)) Dropped?.Invoke();
        }

        /// <summary>
        /// Cleans up the ghost if the row is destroyed mid-drag, since the ghost lives on the root
        /// canvas, not under the row.
        /// </summary>
        void OnDestroy() { if (ghost != null) Destroy(ghost.gameObject); }
    }
}
