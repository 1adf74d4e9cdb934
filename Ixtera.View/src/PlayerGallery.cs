/*
 * A full-screen reference gallery that runs as a single live MonoBehaviour instance. Show creates
 * its GameObject, and Awake builds the canvas, backdrop and first page; Close destroys the object
 * and invokes the callback passed to Show. Build clears and redraws the title, close button, tab
 * buttons and a scrolling area, then hands the area's content to the one tab method matching the
 * current tab. Tab methods fill headers and grids of tiles from the game's catalogues, and each
 * tile's tap opens one detail card through DetailCard, which replaces any card already open.
 * Update rebuilds when the screen size changes and maps Escape to closing the card, then the
 * gallery; a command-line flag opens the gallery at start and runs a coroutine that screenshots
 * every tab and card, then quits.
 */
using Ixtera.Sim;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View
{
    /// <summary>
    /// The gallery everyone wants: every soldier, hero, weapon, building and admin duty this
    /// player could ever see, told plainly — what it is, what it does, what it counters, where it
    /// comes from. Drawn from the catalogues the game itself reads, so nothing here drifts.
    /// Tap a card for its detail.
    /// </summary>
    public sealed class PlayerGallery : MonoBehaviour
    {
        /// <summary>
        /// Build turns each TabNames index into a Tab with a cast, so the enum members and TabNames
        /// must stay in the same order and have the same count.
        /// </summary>
        enum Tab { Soldiers, Heroes, Weapons, Buildings, AdminDuty }
        static readonly string[] TabNames = { "Soldiers", "Heroes", "Weapons", "Buildings", "Admin Duty" };
        /// <summary>
        /// Indexed by hero kind, the position in Heroes.All. HeroesTab reads HeroRoles[i] for every
        /// i below Heroes.All.Length, so these arrays need an entry for each hero kind shown.
        /// </summary>
        static readonly string[] HeroRoles = { "Guardian", "Fighter", "Marksman", "Spellcaster" };
        static readonly string[] HeroBlurbs =
        {
            "A wall of plate at the front: shields the soldiers round him, charges in and rallies the wounded.",
            "Hits hardest up close, sweeping whole crowds, and grows fiercer as he is hurt.",
            "Shoots from far back, rains volleys on crowds and picks off the enemy's best.",
            "Fire and frost from the back line, and light that mends the troops.",
        };
        /// <summary>
        /// Indexed by the line number that LineOf returns. Entries 0 to 3 describe the four-line
        /// cycle, and entry 4 serves every kind outside it.
        /// </summary>
        static readonly string[] LineNotes =
        {
            "brutes: strong against Mages, weak to Rangers",
            "armour: strong against Rangers, weak to Mages",
            "range: strong against Barbarians, weak to Knights",
            "magic through armour: strong against Knights, weak to Barbarians",
            "break walls and castle doors; outside the cycle",
        };
        /// <summary>
        /// Indexed by era. Soldiers clamps the era to 1..5 before reading it, so the empty entry at
        /// index 0 is never used there.
        /// </summary>
        static readonly string[] EraFrames =
        { "", "ItemFrame_01_Normal_Yellow", "ItemFrame_01_Normal_Blue",
          "ItemFrame_01_Normal_Plum", "ItemFrame_01_Normal_Brown", "ItemFrame_01_Normal_Gray" };
        /// <summary>
        /// Heading words for the four blocks of six exclusive weapons in Rewards.Weapons, read in
        /// the same order as those blocks.
        /// </summary>
        static readonly string[] WeaponLines = { "Barbarians", "Knights", "Rangers", "Mages" };

        /// <summary>
        /// GearSection shows an entry only when its Slot string exactly equals "Weapon", "Armour"
        /// or "Trinket". The Id column is discarded when the table is read, and Effect is shown
        /// word for word on the detail card.
        /// </summary>
        static readonly (string Slot, int Id, string Name, string Sprite, string Effect)[] Gear =
        {
            ("Weapon", 1, "Balanced", "Gear_Weapons_Sword_01", "No change: the steady choice."),
            ("Weapon", 2, "Heavy", "Gear_Weapons_Hammer_01", "+25% attack, but 20% slower to swing."),
            ("Weapon", 3, "Swift", "Gear_Weapons_Sword_02", "Swings 20% faster, 10% less attack."),
            ("Weapon", 4, "Keen", "Gear_Weapons_Spear_01", "A 20% chance to deal 150%."),
            ("Armour", 11, "Padded", "Gear_Chest_01", "No change: the steady choice."),
            ("Armour", 12, "Plate", "Gear_Helmet_03", "+30% HP, but slower on its feet (-15 speed)."),
            ("Armour", 13, "Leather", "Gear_Boots_01", "Quicker (+15 speed), 5% less HP."),
            ("Armour", 14, "Warded Robe", "Gear_Helmet_05_Purple", "25% less damage from arrows and bolts, 10% less HP."),
            ("Armour", 15, "Spiked Mail", "Gear_Shield_02", "20% of the melee damage it takes is dealt back; 5% less HP."),
            ("Trinket", 22, "Healing Charm", "Economy_Heart_Red", "Regains 1% of its max HP a second."),
            ("Trinket", 23, "Hourglass", "Item_Hourglass_01_Gold", "Skills come back 20% sooner."),
            ("Trinket", 24, "Lucky Coin", "Economy_Coin_02_Silver", "+30% XP."),
            ("Trinket", 25, "Banner of the Fallen", "Item_Flag_02_Red", "When the hero falls, allies within 3 get +25% attack for 8 s."),
            ("Trinket", 26, "War Horn", "Item_Horn_01_Wood", "The army's soldiers move 8% faster."),
        };

        /// <summary>
        /// Each group sets the header, note and tile frame for its listed policy ids. AdminDuty
        /// shows an id only in the first group that lists it. Ids missing from Policies.All are
        /// skipped, and policies no group lists go into a trailing "Other" section.
        /// </summary>
        static readonly (string Name, string Note, string Frame, int[] Ids)[] DutyGroups =
        {
            ("Attack", "hit harder in war: on enemy land, against beasts, at walls and gates", "ItemFrame_01_Normal_Red",
                new[] { 1027, 1029, 1030, 1042, 1043, 1045, 1046, 1047, 1049, 1051, 1052, 1104, 1105, 1106, 1031, 1032, 1117, 1118 }),
            ("Defence", "hold what you have: on your own land, walls, gates and the castle", "ItemFrame_01_Normal_Blue",
                new[] { 1026, 1028, 1044, 1050, 1107, 1116, 1019, 1048, 1108, 1109, 1110, 1111, 1119, 1013, 1115, 1012 }),
            ("Income", "more coming in: food, wood, stone, gold, iron, loot", "ItemFrame_01_Normal_Yellow",
                new[] { 1001, 1016, 1017, 1020, 1021, 1022, 1014, 1113, 1103, 1007 }),
            ("Growth", "build, research and grow the realm faster", "ItemFrame_01_Normal_Plum",
                new[] { 1002, 1004, 1024, 1112, 1114 }),
            ("Troops", "recruit, train and field more soldiers, and march faster", "ItemFrame_01_Normal_Brown",
                new[] { 1003, 1006, 1008, 1011, 1018, 1038, 1039, 1040, 1005 }),
            ("Arms and care", "weapons, horses and the wounded", "ItemFrame_01_Normal_Gray",
                new[] { 1015, 1037, 1041, 1120, 1121, 1122, 1123 }),
            ("Weather", "fight and farm in the rain", "ItemFrame_01_Normal_Green",
                new[] { 1101, 1102 }),
        };

        /// <summary>
        /// Picture for each policy id. AdminDuty and PolicyDetail fall back to
        /// "Item_Scroll_01_Blue" for any id missing here, and several ids share one sprite.
        /// </summary>
        static readonly Dictionary<int, string> DutyPicture = new Dictionary<int, string>
        {
            [1001] = "Consumable_Food_Bread_01", [1002] = "Item_Anvil_01_Light", [1003] = "Gear_Helmet_01",
            [1004] = "Gear_Weapons_Saw_01", [1005] = "Gear_Boots_02", [1006] = "Gear_Glove_02_Red",
            [1007] = "Item_Chest_01_Wood", [1008] = "Economy_Star_01_Yellow", [1011] = "Item_Flag_02_Blue",
            [1012] = "Item_Compass_01_Gold", [1013] = "Gear_Weapons_Hammer_02", [1014] = "Item_Chest_01_Red",
            [1015] = "Item_Anvil_01_Dark", [1016] = "Item_PiggyBank", [1017] = "Material_Ore_02_01",
            [1018] = "Gear_Belt_03", [1019] = "Gear_Shield_03_Gold", [1020] = "Consumable_Food_Rice_01",
            [1021] = "Gear_Weapons_Pickaxe_01", [1022] = "Material_Wood_01", [1024] = "Economy_Crown_01_Gold",
            [1026] = "Gear_Shield_03_Blue", [1027] = "Item_Horn_01_Wood", [1028] = "Gear_Chest_01",
            [1029] = "Gear_Weapons_Sword_02", [1030] = "Economy_Energy_01_Red", [1031] = "Economy_Crown_02_Gold",
            [1032] = "Item_Bag_02_Brown", [1037] = "Gear_Weapons_Hammer_01", [1038] = "Economy_Money_01",
            [1039] = "Item_Book_03_Blue", [1040] = "Item_Scroll_01_Blue", [1041] = "Gear_Weapons_Sword_01",
            [1042] = "Item_Eye_01", [1043] = "Gear_Weapons_Hammer_02", [1044] = "Economy_Heart_Green",
            [1045] = "Economy_Star_01_Red", [1046] = "Gear_Weapons_Axe_01", [1047] = "Item_Magnet_01",
            [1048] = "Economy_Key_02_Silver", [1049] = "Gear_Weapons_Axe_01", [1050] = "Gear_Shield_01",
            [1051] = "Gear_Bow_01", [1052] = "Item_Horseshoe_01_Silver", [1101] = "Economy_Water_01_Blue",
            [1102] = "Gear_Boots_01", [1103] = "Economy_Water_01_Green", [1104] = "Item_Feather_02_Blue",
            [1105] = "Economy_Gem_03_Purple", [1106] = "Item_Compass_01_Silver", [1107] = "Item_Book_02_Purple",
            [1108] = "Economy_Key_01_Gold", [1109] = "Gear_Bow_01", [1110] = "Gear_Helmet_04",
            [1111] = "Item_Anvil_01_Light", [1112] = "Item_Book_01_Blue", [1113] = "Economy_Coin_02_Bronze",
            [1114] = "Item_Bell_01_Gold", [1115] = "Item_Eye_01", [1116] = "Item_Feather_01",
            [1117] = "Economy_Star_01_Blue", [1118] = "Item_Hourglass_01_Blue", [1119] = "Economy_Key_02_Bronze",
            [1120] = "Item_Anvil_01_Dark", [1121] = "Item_Horseshoe_01_Silver", [1122] = "Consumable_Potion_01_Red",
            [1123] = "Item_Scroll_01_Red",
        };

        /// <summary>
        /// The one live gallery, or null when none is open. Show refuses to make a second one while
        /// this is set, and Close clears it.
        /// </summary>
        static PlayerGallery open;

        /// <summary>
        /// The selected tab. Build reads it, so it survives every rebuild; it starts as Soldiers,
        /// the enum's zero value.
        /// </summary>
        Tab tab;
        /// <summary>
        /// The gallery canvas's rect. It is the parent of both the page and the detail overlay, so
        /// a card draws over the page.
        /// </summary>
        RectTransform root;
        /// <summary>
        /// Holds everything Build creates. It is destroyed and remade on every build; the backdrop
        /// made in Awake sits outside it and stays.
        /// </summary>
        RectTransform page;
        /// <summary>
        /// The dark overlay of the open detail card, or null when no card is open; Escape handling
        /// in Update tests it.
        /// </summary>
        RectTransform detail;
        /// <summary>
        /// Screen size at the last build; Update compares it with the current size every frame.
        /// </summary>
        Vector2Int builtFor;
        Action closed;
        /// <summary>
        /// The picture Image of the most recently built tile. ModelPicture reads it, so it must be
        /// called straight after the Tile it should change.
        /// </summary>
        Image lastTilePicture;

        public static bool IsOpen => open != null;

        /// <summary>Open the gallery over the current scene. Safe to call when already open.</summary>
        public static void Show(UiTheme theme, Action closed = null)
        {
            // A second Show while the gallery is open returns here, so its theme and callback are
            // ignored and the first callback is kept.
            if (open != null) return;
            // The theme is set globally on Ui before AddComponent, so the page Awake builds
            // already uses it; a null theme leaves the current one unchanged.
            if (theme != null) Ui.Theme = theme;
            var go = new GameObject("Gallery");
            // On an active GameObject AddComponent runs Awake at once, so the page is built before
            // this returns. The callback is stored afterwards, which is enough because only Close
            // reads it.
            open = go.AddComponent<PlayerGallery>();
            open.closed = closed;
        }

        /// <summary>-gallerytest opens the gallery over the first scene, for its screenshot run.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void OpenFromCommandLine()
        {
            // Runs once after the first scene loads. StoryAssets.Load() may yield null, and the
            // null-conditional then passes a null theme, which Show skips.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-gallerytest") >= 0) Show(StoryAssets.Load()?.theme);
        }

        /// <summary>Close it (from anywhere) and call what it was opened with.</summary>
        public static void Close()
        {
            if (open == null) return;
            // The callback is read before the object is destroyed, and open is cleared before it
            // runs, so the callback may call Show to open a fresh gallery.
            var closed = open.closed;
            Destroy(open.gameObject);
            open = null;
            closed?.Invoke();
        }

        void Awake()
        {
            // The canvas is parented under this object, so destroying the gallery's GameObject in
            // Close removes the whole interface with it.
            Canvas canvas = Ui.Canvas("Gallery", 45);
            canvas.transform.SetParent(transform, false);
            root = (RectTransform)canvas.transform;
            // An opaque backdrop (alpha 1) across the whole canvas. It is made once here, outside
            // the page, so rebuilds never recreate it.
            var shade = Ui.Rect(root, "Shade").gameObject.AddComponent<Image>();
            shade.color = new Color(0.12f, 0.15f, 0.2f, 1f);
            Ui.Fill(shade.rectTransform);
            // Only this first build animates the title. Rebuilds from tab buttons, screen resizes
            // and the screenshot run pass false, so the title does not pop in again.
            Build(animate: true);
            // The same flag that opened the gallery from the command line also starts the
            // screenshot run.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-gallerytest") >= 0)
                StartCoroutine(Shots());
        }

        void Update()
        {
            // Any change in width or height redraws the page at the new size. Because Build calls
            // CloseDetail, a resize also closes an open card. Awake has already set builtFor, so
            // the first frame does not rebuild.
            if (builtFor.x != Screen.width || builtFor.y != Screen.height) Build(false);
            // Escape works in layers: the first press closes an open card, and the next closes the
            // gallery and invokes its callback.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                if (detail != null) CloseDetail();
                else Close();
            }
        }

        // -------- the page --------

        void Build(bool animate)
        {
            // The size is recorded first, so Update sees this build as current for the size it was
            // made at.
            builtFor = new Vector2Int(Screen.width, Screen.height);
            // Every rebuild, tab switches included, drops an open detail card along with the page
            // it was opened from.
            CloseDetail();
            // Destroy takes effect at the end of the frame, so the old page briefly shares root
            // with the new one. The new page is the later sibling and draws on top.
            if (page != null) Destroy(page.gameObject);

            page = Ui.Rect(root, "Page");
            Ui.Fill(page);
            RectTransform title = Gui.Spawn("Title_01_NoDeco_Tangerine", page);
            Ui.At(title, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -24), new Vector2(700, 108));
            var heading = Gui.SetText(title, "Gallery");
            // SetText may find no text component in the spawned title, so the font and size
            // changes apply only when it returns one; the outline font is used only if GuiPro
            // provides it.
            if (heading != null)
            {
                if (Gui.Pro != null && Gui.Pro.wordsOutline != null)
                    heading.font = Gui.Pro.wordsOutline;
                heading.color = Color.white;
                heading.fontSize = 52;
            }
            RectTransform close = Gui.Spawn("Button_Close_Circle_01", page);
            Ui.At(close, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-30, -30), new Vector2(96, 96));
            // Close is the static method, so this button shuts the whole gallery rather than a
            // card.
            Gui.Pressable(close, Close);

            RectTransform tabs = Ui.Rect(page, "Tabs");
            Ui.At(tabs, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -146), new Vector2(1440, 84));
            Ui.HStack(tabs, 16, align: TextAnchor.MiddleCenter);
            // One button per tab name. The selected tab gets the Primary style, and pressing a
            // button stores its tab and rebuilds the page.
            for (int i = 0; i < TabNames.Length; i++)
            {
                // The loop variable i is shared by every pass of a for loop, so t copies it;
                // without the copy every button's lambda would see the final value of i.
                Tab t = (Tab)i;
                Gui.Button(tabs, TabNames[i], t == tab ? ButtonStyle.Primary : ButtonStyle.Secondary,
                    () => { tab = t; Build(false); }, 80, 250);
            }

            // The content width is capped at 1760 and kept 40 units inside each side of the
            // canvas. For example, a 1600-wide canvas gives 1520, and a 2400-wide canvas gives
            // 1760.
            float width = Mathf.Min(1760f, ScreenFit.CanvasWidth - 80f);
            RectTransform area = Ui.Rect(page, "Area");
            // Stretched vertically with a top pivot: a sizeDelta of -260 makes the area 260
            // shorter than the page, and the offset of -250 puts its top 250 below the page top.
            // That leaves 10 units below it and room above for the title and tabs.
            area.anchorMin = new Vector2(0.5f, 0f);
            area.anchorMax = new Vector2(0.5f, 1f);
            area.pivot = new Vector2(0.5f, 1f);
            area.sizeDelta = new Vector2(width, -260);
            area.anchoredPosition = new Vector2(0, -250);

            // Every tab method stacks its headers, text and grids into this content object, which
            // Scroller sets up to scroll.
            RectTransform content = Scroller(area);
            // The default branch is the Admin Duty tab, the only enum member without its own case.
            switch (tab)
            {
                case Tab.Soldiers: Soldiers(content, width); break;
                case Tab.Heroes: HeroesTab(content, width); break;
                case Tab.Weapons: WeaponsTab(content, width); break;
                case Tab.Buildings: Buildings(content, width); break;
                default: AdminDuty(content, width); break;
            }
            if (animate) Tween.PopIn(title, 0.38f);
        }

        static RectTransform Scroller(RectTransform area)
        {
            // The viewport clips its children with a RectMask2D. Its fully transparent Image still
            // takes raycasts, so drags and the mouse wheel anywhere in the area reach the
            // ScrollRect.
            RectTransform scroll = Ui.Rect(area, "View");
            Ui.Fill(scroll);
            scroll.gameObject.AddComponent<RectMask2D>();
            scroll.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0);
            RectTransform content = Ui.Rect(scroll, "Content");
            // The content spans the full width and is pinned to the top edge with a top pivot, so
            // as it grows it extends downward from the top of the viewport.
            content.anchorMin = new Vector2(0, 1);
            content.anchorMax = new Vector2(1, 1);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = Vector2.zero;
            VerticalLayoutGroup v = Ui.VStack(content, 18, align: TextAnchor.UpperLeft);
            // The 40 units of bottom padding keep the last grid off the viewport's lower edge when
            // it is scrolled to the end.
            v.padding = new RectOffset(0, 0, 0, 40);
            Ui.FitContent(content);
            var sr = scroll.gameObject.AddComponent<ScrollRect>();
            sr.content = content;
            sr.viewport = scroll;
            // Vertical scrolling only. Clamped movement stops the content at either end without a
            // bounce, and each wheel step moves it by the sensitivity of 60.
            sr.horizontal = false;
            sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = 60;
            return content;
        }

        static void Header(RectTransform content, string text, string note = null)
        {
            // A bottom-aligned row of a bold title and an optional note in sand colour, so the
            // smaller note sits on the title's baseline.
            RectTransform row = Ui.Rect(content, "Header");
            Ui.HStack(row, 18, align: TextAnchor.LowerLeft);
            Ui.Size(row, h: 64);
            Ui.Size(Gui.Text(row, text, 40, Color.white, TextAlignmentOptions.BottomLeft, bold: true), h: 60);
            if (note != null)
                Ui.Size(Gui.Text(row, note, 26, GuiPro.Sand, TextAlignmentOptions.BottomLeft), h: 52, flexH: 1);
        }

        static RectTransform Grid(RectTransform content, float width, float cellW, float cellH)
        {
            // Picks the largest column count n for which n cells and n-1 gaps of 20 fit, that is
            // n*(cellW+20)-20 <= width. For example, width 1760 and cells 220 wide give 1780/240 =
            // 7.4, so 7 columns, using 1660. A narrow screen still gets at least one column.
            int cols = Mathf.Max(1, Mathf.FloorToInt((width + 20) / (cellW + 20)));
            RectTransform grid = Ui.Rect(content, "Grid");
            var g = grid.gameObject.AddComponent<GridLayoutGroup>();
            g.cellSize = new Vector2(cellW, cellH);
            g.spacing = new Vector2(20, 20);
            // A fixed column count makes the grid use exactly the count worked out above.
            g.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            g.constraintCount = cols;
            g.childAlignment = TextAnchor.UpperLeft;
            return grid;
        }

        // -------- cards shared by several tabs --------

        /// <summary>A framed card: picture above, two lines of name and note, tap for detail.</summary>
        RectTransform Tile(RectTransform grid, string frame, string sprite, string themeIcon,
            string name, string sub, Action onTap)
        {
            // The tile object is named after the shown name. The frame fills the whole cell, and
            // the picture and text are laid over it at fixed offsets.
            RectTransform tile = Ui.Rect(grid, name);
            Ui.Fill(Gui.Spawn(frame, tile));
            // With a themeIcon, the picture comes from the theme's icon lookup; without one, the
            // named sprite is drawn directly.
            Image pic = themeIcon != null ? Ui.Icon(tile, themeIcon, 104f) : Gui.Picture(tile, sprite, 104);
            // an icon naming no sprite hides itself, so fall back to one the stylised sheet holds
            if (!pic.enabled && themeIcon != null)
            {
                Destroy(pic.gameObject);
                // Portrait icons fall back to the sprite argument, which HeroesTab passes as the
                // class icon. Every other theme icon goes through StandIn.
                pic = Gui.Picture(tile, themeIcon.StartsWith("portrait_") ? sprite : StandIn(themeIcon),
                    104f);
                // a portrait without its own sprite falls back to its bust
                if (themeIcon.StartsWith("portrait_") && int.TryParse(themeIcon.Substring(9), out int pid))
                {
                    Sprite face = HeroStage.Bust(pid);
                    if (face != null) { pic.sprite = face; pic.enabled = true; }
                }
            }
            // A 104-unit picture 58 from the left is centred in a 220-wide cell (58 + 104 + 58),
            // with 22 units above it.
            Gui.TopLeft(pic.rectTransform, 58, 22, 104, 104);
            // Remembered so that ModelPicture, called next by Soldiers, can swap in the troop's
            // model shot.
            lastTilePicture = pic;

            // Only tiles on an ItemFrame frame get white bold text and cream notes. Other frames,
            // such as the ivory one used for ordinary buildings, get ink colours.
            bool onPlate = frame.StartsWith("ItemFrame");
            TextMeshProUGUI title = Gui.Text(tile, name, 27, onPlate ? Color.white : GuiPro.Ink,
                TextAlignmentOptions.Top, bold: onPlate);
            Gui.TopLeft(title.rectTransform, 12, 136, 196, 70);
            title.enableAutoSizing = true;    // a long name must shrink to fit the card width,
            title.fontSizeMin = 18;           // not run past it
            title.fontSizeMax = 27;           // and spill onto its neighbours
            if (sub != null)
            {
                TextMeshProUGUI note = Gui.Text(tile, sub, 21, onPlate ? GuiPro.Cream : GuiPro.InkSoft,
                    TextAlignmentOptions.Bottom, bold: onPlate);
                // The note sits just under the title box, which runs from 136 to 206, and fills
                // the lower part of the 250-high cell.
                Gui.TopLeft(note.rectTransform, 12, 200, 196, 34);
                // The note never wraps; auto-sizing shrinks it from 21 down to 14 so it stays on
                // one line.
                note.textWrappingMode = TextWrappingModes.NoWrap;
                note.enableAutoSizing = true;
                note.fontSizeMin = 14;
                note.fontSizeMax = 21;
            }
            // The whole tile is the tap target, and the handler usually opens a detail card.
            Gui.Pressable(tile, onTap);
            return tile;
        }

        /// <summary>
        /// Maps theme icon names that may have no theme sprite to a sprite the shared sheet holds;
        /// any other name gets the wooden chest. Tile and BuildingDetail use it when the theme icon
        /// comes up hidden.
        /// </summary>
        static string StandIn(string icon) => icon switch
        {
            "book" => "Item_Book_02_Blue",
            "iron" => "Economy_Goldbar_01",
            "oil" => "Economy_Water_01_Blue",
            "crystal" => "Economy_Gem_03_Purple",
            "hammer" => "Item_Anvil_01_Dark",
            _ => "Item_Chest_01_Wood",
        };

        // -------- soldiers --------

        /// <summary>The trainable soldier kinds: those of the four basic lines and those research opens.</summary>
        static List<PawnDef> PlayerSoldiers()
        {
            // The four basic lines times six eras: kinds 3101 to 3106, 3201 to 3206, 3301 to 3306
            // and 3401 to 3406, 24 ids in all.
            var kinds = new List<int>();
            foreach (int basic in new[] { 31, 32, 33, 34 })
                for (int e = 1; e <= 6; e++) kinds.Add(basic * 100 + e);
            // Each research adds the kinds at the odd positions of its Troops array. The Contains
            // check keeps any kind from being listed twice, and the list keeps the order found:
            // basics first, then research order.
            foreach (TechDef t in World.TechDefs)
                for (int i = 1; i < t.Troops.Length; i += 2)
                    if (!kinds.Contains(t.Troops[i])) kinds.Add(t.Troops[i]);
            var list = new List<PawnDef>();
            foreach (int k in kinds)
            {
                // Level 1 is tried first, then the top entry at 6. A kind found by neither lookup
                // is dropped from the gallery.
                PawnDef def = PawnTable.Get(k, 1) ?? PawnTable.Top(k, 6);  // a jobless kind: base stats
                if (def != null) list.Add(def);
            }
            return list;
        }

        /// <summary>The line a kind belongs to; 4 for those outside the cycle.</summary>
        static int LineOf(PawnDef d) => d.Type switch
        {
            PawnType.Pikeman => World.Line.Barbarian,
            PawnType.Peltast => World.Line.Knight,
            PawnType.Archer => World.Line.Ranger,
            PawnType.Sowar => World.Line.Mage,
            _ => 4,
        };

        void Soldiers(RectTransform content, float width)
        {
            // A one-line banner of the counter cycle. The TextMeshPro size tag prints the
            // explanation after it smaller.
            Ui.Size(Gui.Text(content,
                "Ranger  >  Barbarian  >  Mage  >  Knight  >  Ranger      " +
                "<size=24>each deals +50% to the line it beats and takes " +
                "45% less from it</size>",
                32, GuiPro.Cream, TextAlignmentOptions.Left, bold: true), h: 56);

            var all = PlayerSoldiers();
            // Five passes, one per line. Pass 4 collects every kind outside the cycle and uses the
            // last LineNotes entry.
            for (int line = 0; line < 5; line++)
            {
                var members = all.FindAll(d => LineOf(d) == line);
                // Sorted by era, then by id, so for example every era-2 kind comes before any
                // era-3 kind whatever their ids.
                members.Sort((a, b) =>
                    World.KindEra(a.Id) != World.KindEra(b.Id)
                        ? World.KindEra(a.Id).CompareTo(World.KindEra(b.Id))
                        : a.Id.CompareTo(b.Id));
                // A line with no kinds gets neither a header nor a grid.
                if (members.Count == 0) continue;
                Header(content, World.Line.Names[line], LineNotes[line]);
                RectTransform grid = Grid(content, width, 220, 250);
                foreach (PawnDef d in members)
                {
                    PawnDef def = d;
                    int era = World.KindEra(d.Id);
                    // The frame uses the era clamped to 1..5, while the note reads EraNames with
                    // the raw era.
                    RectTransform tile = Tile(grid, EraFrames[Mathf.Clamp(era, 1, 5)],
                        WorldView.TroopIcon(d.Type), null, SoldierLooks.DisplayName(d), World.EraNames[era],
                        () => SoldierDetail(def));
                    // Must follow its Tile call directly, because ModelPicture changes whichever
                    // picture Tile built last.
                    ModelPicture(tile, d, 104, 58, 22);
                }
            }
            // Horses are not pawn kinds, so they get one fixed tile after every line.
            Header(content, "Horses", "bred at the Barn; any unit of the first three ages can ride");
            RectTransform horses = Grid(content, width, 220, 250);
            Tile(horses, "ItemFrame_01_Normal_Brown", "Item_Horseshoe_01_Silver", null,
                "Horse", "from the Barn", HorseDetail);
        }

        /// <summary>Replaces the tile's picture with the troop's in-game 3D model, framed.</summary>
        void ModelPicture(RectTransform tile, PawnDef d, float size, float x, float y)
        {
            // With no model shot, or no tile picture yet, the tile keeps the icon that Tile chose.
            Sprite shot = UnitShot.Of(d);
            if (shot == null || lastTilePicture == null) return;
            lastTilePicture.sprite = shot;
            lastTilePicture.preserveAspect = true;
            lastTilePicture.enabled = true;
            // The shot is drawn 36 units larger than the icon and shifted up and left. For the 104
            // icon at (58, 22) that is a 140 square at (40, 8), still centred in a 220 cell.
            Gui.TopLeft(lastTilePicture.rectTransform, x - 18, y - 14, size + 36, size + 36);
        }

        void HorseDetail()
        {
            // Breed times and stabling numbers are read from World while the card is built, so
            // they match the game's own values; the rest of the text is fixed.
            RectTransform card = DetailCard(980);
            DetailHead(card, Gui.Picture(null, "Item_Horseshoe_01_Silver", 120), "Horses",
                "bred at the Barn, saddled from the troop card");
            Line(card, "Breeding",
                $"Order horses at the Barn (a queue of 10, paid when ordered): it breeds one every {World.BreedSecondsAt(1)} s at level 1 to {World.BreedSecondsAt(10)} s at 10, each low, medium or high (better ones by the Barn's level), for 20 food each, and stables {World.Stabling[0]} / {World.Stabling[1]} / {World.Stabling[2]}.");
            Line(card, "On a horse",
                "Knights: +50% speed, nothing lost (they ride best)\nRangers: +40% speed, but 15% more misses\nMages: +40% speed, but -20% magic\nBarbarians: +15% speed only, and -20% attack");
            Line(card, "Quality",
                "A medium horse: its speed bonus x1.25, the rider's penalties halved, +5% HP. A high one: x1.5, no penalties, +10% HP and +5% attack. Horses are limited to your troops x 6.");
            Line(card, "Marching",
                "A troop with every unit on a horse marches faster on the world map, at its slowest rider's pace. One on foot keeps it at a walk.");
            Line(card, "Losses",
                "A horse dies with its rider. Taken off at home, it goes back to the Barn. Mechs, drones and machines never ride.");
            DetailButtons(card);
        }

        static string HowToGet(PawnDef d)
        {
            // Three cases checked in order: a Barracks recruit, then a kind opened by research,
            // where the first research listing it wins, and otherwise a forged weapon.
            if (Array.IndexOf(World.RecruitKinds, d.Id) >= 0)
                return "Recruited at the Barracks from the start. Every recruit of the line carries this weapon, free.";
            foreach (TechDef t in World.TechDefs)
                for (int i = 1; i < t.Troops.Length; i += 2)
                    if (t.Troops[i] == d.Id)
                        return d.Type == PawnType.Machine
                            ? $"Opened by the research {t.Name} in the {World.EraNames[t.Era]}; then recruited at the Barracks."
                            : $"Opened by the research {t.Name} in the {World.EraNames[t.Era]}: the line recruits it from then on, and the Blacksmith forges its weapon.";
            // Integer arithmetic on the last two digits of the id: 3104 gives (4 + 1) / 2 = 2, and
            // 3106 gives 3.
            int forgeLevel = (d.Id % 100 + 1) / 2;     // level 1 at 001, up to 3 at 005/006
            return $"Forged at a Blacksmith of level {forgeLevel} or more, then put on a unit of the line from the troop card.";
        }

        static string Restraints(PawnDef d)
        {
            var parts = new List<string>();
            // The array is read in pairs, a pawn type and then a value. The i + 1 < Length test
            // stops short of an unpaired last entry.
            for (int i = 0; i + 1 < d.AttackRestrain.Length; i += 2)
            {
                if (d.AttackRestrain[i] == PawnType.Build)
                    parts.Add("smashes walls and castle doors (3 blows a stone)");
                else
                {
                    // The value is a tenth of a percent multiplier minus 100: 1500 gives 150 - 100
                    // = +50%, and 800 gives -20%, which the minus sign in the number carries.
                    int bonus = d.AttackRestrain[i + 1] / 10 - 100;
                    parts.Add($"{(bonus >= 0 ? "+" : "")}{bonus}% damage to {PawnType.Name(d.AttackRestrain[i]).ToLowerInvariant()}");
                }
            }
            for (int i = 0; i + 1 < d.DefenseRestrain.Length; i += 2)
            {
                // Here the value is how much gets through: 550 gives 100 - 55 = 45% less. A kind
                // with no pairs in either array reads "no special strengths".
                int taken = 100 - d.DefenseRestrain[i + 1] / 10;
                parts.Add($"takes {taken}% less from {PawnType.Name(d.DefenseRestrain[i]).ToLowerInvariant()}");
            }
            return parts.Count > 0 ? string.Join(", ", parts) : "no special strengths";
        }

        void SoldierDetail(PawnDef d)
        {
            RectTransform card = DetailCard(980);
            int era = World.KindEra(d.Id);
            // The head picture starts as the type icon and becomes the model shot when one exists,
            // with its aspect kept.
            UnityEngine.UI.Image headPic = Gui.Picture(null, WorldView.TroopIcon(d.Type), 120);
            Sprite shot = UnitShot.Of(d);
            if (shot != null) { headPic.sprite = shot; headPic.preserveAspect = true; }
            // The subtitle reads line, era and reach. Ranged kinds always show their reach, melee
            // kinds only when it exceeds 1.
            DetailHead(card, headPic, SoldierLooks.DisplayName(d),
                $"{World.Line.Names[LineOf(d)]}  ·  {World.EraNames[era]}  ·  " +
                $"{(d.IsRanged ? $"ranged, reach {d.Range}" : d.Range > 1 ? $"melee, reach {d.Range}" : "melee")}");
            // The top level is 10 for kinds on the new scale and 6 otherwise; Stat prints "to"
            // followed by the top value only when it differs from level 1.
            PawnDef top = PawnTable.Top(d.Id, Jobs.NewScale(d.Id) ? 10 : 6);
            RectTransform stats = Ui.Rect(card, "Stats");
            Ui.HStack(stats, 16, align: TextAnchor.MiddleCenter);
            Ui.Size(stats, h: 120);
            Stat(stats, "Economy_Heart_Red", "Health", d.Hp, top.Hp);
            Stat(stats, "Stat_Attack_01", "Attack", d.Attack, top.Attack);
            Stat(stats, "Stat_MoveSpeed_01", "Speed", d.Velocity, top.Velocity);
            Line(card, "Strengths", Restraints(d));
            string active = JobSkills.Active(d.Id);
            // The active skill line appears only when the kind has one; the rage cost comes from
            // JobSkills.
            if (active != null)
                Line(card, "Active: " + active,
                    $"{JobSkills.ActiveText(d.Id)}. Fires when its rage bar fills ({JobSkills.Rage(d.Id)} rage: +1 for each attack it makes and each hit it takes).");
            string passive = JobSkills.Passive(d.Id);
            // A passive skill takes the place of the special text, which is shown only for kinds
            // without one.
            if (passive != null)
                Line(card, "Passive: " + passive, JobSkills.PassiveText(d.Id));
            else
            {
                string special = SoldierLines.SpecialText(d.Id);
                if (special != null) Line(card, "Special", special);
            }
            Line(card, "How to get it", HowToGet(d));
            // Three cases: the basic recruit stays at level 0, job kinds in the lines level from 1
            // to 10, and every other kind follows its table.
            Line(card, "Levels", Jobs.IsBasic(d.Id)
                ? "Always level 0: the Barracks' recruit. Trained at the Drill Ground, it takes one of its line's five jobs at level 1."
                : Jobs.InLines(d.Id)
                    ? "A job, levels 1 to 10: a level at a time at the Drill Ground, or XP from battles, Books and EXP Scrolls. The Drill Ground sets the top: half its level (10 at level 20)."
                    : "Levels by its table; your era sets the top.");
            DetailButtons(card);
        }

        static void Stat(RectTransform row, string icon, string name, int lv1, int lvTop)
        {
            RectTransform box = Gui.Spawn("BasicFrame_Rectangle_04_Border_Ivory", row);
            Ui.Size(box, w: 270, h: 110);
            Gui.TopLeft(Gui.Picture(box, icon, 56).rectTransform, 16, 27, 56, 56);
            // The label is drawn small and soft above the level-1 value. The "to" part is appended
            // only when the top-level value differs.
            TextMeshProUGUI text = Gui.Text(box,
                $"<size=22><color={UiTheme.Html(GuiPro.InkSoft)}>{name}</color></size>\n{lv1}" +
                (lvTop != lv1 ? $"<size=22><color={UiTheme.Html(GuiPro.InkSoft)}>  to {lvTop}</color></size>" : ""),
                34, GuiPro.Ink);
            Gui.TopLeft(text.rectTransform, 84, 10, 180, 90);
            text.alignment = TextAlignmentOptions.MidlineLeft;
        }

        // -------- heroes --------

        void HeroesTab(RectTransform content, float width)
        {
            Header(content, "Heroes", "one leads each troop; they level up, learn skills and wear gear");
            RectTransform grid = Grid(content, width, 400, 500);
            StoryAssets assets = StoryAssets.Load();
            // One large tile per hero kind. The index i is also the kind given to HeroStage, the
            // HeroRoles entry and the heroPrefabs slot, so these must all be in Heroes.All order.
            for (int i = 0; i < Heroes.All.Length; i++)
            {
                // This copy is needed because the for loop shares i across passes; the tap lambda
                // captures kind so each tile opens its own hero.
                int kind = i;
                PawnDef def = Heroes.Get(Heroes.All[i]);
                RectTransform tile = Ui.Rect(grid, def.Name);
                Ui.Fill(Gui.Spawn("ItemFrame_01_Normal_Blue", tile));
                RectTransform stage = Ui.Rect(Gui.TopLeft(Ui.Panel(tile, GuiPro.SandDark, 24, "Stage").rectTransform,
                    20, 20, 360, 340), "Hero");
                RawImage portrait = stage.gameObject.AddComponent<RawImage>();
                Gui.TopLeft(portrait.rectTransform, 6, 6, 348, 328);
                // A 3D stage is made only when the assets loaded and hold a prefab at this index;
                // otherwise the portrait image is hidden and the tile shows just its text.
                GameObject prefab = assets != null && assets.heroPrefabs != null && i < assets.heroPrefabs.Length
                    ? assets.heroPrefabs[i] : null;
                if (prefab != null) HeroStage.Make(portrait, prefab, kind, GuiPro.SandDark, 0);
                else portrait.enabled = false;
                Gui.TopLeft(Gui.Text(tile, def.Name, 40, Color.white, TextAlignmentOptions.Center,
                    bold: true).rectTransform, 0, 370, 400, 54);
                Gui.TopLeft(Gui.Text(tile, HeroRoles[i] + (def.IsRanged ? "  ·  ranged" : "  ·  melee"),
                    26, GuiPro.Cream, TextAlignmentOptions.Center).rectTransform, 0, 424, 400, 40);
                Gui.Pressable(tile, () => HeroDetail(kind));
            }

            Header(content, "Famous portraits", $"all {HeroKit.Portraits.Length}; repair one to lead with a hero of legend, its signature Expertise and power by tier");
            for (int c = 0; c < 4; c++)
            {
                PawnDef cls = Heroes.Get(Heroes.All[c]);
                // Portrait classes count from 1, and clamping folds anything out of range into the
                // first or last group: class 0 goes to group 0, and class 7 to group 3.
                var ofThis = Array.FindAll(HeroKit.Portraits, x => Mathf.Clamp(x.Class - 1, 0, 3) == c);
                // A class with no portraits gets no section.
                if (ofThis.Length == 0) continue;
                Header(content, cls.Name + "s", $"{ofThis.Length} heroes");
                RectTransform grid2 = Grid(content, width, 220, 250);
                foreach (HeroKit.Portrait px in ofThis)
                {
                    HeroKit.Portrait p = px;
                    // The theme icon "portrait_" + id sends Tile down its portrait fallback, from
                    // the class icon to the bust when one exists.
                    Tile(grid2, "ItemFrame_01_Normal_Plum", ClassIcon(c), "portrait_" + px.Id,
                        px.Name, cls.Name, () => PortraitDetail(p));
                }
            }

            Header(content, "Expertise", "skills any hero can learn, for the soldiers they lead");
            RectTransform exp = Grid(content, width, 220, 250);
            foreach ((int id, string name) in HeroKit.CommonExpertise)
            {
                (int id, string name) ex = (id, name);
                Tile(exp, "ItemFrame_01_Normal_Yellow", "Item_Book_02_Purple", null, name, "Expertise",
                    () => ExpertiseDetail(ex.id, ex.name));
            }

            Header(content, "Signature Expertise", "one a portrait: only a hero wearing that portrait has it");
            RectTransform signatures = Grid(content, width, 220, 250);
            // One tile per portrait, named by its signature and labelled with the portrait's name,
            // opening the same card as common Expertise.
            foreach (HeroKit.Portrait p in HeroKit.Portraits)
            {
                HeroKit.Portrait px = p;
                Tile(signatures, "ItemFrame_01_Normal_Plum", "Item_Book_02_Blue", null, p.SignatureName,
                    p.Name, () => ExpertiseDetail(px.Signature, px.SignatureName));
            }
        }

        void WeaponsTab(RectTransform content, float width)
        {
            for (int ln = 0; ln < 4; ln++)
            {
                Header(content, WeaponLines[ln] + "' exclusive weapons",
                    ln == 0 ? "one for each soldier type; on a troop of that type, the whole troop gets it" : null);
                RectTransform grid = Grid(content, width, 220, 250);
                for (int i = 0; i < 6; i++)
                {
                    int id = Rewards.Weapons[ln * 6 + i];
                    RectTransform tile = Tile(grid, "ItemFrame_01_Normal_Plum", Lobby.WeaponIcon(id),
                        null, PawnTable.Get(id)?.Name ?? id.ToString(), "exclusive weapon",
                        () => WeaponDetail(id));
                    // relabel the icon's picture with the weapon's own art, drawn by the game
                    Sprite art = WeaponStage.Icon(id);
                    // Every child Image whose object name starts with "Icon " gets the weapon's
                    // art; when WeaponStage has no art, the icon from Lobby.WeaponIcon stays.
                    foreach (Image im in tile.GetComponentsInChildren<Image>())
                        if (art != null && im.name.StartsWith("Icon "))
                        {
                            im.sprite = art;
                            im.enabled = true;
                        }
                }
            }
            GearSection(content, width);
        }

        void GearSection(RectTransform content, float width)
        {
            // Three passes over Gear, one per slot. Each pass keeps the table's order within its
            // slot.
            foreach (string slot in new[] { "Weapon", "Armour", "Trinket" })
            {
                Header(content, slot == "Weapon" ? "Gear: weapons" : slot == "Armour" ? "Gear: armour" : "Gear: trinkets",
                    slot == "Weapon" ? "free for any hero, whatever the soldiers; one a slot, chosen on the hero's card" : null);
                RectTransform grid = Grid(content, width, 220, 250);
                foreach ((string s, int _, string name, string sprite, string effect) in Gear)
                {
                    if (s != slot) continue;
                    (string s, string name, string sprite, string effect) gear = (s, name, sprite, effect);
                    Tile(grid, "ItemFrame_01_Normal_Gray", sprite, null, name, slot.ToLowerInvariant(),
                        () => GearDetail(gear.s, gear.name, gear.sprite, gear.effect));
                }
            }
        }

        void GearDetail(string slot, string name, string sprite, string effect)
        {
            // Gear detail is all fixed text, from the table row and the lines below; nothing is
            // looked up in the game here.
            RectTransform card = DetailCard(860);
            DetailHead(card, Gui.Picture(null, sprite, 120), name, $"{slot}, for any hero");
            Line(card, "What it does", effect);
            Line(card, "Who can wear it",
                "Any hero, free: one weapon, one armour and one trinket at a time, changed on the hero's card. Every piece is a trade-off, so none is simply best.");
            DetailButtons(card);
        }

        void WeaponDetail(int id)
        {
            // A two-column card: a 360-wide left column with a draggable turntable and notes, and
            // a right column that takes the remaining width.
            RectTransform card = DetailCard(1240);
            // a real preview: the weapon stands on a turntable you can drag
            RectTransform body = Ui.Rect(card, "Body");
            Ui.HStack(body, 30, align: TextAnchor.UpperLeft);
            Ui.Size(body, h: 640);
            RectTransform holder = Ui.Rect(body, "Left");
            Ui.Size(holder, 360, 640);
            RectTransform stage = Ui.Panel(holder, GuiPro.SandDark, 26, "Stage").rectTransform;
            Gui.TopLeft(stage, 0, 0, 360, 460);
            Lobby.WeaponStageIn(stage, id, GuiPro.SandDark);
            Gui.TopLeft(Gui.Text(holder, "Drag to turn", 22, GuiPro.InkSoft, TextAlignmentOptions.Center)
                .rectTransform, 0, 466, 360, 30);
            Gui.TopLeft(Gui.Text(holder,
                $"Fragments come from the Muster and from matches. {Exclusives.Cost[0]} repair it to Tier 3; " +
                "each redraw may raise it, certain after a few tries.",
                22, GuiPro.InkWarm).rectTransform, 4, 500, 352, 140);

            RectTransform right = Ui.Rect(body, "Right");
            Ui.VStack(right, 10, align: TextAnchor.UpperLeft);
            Ui.Size(right, h: 640, flexH: 1);
            // When PawnTable has no entry for the id, the null name joins the string as nothing.
            Ui.Size(Gui.Text(right, Exclusives.Name(id) + "\n<size=28><color=" +
                UiTheme.Html(GuiPro.InkSoft) + ">works on a troop's " + PawnTable.Get(id)?.Name + "s</color></size>",
                46, GuiPro.Ink), h: 110);
            Ui.Size(Gui.Text(right, "Every tier also rolls two effects (attack, HP, speed, swing, crit, " +
                "guard or against a line), recast with iron in a match and smelted from another weapon.",
                23, GuiPro.InkWarm));
            // One line for each tier from 1 to MaxTier. StatBonus is indexed by tier, and tiers
            // with no special text read "no special".
            for (int tier = 1; tier <= Exclusives.MaxTier; tier++)
            {
                string special = Exclusives.SpecialText(id, tier) ?? "no special";
                Ui.Size(Gui.Text(right, $"{Lobby.WeaponTierWord(tier)}  +{Exclusives.StatBonus[tier]}% attack and HP: " +
                    $"<size=23>{special}</size>", 25, GuiPro.Ink));
            }
            DetailButtons(card);
        }

        /// <summary>
        /// Icons for the first three classes, with the book for class 3 and anything else. The
        /// index matches the class groups in HeroesTab.
        /// </summary>
        static string ClassIcon(int k) => k switch
        {
            2 => "Gear_Bow_01", 1 => "Gear_Weapons_Axe_01", 0 => "Gear_Shield_03_Blue",
            _ => "Item_Book_02_Purple",
        };

        void HeroDetail(int kind)
        {
            // kind indexes Heroes.All, heroPrefabs, HeroRoles and HeroBlurbs alike, so it must lie
            // within all four.
            PawnDef def = Heroes.Get(Heroes.All[kind]);
            RectTransform card = DetailCard(1240);
            RectTransform body = Ui.Rect(card, "Body");
            Ui.HStack(body, 30, align: TextAnchor.UpperLeft);
            Ui.Size(body, h: 700);
            RectTransform left = Ui.Rect(body, "Left");
            Ui.Size(left, 400, 700);
            RectTransform stage = Ui.Rect(Gui.TopLeft(Ui.Panel(left, GuiPro.SandDark, 26, "Stage").rectTransform,
                0, 0, 400, 470), "Hero");
            RawImage portrait = stage.gameObject.AddComponent<RawImage>();
            Gui.TopLeft(portrait.rectTransform, 8, 8, 384, 454);
            StoryAssets assets = StoryAssets.Load();
            GameObject prefab = assets != null && assets.heroPrefabs != null && kind < assets.heroPrefabs.Length
                ? assets.heroPrefabs[kind] : null;
            if (prefab != null) HeroStage.Make(portrait, prefab, kind, GuiPro.SandDark, 0);
            else portrait.enabled = false;   // no 3D stage in this build: the card still reads
            Gui.TopLeft(Gui.Text(left, "Drag to turn, tap to strike", 22, GuiPro.InkSoft, TextAlignmentOptions.Center)
                .rectTransform, 0, 476, 400, 30);
            // These are the level-1 stats from Heroes.Get; the small note under them says so.
            Gui.TopLeft(Gui.Text(left,
                $"Health {def.Hp}\nAttack {def.Attack}\n" +
                $"{(def.IsRanged ? $"Ranged, reach {def.Range}" : "Melee")}\nSpeed {def.Velocity}\n" +
                $"<size=22><color={UiTheme.Html(GuiPro.InkSoft)}>at level 1; up to level 10</color></size>",
                30, GuiPro.Ink, TextAlignmentOptions.TopLeft).rectTransform, 10, 516, 390, 190);

            RectTransform right = Ui.Rect(body, "Right");
            Ui.VStack(right, 10, align: TextAnchor.UpperLeft);
            Ui.Size(right, h: 700, flexH: 1);
            Ui.Size(Gui.Text(right, def.Name + "\n<size=28><color=" + UiTheme.Html(GuiPro.InkSoft) + ">" +
                HeroRoles[kind] + "</color></size>", 50, GuiPro.Ink), h: 110);
            Ui.Size(Gui.Text(right, HeroBlurbs[kind], 26, GuiPro.InkWarm), h: 70);
            Ui.Size(Gui.Text(right, "Skills  <size=22>(active, then passive; rank 1)</size>", 30, GuiPro.Ink), h: 42);
            // HeroKit numbers classes from 1, hence kind + 1. Active skills come first, then
            // passive ones appended after them.
            var skills = HeroKit.SkillsOf(kind + 1, true);
            skills.AddRange(HeroKit.SkillsOf(kind + 1, false));
            foreach (HeroKit.Skill s in skills)
            {
                RectTransform row = Ui.Rect(right, s.Name);
                Ui.HStack(row, 14, align: TextAnchor.MiddleLeft);
                Ui.Size(row, h: 62);
                Ui.Size(Gui.Picture(row, HeroCard.IconOf(s), 54), 54, 54);
                // Active skills also show their rage cost from HeroSkills, and every skill is
                // described at rank 1.
                TextMeshProUGUI text = Gui.Text(row,
                    $"<b>{s.Name}</b>" +
                    (s.Active ? $" <size=20><color={UiTheme.Html(GuiPro.InkSoft)}>at {HeroSkills.RageOf(s.Id)} rage</color></size>" : "") +
                    $"  <size=22>{HeroCard.Describe(s, 1)}</size>", 25, GuiPro.Ink);
                Ui.Size(text, h: 62, flexH: 1);
                text.alignment = TextAlignmentOptions.MidlineLeft;
            }
            DetailButtons(card);
        }

        // -------- portraits, expertise and admin duty --------

        void PortraitDetail(HeroKit.Portrait p)
        {
            RectTransform card = DetailCard(1240);
            // The same 1-based class clamp as in HeroesTab, so the card names the group the
            // portrait appeared under.
            PawnDef cls = Heroes.Get(Heroes.All[Mathf.Clamp(p.Class - 1, 0, 3)]);
            RectTransform body = Ui.Rect(card, "Body");
            Ui.HStack(body, 30, align: TextAnchor.UpperLeft);
            Ui.Size(body, h: 640);
            RectTransform left = Ui.Rect(body, "Left");
            Ui.Size(left, 360, 640);
            RectTransform stage = Ui.Panel(left, GuiPro.SandDark, 26, "Stage").rectTransform;
            Gui.TopLeft(stage, 0, 0, 360, 520);
            // Lobby builds the portrait's turntable into the stage panel by its id.
            Lobby.HeroStageIn(stage, p.Id, GuiPro.SandDark);
            Gui.TopLeft(Gui.Text(left, "Drag to turn, tap to strike", 22, GuiPro.InkSoft, TextAlignmentOptions.Center)
                .rectTransform, 0, 526, 360, 30);
            RectTransform right = Ui.Rect(body, "Right");
            Ui.VStack(right, 10, align: TextAnchor.UpperLeft);
            Ui.Size(right, h: 640, flexH: 1);
            Ui.Size(Gui.Text(right, p.Name + "\n<size=28><color=" + UiTheme.Html(GuiPro.InkSoft) + ">a " +
                cls.Name + " portrait</color></size>", 46, GuiPro.Ink), h: 110);
            Ui.Size(Gui.Text(right, "<b>Signature Expertise: " + p.SignatureName + "</b>\n<size=24>" +
                HeroKit.ExpertiseText(p.Signature) + "</size>", 27, GuiPro.Ink));
            Ui.Size(Gui.Text(right, "<b>By tier</b>  <size=22>(repair it with fragments from the Muster or " +
                "matches, then redraw to rise)</size>", 27, GuiPro.Ink), h: 44);
            // One line for each tier from 1 to MaxTier, each with its stat bonus and Expertise
            // slot count and ending in a newline.
            var tiers = new System.Text.StringBuilder();
            for (int t = 1; t <= Portraits.MaxTier; t++)
                tiers.Append($"{Lobby.TierWord(t)}  HP and attack +{Portraits.StatBonus(t)}%  ·  " +
                    $"{Portraits.ExpertiseSlots(t)} Expertise\n");
            Ui.Size(Gui.Text(right, tiers.ToString(), 24, GuiPro.InkWarm));
            DetailButtons(card);
        }

        void ExpertiseDetail(int id, string name)
        {
            RectTransform card = DetailCard(860);
            // The first portrait whose signature is this id marks it as a signature; with none, it
            // is shown as common Expertise with the purple book.
            var sig = Array.Find(HeroKit.Portraits, x => x.Signature == id);
            DetailHead(card, Gui.Picture(null, sig != null ? "Item_Book_02_Blue" : "Item_Book_02_Purple", 120),
                name, sig != null ? $"{sig.Name}'s signature Expertise" : "Expertise any hero can learn");
            Line(card, "What it does", HeroKit.ExpertiseText(id));
            DetailButtons(card);
        }

        void Buildings(RectTransform content, float width)
        {
            // Buildings are grouped by era from 1 to 5, and eras with none are skipped. A building
            // whose era lies outside that range is never shown.
            for (int era = 1; era <= 5; era++)
            {
                var group = new List<BuildingDef>();
                foreach (BuildingDef def in World.BuildingDefs)
                    if (def.Era == era) group.Add(def);
                if (group.Count == 0) continue;
                Header(content, World.EraNames[era], era == 1 ? "from the start" : "built once your realm reaches this era");
                RectTransform grid = Grid(content, width, 220, 250);
                foreach (BuildingDef d in group)
                {
                    BuildingDef def = d;
                    // Great works get the yellow ItemFrame and white text; every other building
                    // gets the ivory frame and ink text. The castle gate's note marks it as formed
                    // rather than built.
                    Tile(grid, d.Great ? "ItemFrame_01_Normal_Yellow" : "BasicFrame_Rectangle_04_Border_Ivory",
                        null, d.Icon, d.Name, d.Great ? "great work" : d.Id == World.CastleGate ? "made by a ring" : null,
                        () => BuildingDetail(def));
                }
            }
        }

        static string CostText(int[] cost)
        {
            var parts = new List<string>();
            // Index r pairs each amount with Res.Names[r], and the loop stops at whichever of the
            // two is shorter. Zero amounts are dropped: {100, 0, 50} lists only the first and
            // third resources. With nothing left the cost reads "free".
            for (int r = 0; r < cost.Length && r < Res.Count; r++)
                if (cost[r] > 0) parts.Add($"{cost[r]} {Res.Names[r].ToLowerInvariant()}");
            return parts.Count > 0 ? string.Join(", ", parts) : "free";
        }

        void BuildingDetail(BuildingDef d)
        {
            RectTransform card = DetailCard(980);
            Image pic = Ui.Icon(null, d.Icon, 120);
            // The same fallback as in Tile: a theme icon that came up hidden is replaced with the
            // StandIn picture.
            if (!pic.enabled)
            {
                Destroy(pic.gameObject);
                pic = Gui.Picture(null, StandIn(d.Icon), 120);
            }
            DetailHead(card, pic, d.Name,
                World.EraNames[d.Era] + (d.Great ? "  ·  the era's great work" : ""));
            Ui.Size(Gui.Text(card, d.Help, 28, GuiPro.InkWarm));
            // The sign of Land selects the text: negative means the capital's plot, positive names
            // that land type, and zero means a coastal plot or any plot at all.
            string where = d.Land < 0 ? "Your capital (the hall's plot)."
                : d.Land > 0 ? $"A plot of {Land.Name(d.Land).ToLowerInvariant()} you hold."
                : d.Coast ? "A plot of yours by the sea or a lake." : "Any plot you hold.";
            if (d.Great) where += " One only, on a Capital's land.";
            Line(card, "Where", where);
            // The castle gate gets a how-to line instead of a cost, and the hall gets neither.
            if (d.Id == World.CastleGate)
                Line(card, "How to get it", "Never built by hand: when a ring of walls closes, four of its pieces become gates.");
            else if (d.Id != World.Hall)
            {
                // The research name is looked up by id; a building with Tech 0 needs no research.
                string tech = d.Tech != 0
                    ? $" Needs the research {Array.Find(World.TechDefs, t => t.Id == d.Tech)?.Name}."
                    : "";
                Line(card, "Cost", $"{CostText(d.Cost)}; {d.BuildS} s to build." +
                    (d.MaxCount < 99 ? $" At most {d.MaxCount}." : "") + tech);
            }
            if (d.Id == World.Hall)
                Line(card, "Levels", "Village, Town, City, Capital: each raises housing, storage, builders and the troops you may keep.");
            else
            {
                var gives = new List<string>();
                // Lists what the first three levels give, or fewer when MaxLevel is lower, and
                // skips levels with nothing to say.
                for (int lv = 1; lv <= Mathf.Min(3, d.MaxLevel); lv++)
                {
                    string g = WorldView.Gives(d, lv);
                    if (!string.IsNullOrEmpty(g)) gives.Add($"<b>Lv.{lv}</b>  {g}");
                }
                if (d.Id == World.CastleWall || d.Id == World.CastleGate)
                    gives.Add($"Strength: gate {World.GateHp[0]} blows at level 1 to {World.GateHp[19]} at 20, ring wall 5 times that, a wall that closes no ring a tenth of a ring wall.");
                if (gives.Count > 0) Line(card, "Levels", string.Join("\n", gives));
            }
            DetailButtons(card);
        }

        void AdminDuty(RectTransform content, float width)
        {
            Header(content, "Admin Duty", "lasting orders for the realm, enacted for good from the Realm card");
            Ui.Size(Gui.Text(content, "Five slots, filled in order. In the shared world they open at Town, City and Capital, " +
                "then the Kingdom and Empire Ages; in a match, by the plots you have held. Each open slot deals three policies; " +
                "enact one for good, or reset them " +
                "(the first reset free, then 30 Coins). World Decrees, drawn for everyone, raise a policy a rank " +
                "(ranks 1 / 2 / 3). A fallen capital loses its policies. Tap a card for what it does.",
                26, GuiPro.Sand));
            // Policy ids already given a tile. It keeps a policy listed in two groups under the
            // first, and it defines which ones go to "Other".
            var shown = new HashSet<int>();

            foreach ((string name, string note, string frame, int[] ids) in DutyGroups)
            {
                Header(content, name, note);
                RectTransform grid = Grid(content, width, 220, 250);
                foreach (int id in ids)
                {
                    // Looked up by id in Policies.All. The group lists only order and group the
                    // policies; their names and texts come from the catalogue.
                    PolicyDef d = Array.Find(Policies.All, x => x.Id == id);
                    if (d == null || !shown.Add(id)) continue;   // skip the missing and the twice
                    PolicyDef def = d;
                    // The tile's note is the policy's Ranks text, and the tap passes the group's
                    // name on as the card's subtitle.
                    Tile(grid, frame, DutyPicture.TryGetValue(d.Id, out string pic) ? pic : "Item_Scroll_01_Blue",
                        null, d.Name, d.Ranks, () => PolicyDetail(def, name));
                }
            }

            // Every policy that no group listed goes here, so each policy in Policies.All appears
            // exactly once in the tab.
            var others = Array.FindAll(Policies.All, d => !shown.Contains(d.Id));
            if (others.Length > 0)
            {
                Header(content, "Other", null);
                RectTransform grid = Grid(content, width, 220, 250);
                foreach (PolicyDef d in others)
                {
                    PolicyDef def = d;
                    Tile(grid, "ItemFrame_01_Normal_Gray", DutyPicture.TryGetValue(d.Id, out string pic) ? pic : "Item_Scroll_01_Blue",
                        null, d.Name, d.Ranks, () => PolicyDetail(def, "Other"));
                }
            }
        }

        void PolicyDetail(PolicyDef d, string group)
        {
            RectTransform card = DetailCard(900);
            DetailHead(card, Gui.Picture(null, DutyPicture.TryGetValue(d.Id, out string pic) ? pic : "Item_Scroll_01_Blue", 120),
                d.Name, "Admin Duty  ·  " + group);
            // The policy Text is a format string filled with its Ranks value; "(heroes too)" is
            // added for policies that also reach heroes.
            Line(card, "What it does", string.Format(d.Text, d.Ranks) + (d.Heroes ? "  (heroes too)" : ""));
            Line(card, "Ranks", $"{d.Ranks}: rank 1 from your own slot, 2 and 3 when World Decrees name it too.");
            // The Needs line appears only for policies with a requirement, worded by
            // Policies.NeedText.
            if (d.Need != PolicyNeed.None)
                Line(card, "Needs", Policies.NeedText(d.Need));
            DetailButtons(card);
        }

        // -------- detail cards --------

        RectTransform DetailCard(float width)
        {
            // Opening a card closes any open one first, so at most one card exists and detail
            // always refers to it.
            CloseDetail();
            detail = Ui.Rect(root, "Detail");
            Ui.Fill(detail);
            // A 55% black overlay over the whole gallery; the card sits inside it.
            detail.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.55f);
            Gui.Pressable(detail, CloseDetail);                   // tapping away closes it
            RectTransform card = Gui.Card(detail, width, "Popup_Box_02_DecoLine_Basic", 52, 40);
            // The card is centred. Its width is fixed here, while its height comes from what the
            // caller stacks into it.
            Ui.At(card, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(width, 0));
            RectTransform x = Gui.Spawn("Button_Close_Circle_01", card);
            // The close button is taken out of the card's layout so it floats. Anchored at the
            // top-right corner with a centre pivot and offset by -18, it sits over that corner.
            x.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            Ui.At(x, new Vector2(1f, 1f), new Vector2(0.5f, 0.5f), new Vector2(-18, -18), new Vector2(84, 84));
            Gui.Pressable(x, CloseDetail);
            // Returns the card for the caller to stack content into. Every caller ends by adding
            // DetailButtons.
            Tween.PopIn(card, 0.38f);
            return card;
        }

        static void DetailHead(RectTransform card, Image picture, string name, string sub)
        {
            RectTransform head = Ui.Rect(card, "Head");
            Ui.HStack(head, 24, align: TextAnchor.MiddleLeft);
            Ui.Size(head, h: 130);
            // Callers create the picture with no parent and it is attached here. Passing false
            // keeps its local size and position rather than its world ones.
            picture.transform.SetParent(head, false);
            Ui.Size(picture, 120, 120);
            TextMeshProUGUI text = Gui.Text(head, name + "\n<size=28><color=" + UiTheme.Html(GuiPro.InkSoft) +
                ">" + sub + "</color></size>", 48, GuiPro.Ink);
            Ui.Size(text, h: 130, flexH: 1);
            text.alignment = TextAlignmentOptions.MidlineLeft;
        }

        static void Line(RectTransform card, string label, string text)
        {
            // A bold label over smaller warm-coloured body text, in one text block sized by its
            // contents.
            Ui.Size(Gui.Text(card, "<b>" + label + "</b>\n<size=26><color=" + UiTheme.Html(GuiPro.InkWarm) + ">" + text + "</color></size>",
                28, GuiPro.Ink));
        }

        void DetailButtons(RectTransform card)
        {
            RectTransform row = Ui.Rect(card, "Row");
            Ui.HStack(row, 16, align: TextAnchor.MiddleCenter);
            Ui.Size(row, h: 96);
            // The card's only button row holds just Back, which closes the card and returns to the
            // page.
            Gui.Button(row, "Back", ButtonStyle.Secondary, CloseDetail, 88);
        }

        void CloseDetail()
        {
            // Clearing detail right away, though Destroy waits until the end of the frame, means
            // Update's Escape check and the next DetailCard already see no card open. Calling it
            // with no card open does nothing.
            if (detail != null) Destroy(detail.gameObject);
            detail = null;
        }

        /// <summary>Scroll one tab to a position and photograph it (test runs only).</summary>
        System.Collections.IEnumerator ScrollShot(float at, string file)
        {
            // Takes the first ScrollRect under the canvas, which is the page's; detail cards
            // contain none.
            var scroll = root != null ? root.GetComponentInChildren<ScrollRect>() : null;
            if (scroll != null)
            {
                // Forcing a canvas update first gives the content its current size, so the
                // normalised position lands where expected: 1 is the top and 0 the bottom.
                Canvas.ForceUpdateCanvases();
                scroll.verticalNormalizedPosition = at;
            }
            yield return new WaitForSeconds(1f);
            // The capture is taken at the end of the frame. The two extra frames let it finish
            // before the next step changes the screen.
            ScreenCapture.CaptureScreenshot(file);
            yield return null;
            yield return null;
        }

        System.Collections.IEnumerator Shots()
        {
            // Walks every tab in order, capturing the page and then one detail card per tab. Each
            // wait gives stages and layouts time to settle before the capture.
            yield return new WaitForSeconds(1.5f);
            ScreenCapture.CaptureScreenshot("shot-gallery-soldiers.png");
            yield return null;
            yield return null;

            yield return new WaitForSeconds(0.4f);
            // Shows the soldier detail card for kind 3302, taken from PawnTable.
            SoldierDetail(PawnTable.Get(3302));
            yield return new WaitForSeconds(0.8f);
            ScreenCapture.CaptureScreenshot("shot-gallery-soldier.png");
            yield return null;
            yield return null;

            tab = Tab.Heroes;
            // Build closes the soldier card before drawing the Heroes tab, so the next shot shows
            // the bare page.
            Build(false);
            yield return new WaitForSeconds(1.5f);
            ScreenCapture.CaptureScreenshot("shot-gallery-heroes.png");
            yield return null;
            yield return null;
            yield return ScrollShot(0.55f, "shot-gallery-heroes-portraits.png");
            // The hero card for kind 3 comes next, and PortraitDetail then replaces it, because
            // DetailCard closes the open card first.
            HeroDetail(3);
            yield return new WaitForSeconds(1.5f);
            ScreenCapture.CaptureScreenshot("shot-gallery-hero.png");
            yield return null;
            yield return null;
            PortraitDetail(HeroKit.GetPortrait(1403));
            yield return new WaitForSeconds(1.5f);
            ScreenCapture.CaptureScreenshot("shot-gallery-portrait.png");
            yield return null;
            yield return null;

            tab = Tab.Weapons;
            Build(false);
            yield return new WaitForSeconds(1.5f);
            ScreenCapture.CaptureScreenshot("shot-gallery-weapons.png");
            yield return null;
            yield return null;
            // Position 0 is the bottom of the scroll, where GearSection adds the gear grids after
            // the weapon blocks.
            yield return ScrollShot(0f, "shot-gallery-gear.png");
            WeaponDetail(3202);
            yield return new WaitForSeconds(1.5f);
            ScreenCapture.CaptureScreenshot("shot-gallery-weapon.png");
            yield return null;
            yield return null;

            tab = Tab.Buildings;
            Build(false);
            yield return new WaitForSeconds(0.8f);
            ScreenCapture.CaptureScreenshot("shot-gallery-buildings.png");
            yield return null;
            yield return null;
            BuildingDetail(World.DefOf(World.Market));
            yield return new WaitForSeconds(0.8f);
            ScreenCapture.CaptureScreenshot("shot-gallery-building.png");
            yield return null;
            yield return null;

            tab = Tab.AdminDuty;
            Build(false);
            yield return new WaitForSeconds(0.8f);
            ScreenCapture.CaptureScreenshot("shot-gallery-admin.png");
            yield return null;
            yield return null;
            yield return ScrollShot(0.5f, "shot-gallery-admin-2.png");
            // Uses the Warhorn policy's own card, with "Attack" given as its group.
            PolicyDetail(Array.Find(Policies.All, d => d.Id == Policies.Warhorn), "Attack");
            yield return new WaitForSeconds(0.8f);
            ScreenCapture.CaptureScreenshot("shot-gallery-policy.png");
            yield return null;
            yield return null;

            yield return new WaitForSeconds(0.4f);
            Debug.Log("[Ixtera] gallery test done");
            // Ends the run once every shot is taken. In the editor, Application.Quit has no
            // effect, so the gallery stays open there.
            Application.Quit();
        }
    }
}
