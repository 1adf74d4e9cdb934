/*
 * Runs the scripted story on top of the World scene. Chapter 1 is the tutorial lesson, and
 * chapters 2 up to LastChapter make up the campaign. Each chapter is a JSON text resource turned
 * into an array of steps. The runner enters one step at a time: it runs the step's actions, shows
 * either a card or a spoken line, and moves on when the step's "until" condition holds or the
 * player confirms. Other view code asks the static helpers (Allows, Waits, Talking, TutorialMarch)
 * whether the current step permits an input or a popup. Campaign progress is saved in Profile so
 * play resumes at the same step, and two test coroutines play the story through unattended.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Ixtera.Sim;

namespace Ixtera.View
{
    /// <summary>
    /// At most one runner is meant to exist, on a "Story" object that outlives scene loads. Attach
    /// creates or replaces it, and Instance lets the static checks read its current step.
    /// </summary>
    public sealed class StoryRunner : MonoBehaviour
    {
        /// <summary>
        /// Set by Attach and cleared by OnDestroy only while it still points at that runner. When
        /// it is null, Allows answers true for every check and Waits answers false.
        /// </summary>
        public static StoryRunner Instance;
        /// <summary>
        /// Makes ShouldRun true even after chapter 1 was finished. Start clears it as soon as
        /// chapter 1 begins, so one request gives one replay.
        /// </summary>
        public static bool ReplayAsked;
        /// <summary>
        /// Indexed by Profile.banner. BannerNames must keep the same length and order, because
        /// ShowCommander reads both arrays with the same index.
        /// </summary>
        static readonly Color[] Banners = { new Color(0.25f, 0.55f, 1f), new Color(0.95f, 0.25f, 0.2f), new Color(0.3f, 0.8f, 0.3f), new Color(0.95f, 0.8f, 0.2f) };
        static readonly string[] BannerNames = { "Blue", "Red", "Green", "Yellow" };
        private ChapterData chapter;
        /// <summary>
        /// 1 selects the tutorial and 2 or more the campaign (see Campaign). Attach sets it on the
        /// new component before Start runs, since Unity calls Start later, before that component's
        /// first Update.
        /// </summary>
        int chapterNo = 1;
        public const int LastChapter = 9;
        /// <summary>
        /// Holds a fraction from 0 to 1 for goals that are a count, or -1 when the goal has no bar.
        /// Done recomputes it every frame and Update copies it to WorldView.StoryProgress.
        /// </summary>
        float progress = -1f;

        /// <summary>
        /// Filled by JsonUtility from the chapter resource, so field names must match the JSON
        /// keys. "until" has the form "kind:arg" and picks a case in Done. "point" lists targets
        /// separated by '|'. "show" drives ShowMe.
        /// </summary>
        [Serializable] sealed class Step
        {
            /// <summary>
            /// A step with a non-empty card shows a card instead of a spoken line. A step with no
            /// until can only be left through its buttons or actions.
            /// </summary>
            public string card, title, say, speaker, goal, point, until, show;
            public string[] @do, buttons;
        }
        /// <summary>
        /// The chapter title feeds WorldView.StoryTitle for chapters 2 and up.
        /// </summary>
        [Serializable] sealed class ChapterData { public string id, title; public Step[] steps; }

        /// <summary>The next story chapter to play.</summary>
        public static int NextChapter => Math.Max(2, Profile.Current.chapter);
        /// <summary>Whether the Command Table should offer the next chapter.</summary>
        public static bool CampaignDue => Profile.Current.chapter1 != 0 && NextChapter <= LastChapter && !OtherTest && !WorldSession.Observer;
        /// <summary>Chapter 1 runs when it was never finished, or when a replay was asked for.</summary>
        public static bool ShouldRun => (ReplayAsked || Profile.Current.chapter1 == 0) && !OtherTest && !WorldSession.Observer;
        /// <summary>
        /// Starts at -1, so Current is null until the first Go. Once entered, a null Current makes
        /// Update end the chapter.
        /// </summary>
        int index = -1;
        /// <summary>
        /// The place name of a camera action whose place did not exist yet; Update keeps retrying
        /// it until pendingUntil, in unscaled seconds.
        /// </summary>
        private string pendingCamera;
        private float pendingUntil;
        StoryUi ui;
        /// <summary>
        /// False right after Go, so the next Update calls Enter exactly once for the new step.
        /// Talking also treats a step not yet entered as about to speak.
        /// </summary>
        bool entered;
        /// <summary>
        /// While the commander screen is up, Update does nothing, and the confirm and scene-reload
        /// paths are skipped.
        /// </summary>
        bool commanderScreen;
        /// <summary>
        /// True while the dialog is hidden because the march picker or the build options are open,
        /// so Update hides and re-shows the line only on a change.
        /// </summary>
        bool lineHidden;
        float stepStart;
        /// <summary>
        /// The camera rig's running drag and zoom totals when the step was entered. The "drag" and
        /// "zoom" goals compare against these, so earlier camera movement does not count.
        /// </summary>
        float dragAt, zoomAt;
        StoryAssets assets;
        /// <summary>
        /// Keyed by speaker, or by "commander" plus the hero id. A failed render is stored as null
        /// too, so it is not retried.
        /// </summary>
        readonly Dictionary<string, Texture2D> portraits = new Dictionary<string, Texture2D>();

        /// <summary>
        /// The local player's index, used for Players, RealmOf and the per-player keys in
        /// StoryPlaces.
        /// </summary>
        static int Me => WorldSession.Me;
        public const string BaronName = "Baron Vorn";
        public const string WarlordName = "Warlord Kael";

        /// <summary>True when any test run is in progress: the story must step aside.</summary>
        public static bool AnyTest => OtherTest || Profile.StoryTest || Profile.CampaignTest;

        /// <summary>True unless the runner is waiting on a different check.</summary>
        public static bool Allows(string until) => Instance == null || Instance.Current == null || Instance.Current.until == until;
        /// <summary>True when the runner is waiting on exactly this check.</summary>
        public static bool Waits(string until) => Instance != null && Instance.Current != null && Instance.Current.until == until;
        /// <summary>A step waiting for a tap or for one of its card's buttons.</summary>
        public static bool WaitsForConfirm =>
            Instance is StoryRunner r && r.Current is Step s && r.entered && !r.commanderScreen &&
            (s.until == "tap" || (!string.IsNullOrEmpty(s.card) && s.buttons != null && s.buttons.Length > 0));
        /// <summary>A line is up or about to be: the battle screen and the result popup hold their peace behind it.</summary>
        public static bool Talking => WaitsForConfirm ||
            (Instance != null && Instance.Current != null && (!Instance.entered || Time.unscaledTime - Instance.stepStart < 3f));

        /// <summary>
        /// Null when no chapter is loaded or index lies outside 0..steps.Length-1. Every static
        /// helper and Update read the step through this.
        /// </summary>
        Step Current => chapter != null && index >= 0 && index < chapter.steps.Length ? chapter.steps[index] : null;

        /// <summary>Called when the World scene loads: start the story if one needs to run.</summary>
        public static void Attach()
        {
            // A non-null WorldSession.Chapter marks the tutorial world, which has chapter 1's
            // fixed places; otherwise a campaign chapter may start.
            bool teaching = WorldSession.Chapter != null;
            var w = WorldSession.World;
            // A room is in progress: no story runs here.
            if (!teaching && NetClient.Instance != null && NetClient.Instance.RoomId > 0)
            {
                // Instance is cleared at once, because Destroy only takes effect at the end of the
                // frame and the static checks would otherwise still see the old step.
                if (Instance != null) { Destroy(Instance.gameObject); Instance = null; }
                return;
            }
            if (!teaching)
            {
                // Outside the tutorial, the campaign starts only when due, and only after the
                // player has a capital, since a Capital below 0 means none was founded.
                if (!CampaignDue) return;
                if (w == null || w.Players[Me].Capital < 0) return;
            }
            if (Instance != null)
            {
                // Keeps the running runner when its kind matches the world. For example, teaching
                // is true and chapterNo is 1, so (true == true) returns. A campaign runner
                // arriving in a tutorial world is replaced.
                if ((Instance.chapterNo == 1) == teaching) return;
                Destroy(Instance.gameObject); Instance = null;
            }
            var obj = new GameObject("Story");
            // Survives the Battle scene and the return to World; OnScene shows the current line
            // again after each load.
            DontDestroyOnLoad(obj);
            Instance = obj.AddComponent<StoryRunner>();
            Instance.chapterNo = teaching ? 1 : NextChapter;
        }

        private void Start()
        {
            // When no assets load, the theme stays as it was and Portrait returns no faces.
            assets = StoryAssets.Load();
            if (assets != null) Ui.Theme = assets.theme;
            ui = new StoryUi(transform);
            Load(chapterNo);
            // A replay request is used up by this start, so ShouldRun falls back to the saved
            // chapter1 value.
            if (chapterNo == 1) ReplayAsked = false;
            // Chapter 1 asks the commander's name first when there is none yet.
            if (chapterNo == 1 && string.IsNullOrEmpty(Profile.Current.commander)) ShowCommander();
            else if (Campaign && chapter != null) Go(Mathf.Clamp(Profile.Current.chapterStep, 0, chapter.steps.Length - 1));
            else Go(0);
            // Each test coroutine starts only for the kind of chapter it plays through.
            if (Profile.StoryTest && chapterNo == 1) StartCoroutine(TestRun());
            if (Profile.CampaignTest && Campaign) StartCoroutine(CampaignTest());
            // OnDestroy removes this handler again. The event is static and would otherwise keep
            // calling a destroyed runner.
            SceneManager.sceneLoaded += OnScene;
        }

        void Load(int n)
        {
            // The resource path follows the chapter number; for example, chapter 3 reads
            // "Story/chapter3". If the asset is missing, chapter is null and Update does nothing.
            var asset = Resources.Load<TextAsset>("Story/chapter" + n);
            chapter = asset != null ? JsonUtility.FromJson<ChapterData>(asset.text) : null;
            // Chapter 1 always shows a fixed title; later chapters use the JSON title, or null
            // when the chapter did not load.
            WorldView.StoryTitle = n == 1 ? "Chapter 1" : chapter?.title;
        }

        void OnDestroy()
        {
            // The handler is removed before the early return, so every runner unhooks, including
            // one that Attach has already replaced.
            SceneManager.sceneLoaded -= OnScene;
            // Only the runner still in charge may clear the story banner.
            if (Instance != this) return;
            // The goal, title and progress bar are reset so the World view stops drawing the story
            // banner.
            WorldView.StoryGoal = null;
            WorldView.StoryTitle = null;
            WorldView.StoryProgress = -1f;
            if (Instance == this) Instance = null;
        }

        void Go(int i)
        {
            // Only moves the index. The next Update sees entered as false and calls Enter, so
            // actions and UI for the new step run one frame later.
            index = i;
            entered = false;
            // A campaign resumes at the step it was left on.
            if (Campaign && i >= 0) { Profile.Current.chapterStep = i; Profile.Current.Save(); }
        }
        /// <summary>
        /// Going past the last step leaves Current null, which Update turns into Finish(1).
        /// </summary>
        void Next() => Go(index + 1);

        private void Update()
        {
            if (commanderScreen || chapter == null) return;
            var s = Current;
            // Running off the end of the steps counts as finishing normally.
            if (s == null) { Finish(1); return; }
            if (!entered) Enter(s);
            else if (WaitsForConfirm)
            {
                // A tap step advances on the confirm key or Space, as well as through the dialog
                // callback set in Line.
                if (s.until == "tap" && (Keys.Confirm || Keys.Down(KeyCode.Space))) { Next(); return; }
                if (!string.IsNullOrEmpty(s.card) && Keys.Confirm)
                {
                    // The confirm key on a card acts like its first button. For example,
                    // "Onward|spawn:camp,next" runs spawn:camp and then next; a button with no '|'
                    // runs just next.
                    var opts = s.buttons[0].Split('|');
                    foreach (var a in (opts.Length > 1 ? opts[1] : "next").Split(',')) Act(a.Trim());
                    // Returns so Done is not checked against a step the actions may already have
                    // replaced.
                    return;
                }
            }
            if (pendingCamera != null)
            {
                // The camera waits for the place to appear, up to a deadline.
                int cell = Place(pendingCamera);
                // The view is looked up only once the place exists, so an unknown place waits here
                // until pendingUntil.
                var w = cell >= 0 ? FindFirstObjectByType<WorldView>() : null;
                if (w != null)
                {
                    w.Rig.focus = w.Pos(cell);
                    // Zooms in to at most distance 16 and never pulls a closer camera back out.
                    w.Rig.distance = Mathf.Min(w.Rig.distance, 16f);
                    w.StoryRefresh();
                }
                // Stops retrying once the place was found, or after the 8-second window set in
                // Act.
                if (cell >= 0 || Time.unscaledTime > pendingUntil) pendingCamera = null;
            }
            // The condition is tested every frame. On success the rest is skipped, so the next
            // Update enters the new step.
            if (Done(s)) { Next(); return; }
            WorldView.StoryProgress = progress;
            var view = FindFirstObjectByType<WorldView>();
            // While the march picker or build options are open, the spoken line is hidden so it
            // does not cover them, and shown again after they close.
            bool open = view != null && (view.MarchPickerOpen || view.BuildOptionsOpen);
            if (open && !lineHidden) { ui.HideDialog(); lineHidden = true; }
            else if (!open && lineHidden) { lineHidden = false; Line(s); }
            // Runs every frame because screen positions change as the camera moves.
            Aim(s);
        }

        /// <summary>Whether the cell is well inside the camera's view.</summary>
        static bool InPlainSight(WorldView view, int cell)
        {
            // Without a camera on the rig, the cell never counts as in sight, so Enter turns
            // toward it.
            var cam = view.Rig.GetComponent<Camera>();
            if (cam == null) return false;
            var sp = cam.WorldToViewportPoint(view.Pos(cell));
            // Uses viewport coordinates: z > 0 means in front of the camera, x must fall between
            // 15% and 85%, and y between 15% and 62% of the screen height from the bottom.
            return sp.z > 0 && sp.x > 0.15f && sp.x < 0.85f && sp.y > 0.15f && sp.y < 0.62f;
        }

        private void Enter(Step s)
        {
            // stepStart is the clock for Talking, "wait" and "battleOver", all in unscaled
            // seconds, so game speed does not change them.
            entered = true; stepStart = Time.unscaledTime;
            var view = FindFirstObjectByType<WorldView>();
            // Records the baselines the "drag" and "zoom" goals measure from.
            if (view != null && view.Rig != null) { dragAt = view.Rig.Dragged; zoomAt = view.Rig.Zoomed; }
            // The banner shows the goal, or failing that the spoken text, or the title.
            WorldView.StoryGoal = Text(s.goal ?? s.say ?? s.title);
            // The previous step's card or line is removed before this step's actions run.
            ui.Clear();
            if (s.@do != null) foreach (var a in s.@do) Act(a);
            // Turn toward the place the step points at, unless it is already in plain sight.
            int aim = PointedPlace(s);
            // The camera turns only for steps without a card, and only when the place is outside
            // the central viewport band tested by InPlainSight.
            if (aim >= 0 && view != null && view.Rig != null && string.IsNullOrEmpty(s.card) && !InPlainSight(view, aim))
            {
                view.Rig.focus = view.Pos(aim);
                // The turn zooms in to distance 18 at most, a little farther out than the camera
                // action's 16.
                view.Rig.distance = Mathf.Min(view.Rig.distance, 18f);
            }
            if (!string.IsNullOrEmpty(s.card))
            {
                // Each button gets its own acts string captured by its lambda, so pressing it runs
                // just that button's actions.
                var buttons = new List<(string, ButtonStyle, Action)>();
                if (s.buttons != null)
                    foreach (var b in s.buttons)
                    {
                        var parts = b.Split('|');
                        string acts = parts.Length > 1 ? parts[1] : "next";
                        // Only the first button is drawn as Primary, matching the button that the
                        // confirm key triggers in Update.
                        buttons.Add((Text(parts[0]), buttons.Count == 0 ? ButtonStyle.Primary : ButtonStyle.Secondary,
                            () => { foreach (var a in acts.Split(',')) Act(a.Trim()); }));
                    }
                ui.Card(Text(s.title), Text(s.card), buttons.ToArray());
            }
            else Line(s);
        }

        void Line(Step s)
        {
            // Only non-card steps with text speak. For a tap step, pressing the dialog calls Next;
            // otherwise the line has no callback and the condition decides.
            if (!string.IsNullOrEmpty(s.say) && string.IsNullOrEmpty(s.card))
                ui.Say(SpeakerName(s.speaker), Portrait(s.speaker), Text(s.say), s.until == "tap" ? Next : (Action)null);
        }

        /// <summary>A newly loaded scene shows the current line again.</summary>
        void OnScene(Scene sc, LoadSceneMode mode)
        {
            // After a scene load, an entered step's spoken line is shown again. Cards and the
            // commander screen are not rebuilt here.
            if (entered && !commanderScreen && Current != null) Line(Current);
        }

        /// <summary>
        /// Takes an action of the form "kind:arg"; arg is everything after the first colon, so
        /// "built:Farm:2" gives "Farm:2". Unknown kinds do nothing.
        /// </summary>
        void Act(string a)
        {
            var w = WorldSession.World;
            string arg = a.Contains(":") ? a.Substring(a.IndexOf(':') + 1) : "";
            switch (a.Split(':')[0])
            {
                case "next": Next(); break;
                case "threats":
                    // In an online game this action is ignored and the world's threat setting
                    // stays as it is.
                    if (WorldSession.Online) break;
                    // Any argument other than "off", including an empty one, turns threats on.
                    if (w != null) w.Threats = arg != "off";
                    break;
                // spawn, lord and gift all go to the world as one Story command carrying the whole
                // action text.
                case "spawn": case "lord": case "gift":
                    // A spawn whose place already exists only refreshes the view.
                    if (!a.StartsWith("spawn") || Place(arg) < 0)
                    {
                        // Sent through WorldSession.Do like any player command; an error is only
                        // logged, and the step carries on.
                        var setup = new Command { Kind = CommandKind.Story, S = a }; // the world makes it come true on both sides
                        string err = WorldSession.Do(setup);
                        if (err != null) Debug.Log("[Ixtera] story " + a + ": " + err);
                    }
                    // The view is refreshed even when nothing was sent, so an existing spawn place
                    // is redrawn.
                    var view0 = FindFirstObjectByType<WorldView>();
                    if (view0 != null) view0.StoryRefresh();
                    break;
                case "tallies":
                    // Adds the number, which may be negative, to the saved tallies. A non-numeric
                    // argument is ignored.
                    if (int.TryParse(arg, out int t)) { Profile.Current.tallies += t; Profile.Current.Save(); }
                    break;
                // Both route through Finish. The code passed (2 for skip, 1 for end) is stored as
                // the chapter 1 outcome in the tutorial.
                case "skip": Finish(2); break;
                case "end": Finish(1); break;
                case "grant":
                    // Grants to the first army the player owns; nothing happens without an army or
                    // with a non-numeric count.
                    if (MyArmy() is WorldArmy army && int.TryParse(arg, out int n)) w.Grant(army, 3101, n);
                    break;
                case "camera":
                    var view = FindFirstObjectByType<WorldView>();
                    // If the view or the place is missing, the request is parked in pendingCamera
                    // for Update to retry.
                    int cell = Place(arg);
                    if (view != null && cell >= 0)
                    {
                        view.Rig.focus = view.Pos(cell);
                        view.Rig.distance = Mathf.Min(view.Rig.distance, 16f);
                    }
                    else
                    {
                        // The place is not there yet: Update() keeps trying for a while.
                        pendingCamera = arg;
                        // The retry window is 8 seconds of unscaled time.
                        pendingUntil = Time.unscaledTime + 8f;
                    }
                    break;
                case "watch":
                    // Remembers which battle is being watched, which the "battleOver" goal later
                    // looks up, before switching to the Battle scene.
                    if (w.BattleAt(Place(arg)) is WorldBattle fight)
                    {
                        WorldSession.WatchingBattleId = fight.Id;
                        SceneManager.LoadScene("Battle");
                    }
                    break;
                case "back":
                    // Returns to the World scene only when another scene is active, so it does not
                    // reload the map needlessly.
                    if (SceneManager.GetActiveScene().name != "World") SceneManager.LoadScene("World");
                    break;
            }
        }

        /// <summary>True when an in-game step's condition has come true.
        /// Also fills in <see cref="progress"/> for goals that are a count.</summary>
        bool Done(Step s)
        {
            // Without a world or an until, a step is never done here; such steps move on through
            // taps, buttons or actions.
            if (WorldSession.World == null || string.IsNullOrEmpty(s.until)) return false;
            var view = FindFirstObjectByType<WorldView>();
            // The argument and its place are resolved once for all kinds. A numeric argument
            // usually finds no place, so cell is -1 for count goals.
            string arg = s.until.Contains(":") ? s.until.Substring(s.until.IndexOf(':') + 1) : "";
            int cell = Place(arg);
            var r = WorldSession.World.RealmOf(Me);
            var mine = WorldSession.World.Players[Me];
            // Cleared first so only the kinds that call Count, or the era case, show a bar.
            progress = -1f;
            // Sets the bar and reports success. For example, have 3 and need 5 gives progress 0.6
            // and false. A need of 0 or less counts as full.
            bool Count(int have, int need) { progress = need <= 0 ? 1f : Mathf.Clamp01((float)have / need); return have >= need; }
            // A missing or non-numeric count reads as 1, so "plots" alone means at least one plot.
            int N(string text) => int.TryParse(text, out int n) ? n : 1;
            switch (s.until.Split(':')[0])
            {
                case "plots": return Count(mine.Tiles, N(arg));
                case "pop": return r != null && Count(r.Population, N(arg));
                // Compares the stage World.StageOf gives for the Hall level, not the raw level.
                case "hall": return r != null && Count(World.StageOf(r.HallLevel), N(arg));
                case "troops":
                {
                    int troops = 0;
                    // Adds up the troops of every army the player owns, not just the first.
                    foreach (var army in WorldSession.World.Armies) if (army.Owner == Me) troops += army.Troops.Count;
                    return Count(troops, N(arg));
                }
                case "heroes": return Count(WorldSession.World.HeroesOf(Me), N(arg));
                case "jobs": return r != null && Count(r.Unlocked.Count, N(arg));
                case "tax": return r != null && Count(r.TaxRate, N(arg));
                case "zoned": return Count(WorldSession.World.ZonedCount(Me), N(arg));
                // Done when the camp on the place is gone; an unknown place is never done.
                case "broken": return cell >= 0 && WorldSession.World.CampAt(cell) == null;
                case "near": return cell >= 0 && WorldSession.World.Reaches(Me, cell);
                case "fallen":
                {
                    // the lord's capital is no longer on this place
                    if (cell < 0) return false;
                    // The lord's player index is stored under "lord:" plus the place name. The
                    // goal holds once that player's capital is no longer on the place.
                    return WorldSession.World.StoryPlaces.TryGetValue("lord:" + arg, out int lord)
                        && WorldSession.World.Players[lord].Capital != cell;
                }
                case "era":
                {
                    // The era defaults to 1. A realm already past it counts as finished, with a
                    // full bar.
                    int from = arg.Length > 0 ? N(arg) : 1;
                    if (r != null && r.Era > from) { progress = 1; return true; } // advanced means finished
                    // The bar averages three parts, each capped at 1: population share, plot
                    // share, and whether the great work stands. For example, 50 of 100 people, all
                    // plots and no great work give (0.5 + 1 + 0) / 3 = 0.5. Only eras below 5 get
                    // a bar.
                    if (r != null && from < 5)
                    {
                        var o = WorldSession.World;
                        progress = (Mathf.Min(1f, r.Population / (float)World.EraPopulationOf[from]) +
                                    Mathf.Min(1f, mine.Tiles / (float)World.EraPlotsOf[from]) +
                                    (o.GreatWorkStands(Me, from) ? 1 : 0)) / 3f;
                    }
                    // Success itself comes from EraComplete, not from the bar.
                    return WorldSession.World.EraComplete(Me, from);
                }
                case "eraIs":
                return r != null && Count(r.Era, N(arg));
                case "tech":
                {
                    // An unknown tech name gives 0, and the goal never completes.
                    int tech = TechNamed(arg);
                    return tech > 0 && WorldSession.World.HasTech(Me, tech);
                }
                case "techs":
                {
                    // the era's research is done when every one of its techs is
                    int era = N(arg), have = 0, all = 0;
                    // Counts the techs of that era the player has. An era with no techs gives
                    // Count(0, 0), which succeeds at once.
                    foreach (var td in World.TechDefs) if (td.Era == era) { all++; if (WorldSession.World.HasTech(Me, td.Id)) have++; }
                    return Count(have, all);
                }
                case "launched": return r != null && r.Launched;
                // The thresholds are measured from the totals taken in Enter: more than 4 of drag
                // or 1.5 of zoom.
                case "drag": return view != null && view.Rig.Dragged - dragAt > 4f;
                case "zoom": return view != null && view.Rig.Zoomed - zoomAt > 1.5f;
                case "select": return view != null && view.ArmyCardOpen;
                // Done when the tile card shown is the one for the named place.
                case "card": return view != null && view.OpenTileCell == cell;
                case "march":
                {
                    WorldArmy a = MyArmy();
                    // Done once the first army the player owns is heading for the place or
                    // standing on it.
                    return a != null && (a.Target == cell || a.Cell == cell);
                }
                case "battle": return WorldSession.World.BattleAt(cell) != null;
                // Needs the watched battle to be gone and at least 1.5 seconds on this step.
                case "battleOver": return WorldSession.FindBattle(WorldSession.WatchingBattleId) == null && Time.unscaledTime - stepStart > 1.5f;
                case "taken":   return cell >= 0 && WorldSession.World.Owner[cell] == Me;
                case "cleared": return cell >= 0 && WorldSession.World.Owner[cell] == Me;
                case "soldiers":
                {
                    var army = MyArmy();
                    return army != null && int.TryParse(arg, out int n) && army.Troops.Count >= n;
                }
                case "founded": return WorldSession.World.Players[Me].Capital >= 0;
                case "built":
                {
                    // The argument reads "Type:count"; for example "Farm:2" needs two finished
                    // farms, and a missing count means one.
                    string[] built = arg.Split(':');
                    return Count(WorldSession.World.ReadyCount(Me, BuildingNamed(built[0])),
                                 built.Length > 1 ? N(built[1]) : 1);
                }
                case "realm": return view != null && view.RealmOpen;
                // Waits the given number of unscaled seconds from entry; an unreadable number
                // never completes.
                case "wait": return float.TryParse(arg, out float seconds) && Time.unscaledTime - stepStart > seconds;
            }
            // Unknown kinds never complete, so such a step waits for its buttons or actions.
            return false;
        }

        /// <summary>Points at what the step is about: a place or a button.</summary>
        void Aim(Step s)
        {
            var view = FindFirstObjectByType<WorldView>();
            // With no pointer, no view, or a card on screen, any pointer is cleared.
            if (string.IsNullOrEmpty(s.point) || view == null || !string.IsNullOrEmpty(s.card)) { ui.Point(null, true); return; }
            if (view.MarchPickerOpen)
            {
                // With the march picker open, point at its March button.
                var marchButton = view.ShownButton("March ", true);
                if (marchButton != null)
                {
                    var corners = new Vector3[4];
                    ((RectTransform)marchButton.transform).GetWorldCorners(corners);
                    ui.Point(new Rect(corners[0].x - 8, corners[0].y - 8, corners[2].x - corners[0].x + 16, corners[2].y - corners[0].y + 16), true);
                }
                else ui.Point(null, true);
                return;
            }
            // Targets are tried in order and the first one that resolves is used. The flag passed
            // to Point is false for place and army targets, which also carry hexagon corners.
            foreach (var t in s.point.Split('|'))
            {
                var r = Target(view, t.Trim(), out var corners);
                if (r != null) { ui.Point(r, !t.StartsWith("place") && !t.StartsWith("army"), corners); return; }
            }
            ui.Point(null, true);
        }

        /// <summary>
        /// Returns a screen rectangle for "army", "place:name" or "button:label", or null when the
        /// target cannot be found or lies behind the camera.
        /// </summary>
        Rect? Target(WorldView view, string t, out Vector2[] corners)
        {
            corners = null;
            var cam = Camera.main;
            if (t == "army" || t.StartsWith("place:"))
            {
                // "army" uses the cell of the first army the player owns; otherwise the text after
                // "place:" is looked up.
                int cell = t == "army" ? (MyArmy() is WorldArmy mine ? mine.Cell : -1) : Place(t.Substring(6));
                if (cell < 0 || cam == null) return null;
                // A hexagon around the cell's ground, sampled in screen space.
                var c = view.Pos(cell) + Vector3.up * (view.GroundTop(cell) + 0.05f);
                // Six points sit at radius 0.96 around the cell centre, raised 0.05 above the
                // ground top, at 30, 90, ... 330 degrees.
                const int Segments = 6;
                var pts = new Vector2[Segments];
                float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
                for (int i = 0; i < Segments; i++)
                {
                    float a = (30 + 60f * i) * Mathf.Deg2Rad;
                    var sp = cam.WorldToScreenPoint(c + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (1f * 0.96f));
                    // If any corner is behind the camera, the target is dropped rather than
                    // drawing a wrong shape.
                    if (sp.z < 0) return null;
                    pts[i] = sp;
                    minX = Mathf.Min(minX, sp.x); maxX = Mathf.Max(maxX, sp.x);
                    minY = Mathf.Min(minY, sp.y); maxY = Mathf.Max(maxY, sp.y);
                }
                corners = pts;
                // The bounding box of the six screen points; the points themselves go out through
                // corners.
                return new Rect(minX, minY, maxX - minX, maxY - minY);
            }
            if (t.StartsWith("button:"))
            {
                var b = view.ShownButton(t.Substring(7), false);
                if (b != null)
                {
                    var c = new Vector3[4];
                    ((RectTransform)b.transform).GetWorldCorners(c);
                    // Padded by 8 on every side, like the March button in Aim.
                    return new Rect(c[0].x - 8, c[0].y - 8, c[2].x - c[0].x + 16, c[2].y - c[0].y + 16);
                }
            }
            return null;
        }

        /// <summary>In chapter 1, refuses a march the open lesson doesn't ask for, or one too likely to lose. Null allows it.</summary>
        public static string TutorialMarch(int cell)
        {
            // Outside the tutorial, or with no runner, every march is allowed.
            if (WorldSession.Chapter == null || Instance == null) return null;
            var current = Instance.Current;
            int target = TutorialTarget();
            // When the open step names no march target, every march is refused and the player is
            // pointed back to the goal.
            if (current == null || target < 0) return "the tutorial: follow the goal on the left first";
            // The refusal text names the target from the end of the until string.
            string goal = current.until.EndsWith("camp") ? "the robbers' camp"
                        : current.until.EndsWith("meadow") ? "the meadow" : "the plot the goal names";
            // A march to any other cell than the goal's is refused.
            if (cell != target) return "the tutorial: attack " + goal + " first";
            var army = MyArmy();
            var w = WorldSession.World;
            if (army == null || w == null) return null;
            // The world's prediction must give at least 80% to win; for example, 75 gets the "too
            // risky (75% to win)" refusal.
            int pct = w.Predict(army, cell).WinPercent;
            return pct < 80 ? $"too risky ({pct}% to win): the tutorial waits for a likely win" : null;
        }

        /// <summary>The plot the open lesson's goal is about, if any.</summary>
        public static int TutorialTarget()
        {
            // Only a tutorial step whose until starts with "march:" has a target; its place name
            // follows the prefix.
            string until = Instance != null && Instance.Current is Step s ? s.until : null;
            return WorldSession.Chapter != null && until != null && until.StartsWith("march:")
                ? Instance.Place(until.Substring(6)) : -1;
        }

        static WorldArmy MyArmy()
        {
            if (WorldSession.World == null) return null;
            // The first army in World.Armies order that the player owns; the tutorial and the
            // tests treat it as the player's army.
            foreach (var a in WorldSession.World.Armies) if (a.Owner == Me) return a;
            return null;
        }

        /// <summary>The step's own place, if its pointer names one.</summary>
        int PointedPlace(Step s)
        {
            // Returns the cell of the first "place:" entry in the pointer, or -1 when there is
            // none or the place is unknown.
            if (string.IsNullOrEmpty(s?.point)) return -1;
            foreach (var t in s.point.Split('|'))
                if (t.Trim().StartsWith("place:")) return Place(t.Trim().Substring(6));
            return -1;
        }

        int Place(string name)
        {
            var spot = WorldSession.Chapter;
            // The tutorial world has three fixed places read from WorldSession.Chapter; other
            // names fall through to the world lookups.
            if (spot != null) switch (name) { case "meadow": return spot.Value.Meadow; case "camp": return spot.Value.Camp; case "start": return spot.Value.Start; }
            var w = WorldSession.World;
            if (w == null) return -1;
            // "home" means the player's capital, which is -1 before one is founded.
            if (name == "home") return w.Players[Me].Capital;
            // Story places are kept per player as "player:name"; for example, player 0's camp is
            // "0:camp". An unknown name gives -1.
            return w.StoryPlaces.TryGetValue(Me + ":" + name, out int cell) ? cell : -1;
        }

        /// <summary>"Research Lab" or "ResearchLab": the display name without spaces, or the type's name.</summary>
        static int BuildingNamed(string name)
        {
            // The basic buildings are matched by fixed names first. Other names are matched
            // against each definition's display name with spaces removed, or against TypeName. An
            // unknown name gives 0.
            switch (name)
            {
                case "Farm": return World.Farm; case "House": return World.House; case "LumberCamp": return World.LumberCamp;
                case "Quarry": return World.Quarry; case "Barracks": return World.Barracks; case "Market": return World.Market;
                case "Shrine": return World.Shrine; case "Walls": return World.Walls; case "GreatWork": return World.GreatWork;
            }
            foreach (var b in World.BuildingDefs)
                if (b.Name.Replace(" ", "") == name || TypeName(b.Id) == name) return b.Id;
            return 0;
        }

        /// <summary>
        /// Returns null for types not listed, so those types can be found only by their display
        /// name.
        /// </summary>
        static string TypeName(int type)
        {
            switch (type)
            {
                case World.School: return "School"; case World.IronMine: return "IronMine"; case World.Cathedral: return "Cathedral";
                case World.University: return "University"; case World.Harbour: return "Harbour"; case World.GoldMine: return "GoldMine";
                case World.GrandLibrary: return "GrandLibrary"; case World.OilWell: return "OilWell"; case World.Factory: return "Factory";
                case World.Apartment: return "Apartment"; case World.ResearchLab: return "ResearchLab"; case World.Railway: return "Railway";
                case World.CrystalMine: return "CrystalMine"; case World.Habitat: return "Habitat"; case World.ColonyShip: return "ColonyShip";
                default: return null;
            }
        }

        /// <summary>A tech by its display name without spaces.</summary>
        static int TechNamed(string name)
        {
            // Gives 0 for an unknown name; both the "tech" goal and its test handler depend on
            // that.
            foreach (var td in World.TechDefs)
                if (td.Name.Replace(" ", "") == name) return td.Id;
            return 0;
        }

        /// <summary>Shows the player what the current step is about; false when there is nothing to show.</summary>
        public static bool ShowMe()
        {
            // Returns false when no step is running or the World view is absent.
            var s = Instance?.Current;
            var view = FindFirstObjectByType<WorldView>();
            if (s == null || view == null) return false;
            if (string.IsNullOrEmpty(s.show))
            {
                // No command of its own: show the place the goal already points at.
                int cell = Instance.PointedPlace(s);
                if (cell >= 0) { view.StoryShowCell(cell); return true; }
                // A step that points at the Realm button opens the realm window instead.
                if (s.point != null && s.point.Contains("button:Realm")) { view.StoryOpenRealm(); return true; }
                return false;
            }
            // The command reads "kind:arg", split the same way as in Act. An unknown kind returns
            // false.
            string arg = s.show.Contains(":") ? s.show.Substring(s.show.IndexOf(':') + 1) : "";
            switch (s.show.Split(':')[0])
            {
                case "target": view.StoryFindTarget(); return true;
                case "realm": view.StoryOpenRealm(); return true;
                case "build": view.StoryBuildPlot(BuildingNamed(arg)); return true;
                case "goto": view.ShowBuilding(BuildingNamed(arg)); return true;
                case "zone": view.StoryOwnPlot(); return true;
                case "research": view.StoryOpenResearch(); return true;
                case "place": view.StoryShowCell(Instance.Place(arg)); return true;
            }
            return false;
        }

        void Finish(int how)
        {
            if (Campaign)
            {
                // On to the next chapter, or the campaign is over.
                Profile.Current.chapter = chapterNo + 1;
                // The chapter is reported to the server only in an online room of the normal match
                // mode.
                if (WorldSession.Online && NetClient.Instance != null && NetClient.Instance.RoomMode == MatchModes.Normal)
                    NetClient.Instance.ChapterDone(chapterNo);
                Profile.Current.chapterStep = 0;
                Profile.Current.Save();
                ui.Clear();
                // The next chapter loads in place with no scene load. After LastChapter the saved
                // chapter becomes LastChapter + 1, which turns CampaignDue off.
                if (chapterNo < LastChapter) { chapterNo++; Load(chapterNo); Go(0); }
                else Destroy(gameObject); // the game goes on without a teacher
                return;
            }
            // Once chapter 1 is saved as finished (1), a later skip does not overwrite it;
            // otherwise the outcome code is stored.
            Profile.Current.chapter1 = Profile.Current.chapter1 == 1 ? 1 : how;  // skipping isn't finishing
            Profile.Current.Save();
            // Clearing the session makes the World scene build a new full map instead of the
            // tutorial world.
            WorldSession.World = null; WorldSession.Chapter = null; WorldSession.WatchingBattleId = 0;
            WorldView.StoryGoal = null;
            Destroy(gameObject);
            SceneManager.LoadScene("World");      // fresh game with the full world map
        }

        // Any other test run owns its World scene: this runner must step aside.
        static bool OtherTest
        {
            get
            {
                // An active Observe run, or any of the listed command-line switches, turns every
                // story off.
                if (Observe.Active) return true;
                foreach (var a in Environment.GetCommandLineArgs())
                    if (a == "-autoshot" || a == "-gallery" || a == "-editor" || a == "-lifetest" || a == "-villagetest" || a == "-markettest" || a == "-painttest" || a == "-ruintest" || a == "-siegetest" || a == "-skintest" || a == "-fxtest" || a == "-plotcardtest" || a == "-capitalfieldtest" || a == "-windowstest" || a == "-jobstest" || a == "-helptest" || a == "-armiestest" || a == "-threattest" || a == "-weathertest" || a == "-herotest" || a == "-resulttest" || a == "-realmtest" || a == "-armytest" || a == "-plottest" || a == "-hudtest" || a == "-uitest" || a == "-cloudtest" || a == "-eratest" || a == "-maptest" || a == "-walltest" || a == "-trooptest" || a == "-armstest")
                        return true;
                return false;
            }
        }

        /// <summary>
        /// Chapters 2 and up are the campaign: steps are saved and chapters chain on in Finish.
        /// </summary>
        bool Campaign => chapterNo >= 2;

        string Text(string s)
        {
            if (s == null) return null;
            var p = Profile.Current;
            // Fills the placeholders. The name falls back to "Commander" and the class to "Knight"
            // when the hero is unknown; a null text stays null.
            return s.Replace("{name}", string.IsNullOrEmpty(p.commander) ? "Commander" : p.commander)
                .Replace("{baron}", BaronName).Replace("{warlord}", WarlordName)
                .Replace("{duke}", "Duke Morrow").Replace("{admiral}", "Admiral Sarn").Replace("{magnate}", "Magnate Grell")
                .Replace("{overseer}", "The Overseer").Replace("{class}", Heroes.Get(p.commanderHero)?.Name ?? "Knight");
        }

        /// <summary>
        /// Unknown speakers, including the narrator, get no name.
        /// </summary>
        string SpeakerName(string speaker)
        {
            switch (speaker)
            {
                case "commander": return Text("{name}");
                case "villager": return "Mira, a villager";
                case "robber": return "A robber";
                case "captain": return "Captain Redd, a pirate";
                case "trader": return "Ossa, a trader";
                case "baron": return BaronName;
                case "warlord": return WarlordName;
                case "steward": return "Edda, your steward";
                case "scholar": return "Brother Anselm, a scholar";
                case "duke": return "Duke Morrow";
                case "admiral": return "Admiral Sarn";
                case "magnate": return "Magnate Grell";
                case "overseer": return "The Overseer";
                default: return null;
            }
        }

        /// <summary>The speaker's face, rendered once and cached.</summary>
        Texture Portrait(string speaker)
        {
            // Narration and unknown assets get no face. The commander's key includes the hero id,
            // so picking another class renders a new face.
            if (string.IsNullOrEmpty(speaker) || speaker == "narrator" || assets == null) return null;
            string key = speaker == "commander" ? "commander" + Profile.Current.commanderHero : speaker;
            if (portraits.TryGetValue(key, out var cached)) return cached;
            GameObject prefab = null;
            string root = "";
            if (speaker == "commander")
            {
                // The hero prefab is found by the hero's position in Heroes.All, so heroPrefabs
                // must follow that order.
                int i = Array.IndexOf(Heroes.All, Profile.Current.commanderHero);
                if (assets.heroPrefabs != null && i >= 0 && i < assets.heroPrefabs.Length) prefab = assets.heroPrefabs[i];
            }
            else if (assets.characters != null)
            {
                // Other speakers are mapped to a character model; the model's sample root, if set,
                // receives the idle pose.
                string who = CharacterOf(speaker);
                var ch = assets.characters.characters.Find(x => x.name == who);
                if (ch != null) { prefab = ch.prefab; root = ch.sampleRoot; }
            }
            var tex = prefab != null ? PortraitOf(prefab, root, assets.characters) : null;
            // The result is cached even when it is null.
            portraits[key] = tex;
            return tex;
        }

        /// <summary>
        /// Maps a speaker to a character library model. Anything not listed, "robber" included,
        /// gets the default model.
        /// </summary>
        static string CharacterOf(string speaker)
        {
            switch (speaker)
            {
                case "villager": return "Farmer_A";
                case "captain": return "Rogue_Hooded";
                case "trader": return "Hoarder";
                case "baron": return "BlackKnight";
                case "warlord": return "Barbarian_Large";
                case "steward": return "Lorekeeper";
                case "scholar": return "Cleric";
                case "duke": return "Paladin_with_Helmet";
                case "admiral": return "Tiefling";
                case "magnate": return "Driver";
                case "overseer": return "Robot_One";
                default: return "OrcRaider";
            }
        }

        /// <summary>Renders a head-and-shoulders picture of the model, far below the world, into a new texture.</summary>
        public static Texture2D PortraitOf(GameObject prefab, string sampleRoot, CharacterLibrary lib)
        {
            // The model is placed 600 units below the origin, out of the normal view.
            var at = new Vector3(0f, -600f, 0f);
            var model = Instantiate(prefab, at, Quaternion.identity);
            var animator = model.GetComponent<Animator>();
            // With the animator off, the sampled idle pose is not overwritten before the render.
            if (animator != null) animator.enabled = false;
            var idle = lib != null ? lib.clips.Find(c => c.Name == "Idle_A") : null;
            // Samples onto the named child when it exists, else onto the model itself.
            var sampled = !string.IsNullOrEmpty(sampleRoot) ? model.transform.Find(sampleRoot)?.gameObject ?? model : model;
            if (idle?.medium != null) idle.medium.SampleAnimation(sampled, 0.4f);
            // Puts the model back in place after sampling, in case the clip moved its root.
            model.transform.SetPositionAndRotation(at, Quaternion.identity);
            // Every child, inactive ones included, is moved to layer 30; the camera's mask (1 <<
            // 30) then draws only this model.
            foreach (var t in model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 30;

            var camObj = new GameObject("Portrait camera", typeof(Camera));
            var cam = camObj.GetComponent<Camera>();
            // The camera stays disabled so it renders only when asked below.
            cam.enabled = false;
            cam.cullingMask = 1 << 30;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = UiTheme.PaperDark;
            cam.fieldOfView = 26f;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 20f;

            // The framing height defaults to 2.15 and comes from the renderers' combined bounds
            // only when their height lies between 0.5 and 6.
            float top = 2.15f;
            var renderers = model.GetComponentsInChildren<Renderer>();
            if (renderers.Length > 0)
            {
                var bounds = renderers[0].bounds;
                foreach (var r in renderers) bounds.Encapsulate(r.bounds);
                if (bounds.size.y > 0.5f && bounds.size.y < 6f) top = bounds.max.y - at.y;
            }
            // Scales the framing by height, clamped to 0.6..2.2. For example, top 3.0 gives about
            // 1.4, putting the camera about 2.58 up and 4.06 in front.
            float scale = Mathf.Clamp(top / 2.15f, 0.6f, 2.2f);
            // The camera looks back toward -z and slightly down at the head and shoulders.
            cam.transform.SetPositionAndRotation(at + new Vector3(0f, top - 0.3f * scale, 2.9f * scale),
                Quaternion.LookRotation(new Vector3(0f, -0.15f, -2.9f)));

            var rt = new RenderTexture(256, 256, 16);
            cam.targetTexture = rt;
            // Under URP a single-camera render request is submitted when supported; otherwise the
            // plain Camera.Render path is used.
            var request = new UniversalRenderPipeline.SingleCameraRequest { destination = rt };
            if (RenderPipeline.SupportsRenderRequest(cam, request)) RenderPipeline.SubmitRenderRequest(cam, request);
            else cam.Render();

            // Copies the 256×256 render into a readable RGB texture, restoring the previously
            // active render texture afterwards.
            var tex = new Texture2D(256, 256, TextureFormat.RGB24, false);
            var previous = RenderTexture.active;
            RenderTexture.active = rt;
            tex.ReadPixels(new Rect(0f, 0f, 256f, 256f), 0, 0);
            tex.Apply();
            RenderTexture.active = previous;
            cam.targetTexture = null;
            // DestroyImmediate removes the model at once, so it is gone before any later frame
            // renders.
            rt.Release();
            Destroy(camObj);
            DestroyImmediate(model);
            return tex;
        }

        /// <summary>
        /// Plays the whole campaign at 16× world speed for up to 900 seconds. It stops when the
        /// runner is gone or no longer in the campaign.
        /// </summary>
        IEnumerator CampaignTest()
        {
            // Every chapter finishes itself: the teacher plays a player who follows the goal text.
            // A mis-set goal times out and logs what stopped it.
            WorldSession.Speed = 16f;
            yield return new WaitForSeconds(2f);
            int lastChapter = -1, lastIndex = -1;
            float started = Time.unscaledTime, stepAt = 0f;
            bool acted = false;
            while (Time.unscaledTime - started < 900f && this != null && Campaign)
            {
                yield return new WaitForSeconds(0.4f);
                var s = Current;
                var w = WorldSession.World;
                if (s == null || w == null) continue;
                var view = FindFirstObjectByType<WorldView>();
                // On each new step it waits, takes a screenshot named after chapter, step and
                // goal, and logs it. It also tries the step's show command and takes a second
                // shot.
                if (index != lastIndex || chapterNo != lastChapter)
                {
                    lastIndex = index; lastChapter = chapterNo; acted = false; stepAt = Time.unscaledTime;
                    yield return new WaitForSeconds(0.8f);
                    Shoot($"camp-{chapterNo}-{index:00}-{(s.until ?? "card").Replace(':', '-')}");
                    Debug.Log($"[Ixtera] campaign {chapterNo}.{index}: {s.say ?? s.title ?? s.goal}");
                    yield return null;
                    if (!string.IsNullOrEmpty(s.show) && s.until != "tap")
                    {
                        ShowMe(); yield return new WaitForSeconds(0.8f);
                        Shoot($"camp-{chapterNo}-{index:00}-show"); yield return null;
                        yield return null;
                        view?.StoryCloseSheet();
                    }
                }
                // A card: press its first button, the way a player does.
                if (s.until == null)
                {
                    // A card has its first button pressed. Once the saved chapter passes
                    // LastChapter, the campaign is over and the test quits.
                    if (s.buttons != null && s.buttons.Length > 0)
                    {
                        var opts = s.buttons[0].Split('|');
                        foreach (var a in (opts.Length > 1 ? opts[1] : "next").Split(',')) Act(a.Trim());
                        if (Profile.Current.chapter > LastChapter)
                        {
                            Debug.Log($"[Ixtera] campaign test done: the colony ship has left, tallies {Profile.Current.tallies}");
                            Application.Quit();
                            yield break;
                        }
                    }
                    continue;
                }
                // Tap steps are passed at once.
                if (s.until == "tap") { Next(); continue; }
                // Cheat runs every loop until Done sees the goal; acted remembers that an army was
                // already sent for this step.
                Cheat(w, s.until, ref acted);
                // A step still open after 120 seconds is logged as stuck and ends the run. For a
                // "built" goal, the log also gives the building refusal and the realm's stock.
                if (Time.unscaledTime - stepAt > 120f)
                {
                    string why = "";
                    if (s.until != null && s.until.StartsWith("built:"))
                    {
                        int type = BuildingNamed(s.until.Substring(6).Split(':')[0]);
                        foreach (int c in OwnCells(w))
                        {
                            why = w.CanBuild(Me, c, type) ?? "ok";
                            // Stops at the first plot that allows the build, or at the first
                            // refusal that does not mention the castle.
                            if (why == "ok" || !why.Contains("castle")) break;
                        }
                        var h = w.RealmOf(Me);
                        why += $"; hall {h.HallLevel}, era {h.Era}, storage {w.StorageOf(h)}, stone {h.Amount(Res.Stone)}, gold {h.Amount(Res.Gold)}, iron {h.Amount(Res.Iron)}";
                    }
                    Debug.Log($"[Ixtera] campaign test stuck at {chapterNo}.{index} ({s.until}) {why}");
                    break;
                }
            }
            Debug.Log($"[Ixtera] campaign test done: profile chapter {Profile.Current.chapter}, tallies {Profile.Current.tallies}");
            Application.Quit();
        }

        /// <summary>Grows the Hall one level for the test: its people, the land around it at the last step, then the upgrade.</summary>
        void GrowHall(World w)
        {
            var r = w.RealmOf(Me);
            int hall = w.Players[Me].Capital;
            if (r == null || hall < 0 || r.HallLevel >= World.HallTop) return;
            // Raises population to the next Hall level's requirement before upgrading.
            r.Population = Mathf.Max(r.Population, World.HallPopulation[r.HallLevel + 1]);
            // Going up to level 10 first grants the six neighbours of the Hall that can be held.
            if (r.HallLevel + 1 == 10)
                for (int i = 0; i < 6; i++)
                {
                    int n = w.Map.Neighbor(hall, i);
                    if (n >= 0 && w.Map.Holdable(n) && w.Owner[n] != Me) w.Grant(Me, n);
                }
            // A Hall still under construction is marked ready at once, so the upgrade is not
            // refused for that.
            if (w.Buildings[hall].ReadyMs > w.TimeMs) w.Buildings[hall].ReadyMs = w.TimeMs;
            // Refusals are logged only every 50th frame, so the log is not flooded.
            string refused = w.CanUpgrade(Me, hall);
            if (refused == null) w.Upgrade(Me, hall);
            else if (Time.frameCount % 50 == 0)
                Debug.Log($"[Ixtera] campaign test: the Hall (level {r.HallLevel}) can't go up yet: {refused}");
        }

        /// <summary>Plays the player's part for one step: makes its goal true the way a follower of the text would.</summary>
        void Cheat(World w, string until, ref bool acted)
        {
            // Gives 3000 of every resource each time it is called.
            void Rich() { for (int i = 0; i < Res.Count; i++) w.Gift(Me, i, 3000); } // the test's wallet, not the story's gold
            var r = w.RealmOf(Me);
            var mine = w.Players[Me];
            string arg = until.Contains(":") ? until.Substring(until.IndexOf(':') + 1) : "";
            // Reads only the part before a colon, so "Farm:2"-style arguments elsewhere still
            // parse.
            int N(string text) => int.TryParse(text.Split(':')[0], out var value) ? value : 1;
            switch (until.Split(':')[0])
            {
                case "plots": GrantNear(w, N(arg)); break;
                case "pop": r.Population = Mathf.Max(r.Population, N(arg)); break;
                case "hall": Rich(); GrowHall(w); break;
                case "built":
                {
                    string[] parts = arg.Split(':');
                    int type = BuildingNamed(parts[0]);
                    Rich();
                    // Stops once the player already has the required count of that type.
                    if (w.CountOf(Me, type) >= (parts.Length > 1 ? int.Parse(parts[1]) : 1)) break;
                    // Meets the building's prerequisites in the realm: population for the great
                    // work, its tech, Hall level 10 for great buildings, and a plot of the land
                    // type it needs.
                    if (type == World.GreatWork) r.Population = Mathf.Max(r.Population, 150);
                    var built = World.DefOf(type);
                    if (built != null && built.Tech != 0) r.Techs |= 1L << built.Tech;
                    if (built != null && built.Great) r.HallLevel = Mathf.Max(r.HallLevel, 10);
                    GrantNear(w, mine.Tiles + 1, (built != null && built.Land > 0) ? built.Land : 0);
                    // A building made from another one is built first as its base type.
                    int made = built != null && built.From != 0 ? built.From : type;
                    foreach (int c in OwnCells(w))
                        if ((type == World.Walls || !w.Protected(c)) && w.CanBuild(Me, c, made) == null)
                        {
                            w.Build(Me, c, made);
                            // A direct build is done; a base build continues into the conversion
                            // below.
                            if (made == type) break;
                            // built from another building: it stands ready at once, then becomes the goal's building
                            var building = w.Buildings[c]; building.ReadyMs = w.TimeMs; w.Buildings[c] = building;
                            // The finished base building is then turned into the goal's type.
                            w.ChooseFarm(Me, c, type);
                            break;
                        }
                    break;
                }
                case "troops":
                {
                    int have = 0; WorldArmy freeArmy = null;
                    // Counts all own troops and picks the first army not in a battle. Without such
                    // an army, nothing is granted.
                    foreach (var a in w.Armies) if (a.Owner == Me) { have += a.Troops.Count; if (freeArmy == null && a.BattleId == 0) freeArmy = a; }
                    if (freeArmy == null || have >= N(arg)) break;
                    // Tops up to exactly the needed count with the first recruit kind.
                    w.Grant(freeArmy, w.RecruitKind(Me, 0), N(arg) - have);
                    break;
                }
                // Builds a Barracks on the first free plot if none exists, then hires a hero.
                case "heroes": Rich(); if (w.CountOf(Me, World.Barracks) == 0)
                        foreach (int c in OwnCells(w))
                            if (!w.Protected(c) && w.CanBuild(Me, c, World.Barracks) == null) { w.Build(Me, c, World.Barracks); break; }
                    w.HireHero(Me, 9003, 0, null); break;
                case "tax": w.SetTax(Me, N(arg)); break;
                case "jobs":
                    // Fills the next job slot with its first offer; an invalid slot or an empty
                    // offer list is skipped.
                    int slot = w.NextJobSlot(Me);
                    if (slot < 0 || slot >= r.JobSlots.Count || r.JobSlots[slot].Offer.Length == 0) break;
                    w.JobSlotCommand(Me, slot, r.JobSlots[slot].Offer[0], 0);
                    break;
                case "zoned":
                    // Zones own plots other than the capital until the needed count is reached.
                    // Built plots take their building's zone, and empty ones zone 1.
                    foreach (int c in OwnCells(w))
                        if (c != mine.Capital && w.ZonedCount(Me) < N(arg) && (w.Zones == null || w.Zones[c] == 0))
                            w.SetZone(Me, c, w.Buildings[c].Type != 0 ? Mathf.Max(1, World.ZoneFor(w.Buildings[c].Type)) : 1);
                    break;
                // The teacher clears the story's obstacles the way the player will: with an army.
                case "broken":
                case "fallen":
                {
                    // Camps and lords are defeated by a real army marched to the place, so the
                    // battle itself decides the goal.
                    int cell = Place(arg);
                    if (cell < 0) break;
                    bool raider = until.StartsWith("fallen");
                    // A lord's truce is ended first so the march can be made.
                    if (raider && w.StoryPlaces.TryGetValue("lord:" + arg, out int who)) w.Players[who].TruceUntilMs = 0; // a truce must not save the lord from its lesson
                    bool riding = false;
                    // No new army is raised while one is marching there, standing there or
                    // fighting anywhere, or while a battle from an earlier send is still on.
                    foreach (var a in w.Armies) if (a.Owner == Me && (a.Target == cell || a.Cell == cell || a.BattleId != 0)) riding = true;
                    if (riding || (acted && w.BattleAt(cell) != null)) break; // someone's already there: the fight decides
                    // The army's hero gets the loadout's default kit at level 8 experience.
                    var kit = HeroLoadout.Default(9001); kit.Xp = HeroKit.LevelXp[8];
                    int era = r.Era;
                    // 40 troops for a camp; for a lord, 100 + 60 × era, so era 2 raises 220.
                    var army = w.Raise(Me, raider ? 100 + 60 * era : 40, kit);
                    // Every troop is replaced by the top pawn of the era, cycling through recruit
                    // kinds 0..3.
                    for (int i = 0; i < army.Troops.Count; i++) army.Troops[i] = PawnTable.Top(w.RecruitKind(Me, i % 4), era);
                    w.Send(army, cell);
                    acted = true;
                    break;
                }
                case "near":
                {
                    int cell = Place(arg);
                    if (cell < 0 || w.Reaches(Me, cell)) break;
                    // Plots along a path from the capital are granted one at a time until the
                    // place is in reach.
                    var route = w.FindPath(mine.Capital, cell, 200000, -1);
                    if (route == null) break;
                    // Only plots that may be taken: never protected ones or a capital.
                    foreach (int c in route)
                    {
                        // Stops as soon as the place is reached, so no more land than needed is
                        // granted.
                        if (w.Reaches(Me, cell)) break;
                        if (w.Map.Holdable(c) && w.Owner[c] != Me && !w.Protected(c) && !w.IsCapital(c)) w.Grant(Me, c);
                    }
                    break;
                }
                case "era":
                {
                    int era = arg.Length > 0 ? N(arg) : 1;
                    Rich();
                    // Meets the era's population and plot goals; the great work is left to other
                    // steps.
                    r.Population = Mathf.Max(r.Population, World.EraPopulationOf[era]);
                    GrantNear(w, World.EraPlotsOf[era]);
                    break;
                }
                case "eraIs":
                case "launched":
                {
                    // The realm grows through its era: the Hall first, then people, land, the great work and the advance.
                    int era = r.Era;
                    // Grows the Hall one level per call until it reaches 10; only after that do
                    // the later parts run.
                    Rich();
                    if (r.HallLevel < 10) { GrowHall(w); break; }
                    r.Population = Mathf.Max(r.Population, World.EraPopulationOf[era]);
                    GrantNear(w, World.EraPlotsOf[era]);
                    // Unlocks the great work's tech and builds it on the first own plot that
                    // allows it.
                    if (!w.GreatWorkStands(Me, era))
                    {
                        r.Techs |= 1L << World.DefOf(World.GreatWorkOf[era]).Tech;
                        foreach (int c in OwnCells(w))
                            if (!w.Protected(c) && w.CanBuild(Me, c, World.GreatWorkOf[era]) == null) { w.Build(Me, c, World.GreatWorkOf[era]); break; }
                    }
                    // Advances the era when the world allows it, which also satisfies "launched"
                    // once the launch happens.
                    if (w.CanAdvance(Me) == null) w.Advance(Me);
                    break;
                }
                case "tech":
                    // Sets the bit of every tech whose spaceless name matches.
                    foreach (var td in World.TechDefs)
                        if (td.Name.Replace(" ", "") == arg) r.Techs |= 1L << td.Id;
                    break;
                case "techs":
                    // Sets every tech of the era given.
                    foreach (var td in World.TechDefs)
                        if (td.Era == N(arg)) r.Techs |= 1L << td.Id;
                    break;
            }
        }

        static List<int> OwnCells(World w)
        {
            var result = new List<int>();
            var near = new List<int>();
            // Lists the own plots within radius 26 of the capital.
            w.Map.Around(w.Players[Me].Capital, 26, near);
            foreach (int c in near) if (w.Owner[c] == Me) result.Add(c);
            return result;
        }

        static void GrantNear(World w, int plots, int land = 0)
        {
            var near = new List<int>();
            w.Map.Around(w.Players[Me].Capital, 26, near);
            bool needsLand = land != 0;
            // Makes up to three passes over the plots near the capital, granting free, holdable,
            // bordering plots with no camp until the player holds plots tiles. When land is set,
            // it keeps going until one plot of that land type is granted.
            for (int pass = 0; pass < 3 && (w.Players[Me].Tiles < plots || needsLand); pass++)
                foreach (int c in near)
                {
                    // Once enough plots are held and no land type is still needed, the pass stops.
                    if (w.Players[Me].Tiles >= plots && !needsLand) break;
                    if (w.Owner[c] < 0 && w.Map.Holdable(c) && w.Borders(0, c) && w.CampAt(c) == null &&
                        (land == 0 || !needsLand || w.Map.Type[c] == land || w.Players[Me].Tiles < plots))
                    { w.Grant(Me, c); if (w.Map.Type[c] == land) needsLand = false; }
                }
        }

        InputField nameField;

        /// <summary>The Commander screen: your name, class and banner.</summary>
        void ShowCommander()
        {
            commanderScreen = true;
            WorldView.StoryGoal = "Choose your Commander";
            var profile = Profile.Current;
            // The field is rebuilt on every choice, so the typed text is carried over from the old
            // field.
            string keep = nameField != null ? nameField.text : profile.commander;
            var card = ui.Card("Your Commander", "Who leads your people? You can change it later.");
            string account = NetClient.Instance != null ? NetClient.Instance.AccountName : "";
            // The default is the account name when no real name is saved yet or the saved name is
            // "Commander". Input is limited to 18 characters.
            nameField = Gui.Field(card, "Your name", string.IsNullOrEmpty(keep) || keep == "Commander" ? (account ?? "") : keep, 18, false);

            var classes = Ui.Rect(card, "Classes");
            Ui.HStack(classes, 14, 0, TextAnchor.MiddleCenter);
            Ui.Size(classes, null, 230);
            for (int i = 0; i < Heroes.All.Length; i++)
            {
                int id = Heroes.All[i];
                bool sel = profile.commanderHero == id;
                var tile = Gui.Spawn(sel ? "ItemFrame_01_Normal_Blue" : "BasicFrame_Rectangle_04_Border_Ivory", classes);
                Ui.Size(tile, 190, 220);
                // Picking a class saves it right away and rebuilds the whole screen to show the
                // new selection.
                Gui.Pressable(tile, () => { Profile.Current.commanderHero = id; ShowCommander(); });
                if (sel) View.Tween.Pulse(tile, 0.025f, 1.6f);
                if (assets?.heroPrefabs != null && i < assets.heroPrefabs.Length)
                {
                    string who = "commander" + id;
                    // Class faces share the portrait cache with the commander's face in dialogs.
                    if (!portraits.TryGetValue(who, out var tex)) portraits[who] = tex = PortraitOf(assets.heroPrefabs[i], "", assets.characters);
                    var img = Ui.At(Ui.Rect(tile, "Face"), new Vector2(.5f, 1), new Vector2(.5f, 1), new Vector2(0, -12), new Vector2(156, 156)).gameObject.AddComponent<RawImage>();
                    img.texture = tex; img.raycastTarget = false;
                }
                Ui.At(Gui.Text(tile, Heroes.Get(id).Name, 30f, sel ? Color.white : GuiPro.Ink, TMPro.TextAlignmentOptions.Bottom, false, sel).rectTransform,
                    new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 10), new Vector2(180, 40));
            }

            var bannerRow = Ui.Rect(card, "Banners");
            Ui.HStack(bannerRow, 14, 0, TextAnchor.MiddleCenter);
            Ui.Size(bannerRow, null, 80);
            for (int i = 0; i < Banners.Length; i++)
            {
                // Copies the index so each swatch's lambda keeps its own banner.
                int c = i;
                var swatch = Ui.Panel(bannerRow, Banners[i], 18, "Banner");
                Ui.Size(swatch, 150, 70);
                var swatchButton = swatch.gameObject.AddComponent<UiButton>();
                swatchButton.Background = swatch;
                swatchButton.OnClick = () => { Profile.Current.banner = c; ShowCommander(); };
                Ui.Fill(Gui.Text(swatch.rectTransform, BannerNames[i], profile.banner == i ? 32f : 26f,
                                 Color.white, TMPro.TextAlignmentOptions.Center, false, true).rectTransform);
                if (profile.banner == i) View.Tween.Pulse(swatch.rectTransform, 0.04f, 1.4f);
            }
            var go = Ui.Rect(card, "Go");
            Ui.HStack(go, 16, 0, TextAnchor.MiddleCenter);
            Ui.Size(go, null, 96);
            Gui.Button(go, "Begin", ButtonStyle.Go, () =>
            {
                // An empty name is saved as "Commander".
                string name = nameField.text.Trim();
                if (name.Length == 0) name = "Commander";
                Profile.Current.commander = name;
                Profile.Current.Save();
                commanderScreen = false;
                ui.Clear();
                // The world is cleared and rebuilt by the scene load, after the choice is saved.
                WorldSession.World = null;             // the world is built after the choice
                Go(0);
                SceneManager.LoadScene("World");
            });
        }

        /// <summary>
        /// Saves a screenshot named after the step, for the test runs.
        /// </summary>
        static void Shoot(string name) { ScreenCapture.CaptureScreenshot("shot-" + name + ".png"); Debug.Log("[Ixtera] shot shot-" + name + ".png"); }

        System.Collections.IEnumerator TestRun()
        {
            // Plays chapter 1 at 4× speed. It acts out each goal through the view and checks that
            // a wrong march is refused and that the March button lies under the spotlight.
            WorldSession.Speed = 4f;
            yield return new WaitForSeconds(1.5f);
            Shoot("story-00-commander");
            yield return null; // let the delayed screenshot write before the world scene replaces this one
            // Like the Begin button, with a fixed name, class and banner.
            nameField.text = "Aldric";
            // The Begin button's steps with fixed choices, skipping the input.
            Profile.Current.commanderHero = 9002;
            Profile.Current.banner = 1;
            Profile.Current.commander = "Aldric";
            commanderScreen = false;
            ui.Clear();
            WorldSession.World = null;
            Go(0);
            SceneManager.LoadScene("World");
            int shot = 1;
            int last = -1;
            float started = Time.unscaledTime;
            // Gives up after 600 seconds or when the chapter runs out of steps.
            while (Time.unscaledTime - started < 600)
            {
                yield return new WaitForSeconds(0.8f);
                var s = Current;
                if (s == null) break;
                var view = FindFirstObjectByType<WorldView>();
                // On each new step it waits, takes a numbered screenshot and logs the step.
                if (index != last) { last = index; yield return new WaitForSeconds(0.6f); Shoot($"story-{shot++:00}-{(s.until ?? "card").Replace(':', '-')}"); Debug.Log($"[Ixtera] story step {index}: {s.say ?? s.title}"); yield return null; }
                var army = MyArmy();
                string arg = s.until != null && s.until.Contains(":") ? s.until.Substring(s.until.IndexOf(':') + 1) : "";
                switch (s.until?.Split(':')[0])
                {
                    case "tap": Next(); continue;
                    // Raises the rig's totals beyond the thresholds that Done measures.
                    case "drag": if (view != null) { view.Rig.Dragged += 10f; } continue;
                    case "zoom": if (view != null) { view.Rig.Zoomed += 3f; } continue;
                    case "select": if (view != null && army != null) { view.StoryTap(army.Cell); } continue;
                    case "card": if (view != null) { view.StoryTap(Place(arg)); } continue;
                    case "march":
                        // Pressed through the same cell-tap route a player's finger takes.
                        if (view == null || army == null || army.Marching || army.BattleId != 0) continue;
                        // First: a march to the other plot must be refused.
                        string wrong = null;
                        // The other tutorial plot must be refused by WorldSession.Do; if it is
                        // allowed, the test fails and quits.
                        int other = arg == "meadow" ? Place("camp") : Place("meadow");
                        var blocked = WorldSession.Do(new Command { Kind = CommandKind.March, A = army.Id, B = other });
                        Debug.Log($"[Ixtera] story test: attacking the wrong plot at step {index}: {(blocked != null ? "refused (" + blocked + ")" : "ALLOWED")}");
                        if (blocked == null) { Debug.LogError("[Ixtera] story test: the tutorial let the troop attack the wrong plot"); Application.Quit(); yield break; }
                        if (view.MarchPickerOpen)
                        {
                            // The March button must lie under the spotlight.
                            yield return null;                      // the button click waits for a frame boundary
                            var marchButton = view.ShownButton("March ", true);
                            var corners = new Vector3[4];
                            if (marchButton != null) ((RectTransform)marchButton.transform).GetWorldCorners(corners);
                            var mid = (corners[0] + corners[2]) / 2f;
                            // Checks that the centre of the March button lies inside the last
                            // spotlight rectangle.
                            bool underSpotlight = marchButton != null && ui.LastPoint != null && ((Rect)ui.LastPoint).Contains(new Vector2(mid.x, mid.y));
                            Debug.Log($"[Ixtera] story test: March under the spotlight at step {index}: {(underSpotlight ? "yes" : "NO")}");
                            if (!underSpotlight) { Debug.LogError("[Ixtera] story test: the March button is covered: the player can't march"); Application.Quit(); yield break; }
                            // StoryPress returns a reason when the press fails, which ends the
                            // test.
                            wrong = view.StoryPress("March ");
                        }
                        else if (view.OpenTileCell != Place(arg)) view.StoryTap(Place(arg));
                        else wrong = view.StoryPress("Attack");
                        if (wrong != null) { Debug.LogError($"[Ixtera] story test: step {index} can't march: {wrong}"); Application.Quit(); yield break; }
                        continue;
                    // Founds the capital on the tutorial start place and builds a farm on the
                    // meadow directly in the world.
                    case "founded": WorldSession.World.Found(Me, Place("start")); continue;
                    case "built": WorldSession.World.Build(Me, Place("meadow"), World.Farm); continue;
                    case "realm": if (view != null) view.StoryOpenRealm(); continue;
                    // A card step presses its first button; on the last step the test ends
                    // instead.
                    case null when s.buttons != null && s.buttons.Length > 0:
                        var opts = s.buttons[0].Split('|');
                        if (index == chapter.steps.Length - 1) { Debug.Log("[Ixtera] story test: the chapter ends"); Application.Quit(); yield break; }
                        foreach (var a in (opts.Length > 1 ? opts[1] : "next").Split(',')) Act(a.Trim());
                        continue;
                }
            }
            Debug.Log($"[Ixtera] story test stopped at step {index}");
            Application.Quit();
        }
    }
}
