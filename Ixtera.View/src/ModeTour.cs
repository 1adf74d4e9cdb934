/*
 * Runs a one-time walkthrough for a game mode. Play creates a lone "Tour" object and replaces any
 * tour already running. Start shows a card with the mode's goal, and accepting it walks Next
 * through a fixed list of steps, each spoken through StoryUi. Aim, called on every step and every
 * LateUpdate, rings the control that step names. After the last step End shows the war-rules card,
 * and Finish records the mode as seen in the profile and destroys the object. Due decides when the
 * tour may be offered at all.
 */
using Ixtera.Sim;

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View
{
    /// <summary>The first-playthrough walkthrough for a game mode: what the mode is, then a short ride around the screen and a summary of the mode's war rules. Shown once per mode.</summary>
    public sealed class ModeTour : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Play sets this right after AddComponent, and Start runs later, so Start already reads
        /// the right mode.
        /// </summary>
        byte mode;
        /// <summary>
        /// At most one tour at a time: Play sets it, and OnDestroy clears it only while it still
        /// points at that instance.
        /// </summary>
        public static ModeTour Running;
        /// <summary>
        /// Modes are stored as decimal strings, so mode 3 is kept as "3".
        /// </summary>
        public static bool Seen(byte mode) { return Profile.Current.toursSeen.Contains(mode.ToString()); }
        /// <summary>
        /// Removing the entry and saving lets Due offer the tour again once this is the current
        /// mode.
        /// </summary>
        public static void Forget(byte mode) { Profile.Current.toursSeen.Remove(mode.ToString()); Profile.Current.Save(); }
        static void MarkSeen(byte mode)
        {
            // The guard keeps duplicate entries out of the list and skips a needless save.
            if (Seen(mode)) return;
            Profile.Current.toursSeen.Add(mode.ToString()); // one setting for single-player and online alike
            Profile.Current.Save();
        }
        /// <summary>Offer the ride once a world exists and the player has a capital, with no other card or help chapter open.</summary>
        public static bool Due
        {
            get
            {
                var world = WorldSession.World;
                // No tour while one runs, without a world, for observers, during story tests, or
                // once the current mode is marked seen.
                if (Running != null || world == null || WorldSession.Observer || StoryRunner.AnyTest || Seen(HelpBook.CurrentMode)) return false;
                // When online, the tour waits until the client is Ready and has been given a
                // player number.
                if (WorldSession.Online && (NetClient.Instance == null || NetClient.Instance.Status != NetClient.State.Ready || NetClient.Instance.Player < 0)) return false;
                if (WorldSession.Chapter.HasValue || StoryRunner.Talking || HelpBook.IsOpen) return false;
                // A negative Capital means the player has no capital yet.
                return world.Players[WorldSession.Me].Capital >= 0;
            }
        }
        /// <summary>
        /// Destroy is deferred, so the old tour's OnDestroy runs after Running already points at
        /// the new one, and its Running == this check leaves the new tour alone.
        /// </summary>
        public static void Play(byte mode) { if (Running != null) Destroy(Running.gameObject); var go = new GameObject("Tour"); Running = go.AddComponent<ModeTour>(); Running.mode = mode; }

        ///<summary>What the mode is, in one or two sentences: the Story Mode's "no winner" world, or how a match of this mode ends.</summary>
        static string Goal(byte mode)
        {
            if (mode == MatchModes.Normal) return "Story Mode is the shared world: it never ends and nobody can attack a player. Grow your village into a capital, lead it through the five ages, and fight the wilds: robbers, pirates, monsters and raiders.";
            if (mode == MatchModes.Classic) return "A Classic Match lasts 3 days. Everyone starts from nothing. When the time is up, the player (or party) holding the most plots wins.";
            if (mode == MatchModes.Brawl) return "A Brawl lasts one day: a truce to farm and build first, then war. The most land at the end wins.";
            if (mode == MatchModes.Quick) return "A Quick Match lasts an hour and a half. When the time is up, the player (or party) holding the most plots wins. Take land fast.";
            if (mode == MatchModes.Mini) return "A Mini Match lasts 45 minutes, for up to 10 players. When the time is up, the player (or party) holding the most plots wins.";
            // For other modes the goal is empty, so the card shows only the question.
            return "";
        }
        ///<summary>How fighting works in this mode: Story Mode's safety rule, or the war rules of the matches.</summary>
        static string War(byte mode)
        {
            if (mode == MatchModes.Normal) return "Here nobody can attack your land or your armies. Plots you attack must touch your land; robbers' camps can be attacked from anywhere. Raiders may march on your villages: keep troops at home.";
            return "Players fight players here. A plot you attack must touch your land. A new capital has a short truce (the blue shield on the top bar); after it, to besiege a capital, hold land touching its ground. Your party's players are your allies.";
        }

        StoryUi ui;
        struct Step { public string Say, Point; public Step(string say, string point = null) { Say = say; Point = point; } }
        Step[] steps;
        /// <summary>
        /// It starts at -1 because Next increments before reading, so the first step shown is index
        /// 0.
        /// </summary>
        int step = -1;

        void Start()
        {
            ui = new StoryUi(transform, 80);
            steps = new[] {
                new Step("Your resources, the plots you hold, your soldiers and your truce. Tap a resource: what it is for and how to get more.", "Top bar"),
                new Step("Tap any plot on the map for its card: who holds it, what you can build there, and Attack or March."),
                new Step("Realm: your villagers, their happiness and taxes, and what your realm makes.", "Realm"),
                new Step("Armies: your troops, their units, captains and weapons.", "Armies"),
                new Step("Attack finds an easy plot near your best troop. Check your chance on the card, then pick who marches.", "Attack"),
                new Step("Map shows the whole world; Home brings the camera back to your capital.", "Map"),
                new Step("Help: this mode's rules, how every feature works (recruiting, training, counters, skills...), and this tutorial again.", "Help")
            };
            // Skip goes straight to Finish: the mode is marked seen and the rules card never
            // shows.
            ui.Card(MatchModes.Name(mode), Goal(mode) + "\n\nA short tour of the screen?", ("Show me around", ButtonStyle.Go, () => { ui.HideCard(); Next(); }), ("Skip", ButtonStyle.Secondary, Finish));
        }

        void Next()
        {
            step++;
            // With seven steps, the eighth call (step 7) ends the ride.
            if (step >= steps.Length) { End(); return; }
            // Passing Next as the callback makes dismissing each line advance the tour.
            ui.Say("Tour", null, steps[step].Say, Next);
            Aim();
        }

        ///<summary>Circle the control this step is about, if there is one on screen.</summary>
        void Aim()
        {
            // This guards the LateUpdate calls made before the first step and after the last.
            if (step < 0 || step >= steps.Length) return;
            var view = FindFirstObjectByType<WorldView>();
            Rect? at = null;
            string want = steps[step].Point;
            if (view != null && want != null)
            {
                RectTransform mark = null;
                // The top bar is found by its child name under HudRoot; every other target is
                // looked up with ShownButton.
                if (want == "Top bar") mark = view.HudRoot != null ? view.HudRoot.Find("Top bar") as RectTransform : null;
                else { var button = view.ShownButton(want, false); if (button != null) mark = (RectTransform)button.transform; }
                // Corners 0 and 2 are bottom-left and top-right, padded by 8 on each side, so
                // corners (100,50) and (200,90) give Rect(92,42,116,56).
                if (mark != null && mark.gameObject.activeInHierarchy) { var corners = new Vector3[4]; mark.GetWorldCorners(corners); at = new Rect(corners[0].x - 8f, corners[0].y - 8f, corners[2].x - corners[0].x + 16f, corners[2].y - corners[0].y + 16f); }
            }
            // A null rect clears the ring when the step names no control or the control is hidden.
            ui.Point(at, false, null);
        }

        /// <summary>
        /// Re-aiming every frame keeps the ring on controls that move, appear or vanish.
        /// </summary>
        void LateUpdate() { Aim(); }

        void End()
        {
            ui.Point(null, true, null);
            ui.HideDialog();
            // Finish runs before HelpBook.Open; because Destroy is deferred, the lambda still
            // completes and opens the rules tab for this mode.
            ui.Card("The rules", War(mode), ("Got it", ButtonStyle.Go, Finish), ("Read all the rules", ButtonStyle.Secondary, () => { Finish(); HelpBook.Open(HelpBook.Tab.Rules, mode); }));
        }
        void Finish()
        {
            MarkSeen(mode);
            Destroy(gameObject);
        }
        /// <summary>
        /// The null check covers a tour destroyed before Start has built its UI.
        /// </summary>
        void OnDestroy() { ui?.Destroy(); if (Running == this) Running = null; }
    }
}
