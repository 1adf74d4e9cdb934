// Stand-in for the Unity engine and its UI package (not Unity's code), written from the
// project's calls: canvases, the event system's pointer events, graphics, buttons, fields,
// sliders, scroll views and the layout components.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour, IRectComponent
    {
        float scale = 1f;
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
        public float scaleFactor { get => scale; set { scale = Math.Max(0.0001f, value); } }
        internal bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (var t = transform.parent; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c != null) top = c; }
                return top;
            }
        }

        // A screen canvas's rect is the screen, measured in its own units.
        internal void Drive()
        {
            if (!isRootCanvas) return;
            var rt = (RectTransform)transform;
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Screen.width, Screen.height) / scale;
            rt.localScale = new Vector3(scale, scale, scale);
            rt.localRotation = Quaternion.identity;
            rt.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        }

        public static void ForceUpdateCanvases() => Layout.RebuildAll();
    }

    /// <summary>
    /// Alpha is only stored; nothing here applies it, unlike Unity, where a CanvasGroup's alpha
    /// multiplies into that of every graphic beneath it.
    /// </summary>
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    public class UIBehaviour : MonoBehaviour { }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 scrollDelta { get; set; }
        public bool dragging { get; set; }
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        GameObject selected;
        public GameObject currentSelectedGameObject => selected != null ? selected : null;
        /// <summary>
        /// Only the field is stored: no deselect or select events go to the old and new objects,
        /// unlike Unity's EventSystem, which sends them when the selection changes.
        /// </summary>
        internal void SetSelectedGameObject(GameObject go) { selected = go; }
        void OnEnable() { if (current == null) current = this; }
        void OnDisable() { if (current == this) current = null; }
    }

    public class BaseRaycaster : UIBehaviour { }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour, IRectComponent
    {
        internal VertexHelper mesh;
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
        public Canvas canvas => GetComponentInParent<Canvas>(true);

        // Nothing is drawn: the mesh is built, as a renderer would ask, and kept.
        public virtual void SetVerticesDirty()
        {
            // The mesh is rebuilt at once on this call, whereas Unity only marks the graphic dirty
            // and rebuilds its mesh in the next canvas update.
            mesh ??= new VertexHelper();
            mesh.Clear();
            OnPopulateMesh(mesh);
        }

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = rectTransform.rect;
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, new Vector2(0, 0));
            vh.AddVert(new Vector3(r.xMin, r.yMax), color, new Vector2(0, 1));
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, new Vector2(1, 1));
            vh.AddVert(new Vector3(r.xMax, r.yMin), color, new Vector2(1, 0));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        // What a layout asks of the graphic's own content.
        internal virtual float Preferred(int axis) => 0f;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Filled = 3 }
        public enum FillMethod { Horizontal, Radial360 = 4 }
        public enum OriginHorizontal { Left, Right }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        float fill = 1f;
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public float alphaHitTestMinimumThreshold { get; set; }
        /// <summary>
        /// A sliced image prefers zero size here, while Unity gives it the size of the sprite's
        /// borders; other types use the sprite's pixel size without Unity's division by the image's
        /// pixels per unit.
        /// </summary>
        internal override float Preferred(int axis) => sprite != null && type != Type.Sliced ? sprite.rect.size[axis] : 0f;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public enum HorizontalWrapMode { Wrap, Overflow }

    public class Text : MaskableGraphic
    {
        string m_text = "";
        public string text { get => m_text; set => m_text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public bool supportRichText { get; set; } = true;
        public float preferredWidth => Preferred(0);
        public float preferredHeight => Preferred(1);
        internal override float Preferred(int axis) =>
            TextMetrics.Size(m_text, fontSize, supportRichText, horizontalOverflow == HorizontalWrapMode.Wrap ? rectTransform.rect.width : 0f)[axis];
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        /// <summary>
        /// These handlers have empty bodies, so hovering or pressing changes nothing on the target
        /// graphic, unlike Unity's Selectable, which runs its colour, sprite or animation
        /// transition on each of these events.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData) { }
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // Any pointer press counts as a click here, since no button is read, while Unity's
            // Button acts only on the left mouse button.
            if (isActiveAndEnabled && interactable) onClick.Invoke();
        }
    }

    public class InputField : Selectable, IPointerClickHandler
    {
        public enum ContentType { Standard, IntegerNumber = 2, EmailAddress = 6, Password = 7 }
        public class OnChangeEvent : Events.UnityEvent<string> { }
        public class EndEditEvent : Events.UnityEvent<string> { }
        public class SubmitEvent : Events.UnityEvent<string> { }

        string m_text = "";
        Text m_textComponent;
        Graphic m_placeholder;
        ContentType m_contentType;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public EndEditEvent onEndEdit { get; set; } = new EndEditEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public int characterLimit { get; set; }
        public ContentType contentType { get => m_contentType; set { m_contentType = value; Show(); } }
        public Text textComponent { get => m_textComponent; set { m_textComponent = value; Show(); } }
        public Graphic placeholder { get => m_placeholder; set { m_placeholder = value; Show(); } }
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public int caretWidth { get; set; } = 1;
        public float caretBlinkRate { get; set; } = 0.85f;
        public int caretPosition { get; set; }
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 255f / 255f, 192f / 255f);
        public bool shouldHideMobileInput { get; set; }
        public bool isFocused { get; private set; }

        public string text
        {
            get => m_text;
            set
            {
                var v = value ?? "";
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                if (v == m_text) { Show(); return; }
                m_text = v;
                caretPosition = Math.Min(caretPosition, v.Length);
                Show();
                onValueChanged.Invoke(m_text);
            }
        }

        // What the text component shows: the text (dots for a password), the placeholder when empty.
        void Show()
        {
            if (m_textComponent != null) m_textComponent.text = m_contentType == ContentType.Password ? new string('*', m_text.Length) : m_text;
            if (m_placeholder != null) m_placeholder.enabled = m_text.Length == 0;
        }

        public void ActivateInputField()
        {
            isFocused = true;
            caretPosition = m_text.Length;
            EventSystem.current?.SetSelectedGameObject(gameObject);
            Pointer.Focused = this;
        }

        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject) EventSystem.current.SetSelectedGameObject(null);
            onEndEdit.Invoke(m_text);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (isActiveAndEnabled && interactable) ActivateInputField();
        }

        // Typed text: what the content type lets through, then the end of the edit.
        internal void Type(string typed)
        {
            if (!isFocused) ActivateInputField();
            var kept = new System.Text.StringBuilder();
            foreach (char ch in typed)
                if (m_contentType != ContentType.IntegerNumber || char.IsDigit(ch) || (ch == '-' && kept.Length == 0)) kept.Append(ch);
            text = kept.ToString();
            DeactivateInputField();
            onSubmit.Invoke(m_text);
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : Events.UnityEvent<float> { }
        float min, max = 1f, current;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float minValue { get => min; set { min = value; this.value = current; } }
        public float maxValue { get => max; set { max = value; this.value = current; } }
        public float value
        {
            get => current;
            set
            {
                float v = Mathf.Clamp(value, min, max);
                if (v == current) return;
                current = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType { Elastic = 1, Clamped }
        public class ScrollRectEvent : Events.UnityEvent<Vector2> { }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        RectTransform View => viewport != null ? viewport : (RectTransform)transform;

        // The content's rect in the viewport's space.
        Rect ContentInView()
        {
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            var view = View;
            Vector2 a = view.InverseTransformPoint(corners[0]), b = view.InverseTransformPoint(corners[2]);
            return new Rect(Vector2.Min(a, b), Vector2.Max(a, b) - Vector2.Min(a, b));
        }

        public float verticalNormalizedPosition
        {
            get
            {
                if (content == null) return 0f;
                Rect c = ContentInView(), v = View.rect;
                if (c.height <= v.height) return v.yMin > c.yMin ? 1f : 0f;
                return (v.yMin - c.yMin) / (c.height - v.height);
            }
            set
            {
                if (content == null) return;
                Rect c = ContentInView(), v = View.rect;
                float target = v.yMin - value * (c.height - v.height);
                Move(new Vector2(0f, target - c.yMin));
            }
        }

        // Moves the content by a delta in the viewport's units, kept inside it when clamped.
        void Move(Vector2 delta)
        {
            if (!horizontal) delta.x = 0f;
            if (!vertical) delta.y = 0f;
            Rect c = ContentInView(), v = View.rect;
            // Only Clamped limits the move: Elastic content moves freely and never springs back,
            // and inertia is never applied, unlike Unity's ScrollRect, which pulls elastic content
            // back inside the viewport and keeps it moving after a drag when inertia is on.
            if (movementType == MovementType.Clamped)
            {
                delta.x = Clamp(c.xMin + delta.x, c.width, v.xMin, v.xMax) - c.xMin;
                delta.y = Clamp(c.yMin + delta.y, c.height, v.yMin, v.yMax) - c.yMin;
            }
            if (delta == Vector2.zero) return;
            var world = View.TransformVector(delta);
            content.position += world;
            // The event's x is always zero here, whereas Unity passes the full normalized
            // position, horizontal part included.
            onValueChanged.Invoke(new Vector2(0f, verticalNormalizedPosition));
        }

        static float Clamp(float min, float size, float viewMin, float viewMax)
        {
            if (size <= viewMax - viewMin) return Mathf.Clamp(min, viewMin, viewMax - size);
            return Mathf.Clamp(min, viewMax - size, viewMin);
        }

        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (content == null) return;
            Move(View.InverseTransformVector(eventData.delta));
        }
        public virtual void OnEndDrag(PointerEventData eventData) { }
        public virtual void OnScroll(PointerEventData eventData)
        {
            if (content == null) return;
            var d = eventData.scrollDelta;
            d.y *= -1f;
            Move(-d * scrollSensitivity);
        }
    }

    /// <summary>
    /// Both masks have empty bodies and clip nothing, unlike Unity, where children outside the
    /// mask's rect or graphic are hidden.
    /// </summary>
    public class RectMask2D : UIBehaviour, IRectComponent { }
    public class Mask : UIBehaviour, IRectComponent { }

    public class BaseMeshEffect : UIBehaviour { }
    /// <summary>
    /// Shadow and Outline only hold a colour and leave the mesh as it is, unlike Unity, where they
    /// add offset copies of the graphic's vertices.
    /// </summary>
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
    }
    public class Outline : Shadow { }

    /// <summary>
    /// This raycaster is empty and finds no targets, unlike Unity's, which hit-tests the canvas's
    /// graphics under the pointer.
    /// </summary>
    public class GraphicRaycaster : BaseRaycaster, IRectComponent { }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;
    }

    public class VertexHelper
    {
        readonly List<UIVertex> vertices = new List<UIVertex>();
        readonly List<int> indices = new List<int>();
        public int currentVertCount => vertices.Count;
        public void Clear() { vertices.Clear(); indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => vertices.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
    }

    // ---- layout ----

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    public abstract class LayoutGroup : UIBehaviour, IRectComponent
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }

        protected RectTransform rectTransform => (RectTransform)transform;

        // The children that take part: active, and not set to ignore layout.
        internal List<RectTransform> Children()
        {
            var list = new List<RectTransform>();
            foreach (var t in transform.children)
            {
                if (!(t is RectTransform rt) || !t.gameObject.activeInHierarchy) continue;
                var ignorer = t.GetComponent<LayoutElement>();
                if (ignorer != null && ignorer.enabled && ignorer.ignoreLayout) continue;
                list.Add(rt);
            }
            return list;
        }

        internal float Alignment(int axis) => axis == 0 ? ((int)childAlignment % 3) * 0.5f : ((int)childAlignment / 3) * 0.5f;
        internal float Padding(int axis) => axis == 0 ? padding.horizontal : padding.vertical;
        internal float StartOffset(int axis, float required)
        {
            float surplus = rectTransform.rect.size[axis] - (required + Padding(axis));
            return (axis == 0 ? padding.left : padding.top) + surplus * Alignment(axis);
        }

        // Minimum, preferred and flexible size of the group on an axis.
        internal abstract Vector3 Sizes(int axis);
        internal abstract void Arrange(int axis);

        // Places a child from the parent's left (axis 0) or top (axis 1) edge.
        internal static void Place(RectTransform child, int axis, float pos, float size)
        {
            Vector2 min = child.anchorMin, max = child.anchorMax, sd = child.sizeDelta, ap = child.anchoredPosition;
            float edge = axis == 0 ? 0f : 1f;
            min[axis] = edge; max[axis] = edge;
            child.anchorMin = min; child.anchorMax = max;
            sd[axis] = size;
            child.sizeDelta = sd;
            ap[axis] = axis == 0 ? pos + size * child.pivot.x : -pos - size * (1f - child.pivot.y);
            child.anchoredPosition = ap;
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        internal abstract bool Vertical { get; }

        bool Control(int axis) => axis == 0 ? childControlWidth : childControlHeight;
        bool Expand(int axis) => axis == 0 ? childForceExpandWidth : childForceExpandHeight;

        Vector3 ChildSizes(RectTransform child, int axis)
        {
            Vector3 s = Control(axis) ? Layout.Sizes(child, axis) : new Vector3(child.sizeDelta[axis], child.sizeDelta[axis], 0f);
            if (Expand(axis)) s.z = Math.Max(s.z, 1f);
            return s;
        }

        internal override Vector3 Sizes(int axis)
        {
            float pad = Padding(axis), min = pad, pref = pad, flex = 0f;
            bool across = Vertical ^ (axis == 1);
            var children = Children();
            foreach (var child in children)
            {
                var s = ChildSizes(child, axis);
                if (across) { min = Math.Max(s.x + pad, min); pref = Math.Max(s.y + pad, pref); flex = Math.Max(s.z, flex); }
                else { min += s.x + spacing; pref += s.y + spacing; flex += s.z; }
            }
            if (!across && children.Count > 0) { min -= spacing; pref -= spacing; }
            return new Vector3(min, Math.Max(min, pref), flex);
        }

        internal override void Arrange(int axis)
        {
            float size = rectTransform.rect.size[axis];
            bool across = Vertical ^ (axis == 1);
            var children = Children();
            if (across)
            {
                float inner = size - Padding(axis);
                foreach (var child in children)
                {
                    var s = ChildSizes(child, axis);
                    float space = Mathf.Clamp(inner, s.x, s.z > 0 ? size : s.y);
                    float start = StartOffset(axis, space);
                    if (Control(axis)) Place(child, axis, start, space);
                    else Place(child, axis, start + (space - child.sizeDelta[axis]) * Alignment(axis), child.sizeDelta[axis]);
                }
                return;
            }
            var total = Sizes(axis);
            float pos = axis == 0 ? padding.left : padding.top, perFlex = 0f;
            float surplus = size - total.y;
            if (surplus > 0)
            {
                if (total.z == 0) pos = StartOffset(axis, total.y - Padding(axis));
                else perFlex = surplus / total.z;
            }
            float lerp = total.x != total.y ? Mathf.Clamp01((size - total.x) / (total.y - total.x)) : 0f;
            foreach (var child in children)
            {
                var s = ChildSizes(child, axis);
                float childSize = Mathf.Lerp(s.x, s.y, lerp) + s.z * perFlex;
                if (Control(axis)) Place(child, axis, pos, childSize);
                else Place(child, axis, pos + (childSize - child.sizeDelta[axis]) * Alignment(axis), child.sizeDelta[axis]);
                pos += childSize + spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override bool Vertical => false; }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { internal override bool Vertical => true; }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount }
        public Vector2 cellSize { get; set; } = new Vector2(100, 100);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        int count = 2;
        public int constraintCount { get => count; set => count = Math.Max(1, value); }

        int Columns(int n)
        {
            if (constraint == Constraint.FixedColumnCount) return count;
            float width = rectTransform.rect.width - padding.horizontal;
            return Math.Max(1, (int)Math.Floor((width + spacing.x + 0.001f) / (cellSize.x + spacing.x)));
        }

        internal override Vector3 Sizes(int axis)
        {
            int n = Children().Count;
            int cols = Math.Min(Columns(n), Math.Max(1, n));
            int lines = axis == 0 ? cols : Math.Max(1, (n + Columns(n) - 1) / Columns(n));
            if (n == 0) lines = 0;
            float s = Padding(axis) + lines * cellSize[axis] + Math.Max(0, lines - 1) * spacing[axis];
            return new Vector3(s, s, 0f);
        }

        internal override void Arrange(int axis)
        {
            var children = Children();
            int n = children.Count, cols = Columns(n), rows = Math.Max(1, (n + cols - 1) / cols);
            int used = axis == 0 ? Math.Min(cols, n) : rows;
            float start = StartOffset(axis, used * cellSize[axis] + Math.Max(0, used - 1) * spacing[axis]);
            for (int i = 0; i < n; i++)
            {
                int index = axis == 0 ? i % cols : i / cols;
                Place(children[i], axis, start + index * (cellSize[axis] + spacing[axis]), cellSize[axis]);
            }
        }
    }

    public class ContentSizeFitter : UIBehaviour, IRectComponent
    {
        public enum FitMode { Unconstrained, PreferredSize = 2 }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) => Layout.Rebuild(layoutRoot);
    }

    // The layout pass: sizes asked bottom-up, set top-down, widths before heights.
    internal static class Layout
    {
        public static void RebuildAll()
        {
            foreach (var canvas in Engine.Live<Canvas>())
            {
                if (!canvas.isRootCanvas) continue;
                canvas.Drive();
                Rebuild((RectTransform)canvas.transform);
            }
        }

        public static void Rebuild(RectTransform root)
        {
            if (root == null) return;
            for (int axis = 0; axis < 2; axis++) Set(root, axis);
        }

        static void Set(RectTransform rt, int axis)
        {
            if (!rt.gameObject.activeInHierarchy) return;
            var fitter = rt.GetComponent<ContentSizeFitter>();
            if (fitter != null && fitter.enabled)
            {
                var fit = axis == 0 ? fitter.horizontalFit : fitter.verticalFit;
                if (fit == ContentSizeFitter.FitMode.PreferredSize) rt.SetSizeWithCurrentAnchors(axis, Sizes(rt, axis).y);
            }
            var group = rt.GetComponent<LayoutGroup>();
            if (group != null && group.enabled) group.Arrange(axis);
            foreach (var child in rt.children.ToArray()) if (child is RectTransform c) Set(c, axis);
        }

        // Minimum, preferred and flexible size (x, y, z) of an element on an axis.
        public static Vector3 Sizes(RectTransform rt, int axis)
        {
            float min = 0f, pref = 0f, flex = 0f;
            var group = rt.GetComponent<LayoutGroup>();
            if (group != null && group.enabled) { var g = group.Sizes(axis); min = g.x; pref = g.y; flex = g.z; }
            foreach (var graphic in rt.GetComponents<Graphic>())
                if (graphic.enabled) pref = Math.Max(pref, graphic.Preferred(axis));
            var e = rt.GetComponent<LayoutElement>();
            if (e != null && e.enabled)
            {
                float ePref = axis == 0 ? e.preferredWidth : e.preferredHeight, eFlex = axis == 0 ? e.flexibleWidth : e.flexibleHeight;
                if (ePref >= 0) pref = ePref;
                if (eFlex >= 0) flex = eFlex;
            }
            return new Vector3(min, Math.Max(min, pref), flex);
        }
    }

    // Text is measured, not drawn: glyphs half as wide as the font size, lines 1.2 times it.
    internal static class TextMetrics
    {
        public static string Plain(string text, bool rich)
        {
            if (string.IsNullOrEmpty(text) || !rich) return text ?? "";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '<')
                {
                    int end = text.IndexOf('>', i);
                    if (end > i && end - i < 64 && end > i + 1 && (char.IsLetter(text[i + 1]) || text[i + 1] == '/' || text[i + 1] == '#')) { i = end; continue; }
                }
                sb.Append(text[i]);
            }
            return sb.ToString();
        }

        public static Vector2 Size(string text, float fontSize, bool rich, float wrapWidth)
        {
            var lines = Plain(text, rich).Split('\n');
            float advance = fontSize * 0.5f, widest = 0f;
            int count = 0;
            foreach (var line in lines)
            {
                float w = line.Length * advance;
                if (wrapWidth > 0f && w > wrapWidth) { count += (int)Math.Ceiling(w / wrapWidth); widest = wrapWidth; }
                else { count++; widest = Math.Max(widest, w); }
            }
            return new Vector2(widest, (text ?? "").Length == 0 ? 0f : count * fontSize * 1.2f);
        }
    }
}

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}

namespace UnityEngine.UIElements
{
    // A script imports this namespace; nothing in it is called.
    internal static class Namespace { }
}
