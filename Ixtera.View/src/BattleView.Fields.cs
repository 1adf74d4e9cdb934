/*
 * Holds the battle view's fields and sets up the formation screen for one troop. On that screen,
 * two coloured tags are projected from world points onto the screen, there are Done and
 * arrival-mode buttons, and four saved-formation rows let the player load or save a formation.
 * BuildShapeHud fills the tag, note and slot-key fields that PlaceShapeTags and later handlers
 * read. After a command it rebuilds itself through HudSoon, destroying the previous canvas each
 * time. Screenshot coroutines capture frames at set delays and then quit the game or return to the
 * map. Small layout helpers build rows, wrapping grids, steppers and clipped one-line text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View
{
    public sealed partial class BattleView : MonoBehaviour
    {
        private static readonly Color AttackerInk = UiTheme.Hex("C0392B"); // the attacker's flags, labels and tokens: red
        private static readonly Color DefenderInk = UiTheme.Hex("2F6FE0");  // the defender's: blue
        /// <summary>
        /// Captions for the four setup steps, with the step number written into each string
        /// followed by two spaces.
        /// </summary>
        private static readonly string[] StepNames = { "1  Battlefield", "2  Troops", "3  Formation", "4  Gear & levels" };
        /// <summary>
        /// Worked out once when the class loads, because Mathf.Sqrt cannot give a const.
        /// </summary>
        private static readonly float Sqrt3 = Mathf.Sqrt(3f);
        /// <summary>
        /// Each entry pairs a caption with a PawnType order, with the type to put first at its
        /// head. "Default" carries a null order, so readers must handle null; the hero entry lists
        /// five types and the rest list four.
        /// </summary>
        private static readonly (string name, int[] order)[] Priorities =
        {
            ("Default", null),
            ("Ranger first", new[] { PawnType.Archer, PawnType.Sowar, PawnType.Pikeman, PawnType.Peltast }),
            ("Mage first", new[] { PawnType.Sowar, PawnType.Archer, PawnType.Pikeman, PawnType.Peltast }),
            ("Barbarian first", new[] { PawnType.Pikeman, PawnType.Archer, PawnType.Sowar, PawnType.Peltast }),
            ("Knight first", new[] { PawnType.Peltast, PawnType.Pikeman, PawnType.Sowar, PawnType.Archer }),
            ("Hero first", new[] { PawnType.Hero, PawnType.Archer, PawnType.Sowar, PawnType.Pikeman, PawnType.Peltast }),
        };

        // ---- Formation screen: the enemy at the top of the screen ----
        private void PlaceShapeTags()
        {
            Camera cam = Camera.main;
            // Nothing is placed without a main camera, before the HUD has made its tags, or while
            // shapeFrontZ still holds its float.MinValue starting value.
            if (cam == null || shapeEnemyTag == null || shapeFrontZ == float.MinValue) return;
            // Projects a point on the ground plane (y 0) at x = 0.5 × side and the given z. For
            // side +2.2, x is 1.1.
            void At(RectTransform tag, float z, float side)
            {
                Vector3 p = cam.WorldToScreenPoint(new Vector3(0.5f * side, 0f, z));
                // The screen point's z is its depth in front of the camera; a point behind the
                // camera projects mirrored, so that tag is hidden instead.
                tag.gameObject.SetActive(p.z > 0f);
                tag.position = p;
            }
            // The enemy tag sits one wall height beyond the front row's z. The entry tag sits 1.1
            // behind the back row.
            At(shapeEnemyTag, shapeFrontZ + WallHeight, +2.2f);      // beyond the wall: the enemy
            At(shapeEntryTag, shapeBackZ - 1.1f, +2.2f);             // the near edge: your troop comes in from here
        }

        // One tag: an arrow, then words, on a coloured plate.
        private static RectTransform ShapeTag(RectTransform root, string text, Color colour)
        {
            // The plate's colour comes in as an argument, and the plate is returned so the caller
            // can keep moving it.
            RectTransform r = Gui.Block(root, colour, "Tag").rectTransform;
            r.anchorMin = r.anchorMax = Vector2.zero;
            // The pivot is at the left middle, so the plate's left edge, where the arrow is, lands
            // on the projected point.
            r.pivot = new Vector2(0f, 0.5f);
            r.sizeDelta = new Vector2(470f, 64f);
            Image arrow = Gui.Picture(r, "arrow_up", 44f);
            // The arrow is 44 × 44, placed 12 px in from the left edge and centred vertically.
            Ui.At(arrow.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(12f, 0f), new Vector2(44f, 44f));
            arrow.color = Color.white;
            TMP_Text t = Gui.Text(r, text, 24f, Color.white, TextAlignmentOptions.Left, numbers: false, bold: true);
            // The text starts at x 64, which is 8 px past the arrow's right edge at 56. At 396
            // wide it ends at 460, 10 px inside the 470 plate, with 4 px top and bottom.
            Gui.TopLeft(t.rectTransform, 64f, 4f, 396f, 56f);
            // Long captions shrink from 24 down to 14 pt rather than overflowing the plate.
            t.enableAutoSizing = true; t.fontSizeMin = 14f; t.fontSizeMax = 24f;
            return r;
        }

        /// <summary>
        /// Builds the formation HUD from scratch. It is called again by HudSoon after the
        /// arrival-mode command, so each call must start by removing the old canvas.
        /// </summary>
        private void BuildShapeHud()
        {
            Ui.Theme = theme;
            // The slot key is stored when the HUD is built, for later save and load handlers to
            // use.
            shapeSlotsKey = SlotsKey();
            // Without this, each rebuild would leave the previous canvas on screen under the new
            // one.
            if (shapeHud != null) Destroy(shapeHud.gameObject);
            RectTransform root = (shapeHud = Ui.Canvas("Formation HUD", 10)).transform as RectTransform;
            // With no troop, the canvas stays empty and no tags or buttons are made.
            WorldArmy troop = ShapeTroop; if (troop == null) return;

            // One red tag beyond the wall (the enemy), one orange at the near edge (your troop).
            shapeEnemyTag = ShapeTag(root, "<b>ENEMY</b>: your troop attacks this way",
                new Color(0.78f, 0.16f, 0.13f, 0.92f));
            shapeEntryTag = ShapeTag(root, "Your troop comes in from this edge",
                new Color(0.88f, 0.42f, 0.16f, 0.92f));
            // The tags are placed once here so they start at their projected spots.
            PlaceShapeTags();

            // Done goes back to the map; the other button switches how the troop arrives.
            Ui.At(Gui.Button(root, "Done", ButtonStyle.Go, ShapeBack, 90f, 260f).GetComponent<RectTransform>(),
                new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-24f, 24f), new Vector2(260f, 90f));
            // The label and style show troop.Together as it stands when the HUD is built. The
            // rebuild after a click is what flips them.
            Ui.At(Gui.Button(root, troop.Together ? "Arrive together" : "Keep formation",
                    troop.Together ? ButtonStyle.Active : ButtonStyle.Primary, () =>
            {
                // B asks for the opposite of the current mode: 0 when the troop arrives together,
                // 1 when it keeps formation. A non-null result is the refusal reason.
                string r = WorldSession.Do(new Command { Kind = CommandKind.TroopMoves, A = troop.Id, B = troop.Together ? 0 : 1 });
                // troop.Together is read after the command, so the message describes whichever
                // mode the troop is in at that moment.
                ShapeSay(r != null ? "Can't: " + r
                    : (troop.Together ? "Arrive together: each unit goes from its place straight to the fight."
                        : "Keep formation: in battle the troop walks in as one block, at its slowest unit's pace, until it meets the enemy."));
                // The rebuild waits 0.6 s online and 0.05 s offline before running.
                StartCoroutine(HudSoon());
            }, 90f, 360f).GetComponent<RectTransform>(),
                new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-300f, 24f), new Vector2(360f, 90f));

            // What this screen is, at the top.
            RectTransform top = Gui.Card(root, 1100f, "BasicFrame_Rectangle_04_Border_Ivory", 28, 16, 6f);
            Ui.At(top, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -16f), new Vector2(1100f, 0f));
            // A troop with five units and a hero reads "Formation: <title> · 5 units and the
            // hero"; without a hero the tail is left off.
            Gui.Text(top, string.Format("Formation: {0}  ·  {1} units{2}", World.TitleOf(troop), troop.Troops.Count,
                troop.Hero != null ? " and the hero" : ""),
                30f, GuiPro.InkWarm, TextAlignmentOptions.Center, numbers: false, bold: false);
            TMP_Text how = Gui.Text(top,
                "<b>The enemy is at the top</b> (red arrow): the top row is your front line. The troop comes in from the orange edge. Tap a unit, then a tile: it stands there (two swap). In a battle the whole shape goes where it fits on the green tiles, turned to face the enemy.",
                22f, GuiPro.InkSoft, TextAlignmentOptions.Center, numbers: false, bold: false);
            // Wrapping is turned on and the width fixed at 1040, so the long help text breaks into
            // lines inside the 1100-wide card.
            how.textWrappingMode = TextWrappingModes.Normal; Ui.Size(how, 1040f);
            // Starts empty and is kept in a field so later messages can be written into it.
            shapeNote = Gui.Text(top, "", 22f, UiTheme.Good, TextAlignmentOptions.Center, numbers: false, bold: false);
            Ui.Size(shapeNote, 1040f, 30f);

            // Four saved formations: each row can load its formation or save the current one there.
            RectTransform saved = Gui.Card(root, 430f, "BasicFrame_Rectangle_04_Border_Ivory", 20, 16, 8f);
            // The card is anchored to the left middle of the screen, 20 px in and 20 px below
            // centre.
            Ui.At(saved, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(20f, -20f), new Vector2(430f, 0f));
            const float rowh = 64f;
            Gui.Text(saved, "<b>Saved formations</b>", 26f, GuiPro.InkWarm, TextAlignmentOptions.Left, numbers: false, bold: false);
            // The storage caption is chosen once, from the online state when the HUD is built.
            Gui.Text(saved, WorldSession.Online ? "On your account: on every device." : "On this device (offline).",
                18f, GuiPro.InkSoft, TextAlignmentOptions.Left, numbers: false, bold: false);
            // Indexed 0 to 3 below, so at least four texts must come back.
            string[] slotTexts = SlotTexts();
            for (int i = 0; i < 4; i++)
            {
                // The loop variable is copied because the Use and Save lambdas would otherwise all
                // capture the same i, which is 4 once the loop ends.
                int slot = i;
                FormationSlots.Slot s = FormationSlots.Parse(slotTexts[i]);
                RectTransform row = Ui.Rect(saved, "Slot");
                Ui.Size(row, 390f, rowh);
                // An empty slot shows "1. empty" in grey. A filled slot with no name shows, for
                // example, "2. Formation 2 (6)", where 6 is its count of places.
                TMP_Text label = Gui.Text(row, s.Empty ? string.Format("{0}. <color=#9A8B76>empty</color>", i + 1)
                    : string.Format("{0}. {1} <size=16>({2})</size>", i + 1, s.Name.Length > 0 ? s.Name : "Formation " + (i + 1), s.Places.Count),
                    22f, GuiPro.Ink, TextAlignmentOptions.Left, numbers: false, bold: false);
                // The row is split into a label 190 wide, Use from 196 to 286, and Save from 292
                // to 388, all inside the 390-wide row.
                Gui.TopLeft(label.rectTransform, 0f, 0f, 190f, rowh);
                label.enableAutoSizing = true; label.fontSizeMin = 14f; label.fontSizeMax = 22f;
                UiButton useB = Gui.Button(row, "Use", ButtonStyle.Primary, () => UseSlot(slot), 58f, 90f);
                Gui.TopLeft(useB.transform as RectTransform, 196f, 3f, 90f, 58f);
                // Only Use depends on the slot; Save stays active so an empty slot can be filled.
                useB.Interactable = !s.Empty;
                Gui.TopLeft(Gui.Button(row, "Save", ButtonStyle.Secondary, () => SaveHere(slot), 58f, 96f).transform as RectTransform, 292f, 3f, 96f, 58f);
            }
        }
        /// <summary>
        /// WaitForSeconds counts scaled game time, unlike the screenshot loops, which use unscaled
        /// time.
        /// </summary>
        private IEnumerator HudSoon() { yield return new WaitForSeconds(WorldSession.Online ? 0.6f : 0.05f); BuildShapeHud(); }

        // Back to the world map.
        private void ShapeBack()
        {
            // -1 is the value the field starts with.
            shapeArmy = -1;
            // The flag is set before BackToMap so it is already in place when the map takes over.
            WorldSession.ArmiesOnReturn = true;
            BackToMap();
        }

        // ---- Screenshot runs: shots at set times, then the game quits ----
        private IEnumerator TroopBattleShots()
        {
            // Each delay is counted from the end of the previous shot, not from the start. The
            // shots land at about 0.6 s and 6.6 s.
            foreach ((float at, string name) in new[] { (0.6f, "start"), (6f, "fight") })
            {
                // Unscaled time keeps the shot times the same whatever the battle speed or pause
                // state.
                float until = Time.unscaledTime + at;
                while (Time.unscaledTime < until) yield return null;
                // CaptureScreenshot writes the file at the end of the frame. The yield after it
                // gives that frame a chance to finish before the next wait or the quit.
                ScreenCapture.CaptureScreenshot("shot-troop-battle-" + name + ".png");
                Debug.Log("[Ixtera] shot shot-troop-battle-" + name + ".png");
                yield return null;
            }
            Debug.Log("[Ixtera] troop test done");
            // Application.Quit has no effect in the Unity editor.
            Application.Quit();
        }

        // -armiestest inside the formation: the troop as it stands, then with one unit moved by
        // hand, which gives it a formation of its own; then back to the map for its last shot.
        private IEnumerator ShapeShots()
        {
            yield return new WaitForSeconds(1.5f);
            Shot("shot-armies-formation.png");
            yield return null;
            // Takes the first fighter whose id maps to a unit index of 0 or more; ids mapped to a
            // negative index are skipped.
            Fighter unit = battle.Fighters.Find(f => shapeUnitOf.TryGetValue(f.Id, out int u) && u >= 0);
            int to = -1;
            // Grid order is scanned for the first cell with no occupant that is not Blocked. The
            // `to < 0` test ends the loop once one is found.
            for (int i = 0; i < battle.Grid.Count && to < 0; i++)
                if (battle.OccupantOf(i) == -1 && battle.TerrainOf(i) != Battle.Blocked) to = i;
            // Setting shapePick before ShapeMove makes this act like a tap on the unit and then on
            // the tile. If either search failed, the second shot shows the unchanged formation.
            if (unit != null && to >= 0) { shapePick = unit.Id; ShapeMove(to); }
            yield return new WaitForSeconds(1f);
            Shot("shot-armies-formation-moved.png");
            yield return null;
            ShapeBack();
        }

        private IEnumerator WallBattleShots()
        {
            CameraRig rig = FindFirstObjectByType<CameraRig>();
            if (rig != null) rig.distance = 9f;    // the whole wall is in the frame
            // As above, each delay follows the previous shot, so the shots land at about 3 s and
            // 12 s.
            foreach ((float at, string name) in new[] { (3f, "start"), (9f, "fight") })
            {
                float until = Time.unscaledTime + at;
                while (Time.unscaledTime < until) yield return null;
                ScreenCapture.CaptureScreenshot("shot-wall-battle-" + name + ".png");
                Debug.Log("[Ixtera] shot shot-wall-battle-" + name + ".png");
                yield return null;
            }
            Debug.Log("[Ixtera] wall test done");
            Application.Quit();
        }

        private WeatherLevel weatherShown = (WeatherLevel)255;

        /// <summary>
        /// Pairs a camp number with the text that shows that side.
        /// </summary>
        private readonly List<(int camp, TMP_Text text)> sideTexts = new List<(int, TMP_Text)>();
        private bool zoneBrushGreen = true;
        /// <summary>
        /// -1 means no cell has been painted yet in the current stroke.
        /// </summary>
        private int lastPaintCell = -1;
        private string pickGroup = "Barbarians";
        private readonly List<Action> testDo = new List<Action>();
        private readonly Dictionary<string, TestStat> testStats = new Dictionary<string, TestStat>();
        /// <summary>
        /// Tallies for one group in the test battle. Ids is a set, so adding a fighter a second
        /// time changes nothing and each one counts once.
        /// </summary>
        private sealed class TestStat
        {
            public string Name;
            public int Camp, Type, Units, Dealt, Taken, Kills, Crits, Misses;
            public readonly HashSet<int> Ids = new HashSet<int>();
        }
        private bool showStats = true;
        private bool showDamage = true;

        /// <summary>True while the test page is up, so the sandbox panel gives up its place.</summary>
        private static bool testPage;
        private bool testMode, testRunning;
        // testDirty rebuilds the battle, testPageDirty the page; testOverlay is bumped to redraw the cursor.
        private bool testDirty, testPageDirty;
        private int testOverlay;
        private float testBuildAt;
        private int testStep, troopSide, placeSide;
        private int testRadius, testEdge;
        private CameraRig testRig;
        private RectTransform testPageLayer, testHudLayer, testPopupLayer;
        private ScrollRect testScrollRect;
        /// <summary>
        /// Null while nothing is picked for placing; otherwise it holds the troop and unit indexes.
        /// </summary>
        private (int troop, int unit)? placePick;
        private bool placeErase, painting, erasing, zoneEdit, zoneChanged, showSaved, gridBeforePlacing;
        private TestTroop pickTroop;
        private TestUnit pickUnit;
        private TMP_Text hudTitle, hudInfo;
        private bool hudPaused, hudOver;
        private RectTransform statsBody;
        private float statsAt;
        private Canvas floaterCanvas;

        private WeatherLevel hudWeather = (WeatherLevel)255;
        /// <summary>
        /// Starts at -1, which differs from speed's starting 1.
        /// </summary>
        private float hudSpeed = -1f;

        private readonly List<Floater> floaters = new List<Floater>();
        /// <summary>
        /// Text objects kept for reuse by later floaters.
        /// </summary>
        private readonly Stack<TextMeshProUGUI> floaterPool = new Stack<TextMeshProUGUI>();
        private sealed class Floater { public Vector3 At; public float Start, Life, Size; public bool Crit; public TextMeshProUGUI Text; }

        public Color grassColor = new Color(0.78f, 0.80f, 0.26f);
        public PropLibrary props;
        public PropLibrary catalog;
        public Material kaykitMaterial;
        public Material flashMaterial;
        public Material groundMaterial, groundAltMaterial, edgeMaterial, terrainMaterial;
        public Material overlayMaterial;
        public Material projectileMaterial;
        public Material doorMaterial;
        public Material[] campMaterials;
        public GameObject[] heroPrefabs;
        public Material[] heroSkins;
        public OutfitLibrary outfits;
        public CrowdLibrary crowdLibrary;
        public UiTheme theme;

        private const float KayKitScale = 0.8660258f;
        private const float UnitScale = 1.2990386f;
        private const float HeroScale = 0.325f;
        private const float WallHeight = 1.2f;
        private const float LineLift = 0.03f;    // lines and rings sit just above the ground
        private const int CountryRings = 24;     // the scattered country round the field
        private const int RageFilling = -1, RageFull = -2;   // bar kinds beside the camps in hpBars
        private const int MagicBolt = 5101, FireArrowBullet = 5019;
        private const int ToxicRanger = 3303, Pyromancer = 3406;

        private Battle battle;
        private WorldBattle live;                // the world's battle being watched, null for any other
        private bool liveOver, resultShown, leaving;
        private Canvas liveHud;
        private bool paused;
        private float accMs;                     // battle time not yet stepped, in ms
        private float simMsAvg;
        private BattleFx fx;
        private bool fxTried;
        private Wildlife wildlife;
        private SoldierKit kit;
        private SoldierKit.Sink pieceSink;
        private SoldierLooks.CatalogSink catalogSink;
        private Mesh hexMesh, capsule, cube, cylinder, sphere, barQuad, campRing;
        private Mesh groundMesh, gridMesh, borderMesh, cursorMesh, heroRingMesh;
        private Material smokeMaterial, barBack;
        private CrowdLibrary.Look wallArcherLook;
        private SoldierLooks.Kit wallArcherKit;

        // What the field shows besides the fight: set by each way in, read by Use and the drawing.
        private List<(Hex at, int type, int level)> townLayout;     // the town's buildings: hex, type, level
        private TileDesign fieldDesign;
        private int observeLand, obstacleLand;
        private bool observeWall, observeGate, observeSiege, wallBattle, gateBattle;
        private Vector3[] wallHex;
        private bool keepFrame;
        private int scenarioRadius;
        private Army attackerArmy, defenderArmy;
        private bool showGrid, lineup;
        private bool pressed;
        private Vector2 pressAt;
        private float edgeShownUntil;
        private int tab, attackerPrio, defenderPrio;
        private Vector2 heroScroll;
        private static GUIStyle label, panel, rich;
        private static string[] labels;
        private int nextArmyId = 10;
        private float speed = 1f;
        private string scenarioName = "";
        private float fpsAvg = 60f;

        private readonly Dictionary<int, float> facing = new Dictionary<int, float>();

        private readonly Dictionary<int, int> flashUntil = new Dictionary<int, int>();

        private readonly Dictionary<long, Batch> batches = new Dictionary<long, Batch>();
        private readonly Dictionary<long, Batch> scenery = new Dictionary<long, Batch>();
        /// <summary>
        /// Collects the instance matrices for one material, mesh and submesh. Count is how many
        /// entries of Data are valid, and Data.Length is the capacity.
        /// </summary>
        private sealed class Batch
        {
            public Material Mat;
            public Mesh Mesh;
            public int Submesh;
            public int Count;
            /// <summary>
            /// The matrix is passed by `in` to avoid copying its sixteen floats on every call.
            /// </summary>
            public void Add(in Matrix4x4 m)
            {
                // Capacity doubles when full: 256, then 512, then 1024.
                if (Count == Data.Length) Array.Resize(ref Data, Count * 2);
                Data[Count++] = m;
            }
            public Matrix4x4[] Data = new Matrix4x4[256];
        }

        private string liveTitle = "";
        private int backupEdge = 3;            // which spawn edge to back up from
        private int plotBuildingCell = -1;   // which cell the build panel is drawn for
        private int hoverCell = -1, selectedCell = -1;
        /// <summary>
        /// These start at -2 and -1, not at the current hover and selected values of -1, so the
        /// first comparison against them sees a difference.
        /// </summary>
        private int cursorFor = -2, cursorSel = -2, cursorEdge = -1, cursorOverlay = -1;

        private int shapeArmy = -1;
        private Canvas shapeHud;
        private TMP_Text shapeNote;
        private RectTransform shapeEnemyTag, shapeEntryTag;
        private string shapeSlotsKey;
        private float shapeBackZ;
        private int shapePick = -1;
        /// <summary>
        /// Maps a fighter id to its unit index in the troop. A negative index marks a fighter that
        /// is not one of the troop's units.
        /// </summary>
        private readonly Dictionary<int, int> shapeUnitOf = new Dictionary<int, int>();
        private int shapeLastSelected = -1;
        /// <summary>
        /// Stays at float.MinValue until a front row is known. PlaceShapeTags does nothing until
        /// then.
        /// </summary>
        private float shapeFrontZ = float.MinValue;

        /// <summary>
        /// A per-prop cache. The found flag records a failed lookup too, so a prop is searched only
        /// once.
        /// </summary>
        private readonly Dictionary<PropLibrary.Prop, (bool found, Vector3 cup, Matrix4x4 local)> armCups = new Dictionary<PropLibrary.Prop, (bool, Vector3, Matrix4x4)>();
        private readonly Dictionary<PropLibrary.Prop, Vector3> muzzles = new Dictionary<PropLibrary.Prop, Vector3>();
        private readonly Crowd crowd = new Crowd();
        private int editSide = 2;
        private readonly LineBuilder skyRain = new LineBuilder();
        private float skySunBase = -1f;
        private Light skySun;
        private float skyDim, skyFlash, skyNextBolt;
        private Vector3 skyBoltAt;
        private Mesh skyRainMesh;
        private float weatherShotAt = -1f;
        /// <summary>
        /// Kind is a camp number or one of the negative RageFilling and RageFull markers.
        /// </summary>
        private readonly List<(Vector3 at, float frac, int kind, float size)> hpBars = new List<(Vector3, float, int, float)>();
        private readonly Dictionary<int, Material> barFill = new Dictionary<int, Material>();
        private int lookCell = -1;              // the spot the LOOK card is about, -1 for none
        private CameraRig lookRig;
        private Canvas lookHud;
        private TMP_Text lookNote;
        private string lookKey, lookPlacesKey, lookField;
        private bool lookBuilt, lookSetting, lookViewFree;
        private int lookMovesPending, lookBuilds;
        private float lookCheckAt;
        private List<int> townCells;
        private int lookPick = -1;
        private int lookLastSelected = -1;
        private readonly List<(RectTransform r, int cell)> townPlaques = new List<(RectTransform, int)>();
        private static readonly string[] ObstacleTrees = { "trees_A_medium", "trees_B_medium", "trees_A_large", "trees_B_large" };
        private static readonly string[] ObstacleRocks = { "rock_single_C", "rock_single_D", "rock_single_E", "rock_single_B" };
        private static readonly string[] ObstacleStones = { "rock_single_A", "rock_single_B" };
        private static readonly Color[] KitTint = { new Color(0.80f, 0.80f, 0.80f), new Color(0.3f, 0.6f, 1f), new Color(1f, 0.3f, 0.25f), new Color(0.35f, 0.9f, 0.35f), new Color(1f, 0.85f, 0.25f) };
        private static readonly string[] Forest = { "trees_A_large", "trees_B_large", "trees_A_medium", "trees_B_medium" };
        private static readonly string[] Copse = { "trees_A_small", "trees_B_small", "tree_single_A", "tree_single_B" };
        private static readonly string[] Heights = { "hills_A_trees", "hills_B_trees", "hills_C_trees", "mountain_A_grass_trees", "mountain_B_grass_trees", "mountain_C_grass" };
        private static readonly string[] Small = { "rock_single_A", "rock_single_C", "tree_single_A", "tree_single_B", "rock_single_E" };
        private static readonly string[] HeroChoices = { "None", "Knight", "Barbar.", "Ranger", "Mage" };
        public static readonly string[] HeroAttack = { "Melee_1H_Attack_Chop", "Melee_2H_Attack_Chop", "Ranged_Bow_Release", "Ranged_Magic_Shoot" };
        public static readonly string[] HeroCast = { "Melee_Block", "Melee_2H_Attack_Spin", "Ranged_Bow_Draw_Up", "Ranged_Magic_Spellcasting" };
        /// <summary>
        /// Public static and writable, so any code can change these values at run time.
        /// </summary>
        public static float CatapultWind = -10f;
        public static float CatapultThrow = 100f;
        private readonly LineBuilder heroRings = new LineBuilder();

        private readonly Dictionary<(int, int), (Vector3, int)> flying = new Dictionary<(int, int), (Vector3, int)>();
        private readonly Dictionary<(int, int), (Vector3, int)> flew = new Dictionary<(int, int), (Vector3, int)>();
        /// <summary>
        /// Unlike most collections here, these two are not readonly, so their references can be
        /// reassigned.
        /// </summary>
        private HashSet<int> poisonedLast = new HashSet<int>();
        private HashSet<int> poisonedNow = new HashSet<int>();
        private int attackerHero = 1, defenderHero = 3;
        private readonly HeroLoadout[] loadouts = new HeroLoadout[3]; // the hero's equipment, per side
        private int startLevel = 1;                              // at which strength the units stand
        private readonly Dictionary<int, HeroActor> heroActors = new Dictionary<int, HeroActor>();
        private sealed class HeroActor
        {
            public GameObject Go;
            public Animator Anim;
            public int Kind;
            public string State;
            /// <summary>
            /// -1 means no swing has been started.
            /// </summary>
            public int SwingStart = -1;
        }
        private readonly Dictionary<string, float> clipLength = new Dictionary<string, float>();

        private readonly List<Effect> effects = new List<Effect>();
        private sealed class Effect
        {
            public Vector3 At;
            public float Radius, Start, Life;
            public Color Colour;
            public string Label;
            /// <summary>
            /// Set to a fighter id when the effect follows that fighter.
            /// </summary>
            public int FollowId;
        }
        private float wallTop = 0.5f;

        /// <summary>
        /// Places a single line of text in a cell, at 22 pt in the given colour and alignment.
        /// </summary>
        internal static void FitLine(RectTransform r, string text, float w, Color col, bool numbers = true,
            TextAlignmentOptions align = TextAlignmentOptions.MidlineRight)
        {
            TextMeshProUGUI t = Gui.Text(r, text, 22f, col, align, numbers: numbers, bold: false);
            t.textWrappingMode = TextWrappingModes.NoWrap;               // one line, clipped - the cell never grows
            t.overflowMode = TextOverflowModes.Ellipsis;                 // '…' where it would have been cut
            // The height comes from the cell's LayoutElement preferred height, or 34 when there is
            // none.
            Ui.Size(t, w, r.GetComponent<LayoutElement>()?.preferredHeight ?? 34f);
        }

        /// <summary>A bare strip of the given height, its children side by side.</summary>
        private static RectTransform Row(Transform parent, float height, float spacing = 6f)
        {
            // Ed.Row is given no caption, so the strip holds only what is added to it; the spacing
            // then overrides its default.
            RectTransform row = Ed.Row(parent, null, height);
            row.GetComponent<HorizontalLayoutGroup>().spacing = spacing;
            return row;
        }

        /// <summary>Choices in even columns, wrapping onto as many lines as they need.</summary>
        private static RectTransform Wrap(Transform parent, int columns, float height, float spacing = 8f, float width = 660f)
        {
            RectTransform wrap = Ui.Rect(parent, "Wrap");
            var grid = wrap.gameObject.AddComponent<GridLayoutGroup>();
            // Cells share the width after the gaps. With width 660, 3 columns and spacing 8, each
            // cell is (660 − 16) / 3 ≈ 214.7 wide.
            grid.cellSize = new Vector2((width - spacing * (columns - 1)) / columns, height);
            grid.spacing = new Vector2(spacing, spacing);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = columns;
            // The height is passed as -1 and then fitted to the content, so the grid grows by one
            // row of cells each time it wraps.
            Ui.Size(wrap, width, -1f);
            Ui.FitContent(wrap, false, true);
            return wrap;
        }

        /// <summary>A named value between two arrows, on a row of its own.</summary>
        private static TextMeshProUGUI Stepper(RectTransform parent, string caption, string value, Action prev, Action next, float width = 220f) =>
            Ed.Stepper(Ed.Row(parent, caption, Ed.H, 240f), value, prev, next, width);

        private static void Clear(RectTransform rt)
        {
            // Destroy takes effect only after the current frame's update. The children therefore
            // still count in childCount until then, and walking from the last index never skips
            // one.
            for (int i = rt.childCount - 1; i >= 0; i--) Destroy(rt.GetChild(i).gameObject);
        }
    }
}
