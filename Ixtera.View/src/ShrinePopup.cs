/*
 * Draws the shrine's building popup. Register hands DrawWide to BuildingPopups, and each draw
 * rebuilds everything from the world: a header, a hex map of the land within 8 rings of this
 * shrine, a panel for this shrine's reach and upgrade, and totals for the whole realm. Two shrine
 * lists are gathered in cell order. The full one gives the counts and the "Shrine N" numbering;
 * the ready one alone decides reach, because BestFor only looks at it. Tapping the map opens
 * another shrine, shows a toast for a building, or leads an empty plot of yours into AskBuild,
 * which checks the cap before its modal sends a Build command.
 */
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;

namespace Ixtera.View
{
    /// The shrine's building popup. A shrine gives nearby houses and working buildings more,
    /// scaled by level, without overlapping itself. This popup judges them all at once: how many
    /// you have, which are in your shrines' reach, what that's worth between them, and a wide look
    /// at the land so you can see what it's missed. The guide is the shared one from
    /// BuildingPopups; at the top level no upgrade button is shown.
    public static class ShrinePopup
    {
        /// <summary>
        /// The popup's frame rectangle, given to Register; PH is also the first argument to the
        /// build modal in AskBuild.
        /// </summary>
        private const float PX = 120f, PY = 92f, PW = 1680f, PH = 940f;
        const int Shrine = World.Shrine;
        /// <summary>
        /// Local names for World's type ids; Empty (0) is a plot with no building on it.
        /// </summary>
        const int Empty = 0, Capital = World.Hall, House = World.House, Walls = World.Walls;

        public static void Register()
        {
            // Binds DrawWide to the Shrine type with the frame rectangle above, so BuildingPopups
            // calls it whenever a shrine's popup is drawn.
            BuildingPopups.Register(Shrine, DrawWide, PX, PY, PW, PH, 520f);
        }

        /// This player's shrines anywhere in the world, in cell order (their list number).
        static List<int> MyShrines(World w, int me, bool readyOnly)
        {
            // Walks only cells this player owns. With readyOnly set, a shrine is kept only if
            // w.Ready says it is; one still going up is left out.
            var all = new List<int>();
            foreach (int c in w.OwnedCells(me))
                if (w.Buildings[c].Type == Shrine && (!readyOnly || w.Ready(c))) all.Add(c);
            // Sorting by cell index keeps the numbering fixed whatever order OwnedCells yields, so
            // DrawWide's IndexOf + 1 names the same shrine "Shrine N" on every draw.
            all.Sort();
            return all;
        }

        /// The level of `cell`'s best shrine of mine in reach, or 0.
        static int BestFor(World w, List<int> ready, int cell)
        {
            // Takes the highest level among ready shrines whose own reach covers the cell, never a
            // sum. Example: a Lv.2 and a Lv.5 shrine both in reach give 5. Each shrine's reach
            // comes from its own level, so a far Lv.8 may cover a cell that a nearer Lv.1 misses.
            int best = 0;
            foreach (int s in ready)
                if (w.Map.Distance(s, cell) <= World.ShrineReachAt(w.Buildings[s].Level)
                    && w.Buildings[s].Level > best) best = w.Buildings[s].Level;
            return best;
        }

        /// What a shrine can change: houses and buildings that work. The capital is neither:
        /// it grows people, nothing more. Walls (pieces of them are buildings on the grid but
        /// only a wall) and farm plots give nothing by being in reach, so they count as neither,
        /// or the realm line and the map's in-reach tooltip would say "works better" while
        /// nothing of the sort happens.
        static bool Counts(int type) => type != Empty && type != Capital && type != Shrine
            && type != Walls && !World.IsWallPiece(type);

