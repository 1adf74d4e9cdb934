using UnityEngine;

namespace Ixtera.View
{
    // The eye. A tilted camera hanging over the land that you can slide and zoom; the
    // tilt is not free but follows from how far in you are.
    //
    // No new input system behind this - plain Input touches and mouse buttons, with the
    // keyboard read through Keys. A drag only counts as panning the world when it starts
    // off the overlay.
    public sealed class WorldCamera : MonoBehaviour
    {
        public Vector3 focus = Vector3.zero;        // the point on the ground it looks at
        public float distance = 24f;                // how far the camera sits back from the focus
        // How far in and out you may come, in the same units as `distance`.
        public float minDist = 6f;
        public float maxDist = 180f;
        public Rect bounds = new Rect(0f, 0f, 1000f, 1000f);  // where you may bring it, so the land stays on screen

        private Camera cam;
        private bool dragging, moved;
        private Vector2 pressAt;    // where the press began, to tell a drag from a click
        public float Dragged;       // world distance you dragged the land this run of sessions
        public float Zoomed;        // and how much you changed the zoom, for the same reason
        public bool painting;       // rubbing an implement over the land: no selection yet
        private Vector2 last;

        // The camera never turns: which way it looks is fixed, the zoom is the player's,
        // and the angle falls out of how close in it gets.
        public const float StartDistance = 24f;
        public const float FarDist = 24f;           // the furthest out you may go
        public const float CloseDist = 5.714286f;   // how far you may come in

        // The angle: close in the camera looks along the land, and the further out it
        // goes the more it looks down onto it.
        public float Pitch => Mathf.Lerp(42f, 68f, Mathf.InverseLerp(minDist, maxDist, distance));

        void Awake()
        {
            cam = GetComponent<Camera>();
            // The inspector limits are overwritten on wake, so the zoom range always runs from
            // CloseDist to FarDist.
            minDist = CloseDist; maxDist = FarDist;
            distance = Mathf.Clamp(distance, minDist, maxDist);
        }

        void LateUpdate()
        {
            ReadInput();
            distance = Mathf.Clamp(distance, minDist, maxDist);
            ZoomReadout.Show(ZoomReadout.Line(FarDist, distance, minDist, maxDist), 0);
            // Stays over the land: the focus may not wander out of its bounds.
            focus.x = Mathf.Clamp(focus.x, bounds.xMin, bounds.xMax);
            focus.z = Mathf.Clamp(focus.z, bounds.yMin, bounds.yMax);
            Place();
        }

        // Put the camera where the current focus, zoom and pitch say it should be. Public
        // so that more than the player's own input can ask for it.
        public void Place()
        {
            distance = Mathf.Clamp(distance, minDist, maxDist);
            Quaternion rot = Quaternion.Euler(Pitch, 0f, 0f);
            // The camera is set back along its own view direction, so the focus always sits at the
            // centre of the screen.
            transform.SetPositionAndRotation(focus + rot * new Vector3(0f, 0f, -distance), rot);
            // Fog comes in over the last stretch so the land clips into nothing rather
            // than ending at a hard wall somewhere past where you are able to see.
            RenderSettings.fogStartDistance = distance * 1.6f + 10f;
            RenderSettings.fogEndDistance = distance * 3.2f + 40f;
            if (cam != null) cam.farClipPlane = distance * 3.5f + 60f;
        }

        // Where a screen point lands on the ground plane (y = 0). False when the ray never
        // meets it - pointing at the horizon.
        public bool Ground(Vector2 screen, out Vector3 point)
        {
            point = Vector3.zero;
            if (cam == null) cam = GetComponent<Camera>();
            Ray ray = cam.ScreenPointToRay(screen);
            // A ray level with the ground or pointing above it never meets y = 0. Without this
            // check the division below would be by zero or give a point behind the camera.
            if (ray.direction.y > -0.0001f) return false;
            point = ray.origin + ray.direction * (-ray.origin.y / ray.direction.y);
            return true;
        }

