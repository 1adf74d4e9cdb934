using UnityEngine;

namespace Ixtera.View
{
    // The camera. A drag turns it about the plot and tilts it; the wheel, a
    // pinch or the keys zoom, and the keys pan. Its focus never leaves the plot.
    public sealed class CameraRig : MonoBehaviour
    {
        public float yaw;
        public float pitch = 58f;
        public float distance = 18f;
        public float minDist = 4f, minPitch = 40f, maxPitch = 85f;
        public Vector3 focus;
        public bool keyboard = true;
        public bool held;
        public bool locked;   // a board covers the battlefield

        float maxDist = 60f, plotSize = 10;
        float forestDepth = 20;   // the pocket's far rim, where the fog ends
        // the frame the camera opened on
        float startDist = 22;
        bool dragging;
        Vector2 last;

        // size the zoom and the reach to the plot
        public void Frame(float plotRadius, float forest = 20)
        {
            // With a plot radius of 10 the reach runs from about 5.2 to 22 and opens at about
            // 14.7.
            startDist = plotRadius * 2.2f;
            maxDist = startDist; minDist = startDist / 4.2f;
            distance = startDist / 1.5f;
            plotSize = plotRadius; forestDepth = forest;
        }

        void LateUpdate()
        {
            ReadInput();
            // Every input path only multiplies distance; this clamp is the one bound on it.
            distance = Mathf.Clamp(distance, minDist, maxDist);
            // the focus may wander at most 0.8 of the plot's size off its centre
            var f = new Vector2(focus.x, focus.z);
            float limit = plotSize * 0.8f;
            // The focus is pulled back onto the circle of 0.8 times the plot size, so panning
            // cannot carry the view off the plot.
            if (f.magnitude > limit) { f = f.normalized * limit; focus = new Vector3(f.x, focus.y, f.y); }
            ZoomReadout.Show(ZoomReadout.Line(startDist, distance, minDist, maxDist), 0);
            var pose = Quaternion.Euler(pitch, yaw, 0);
            transform.SetPositionAndRotation(focus + pose * new Vector3(0, 0, -distance), pose);
            // keep the plot clear and the forest behind it: the fog starts
            // past the plot's far edge and ends the pocket's rim beyond it
            float p = pitch * Mathf.Deg2Rad;
            float toward = distance * Mathf.Sin(p);
            // Distance from the camera to the plot's far edge: the horizontal reach plus the plot
            // size plus the focus offset, combined with the height. The fog starts one unit past
            // it.
            float clear = Mathf.Sqrt(Mathf.Pow(distance * Mathf.Cos(p) + plotSize + f.magnitude, 2) + toward * toward);
            RenderSettings.fogStartDistance = clear + 1;
            RenderSettings.fogEndDistance = clear + 1 + forestDepth * .7f;
        }

        // a surface where a drag must not turn the camera: the panel, or any UI
        static bool OnPanel(Vector2 screen)
        {
            var p = new Vector2(screen.x, Screen.height - screen.y);
            return BattleView.PanelRect.Contains(p) || Ui.OverUi(screen);
        }

        void ReadInput()
        {
            if (locked) { dragging = false; return; }

            // Two touches are always a pinch and never turn the camera.
            if (Input.touchCount == 2)
            {
                // a pinch: spread to come in, close to go back out
                var a = Input.GetTouch(0); var b = Input.GetTouch(1);
                float gap = Vector2.Distance(a.position, b.position);
                float prior = Vector2.Distance(a.position - a.deltaPosition, b.position - b.deltaPosition);
                // The ratio of the old gap to the new one: spreading from 100 to 200 halves the
                // distance. Skipped when the touches had no prior gap.
                if (prior > 1) distance *= prior / Mathf.Max(1f, gap);
                dragging = false;
                return;
            }
            if (Input.touchCount == 1)
            {
                var t = Input.GetTouch(0);
                // The drag is decided on touch-down, so a touch that starts on the panel never
                // turns the camera, even after it moves off.
                if (t.phase == TouchPhase.Began) dragging = !OnPanel(t.position);
                if (dragging && t.phase == TouchPhase.Moved) Turn(t.deltaPosition);
                if (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled) dragging = false;
                return;
            }

            // While held is set, a mouse press does not start a turn.
            if (Input.GetMouseButtonDown(0)) { dragging = !held && !OnPanel(Input.mousePosition); last = Input.mousePosition; }
            if (Input.GetMouseButtonUp(0)) dragging = false;
            if (dragging && Input.GetMouseButton(0)) { Turn((Vector2)Input.mousePosition - last); last = Input.mousePosition; }

            float wheel = Input.mouseScrollDelta.y;
            if (Mathf.Abs(wheel) > 0.01f && !OnPanel(Input.mousePosition)) distance *= Mathf.Pow(0.9f, wheel);

            Vector2 k = keyboard ? Keys.Pan : Vector2.zero;
            if (k != Vector2.zero)
            {
                var side = Quaternion.Euler(0, yaw, 0);
                // The pan is turned by the yaw and scaled by distance, so it moves the same on
                // screen at any zoom. It uses unscaled time so it still works while the game is
                // paused.
                focus += side * new Vector3(k.x, 0, k.y) * distance * (Keys.Shift ? 2.2f : 0.9f) * Time.unscaledDeltaTime;
            }

            float zoom = keyboard ? Keys.Zoom : 0f;
            // Holding zoom for one second at +1 brings the camera to 0.35 of its distance.
            if (zoom != 0f) distance *= Mathf.Pow(0.35f, zoom * Time.unscaledDeltaTime);
        }

        void Turn(Vector2 v)
        {
            yaw += v.x * 0.25f;
            pitch = Mathf.Clamp(pitch - v.y * 0.2f, minPitch, maxPitch);
        }
    }
}