        /// The wide look at the shrines your whole realm has. Your places are on a map you can
        /// tap; a shrine's reach is drawn round this one, and every plot in reach of one shows
        /// what that's worth.
        static void DrawWide(Popup p, int cell)
        {
            World w = Pk.W;
            RectTransform box = p.Box;
            int me = Pk.Me;
            Realm r = w.RealmOf(me);
            // Closes without drawing anything when the player has no realm or the cell no longer
            // holds a shrine.
            if (r == null || w.Buildings[cell].Type != Shrine) { p.Close(); return; }
            Building b = w.Buildings[cell];
            BuildingDef def = World.DefOf(Shrine);
            p.SetTitle($"Shrine Lv.{b.Level}");
            var all = MyShrines(w, me, false);
            var ready = MyShrines(w, me, true);
            int cap = w.MaxCountOf(me, def);
            // A 1-based position in the sorted list. If the cell isn't among this player's
            // shrines, IndexOf gives -1 and the label reads "Shrine 0".
            int index = all.IndexOf(cell) + 1;

            Pk.Img(box, def.Icon, 44f, 22f, 96f, 96f);
            Pk.Text(box, $"Lv.{b.Level}", 160f, 24f, 160f, 64f, 46f, Pk.Blue,
                TextAlignmentOptions.Left, false, false, true);
            Pk.IconButton(box, "Button_01_Blue", "info", 320f, 28f, 56f, 56f,
                () => BuildingPopups.Guide(p, def, b.Level), "Shrine guide");
            Pk.Text(box, $"{Pk.C("#2F6FD0", $"Shrines {all.Count} / {cap}")}  ·  this one reaches <b>{World.ShrineReachAt(b.Level)} tiles</b> round itself"
                + "  ·  houses in reach are happier, buildings in reach work better"
                + "  ·  overlapping shrines don't add up",
                160f, 84f, 1460f, 36f, 23f, Pk.Soft, TextAlignmentOptions.Left, false, false, false);

            DrawMap(p, w, cell, all, ready);

            // Right column, top: this shrine's own place and its reach.
            Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Ivory", 1130f, 136f, 510f, 300f);
            int inHouses = 0, inWork = 0;
            var counts = new SortedDictionary<string, int>();
            var around = new List<int>();
            // Fills `around` with every cell within this shrine's current reach, using its level
            // even while it is still going up.
            w.Map.Around(cell, World.ShrineReachAt(w.Buildings[cell].Level), around);
            foreach (int c in around)
            {
                // Skips the shrine's own cell, cells owned by anyone else, and any type Counts
                // rejects, so only things a shrine changes are tallied.
                if (c == cell || w.Owner[c] != me || !Counts(w.Buildings[c].Type)) continue;
                int type = w.Buildings[c].Type;
                // Anything that passes Counts and isn't a House is counted as a work building.
                if (type == House) inHouses++; else inWork++;
                // A type with no definition is listed under the name "Building".
                string name = World.DefOf(type)?.Name ?? "Building";
                // Tallies by display name. The sorted dictionary lists the names alphabetically;
                // TryGetValue leaves `had` at 0 the first time a name is seen.
                counts.TryGetValue(name, out int had);
                counts[name] = had + 1;
            }
            Pk.Text(box, $"<b>Shrine {index}</b>  ·  Lv.{b.Level}"
                + (w.Ready(cell) ? "" : Pk.C("#C25A1C", "  ·  going up: it counts once built")),
                1150f, 146f, 470f, 40f, 28f, default, TextAlignmentOptions.Left, false, false, false);
            Pk.Text(box, $"Houses in reach: <b>{inHouses}</b>  ·  happiness <b>"
                + Pk.C("#2E8B2E", $"+{World.ShrineHappiness(b.Level)}") + "</b>",
                1150f, 196f, 470f, 34f, 22f, default, TextAlignmentOptions.Left, false, false, false);
            Pk.Text(box, $"Work buildings in reach: <b>{inWork}</b>  ·  productivity <b>"
                + Pk.C("#2E8B2E", $"+{World.ShrineWork(b.Level)}%") + "</b>",
                1150f, 236f, 470f, 34f, 22f, default, TextAlignmentOptions.Left, false, false, false);
            var parts = new List<string>();
            // Adds "s" for more than one, e.g. 3 and "Farm" become "3 Farms"; one stays "1 Farm".
            foreach (var kv in counts) parts.Add($"{kv.Value} {kv.Key}{(kv.Value > 1 ? "s" : "")}");
            Pk.Text(box, parts.Count > 0 ? string.Join("  ·  ", parts) : "Nothing of yours in reach yet",
                1150f, 278f, 470f, 56f, 19f, Pk.Soft, TextAlignmentOptions.TopLeft, true, false, false);

            // A ReadyMs later than world time means a builder is working on it; b.Level is then
            // the level it is heading to, as the label shows.
            if (b.ReadyMs > w.TimeMs)
            {
                // The bar's full length is the upgrade time for b.Level in ms. The floor of 1
                // keeps the division below from going by zero when that time is 0.
                long total = System.Math.Max(1L, World.UpgradeSeconds(b.Type, b.Level) * 1000L);
                long left = b.ReadyMs - w.TimeMs;
                Pk.Text(box, $"<b>Going up to Lv.{b.Level}</b>  ·  a builder at work",
                    1150f, 336f, 470f, 28f, 19f, default, TextAlignmentOptions.Left, false, false, false);
                Pk.Bar(box, "Slider_01_Green", 1150f, 392f, 260f, 34f,
                    1f - Mathf.Clamp01((float)left / total), Pk.Clock(left));
            }
            else if (b.Level < def.MaxLevel)
            {
                int next = b.Level + 1;
                Pk.Text(box, $"Next Lv.{next}: happiness +{World.ShrineHappiness(next)}, productivity +{World.ShrineWork(next)}%, reach {World.ShrineReachAt(next)} tiles"
                    + (World.ShrineReachAt(next) > World.ShrineReachAt(next - 1) ? " (+1 ring)" : ""),
                    1150f, 334f, 470f, 28f, 19f, default, TextAlignmentOptions.Left, false, false, false);
                Pk.Cost(box, w.CostFor(me, Shrine, next), 1150f, 362f, 24f, 18f, r,
                    World.UpgradeSeconds(Shrine, next) * 1000L);
                // Once a queued job for this cell exists, a note replaces the button, so the same
                // upgrade can't be queued twice.
                if (r.BuildQueue.Exists(j => j.Cell == cell))
                    Pk.Text(box, "waits for a free builder (paid)", 1150f, 388f, 260f, 42f, 19f, Pk.Orange,
                        TextAlignmentOptions.Left, false, false, false);
                else
                {
                    string why = w.CanUpgrade(me, cell);
                    // Only reasons that start with "all" or mention a builder leave the button
                    // green, since the command can still be sent and queued; any other non-null
                    // reason greys it. The reason is passed along with the button either way.
                    bool no = why != null && !why.StartsWith("all") && !why.Contains("builder");
                    Pk.Button(box, no ? "Button_02_Gray" : "Button_02_Green", "Upgrade",
                        1150f, 388f, 220f, 42f,
                        () => p.Do(new Command { Kind = CommandKind.Upgrade, A = cell },
                            $"Shrine going up to Lv.{next}"), no, why, why, 20f);
                }
            }
            else
                Pk.Text(box, "<b>Top level</b>", 1150f, 340f, 470f, 30f, 20f, default, TextAlignmentOptions.Left, false, false, false);

            // Drawn in every state (going up, upgradable or top level); Pk.Demolish gets the
            // "Shrine N" label, the level and the warning text.
            Pk.Button(box, "Button_02_Red", "Demolish",
                1440f, 388f, 180f, 42f, () => Pk.Demolish(p, cell, $"Shrine {index}", b.Level,
                    "The houses and work buildings in its reach lose its happiness and productivity."),
                false, null, "Demolish (asks first: it can't be undone)", 18f);

            // Right column, the realm at a glance: what this land has, and how much of it a
            // shrine reaches.
            int works = 0, reached = 0, housesN = 0, housesR = 0;
            // Walks the whole realm, not just this map. `works` includes houses, so housesN is a
            // part of it, and "reached" relies on BestFor, which ignores shrines still going up.
            foreach (int c in w.OwnedCells(me))
            {
                int type = w.Buildings[c].Type;
                if (!Counts(type)) continue;
                bool inReach = BestFor(w, ready, c) > 0;
                works++;
                if (inReach) reached++;
                if (type == House) { housesN++; if (inReach) housesR++; }
            }
            Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Beige", 1130f, 452f, 510f, 220f);
            Pk.Text(box, "Your realm", 1150f, 460f, 470f, 36f, 26f, Pk.Orange,
                TextAlignmentOptions.Left, false, false, false);
            Pk.Text(box, $"Shrines: <b>{all.Count} / {cap}</b>", 1150f, 500f, 470f, 30f, 21f, default,
                TextAlignmentOptions.Left, false, false, false);
            Pk.Text(box, $"Buildings reached: <b>{reached} / {works}</b>",
                1150f, 534f, 470f, 30f, 21f, default, TextAlignmentOptions.Left, false, false, false);
            Pk.Text(box, $"Houses reached: <b>{housesR} / {housesN}</b>",
                1150f, 568f, 470f, 30f, 21f, default, TextAlignmentOptions.Left, false, false, false);
            Pk.Text(box, Pk.C("#8B5C45", "Green plots are in a shrine's reach; this shrine's reach is brighter. Overlaps don't add up, so spread them out."),
                1150f, 604f, 470f, 60f, 18f, Pk.Soft, TextAlignmentOptions.TopLeft, true, false, false);

            // The levels, so the right one to go up to is visible.
            Pk.Text(box, $"<b>Levels:</b> happiness +{World.ShrineHappiness(1)} (Lv.1) to +{World.ShrineHappiness(10)} (Lv.{10})"
                + $"  ·  productivity +{World.ShrineWork(1)}% to +{World.ShrineWork(10)}%"
                + $"  ·  reach {World.ShrineReachAt(1)} tiles round (5 across) to {World.ShrineReachMax} (13 across), a ring more every second level",
                1130f, 690f, 510f, 60f, 20f, Pk.Ink, TextAlignmentOptions.TopLeft, true, false, false);
        }

