using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Ixtera.Sim;

namespace Ixtera.View
{
    /// <summary>The Clinic: heals the wounded back into your troops. The player picks wounded units, one after the
    /// other; each waits its turn in the queue and joins the chosen troop when it is done.</summary>
    public static class ClinicPopup
    {
        /// <summary>
        /// W is the popup's inner width: the Heal button sits at W - 290, several text rows take W
        /// - 360, and the healing track spreads twelve places across W - 80.
        /// </summary>
        const float W = 1560;
        /// <summary>
        /// Shown is how many wounded cards fit on one page of the wounded row, placed 128 apart
        /// from x 40.
        /// </summary>
        const int Shown = 11;

        /// <summary>The wounded the player has picked.</summary>
        static readonly HashSet<WoundedUnit> selected = new HashSet<WoundedUnit>();

        /// <summary>
        /// Draw is tied to the Clinic building here; every Redraw or Set reruns it, while the
        /// static selection set outlives those reruns and is only pruned inside Draw.
        /// </summary>
        public static void Register() => BuildingPopups.Register(World.Clinic, Draw);

        /// <summary>
        /// Formats beds, healing-time discount and heavy-wound percent for Clinic level n;
        /// UpgradeStrip receives it as a function rather than a finished string.
        /// </summary>
        static string Gain(int n) => $"holds {World.ClinicBeds(n)}  ·  healing time {Pk.C("#2E8B2E", $"−{World.DrillDiscount(n)}%")}  ·  heavy wounds {Pk.C("#2E8B2E", $"{World.ClinicHeavy(n)}%")}";
        /// <summary>
        /// Turns a resource array indexed like Res.Names into words, one entry per positive amount;
        /// null or all-zero input gives "free". Example: {50, 0, 20} yields two entries joined by
        /// ", ", with the zero slot skipped.
        /// </summary>
        static string CostWords(int[] c)
        {
            var v = new List<string>();
            // The loop is bounded by both Res.Count and c.Length, so an array shorter or longer
            // than Res.Count cannot index out of range, and a null array ends it at once.
            for (int i = 0; c != null && i < Res.Count && i < c.Length; i++) if (c[i] > 0) v.Add($"{c[i]} {Res.Names[i].ToLowerInvariant()}");
            return v.Count == 0 ? "free" : string.Join(", ", v);
        }
        /// <summary>
        /// Checks run in order: at home wins; a stopped army is "away" with BattleId 0 and "in a
        /// battle" otherwise; a marching army is "coming home" when Returning, else "marching".
        /// </summary>
        static string Where(World w, WorldArmy a) => w.AtHome(a) ? "in the capital" : !a.Marching ? (a.BattleId == 0 ? "away" : "in a battle") : a.Returning ? "coming home" : "marching";

        /// <summary>A unit portrait with its level. A wounded unit also carries a Heavy / Light ribbon across
        /// the top.</summary>
        static RectTransform Card(Transform box, WoundedUnit wu, float x, float y, float size, bool tag, bool dim = false)
        {
            // The unit may be null; the frame then falls back to type 0 and the label to Lv.0.
            PawnDef d = wu.Unit;
            RectTransform card = Pk.Piece(box, Pk.LineFrame(d != null ? d.Type : 0), x, y, size, size);
            Image face = Pk.Unit(box, d, x + 4, y + 4, size - 8, size - 8);
            if (dim) face.color = new Color(1, 1, 1, 0.45f);
            Pk.Text(box, $"Lv.{(d != null ? d.Level : 0)}", x, y + size - 32, size, 32, 22, Color.white, TextAlignmentOptions.Center, false, true, true);
            // Only the wounded row passes tag true; queue cards pass false and show no ribbon.
            if (tag)
            {
                // The ribbon is drawn after the portrait and level, so it sits on top of them.
                Pk.Piece(box, wu.Heavy ? "Label_Tapered_02_Red" : "Label_Tapered_02_Yellow", x - 2, y - 4, 76, 30, "", 0);
                Pk.Text(box, wu.Heavy ? "Heavy" : "Light", x - 2, y - 4, 76, 30, 18, Color.white, TextAlignmentOptions.Center, false, true, false);
            }
            // The frame is returned so callers can hang taps and tips on it and read its sibling
            // index.
            return card;
        }

