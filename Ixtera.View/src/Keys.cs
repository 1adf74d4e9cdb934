using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ixtera.View
{
    // Keyboard control for a screen you drive with a pointer. The world map
    // pans by dragging and zooms by scrolling, so WASD and Q/E do that too.
    //
    // Every key is ignored while an InputField holds the caret, so a caption
    // can still be edited with either hand on the keyboard.
    public static class Keys
    {
        // The help line that tells a player the keys.
        public const string Help = "Keys: WASD or arrows move the map (Shift faster) · Q / E zoom · Esc closes or goes back · 1-9 your armies · Tab next army · H home · R realm · T armies · F find a target · G world map · M more · Space show me · Enter attack/march (or next in the story) · F11 window · F1 this help";

        public static bool Typing
        {
            get
            {
                // Focus is read through the event system's current selection; with no event system
                // nothing counts as typing.
                var sel = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                var field = sel != null ? sel.GetComponent<InputField>() : null;
                // Only a legacy InputField with the caret in it counts; a merely selected field
                // does not.
                return field != null && field.isFocused;
            }
        }

        /// <summary>
        /// True only on the frame the key goes down, and never while typing.
        /// </summary>
        public static bool Down(KeyCode k) { return !Typing && Input.GetKeyDown(k); }
        /// <summary>
        /// Shift is not gated by typing, unlike the other keys.
        /// </summary>
        public static bool Shift { get { return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift); } }

        // Enter presses buttons.
        public static bool Confirm { get { return Down(KeyCode.Return) || Down(KeyCode.KeypadEnter); } }

        // The directions a key points in screen terms. Up is +y.
        public static Vector2 Pan
        {
            get
            {
                if (Typing) return Vector2.zero;
                float x = (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow) ? 1 : 0)
                        - (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow) ? 1 : 0);
                float y = (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow) ? 1 : 0)
                        - (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow) ? 1 : 0);
                var v = new Vector2(x, y);
                // Diagonals are normalised so moving on two axes is no faster than one; opposite
                // keys cancel to zero.
                return v.sqrMagnitude > 1f ? v.normalized : v;
            }
        }

        // -1 zooms out, +1 zooms in.
        public static float Zoom
        {
            get
            {
                if (Typing) return 0f;
                float d = 0f;
                if (Input.GetKey(KeyCode.E) || Input.GetKey(KeyCode.Equals) || Input.GetKey(KeyCode.KeypadPlus) || Input.GetKey(KeyCode.PageUp)) d += 1;
                if (Input.GetKey(KeyCode.Q) || Input.GetKey(KeyCode.Minus) || Input.GetKey(KeyCode.KeypadMinus) || Input.GetKey(KeyCode.PageDown)) d -= 1;
                // Holding both a zoom-in and a zoom-out key gives 0; the value is read every frame
                // the key is held.
                return d;
            }
        }
    }
}
