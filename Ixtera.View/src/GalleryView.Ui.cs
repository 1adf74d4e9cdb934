/*
 * Defines the Gallery's figures, its catalogue of battle moves and its control panel, which is
 * rebuilt whenever the page, mode or playback state changes. Each tab or button handler changes
 * the shared state (page, mode, move, clip indices, filters), calls Cast to restage the figures
 * and Restart to reset the clock, then calls RefreshUi so the buttons and status text match.
 * Character figures are posed each frame by UpdateCharacter, which samples the current clip at a
 * time taken from now and moveStart. ShootLook and ShootShield are coroutines that set up a look
 * target, recast it at fixed yaws and photograph it, waiting between steps so the stage can
 * settle.
 */
using System.Collections.Generic;
using System.Linq;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View
{
    /// <summary>A scratch scene (Menu → Gallery): pick a pose, a character and a clip and see
    /// what any of them looks like before wiring it into a fight.</summary>
    public sealed partial class GalleryView : MonoBehaviour
    {
        private readonly Crowd crowd = new();
        /// <summary>
        /// Starts on: in Moves mode the page advances to the next move once the current one's Ms
        /// has run out, which Status reports as "next in".
        /// </summary>
        private bool auto = true;
        /// <summary>
        /// Playback multiplier; the speed button cycles it 1 → 2 → 0.25 → 0.5 → 1, because anything
        /// at or above 2 wraps to 0.25 and everything else doubles.
        /// </summary>
        private float speed = 1f;

        /// <summary>One figure on the stage.</summary>
        private sealed class Actor
        {
            /// <summary>What the caption calls it ("Archer", "Big monster 5", a character's name).</summary>
            public string Label;

            public PawnDef Def;

            public int Camp;
            public Vector3 Home;
            public GameObject Go;

            public Animator Anim;

            public int Kind;
            public string State;

            /// <summary>The caption floating above it.</summary>
            public Text Tag;
            public CharacterLibrary.Character Character;

            public bool LookSoldier;

            /// <summary>The model a character clip is sampled on.</summary>
            public GameObject SampleOn;

            public bool Outfit;

            public SoldierLooks.LookSpec Spec;

            public int Cycle = -1;
        }
        private readonly List<Actor> actors = new();
        private readonly Dictionary<string, float> clipLength = new();
        private readonly LineBuilder rings = new();

        private sealed class Move
        {
            public string Name, When;
            public float Ms;
        }

        private string monsterFamily = "Big";
        private string packFilter = "Adventurers";

        /// <summary>Which clip file the Characters page reads from.</summary>
        private string clipFile = "General";
        private static readonly string[] ClipFiles =
            { "General", "MovementBasic", "MovementAdvanced", "CombatMelee", "CombatRanged", "Simulation", "Special", "Tools" };

        /// <summary>
        /// Ms is how long a move stays up before auto advance; Status subtracts the time since
        /// moveStart from it to show what is left.
        /// </summary>
        private static readonly Move[] Moves =
        {
            new() { Name = "Idle", Ms = 3000,
                When = "Standing: no target in reach, or waiting for the next order." },
            new() { Name = "Walk", Ms = 7000,
                When = "Moving one cell at a time at the unit's real speed. A hero's walk cycle covers two cells; soldiers hop. The rings are the cells: feet should not slide." },
            new() { Name = "Attack", Ms = 7000,
                When = "Swinging at the unit's real attack timing. The white ring flashes when the sim lands the blow (or lets the arrow go): the weapon should hit then." },
            new() { Name = "Skill", Ms = 6000,
                When = "A hero casting a skill (Knight Block, Barbarian Spin, Ranger Draw, Mage Spellcast). The ring flashes when the skill lands." },
            new() { Name = "Hit", Ms = 4000,
                When = "Taking a blow: heroes play Hit_A, soldiers flash white for a tenth of a second." },
            new() { Name = "Death", Ms = 5000,
                When = "Falling: heroes play Death_A, lie two seconds, then sink away; soldiers tip over and sink." },
        };

        /// <summary>Model pose per move: the animated rig plays the real loop.</summary>
        private static readonly string[] Poses = { "Idle_A", null, "Walking_A" };

        /// <summary>The bone order a sampled clip's values are read in.</summary>
        private static readonly string[] AttachBones =
            { "head", "chest", "spine", "hips", "upperarm.l", "upperarm.r",
              "lowerarm.l", "lowerarm.r", "handslot.l", "handslot.r" };

        /// <summary>The soldier's battle types.</summary>
        private static readonly int[] SoldierTypes = { PawnType.Pikeman, PawnType.Peltast, PawnType.Archer, PawnType.Sowar, PawnType.Cateran, PawnType.Machine, PawnType.Beast };

        private static readonly string[] HeroNames = { "Knight", "Barbarian", "Ranger", "Mage" };

        /// <summary>Poses a character figure at the current point of the character clip.</summary>
        private void UpdateCharacter(Actor a)
        {
            // Placed before the clip check so the figure still stands at Home, facing Yaw, when
            // there is no clip to sample.
            a.Go.transform.SetPositionAndRotation(a.Home, Quaternion.Euler(0f, Yaw, 0f));
            var c = CurrentCharClip();
            var clip = c != null ? characters.For(c, a.Character.rig) : null;
            if (clip == null)
            {
                // No clip of this character's for the rig it is wearing: say so rather than
                // playing somebody else's clip on it.
                if (a.Tag != null) a.Tag.text = a.Label + "\n<size=15>no clip for this rig</size>";
                return;
            }
            // Clip length is scaled by HitCycleMs into the same units as now - moveStart, and
            // SampleAnimation divides the factor back out; a zero-length clip still gets 0.05 of a
            // second.
            var len = Mathf.Max(0.05f, clip.length) * HitCycleMs;
            const float gap = 500f;
            // The loop runs for len plus a gap, and Mathf.Min holds the last frame during that
            // gap: if len is 2000, a t of 2300 samples frame 2000 and a t of 2600 wraps to 100.
            var t = (now - moveStart) % (len + gap);
            clip.SampleAnimation(a.SampleOn, Mathf.Min(t, len) / HitCycleMs);
            // Sampling can move the model's root, so the figure is put back at Home and Yaw
            // afterwards.
            a.Go.transform.SetPositionAndRotation(a.Home, Quaternion.Euler(0f, Yaw, 0f));
            // Resets the caption in case an earlier frame had set the "no clip" note.
            if (a.Tag != null) a.Tag.text = a.Label;
        }

        /// <summary>Switches which character clip the page previews and plays it from the start.</summary>
        private void ShowCharClip(int i)
        {
            charClip = i;
            CurrentCharClip();
            // Restart resets the clock so the new clip plays from its first frame, and RefreshUi
            // rewrites the status line with the new clip number.
            Restart();
            RefreshUi();
        }

        private void BuildUi()
        {
            var rt = Ui.Canvas("Gallery UI", 10).transform as RectTransform;
            labels = Ui.Fill(Ui.Rect(rt, "Labels"), 0f);

            // The controls panel follows: a vertical stack of the status text, then the button
            // row, the filter row and the clip file row.
            BuildAppBar(rt);

            var panel = Ed.Panel(rt, Ed.Paper, "Controls", true);
            controls = panel.rectTransform;
            Ui.At(controls, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 12),
                new Vector2(1880, 0));
            Ui.VStack(controls, 8, 16, TextAnchor.UpperLeft);
            Ui.FitContent(controls, false, true);
            statusText = Ed.Label(controls, "", 24, Ed.Ink, TextAlignmentOptions.MidlineLeft, false);
            Ui.Size(statusText, height: 80);
            buttonBar = Ui.Rect(controls, "Buttons");
            Ui.HStack(buttonBar, 8, childAlignment: TextAnchor.MiddleLeft);
            Ui.Size(buttonBar, height: 60);
            filterBar = Ui.Rect(controls, "Filters");
            Ui.HStack(filterBar, 6, childAlignment: TextAnchor.MiddleLeft);
            Ui.Size(filterBar, height: 60);
            clipFileBar = Ui.Rect(controls, "Clip files");
            Ui.HStack(clipFileBar, 6, childAlignment: TextAnchor.MiddleLeft);
            Ui.Size(clipFileBar, height: 60);
            // Called last, because it fills buttonBar, filterBar and clipFileBar, so all three
            // must already exist.
            RefreshUi();
        }

        private void RefreshUi()
        {
            // BuildUi creates buttonBar before it calls this, so an earlier call finds nothing to
            // rebuild and returns.
            if (buttonBar == null) return;
            // The button row is emptied and rebuilt on every call, so each handler only needs to
            // change state and call RefreshUi again.
            foreach (Transform c in buttonBar) Destroy(c.gameObject);
            if (appBar != null) BuildAppBar((RectTransform)appBar.parent);
            // Looks and Grips use panels of their own, so the shared controls panel is hidden on
            // those pages.
            controls.gameObject.SetActive(page != Page.Looks && page != Page.Grips);
            // Each tab handler returns early when its page is already showing, so clicking the
            // current tab neither recasts the stage nor rebuilds the bar.
            Tab("Heroes", page == Page.Heroes, () => { if (page == Page.Heroes) return; page = Page.Heroes; Cast(); RefreshUi(); });
            Tab("Soldiers", page == Page.Soldiers, () =>
            {
                if (page == Page.Soldiers) return;
                StopClips();
                page = Page.Soldiers;
                // Skill is a hero-only move, so leaving Heroes while it is selected steps forward
                // to the next move.
                if (Moves[move].Name == "Skill") move = NextMove(move, 1);
                Cast(); RefreshUi();
            });
            // The Characters tab is offered only when the character library has loaded at least
            // one character.
            if (characters != null && characters.characters.Count > 0)
                Tab("Characters", page == Page.Characters, () =>
                {
                    if (page == Page.Characters) return;
                    StopClips();
                    page = Page.Characters;
                    Cast(); RefreshUi();
                });
            Tab("Monsters", page == Page.Monsters, () =>
            {
                if (page == Page.Monsters) return;
                StopClips();
                page = Page.Monsters;
                if (Moves[move].Name == "Skill") move = NextMove(move, 1);
                Cast(); RefreshUi();
            });

            // Panels that belong to other pages are hidden here, so switching tabs never leaves
            // one on screen.
            if (page != Page.Outfits) HideOutfitPanel();
            if (page != Page.Looks) HideLookPanels(false);
            if (page != Page.Grips) HideGripPanels();
            // Outfits, Looks and Grips have no moves or clips to step through, so their bar holds
            // only Pause/Play and Speed and both filter rows are cleared and hidden.
            if (page == Page.Outfits || page == Page.Looks || page == Page.Grips)
            {
                foreach (Transform c in filterBar) Destroy(c.gameObject);
                foreach (Transform c in clipFileBar) Destroy(c.gameObject);
                filterBar.gameObject.SetActive(false);
                clipFileBar.gameObject.SetActive(false);
                EdButton(buttonBar, paused ? "Play" : "Pause", null, paused ? ButtonStyle.Success : ButtonStyle.Secondary,
                    () => { paused = !paused; RefreshUi(); }, 84);
                EdButton(buttonBar, $"Speed x{speed:0.##}", null, ButtonStyle.Secondary,
                    () => { speed = speed >= 2f ? .25f : speed * 2f; RefreshUi(); }, 84);
                return;
            }

            if (page == Page.Heroes)
            {
                // Returning to battle moves stops the clip playback that Every clip started before
                // restarting the move clock.
                Tab("Battle moves", mode == Mode.Moves, () => { if (mode == Mode.Moves) return; mode = Mode.Moves; StopClips(); Restart(); RefreshUi(); });
                Tab("Every clip", mode == Mode.Clips, () =>
                {
                    // Every clip cannot be entered when the hero rig has no clips to list.
                    if (mode == Mode.Clips || clips == null || clips.Length == 0) return;
                    mode = Mode.Clips; StartClips(); Restart(); RefreshUi();
                });
            }
            Gap();
            // These flags are read once per rebuild; the Prev and Next handlers use the values
            // from the last rebuild, which stays current because every change of page or mode
            // rebuilds the bar.
            var clipsMode = mode == Mode.Clips && page == Page.Heroes;
            var charsMode = page == Page.Characters;
            // Prev and Next step the character clip on the Characters page, the rig clip in Every
            // clip mode, and otherwise the battle move.
            EdButton(buttonBar, "< Prev", null, ButtonStyle.Secondary,
                () =>
                {
                    if (charsMode) ShowCharClip(charClip - 1);
                    else if (clipsMode) ShowClip(clip - 1);
                    else { move = NextMove(move, -1); Restart(); RefreshUi(); }
                }, 84);
            EdButton(buttonBar, "Next >", null, ButtonStyle.Secondary,
                () =>
                {
                    if (charsMode) ShowCharClip(charClip + 1);
                    else if (clipsMode) ShowClip(clip + 1);
                    else { move = NextMove(move, 1); Restart(); RefreshUi(); }
                }, 84);
            // Auto-advance applies only to battle moves, so the toggle is left out whenever clips
            // are being browsed.
            if (!clipsMode && !charsMode)
                Tab(auto ? "Auto: on" : "Auto: off", auto, () => { auto = !auto; RefreshUi(); });
            EdButton(buttonBar, "Replay", null, ButtonStyle.Secondary, () => Restart(), 84);
            EdButton(buttonBar, paused ? "Play" : "Pause", null, paused ? ButtonStyle.Success : ButtonStyle.Secondary,
                () => { paused = !paused; RefreshUi(); }, 84);
            EdButton(buttonBar, $"Speed x{speed:0.##}", null, ButtonStyle.Secondary,
                () => { speed = speed >= 2f ? .25f : speed * 2f; RefreshUi(); }, 84);
            // Facing steps 0 → 1 → 2 → 0, shown as front, side and back.
            EdButton(buttonBar, facing == 0 ? "Facing: front" : facing == 1 ? "Facing: side" : "Facing: back", null, ButtonStyle.Secondary,
                () => { facing = (facing + 1) % 3; RefreshUi(); }, 84);

            // The filter rows: monster families, or the characters page's packs and clip files.
            foreach (Transform c in filterBar) Destroy(c.gameObject);
            foreach (Transform c in clipFileBar) Destroy(c.gameObject);
            // The filter row shows only on Monsters (families) and Characters (packs); the clip
            // file row shows only on Characters.
            filterBar.gameObject.SetActive(charsMode || page == Page.Monsters);
            clipFileBar.gameObject.SetActive(charsMode);
            if (page == Page.Monsters)
                foreach (var family in new[] { "Big", "Blob", "Flying" })
                    EdButton(filterBar, family, null, monsterFamily == family ? ButtonStyle.Primary : ButtonStyle.Secondary,
                        () => { monsterFamily = family; Cast(); RefreshUi(); }, 64);
            if (charsMode)
            {
                // "All" always comes first, ahead of the pack names that Packs returns.
                var packNames = new List<string> { "All" };
                packNames.AddRange(Packs());
                foreach (var pack in packNames)
                    EdButton(filterBar, pack, null, packFilter == pack ? ButtonStyle.Primary : ButtonStyle.Secondary,
                        () => { packFilter = pack; Cast(); RefreshUi(); }, 64);
                foreach (var file in ClipFiles)
                    EdButton(clipFileBar, file.Replace("Movement", "Move ").Replace("Combat", ""), null,
                        clipFile == file ? ButtonStyle.Success : ButtonStyle.Secondary,
                        () => { clipFile = file; ShowCharClip(0); }, 64);
            }
        }

        /// <summary>
        /// Every tab goes into the button row, next to the playback buttons.
        /// </summary>
        private void Tab(string label, bool on, System.Action click) =>
            Ed.Tab(buttonBar, label, on, click, 60);

        /// <summary>
        /// A narrow line drawn between the page or mode tabs and the playback buttons.
        /// </summary>
        private void Gap() => Ui.Size(Gui.Block(buttonBar, Ed.Line, "Gap"), width: 3, height: 36);

        /// <summary>
        /// Builds the text above the buttons: a fixed note for Outfits, the current clip on
        /// Characters or Every clip, and otherwise the current move with its description.
        /// </summary>
        private string Status()
        {
            if (page == Page.Outfits)
                return "<b>Outfits</b>: dress your hero part by part (looks only, no stats). " +
                       "Adventurers parts, the colours and the weapons are free; other parts show " +
                       "their price in Bronze Tallies (BT) and fit every hero once unlocked. Keep " +
                       "saves it: your hero wears it in battle.";
            if (page == Page.Characters)
            {
                var c = CurrentCharClip();
                if (c == null) return "No clips";
                var n = FileClips().Count;
                // Lists the rigs the clip exists for: both gives "Medium rig and Large rig", and
                // one gives just that rig's name.
                var rigs = ((c.medium != null ? "Medium rig" : "") + (c.medium != null && c.large != null ? " and " : "")
                    + (c.large != null ? "Large rig" : ""));
                // The length shown comes from the Medium rig's clip when there is one, and from
                // the Large rig's otherwise.
                var len = (c.medium != null ? c.medium : c.large).length;
                // charClip is zero-based, so the first clip reads "Clip 1 of n".
                var text = $"<b>Clip {charClip + 1} of {n} in {clipFile}: {c.Name}</b>   " +
                    $"({len:F2} s, {rigs})\n";
                var use = UseOf(c.Name);
                return text + Ui.Rich(use != null ? "Used in battle by the heroes: " + use : "Not used in battle yet",
                    use != null ? UiTheme.Good : UiTheme.InkSoft);
            }
            if (mode == Mode.Clips && page == Page.Heroes && clips != null && clips.Length != 0)
            {
                var c = clips[clip];
                var use = UseOf(c.name);
                return $"<b>Clip {clip + 1} of {clips.Length}: {c.name}</b>   " +
                    $"({clipFiles[clip]}, {c.length:F2} s{(c.isLooping ? ", loops" : "")})\n" +
                    (use != null ? Ui.Rich("Used in battle: " + use, UiTheme.Good)
                        : Ui.Rich("Not used in battle yet", UiTheme.InkSoft));
            }
            var m = Moves[move];
            // Time left on the current move, clamped at zero once it is overdue and converted with
            // the same HitCycleMs factor that UpdateCharacter uses.
            var left = Mathf.Max(0f, m.Ms - (now - moveStart)) / HitCycleMs;
            return $"<b>{m.Name}</b>" + (auto ? $"   <color={UiTheme.Html(UiTheme.InkSoft)}>next in {left:F0} s</color>" : "") + "\n" + m.When;
        }

        private bool gripRight = true;   // vs left
        private int gripKind = 8;
        private readonly List<(string model, Image plate, TextMeshProUGUI label)> gripCells = new();
        private string gripClip = "T-Pose";
        private static readonly (string file, string label)[] GripClipFiles =
        {
            ("General", "General"),
            ("MovementBasic", "Moving"), ("MovementAdvanced", "Moving more"),
            ("CombatMelee", "Melee"), ("CombatRanged", "Ranged and magic"),
            ("Special", "Special"), ("Simulation", "Daily life"), ("Tools", "Tools"),
        };
        private int gizmoHover = -1, gizmoDrag = -1;

        /// <summary>
        /// One list of screen points for each of the six entries.
        /// </summary>
        private readonly List<Vector2>[] gizmoScreen = { new(), new(), new(), new(), new(), new() };
        private readonly List<Vector3> gizmoV = new();
        private readonly List<Color> gizmoC = new();
        private readonly List<int> gizmoT = new();
        private int lookBase = -1;
        private bool lookTable = true;
        private readonly int[] handKind = { 8, 0 };
        private int copyFrom = -1;
        private bool spin = true;
        private float spinYaw = 180f;
        private int pickKind = -1;   // which weapon kind's grid is showing
        private readonly List<(string id, Image plate, TextMeshProUGUI label)> pickCells = new();
        private static readonly string[] GripViews = { "Perspective", "Front", "Side", "Back", "Top" };

        /// <summary>
        /// Entries match Axis by index, so x is drawn reddish, y green and z blue.
        /// </summary>
        private static readonly Color[] AxisColour = { new(0.96f, 0.25f, 0.33f), new(0.53f, 0.86f, 0.18f), new(0.2f, 0.55f, 1f) };
        private static readonly Vector3[] Axis = { Vector3.right, Vector3.up, Vector3.forward };
        /// <summary>
        /// The first entry is white; ShootLook sets every slot to white before dressing a target.
        /// </summary>
        private static readonly Color[] Tints = {
            Color.white, new(0.35f, 0.75f, 0.4f), new(0.15f, 0.45f, 0.25f),
            new(0.85f, 0.3f, 0.3f), new(0.55f, 0.15f, 0.15f), new(0.4f, 0.55f, 0.95f),
            new(0.2f, 0.25f, 0.5f), new(0.6f, 0.4f, 0.8f), new(0.95f, 0.8f, 0.35f),
            new(0.6f, 0.42f, 0.28f), new(0.35f, 0.35f, 0.38f), new(0.15f, 0.15f, 0.17f),
            new(1f, 0.92f, 0.85f),
        };

        /// <summary>One target the Looks page can dress.</summary>
        private sealed class LookTarget
        {
            public string Id;
            public string Label;
            /// <summary>The character portrait this target's look is captured from.</summary>
            public int Portrait;

            public SoldierLooks.LookSpec Spec;

            public int Kind = -1;
        }

        private static readonly float[] Cols = { 34, 380, 70, 70, 230, 250, 200 };

        /// <summary>The kit colours the two sides of the stage wear: yours, and the enemy's.</summary>
        private static class Faction
        {
            public const int Hero = 1, Enemy = 2;
        }

        /// <summary>Where a model is worn before any look has placed it: the player's own attachments on
        /// the head, anything else (a weapon carried on the back) on the chest.</summary>
        private static class Attachments
        {
            /// <summary>
            /// A model whose path starts with WeaponSort.Attachments is worn on the head; any other
            /// model goes on the chest.
            /// </summary>
            public static LookAttachment Fit(string model) =>
                new LookAttachment { model = model, bone = model.StartsWith(WeaponSort.Attachments) ? "head" : "chest" };
        }

        /// <summary>Dresses the target with the given portrait in a skin and custom attachments,
        /// then photographs it from the front and from the side.</summary>
        private IEnumerator<object> ShootLook(int portrait, string shot, Color skin, string[] pieces)
        {
            // Selects the look target whose Portrait matches the one asked for.
            GoTo(LookTargets().FindIndex(t => t.Portrait == portrait));
            looking.skin = skin;
            looking[OutfitSlot.Head] = null;
            looking[OutfitSlot.Headwear] = "";
            // Each outfit slot is tinted white, so the photos show the skin and the pieces without
            // tints left from earlier looks.
            foreach (OutfitSlot slot in System.Enum.GetValues(typeof(OutfitSlot)))
                looking.SetTint(slot, Color.white);
            // The attachment list is replaced, not extended, so the pieces passed in are the only
            // ones worn.
            looking.attachments = new List<LookAttachment>();
            foreach (var piece in pieces)
                looking.attachments.Add(Attachments.Fit("Custom Attachments/" + piece));
            LookChanged();
            // A one-second wait after LookChanged before the head is logged and the first photo is
            // taken.
            yield return new WaitForSeconds(1f);
            LogHead(actors.Count > 0 ? actors[0].Go : null, shot);
            // Yaw 180 is used for the front shot and 110 for the side shot; each change is
            // followed by Cast and a half-second wait before Shoot.
            spinYaw = 180f;
            Cast();
            yield return new WaitForSeconds(0.5f);
            Shoot(shot + "-front");
            // Lets a frame pass after each photo before the stage is changed again.
            yield return null;
            spinYaw = 110f;
            Cast();
            yield return new WaitForSeconds(0.5f);
            Shoot(shot + "-side");
            yield return null;
        }

        /// <summary>Photographs a look target from the front, half-turned and side on for the shield sheets.</summary>
        private IEnumerator<object> ShootShield(int target, string name)
        {
            GoTo(target);
            // Three shots at yaw 180, 130 and 90, saved as "shield-" plus the name plus front,
            // side or left.
            foreach (var (yaw, side) in new[] { (180f, "front"), (130f, "side"), (90f, "left") })
            {
                spinYaw = yaw;
                Cast();
                Bare(new Vector3(0f, 0.42f, 0f), 1.6f, 6f);
                // Each angle is recast and framed, then given 0.6 of a second before its photo.
                yield return new WaitForSeconds(0.6f);
                Shoot("shield-" + name + "-" + side);
                yield return null;
            }
        }
    }
}
