/*
 * Draws the popup for a house: Register ties Draw to the house building type, and Draw reads the
 * current player's realm and the building in the given cell. It lays out a header, an upgrade
 * strip, a grid of room slots, a panel of realm people, a mood and tax note and a realm limits
 * table. The occupancy count from LivingHere drives the header, the filled beds and the note
 * alike. Limits counts the player's conquered buildings and adds them to each limit. If the player
 * has no realm, Draw returns before drawing anything.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Ixtera.Sim;

namespace Ixtera.View
{
    /// <summary>The house: who lives here, and the realm's accommodation.</summary>
    public static class HousePopup
    {
        /// <summary>
        /// Popup width, used here only for the limits panel, which is drawn at x 40 and W - 80 =
        /// 1480 wide.
        /// </summary>
        const float W = 1560f;
        /// <summary>
        /// Beds per room: it sets how many beds each built room draws, which bed indices count as
        /// filled, and the header text.
        /// </summary>
        const int PerRoom = 2;

        public static void Register()
        {
            // Keyed by World.House, so BuildingPopups calls Draw with the popup and the cell
            // whenever a house is shown.
            BuildingPopups.Register(World.House, Draw);
        }

        /// <summary>Of ``places`` beds, how many the people here fill: everyone
        /// (kingdom-wide) lives somewhere, but no house holds more than its share.</summary>
        static int LivingHere(Realm r, int places)
        {
            int royals = World.Royals(r.HallLevel);
            // Royals are counted apart from villagers, since they live in the Capital; the result
            // is floored at 0 so a small population can't go negative.
            int villagers = Mathf.Max(0, r.Population - royals);
            // Floored at 1 so the division below never divides by zero, even when Housing is no
            // larger than the royal count.
            int citizens = Mathf.Max(1, r.Housing - royals);
            // Each house gets the same share of its beds as villagers have of citizen housing,
            // capped at full. Example: places 4, Population 35, royals 5, Housing 45 gives 30 / 40
            // = 0.75, and 4 × 0.75 = 3 beds filled.
            return Mathf.Clamp(Mathf.RoundToInt(places * Mathf.Min(1f, (float)villagers / citizens)), 0, places);
        }

        static void Draw(Popup p, int cell)
        {
            World w = Pk.W;
            RectTransform box = p.Box;
            int me = Pk.Me;
            Realm r = w.RealmOf(me);
            if (r == null) return;
            Building b = w.Buildings[cell];
            BuildingDef def = World.DefOf(b.Type);
            // The housing table is indexed by level - 1 and clamped, so level 0 reads entry 0 and
            // a level past the table reads its last entry.
            int places = def.Housing[Mathf.Clamp(b.Level - 1, 0, def.Housing.Length - 1)];
            int living = LivingHere(r, places);
            // People neither working nor in training, floored at 0.
            int free = Mathf.Max(0, r.Population - r.Training.Count - r.Workers);

            // The room count is pluralised from the level, and the orange "conquered" tag is added
            // only for conquered houses.
            BuildingPopups.Header(p, cell,
                $"<b>{Pk.C("#341B19", $"{living} / {places}")}</b> living here  ·  {b.Level} room{(b.Level == 1 ? "" : "s")}, {PerRoom} people a room"
                + (b.Conquered ? "  ·  " + Pk.C("#C25A1C", "conquered") : ""),
                new[] { Res.Wood, Res.Stone }, $"Lv.1 has room for {PerRoom}: anyone past that has to find another house.", null);

            // upgrade strip
            BuildingPopups.UpgradeStrip(p, cell, n => n <= b.Level
                ? $"{n} rooms, {n * 2} places"
                : $"one more room: {n * 2} places", 130f, 88f);

            // the rooms (2 people each)
            Pk.Text(box, "Rooms " + Pk.C("#8B5C45", $"·  {PerRoom} people a room  ·  a room opens each level"),
                44, 222, 800, 40, 28, null, TextAlignmentOptions.Left);
            // Ten slots in a grid five wide: x = 40 + (i % 5) × 178 and y = 266 + (i / 5) × 208,
            // so slot 7 sits at (396, 474).
            for (int i = 0; i < 10; i++)
            {
                float x = 40 + i % 5 * 178, y = 266 + i / 5 * 208;
                // Slots at or beyond the building's level are drawn locked, so a level-3 house
                // shows rooms 1 to 3 open and 7 locked.
                if (i >= b.Level)
                {
                    // a room that isn't built yet, with what it'll take
                    var slot = Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Ivory", x, y, 166f, 196f);
                    // The CanvasGroup at half alpha fades the locked frame.
                    slot.gameObject.AddComponent<CanvasGroup>().alpha = 0.5f;
                    Pk.Img(box, "lock", x + 166f / 2 - 26f, y + 50, 52f, 52f, false);
                    Pk.Text(box, $"House Lv.{i + 1}", x, y + 112, 166, 30, 19, Pk.Soft, TextAlignmentOptions.Center);
                    // Copied into a local so each tap closure keeps its own room number rather
                    // than the shared loop variable, which ends at 10.
                    int room = i + 1;
                    Pk.Tap(slot, () => p.Toast($"Room {room} opens at House Lv.{room}", true));
                }
                else
                {
                    Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Beige", x, y, 166f, 196f);
                    Pk.Text(box, $"Room {i + 1}", x + 10, y + 4, 146, 26, 16, Pk.Soft, TextAlignmentOptions.Left);
                    for (int head = 0; head < PerRoom; head++)
                    {
                        float px = x + 8 + head * 76;
                        float py = y + 32;
                        // Beds fill in order across rooms: with living 3, both beds in room 1 and
                        // the first bed in room 2 are filled.
                        bool someone = i * PerRoom + head < living;
                        Person(box, px, py, 72, 150, someone);
                    }
                }
            }

            // the people you have
            float cx = 940, panelW = 580;
            // Computed again here for the note in the first row.
            int royals = World.Royals(r.HallLevel);
            Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Ivory", cx, 222, panelW, 186);
            Pk.Text(box, "Your realm's people", cx + 18, 228, panelW - 36, 32, 22, Pk.Orange, TextAlignmentOptions.Left);
            var rows = new List<(string label, string value, string note)>
            {
                ("Living in your realm", $"{r.Population}", $"room for {r.Housing}, the ruling family's {royals} in the Capital"),
                ("At work", $"{r.Workers}", "on the farms, camps, quarries and the rest"),
                ("Free", $"{free}", r.Training.Count > 0 ? $"{r.Training.Count} more being recruited as soldiers" : "ready for work or the Barracks"),
            };
            for (int i = 0; i < rows.Count; i++)
            {
                Pk.Text(box, rows[i].label, cx + 18, 266 + i * 46, 300, 26, 20, null, TextAlignmentOptions.Left);
                Pk.Text(box, Pk.B(rows[i].value), cx + 320, 266 + i * 46, 200, 26, 21, Pk.Green,
                    TextAlignmentOptions.Left, false, false, true);
                Pk.Text(box, rows[i].note, cx + 18, 288 + i * 46, panelW - 36, 22, 15, Pk.Soft, TextAlignmentOptions.Left);
            }

            // happiness & taxes
            Pk.Text(box, "Who lives here", cx, 414, 300, 34, 24, null, TextAlignmentOptions.Left);
            Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Ivory", cx, 450, panelW, 210);
            // Happiness of 70 or more is shown green and below 40 red; anything between keeps the
            // default colour.
            string mood = r.Happiness >= 70 ? Pk.C("#2E8B2E", $"{r.Happiness}")
                : r.Happiness < 40 ? Pk.C("#C83A3A", $"{r.Happiness}") : $"{r.Happiness}";
            Pk.Text(box,
                $"Your people live where there is room: each house holds its share of them, so this one has <b>{living}</b> of its {places} places filled.\n\n"
                + $"Happiness <b>{mood}</b>  ·  taxes <b>{r.TaxRate}%</b>  ·  more houses and happier people bring more villagers; unhappy ones leave.",
                cx + 18, 462, panelW - 36, 186, 20, Pk.Ink,
                TextAlignmentOptions.TopLeft, true);

            // Placed at y 690, below both right-hand panels and the second row of rooms.
            Limits(box, w, r, me, 690);
        }

        /// <summary>One person's bed: someone lives here or it's free.</summary>
        static void Person(RectTransform box, float x, float y, float w, float h, bool someone)
        {
            // An outer block acts as the frame, with a fill block inset 3 units on each side; both
            // are tinted by whether the bed is taken.
            var frame = Gui.Block(box, someone ? Pk.Ink : Pk.Soft, "Person");
            Gui.TopLeft(frame.rectTransform, x, y, w, h);
            var skin = Gui.Block(box, someone ? Ixtera.View.UiTheme.Hex("D9F0C4") : Ixtera.View.UiTheme.Hex("FFF8EA"), "PersonFill");
            Gui.TopLeft(skin.rectTransform, x + 3, y + 3, w - 6, h - 6);
            // Free beds are faded through CanvasGroup alpha and labelled, and the method returns
            // before the person icon is drawn.
            if (!someone)
            {
                frame.gameObject.AddComponent<CanvasGroup>().alpha = 0.45f;
                skin.gameObject.AddComponent<CanvasGroup>().alpha = 0.6f;
                Pk.Text(box, "free", x, y, w, h, 15, Pk.Soft, TextAlignmentOptions.Center);
                return;
            }
            Pk.Img(box, "UI_Social_Friends_01", x + 6, y + 22, w - 12, w - 12, false);
            Pk.Text(box, "lives here", x, y + h - 42, w, 30, 14, Pk.Green, TextAlignmentOptions.Center);
        }

        /// <summary>What you can still build: built / limit (+conquered) = total.</summary>
        static void Limits(RectTransform box, World w, Realm r, int me, float y)
        {
            int hall = r.HallLevel;
            int royals = World.Royals(hall);
            Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Beige", 40, y, W - 80, 236);
            Pk.Text(box, "Realm limits " + Pk.C("#8B5C45",
                $"·  set by the Capital (Lv.{hall})  ·  conquered capitals add theirs  ·  heroes, jobs and troops limits don't change"),
                60, y + 8, 1300, 36, 24, null, TextAlignmentOptions.Left);

            string[] head = { "", "Built / limit", "Conquered", "Total limit" };
            float[] hx = { 0, 220, 470, 660 };
            for (int i = 0; i < head.Length; i++) Pk.Text(box, Pk.B(head[i]), 60 + hx[i], y + 46, 220, 28, 19, Pk.Soft, TextAlignmentOptions.Left);

            // Only these four groups can take conquered extras, and buildings in any other group
            // are skipped by the ContainsKey check.
            var conquered = new Dictionary<int, int> { [World.House] = 0, [World.Farm] = 0, [World.LumberCamp] = 0, [World.Quarry] = 0 };
            foreach (int cell in w.OwnedCells(me))
            {
                var b = w.Buildings[cell];
                // Only conquered buildings among the player's owned cells add to the extras.
                if (!b.Conquered) continue;
                int g = World.LimitGroup(b.Type);
                if (conquered.ContainsKey(g)) conquered[g]++;
            }

            int houseCap = World.HouseCap(hall);
            // Each house allowed by the Capital, and each conquered house, adds 20 to the
            // population limit.
            int popGain = 20;
            var rows = new[] { ("Population", 0), ("Houses", World.House), ("Farms", World.Farm),
                ("Lumber Camps", World.LumberCamp), ("Quarries", World.Quarry) };
            for (int i = 0; i < rows.Length; i++)
            {
                float yy = y + 74 + i * 30;
                var (name, type) = rows[i];
                Pk.Text(box, name, 60, yy, 200, 28, 20, null, TextAlignmentOptions.Left);
                // A row type of 0 marks the population row. Example: HouseCap 5, 3 royals and 2
                // conquered houses show "100 + 3 royals", "+40" and a total of 143.
                if (type == 0)   // population: houses' share + royals; conquered houses add +20 each
                {
                    int fromConq = conquered[World.House] * popGain;
                    Pk.Text(box, $"{houseCap * popGain} + {royals} royals", 280, yy, 200, 28, 20, null, TextAlignmentOptions.Left, false, false, true);
                    Pk.Text(box, fromConq > 0 ? $"+{fromConq}" : "—", 470, yy, 160, 28, 20,
                        fromConq > 0 ? Pk.Orange : Pk.Soft, TextAlignmentOptions.Left, false, false, true);
                    Pk.Text(box, Pk.B($"{houseCap * popGain + royals + fromConq}"), 660, yy, 160, 28, 20, null, TextAlignmentOptions.Left, false, false, true);
                    continue;
                }
                // Count and limit come from the same group used to sort conquered buildings above.
                int built = w.GroupCount(me, type);
                int limit = World.LimitOf(type, hall);
                int conq = conquered[type];
                // The count turns red once built reaches the limit. Example: 4 built of 4 with 1
                // conquered shows a red "4 / 4", "+1" and a total of 5.
                Pk.Text(box, Pk.C(built >= limit ? "#C83A3A" : "#341B19", $"{built} / {limit}"), 280, yy, 200, 28, 20, null, TextAlignmentOptions.Left, false, false, true);
                Pk.Text(box, conq > 0 ? $"+{conq}" : "—", 470, yy, 160, 28, 20,
                    conq > 0 ? Pk.Orange : Pk.Soft, TextAlignmentOptions.Left, false, false, true);
                Pk.Text(box, Pk.B($"{limit + conq}"), 660, yy, 160, 28, 20, null, TextAlignmentOptions.Left, false, false, true);
            }

            // The rules text fills the right side of the limits panel, beside the table columns
            // that start at x 60.
            Pk.Text(box, "<b>Rules:</b> you can't build past your own limit. A conquered capital's houses, farms, lumber camps " +
                "and quarries become yours and add to the limits (its villagers too, its soldiers are lost); its other buildings " +
                "are destroyed. Like every building but the capital, they can be demolished and rebuilt from Lv.1; if enemies " +
                "destroy one, its share comes off your limit.",
                860, y + 46, 600, 170, 18, Ixtera.View.UiTheme.Hex("5A3A2C"), TextAlignmentOptions.TopLeft, true);
        }
    }
}
