using System;
using UnityEngine;

namespace Ixtera.View
{
    // The screen as the canvases see it. Every canvas is laid out for 1920x1080
    // and scaled halfway between the screen's width and its height, so a phone
    // held upright gets a canvas 1080 wide and as tall as it needs.
    public sealed class ScreenFit : MonoBehaviour
    {
        /// <summary>The screen turned or changed size: true when it stands upright.</summary>
        public static event Action<bool> Changed;

        public static float Scale => Mathf.Sqrt(Screen.width / 1920f * (Screen.height / 1080f));
        public static float CanvasWidth => Screen.width / Scale;
        public static float CanvasHeight => Screen.height / Scale;
        public static bool Portrait => Screen.height > Screen.width;
        // What the system's bars (a status bar, a notch) take off the canvas's height.
        public static float BarHeight => (Screen.height - Screen.safeArea.height) / Scale;
        // The height a card may take: the canvas less the bars and 16 at each edge.
        public static float Room => CanvasHeight - BarHeight - 32f;

        public static bool CanSwitchWindow => Application.platform == RuntimePlatform.WindowsPlayer
            || Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.LinuxPlayer;
        public static bool Fullscreen => Screen.fullScreen;

        // Kept in the profile, so the next start opens the same way.
        public static void SetFullscreen(bool on)
        {
            Screen.fullScreen = on;
            Profile.Current.fullscreen = on;
            Profile.Current.Save();
        }

        int width, height;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            var go = new GameObject("Screen fit");
            DontDestroyOnLoad(go);
            var fit = go.AddComponent<ScreenFit>();
            fit.width = Screen.width;
            fit.height = Screen.height;
            if (CanSwitchWindow) Screen.fullScreen = Profile.Current.fullscreen;
        }

        // A new size rescales the canvases and tells the screens laid out for the old one.
        void Update()
        {
            if (Screen.width == width && Screen.height == height) return;
            width = Screen.width;
            height = Screen.height;
            foreach (var canvas in FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                if (canvas.transform.parent == null) canvas.scaleFactor = Scale;
            Changed?.Invoke(Portrait);
        }
    }
}