        /// <summary>
        /// Rebuilds the whole popup on every call, top to bottom: header and upgrade strip, the
        /// wounded picker, the troop chooser with the Heal button, the chosen troop's twelve
        /// places, the cost line, then the heal queue. Page and troop choices live in the popup's
        /// state and the picks in the static set, so a redraw rebuilds from them.
        /// </summary>
        static void Draw(Popup p, int cell)
        {
            RectTransform box = p.Box;
            int me = Pk.Me;
            World w = Pk.W;
            Realm r = w.RealmOf(me);
            // Without a realm for the player nothing past the frame is drawn.
            if (r == null) return;
            // level is this building's own level and feeds only the headline; clinic, cap and qcap
            // come from the player's whole realm.
            int level = w.Buildings[cell].Level;
            int clinic = w.ClinicLevel(me);
            int discount = World.DrillDiscount(clinic);
            int cap = w.ClinicRoom(me);
            int qcap = w.HealPlaces(me);

            // --- header pitch: what the Clinic does ---
            string headline =
                $"heals the wounded back into your troops  ·  holds <b>{Pk.C("#341B19", World.ClinicBeds(level).ToString())}</b>  ·  healing time "
              + $"<b>{Pk.C("#2E8B2E", $"−{World.DrillDiscount(level)}%")}</b>  ·  heavy wounds <b>{Pk.C("#2E8B2E", $"{World.ClinicHeavy(level)}%")}</b>";
            BuildingPopups.Header(p, cell, headline, new[] { Res.Food, Res.Gold },
                "Healing in its queue is cancelled and paid back: those soldiers go back to the wounded.");
            BuildingPopups.UpgradeStrip(p, cell, Gain, 130, 92);

            // --- the wounded, all of them ---
            selected.RemoveWhere(x => !r.Wounded.Contains(x));
            // A cap of 0 is never full. Example: cap 20 with 20 wounded shows a red "20/20" and
            // the warning.
            bool full = cap > 0 && !(r.Wounded.Count < cap);
            Pk.Text(box, $"Wounded {Pk.C("#8B5C45", "·  " + Pk.C(full ? "#C83A3A" : "#341B19", $"{r.Wounded.Count}/{cap}") + (full ? " full: one more who falls dies" : "") + "  ·  tap to select (again to unselect)")}",
                44, 236, 1100, 40, 30, null, TextAlignmentOptions.Left, false, false, false);
            // All toggles: if every wounded unit is already picked it clears the picks, otherwise
            // it picks them all. With 3 wounded and 2 picked, one tap picks all 3, a second tap
            // picks none.
            Pk.Button(box, "Button_02_Blue", "All", 1340, 232, 160, 48, () =>
            {
                // With no wounded there is nothing to pick, so it only warns and leaves the picks
                // as they are.
                if (r.Wounded.Count == 0) { p.Toast("No wounded unit here", true); return; }
                bool every = r.Wounded.TrueForAll(x => selected.Contains(x));
                selected.Clear();
                if (!every) foreach (WoundedUnit x in r.Wounded) selected.Add(x);
                p.Redraw();
            }, false, null, "Select every wounded unit", 24);
            // Ceiling division with a floor of one page: 23 wounded gives (23 + 10) / 11 = 3
            // pages, and 0 wounded still gives 1.
            int pages = Mathf.Max(1, (r.Wounded.Count + Shown - 1) / Shown);
            // The stored page is clamped because the wounded list may have shrunk since it was
            // saved.
            int page = Mathf.Clamp(p.Get("page", 0), 0, pages - 1);
            if (pages > 1)
            {
                // Both arrows wrap: Prev on page 0 goes to the last page, Next on the last goes to
                // page 0.
                Pk.Button(box, "ArrowButton_01_Prev", "", 1200, 232, 48, 48, () => p.Set("page", (page - 1 + pages) % pages), false, null, "Earlier wounded");
                Pk.Text(box, $"{page + 1}/{pages}", 1250, 232, 40, 48, 22, Pk.Soft, TextAlignmentOptions.Center, false, false, true);
                Pk.Button(box, "ArrowButton_01_Next", "", 1292, 232, 48, 48, () => p.Set("page", (page + 1) % pages), false, null, "More wounded");
            }
            if (r.Wounded.Count == 0)
                Pk.Text(box, clinic == 0 ? "The Clinic takes in the wounded once it is built" : "No wounded unit here  ·  units who fall in battle may come back here",
                    50, 312, 1300, 60, 26, Pk.Soft, TextAlignmentOptions.Left, false, false, false);
            for (int i = 0; i < Shown; i++)
            {
                // i places the card within the page; idx is its position in r.Wounded.
                int idx = page * Shown + i;
                if (idx >= r.Wounded.Count) break;
                WoundedUnit wu = r.Wounded[idx];
                float x = 40 + i * 128, y = 288;
                bool picked = selected.Contains(wu);
                RectTransform card = Card(box, wu, x + 6, y + 6, 112, true);
                // Giving the yellow frame the card's sibling index inserts it just before the
                // card, so it renders behind the card, its portrait and its texts.
                if (picked) Pk.Piece(box, "ItemFrame_01_Normal_Yellow", x, y, 124, 124).SetSiblingIndex(card.GetSiblingIndex());
                Pk.Tap(card, () =>
                {
                    // Remove returns false when the unit was not picked, so a single tap toggles
                    // it.
                    if (!selected.Remove(wu)) selected.Add(wu);
                    p.Redraw();
                });
                int lv = wu.Unit?.Level ?? 0;
                // A heavy wound shows the level before the wound as lv + 1.
                Pk.Tip(card, $"{wu.Unit?.Name} Lv.{lv}{(wu.Heavy ? $" · heavy wound: lost a level (was Lv.{lv + 1})" : " · light wound")} · heal {CostWords(World.HealCost(wu.Unit))}, {Pk.Clock(w.HealSeconds(me, wu.Unit) * 1000)}");
            }

            // --- the troop the healed unit joins: one troop at a time through the "<" ">" ---
            List<WorldArmy> all = w.Armies.FindAll(a => a.Owner == me), troops = all.FindAll(a => w.AtHome(a)),
                away = all.FindAll(a => !w.AtHome(a));
            // A "new troop" choice is offered when no troop is at home, or when every troop at
            // home already holds World.MaxUnits.
            bool canAdd = troops.Count == 0 || !troops.Exists(a => a.Troops.Count < World.MaxUnits);
            // The new-troop choice, when offered, is the last index, troops.Count.
            int count = troops.Count + (canAdd ? 1 : 0);
            // The saved choice is an army id, -1 for "a new troop"; with nothing saved, 0 matches
            // only an army whose id is 0.
            int tid = p.Get("troop", 0);
            int ti = troops.FindIndex(a => a.Id == tid);
            if (ti < 0 && tid == -1 && canAdd) ti = troops.Count;                 // picked "a new troop"
            // With no valid saved choice, the first home troop with room is shown; failing that,
            // the first troop when troops exist and no new troop is offered, otherwise the
            // new-troop slot.
            if (ti < 0)
            {
                ti = troops.FindIndex(a => a.Troops.Count < World.MaxUnits);                  // else the first troop with room
                if (ti < 0) ti = troops.Count > 0 && !canAdd ? 0 : troops.Count;
            }
            WorldArmy shown = ti < troops.Count ? troops[ti] : null;
            int armyId = shown != null ? shown.Id : -1;                           // the wounded need it while queued
            // The resolved id is written back so the next redraw, Step and the Heal handler all
            // start from the troop now shown.
            p.State["troop"] = armyId;
            // Steps wrap over every choice, and index troops.Count maps to -1. Example: 2 troops
            // plus a new one gives count 3; Next from index 2 lands on 0 and stores troops[0].Id.
            // With a single choice it does nothing.
            void Step(int d) { if (count > 1) p.Set("troop", (ti + d + count) % count < troops.Count ? troops[(ti + d + count) % count].Id : -1); }

            int headed = 0;
            // For a new troop armyId is -1, so this counts jobs queued for a new troop.
            foreach (HealJob j in r.HealQueue) if (j.Army == armyId) headed++;    // already on the way to this troop
            int have = shown != null ? shown.Troops.Count : 0;
            // Room is free places minus units already queued for this troop; a new troop gets full
            // room only if HealRoom allows one. Example: 9 units, 2 headed, MaxUnits 12 gives room
            // 1.
            int room = shown != null ? World.MaxUnits - have - headed : w.HealRoom(me) ? World.MaxUnits - headed : 0;

            List<int> sel = new List<int>();
            // sel holds indices into r.Wounded in list order, not tap order; Heal later sends them
            // as the command's index.
            for (int i = 0; i < r.Wounded.Count; i++) if (selected.Contains(r.Wounded[i])) sel.Add(i);
            int n = sel.Count;

            Pk.Text(box, "Join", 44, 452, 120, 50, 30, null, TextAlignmentOptions.Left, false, false, false);
            Pk.Button(box, "ArrowButton_01_Prev", "", 150, 446, 64, 64, () => Step(-1), false, null, "Previous troop");
            Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Ivory", 222, 446, 620, 64);
            Pk.Text(box, shown != null ? $"{BuildingPopups.TroopName(shown)}  ·  {Pk.C("#8B5C45", Where(w, shown))}  ·  {ti + 1}/{count}" : $"A new troop  ·  {Pk.C("#8B5C45", "in the capital")}  ·  {ti + 1}/{count}",
                240, 446, 590, 64, 27, Pk.Ink, TextAlignmentOptions.Center, false, false, false);
            Pk.Button(box, "ArrowButton_01_Next", "", 850, 446, 64, 64, () => Step(1), false, null, "Next troop");
            Pk.Text(box, $"{Pk.C(room <= 0 ? "#C83A3A" : have == World.MaxUnits ? "#2E8B2E" : "#341B19", $"{have}/12")} units" + (headed > 0 ? $"  ·  {Pk.C("#2F6FD0", $"{headed} healing")}" : ""), 930, 450, 320, 56, 28, null, TextAlignmentOptions.Left, false, false, false);

            int queueRoom = qcap - r.HealQueue.Count;
            // Example: 5 selected, room 3, 4 free queue places gives will = 3.
            int will = Mathf.Min(n, Mathf.Min(room, queueRoom));
            // The first blocking reason wins; a non-null gate greys out and disables the button
            // and is passed along as its reason.
            string gate = clinic == 0 ? "The Clinic heals once it is built" : n == 0 ? "No wounded unit selected"
                : room <= 0 ? (shown != null ? $"{BuildingPopups.TroopName(shown)} is full: pick another troop" : $"No room for a new troop: you have {w.MaxArmiesOf(me)} troops already")
                : queueRoom <= 0 ? $"The queue is full ({qcap})" : null;
            int[] pay = new int[Res.Count];
            long heal = 0;
            // Cost and time cover every selected unit, not only the will that fit.
            foreach (int i in sel)
            {
                int[] c = World.HealCost(r.Wounded[i].Unit);
                for (int k = 0; k < Res.Count && k < c.Length; k++) pay[k] += c[k];
                heal += w.HealSeconds(me, r.Wounded[i].Unit) * 1000;
            }
            string into = shown != null ? BuildingPopups.TroopName(shown) : "a new troop";
            // The label shows how many will be queued when any fit, else how many are selected.
            Pk.Button(box, gate != null ? "Button_02_Gray" : "Button_02_Green", n > 0 ? $"Heal ({(will > 0 ? will : n)})" : "Heal", W - 290, 440, 250, 78,
                () => Heal(p, sel, armyId, will, into), gate != null, gate,
                gate == null ? $"Heal into {into}: {CostWords(pay)}, {Pk.Clock(heal)}" : null);

            if (away.Count > 0)
            {
                var bits = new List<string>();
                foreach (WorldArmy a in away) bits.Add($"{BuildingPopups.TroopName(a)} ({Where(w, a)})");
                Pk.Text(box, $"Not here: {string.Join(", ", bits)}: the healed join a troop at home", 44, 514, W - 360, 30, 21, Pk.Soft, TextAlignmentOptions.Left, false, false, false);
            }

            // --- the healing track: twelve places across, one unit at a time ---
            const float pitch = 104 + (W - 80 - 12 * 104) / 11;
            float hy = 552;
            // Only this troop's jobs, in queue order, fill the places after its present units.
            List<HealJob> jobs = r.HealQueue.FindAll(j => j.Army == armyId);
            // Each place is filled in order: present units first, then units already healing for
            // this troop, then the selected units, then empty places.
            for (int i = 0; i < World.MaxUnits; i++)
            {
                float x = 40 + i * pitch;
                if (shown != null && i < have)                                      // a unit already in this troop
                {
                    PawnDef d = shown.Troops[i];
                    RectTransform card = Pk.Piece(box, Pk.LineFrame(d.Type), x, hy, 104, 104);
                    Pk.Unit(box, d, x + 4, hy + 4, 96, 96);
                    Pk.Tip(card, $"{d.Name} Lv.{d.Level}");
                }
                else if (i < have + headed && i - have < jobs.Count)                // headed the rest of the way
                {
                    PawnDef d = jobs[i - have].Unit.Unit;
                    RectTransform card = Pk.Piece(box, "ItemFrame_01_Normal_Gray", x, hy, 104, 104);
                    Pk.Unit(box, d, x + 4, hy + 4, 96, 96, true);
                    Pk.Img(box, "Item_Clock_01_Gold", x + 104 - 44, hy + 4, 38, 38, false);
                    Pk.Tip(card, $"{d?.Name} Lv.{d?.Level}: being healed");
                }
                else                                                                // an empty place
                {
                    // s counts empty places from the first free one, so selected units fill them
                    // in order; selected units past the last place are not drawn.
                    int s = i - have - headed;
                    RectTransform card = Pk.Piece(box, "ItemFrame_01_Normal_Gray", x, hy, 104, 104);
                    card.gameObject.AddComponent<CanvasGroup>().alpha = .55f;
                    if (s >= 0 && s < sel.Count)
                    {
                        PawnDef d = r.Wounded[sel[s]].Unit;
                        Pk.Unit(box, d, x + 4, hy + 4, 96, 96, true);
                        Pk.Tip(card, $"{d?.Name} Lv.{d?.Level} joins here once healed");
                    }
                    else Pk.Tip(card, "Room for a healed unit");
                }
            }
            if (n > 0)
            {
                TextMeshProUGUI selectedLabel = Pk.Text(box, $"<b>{n} selected</b>  ·", 44, 664, 300, 46, 28, null, TextAlignmentOptions.Left, false, false, false);
                // The cost row starts after the label's measured width, capped at 300 so a long
                // label cannot push it far right.
                float cx = 44 + Mathf.Min(300, selectedLabel.preferredWidth + 12);
                RectTransform costRow = Pk.Cost(box, pay, cx, 664, 46, 28, r, heal);
                if (discount > 0)  // the Clinic's discount off the healing time
                {
                    // The discount note goes inside the cost row and is sized to its own text
                    // width without wrapping.
                    TextMeshProUGUI disc = Gui.Text(costRow, Pk.C("#2E8B2E", $"(−{discount}%)"), 28, Pk.Ink, TextAlignmentOptions.Left, false, false);
                    disc.textWrappingMode = TextWrappingModes.NoWrap;
                    Ui.Size(disc, disc.preferredWidth + 8, 46);
                }
            }
            else Pk.Text(box, "Select wounded units above, pick the troop they join, then Heal", 44, 664, W - 360, 46, 28, Pk.Soft, TextAlignmentOptions.Left, false, false, false);

            Pk.Text(box, $"Healing {Pk.C("#8B5C45", $"·  {r.HealQueue.Count}/{qcap}  ·  one unit at a time  ·  the red X calls it off (all paid back, back to the wounded)")}", 44, 712, 1000, 40, 28, null, TextAlignmentOptions.Left, false, false, false);
            // The head job adds only its remaining time, clamped at 0 once past; every later job
            // adds its full time. Example: 40 s left on the first and two more of 60 s each gives
            // 160 s.
            long total = 0;
            for (int i = 0; i < r.HealQueue.Count; i++)
            {
                HealJob j = r.HealQueue[i];
                long each = w.HealSeconds(me, j.Unit.Unit) * 1000;
                total += i == 0 ? System.Math.Max(0, r.HealReadyMs - w.TimeMs) : each;
            }
            // Only the first ten jobs get cards; any further ones appear only as the "+N more"
            // count.
            for (int i = 0; i < 10; i++)
            {
                float x = 40 + i * 144 + 4, y = 764;
                if (i >= r.HealQueue.Count)
                {
                    RectTransform empty = Pk.Piece(box, "ItemFrame_01_Normal_Gray", x, y, 124, 124);
                    empty.gameObject.AddComponent<CanvasGroup>().alpha = .35f;
                    continue;
                }
                HealJob j = r.HealQueue[i];
                // Jobs aimed at a new troop (-1), or at an army no longer found, are labelled
                // "new".
                WorldArmy a = j.Army >= 0 ? w.Armies.Find(h => h.Id == j.Army) : null;
                long sec = w.HealSeconds(me, j.Unit.Unit) * 1000;
                RectTransform card = Card(box, j.Unit, x, y, 124, false);
                // T numbers are 1-based positions in the player's full army list, whether at home
                // or away.
                Pk.Text(box, a != null ? $"T{all.IndexOf(a) + 1}" : "new", x + 8, y + 4, 60, 32, 24, Color.white, TextAlignmentOptions.Left, false, true, true);
                string un = j.Unit.Unit?.Name ?? "Unit";
                int ul = j.Unit.Unit?.Level ?? 0;
                Pk.Tip(card, $"{un} Lv.{ul} for {(a != null ? BuildingPopups.TroopName(a) : "a troop at home")}, {Pk.Clock(sec)}");
                // The loop variable is shared by every lambda, so each Call-off button captures
                // its own copy of the index.
                int at = i;
                Pk.Button(box, "Button_Close_Circle_01", "", x + 124 - 34, y - 8, 42, 42,
                    () => p.Do(new Command { Kind = CommandKind.CancelHeal, A = at }, $"Called off: {un} Lv.{ul} back to the wounded  ·  paid back"),
                    false, null, "Call off: refunds " + CostWords(j.Paid));
                // Only the head of the queue is in progress: the bar fills as rem shrinks, and
                // Max(1, sec) keeps a zero-length heal from dividing by zero.
                if (i == 0)
                {
                    long rem = System.Math.Max(0, r.HealReadyMs - w.TimeMs);
                    Pk.Bar(box, "Slider_01_Green", x, y + 124 + 4, 124, 30, 1f - Mathf.Clamp01(rem / Mathf.Max(1f, sec)), Pk.Clock(rem));
                }
                else Pk.Text(box, $"{Pk.Clock(sec)}", x, y + 124 + 2, 124, 30, 22, Pk.Soft, TextAlignmentOptions.Center, false, false, true);
            }
            if (r.HealQueue.Count > 10)
                Pk.Text(box, $"+{r.HealQueue.Count - 10} more", W - 200, 756, 160, 30, 22, Pk.Soft, TextAlignmentOptions.Right, false, false, false);
            // the time until every queued unit is healed, end to end
            if (r.HealQueue.Count > 0) Pk.Text(box, $"All {r.HealQueue.Count} healed in {Pk.C("#2F6FD0", Pk.Clock(total))}", W - 520, 712, 480, 40, 28, Pk.Ink, TextAlignmentOptions.Right, false, false, false);
            else Pk.Text(box, "No unit is being healed", W - 520, 712, 480, 40, 28, Pk.Soft, TextAlignmentOptions.Right, false, false, false);
        }

        /// <summary>Heals the picked wounded units into the picked troop, one unit at a time.</summary>
        static void Heal(Popup p, List<int> sel, int armyId, int will, string into)
        {
            World w = Pk.W;
            int me = Pk.Me;
            Realm r = w.RealmOf(me);
            // will arrives from Draw already capped by selection, room and queue places; 0 or less
            // means nothing to queue.
            if (r == null || will <= 0) return;
            var take = sel.GetRange(0, Mathf.Min(will, sel.Count));
            var done = new List<WoundedUnit>();
            // The units are captured before any command runs, because successful heals shift the
            // indices of the ones after them.
            foreach (int i in take) done.Add(r.Wounded[i]);
            int queued = 0;
            string why = null;
            // Example: with indices 2 and 5, healing index 5 first leaves index 2 pointing at the
            // same unit.
            for (int k = take.Count - 1; k >= 0; k--)                  // so the removals do not shift the others
            {
                string e = WorldSession.Do(new Command { Kind = CommandKind.Heal, Player = me, A = take[k], B = armyId });
                // A refused command keeps its reason and moves on to the rest; its unit stays
                // selected.
                if (e != null) { why = e; continue; }
                selected.Remove(done[k]);
                queued++;
            }
            // left counts picks still standing, both refused ones and those beyond will.
            int left = selected.Count;
            // When no pick is left, the first wounded unit that was not just queued is
            // preselected, so repeated Heal taps walk down the list.
            if (left == 0) foreach (WoundedUnit x in r.Wounded) if (!done.Contains(x)) { selected.Add(x); break; }
            if (queued == 0) p.Toast($"Can't: {why ?? "nothing to heal"}", true);
            else p.Toast($"{queued} healing for {into}" + (left > 0 ? $"  ·  {left} not queued ({why ?? "no room"})" : ""), false);
            // The redraw picks up the new queue and the changed selection.
            p.Redraw();
        }
    }
}