        /// A wide map of the area around this shrine: its reach drawn as tiles, every land in
        /// it coloured by what a shrine of yours there would mean, and shrines or empty plots
        /// there to tap (to open a shrine, or to ask to build another one).
        static void DrawMap(Popup p, World w, int cell, List<int> all, List<int> ready)
        {
            RectTransform box = p.Box;
            int me = Pk.Me;
            Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Beige", 40f, 136f, 1060f, 780f);
            RectTransform clip = Gui.TopLeft(Ui.Rect(box, "Map"), 40f, 136f, 1060f, 780f);
            // Fits the 17 hexes across a radius-8 area into the 1060 px frame, capped at 30. Here
            // √3·17 ≈ 29.4 and 1060 / 29.4 ≈ 36, so the size comes out as 30.
            float sz = Mathf.Min(1060f / (Mathf.Sqrt(3f) * (2 * 8 + 1)), 30f);
            float cx = 530f, cy = 390f;   // the frame's centre
            Hex c0 = w.Map.HexOf(cell);
            // Axial hex to pixels, relative to this shrine's hex, so the shrine sits at the
            // frame's centre. Example with sz 30: the hex at Q+1, R 0 lands at x ≈ 530 + 52 = 582,
            // y = 390; one row down (R+1) moves y by 45 and x by half a hex.
            System.Func<int, Vector2> at = c =>
            {
                Hex h = w.Map.HexOf(c) - c0;
                return new Vector2(cx + sz * Mathf.Sqrt(3f) * (h.Q + h.R * 0.5f),
                                   cy + sz * 1.5f * h.R);
            };
            // A set, so the per-tile "is this one of my shrines" test is a lookup.
            var mine = new HashSet<int>(all);

            var area = new List<int>();
            w.Map.Around(cell, 8, area);
            var icons = new List<(int Cell, string Icon)>();
            foreach (int c in area)
            {
                Building bl = w.Buildings[c];
                bool mineC = w.Owner[c] == me;
                bool built = mineC && bl.Type != Empty;
                bool hasShrine = mineC && mine.Contains(c);
                // Uses this shrine's reach regardless of owner, so foreign tiles inside it are
                // filled green too; their tile just gets the 0.55 value below instead of 1.
                bool inReach = w.Map.Distance(c, cell) <= World.ShrineReachAt(w.Buildings[cell].Level);
                int lvHere = mineC ? BestFor(w, ready, c) : 0;
                // Colour priority: your shrine; inside this shrine's reach (built darker, empty
                // lighter); reached only by another ready shrine, paler greens; otherwise beige.
                string fill = hasShrine ? "F2C94A" : inReach ? (built ? "A9D77A" : "CFE7B4")
                    : lvHere > 0 ? (built ? "C4DFA8" : "DFECD0") : "E6DCC7";
                bool isCenter = c == cell;
                RectTransform hx = WallsPopup.HexTile(clip, at(c).x, at(c).y, sz,
                    UiTheme.Hex(fill), UiTheme.Hex(isCenter ? "C97A00" : "A08A6A"),
                    isCenter ? 4f : 1.2f, mineC ? 1f : 0.55f);
                BuildingDef def = bl.Type != Empty ? World.DefOf(bl.Type) : null;
                // Icons are collected and drawn after the loop so that no later tile is laid over
                // them.
                if (built && def != null) icons.Add((c, def.Icon));
                int idx = c;
                string tip;
                if (hasShrine)
                {
                    int lv = bl.Level;
                    tip = $"Shrine Lv.{lv}: happiness +{World.ShrineHappiness(lv)}, work +{World.ShrineWork(lv)}% within {World.ShrineReachAt(lv)} tiles"
                        + (isCenter ? "" : "  ·  tap to open it");
                }
                else if (!mineC)
                    tip = w.Owner[c] >= 0 ? "Someone else's land" : "Not your land";
                else if (built)
                {
                    string name = def?.Name ?? "Building";
                    tip = bl.Type == Capital ? "Your Capital"
                        : !Counts(bl.Type) ? name
                        : name + (lvHere > 0
                            ? "  ·  in a shrine's reach: " + (bl.Type == House
                                ? $"happiness +{World.ShrineHappiness(lvHere)}"
                                : $"work +{World.ShrineWork(lvHere)}%")
                            : "  ·  no shrine reaches it");
                }
                else
                    tip = inReach || lvHere > 0 ? "Empty plot in a shrine's reach" : "Empty plot: tap to build a shrine";
                // The first matching branch sets the tap. Other shrines open their own popup; a
                // non-shrine building shows a toast; an empty plot of yours goes to AskBuild. The
                // centre shrine and foreign land get no tap.
                if (hasShrine && !isCenter) Pk.Tap(hx, () => BuildingPopups.Open(idx));
                else if (built && !hasShrine) Pk.Tap(hx, () => p.Toast(
                    ((def?.Name ?? "Building") + " stands there"), true));
                else if (mineC && !hasShrine) Pk.Tap(hx, () => AskBuild(p, idx));
                Pk.Tip(hx, tip);
            }
            foreach (var ic in icons)
            {
                Vector2 v = at(ic.Cell);
                // Every icon is on your own land, since only built cells are collected. Shrines
                // get a larger icon with their level printed on it; other buildings a slightly
                // smaller plain icon.
                if (mine.Contains(ic.Cell))
                {
                    Pk.Img(clip, ic.Icon, v.x - sz * 0.75f, v.y - sz * 0.85f, sz * 1.5f, sz * 1.5f);
                    Pk.Text(clip, w.Buildings[ic.Cell].Level.ToString(),
                        v.x - 14f, v.y + 2f, 28f, 22f, 16f, UnityEngine.Color.white,
                        TextAlignmentOptions.Center, false, true, true);
                }
                else Pk.Img(clip, ic.Icon, v.x - sz * 0.7f, v.y - sz * 0.7f, sz * 1.4f, sz * 1.4f);
            }
        }

