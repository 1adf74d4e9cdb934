/*
 * Watches one battle or world scene chosen on the command line or from a menu. At start-up it
 * reads the command line into the shared static `Battle`, `World`, `Shots` and `Weather` fields.
 * `StartBattle` and `StartWorld` set one of the two ids, clear the other and load the matching
 * scene. `Shoot` takes timed screenshots and then quits. `StartWorld` remembers the player's
 * offline choice only the first time it runs, and `Leave` puts that choice back.
 */
using System;
using System.Collections;
using Ixtera.Sim;
using static Ixtera.Sim.Chapter1;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Ixtera.View
{
    public static class Observe
    {
        // Which scene is being watched, if any.
        public static bool Active => Battle != null || World != null;
        /// <summary>
        /// Id of the watched battle. `StartWorld` and `BackToEditor` clear it.
        /// </summary>
        public static string Battle;
        public static string World;
        /// <summary>
        /// The player's own `OfflineChosen` value from before the first `StartWorld`, which forces
        /// it to true.
        /// </summary>
        static bool wasOffline;
        /// <summary>
        /// Marks that `wasOffline` holds a value, so a second `StartWorld` does not overwrite it
        /// with the forced true.
        /// </summary>
        static bool saved;
        // Set when a scene was named on the command line: frames of it are taken.
        public static bool Shots;
        /// <summary>
        /// Stays Cloudy unless a `WeatherLevel` name follows the battle id on the command line.
        /// </summary>
        public static WeatherLevel Weather = WeatherLevel.Cloudy;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void FromArgs()
        {
            // For example, with "-observebattle wall X", `Battle` becomes "wall" and `Weather`
            // becomes X only if X parses as a `WeatherLevel`. A flag with nothing after it is
            // ignored.
            var a = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(a, "-observebattle");
            int j = Array.IndexOf(a, "-observeworld");
            if (i >= 0 && i + 1 < a.Length)
            {
                Battle = a[i + 1];
                Shots = true;
                if (i + 2 < a.Length && Enum.TryParse(a[i + 2], out WeatherLevel w)) Weather = w;
            }
            if (j >= 0 && j + 1 < a.Length)
            {
                World = a[j + 1];
                Shots = true;
                // A world named on the command line is always watched offline.
                WorldSession.OfflineChosen = true;
            }
        }

        /// <summary>
        /// The times in `at` are seconds after the first call, measured in unscaled time so a time
        /// scale of zero does not stall it. With at = {1, 3}, shot 0 is taken once 1 s has passed
        /// and shot 1 once 3 s have passed, then the app quits. If a time is not larger than the
        /// one before, its shot comes a frame after the previous one. An empty array quits at once.
        /// </summary>
        public static IEnumerator Shoot(string name, params float[] at)
        {
            float start = Time.unscaledTime;
            for (int k = 0; k < at.Length; k++)
            {
                while (Time.unscaledTime - start < at[k]) yield return null;
                ScreenCapture.CaptureScreenshot($"shot-observe-{name}-{k}.png");
                Debug.Log($"[Ixtera] shot shot-observe-{name}-{k}.png");
                // Lets the frame end, when the capture is taken, before waiting for the next shot
                // or quitting.
                yield return null;
            }
            Application.Quit();
        }

        public static void StartBattle(string id)
        {
            Battle = id;
            World = null;
            SceneManager.LoadScene("Battle");
        }

        public static void StartWorld(string id)
        {
            if (!saved) { wasOffline = WorldSession.OfflineChosen; saved = true; }
            World = id;
            Battle = null;
            WorldSession.OfflineChosen = true;
            // Dropping the world, chapter and watched battle makes the World scene start clean
            // instead of carrying over the last session.
            WorldSession.World = null;
            WorldSession.Chapter = null;
            WorldSession.WatchingBattleId = 0;
            SceneManager.LoadScene("World");
        }

        // What can be watched: an id and a line that describes it.
        public static readonly (string Id, string Title)[] Battles =
        {
            ("field-beasts", "A forest (trees in the way): 12 of yours v 8 beasts"),
            ("field-bandits", "A quarry (rocks in the way): 12 of yours v 8 bandits"),
            ("ruin", "A ruin: 20 of yours v its monsters"),
            ("eras", "The old ages v the new: 10 v 10"),
            ("wall", "Castle wall in a ring (5 + 15 archers on top): 16 + 2 catapults + 2 trebuchets"),
            ("gate", "Gate in a ring: 6 guards; 16 + 2 catapults + 2 trebuchets"),
            ("open-wall", "Wall that closes no ring (weak): 12"),
            ("siege", "Inside the castle (a capital's siege): 16 + machines"),
            ("lair", "A monster lair (a challenge, a big tile): 16 + a hero v 16 monsters"),
        };
        public static readonly (string, string)[] Worlds =
        {
            ("weather", "Weather: every stage of cloud and rain over the map"),
            ("walls", "Walls: a ring goes up piece by piece, its gates, then an attack"),
            ("eras", "Eras: each age's look in turn"),
            ("map", "World map: the land around you, with places to find"),
            ("lair", "Challenges: a monster lair rises near you (a big tile)"),
        };

        public static void BackToEditor()
        {
            Battle = null;
            World = null;
            WorldSession.WatchingBattleId = 0;
            SceneManager.LoadScene("Editor");
        }

        /// <summary>
        /// Does nothing unless `StartWorld` has run since the last `Leave`. Otherwise it restores
        /// the offline choice and clears the world, so the next session starts from the player's
        /// own setting.
        /// </summary>
        public static void Leave()
        {
            if (!saved) return;
            WorldSession.OfflineChosen = wasOffline;
            WorldSession.World = null;
            saved = false;
        }
    }
}
