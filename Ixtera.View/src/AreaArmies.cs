using System;
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View
{
    /// <summary>
    /// Everything standing in the place you clicked, as cards: each troop with
    /// its units' life, and the garrison. Out of sight you see only what your
    /// scout last reported.
    /// </summary>
    public static class AreaArmies
    {
        public static bool IsOpen => canvas != null;

        private static Canvas canvas;
        private static RectTransform body;
        private static int cell = -1;
        private static Action changed;
        private static WorldArmy pickArmy;        // the troop the open row card is of
        private static int pickUnit = -1;         // the unit of it that was tapped
        private static ScrollRect list;           // the scrolling list of cards
        private static string note;
        private static string key;                // what the open window was built from, to redraw on change
        private const float W = 1720, H = 960, ListW = 1100, PerRow = 6f;
        private const float CardW = 172, CardH = 150, Gap = 8;
        private static float scroll = 1f;

        private static World world => WorldSession.World;
        private static int Me => WorldSession.Me;

        /// <summary>What is on the ground, like the unit panel's header.</summary>
        private static string Place(WorldMap map)
        {
            int owner = world.CapitalOwner(cell);
            if (owner >= 0)
            {
                return "Capital of " + world.Players[owner].Name;
            }
            // Buildings are read only on claimed land. Unclaimed land gives the default building,
            // whose type 0 falls through to the land's name.
            Building b = world.Buildings != null && world.Owner[cell] >= 0 ? world.Buildings[cell] : default;
            if (b.Type != 0)
            {
                BuildingDef d = World.DefOf(b.Type);
                if (d != null)
                {
                    return d.Name + " Lv." + b.Level;
                }
            }
            return Land.Name(map.Type[cell]) + " Lv." + map.Level[cell];
        }

        public static void Open(int at, Action onChanged = null)
        {
            // Any window already open is torn down first, so only one canvas and one Watcher exist
            // at a time.
            Close();
            if (world == null || at < 0)
            {
                return;
            }
            cell = at;
            changed = onChanged;
            pickArmy = null;
            pickUnit = -1;
            note = null;
            scroll = 1f;

            canvas = Ui.Canvas("Armies in this area", 46);
            RectTransform root = (RectTransform)canvas.transform;
            // Dim what is behind.
            RectTransform dim = Gui.Block(root, new Color(0.05f, 0.04f, 0.03f, 0.55f), "Dim").rectTransform;
            Ui.Fill(dim);
            // The dim blocks clicks from reaching the map behind the popup.
            dim.GetComponent<Image>().raycastTarget = true;

            // Never wider than the screen: a window full width would run off the left.
            RectTransform fit = Ui.At(Ui.Rect(root, "Fit"), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(W, H));
            // The scale is below 1 only when the screen is too narrow (32 units of margin) or too
            // short for 960 within 1048. It is never above 1.
            float s = Mathf.Min(1f, (ScreenFit.CanvasWidth - 32f) / W, 1048f / H);
            fit.localScale = new Vector3(s, s, 1f);
            RectTransform box = Gui.Spawn("Popup_Box_02_DecoLine_Basic", fit);
            Ui.Fill(box);
            // A see-through image makes the box itself catch raycasts.
            box.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0f);
            body = Ui.Rect(box, "Body");
            Ui.Fill(body);

            // It redraws when the world does, so a troop that arrives is there at once.
            canvas.gameObject.AddComponent<Watcher>();
            Tween.PopIn(box, 0.38f, 0f, 0.82f);
            // The key is taken before the first build, so the Watcher compares against this state
            // and does not redraw at once.
            key = KeyNow();
            Build();
        }

        public static void Pick(WorldArmy a, int unit)
        {
            pickArmy = a;
            pickUnit = unit;
            Refresh();
        }

        public static void Close()
        {
            if (canvas != null)
            {
                // Destroy runs at the end of the frame. Clearing the fields at once makes IsOpen
                // false straight away.
                UnityEngine.Object.Destroy(canvas.gameObject);
            }
            canvas = null;
            body = null;
            list = null;
        }

        /// <summary>
        /// The scroll stays where the reader left it: the list is rebuilt (on a
        /// change in the world, and after each choice), and a newly placed or
        /// captured troop grows a card at the end — which must not drag the
        /// reader back to the top.
        /// </summary>
        private static void Refresh()
        {
            if (body == null)
            {
                return;
            }
            // The position is read before the old list is destroyed; after that it would be gone.
            // With no list yet it starts at the top (1 is the top in Unity's normalized scroll).
            scroll = list != null ? list.verticalNormalizedPosition : 1f;
            for (int i = body.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(body.GetChild(i).gameObject);
            }
            key = KeyNow();
            Build();
        }

        private static string KeyNow()
        {
            if (world == null)
            {
                return "";
            }
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            foreach (Row r in Rows())
            {
                b.Append('|').Append(r.Title);
                for (int i = 0; i < r.Units.Count; i++)
                {
                    // The horse and the weapon, and the life bar, are in it: equipping one
                    // or taking another hit must show on the open card.
                    b.Append(',').Append(r.Units[i].Id).Append(r.Units[i].Level)
                     .Append(r.Units[i].Mounted ? 'h' : '-')
                     .Append(r.Army != null ? World.HealthOf(r.Army, i) / 50 : 20);
                }
            }
            Realm mine = world.RealmOf(Me);
            if (mine != null)
            {
                b.Append("#").Append(mine.Horses);            // a horse taken off, a horse bought
                foreach (KeyValuePair<int, int> w in mine.Armoury)
                {
                    b.Append(';').Append(w.Key).Append('=').Append(w.Value);   // a weapon spent or taken off
                }
            }
            return b.ToString();
        }

        private sealed class Watcher : MonoBehaviour
        {
            private float next;

            private void Update()
            {
                // Escape closes the popup before the throttle, so it works on any frame.
                if (Keys.Down(KeyCode.Escape))
                {
                    Close();
                    return;
                }
                // Unscaled time keeps the check running while the game is paused or slowed. The
                // key is rebuilt at most twice a second.
                if (Time.unscaledTime < next)
                {
                    return;
                }
                next = Time.unscaledTime + 0.5f;       // armies move on their own
                string now = KeyNow();
                if (now != key)
                {
                    key = now;
                    Refresh();
                }
            }
        }

        /// <summary>One card: a troop together, or the garrison.</summary>
        private sealed class Row
        {
            public string Title;
            public Color Colour;
            public WorldArmy Army;                       // null: the garrison, which cannot be changed here
            public List<PawnDef> Units;
        }

        private static List<Row> Rows()
        {
            List<Row> rows = new List<Row>();

            WorldBattle battle = world.BattleAt(cell);
            if (battle != null)
            {
                // A fight in it: both sides, and who is queued — but only when you can
                // see the fight or are in it.
                if (world.Sees(Me, cell) || battle.Players.Contains(Me))
                {
                    foreach (WorldArmy a in battle.Sides.Values)
                    {
                        if (a.Owner != battle.Defender)
                        {
                            AddArmy(a, "ATTACKER  ", rows);
                        }
                    }
                    foreach (WorldArmy a in battle.Sides.Values)
                    {
                        if (a.Owner == battle.Defender)
                        {
                            AddArmy(a, "DEFENDER  ", rows);
                        }
                    }
                    foreach ((WorldArmy army, int at) in battle.Queue)
                    {
                        AddArmy(army, "WAITING  ", rows);
                    }
                    // While a visible fight stands here, only its sides and queue are listed; the
                    // parked armies and garrison are left out.
                    return rows;
                }
            }

            // Out of the fight (or none): the armies side by side — yours first, so you
            // see yours before anyone else's.
            if (world.CanLookInside(Me, cell))
            {
                foreach (WorldArmy a in world.Armies)
                {
                    // Marching armies are only passing through and are not listed.
                    if (a.Cell == cell && !a.Marching && a.Owner == Me)
                    {
                        AddArmy(a, "", rows);
                    }
                }
                foreach (WorldArmy a in world.Armies)
                {
                    if (a.Cell == cell && !a.Marching && a.Owner != Me)
                    {
                        AddArmy(a, "", rows);
                    }
                }
                List<PawnDef> g = world.GarrisonOf(cell);
                if (g.Count > 0)
                {
                    rows.Add(new Row
                    {
                        Title = "Garrison  ·  " + g.Count,
                        Colour = GuiPro.InkWarm,
                        Units = g,
                    });
                }
            }
            else
            {
                // Out of sight: the garrison as the scout last saw it, with its age.
                ScoutReport rep = world.ScoutedAt(Me, cell);
                if (rep != null && rep.Garrison.Count > 0)
                {
                    rows.Add(new Row
                    {
                        Title = "Garrison, as your scout saw it " + Ago(rep.AtMs) + " ago  ·  " + rep.Garrison.Count,
                        Colour = GuiPro.InkWarm,
                        Units = rep.Garrison,
                    });
                }
            }
            return rows;
        }

        private static void AddArmy(WorldArmy a, string side, List<Row> rows)
        {
            string hero = a.Hero != null ? "  ·  hero: " + HeroName(a) : "";
            rows.Add(new Row
            {
                Title = side + PlayerName(a.Owner) + "  ·  Troop " + a.Id + hero + "  ·  " + a.Troops.Count + "/" + World.MaxUnits,
                Colour = PlayerColour(a.Owner),
                Army = a,
                Units = a.Troops,
            });
        }

        public static string Ago(long atMs)
        {
            // Whole seconds since the report, floored at 0 when the world clock lags the stamp.
            // 4000 s gives "1 h 6 min", 59 s gives "59 s" and 125 s gives "2 min"; below an hour
            // the leftover seconds are dropped.
            int s = (int)Math.Max(0, (world.TimeMs - atMs) / 1000);
            return s < 60 ? s + " s" : s < 3600 ? (s / 60) + " min" : (s / 3600) + " h " + (s / 60 % 60) + " min";
        }

        /// <summary>You and no one else, home, parked and in no battle: the weapons and the horses change there.</summary>
        private static bool CanChange(WorldArmy a)
        {
            // All of these must hold: owned by you, parked, not in a battle, on your land, and no
            // fight on that place.
            return a != null && a.Owner == Me && !a.Marching && a.BattleId == 0
                && world.Owner[a.Cell] == Me && world.BattleAt(a.Cell) == null;
        }

        private static void Build()
        {
            WorldMap map = world.Map;
            Gui.SetText(Gui.TopLeft(Gui.Spawn("Label_Tapered_01_Yellow", body), 560, 26, 600, 62), "ARMIES IN THIS AREA");
            TextMeshProUGUI here = Gui.Text(body, Place(map) + "  (" + map.Col(cell) + ", " + map.Row(cell) + ")",
                30, GuiPro.InkWarm, TextAlignmentOptions.Center);
            Gui.TopLeft(here.rectTransform, 0, 92, W, 44);
            Gui.Pressable(Gui.TopLeft(Gui.Spawn("Button_Close_Circle_01", body), 1584, 26, 103, 105), Close);

            // Rows: one card per troop, with its life. The left is one list, taller than the window:
            // armies side by side are one pile of rows, and each keeps its own six across.
            List<Row> rows = Rows();
            // A choice can outlive its troop, which may leave the world or lose units between
            // rebuilds. It is dropped here so the detail never indexes past Troops.
            if (pickArmy != null && (!world.Armies.Contains(pickArmy) || pickUnit >= pickArmy.Troops.Count))
            {
                pickArmy = null;
                pickUnit = -1;
            }

            float boxH = H - 200f;               // the height of the list and of the detail beside it
            RectTransform clip = Gui.TopLeft(Ui.Rect(body, "List"), 50, 150f, ListW, boxH);
            clip.gameObject.AddComponent<RectMask2D>();
            clip.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0f);
            RectTransform content = Ui.Rect(clip, "Rows");
            content.anchorMin = new Vector2(0, 1);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(0.5f, 1);
            content.offsetMin = content.offsetMax = Vector2.zero;
            Ui.VStack(content, 12);
            Ui.FitContent(content, false, true);
            // Scroll only when there is more than fits: armies side by side add rows for real.
            list = clip.gameObject.AddComponent<ScrollRect>();
            list.content = content;
            list.viewport = clip;
            list.horizontal = false;
            list.vertical = true;
            list.movementType = ScrollRect.MovementType.Clamped;
            list.scrollSensitivity = 60f;

            if (rows.Count == 0)
            {
                Ui.Size(Gui.Text(content, world.CanLookInside(Me, cell)
                        ? "Nobody stands here."
                        : "You can't see who is here: send a scout (unclaimed land) or look at your own side's land.",
                    28, GuiPro.InkSoft, TextAlignmentOptions.Left), ListW, 80);
            }
            foreach (Row row in rows)
            {
                RowCard(content, row);
            }

            // Back where the reader left it.
            Canvas.ForceUpdateCanvases();
            list.verticalNormalizedPosition = scroll;

            // The detail of the troop tapped, by its own side's rule.
            const float detailW = W - 1180 - 50;
            UnitDetail(Gui.TopLeft(Gui.Block(body, GuiPro.Cream, "Unit").rectTransform, 1180, 150f, detailW, boxH), detailW, boxH);
        }

        /// <summary>
        /// One row card: unit slots on a ribbon, like the unit panel's troop
        /// grid, the name over its cards — and, on your own land with you home,
        /// the horses of the whole row.
        /// </summary>
        private static void RowCard(RectTransform parent, Row row)
        {
            // Card height follows the row count. Units are capped at 12 and rounded up to rows of
            // six, with at least one row for an empty troop: 7 units make 2 rows, so 54 + 2 * 158
            // + 6 = 376.
            int lines = Mathf.Max(1, (Mathf.Min(row.Units.Count, World.MaxUnits) + (int)PerRow - 1) / (int)PerRow);
            float cardH = 54 + lines * (CardH + Gap) + 6;
            // A soft paper where the rows are — the title wears the side's own colour.
            RectTransform panel = Gui.Block(parent, GuiPro.Sand, "Troop").rectTransform;
            Ui.Size(panel, ListW, cardH);
            Gui.TopLeft(Gui.Text(panel, row.Title, 24, row.Colour).rectTransform, 16, 10, 740, 34);
            if (row.Army != null && CanChange(row.Army))
            {
                WorldArmy army = row.Army;
                Gui.TopLeft(Gui.Button(panel, "Saddle all", ButtonStyle.Secondary,
                    () => Do(new Command { Kind = CommandKind.Saddle, A = army.Id, B = -1, C = 1 }, "horses on"), 44, 160).transform, 760, 6, 160, 44);
                Gui.TopLeft(Gui.Button(panel, "Unsaddle", ButtonStyle.Secondary,
                    () => Do(new Command { Kind = CommandKind.Saddle, A = army.Id, B = -1, C = 0 }, "horses off"), 44, 160).transform, 928, 6, 160, 44);
            }
            int captain = row.Army != null ? World.CaptainOf(row.Army) : -1;
            // At most 12 cards per row, matching the line count above.
            for (int i = 0; i < row.Units.Count && i < World.MaxUnits; i++)
            {
                PawnDef d = row.Units[i];
                // Copied into a local so each press closure keeps its own index rather than the
                // loop's final value.
                int unit = i;
                bool picked = row.Army != null && row.Army == pickArmy && pickUnit == i;
                float x = 12 + (i % (int)PerRow) * (CardW + Gap);
                float y = 54 + (i / (int)PerRow) * (CardH + Gap);
                RectTransform card = UnitCard(panel, row.Army, d, i, captain, picked, x, y, CardW, CardH);
                if (row.Army != null)
                {
                    Gui.Pressable(card, () =>
                    {
                        // Tapping the picked card again clears the choice. The old troop is
                        // compared before pickArmy is overwritten, so the order of these two lines
                        // matters.
                        pickUnit = pickArmy == row.Army && pickUnit == unit ? -1 : unit;
                        pickArmy = row.Army;
                        note = null;
                        Refresh();
                    });
                }
            }
            if (row.Units.Count == 0)
            {
                Gui.TopLeft(Gui.Text(panel, "no units", 22, GuiPro.InkSoft).rectTransform, 16, 70, 300, 40);
            }
        }

        /// <summary>
        /// One unit card with its level, the horse and a life bar.
        /// </summary>
        public static RectTransform UnitCard(RectTransform parent, WorldArmy army, PawnDef d, int i, int captain,
            bool picked, float x, float y, float cardW, float cardH)
        {
            // The card frame behind, and the unit drawn over it.
            RectTransform card = Gui.TopLeft(Gui.Spawn(picked ? "ItemFrame_01_Normal_Yellow" : "ItemFrame_01_Normal_Blue", parent), x, y, cardW, cardH);
            Sprite shot = UnitShot.Of(d);
            if (shot != null)
            {
                Image face = Ui.Rect(card, "Unit").gameObject.AddComponent<Image>();
                face.sprite = shot;
                face.preserveAspect = true;
                face.raycastTarget = false;
                Ui.At(face.rectTransform, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -4),
                    new Vector2(cardH - 34, cardH - 34));
            }
            else
            {
                // The kind's icon at the top, in the middle.
                Ui.At(Gui.Picture(card, WorldView.TroopIcon(d.Type), 64).rectTransform, new Vector2(0.5f, 1), new Vector2(0.5f, 1),
                    new Vector2(0, -24), new Vector2(64, 64));
            }
            // The level in the corner, whichever picture it had.
            Ui.At(Gui.Text(card, "Lv" + d.Level, 22, Color.white, TextAlignmentOptions.TopLeft, true, true).rectTransform,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(8, -4), new Vector2(70, 28));
            if (d.Mounted)
            {
                Ui.At(Gui.Picture(card, "Item_Horseshoe_01_Silver", 28).rectTransform, new Vector2(1, 1), new Vector2(1, 1),
                    new Vector2(-6, -6), new Vector2(28, 28));   // a silver horseshoe, the toolset's own
            }
            if (i == captain)
            {
                Ui.At(Gui.Text(card, "CAPTAIN", 15, UiTheme.Hex("FFD24A"), TextAlignmentOptions.TopRight, false, true).rectTransform,
                    new Vector2(1, 1), new Vector2(1, 1), new Vector2(-8, d.Mounted ? -32 : -6), new Vector2(110, 22));
            }
            // Its name, and the second kind or the exclusive weapon (in gold) where it has one.
            int second = army != null ? World.SecondOf(army, i) : 0;
            bool carries = army != null && World.CarrierOf(army) == i;
            // The carrier's star takes precedence over the second kind in the label.
            string label = carries ? ShortName(d) + " *" : second != 0 ? ShortName(d) + " + " + ShortName(PawnTable.Get(second, 1)) : ShortName(d);
            TextMeshProUGUI name = Gui.Text(card, label, 15, carries ? UiTheme.Hex("FFD24A") : Color.white, TextAlignmentOptions.Center, false, true);
            name.enableAutoSizing = true;
            name.fontSizeMin = 10;
            name.fontSizeMax = 15;
            Ui.At(name.rectTransform, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 16), new Vector2(cardW - 8, 24));
            // Its own life, as a bar on the unit's card.
            int life = army != null ? World.HealthOf(army, i) : World.FullHealth;
            RectTransform hp = Gui.Block(card, new Color(0f, 0f, 0f, 0.45f), "Hp").rectTransform;
            Ui.At(hp, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 6), new Vector2(cardW - 24, 9));
            RectTransform bar = Gui.Block(hp, life > 600 ? UiTheme.Good : life > 300 ? UiTheme.Warn : UiTheme.Bad, "Bar").rectTransform;
            bar.anchorMin = new Vector2(0, 0);
            // Life runs 0 to 1000 and becomes the bar's right anchor. 450 gives a bar 45% wide,
            // drawn in the warning colour (over 300, not over 600).
            bar.anchorMax = new Vector2(life / 1000f, 1);
            bar.offsetMin = bar.offsetMax = Vector2.zero;
            return card;
        }

        private static string ShortName(PawnDef d)
        {
            string name = SoldierLooks.DisplayName(d) ?? d.Name ?? "";
            int space = name.LastIndexOf(' ');
            // Only long names of more than one word are shortened, to the last word. "Light
            // Cavalryman" becomes "Cavalryman".
            return space > 0 && name.Length > 11 ? name.Substring(space + 1) : name;
        }

        /// <summary>The unit tapped, by the rule of its own side — and its own weapon.</summary>
        private static void UnitDetail(RectTransform box, float w, float h)
        {
            System.Func<string, string, string> stat = (c, v) => "<color=#8B5C45>" + c + "</color>  " + v;
            if (pickArmy == null || pickUnit < 0)
            {
                Gui.TopLeft(Gui.Text(box, "Tap a unit to see it.\n\nOn your own land, out of battle, you can change its weapon and its horse here, or the whole row's.",
                    26, GuiPro.InkSoft).rectTransform, 24, 24, w - 48, 300);
                if (note != null)
                {
                    Gui.TopLeft(Gui.Text(box, note, 24, UiTheme.Good).rectTransform, 24, h - 90, w - 48, 70);
                }
                return;
            }
            WorldArmy army = pickArmy;
            PawnDef d = army.Troops[pickUnit];
            int life = World.HealthOf(army, pickUnit);

            // The stats of the unit, by its own name, its health, its own horse and weapon.
            float y = 20;
            Gui.TopLeft(Gui.Text(box, SoldierLooks.DisplayName(d) ?? d.Name, 34, GuiPro.Ink).rectTransform, 24, y, w - 48, 46);
            y += 50;
            Gui.TopLeft(Gui.Text(box, PawnType.Name(d.Type) + "  ·  level " + d.Level
                + (d.Mounted ? "  ·  on a horse" : ""), 24, GuiPro.InkWarm).rectTransform, 24, y, w - 48, 34);
            y += 44;
            string body = string.Join("\n", new[]
            {
                stat("HP", (d.Hp * life / World.FullHealth) + " / " + d.Hp + "  (" + (life / 10) + "%)"),
                stat("Attack", d.Attack + "") + "    " + stat("Reach", d.Range + ""),
                stat("Speed", d.Velocity + ""),
                stat("Weapon", SoldierLooks.DisplayName(d) ?? d.Name) + (World.FreeWeapon(d.Id) ? " (the line's own)" : ""),
                stat("Riding", d.Mounted ? "yes" : SoldierLines.CanRide(d) ? "no" : "can't ride"),
            });
            TextMeshProUGUI info = Gui.Text(box, body, 24, GuiPro.Ink);
            info.richText = true;
            Gui.TopLeft(info.rectTransform, 24, y, w - 48, 190);
            y += 200;

            // Only the owner picks the captain.
            if (army.Owner == Me)
            {
                // Command of the troop; a hero leads its own.
                bool isCaptain = World.CaptainOf(army) == pickUnit;
                string blocked = army.Hero != null ? "its hero leads it" : isCaptain ? "it leads the troop" : null;
                UiButton lead = Gui.Button(box, isCaptain ? "The troop's captain" : army.Hero != null ? "Its hero is the captain" : "Make captain",
                    isCaptain || army.Hero != null ? ButtonStyle.Secondary : ButtonStyle.Accent,
                    () => Do(new Command { Kind = CommandKind.Captain, A = army.Id, B = pickUnit }, "a new captain: it stands for the troop on the map"),
                    56, w - 48);
                Gui.TopLeft(lead.transform, 24, y, w - 48, 56);
                // The button is still drawn when command cannot change hands, but it cannot be
                // pressed.
                lead.Interactable = blocked == null;
                y += 66;
            }
            // The unit's own card, for its weapons and gear.
            if (army.Owner == Me)
            {
                Gui.TopLeft(Gui.Button(box, "Weapons and gear (unit card)", ButtonStyle.Primary,
                    () => UnityEngine.Object.FindFirstObjectByType<WorldView>()?.OpenUnitCard(army, pickUnit), 56, w - 48).transform, 24, y, w - 48, 56);
                y += 66;
            }
            if (!CanChange(army))
            {
                Gui.TopLeft(Gui.Text(box, army.Owner != Me ? "Not your troop." : "Weapons and horses are changed on your own land, out of battle.",
                    22, GuiPro.InkSoft).rectTransform, 24, y, w - 48, 60);
                return;
            }
            Realm mine = world.RealmOf(Me);

            // The horse.
            if (SoldierLines.CanRide(d) || d.Mounted)
            {
                string label = d.Mounted ? "Take the horse off" : "Put on a horse (" + (mine != null ? mine.Horses : 0) + " in the Barn)";
                Gui.TopLeft(Gui.Button(box, label, d.Mounted ? ButtonStyle.Secondary : ButtonStyle.Primary,
                    () =>
                    {
                        Command c = new Command { Kind = CommandKind.Saddle, A = army.Id, B = pickUnit, C = d.Mounted ? 0 : 1 };
                        Do(c, d.Mounted ? "horse off" : "horse on");
                    }, 56, w - 48).transform, 24, y, w - 48, 56);
                y += 66;
            }
            // Type 5 has a horse choice but no weapon list here.
            if (d.Type == PawnType.Machine)
            {
                return;
            }
            // The weapon, from what this realm holds in its Armoury; 'All' gives every
            // unit of that kind the same.
            if (Jobs.InLines(d.Id))
            {
                Gui.TopLeft(Gui.Text(box, "Weapon: the " + SoldierLooks.DisplayName(d) + "'s own, with its job",
                    20, GuiPro.InkWarm).rectTransform, 24, y, w - 48, 30);
                y += 34;
            }
            else
            {
                Gui.TopLeft(Gui.Text(box, "Weapon: tap for this unit, 'All' for its kind", 22, GuiPro.InkWarm).rectTransform, 24, y, w - 48, 30);
                y += 34;
                // The recruitable kinds of this type, and any others the Armoury holds.
                List<int> kinds = new List<int>();
                foreach (int k in World.RecruitKinds)
                {
                    if (PawnTable.Get(k, 1)?.Type == d.Type)
                    {
                        kinds.Add(k);
                    }
                }
                if (mine != null)
                {
                    foreach (KeyValuePair<int, int> w2 in mine.Armoury)
                    {
                        if (w2.Value > 0 && PawnTable.Get(w2.Key, 1)?.Type == d.Type && !kinds.Contains(w2.Key))
                        {
                            kinds.Add(w2.Key);
                        }
                    }
                }
                // Sorted so the buttons keep one order from one rebuild to the next.
                kinds.Sort();
                foreach (int k in kinds)
                {
                    // Weapon buttons stop once the box is full; the kinds left over are not shown.
                    if (y > h - 60)
                    {
                        break;                     // the box is full
                    }
                    // Copied into a local for the closures below, for the same reason as the unit
                    // index in RowCard.
                    int kind = k;
                    bool wears = d.Id == k;
                    string stock = World.FreeWeapon(k) ? "free" : "x" + (world.InStore(Me, k));
                    Gui.TopLeft(Gui.Button(box, (SoldierLooks.DisplayName(PawnTable.Get(k, 1)) ?? PawnTable.Get(k, 1).Name) + "  (" + stock + ")",
                        wears ? ButtonStyle.Accent : ButtonStyle.Secondary,
                        () =>
                        {
                            // Shift: this one and every other of its kind.
                            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                            {
                                EquipAll(army, d.Type, kind);
                                return;
                            }
                            Command c = new Command { Kind = CommandKind.Equip, A = army.Id, B = pickUnit, C = kind };
                            Do(c, "weapon changed");
                        }, 50, w - 160).transform, 24, y, w - 160, 50);
                    Gui.TopLeft(Gui.Button(box, "All", ButtonStyle.Primary, () => EquipAll(army, d.Type, kind), 50, 100).transform,
                        w - 124, y, 100, 50);
                    y += 56;
                }
            }
            // The exclusive weapon, straight to this unit.
            bool exclusive = World.CarrierOf(army) == pickUnit;
            // The exclusive-weapon button and the gear line are drawn only if room is left below
            // the weapon list.
            if (army.Exclusive != null && Exclusives.Fits(army.Exclusive.Id, d.Id) && y < h - 120)
            {
                UiButton exB = Gui.Button(box, exclusive ? "Carries the " + PawnTable.Get(army.Exclusive.Id, 1)?.Name + "'s exclusive weapon (both hands)" : "Carry the exclusive weapon",
                    exclusive ? ButtonStyle.Secondary : ButtonStyle.Accent,
                    () => Do(new Command { Kind = CommandKind.Carrier, A = army.Id, B = pickUnit }, "it carries the exclusive weapon"),
                    50, w - 48);
                Gui.TopLeft(exB.transform, 24, y, w - 48, 50);
                exB.Interactable = !exclusive;
                y += 58;
            }
            // Its two gear slots: read here, changed from the unit's own card.
            if (!exclusive && y < h - 110)
            {
                List<string> held = new List<string>();
                for (int s = 1; s <= 2; s++)
                {
                    int item = World.GearOf(army, pickUnit, s);
                    if (item != 0)
                    {
                        held.Add(Items.Name(item) + " (" + Items.StudyOf(item) + "/8)");
                    }
                }
                Gui.TopLeft(Gui.Text(box, "Weapon 1 and 2: " + (held.Count == 0 ? "empty" : string.Join(", ", held)) + "  ·  change them on the unit's card",
                    20, GuiPro.InkWarm).rectTransform, 24, y, w - 48, 54);
                y += 58;
            }
            if (note != null)
            {
                Gui.TopLeft(Gui.Text(box, note, 22, UiTheme.Good).rectTransform, 24, h - 60, w - 48, 50);
            }
        }

        /// <summary>Every unit of the troop of this kind that lacks the weapon, one command each.</summary>
        private static void EquipAll(WorldArmy a, int type, int kind)
        {
            int done = 0;
            string refused = null;
            // Each unit gets its own command, stopping at the first refusal. Earlier units keep
            // the weapon they already took, and the note counts them and gives the single reason.
            for (int i = 0; i < a.Troops.Count; i++)
            {
                if (a.Troops[i].Type != type || a.Troops[i].Id == kind)
                {
                    continue;
                }
                // WorldSession.Do returns null on success and the reason text on refusal. The loop
                // and the note both rely on that.
                refused = WorldSession.Do(new Command { Kind = CommandKind.Equip, A = a.Id, B = i, C = kind });
                if (refused != null)
                {
                    break;                       // refused: stop and say why, once
                }
                done++;
            }
            // Three outcomes: some units took it (with or without a refusal after them), none did
            // and the reason is shown, or no unit of the kind lacked the weapon.
            note = done > 0
                ? done + " took the " + (SoldierLooks.DisplayName(PawnTable.Get(kind, 1)) ?? "weapon") + (refused != null ? " (" + refused + ")" : "")
                : refused ?? "all of them carry it already";
            changed?.Invoke();
            Refresh();
        }

        private static void Do(Command c, string done)
        {
            string refused = WorldSession.Do(c);
            // The note survives the rebuild below and is shown in the detail box until the next
            // tap clears it.
            note = refused == null ? done : "Can't: " + refused;
            // The caller is told before the redraw, so its own view changes with the command.
            changed?.Invoke();
            Refresh();
        }

        internal static string PlayerName(int p)
        {
            if (p == Me)
            {
                return "You";
            }
            return p >= 0 && p < world.Players.Count ? world.Players[p].Name : "?";
        }

        internal static Color PlayerColour(int p)
        {
            if (p == Me)
            {
                return UiTheme.You;
            }
            // Negative owners, and players who are not allies, get the enemy colour.
            return p >= 0 && world.Allies(p, Me) ? UiTheme.Good : UiTheme.Enemy;
        }

        private static string HeroName(WorldArmy a)
        {
            if (a.Hero == null)
            {
                return "";
            }
            return a.Hero.PortraitId != 0
                ? HeroKit.GetPortrait(a.Hero.PortraitId)?.Name ?? "hero"
                : Heroes.Get(a.Hero.HeroId)?.Name ?? "hero";
        }
    }
}