        /// A new shrine from the map: the realm's cap and the usual build dialog.
        static void AskBuild(Popup p, int cell)
        {
            World w = Pk.W;
            int me = Pk.Me;
            BuildingDef def = World.DefOf(Shrine);
            int most = w.MaxCountOf(me, def);
            int have = w.CountOf(me, Shrine);
            // The cap is checked before the modal opens, so a full realm only sees a toast.
            if (have >= most) { p.Toast($"A realm builds {most} shrines at most", true); return; }
            p.Modal(PH, 420f, 300f, "Build a Shrine?", box =>
            {
                // A null `why` means the build is allowed; otherwise it is shown in red and
                // disables the Build button.
                string why = w.CanBuild(me, cell, Shrine);
                // Only an allowed build is checked for waiting on a builder, so the orange note
                // never appears beside a blocking reason.
                bool waits = why == null && w.WouldWait(me, Shrine);
                Pk.Text(box, $"A new <b>Shrine</b> here ({have + 1}/{most}): houses within {World.ShrineReachAt(1)} tiles +{World.ShrineHappiness(1)} happiness,"
                    + $" work buildings +{World.ShrineWork(1)}%." + (waits
                        ? "\n" + Pk.C("#C25A1C", "Your builders are busy: it waits for a free one (paid now).")
                        : ""),
                    44f, 70f, 852f, 120f, 24f, Pk.Ink, TextAlignmentOptions.TopLeft, true, false, false);
                // Shows the price and build time of a level-1 shrine for this player.
                Pk.Cost(box, w.CostFor(me, Shrine, 1), 44f, 200f, 40f, 26f, w.RealmOf(me), def.BuildS * 1000L);
                if (why != null)
                    Pk.Text(box, Pk.C("#C83A3A", why), 44f, 250f, 852f, 40f, 22f,
                        default, TextAlignmentOptions.Left, false, false, false);
                Pk.Button(box, "Button_02_Brown", "Cancel", 44f, 308f, 260f, 74f,
                    p.CloseModal, false, null, null, 28f);
                Pk.Button(box, why != null ? "Button_02_Gray" : "Button_02_Green", "Build",
                    536f, 308f, 360f, 74f, () => { p.CloseModal();
                        p.Do(new Command { Kind = CommandKind.Build, A = cell, B = Shrine },
                            $"A shrine going up ({have + 1}/{most})"); },
                    why != null, why, null, 28f);
            });
        }
    }
}
