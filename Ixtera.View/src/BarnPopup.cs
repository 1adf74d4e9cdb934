using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View
{
    // The Barn's popup: how fast horses are bred, the stables they fill, and saddling the troops at home.
    //
    // Horse quality is gameplay, not decoration: a better horse is faster, gets less away, and stands
    // up better against a swing.
    public static class BarnPopup
    {
        const float W = 1560f;

        static readonly string[] QName = { "Low", "Medium", "High" };
        static readonly string[] QWord = { "low-quality", "medium-quality", "high-quality" };
        // Colours for names and statistics.
        static readonly string[] QHex = { "#8B5A2B", "#C83A3A", "#C99A00" };

        // The stable frame for each quality.
        static readonly string[] QFrame = { "ItemFrame_01_Normal_Brown", "ItemFrame_01_Normal_Red", "ItemFrame_01_Normal_Yellow" };

        public static void Register()
        {
            // 30 is the building id this popup draws for.
            BuildingPopups.Register(World.Barn, Draw);
        }

        // A horse, coloured for its quality. A Medium or High horse is drawn tinted toward red and gold;
        // a shadow keeps its own colour.
        static Image Horse(Transform parent, int q, float x, float y, float w, float h, bool shadow = false)
        {
            var img = Pk.Img(parent, "horse", x, y, w, h, shadow);
            // Shadows keep their sprite colour so queued horses reveal no quality.
            if (!shadow) img.color = q == World.HorseHigh ? new Color(1.00f, 0.86f, 0.35f) : q == World.HorseMid ? new Color(1.00f, 0.62f, 0.58f) : Color.white;
            return img;
        }

        /// <summary>
        /// Rounds to one decimal, and "0.#" drops a trailing zero: 12.34 shows "12.3", 12.0 shows
        /// "12".
        /// </summary>
        static string Num(float v) { return (Mathf.Round(v * 10f) / 10f).ToString("0.#"); }

        // What a horse of quality q gives a unit of a line: speed, the attack it costs, extra misses
        // and, for better horses, HP and attack.
        static string Effects(int type, int q)
        {
            // The speed multiplier is 1, 1.25 or 1.5 for Low, Medium and High. With HorseSpeed
            // 200, High shows 200 / 10 × 1.5 = "+30%".
            var change = q == World.HorseHigh ? 1.5f : q == World.HorseMid ? 1.25f : 1f;
            // The attack penalty scales by 1, 0.5 or 0, so a High horse shows "no attack lost" for
            // any line with a cut.
            var cut = q == World.HorseHigh ? 0 : q == World.HorseMid ? 0.5f : 1f;
            var gait = SoldierLines.HorseSpeed(type) / 10f * change;
            var lines = new System.Collections.Generic.List<string> { Pk.C("#2E8B2E", "speed +" + Num(gait) + "%") };
            var attack = SoldierLines.HorseAttackCut(type);
            // Lines with no cut at all get no attack entry.
            if (attack > 0) lines.Add(attack * cut > 0 ? Pk.C("#C83A3A", "attack -" + Num(attack / 10f * cut) + "%") : Pk.C("#2E8B2E", "no attack lost"));
            // Only type 3 gets the misses entry.
            if (type == PawnType.Archer)
            {
                var miss = World.SaddleMissOf(q);
                lines.Add(miss > 0 ? Pk.C("#C83A3A", "misses +" + Num(miss / 10f) + "%") : Pk.C("#2E8B2E", "no extra misses"));
            }
            if (q != World.HorseLow) lines.Add(Pk.C("#2E8B2E", "HP +" + (q == World.HorseHigh ? 10 : 5) + "%"));
            if (q == World.HorseHigh) lines.Add(Pk.C("#2E8B2E", "attack +5%"));
            return string.Join(", ", lines);
        }

        // The upgrade strip's line: breed time, stables and the odds of a better horse.
        static string Gain(int level)
        {
            var (_, m, hi) = World.HorseOdds(level);
            return "a horse every " + World.BreedSecondsAt(level) + " s  ·  stables " + World.StablesAt(level)
                + "  ·  odds " + Pk.C(QHex[1], m + "%") + " / " + Pk.C(QHex[2], hi + "%") + " medium / high";
        }

        static void Draw(Popup p, int cell)
        {
            var w = Pk.W; var box = p.Box; var me = Pk.Me;
            var r = w.RealmOf(me);
            if (r == null) return;

            // Uses the realm's Barn level when it has one, else this cell's level, and never below
            // 1.
            var level = Mathf.Max(1, w.BarnLevel(me) > 0 ? w.BarnLevel(me) : w.Buildings[cell].Level);
            var room = w.StableRoom(me);
            // Breed time in milliseconds, the unit of w.TimeMs and BreedReadyMs.
            var breedMs = World.BreedSecondsAt(level) * 1000;
            BuildingPopups.Header(p, cell, "a horse every " + Pk.B(Pk.C("#341B19", World.BreedSecondsAt(level) + " s")) + "  ·  stables " + Pk.B(Pk.C("#341B19", room.ToString())) + "  ·  " + World.HorseFood + " food a horse",
                new[] { 0 }, "Horses in its queue are called off and paid back; Lv.1 has fewer stables.", "Horses already on your units stay.");
            BuildingPopups.UpgradeStrip(p, cell, Gain, 130f, 92f);

            // The stables, and the odds this Barn breeds at.
            var stabled = r.Horses;
            var queued = r.BreedOrders;
            // Queued horses count against the room, so the stables read full as soon as orders
            // would fill them.
            var full = stabled + queued >= room;
            var (lo, medium, high) = World.HorseOdds(level);
            var odds = new[] { lo, medium, high };

            Pk.Text(box, "Stables " + Pk.C("#8B5C45", "·  " + Pk.C(full ? "#C83A3A" : "#341B19", stabled.ToString()) + (queued > 0 ? " + " + Pk.C("#2F6FD0", queued + " coming") : "") + " / " + room + (full ? "  ·  full" : "")), 44f, 232f, 520f, 40f, 30f, null, TextAlignmentOptions.Left);
            Pk.Text(box, "Odds:", 520f, 232f, 70f, 40f, 22f, null, TextAlignmentOptions.Left);
            for (var q = 0; q < 3; q++)
            {
                var x = 590f + q * 168f;
                Horse(box, q, x, 237f, 30f, 30f);
                Pk.Text(box, Pk.B(Pk.C(QHex[q], QName[q] + " " + odds[q] + "%")), x + 34f, 232f, 130f, 40f, 22f, null, TextAlignmentOptions.Left);
            }
            Pk.Button(box, "Button_02_Brown", "Horse qualities", 520f, 276f, 220f, 40f, () => Qualities(p, level), false, null,
                "What each quality gives each line", 20f);

            // Breeding. The limit counts every horse that exists: in the stables, under a rider or away,
            // or being bred.
            var limit = w.HorseLimit(me);
            var total = w.HorsesHeld(me);
            // Whatever is neither stabled nor queued is counted as under riders; clamped at 0 so a
            // count that lags a tick never shows a negative.
            var ridden = System.Math.Max(0, total - stabled - queued);
            // Hall level is clamped to 1..20 before indexing TroopsByHall.
            var troopCap = World.TroopsByHall[Mathf.Clamp(r.HallLevel, 1, World.HallTop)];
            var limitText = Pk.Text(box, "Horse limit " + Pk.B(Pk.C(total >= limit ? "#C83A3A" : "#341B19", total + " / " + limit)) + " " + Pk.C("#8B5C45", "·  Capital Lv." + r.HallLevel + ": " + troopCap + " troops × 12 ÷ 2"), 760f, 276f, 420f, 40f, 20f, null, TextAlignmentOptions.Left);
            // Text does not take the pointer unless this is set, and the tooltip needs it.
            limitText.raycastTarget = true;
            Pk.Tip(limitText.rectTransform,
                "Every horse alive counts: " + stabled + " in the stables, " + ridden + " under riders (here or away), " + queued + " being bred. A horse that dies frees its place.");

            // The taps that fill the queue, and the reason a tap will do nothing, so a full queue, full
            // stables, the limit or too little food SAYS so.
            var free = System.Math.Min(room - stabled - queued, limit - total);
            // The checks run in this order, so the first reason that applies is the one the player
            // sees: queue cap, then space or limit, then food.
            var why = queued >= 10 ? "The queue is full (" + 10 + ")"
                : free <= 0 ? limit - total <= 0 ? "The horse limit is reached (" + limit + ": half of " + troopCap + " troops × 12)  ·  raise the Capital for more troops"
                    : "The stables are full: saddle some units or raise the Barn"
                : r.Amount(Res.Food) < World.HorseFood ? "Not enough food" : null;
            // Up to five at once, but never past what is free.
            var batch = Mathf.Max(1, Mathf.Min(5, Mathf.Min(10 - queued, Mathf.Max(1, free))));
            var breed = Pk.Button(box, why != null ? "Button_02_Gray" : "Button_02_Blue", "Breed ×" + batch, 1090f, 238f, 170f, 52f, () => p.Do(new Command { Kind = CommandKind.Breed, A = batch },
                batch + " horses ordered  ·  paid " + batch * World.HorseFood + " food  ·  the quality shows when born"), why != null, why, null, 24f);

            var go = Pk.Button(box, why != null ? "Button_02_Gray" : "Button_02_Green", "Breed a horse", 1270f, 228f, 250f, 72f, () => p.Do(new Command { Kind = CommandKind.Breed, A = 1 },
                "1 horse ordered  ·  paid " + World.HorseFood + " food  ·  the quality shows when born"), why != null, why, null, 28f);
            // When blocked, both buttons explain why instead of showing costs.
            if (why != null) { Pk.Tip(breed.transform as RectTransform, why); Pk.Tip(go.transform as RectTransform, why); }
            else
            {
                Pk.Tip(go.transform as RectTransform, "1 horse: " + World.HorseFood + " food, " + Pk.Clock(breedMs) + "  ·  quality rolled when born");
                Pk.Tip(breed.transform as RectTransform, batch + " horses: " + batch * World.HorseFood + " food");
            }

            // The stable: room for every horse. Quality draws its real frames here.
            var slots = HScroll(p, box, "hscroll", 40f, 322f, 1480f, 104f, Mathf.Max(1470f, room * 86f));
            // Stabled horses best first, then the ones being bred, then empty stalls.
            var order = new System.Collections.Generic.List<int>();
            // Highest quality first, so stalls show best horses to the left, then queued ones,
            // then empty stalls.
            for (var q = QName.Length - 1; q >= 0; q--) for (var k = w.StabledOf(r, q); k > 0; k--) order.Add(q);
            for (var k = 0; k < room; k++)
            {
                var x = k * 86f + 4f; var y = 4f;
                // Stabled horses fill the first order.Count stalls. The next "queued" stalls show
                // unknown horses being bred.
                if (k < order.Count)
                {
                    var q = order[k];
                    var frame = Pk.Piece(slots, QFrame[q], x, y, 76f, 76f);
                    Horse(slots, q, x + 6f, y + 6f, 64f, 64f);
                    Pk.Tip(frame, QName[q] + " quality horse, ready to saddle");
                }
                else if (k < order.Count + queued)
                {
                    var frame = Pk.Piece(slots, "ItemFrame_01_Normal_Gray", x, y, 76f, 76f);
                    Horse(slots, 0, x + 6f, y + 6f, 64f, 64f, true);
                    Pk.Text(slots, "?", x, y, 76f, 76f, 40f, Color.white, TextAlignmentOptions.Center, false, true);
                    Pk.Tip(frame, "Being bred: its quality shows when it is born");
                }
                else Pk.Piece(slots, "ItemFrame_01_Normal_Gray", x, y, 76f, 76f).gameObject.AddComponent<CanvasGroup>().alpha = 0.35f;
            }

            // Sending horses out. Only troops at home can be saddled here.
            var troops = w.Armies.FindAll(a => a.Owner == me && w.AtHome(a));
            var away = w.Armies.FindAll(a => a.Owner == me && !w.AtHome(a));
            var tid = p.Get("troop", 0);
            // If the remembered troop is no longer at home, the first home troop is shown; with
            // none, army is null.
            var army = troops.Find(a => a.Id == tid) ?? (troops.Count > 0 ? troops[0] : null);
            // Used by the arrows; 0 when there is no army.
            var at = army != null ? troops.IndexOf(army) : 0;
            // A stored ride outside 0..2 is clamped so QWord[ride] and StabledOf stay in range.
            var ride = Mathf.Clamp(p.Get("ride", 0), 0, QName.Length - 1);

            Pk.Text(box, "Saddle", 44f, 440f, 140f, 50f, 30f, null, TextAlignmentOptions.Left);
            // Adding troops.Count before the modulo keeps the index non-negative, so Previous
            // wraps from the first troop to the last.
            Pk.Button(box, "ArrowButton_01_Prev", "", 160f, 434f, 64f, 64f, () => { if (troops.Count > 0) p.Set("troop", troops[(at - 1 + troops.Count) % troops.Count].Id); }, false, null, "Previous troop");
            var name = Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Ivory", 232f, 434f, 610f, 64f);
            var awayNames = new System.Collections.Generic.List<string>();
            foreach (var a in away) awayNames.Add(BuildingPopups.TroopName(a) + " (" + (a.Marching ? "marching" : a.BattleId != 0 ? "in a battle" : "away") + ")");
            Pk.Tip(name, "Troops at home only" + (awayNames.Count > 0 ? "  ·  not here: " + string.Join(", ", awayNames) : ""));
            Pk.Text(box, army == null ? Pk.C("#8B5C45", "No troop at home") : BuildingPopups.TroopName(army) + "  ·  " + Pk.C("#8B5C45", "in the capital") + "  ·  " + (at + 1) + "/" + troops.Count,
                250f, 434f, 580f, 64f, 27f, Pk.Ink, TextAlignmentOptions.Center);
            Pk.Button(box, "ArrowButton_01_Next", "", 850f, 434f, 64f, 64f, () => { if (troops.Count > 0) p.Set("troop", troops[(at + 1) % troops.Count].Id); }, false, null, "Next troop");

            var n = army?.Troops.Count ?? 0;
            var mounted = 0;
            var spare = 0;
            // Spare counts only unmounted units able to ride, which are the ones Saddle all can
            // fill.
            if (army != null) foreach (var t in army.Troops) { if (t.Mounted) mounted++; else if (SoldierLines.CanRide(t)) spare++; }
            Pk.Text(box, Pk.C(n > 0 && mounted == n ? "#2E8B2E" : "#341B19", mounted + "/" + n) + " on horseback", 930f, 438f, 300f, 56f, 28f, null, TextAlignmentOptions.Left);

            // Which quality goes out next.
            Pk.Text(box, "Ride", 44f, 510f, 120f, 50f, 28f, null, TextAlignmentOptions.Left);
            for (var q = 0; q < QName.Length; q++)
            {
                // This copy of q is captured by the tap closure. The loop variable would be shared
                // across iterations.
                var pick = q;
                var x = 160f + q * 230f;
                var on = ride == q;
                if (on) Gui.TopLeft(Gui.Block(box, UiTheme.Hex("E8A33A"), "Ring").rectTransform, x - 5f, 501f, 224f, 68f);
                var chip = Pk.Piece(box, on ? "BasicFrame_Rectangle_04_Border_Beige" : "BasicFrame_Rectangle_04_Border_Ivory", x, 506f, 214f, 58f);
                Horse(box, q, x + 8f, 509f, 52f, 52f);
                Pk.Text(box, Pk.C(QHex[q], QName[q]) + " " + Pk.C("#341B19", "×" + w.StabledOf(r, q)), x + 64f, 506f, 146f, 58f, 25f, null, TextAlignmentOptions.Left);
                Pk.Tap(chip, () => p.Set("ride", pick));
                Pk.Tip(chip, "Tap units to put " + QWord[q] + " horses on them  ·  Knights: " + Effects(PawnType.Peltast, q));
            }
            // The first blocker wins: no troop, then no spare rider, then no stabled horse of the
            // chosen quality.
            var needWord = (army == null ? "No troop at home" :
                            spare == 0 ? (mounted > 0 ? "Every unit of " + BuildingPopups.TroopName(army) + " that can ride has a horse" : "No unit of " + BuildingPopups.TroopName(army) + " can ride") :
                            w.StabledOf(r, ride) <= 0 ? "No " + QWord[ride] + " horse in the stables" : null);
            var armyId = army?.Id ?? 0;
            Pk.Tip(Pk.Button(box, needWord != null ? "Button_02_Gray" : "Button_02_Blue", "Saddle all", 1270f, 504f, 250f, 62f, () =>
                p.Do(new Command { Kind = CommandKind.Saddle, A = armyId, B = -1, C = 1, S = ride.ToString() },
                    "Units of " + BuildingPopups.TroopName(army) + " on " + QWord[ride] + " horses"), needWord != null, needWord, null, 26f).transform as RectTransform,
                needWord ?? "Put a " + QWord[ride] + " horse on every unit without one");

            // The units: mounted ones marked, and a tap on any unit toggles its horse.
            var unitSize = 100f; var gap = (1480f - 12f * unitSize) / 11f;
            for (var k = 0; k < World.MaxUnits; k++)
            {
                var x = 40f + k * (unitSize + gap); var y = 584f;
                // Unused unit slots out of 12 are drawn faded, so the row keeps a fixed width.
                if (army == null || k >= n) { Pk.Piece(box, "ItemFrame_01_Normal_Gray", x, y, unitSize, unitSize).gameObject.AddComponent<CanvasGroup>().alpha = 0.3f; continue; }
                // The unit index is copied for the same reason.
                var t = army.Troops[k]; var unit = k;
                // -1 marks a unit on foot. hq indexes QWord only when the unit is mounted.
                var hq = t.Mounted ? World.HorseQOf(army, k) : -1;
                var frame = Pk.Piece(box, Pk.LineFrame(t.Type), x, y, unitSize, unitSize);
                Pk.Unit(box, t, x + 4f, y + 4f, unitSize - 8f, unitSize - 8f);
                if (t.Mounted)
                {
                    Pk.Piece(box, "BasicFrame_Circle_H96_Border", x + unitSize - 46f, y + unitSize - 46f, 50f, 50f);
                    Horse(box, hq, x + unitSize - 43f, y + unitSize - 43f, 44f, 44f);
                }
                Pk.Tap(frame, () => SaddleOne(p, army, unit, ride));
                // The unit's name and what its horse gives, then what the tap does — which depends on
                // the quality it rides and the quality stabled.
                var label = t.Mounted ? t.Name + " on a " + QWord[hq] + " horse: " + Effects(t.Type, hq)
                    : SoldierLines.CanRide(t) ? t.Name + " on foot" : t.Name + ": can't ride";
                // ride is clamped to 0..2, so hq == ride never holds for a unit on foot, and the
                // tap offers a horse instead.
                var tap = !t.Mounted && !SoldierLines.CanRide(t) ? "" : hq == ride ? "  ·  tap to unsaddle"
                    : w.StabledOf(r, ride) > 0 ? "  ·  tap for a " + QWord[ride] + " horse: " + Effects(t.Type, ride) : "  ·  no " + QWord[ride] + " horse free";
                Pk.Tip(frame, label + tap);
            }
            Pk.Text(box, Pk.C("#8B5C45", "Pick a quality, then tap a unit to put that horse on it (its old horse goes back)  ·  tap again to unsaddle  ·  Knights ride best"),
                44f, 690f, 1460f, 30f, 21f, null, TextAlignmentOptions.Left);

            // The breeding queue: every horse being bred is shown with a red X to call it off. They are
            // born one after another; the bar fills toward the instant the first one is born.
            Pk.Text(box, "Breeding " + Pk.C("#8B5C45", "·  " + queued + "/" + 10 + "  ·  one at a time  ·  the red X calls one off (food back)"),
                44f, 726f, 1100f, 40f, 28f, null, TextAlignmentOptions.Left);
            var until = r.BreedReadyMs - w.TimeMs;
            for (var k = 0; k < 10; k++)
            {
                var x = 40f + k * 132f + 4f; var y = 774f;
                if (k >= queued) { Pk.Piece(box, "ItemFrame_01_Normal_Gray", x, y, 110f, 110f).gameObject.AddComponent<CanvasGroup>().alpha = 0.35f; continue; }
                var slot = Pk.Piece(box, "ItemFrame_01_Normal_Gray", x, y, 110f, 110f);
                Horse(box, 0, x + 12f, y + 12f, 86f, 86f, true);
                Pk.Text(box, "?", x, y, 110f, 110f, 50f, Color.white, TextAlignmentOptions.Center, false, true);
                Pk.Tip(slot, "A horse, " + Pk.Clock(breedMs) + "  ·  its quality shows when it is born");
                Pk.Button(box, "Button_Close_Circle_01", "", x + 110f - 34f, y - 8f, 42f, 42f, () =>
                    p.Do(new Command { Kind = CommandKind.CancelBreed }, "Called off a horse  ·  " + World.HorseFood + " food back"),
                    false, null, "Call off: " + World.HorseFood + " food back");
                if (k == 0)
                {
                    // Fraction done of the first horse. With breedMs 60000 and until 15000, the
                    // bar is 1 - 0.25 = 0.75. Max(1, breedMs) keeps the divisor nonzero.
                    if (until > 0) Pk.Bar(box, "Slider_01_Green", x, y + 110f + 4f, 110f, 30f, 1f - Mathf.Clamp01((float)until / Mathf.Max(1, breedMs)), Pk.Clock(until));
                    else Pk.Text(box, stabled >= room ? "stables full" : "any moment", x - 10f, y + 110f + 2f, 130f, 30f, 20f, Pk.Orange, TextAlignmentOptions.Center);
                }
                else Pk.Text(box, Pk.Clock(breedMs), x, y + 110f + 2f, 110f, 30f, 22f, Pk.Soft, TextAlignmentOptions.Center, false, false, true);
            }
            // The first horse needs what is left of its time, clamped at 0, and each further horse
            // a full breed time. With until 15000, 3 queued and breedMs 60000, that is 15000 + 2 ×
            // 60000 = 135000 ms.
            if (queued > 0) Pk.Text(box, "All " + queued + " born in " + Pk.C("#2F6FD0", Pk.Clock(System.Math.Max(0, until) + (long)(queued - 1) * breedMs)),
                1040f, 726f, 480f, 40f, 28f, Pk.Ink, TextAlignmentOptions.Right);
            else Pk.Text(box, "No horse is being bred", 1040f, 726f, 480f, 40f, 28f, Pk.Soft, TextAlignmentOptions.Right);
        }

        // Put a horse of quality q on unit k. A unit already on a horse of that quality is unsaddled
        // instead; a unit on another quality gets its old horse taken off first.
        static void SaddleOne(Popup p, WorldArmy army, int k, int q)
        {
            var w = Pk.W; var r = w.RealmOf(Pk.Me);
            // Guards a stale index when the army shrank after the popup was drawn.
            if (r == null || army == null || k >= army.Troops.Count) return;
            var d = army.Troops[k];
            var on = d.Mounted ? World.HorseQOf(army, k) : -1;
            // Same quality means unsaddle. This is checked before the can-ride and stock checks,
            // so a unit can be unsaddled even when none of that quality is stabled.
            if (on == q) { p.Do(new Command { Kind = CommandKind.Saddle, A = army.Id, B = k, C = 0 }, d.Name + " unsaddled  ·  the " + QWord[q] + " horse is back in the stables"); return; }
            if (!d.Mounted && !SoldierLines.CanRide(d)) { p.Toast(d.Name + " can't ride", true); return; }
            if (w.StabledOf(r, q) <= 0) { p.Toast("No " + QWord[q] + " horse in the stables", true); return; }

            // Swapping a horse for a different one: take the old one off first, back into the stable.
            if (on >= 0)
            {
                // The old horse comes off through WorldSession.Do, which returns an error. On
                // failure nothing is saddled and the unit keeps its horse. Only the second command
                // goes through p.Do with a message.
                var err = WorldSession.Do(new Command { Kind = CommandKind.Saddle, Player = Pk.Me, A = army.Id, B = k, C = 0 });
                if (err != null) { p.Toast("Can't: " + err, true); return; }
            }
            p.Do(new Command { Kind = CommandKind.Saddle, A = army.Id, B = k, C = 1, S = q.ToString() }, d.Name + " rides a " + QWord[q] + " horse" + (on >= 0 ? " (its " + QWord[on] + " horse went back)" : ""));
        }

        // What each quality gives, for every line, in one place.
        static void Qualities(Popup p, int level)
        {
            p.Modal(1400f, 700f, 200f, "Horse qualities", box =>
            {
                Pk.Button(box, "Button_Close_Circle_01", "", 1318f, -28f, 100f, 100f, p.CloseModal);
                var (lo, m, hi) = World.HorseOdds(level);
                Pk.Text(box, "A better horse gives more speed and takes less away. This Barn's odds: " + Pk.B(Pk.C(QHex[0], "Low " + lo + "%")) + "   " + Pk.B(Pk.C(QHex[1], "Medium " + m + "%")) + "   " + Pk.B(Pk.C(QHex[2], "High " + hi + "%")), 40f, 60f, 1320f, 44f, 24f, Pk.Ink, TextAlignmentOptions.Center);
                Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Beige", 40f, 120f, 1320f, 540f);
                // rows holds the type passed to Effects for each named column, in the same order
                // as name.
                var rows = new[] { PawnType.Peltast, PawnType.Archer, PawnType.Sowar, PawnType.Pikeman }; var name = new[] { "Knights", "Rangers", "Mages", "Barbarians" };
                Pk.Text(box, Pk.B("Horse"), 60f, 136f, 220f, 44f, 26f, null, TextAlignmentOptions.Left);
                for (var r = 0; r < rows.Length; r++) Pk.Text(box, Pk.B(name[r]), 280f + r * 270f, 136f, 254f, 44f, 26f, null, TextAlignmentOptions.Left);
                for (var q = 0; q < QName.Length; q++)
                {
                    var y = 192f + q * 150f;
                    Horse(box, q, 60f, y + 10f, 44f, 44f);
                    Pk.Text(box, Pk.B(Pk.C(QHex[q], QName[q])), 112f, y + 10f, 164f, 44f, 26f, null, TextAlignmentOptions.Left);
                    for (var r = 0; r < rows.Length; r++) Pk.Text(box, Effects(rows[r], q), 280f + r * 270f, y, 250f, 140f, 22f, Pk.Ink, TextAlignmentOptions.TopLeft, true);
                }
            });
        }

        // Sideways-scrolling content, its position restored from and remembered in p.State.
        static RectTransform HScroll(Popup p, Transform parent, string key, float x, float y, float w, float h, float contentW)
        {
            var vp = Gui.TopLeft(Ui.Rect(parent, "Scroll"), x, y, w, h);
            vp.gameObject.AddComponent<RectMask2D>();
            // A fully transparent Image gives the viewport a raycast target, so drags on empty
            // space still scroll.
            vp.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0);
            // The content is at least as wide as the viewport.
            contentW = Mathf.Max(w, contentW);
            var content = Gui.TopLeft(Ui.Rect(vp, "Row"), 0, 0, contentW, h);
            var scroll = vp.gameObject.AddComponent<ScrollRect>();
            scroll.content = content; scroll.viewport = vp;
            scroll.horizontal = true; scroll.vertical = false;
            scroll.movementType = ScrollRect.MovementType.Clamped; scroll.inertia = false; scroll.scrollSensitivity = 60f;
            // Clamped to 0..contentW - w. The Max with w above keeps that upper bound from going negative.
            var drag = Mathf.Clamp(p.Get(key, 0), 0f, contentW - w);
            // The content is positioned by contentW / 2 - drag, and the onValueChanged listener below stores the inverse.
            // With contentW 2000 and drag 300, x is 700, and 2000 / 2 - 700 gives back 300.
            content.anchoredPosition = new Vector2(contentW / 2f - drag, content.anchoredPosition.y);
            scroll.onValueChanged.AddListener(_ => p.State[key] = Mathf.RoundToInt(contentW / 2f - content.anchoredPosition.x));
            return content;
        }
    }
}
