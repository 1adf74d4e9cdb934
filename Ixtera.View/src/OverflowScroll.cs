using UnityEngine;
using UnityEngine.EventSystems;

namespace Ixtera.View
{
    // A panel taller than its canvas scrolls within it: the wheel or a drag moves
    // it up and down, never further than shows its top or its foot.
    public sealed class OverflowScroll : MonoBehaviour, IScrollHandler, IDragHandler
    {
        private const float Edge = 16f, Notch = 80f;
        private static readonly Vector3[] corners = new Vector3[4];

        public static OverflowScroll On(RectTransform panel)
        {
            var scroll = panel.GetComponent<OverflowScroll>();
            return scroll != null ? scroll : panel.gameObject.AddComponent<OverflowScroll>();
        }

        public void OnScroll(PointerEventData e) { Move(-e.scrollDelta.y * Notch); }

        public void OnDrag(PointerEventData e)
        {
            var parent = transform.parent;
            Move(parent.InverseTransformPoint(e.position).y - parent.InverseTransformPoint(e.position - e.delta).y);
        }

        // dy in the parent's units; a panel that fits stays where it is.
        private void Move(float dy)
        {
            var panel = (RectTransform)transform;
            var parent = (RectTransform)panel.parent;
            panel.GetWorldCorners(corners);
            float low = parent.InverseTransformPoint(corners[0]).y, high = parent.InverseTransformPoint(corners[1]).y;
            Rect room = parent.rect;
            if (high - low <= room.height - 2f * Edge) return;
            // Down until its top shows, up until its foot does.
            dy = Mathf.Clamp(dy, Mathf.Min(0f, room.yMax - Edge - high), Mathf.Max(0f, room.yMin + Edge - low));
            panel.anchoredPosition += new Vector2(0f, dy);
        }
    }
}