        private void ReadInput()
        {
            float scroll = 0f;
            Vector2 pointer;
            bool pressed, held;

            if (Input.touchCount == 2)
            {
                // Pinch to zoom. The fingers do nothing else while two are down, and a real
                // tap can only have one down: a finger that arrives second is having a pinch.
                Touch a = Input.GetTouch(0), b = Input.GetTouch(1);
                float now = Vector2.Distance(a.position, b.position);
                float then = Vector2.Distance(a.position - a.deltaPosition, b.position - b.deltaPosition);
                if (then > 1f)
                {
                    // The zoom factor is the old spread over the new one. Spreading the fingers
                    // makes `now` larger, which shrinks distance and zooms in. Max(1) guards
                    // against dividing by zero.
                    distance *= then / Mathf.Max(1f, now);
                    Zoomed += Mathf.Abs(then - now) / 100f;
                }
                dragging = false;   // a pinch is a zoom, not the start of a pan
                return;
            }

            if (Input.touchCount == 1)
            {
                // One finger is the mouse, from here down. The wheel below stays for a computer.
                Touch t = Input.GetTouch(0);
                pointer = t.position;
                pressed = t.phase == TouchPhase.Began;
                // While painting, a single finger never counts as held, so it cannot pan.
                held = !painting && (t.phase == TouchPhase.Moved || t.phase == TouchPhase.Stationary);
            }
            else
            {
                pointer = Input.mousePosition;
                int button = painting ? 1 : 0;         // right only while something is in hand
                pressed = Input.GetMouseButtonDown(button);
                held = Input.GetMouseButton(button);

                // Wheel zoom, but only when the pointer is not over the overlay.
                scroll = Input.mouseScrollDelta.y;
                if (Mathf.Abs(scroll) > 0.01f && !Ui.OverUi(pointer))
                {
                    // Each wheel notch multiplies distance by 0.88. Three notches in bring it to
                    // about 0.68 of what it was.
                    distance *= Mathf.Pow(0.88f, scroll);
                    Zoomed += Mathf.Abs(scroll);
                }
            }

            // Keyboard pan and keyboard zoom. Along the ground; since the camera never
            // turns, pressing "up" always moves toward the horizon on screen.
            Vector2 pan = Keys.Pan;
            if (pan != Vector2.zero)
            {
                // Pan speed scales with distance, so the land moves at the same speed on screen at
                // any zoom.
                Vector3 step = new Vector3(pan.x, 0f, pan.y) * distance * (Keys.Shift ? 2.6f : 1.1f) * Time.unscaledDeltaTime;
                focus += step; Dragged += step.magnitude;
            }
            float zoom = Keys.Zoom;
            // Zoom keys work per second. Holding one for a full second multiplies distance by
            // 0.35.
            if (zoom != 0f) { distance *= Mathf.Pow(0.35f, zoom * Time.unscaledDeltaTime); Zoomed += Mathf.Abs(zoom) * Time.unscaledDeltaTime * 3f; }

            // Drag to pan: the ground point you grabbed stays under the cursor.
            if (pressed)
            {
                // Only a press off the overlay can start a drag.
                dragging = !Ui.OverUi(pointer);
                moved = false; pressAt = last = pointer;
            }
            if (!held) { dragging = false; }

            // A press must travel 1.5% of the screen height before it counts as a drag. Anything
            // shorter stays a click and does not pan.
            if (dragging && !moved && (pointer - pressAt).magnitude >= Screen.height * 0.015f)
            { moved = true; last = pointer; }  // It really is a drag now, so take it as panning from the point it began.

            if (dragging && moved)
            {
                Vector2 delta = pointer - last;
                if (delta.sqrMagnitude > 0.01f)
                {
                    if (Ground(last, out Vector3 a) && Ground(pointer, out Vector3 b))
                    {
                        // The focus moves by the difference between the grabbed ground point and
                        // the point now under the pointer. Place runs at once so the next ray uses
                        // the new camera.
                        focus += a - b;
                        Dragged += (a - b).magnitude;
                        Place();
                    }
                    last = pointer;
                }
            }
        }
    }
}
