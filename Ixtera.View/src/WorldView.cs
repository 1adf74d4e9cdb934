/*
 * Builds two overlay windows for the local player's seat: the Admin Duty card, which shows and
 * enacts realm policies, and the armies box. OpenDuty creates the canvas, dim layer and scaled
 * card, then calls RefreshDuty. RefreshDuty redraws the slot rows only when the DutyState key
 * differs from dutyShown. A policy card needs two taps: the first stores its key in dutyConfirm
 * and redraws, and the second sends the command. The armies box follows the same change-key idea:
 * RefreshArmiesBox compares ArmiesKey against armiesKey at most twice a second.
 */
using System;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Ixtera.View
{
    public sealed partial class WorldView : MonoBehaviour
    {
        /// <summary>
        /// Design size of the duty card in canvas units; OpenDuty scales the whole card down to fit
        /// the screen instead of reflowing it.
        /// </summary>
        private const float DutyW = 1640f;
        private const float DutyH = 980f;
        private Canvas dutyCanvas;
        private RectTransform dutyCard;
        private RectTransform dutyBody;
        /// <summary>
        /// Set by RefreshDuty to half a second after each call, measured in unscaled time.
        /// </summary>
        private float dutyRefreshAt;
        /// <summary>
        /// Last DutyState key that was drawn. Setting it to null forces the next RefreshDuty to
        /// rebuild every row.
        /// </summary>
        private string dutyShown;
        /// <summary>
        /// Key (slot * 10000 + policy id) of the dealt card waiting for its confirming tap; 0 means
        /// no card is armed.
        /// </summary>
        private int dutyConfirm;
        private Canvas armiesCanvas;
        private RectTransform armiesBody;
        private ScrollRect armiesList;
        /// <summary>
        /// Static, so the weapons choice outlives a single view instance; it is also the first
        /// character of ArmiesKey, so toggling it forces a rebuild.
        /// </summary>
        private static bool armiesWeapons;
        /// <summary>
        /// Last armies snapshot key compared by RefreshArmiesBox; OpenArmiesBox nulls it before
        /// building.
        /// </summary>
        private string armiesKey;
        /// <summary>
        /// Unscaled time before which RefreshArmiesBox skips its check.
        /// </summary>
        private float armiesCheckAt;
        private const float ArmiesW = 1500f;
        private const float ArmiesH = 940f;
        private bool armiesBulk;
        private int bulkPiece;
        private static bool armiesTestBack;
        private static bool armsShots;
        private const float ArmyPanelW = 1500f;
        private const float ArmyPanelH = 404f;
        private Canvas armyCanvas;
        private RectTransform armyPanel;
        private RectTransform armyTroops;
        private RectTransform armyState;
        private WorldArmy armyShown;
        private string armyHeroKey;
        private string armyTroopKey;
        private string armyStateKey;
        private float armyRefreshAt;
        private TextMeshProUGUI aStrength;
        private UiButton aTarget;
        private UiButton aEasy;
        private UiButton aHome;
        private UiButton aWatch;
        private UiButton aUnits;
        private int barracksTroop;
        private RectTransform rightBar;
        private const float RightIcon = 92f;
        private const float RightBarRestY = -70f;
        private Canvas buildListCanvas;
        private RectTransform buildListBody;
        private UiButton buildingButton;
        private float buildListAt;
        private string buildingShown;
        private static int buildTab;
        private const float BuildListW = 1320f;
        private const float BuildListH = 900f;
        private static int capitalFieldStage;
        private const float DoorW = 1000f;
        private const float DoorH = 620f;
        private Canvas doorCanvas;
        private RectTransform doorCard;
        private TextMeshProUGUI doorText;
        private UiButton doorRaise;
        private float doorRefreshAt;
        private const string CB = "City Builder/";
        private const string SB = "Space Base/";
        private const string HO = "Holiday/";
        private const float WallScale = 1f;
        private Canvas marchListCanvas;
        private RectTransform marchListBody;
        private UiButton marchesButton;
        private float marchListAt;
        private string marchesShown;
        private const float MarchListW = 1320f;
        private const float MarchListH = 900f;
        private Canvas marchCanvas;
        private RectTransform marchBody;
        private ScrollRect marchList;
        private const float MarchPickerW = 1500f;
        private const float MarchPickerH = 940f;
        private const int UnitsPerRow = 6;
        private const float UnitCardW = 172f;
        private const float UnitCardH = 150f;
        private const float MarketW = 1400f;
        private const float MarketH = 900f;
        private Canvas marketCanvas;
        private RectTransform marketCard;
        private RectTransform marketBody;
        private int marketTab;
        private float marketRefreshAt;
        private int giftType;
        private int postScope;
        private int natFrom;
        private static int plotCardStage;
        private const float HoverLabelDelay = 3f;
        private float hoverSince;
        private RectTransform hoverLabel;
        private TextMeshProUGUI hoverLabelText;
        private const float PlotPanelW = 1240f;
        private Canvas plotCanvas;
        private RectTransform plotPanel;
        private bool plotFresh;
        private const string PlotFrame = "Pack frame";
        private TMP_Text popText;
        private TMP_Text happyText;
        private TMP_Text goodsText;
        private int jobConfirm;
        private WoundedUnit clinicQuit;
        private const float RealmW = 1640f;
        private const float RealmH = 960f;
        private const float PageY = 340f;
        private const float PageX = 48f;
        private const float PageW = 1544f;
        private const float PageH = 584f;
        private Canvas realmCanvas;
        private RectTransform realmCard;
        private RectTransform realmStrip;
        private RectTransform realmPage;
        private UiButton rResearch;
        private TextMeshProUGUI rLabel;
        private TextMeshProUGUI rTitle;
        private float realmRefreshAt;
        private static int realmTab;
        private const float ResearchW = 1500f;
        private const float ResearchH = 960f;
        private Canvas researchCanvas;
        private RectTransform researchCard;
        private float researchRefreshAt;
        private TextMeshProUGUI tKnowledge;
        private TextMeshProUGUI tStudying;
        private UiButton tBooks;
        private TextMeshProUGUI[] tState;
        private UiButton[] tStudy;
        private TechDef[] tShown;
        private int tEra;
        private const float TroopCardW = 1640f;
        private const float TroopCardH = 960f;
        private const float Slot = 132f;
        private Canvas troopCanvas;
        private RectTransform troopCard;
        private RectTransform troopBody;
        private RectTransform troopGrid;
        private RectTransform troopSide;
        private RectTransform troopModes;
        private RectTransform troopOrder;
        private WorldArmy troopShown;
        private float troopRefreshAt;
        private string troopKey;
        private const float FieldHalf = 6.25f;
        private const int FieldRows = 10;
        private static Sprite hexSprite;
        private int jobPick;
        private Canvas forgeCanvas;
        private RectTransform forgeCard;
        private RectTransform forgeBody;
        private float forgeRefreshAt;
        private string forgeKey;
        private int forgeConfirm;
        private Canvas unitCanvas;
        private RectTransform unitCardRoot;
        private RectTransform unitBody;
        private WorldArmy unitArmy;
        private int unitIndex;
        private int unitSlot;
        private float unitRefreshAt;
        private string unitKey;
        private Canvas ringCanvas;
        private RectTransform ringBody;
        private int ringGateTurn;
        private string ringKey;
        private float ringRefreshAt;
        private const float RingW = 1640f;
        private const float RingH = 960f;
        private Canvas workCanvas;
        private float workListAt;
        private Canvas exCanvas;
        private RectTransform exCard;
        private RectTransform exBody;
        private WorldArmy exArmy;
        private int smeltFrom;
        private const float ExclusiveW = 1300f;
        private const float ExclusiveH = 860f;
        private Canvas hud;
        private TMP_Text landText;
        private TMP_Text soldiersText;
        private TMP_Text timeText;
        private TMP_Text truceText;
        private TMP_Text goalTitle;
        private TMP_Text goalText;
        private TMP_Text windText;
        private RectTransform windArrow;
        private RectTransform truceChip;
        private RectTransform toasts;
        private RectTransform sheet;
        private RectTransform sheetBody;
        private RectTransform bottomBar;
        private Slider goalBar;
        private RectTransform goalCard;
        private string goalShown;
        private UiButton speedButton;
        private float hudRefreshAt;
        private float sheetRefreshAt;
        private int battlesWon;
        private SheetKind sheetKind;
        public static string StoryGoal;
        public static string StoryTitle;
        private WorldArmy sheetArmy;
        private WorldArmy sendArmy;
        private RectTransform topBar;
        private RectTransform clockBar;
        private UiButton windowButton;
        private RectTransform observerBar;
        private int goalStage;
        private Prediction cachedPrediction;
        private string cachedKey;
        private Action tileGo;
        private int nextArmy;
        private const float MapCardW = 1640f;
        private const float MapCardH = 960f;
        private const int TerrainStep = 7;
        private static Sprite hillSprite;
        private Canvas mapCanvas;
        private RectTransform mapCard;
        private RectTransform mapViewport;
        private RectTransform mapContent;
        private RectTransform mapMarks;
        private RectTransform mapLook;
        private RawImage mapImage;
        private Texture2D mapTex;
        private Color32[] mapPixels;
        private float mapTexAt;
        private float mapMarksAt;
        private Vector2 mapSize;
        private Vector2 seenMin;
        private Vector2 seenMax;
        private bool painting;
        private bool paintUnsaved;
        private Brush brush;
        private string brushDesign;
        private WorldMap original;
        private RectTransform paintBar;
        private Text paintInfo;
        private static bool onlineShots;
        private CrowdLibrary.Look traderLook;
        [Header("Made by Ixtera > Set Up World")]
        public PropLibrary props;
        public PropLibrary catalog;
        public Material groundMaterial;
        public Material propMaterial;
        public Material overlayMaterial;
        public UiTheme theme;
        public const float UiScale = 1f;
        private const float KayKitScale = 0.8660258f;
        private const int ChunkSize = 32;
        private const float SmallPropsUntil = 45f;
        private World world;
        private WorldMap map;
        // The seat you play: the session's.
        private static int Me => WorldSession.Me;
        private WorldCamera rig;
        private int chunksX;
        private int chunksY;
        private float simMsAvg;
        private Texture2D fogTex;
        private byte[] fogPixels;
        private byte[] fogShown;
        private bool fogDirty;
        private bool fogFading;
        private float fogFlushedAt;
        private bool[] propsSeen;
        private bool godShown;
        private const float FogLiftSeconds = 1.2f;
        private Chunk[] chunks;
        private int built;
        private const float StepHeight = 0.5f;
        private sbyte[] steps;
        private sbyte[] ramps;
        private int visX1;
        private int visY0;
        private int visY1;
        private Mesh cursorMesh;
        private const float CaptainScale = 0.3f;
        private const float RaiderHeight = 0.62f;
        private bool loggedArmies;
        private const float RoofFlagHeight = 0.6f;
        private const float BattleTurnSeconds = 0.9f;
        private WorldArmy selectedArmy;
        private Vector2 pressAt;
        private bool pressed;
        private bool showGrid;
        private static Vector3? returnFocus;
        private Material smokeMaterial;
        private int kidsDrawn;
        private Vector3? kidsAt;
        private const float KidSize = 0.62f;
        private float folkCheckAt;
        private int folkIds;
        private CrowdLibrary.Look[] folkLooks;
        private const float FolkHeight = 0.3f;
        private const float FolkWalk = 0.32f;
        private const float FolkRun = 0.85f;
        private const int FolkMax = 140;
        private const int StrollersPerRealm = 5;
        private const float CloudAlpha = 0.5f;
        private Mesh rainMesh;
        private Light sun;
        private float flash;
        public CrowdLibrary crowdLibrary;
        private Wildlife worldLife;
        private float lifeCheckAt;
        private const int LifeSpots = 14;
        private const int LifeBirds = 4;
        private const float LifeRange = 26f;
        /// <summary>
        /// True from OpenDuty until CloseDuty starts, even while the close animation is still
        /// playing.
        /// </summary>
        public bool DutyOpen => dutyCanvas != null;

        void OpenDuty()
        {
            // Without a realm there are no slots to show, and the second test stops a repeat open
            // from stacking a second card.
            if (world.RealmOf(Me) == null || dutyCanvas != null)
                return;
            // The realm window is closed first so that only one of the two full cards is up at a
            // time.
            CloseRealm();
            dutyCanvas = Ui.Canvas("Admin Duty card", 44);
            RectTransform ui = (RectTransform)dutyCanvas.transform;
            dutyCanvas.gameObject.AddComponent<DutyKeys>().View = this;
            // The bottom bar is hidden while the card is open, and CloseDuty turns it back on.
            bottomBar.gameObject.SetActive(false);
            RectTransform dim = Gui.Block(ui, new Color(0.05f, 0.04f, 0.03f, 0.55f), "Dim").rectTransform;
            Ui.Fill(dim);
            // The dim layer takes raycasts so taps can't reach the world behind it; DutyTapToClose
            // hooks it up to close the card.
            dim.GetComponent<Image>().raycastTarget = true;
            dim.gameObject.AddComponent<DutyTapToClose>().View = this;
            Tween.Fade(dim, 1f, 0.25f);
            RectTransform fit = Ui.At(Ui.Rect(ui, "Fit"), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(DutyW, DutyH));
            // The scale is the smallest of 1, the width fit (with 16 units of margin each side)
            // and the height fit. For example, a canvas 1312 wide with 1080 of room gives min(1,
            // 1280/1640 = 0.78, 1080/980 = 1.10) = 0.78. It is capped at 1, so the card never
            // grows.
            float fitted = Mathf.Min(1f, (ScreenFit.CanvasWidth - 32f) / DutyW, ScreenFit.Room / DutyH);
            fit.localScale = new Vector3(fitted, fitted, 1f);
            dutyCard = Gui.Spawn("Popup_Box_02_DecoLine_Basic", fit);
            Ui.Fill(dutyCard);
            // A fully transparent Image is a raycast target by default in Unity UI, so taps on the
            // card hit it and not the dim layer's tap-to-close behind it.
            dutyCard.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0f);
            Tween.PopIn(dutyCard, 0.38f, 0f, 0.82f);
            Gui.SetText(Gui.TopLeft(Gui.Spawn("Label_Tapered_01_Yellow", dutyCard), 610f, 30f, 420f, 62f), "ADMIN DUTY");
            Gui.TopLeft(Gui.Text(dutyCard, "Lasting orders for the realm", 52f, GuiPro.Ink,
                TextAlignmentOptions.Center).rectTransform, 0f, 96f, DutyW, 66f);
            Gui.Pressable(Gui.TopLeft(Gui.Spawn("Button_Close_Circle_01", dutyCard), 1504f, 26f, 103f, 105f), CloseDuty);
            // The body spans the whole card, so row positions are given in card coordinates; its
            // children are the only things RefreshDuty destroys and redraws.
            dutyBody = Gui.TopLeft(Ui.Rect(dutyCard, "Body"), 0f, 0f, DutyW, DutyH);
            // Clearing both values makes the first refresh always draw, and it starts the card
            // with no card armed for confirmation.
            dutyShown = null;
            dutyConfirm = 0;
            RefreshDuty();
        }

        void CloseDuty()
        {
            if (dutyCanvas == null)
                return;
            // The field is cleared before the animation, so DutyOpen turns false at once and
            // OpenDuty can run again while the old canvas is still fading out.
            Canvas gone = dutyCanvas;
            dutyCanvas = null;
            bottomBar.gameObject.SetActive(true);
            // The captured canvas is destroyed only when the pop-out ends; the null test covers a
            // canvas that Unity has already destroyed in the meantime.
            Tween.PopOut(dutyCard, () =>
            {
                if (gone != null)
                    Destroy(gone.gameObject);
            }, 0.16f);
            // The dim layer fades out alongside the card so the world doesn't show through
            // abruptly.
            Transform dim = gone.transform.Find("Dim");
            if (dim != null)
                Tween.Fade(dim, 0f, 0.18f, 0f);
        }

        /// <summary>
        /// Builds a change key for the duty card from every input the rows show. Each slot adds its
        /// open flag, enacted id, dealt picks and reset count; for example, an open, unenacted slot
        /// with picks 3 and 7 and one reset adds "o0:3,7:1|".
        /// </summary>
        string DutyState()
        {
            RealmPolicies mine = world.PoliciesOf(Me);
            // An empty key means there are no policies; RefreshDuty redraws only when this differs
            // from the last key.
            if (mine == null)
                return "";
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            for (int i = 0; i < Policies.Slots; i++)
            {
                PolicySlot s = mine.Slots[i];
                b.Append(world.SlotOpen(Me, i) ? 'o' : 'x').Append(s.Id).Append(':')
                 .Append(string.Join(",", s.Picks)).Append(':').Append(s.Resets).Append('|');
            }
            // dutyConfirm is part of the key so that arming a card on the first tap changes the
            // key and redraws that card highlighted.
            b.Append(string.Join(",", world.Decrees)).Append('|').Append(dutyConfirm);
            // Fold every need a policy can have into the key.
            foreach (PolicyDef e in Policies.All)
                if (e.Need != PolicyNeed.None)
                    b.Append(world.NeedMet(Me, e.Need) ? '1' : '0');
            return b.ToString();
        }

        /// <summary>
        /// Returns at once when the card is closed, so callers can run it at any time.
        /// </summary>
        void RefreshDuty()
        {
            if (dutyCanvas == null)
                return;
            dutyRefreshAt = Time.unscaledTime + 0.5f;
            // If the realm is lost while the card is open, the card closes instead of drawing rows
            // for a missing realm.
            if (world.RealmOf(Me) == null)
            {
                CloseDuty();
                return;
            }
            string state = DutyState();
            // Unchanged state skips the rebuild, so the periodic refresh costs only the key string
            // when nothing moved.
            if (state == dutyShown)
                return;
            dutyShown = state;
            // Unity's Destroy runs at the end of the frame, so old and new rows both exist for the
            // rest of this frame.
            foreach (Transform c in dutyBody)
                Destroy(c.gameObject);

            RealmPolicies mine = world.PoliciesOf(Me);
            // Decree ids with no definition are shown as their raw number rather than dropped.
            string decrees = world.Decrees.Count == 0
                ? "none yet"
                : string.Join(",  ", world.Decrees.ConvertAll(id => Policies.Get(id)?.Name ?? id.ToString()));
            // The wording follows the match mode: every mode other than Normal reads as quarterly
            // decrees.
            string cadence = world.Mode != MatchModes.Normal
                ? "one at the start and each quarter of the match"
                : "a new one each game day";
            Gui.TopLeft(Gui.Text(dutyBody, "<b>World Decrees</b> <size=22>(" + cadence
                + "; each raises that policy a rank for everyone)</size>\n" + decrees, 26f, GuiPro.InkWarm,
                TextAlignmentOptions.Left).rectTransform, 52f, 168f, DutyW - 104f, 70f);

            // Only the slot NextSlot reports can show dealt picks; every other slot with no
            // enacted policy gets a text reason.
            int due = world.NextSlot(Me);
            for (int i = 0; i < Policies.Slots; i++)
            {
                // Rows are 128 high and 140 apart: slot 0 at y 248, slot 1 at 388, slot 2 at 528.
                float y = 248f + i * 140f;
                PolicySlot s = mine.Slots[i];
                // An enacted slot is drawn in cream, and an empty one in the darker sand colour.
                RectTransform card = Gui.TopLeft(Gui.Block(dutyBody, s.Id != 0 ? GuiPro.Cream : GuiPro.SandDark,
                    "Slot " + (i + 1)).rectTransform, 52f, y, DutyW - 104f, 128f);
                Gui.TopLeft(Gui.Text(card, (i + 1).ToString(), 56f, GuiPro.Orange,
                    TextAlignmentOptions.Center).rectTransform, 0f, 24f, 90f, 80f);
                // Each row takes one of three forms: an enacted policy with its ranks, the dealt
                // picks when this is the due slot and it has cards, or a line saying why nothing
                // can be chosen yet.
                if (s.Id != 0)
                    Enacted(card, s.Id, DutyW - 104f);
                else if (i == due && s.Picks.Length != 0)
                    Dealt(card, i, s, DutyW - 104f);
                else
                {
                    // An open slot that isn't due is waiting on an earlier slot, while a closed
                    // slot shows when it opens.
                    string why = world.SlotOpen(Me, i) ? "Enact the policy before it first" : world.SlotOpensAt(i);
                    Gui.TopLeft(Gui.Text(card, why, 30f, GuiPro.InkSoft,
                        TextAlignmentOptions.Left).rectTransform, 110f, 40f, DutyW - 244f, 50f);
                }
            }
        }

        /// <summary>
        /// Draws an enacted policy's name, its value at each rank and its current effect into a
        /// slot row w units wide.
        /// </summary>
        void Enacted(RectTransform row, int id, float w)
        {
            PolicyDef def = Policies.Get(id);
            int rank = world.PolicyRank(Me, id);
            System.Text.StringBuilder ranks = new System.Text.StringBuilder();
            // Values are listed rank by rank with the current rank in green bold. For example,
            // values {5, 10, 15} at rank 2 read "5 / 10 / 15" with 10 highlighted.
            for (int r = 1; r <= def.Values.Length; r++)
            {
                if (r > 1)
                    ranks.Append(" / ");
                ranks.Append(r == rank
                    ? "<color=#2E9E52><b>" + def.Values[r - 1] + "</b></color>"
                    : def.Values[r - 1].ToString());
            }
            Gui.TopLeft(Gui.Text(row, def.Name + "  <size=24><color=" + UiTheme.Html(GuiPro.InkSoft)
                + ">rank " + rank + ": " + ranks + "</color></size>", 36f, GuiPro.Ink,
                TextAlignmentOptions.Left).rectTransform, 110f, 12f, w - 140f, 50f);
            string more = def.Describe(rank);
            // An unmet need keeps the policy shown as enacted but adds a red note that it has no
            // effect yet.
            if (!world.NeedMet(Me, def.Need))
                more += "  <color=#D04040>Needs " + Policies.NeedText(def.Need) + ": no effect until then</color>";
            var outcome = Gui.Text(row, more, 26f, GuiPro.InkWarm, TextAlignmentOptions.Left);
            Gui.TopLeft(outcome.rectTransform, 110f, 62f, w - 140f, 60f);
            // Auto-sizing shrinks long effect text from 26 down to 18 so it fits the 60-unit line.
            outcome.enableAutoSizing = true;
            outcome.fontSizeMax = 26f;
            outcome.fontSizeMin = 18f;
        }

        /// <summary>
        /// Draws the due slot's dealt picks as tap cards, plus the reset button on the right of the
        /// row.
        /// </summary>
        void Dealt(RectTransform row, int slot, PolicySlot s, float w)
        {
            // Ids are resolved first; a pick with no definition becomes null and is skipped below,
            // leaving its column empty.
            PolicyDef[] cards = new PolicyDef[s.Picks.Length];
            for (int i = 0; i < s.Picks.Length; i++)
                cards[i] = Policies.Get(s.Picks[i]);
            for (int i = 0; i < cards.Length; i++)
            {
                PolicyDef d = cards[i];
                if (d == null)
                    continue;
                int id = d.Id;
                // The key ties a confirmation to both slot and policy, so slot 2 with policy 15
                // gives 20015. Keys stay distinct only while ids are below 10000.
                int key = slot * 10000 + id;
                bool confirm = dutyConfirm == key;
                // Cards are 380 wide with a 14-unit gap: column 0 at x 100, column 1 at 494,
                // column 2 at 888. An armed card is tinted pale yellow.
                RectTransform card = Gui.TopLeft(Gui.Block(row, confirm ? new Color(1f, 0.93f, 0.7f) : GuiPro.Cream,
                    d.Name).rectTransform, 100f + i * 394f, 8f, 380f, 112f);
                Gui.TopLeft(Gui.Text(card, d.Name, 26f, GuiPro.Ink, TextAlignmentOptions.Left).rectTransform,
                    12f, 4f, 356f, 32f);
                string desc = d.Describe(1);
                if (!world.NeedMet(Me, d.Need))
                    desc += "\n<color=#D04040>Needs " + Policies.NeedText(d.Need) + "</color>";
                var line = Gui.Text(card, desc, 19f, GuiPro.InkSoft, TextAlignmentOptions.Left);
                Gui.TopLeft(line.rectTransform, 12f, 36f, 356f, 72f);
                line.enableAutoSizing = true;
                line.fontSizeMax = 19f;
                line.fontSizeMin = 14f;
                if (confirm)
                    Gui.TopLeft(Gui.Text(card, "TAP AGAIN TO ENACT", 20f, UiTheme.Hex("C0392B"),
                        TextAlignmentOptions.TopRight).rectTransform, 130f, 6f, 238f, 26f);
                // The first tap on a card only arms it and warns; a second tap on the same key
                // enacts it. Tapping a different card moves the arming to that one.
                Gui.Pressable(card, () =>
                {
                    if (dutyConfirm != key)
                    {
                        dutyConfirm = key;
                        Say("Enact " + Policies.Get(id).Name + "? You cannot change your mind: tap it again to confirm.",
                            UiTheme.Warn);
                        RefreshDuty();
                        return;
                    }
                    // The armed key is cleared before sending, so a failed command also leaves
                    // nothing armed.
                    dutyConfirm = 0;
                    // As used here, a null result from WorldSession.Do means success, and any
                    // other string is the reason shown to the player.
                    string err = WorldSession.Do(new Command
                        { Kind = CommandKind.Policy, A = slot, B = id });
                    Say(err == null ? Policies.Get(id).Name + " enacted" : "Can't: " + err,
                        err == null ? UiTheme.Good : UiTheme.Bad, null, "castle");
                    RefreshDuty();
                });
            }
            // Whether this slot's next reset costs Coins; it decides both the label and the
            // online-only check.
            bool paid = world.ResetIsPaid(Me, slot);
            RectTransform reset = Gui.TopLeft(Gui.Spawn("Button_02_Yellow", row), w - 236f, 16f, 220f, 96f);
            TextMeshProUGUI label = Gui.SetText(reset, paid ? "Reset\n30 Coins" : "Free Reset");
            if (label != null)
            {
                label.enableAutoSizing = true;
                label.fontSizeMin = 18f;
                label.fontSizeMax = 30f;
            }
            // A reset sends the same Policy command with B set to 0 in place of a policy id. It
            // also disarms any pending confirmation.
            UiButton ub = Gui.Pressable(reset, () =>
            {
                dutyConfirm = 0;
                // A paid reset is refused locally while offline, before any command is sent.
                if (paid && !WorldSession.Online)
                {
                    Say("A reset after the free one costs 30 Coins, online only.", UiTheme.Bad);
                    return;
                }
                string err = WorldSession.Do(new Command
                    { Kind = CommandKind.Policy, A = slot, B = 0 });
                if (err != null)
                    Say("Can't: " + err, UiTheme.Bad);
                RefreshDuty();
            });
            // The button is disabled for lack of Coins only when the reset is paid, the session is
            // online and the client's own record is known.
            if (paid && WorldSession.Online && NetClient.Instance?.Mine != null)
                Enable(ub, NetClient.Instance.Mine.Coins >= Policies.ResetCoins, "needs 30 Coins");
        }

        public bool ArmiesBoxOpen => armiesCanvas != null;

        /// <summary>
        /// Closes the sheet and any open armies box first, so calling this again always gives a
        /// freshly built box.
        /// </summary>
        void OpenArmiesBox()
        {
            CloseSheet();
            CloseArmiesBox();
            // Sort order 46 puts this box above the duty card's 44.
            armiesCanvas = Ui.Canvas("Your armies", 46);
            RectTransform ui = (RectTransform)armiesCanvas.transform;
            RectTransform dim = Gui.Block(ui, new Color(0.05f, 0.04f, 0.03f, 0.55f), "Dim").rectTransform;
            Ui.Fill(dim);
            // Unlike the duty card, the dim layer here only blocks taps and has no tap-to-close
            // handler.
            dim.GetComponent<Image>().raycastTarget = true;
            RectTransform fit = Ui.At(Ui.Rect(ui, "Fit"), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(ArmiesW, ArmiesH));
            float fitted = Mathf.Min(1f, (ScreenFit.CanvasWidth - 32f) / ArmiesW, ScreenFit.Room / ArmiesH);
            fit.localScale = new Vector3(fitted, fitted, 1f);
            RectTransform card = Gui.Spawn("Popup_Box_02_DecoLine_Basic", fit);
            Ui.Fill(card);
            card.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0f);
            armiesBody = Ui.Rect(card, "Body");
            Ui.Fill(armiesBody);
            armiesCanvas.gameObject.AddComponent<ArmiesKeys>().View = this;
            Tween.PopIn(card, 0.38f, 0f, 0.82f);
            // A null key marks the box as not yet matching any army state before BuildArmiesBox
            // runs.
            armiesKey = null;
            BuildArmiesBox();
        }

        /// <summary>
        /// Destroys the box at once with no animation; it is safe to call when nothing is open.
        /// </summary>
        void CloseArmiesBox()
        {
            if (armiesCanvas != null)
                Destroy(armiesCanvas.gameObject);
            armiesCanvas = null;
        }

        /// <summary>
        /// Builds the armies change key from the weapons toggle and, for each army the player owns,
        /// its id, title, together and marching flags, battle, cell and hero, followed by each
        /// troop's id, level, second value and health divided by 100.
        /// </summary>
        string ArmiesKey()
        {
            var b = new System.Text.StringBuilder(armiesWeapons ? "w" : "-");
            foreach (WorldArmy a in world.Armies)
            {
                if (a.Owner != Me)
                    continue;
                b.Append('|').Append(a.Id).Append(a.Title).Append(a.Together ? 't' : 'k').Append(a.Marching ? 'm' : '.')
                 .Append(a.BattleId).Append(a.Cell).Append(a.Hero?.HeroId ?? 0);
                for (int i = 0; i < a.Troops.Count; i++)
                    b.Append(',').Append(a.Troops[i].Id).Append(a.Troops[i].Level).Append(World.SecondOf(a, i))
                        .Append(World.HealthOf(a, i) / 100);
            }
            return b.ToString();
        }

        void RefreshArmiesBox()
        {
            // Uses unscaled time, so the half-second throttle keeps running while the game's time
            // scale is slowed or paused.
            if (Time.unscaledTime < armiesCheckAt)
                return;
            armiesCheckAt = Time.unscaledTime + 0.5f;
            // A rebuild would destroy the input field being typed in, so the check waits until no
            // field has focus.
            InputField field = EventSystem.current?.currentSelectedGameObject?.GetComponent<InputField>();
            if (field != null && field.isFocused)
                return;
            // The check is also skipped while a touch or the left mouse button is down, so a
            // rebuild can't pull a button or list out from under a press or drag.
            if (Input.touchCount > 0 || Input.GetMouseButton(0))
                return;
            // Rebuilding only when the snapshot changes keeps the scroll list and its widgets
            // steady while armies stand still.
            if (ArmiesKey() != armiesKey)
                BuildArmiesBox();
        }
    }
}
