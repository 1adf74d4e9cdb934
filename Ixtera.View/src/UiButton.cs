using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ixtera.View
{
    /// <summary>The game's button: a plate, its label and what a press does.</summary>
    public class UiButton : Button
    {
        /// <summary>The frame of the last press on any button, so that press does not also reach the map.</summary>
        public static int ClickFrame = -1;
        /// <summary>Says why a greyed-out button was pressed.</summary>
        public static Action<string> ShowWhy;
        /// <summary>Shows what a cost lacks; false when it lacks nothing.</summary>
        public static Func<int[], string, bool> ShowShort;

        public Image Background;
        public Action OnClick;
        public TextMeshProUGUI TmpText;
        public CanvasGroup Whole;
        /// <summary>Why it is greyed out, and what it costs: a press then says which.</summary>
        public string Why;
        public int[] Cost;

        Color lit;

        /// <summary>Off, the plate turns grey and a press only tells why.</summary>
        public bool Interactable
        {
            get => interactable;
            set
            {
                if (value == interactable) return;
                interactable = value;
                if (Background == null) return;
                if (!value)
                {
                    lit = Background.color;
                    float g = lit.r * 0.3f + lit.g * 0.59f + lit.b * 0.11f;
                    Background.color = new Color(g, g, g, lit.a);
                }
                else Background.color = lit;
            }
        }

        public string Caption => TmpText != null ? TmpText.text : null;

        public void SetLabel(string text)
        {
            if (TmpText != null) TmpText.text = text;
        }

        public override void OnPointerClick(PointerEventData eventData)
        {
            if (!isActiveAndEnabled) return;
            ClickFrame = Time.frameCount;
            if (!interactable)
            {
                if (Cost != null && ShowShort != null && ShowShort(Cost, Why)) return;
                if (Why != null) ShowWhy?.Invoke(Why);
                return;
            }
            OnClick?.Invoke();
            onClick.Invoke();
        }
    }
}
