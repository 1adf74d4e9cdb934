/*
 * Draws the Drill Ground popup. The player picks one of their troops at home, selects its hero and
 * unit slots, and queues them for training. Below that it lists the realm's drill queue with
 * cancel buttons and the remaining time. Selection lives in the popup's State: the "troop" key
 * holds the chosen troop and "s:"-prefixed keys hold the selected slots. Draw rebuilds everything
 * from that state and the World on each pass, and drops selections the rules no longer allow.
 * WhyNot gates taps and the All button, PriceOf feeds tooltips and the summed cost, and Train
 * sends one command per selected slot before asking for a redraw.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Ixtera.Sim;

namespace Ixtera.View {
    /// <summary>Drill Ground popup: everything the server changes about a unit/hero training.</summary>
    public static class DrillPopup {
        /// <summary>
        /// Popup width, used here only to right-align the "+N more" queue label (W - 200).
        /// </summary>
        const float W = 1560f;

        /// <summary>Host hook: aim a troop's march (same one-at-a-time mode as a field army).</summary>
        public static System.Action<WorldArmy> OnMarch;

        /// <summary>
        /// Draw stays unreachable until this hooks it to the Drill Ground building.
        /// </summary>
        public static void Register() {
            BuildingPopups.Register(World.DrillGround, Draw);
        }

        // Popup state: "troop" (troop id), "s:h" (hero), "s:0".."s:11" (units).
        const string HeroKey = "s:h";
        /// <summary>
        /// Slot k of the troop's unit list maps to a key such as UnitKey(3) = "s:3".
        /// </summary>
        static string UnitKey(int k) => "s:" + k;

        /// <summary>Clear the whole "will be trained" selection (hero + unit slots).</summary>
        static void ClearSelection(Popup p) {
            // Keys are gathered first and removed afterwards, because removing entries while
            // enumerating the same collection would break the enumeration; the "troop" key
            // survives since it lacks the "s:" prefix.
            var gone = new System.Collections.Generic.List<string>();
            foreach (var s in p.State) if (s.Key.StartsWith("s:")) gone.Add(s.Key);
            foreach (var k in gone) p.State.Remove(k);
        }

        /// <summary>
        /// A slot counts as selected only when its state value is exactly 1; unselecting stores 0
        /// rather than removing the key.
        /// </summary>
        static bool On(Popup p, string key) => p.Get(key) == 1;

        /// <summary>
        /// Upgrade-strip text for Drill Ground level n. If the cap rises from n-1 to n, it names
        /// the new cap. If the cap is already Jobs.MaxLevel, it says that. Otherwise it names the
        /// next cap and the level that reaches it: with cap 3 unchanged, "Lv.4 at Lv." +
        /// min(DrillTop, 8). The discount is appended in green.
        /// </summary>
        static string Gain(int n) {
            int to = World.TrainCap(n), now = World.TrainCap(n - 1);
            string a = to > now ? "units train to Lv." + to
                     : to >= Jobs.MaxLevel ? "units train to Lv." + Jobs.MaxLevel
                     : "units train to Lv." + (to + 1) + " at Lv." + Mathf.Min(World.DrillTop, 2 * (to + 1));
            return a + "  ·  training time " + Pk.C("#2E8B2E", "−" + World.DrillDiscount(n) + "%");
        }

        /// <summary>
        /// Hero level comes from XP through HeroKit.LevelFor; it is 0 when the troop or its hero is
        /// null.
        /// </summary>
        static int HeroLevel(WorldArmy a) => a?.Hero != null ? HeroKit.LevelFor(a.Hero.Xp) : 0;

        /// <summary>
        /// Prefers the saved portrait's name, then the Heroes entry's name, then "Hero" when either
        /// lookup yields null; a null loadout reads "a hero".
        /// </summary>
        static string HeroName(HeroLoadout h) =>
            h == null ? "a hero" : h.PortraitId != 0 ? HeroKit.GetPortrait(h.PortraitId)?.Name ?? "Hero" : Heroes.Get(h.HeroId)?.Name ?? "Hero";

        /// <summary>A hero's own picture (his portrait, like every list in the game), his
        /// herald art if he has no saved portrait, or the token if he is gone.</summary>
        static void HeroPic(Transform parent, HeroLoadout h, int heroId, float x, float y, float w, float hh, bool dim = false) {
            // The fallback chain runs: portrait image by id, then HeroStage.Bust if that image
            // came up disabled, then the unit art for the loadout's HeroId, or heroId when the
            // loadout is null.
            int portraitId = h != null ? h.PortraitId : 0;
            Image pic = null;
            if (portraitId != 0) {
                pic = Pk.Img(parent, "portrait_" + portraitId, x, y, w, hh, false);
                if (!pic.enabled) {
                    var bust = HeroStage.Bust(portraitId);
                    if (bust != null) { pic.sprite = bust; pic.enabled = true; }
                }
                // An image still disabled after both tries is destroyed, so no blank object is
                // left under the fallback art.
                if (!pic.enabled) { Object.Destroy(pic.gameObject); pic = null; }
            }
            if (pic == null) pic = Pk.Unit(parent, Heroes.Get(h != null ? h.HeroId : heroId), x, y, w, hh, false);
            if (dim) pic.color = new Color(1, 1, 1, 0.45f);
        }

        /// <summary>The job a soldier takes at level 1, if this realm has unlocked one
        /// (0 = none: the basic troop needs a job level at a Barracks first).</summary>
        static int JobFor(Realm r, PawnDef u) {
            // Only a level-0 basic troop takes a job. The result is the first unlocked job in
            // r.Unlocked whose basic troop is this unit.
            if (u.Level != 0 || !Jobs.IsBasic(u.Id)) return 0;
            foreach (int k in r.Unlocked) if (Jobs.BasicOf(k) == u.Id) return k;
            return 0;
        }

        /// <summary>The level this unit trains to.</summary>
        static int ToLevel(PawnDef u) {
            // A level-0 basic unit goes to 1, and everything else goes up by one: level 4 trains
            // to 5.
            return u.Level == 0 && Jobs.IsBasic(u.Id) ? 1 : u.Level + 1;
        }

        /// <summary>Why this unit ("unit = k") or the hero (-1) can't train now.</summary>
        static string WhyNot(World w, Realm r, WorldArmy t, int k, int top) {
            // Returns null when training is allowed, otherwise the first failing reason. The queue
            // check comes before the level checks, so a queued slot always reports being queued.
            int me = Pk.Me;
            if (k < 0) {
                if (t.Hero == null) return "No hero leads this troop: recruit one at the Altar of Heroes";
                int lv = HeroLevel(t);
                if (w.DrillOrderOf(me, t.Id, -1) >= 0) return HeroName(t.Hero) + " Lv." + lv + " is already in the queue";
                if (lv >= HeroKit.MaxLevel) return "Already the top level (" + HeroKit.MaxLevel + ")";
                // Heroes are also held to the realm's unit cap top, not only to HeroKit.MaxLevel.
                if (lv >= top) return "Lv." + lv + " is the top here: units train to Lv." + top;
                return null;
            }
            var u = t.Troops[k];
            if (w.DrillOrderOf(me, t.Id, k) >= 0) return u.Name + " Lv." + u.Level + " is already in the queue";
            // Units failing Jobs.NewScale, or typed as Hero, are refused outright.
            if (!Jobs.NewScale(u.Id) || u.Type == PawnType.Hero) return u.Name + " can't train";
            if (u.Level >= Jobs.MaxLevel) return "Already the top level (" + Jobs.MaxLevel + ")";
            // Level-0 basic units skip the cap check, because they train to Lv.1 by taking a job;
            // the next check requires that job to be unlocked.
            if (u.Level >= top && (u.Level != 0 || !Jobs.IsBasic(u.Id))) return "Lv." + u.Level + " is the top here: units train to Lv." + top;
            if (u.Level == 0 && Jobs.IsBasic(u.Id) && JobFor(r, u) == 0)
                return "A " + u.Name + " takes a job at Lv.1: pick one of its line in a Barracks job slot";
            return null;
        }

        /// <summary>Upgrade price + build time of what it will learn (level up by level up).</summary>
        static int[] PriceOf(World w, WorldArmy t, int k, out long ms) {
            // A hero is priced at its current level lv, while units are priced and timed at their
            // target level from ToLevel. Seconds become milliseconds as long.
            if (k < 0) {
                int lv = HeroLevel(t); ms = w.HeroTrainSeconds(Pk.Me, lv) * 1000L;
                return World.TrainCost(lv);
            }
            int from = ToLevel(t.Troops[k]);
            ms = w.TrainLevelSeconds(Pk.Me, from) * 1000L;
            return World.TrainLevelCost(from);
        }

        static string CostWords(int[] c) {
            var s = new List<string>();
            // The loop stops at the shorter of Res.Count and the array, and skips zero or negative
            // amounts. A null array or all zeros reads "free".
            for (int i = 0; c != null && i < Res.Count && i < c.Length; i++)
                if (c[i] > 0) s.Add(c[i] + " " + Res.Names[i].ToLowerInvariant());
            return s.Count > 0 ? string.Join(", ", s) : "free";
        }

        static string Where(World w, WorldArmy a) {
            if (w.AtHome(a)) return "in the capital";
            // Home wins over everything else. A marching troop reads "coming home" when it is
            // returning, and an idle one reads "in a battle" only with a nonzero BattleId.
            return a.Marching ? (a.Returning ? "coming home" : "marching") : (a.BattleId != 0 ? "in a battle" : "away");
        }

        static void Draw(Popup p, int cell) {
            var w = Pk.W; RectTransform box = p.Box;
            // Without a realm for the local player nothing is drawn.
            int me = Pk.Me; var r = w.RealmOf(me); if (r == null) return;
            // top caps unit levels for WhyNot and the labels; disc is the percent cut from
            // training time at the current Drill Ground level.
            int top = w.MaxUnitLevel(me);
            int disc = World.DrillDiscount(w.DrillLevel(me));
            BuildingPopups.Header(p, cell, "trains your units and heroes up a level  ·  they train to <b>"
                                             + Pk.C("#341B19", "Lv." + top) + "</b>  ·  training time <b>" + Pk.C("#2E8B2E", "−" + disc + "%") + "</b>",
                new[] { Res.Food, Res.Gold, Res.Books }, "Training in its queue is cancelled and paid back.", "Your troops and their levels stay.");
            BuildingPopups.UpgradeStrip(p, cell, Gain, 130f, 92f);

            // The troop that trains: one of yours at home.
            var troops = w.Armies.FindAll(a => a.Owner == me);
            var home = troops.FindAll(a => w.AtHome(a));
            var away = troops.FindAll(a => !w.AtHome(a));
            int tid = p.Get("troop");
            // The saved troop is used only while it is still at home; otherwise the first troop at
            // home is used, or none.
            var t = home.Find(a => a.Id == tid) ?? (home.Count > 0 ? home[0] : null);
            // ti is t's position among home troops and drives the "i/N" label and the arrows; it
            // is 0 with no troop.
            int ti = t != null ? home.IndexOf(t) : 0;
            // Slot selections belong to one troop, so switching troops (including a silent switch
            // when the saved troop left home) clears them. State is written directly, and this
            // pass keeps drawing t.
            if (t != null && t.Id != tid) { ClearSelection(p); p.State["troop"] = t.Id; }
            // A troop with a unit in the drill queue cannot march; this disables the March button.
            bool busy = t != null && w.InDrill(me, t.Id);
            Pk.Text(box, "Troop", 44, 244, 120, 50, 30, null, TextAlignmentOptions.Left, false);
            Pk.Button(box, "ArrowButton_01_Prev", "", 150, 238, 64, 64, () => {
                if (home.Count == 0) return;
                ClearSelection(p);      // each troop has its own heroes and units
                // The index wraps backwards: ti = 0 with 3 troops at home selects index (0 - 1 +
                // 3) % 3 = 2.
                p.Set("troop", home[(ti - 1 + home.Count) % home.Count].Id);
            }, false, null, "Previous troop");
            Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Ivory", 222, 238, 620, 64);
            Pk.Text(box, t == null
                    ? "No troop at home: a troop trains only at home"
                    : BuildingPopups.TroopName(t) + "  ·  " + t.Troops.Count + " units  ·  " + Pk.C("#8B5C45", Where(w, t)) + "  ·  " + (ti + 1) + "/" + home.Count,
                240, 238, 590, 64, 27, Pk.Ink, TextAlignmentOptions.Center, false);
            Pk.Button(box, "ArrowButton_01_Next", "", 850, 238, 64, 64, () => {
                if (home.Count == 0) return;
                ClearSelection(p);
                p.Set("troop", home[(ti + 1) % home.Count].Id);
            }, false, null, "Next troop");
            // While a unit trains the troop stays home, so March is disabled.
            if (t != null) {
                if (busy) {
                    Pk.Piece(box, "Label_Tapered_02_Red", 934, 246, 330, 50, "");
                    Pk.Text(box, "Training · stays home", 934, 246, 330, 50, 24, Color.white, TextAlignmentOptions.Center, false, true);
                } else {
                    Pk.Text(box, "Ready to march", 934, 246, 330, 50, 26, Pk.Green, TextAlignmentOptions.Left, false);
                }
                // Captured so the March callback keeps this troop.
                var troop = t;
                Pk.Button(box, busy ? "Button_02_Gray" : "Button_02_Blue", "March", 1270, 236, 250, 70,
                    () => {
                        // With a host hook the popup closes and the host takes over; without one,
                        // the player is told how to march from the map.
                        if (OnMarch != null) { p.Close(); OnMarch(troop); return; }
                        p.Toast(BuildingPopups.TroopName(troop) + ": tap it on the map, then where it marches");
                    }, busy,
                    BuildingPopups.TroopName(t) + " has a unit training: it stays until the training ends or is called off",
                    busy ? null : "Send " + BuildingPopups.TroopName(t) + " out");
            }
            // Troops not at home are only listed with where they are, since training needs the
            // troop at home.
            if (away.Count > 0) {
                var why = new List<string>();
                foreach (var a in away) why.Add(BuildingPopups.TroopName(a) + " (" + Where(w, a) + ")");
                Pk.Text(box, "Not here: " + string.Join(", ", why) + ": a troop trains only at home", 44, 308, 1200, 34, 22, Pk.Soft, TextAlignmentOptions.Left, false);
            }

            // The troop picks: one slot per unit (plus the hero). Tap to pick; train many at once.
            float g = 32f / 3f;
            // The hero sits at x0 and unit slot k at x0 + (k + 1) * (pick + g); slot 0 lands at 40
            // + 114.67 ≈ 154.67.
            const float x0 = 40, y0 = 350, pick = 104;
            if (t != null) {
                // drop whoever the rules changed their mind about (left over, is now max, got on a job)
                if (On(p, HeroKey) && WhyNot(w, r, t, -1, top) != null) p.State.Remove(HeroKey);
                // Selections that became invalid are pruned before drawing: indices past the
                // troop's size, or slots WhyNot now refuses. This keeps frames, totals and the
                // Train count consistent.
                for (int k = 0; k < World.MaxUnits; k++)
                    if (On(p, UnitKey(k)) && (k >= t.Troops.Count || WhyNot(w, r, t, k, top) != null)) p.State.Remove(UnitKey(k));
            }
            // first, the hero
            {
                // The hero slot is drawn first. With no hero, a faded placeholder explains how to
                // get one.
                var h = t?.Hero;
                if (h == null) {
                    var frame = Pk.Piece(box, "ItemFrame_01_Normal_Gray", x0, y0, pick, pick);
                    frame.gameObject.AddComponent<CanvasGroup>().alpha = 0.45f;
                    Pk.Text(box, "No hero", x0, y0 + 30, pick, 40, 20, Pk.Soft, TextAlignmentOptions.Center, false);
                    Pk.Tip(frame, "No hero leads this troop: recruit one at the Altar of Heroes");
                } else {
                    int hlv = HeroLevel(t);
                    bool inQ = w.DrillOrderOf(me, t.Id, -1) >= 0;
                    bool on = On(p, HeroKey);
                    var why = WhyNot(w, r, t, -1, top);
                    // The frame goes gray when the hero is queued or blocked at the cap; blocked
                    // for other reasons it stays yellow.
                    var frame = Pk.Piece(box, inQ || (why != null && hlv >= top) ? "ItemFrame_01_Normal_Gray" : "ItemFrame_01_Normal_Yellow", x0, y0, pick, pick);
                    // The selection halo takes the frame's sibling index, pushing the frame after
                    // it, so the halo draws behind the frame.
                    if (on) Pk.Piece(box, "ItemFrame_01_Normal_Yellow", x0 - 8, y0 - 8, pick + 16, pick + 16).SetSiblingIndex(frame.GetSiblingIndex());
                    HeroPic(box, h, h.HeroId, x0 + 4, y0 + 4, pick - 8, pick - 8, inQ);
                    Pk.Text(box, "Lv." + hlv, x0, y0 + pick - 32, pick, 32, 22, Color.white, TextAlignmentOptions.Center, false, true, true);
                    Pk.Piece(box, "Label_Tapered_02_Yellow", x0 + 10, y0 - 16, pick - 20, 26, "");
                    Pk.Text(box, "HERO", x0 + 10, y0 - 16, pick - 20, 26, 16, Color.white, TextAlignmentOptions.Center, false, true);
                    if (inQ) Pk.Img(box, "Item_Clock_01_Gold", x0 + pick - 40f, y0 + 6f, 36, 36, false);
                    // A blocked slot shows its reason instead of selecting, but a selected slot
                    // can always be unselected.
                    Pk.Tap(frame, () => {
                        if (why != null && !on) { p.Toast(why, true); return; }
                        p.Set(HeroKey, on ? 0 : 1);
                    });
                    // The hero's cost is looked up at its current level, matching PriceOf.
                    var cost = World.TrainCost(hlv);
                    // The job's display name is read from its level-1 entry.
                    var jobName = h.Job != 0 ? PawnTable.Get(h.Job, 1)?.Name : null;
                    Pk.Tip(frame, why ?? (on ? HeroName(h) + " Lv." + hlv + ": selected (tap to unselect)"
                        : "Hero " + HeroName(h) + (jobName != null ? " (" + jobName + ")" : "") + " Lv." + hlv + " → " + (hlv + 1) + ": "
                          + CostWords(cost) + ", " + Pk.Clock(w.HeroTrainSeconds(me, hlv) * 1000L)));
                }
            }
            for (int k = 0; k < World.MaxUnits; k++) {
                float x = x0 + (k + 1) * (pick + g), y = y0;
                // Missing troops and slots past the unit count get faded empty frames.
                if (t == null || k >= t.Troops.Count) {
                    var frame = Pk.Piece(box, "ItemFrame_01_Normal_Gray", x, y, pick, pick);
                    frame.gameObject.AddComponent<CanvasGroup>().alpha = 0.3f;
                } else {
                    var u = t.Troops[k];
                    // The loop variable k is shared by every iteration, so this copy gives each
                    // tap callback its own slot index.
                    int unit = k;
                    int inQ = w.DrillOrderOf(me, t.Id, k);
                    var why = WhyNot(w, r, t, k, top);
                    bool on = On(p, UnitKey(k));
                    // Uses the same cap rule as WhyNot, so a level-0 basic unit is never shown at
                    // max.
                    bool atMax = u.Level >= top && (u.Level != 0 || !Jobs.IsBasic(u.Id));
                    var frame = Pk.Piece(box, inQ >= 0 || (why != null && atMax) ? "ItemFrame_01_Normal_Gray" : Pk.LineFrame(u.Type), x, y, pick, pick);
                    if (on) Pk.Piece(box, "ItemFrame_01_Normal_Yellow", x - 8, y - 8, pick + 16, pick + 16).SetSiblingIndex(frame.GetSiblingIndex());
                    var pic = Pk.Unit(box, u, x + 4, y + 4, pick - 8, pick - 8, false);
                    if (inQ >= 0) pic.color = new Color(1, 1, 1, 0.45f);
                    Pk.Text(box, "Lv." + u.Level, x, y + pick - 32, pick, 32, 22, Color.white, TextAlignmentOptions.Center, false, true, true);
                    if (inQ >= 0) {
                        // inQ is the order's index in r.DrillQueue. The arrow label repeats
                        // ToLevel's rule on the queued order's level and kind.
                        var o = r.DrillQueue[inQ];
                        Pk.Img(box, "Item_Clock_01_Gold", x + pick - 44, y + 2, 40, 40, false);
                        Pk.Text(box, "→" + (o.Level == 0 && Jobs.IsBasic(o.Kind) ? 1 : o.Level + 1), x + 2, y + 2, 60, 34, 24, Color.white, TextAlignmentOptions.Left, false, true, true);
                    }
                    Pk.Tap(frame, () => {
                        if (why != null && !on) { p.Toast(why, true); return; }
                        p.Set(UnitKey(unit), on ? 0 : 1);
                    });
                    var price = PriceOf(w, t, k, out long tms);
                    Pk.Tip(frame, why ?? (on ? u.Name + " Lv." + u.Level + ": selected (tap to unselect)"
                        : u.Name + " Lv." + u.Level + " → " + ToLevel(u) + ": " + CostWords(price) + ", " + Pk.Clock(tms)));
                }
            }

            // sel holds -1 for the hero first, then unit indices in ascending order; Train
            // processes them in that order.
            var sel = new List<int>();
            if (t != null) {
                if (On(p, HeroKey)) sel.Add(-1);
                for (int k = 0; k < t.Troops.Count; k++) if (On(p, UnitKey(k))) sel.Add(k);
            }
            int n = sel.Count;
            // Costs are summed per resource across all selected slots, and the training times are
            // added together.
            var total = new int[Res.Count]; long trainMs = 0;
            foreach (int k in sel) {
                var c = PriceOf(w, t, k, out long ms);
                for (int i = 0; i < Res.Count && i < c.Length; i++) total[i] += c[i];
                trainMs += ms;
            }
            if (n > 0) {
                var selectedLabel = Pk.Text(box, "<b>" + n + " selected</b>  ·  each one level up  ·", 44, 478, 460, 50, 28);
                // The cost row starts 12 units after the label's text, capped at 460 so it never
                // starts past the label's box.
                float cx = 44 + Mathf.Min(460f, selectedLabel.preferredWidth + 12f);
                var costRow = Pk.Cost(box, total, cx, 478, 50, 28, r, trainMs);
                // The discount note is appended inside the cost row and sized to its text so it
                // does not wrap.
                if (disc > 0) {
                    var pct = Gui.Text(costRow, Pk.C("#2E8B2E", "(−" + disc + "%)"), 28, Pk.Ink, TextAlignmentOptions.Left, false);
                    pct.textWrappingMode = TextWrappingModes.NoWrap;
                    Ui.Size(pct, pct.preferredWidth + 8, 50);
                }
            } else {
                Pk.Text(box, t == null ? "Bring a troop home to train its units"
                    : "Tap the hero or units to select them (only those below Lv." + top + ")",
                    44, 478, 1000, 50, 28, Pk.Soft, TextAlignmentOptions.Left, false);
            }
            int max = w.DrillQueueMax(me);
            // Block reasons are checked in priority order: not built, nothing selected, queue
            // already full. Null enables Train; Train itself also stops at the free queue slots.
            string block = w.DrillLevel(me) == 0 ? "The Drill Ground trains once it is built"
                : n == 0 ? "No hero or unit selected"
                : r.DrillQueue.Count >= max ? "The queue is full (" + max + ")" : null;
            // All acts as a toggle. If every trainable slot is already selected it clears them;
            // otherwise it replaces the selection with exactly the trainable set.
            Pk.Button(box, "Button_02_Blue", "All", 1090, 480, 160, 52, () => {
                if (t == null) { p.Toast("No troop at home", true); return; }
                var all = new List<string>();
                if (t.Hero != null && WhyNot(w, r, t, -1, top) == null) all.Add(HeroKey);
                for (int k = 0; k < t.Troops.Count; k++) if (WhyNot(w, r, t, k, top) == null) all.Add(UnitKey(k));
                if (all.Count == 0) { p.Toast("No unit in this troop can train now", true); return; }
                bool allOn = all.TrueForAll(s => On(p, s));
                ClearSelection(p);
                if (!allOn) foreach (var s in all) p.State[s] = 1;
                p.Redraw();
            }, false, null, "Select the hero and every unit that can train", 24);
            // Captured with sel so the Train callback works on this pass's troop and selection.
            var troopNow = t;
            Pk.Button(box, block != null ? "Button_02_Gray" : "Button_02_Green", n > 0 ? "Train (" + n + ")" : "Train",
                1270, 468, 250, 76,
                () => Train(p, troopNow, sel), block != null, block,
                block == null ? "Train " + n + ": " + CostWords(total) + ", " + Pk.Clock(trainMs) : null);
            Pk.Text(box, "Training " + Pk.C("#8B5C45", "·  " + r.DrillQueue.Count + "/" + max + "  ·  one unit at a time  ·  the red X calls it off (all paid back)"), 44, 556, 1400, 40, 30);

            // Only the first 10 orders are drawn; left accumulates the remaining time of the whole
            // queue.
            float y2 = 610; long left = 0;
            for (int i = 0; i < 10; i++) {
                float x2 = 44 + i * 148f, yy=y2;
                if (i >= r.DrillQueue.Count) { Pk.Piece(box, "ItemFrame_01_Normal_Gray", x2, yy, 128, 128).gameObject.AddComponent<CanvasGroup>().alpha = 0.35f; continue; }
                var o = r.DrillQueue[i];
                // The order's army may no longer exist, in which case its labels fall back to
                // generic text.
                var a = w.Armies.Find(x => x.Id == o.Army);
                bool trainsHero = o.Unit < 0;
                // A hero always goes up one level; units follow the same rule as ToLevel.
                int from = o.Level, to = trainsHero ? o.Level + 1 : (o.Level == 0 && Jobs.IsBasic(o.Kind) ? 1 : o.Level + 1);
                // Hero time is looked up at no less than level 1, unit time at the target level.
                long ms = (trainsHero ? w.HeroTrainSeconds(me, Mathf.Max(1, o.Level)) : w.TrainLevelSeconds(me, to)) * 1000L;
                RectTransform frame;
                string name;
                if (trainsHero) {
                    frame = Pk.Piece(box, "ItemFrame_01_Normal_Yellow", x2, yy, 128, 128);
                    // The army's hero loadout is used only while that hero still matches the
                    // order's kind.
                    var h = a != null && a.Hero != null && a.Hero.HeroId == o.Kind ? a.Hero : null;
                    HeroPic(box, h, o.Kind, x2 + 6, yy + 6, 128 - 12, 128 - 12);
                    name = h != null ? HeroName(h) : Heroes.Get(o.Kind)?.Name ?? "Hero";
                } else {
                    // If no entry exists at the order's level, the level-0 entry is used.
                    var u = PawnTable.Get(o.Kind, Mathf.Max(0, o.Level)) ?? PawnTable.Get(o.Kind, 0);
                    frame = Pk.Piece(box, Pk.LineFrame(u != null ? u.Type : 0), x2, yy, 128, 128);
                    Pk.Unit(box, u, x2 + 6, yy + 6, 128 - 12, 128 - 12, false);
                    name = u?.Name ?? "Unit";
                }
                // T-numbers count from 1 over all the player's troops, not just those at home.
                var who = a != null ? "T" + (troops.IndexOf(a) + 1) : "-";
                Pk.Text(box, who, x2 + 10, yy + 6, 60, 34, 26, Color.white, TextAlignmentOptions.Left, false, true, true);
                Pk.Text(box, "Lv." + from + "→" + to, x2, yy + 128 - 36, 128, 34, 24, Color.white, TextAlignmentOptions.Center, false, true, true);
                Pk.Tip(frame, name + " of " + (a != null ? BuildingPopups.TroopName(a) : "a troop") + ": Lv." + from + " → " + to + ", " + Pk.Clock(ms)
                               + (i == 0 && a != null && !w.AtHome(a) ? " (waits for its troop to come home)" : ""));
                // Copied for the closure; the cancel command identifies the order by its queue
                // index.
                int at = i;
                Pk.Button(box, "Button_Close_Circle_01", "", x2 + 128 - 36, yy - 8, 44, 44, () => p.Do(
                    new Command { Kind = CommandKind.CancelDrill, A = at }, "Called off: " + name + " Lv." + from + " → " + to + "  ·  paid back"), false, null,
                    "Call off: refunds " + CostWords(o.Paid));
                // Only the head order is counting down, measured as DrillReadyMs - TimeMs floored
                // at 0. With ms = 60000 and l = 15000, the bar is 1 - 0.25 = 0.75 full. Later
                // orders add their full duration.
                if (i == 0) { long l = System.Math.Max(0, r.DrillReadyMs - w.TimeMs); Pk.Bar(box, "Slider_01_Green", x2, yy + 128 + 6, 128, 30, 1f - Mathf.Clamp01(l / Mathf.Max(1f, ms)), Pk.Clock(l)); left += l; }
                else { Pk.Text(box, Pk.Clock(ms), x2, yy + 128 + 4, 128, 32, 22, Pk.Soft, TextAlignmentOptions.Center, false, false, true); left += ms; }
            }
            // Orders past the tenth are not drawn, but their full durations still count toward the
            // total.
            for (int i = 10; i < r.DrillQueue.Count; i++) { var o = r.DrillQueue[i]; left += (o.Unit < 0 ? w.HeroTrainSeconds(me, Mathf.Max(1, o.Level)) : w.TrainLevelSeconds(me, o.Level == 0 && Jobs.IsBasic(o.Kind) ? 1 : o.Level + 1)) * 1000L; }
            if (r.DrillQueue.Count > 10) Pk.Text(box, "+" + (r.DrillQueue.Count - 10) + " more", W - 200, 560, 160, 30, 22, Pk.Soft, TextAlignmentOptions.Right, false);
            if (r.DrillQueue.Count > 0) { Pk.Img(box, "Item_Clock_01_Gold", 44, 865, 40, 40, false); Pk.Text(box, "All " + r.DrillQueue.Count + " trained in " + Pk.C("#2F6FD0", Pk.Clock(left)), 92, 860, 1000, 50, 32); }
            else Pk.Text(box, "No unit is being trained", 44, 860, 1000, 50, 32, Pk.Soft, TextAlignmentOptions.Left, false);
        }

        /// <summary>
        /// Queues the selected slots, up to the free queue slots (DrillQueueMax minus the current
        /// count). A successful WorldSession.Do returns null, and that slot's key is removed. A
        /// refusal keeps the slot selected and remembers the reason for the toast.
        /// </summary>
        static void Train(Popup p, WorldArmy t, List<int> sel) {
            var w = Pk.W; int me = Pk.Me; var r = w.RealmOf(me);
            if (t == null || r == null) return;
            int left = w.DrillQueueMax(me) - r.DrillQueue.Count;
            int done = 0; string last = null;
            foreach (int k in sel) {      // hero first, then units, each re-checked
                // Once the free slots are used up, the remaining selections stay selected.
                if (done >= left) break;
                string why;
                // The unit command carries the troop id, the slot index and the job from JobFor,
                // which is 0 when none applies.
                if (k < 0) why = WorldSession.Do(new Command { Kind = CommandKind.TrainHero, Player = me, A = t.Id });
                else if (k < t.Troops.Count) why = WorldSession.Do(new Command { Kind = CommandKind.Drill, Player = me, A = t.Id, B = k, C = JobFor(r, t.Troops[k]) });
                else continue;
                if (why != null) { last = why; continue; }
                p.State.Remove(k < 0 ? HeroKey : UnitKey(k));
                done++;
            }
            var name = BuildingPopups.TroopName(t);
            int more = 0;
            // Counts slots still selected after the loop, i.e. those refused or left out for lack
            // of room.
            foreach (var s in p.State) if (s.Key.StartsWith("s:") && s.Value == 1) more++;
            // With nothing queued, the toast shows the last refusal, or "queue full" when nothing
            // was even tried.
            if (done == 0) p.Toast("Can't: " + (last ?? "the queue is full (" + w.DrillQueueMax(me) + ")"), true);
            else p.Toast(done + " unit" + (done > 1 ? "s" : "") + " of " + name + " training"
                + (more > 0 ? " (" + more + " left: " + (last ?? "the queue is full") + ")" : "") + "  ·  " + name + " stays home");
            // The redraw lets Draw prune stale picks and show the new queue.
            p.Redraw();
        }
    }
}
