/*
 * Sets up and runs the battle test mode inside the battle scene. It places each side's troops,
 * applies test skins, and starts, stops or leaves a test run. During a run it turns each tick's
 * hits and misses into per-unit stats and floating damage numbers, and it draws the placement
 * overlay. It also picks what the scene opens into on Awake, runs scripted screenshot passes and
 * scatters obstacle props. Floating numbers share a live list, a pool of hidden texts and a canvas
 * that is created on first use. AddFloater spawns a number, UpdateFloaters ages and redraws each
 * one, and Recycle hands expired texts back to the pool.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Color = UnityEngine.Color;

namespace Ixtera.View
{
    public sealed partial class BattleView : MonoBehaviour
    {
        /// <summary>
        /// Places one side in a fixed order: build every army and banner, put ranged banners on the
        /// wall walk, then either lay out the game formation and return, or place held units around
        /// a shared anchor. Whatever remains in the banners is then placed last. Each step removes
        /// what it placed from the banner lists, so no unit is placed twice.
        /// </summary>
        void PlaceSide(Battle b, TestSide side, int camp, int edge, bool attacking, bool ring, bool siege, bool wall, int radius)
        {
            BattleTest.Tidy(side);
            // Army ids start at 100 for a defending side and 200 for an attacking one, then count
            // up per troop. Two attacking troops get ids 200 and 201.
            int id = attacking ? 200 : 100;
            // Held placement needs the FormPlaced formation and at least one recorded placement;
            // otherwise no hold object exists.
            bool holding = side.formation == BattleTest.FormPlaced && side.placed.Count > 0;
            // One hold object is shared by every army of the side. A hold value of 0 becomes
            // Always and marks the hold Broken. Seconds are floored at 0 and turned into
            // milliseconds, so 5 becomes 5000. MinUnits is at least 1.
            FormationHold hold = !holding ? null : new FormationHold
            {
                Mode = side.hold == 0 ? FormationHold.Always : side.hold,
                Ms = Mathf.Max(0, side.holdSeconds) * 1000,
                MinUnits = Mathf.Max(1, side.holdMin),
                Advance = attacking,
                Broken = side.hold == 0
            };
            // Build everything first, place after.
            var armies = new List<Army>();
            // spawn[k] belongs to armies[k], and both follow the troop index, which the held step
            // relies on through place.troop.
            var spawn = new List<Dictionary<int, List<PawnDef>>>();
            for (int ti = 0; ti < side.troops.Count; ti++)
            {
                var t = side.troops[ti];
                HeroLoadout lead = BattleTest.HeroOf(t);
                // HpPct doubles to 200 only for a defending garrison side on a field with no wall
                // and no siege; every other case keeps 100.
                var army = new Army(id++, camp, null, lead) { Exclusive = BattleTest.WeaponOf(t), Hold = hold, HpPct = !attacking && side.garrison && !wall && !siege ? 200 : 100 };
                // Banner -1 holds the hero; a unit without a definition leaves its banner empty.
                var units = new Dictionary<int, List<PawnDef>>();
                if (lead != null) units[-1] = new List<PawnDef> { Heroes.Get(lead.HeroId) };
                for (int ui = 0; ui < t.units.Count; ui++)
                {
                    // A missing definition still gets its banner key with an empty list, so later
                    // lookups by unit index find an entry instead of failing.
                    var d = BattleTest.DefOf(t.units[ui]);
                    var list = new List<PawnDef>();
                    if (d != null)
                        for (int j = 0; j < t.units[ui].count; j++) list.Add(d);
                    units[ui] = list;
                }
                armies.Add(army);
                spawn.Add(units);
            }
            // This runs before any other placement step, so units put on the wall are already gone
            // from their banners when the later steps read them.
            if (!attacking && ring && side.wallTop)
            {
                // Ranged banners go onto the wall walk first.
                for (int k = 0; k < armies.Count; k++)
                    foreach (var banner in spawn[k])
                    {
                        // The hero banner (key -1) and empty banners are skipped. Checking only
                        // the first entry is enough because a banner holds a single definition.
                        if (banner.Key < 0 || banner.Value.Count == 0) continue;
                        if (!Battle.Ranged(banner.Value[0])) continue;
                        // The wall gets a copy of the banner, and the returned count says how many
                        // it took. Those are cut from the front of the banner: of 8 archers, if 5
                        // fit, the other 3 stay for the later steps.
                        int n = b.PlaceOnWall(armies[k], new List<PawnDef>(banner.Value), false);
                        banner.Value.RemoveRange(0, n);
                    }
            }
            if (side.formation == BattleTest.FormGame)
            {
                // Already in line: everyone is there when the clock starts.
                for (int ti = 0; ti < armies.Count; ti++)
                {
                    // The troop's formation value is clamped into FormNames, so an out-of-range
                    // value falls back to the first or last formation.
                    var host = new WorldArmy { Formation = (byte)Mathf.Clamp(side.troops[ti].gameFormation, 0, World.FormNames.Length - 1) };
                    var loose = new List<PawnDef>();
                    foreach (var banner in spawn[ti])
                        foreach (var d in banner.Value)
                            if (banner.Key < 0) loose.Add(d); else host.Troops.Add(d);
                    // Each slot value is split into the two numbers PlaceFormed takes: slot 12
                    // gives 12/5 = 2 and 12%5 = 2, and slot 7 gives 1 and 2. A null slot list
                    // sends every troop to the loose list.
                    var slots = World.SlotsOf(host);
                    for (int i = 0; i < host.Troops.Count; i++)
                        if (slots == null || !b.PlaceFormed(armies[ti], host.Troops[i], edge, slots[i] / 5, slots[i] % 5, attacking))
                            loose.Add(host.Troops[i]);
                    // Loose units arrive at the edge for an attacker. A defender stands them from
                    // ring 1 in a siege and ring 0 otherwise. Unlike the final step below, this
                    // path does not check testRunning.
                    if (loose.Count > 0)
                        if (attacking) b.Arrive(armies[ti], loose, edge, 0);
                        else foreach (var d in loose) StandRound(b, armies[ti], d, siege ? 1 : 0);
                }
                // The game formation ends placement here, so held placement and the final step
                // never run for it.
                return;
            }
            // A formation keeps its pattern: mapped as a body, held as one.
            if (holding)
            {
                // All cells are gathered before anything is placed, because the anchor is the mean
                // of the whole set.
                var pool = new List<(Army army, PawnDef def, Ixtera.Sim.Hex cell)>();
                foreach (var place in side.placed)
                {
                    // Each recorded placement uses up the first remaining definition of its
                    // banner. Placements naming a missing unit, or a banner already used up, are
                    // skipped.
                    if (!spawn[place.troop].TryGetValue(place.unit, out var list) || list.Count == 0) continue;
                    var f = BattleTest.ToField(place, attacking, edge, radius);
                    // A placement that lands off the grid keeps its unit in the banner, so the
                    // final step places it instead.
                    if (b.Grid.IndexOf(f) < 0) continue;
                    pool.Add((armies[place.troop], list[0], f));
                    list.RemoveAt(0);
                }
                if (pool.Count > 0)
                {
                    // Anchor at the squad's own middle.
                    long sq = 0, sr = 0;
                    // The sums are kept in longs and divided once, giving the mean cell.
                    foreach (var p in pool) { sq += p.cell.Q; sr += p.cell.R; }
                    // Math.Round rounds halves to even. Cells (0,0), (2,0) and (1,3) sum to (3,3)
                    // and give an anchor of (1,1); a mean of 2.5 would round to 2.
                    hold.Anchor = new Ixtera.Sim.Hex((int)Math.Round((double)sq / pool.Count), (int)Math.Round((double)sr / pool.Count));
                    // Each unit is placed by its offset from the anchor, so the pattern keeps its
                    // shape around the anchor.
                    foreach (var (army, d, f) in pool)
                        b.PlaceInHold(army, d, f - hold.Anchor);
                }
            }
            // Collects every definition still left in any banner, including the hero, after the
            // wall and held steps.
            for (int k = 0; k < armies.Count; k++)
            {
                var rest = new List<PawnDef>();
                foreach (var banner in spawn[k]) rest.AddRange(banner.Value);
                if (rest.Count == 0) continue;
                if (attacking) b.Arrive(armies[k], rest, edge, 0);
                else if (testRunning) foreach (var d in rest) StandRound(b, armies[k], d, siege ? 1 : 0);
            }
        }

        /// <summary> Places a unit on the first free, passable cell, ring by ring outward
        /// from ring `from`. </summary>
        static void StandRound(Battle b, Army army, PawnDef d, int from)
        {
            // Rings are tried from the starting ring outward, and the whole grid is scanned for
            // each ring. Inside a ring, the first cell in grid order wins. If no ring has room,
            // the unit is not placed at all.
            for (int ring = from; ring <= b.Grid.Radius; ring++)
                for (int i = 0; i < b.Grid.Count; i++)
                {
                    if (Hex.Distance(b.Grid.Cells[i], new Ixtera.Sim.Hex(0, 0)) != ring) continue;
                    // An occupant of -1 marks a free cell; blocked terrain is never used.
                    if (b.OccupantOf(i) != -1 || b.TerrainOf(i) == Battle.Blocked) continue;
                    b.Place(army, d, i);
                    return;
                }
        }

        /// <summary>
        /// Builds one skin list per player for the test: mode 2 uses the local player's own skins,
        /// and mode 1 builds a generated set. Entries are keyed by the player of camp 2 for the
        /// attacker and camp 1 for the defender.
        /// </summary>
        void ApplyTestSkins()
        {
            var skinsByPlayer = new Dictionary<int, List<SkinRecord>>();
            var sides = new (TestSide, int)[] { (Setup.attacker, 2), (Setup.defender, 1) };
            foreach (var (side, camp) in sides)
            {
                if (side.skins == 2)
                {
                    // Mine: your player's own looks.
                    var skins = NetClient.Instance?.Mine?.Skins;
                    // If mode 2 finds no skins, the mode 1 check below is false too, so that side
                    // gets no entry.
                    if (skins != null) { skinsByPlayer[World.PlayerOf(camp)] = skins; continue; }
                }
                if (side.skins == 1)
                {
                    // Ninja cloth: one shared skin per foot soldier kit, tinted by side,
                    // and the ninja arms on every hero.
                    var list = new List<SkinRecord>();
                    // Each foot kit look is added once per side. Mounted kits and units without a
                    // kit are skipped.
                    var seen = new HashSet<string>();
                    foreach (TestTroop t in side.troops)
                        foreach (TestUnit u in t.units)
                        {
                            var kit = SoldierLooks.For(BattleTest.DefOf(u));
                            if (kit == null || kit.Mounted || !seen.Add(kit.Look)) continue;
                            var sr = new SkinRecord
                            {
                                Target = Skins.SoldierTarget(kit.Look),
                                Right = "Character Weapons/Ninja/Ninja_Katana",
                                Head = 125,
                                Legs = 120
                            };
                            sr.Slots[3] = "Mystery S4/Ninja/Body";
                            // The body tint depends on the side: camp 2 gets one colour and camp 1
                            // the other.
                            sr.Tints[3] = camp == 2 ? 0x267340 : 0x2A4F9E;
                            list.Add(sr);
                        }
                    // A hero record is added for every hero in Heroes.All, whether or not that
                    // hero is on this side.
                    foreach (int hero in Heroes.All)
                    {
                        var hr = new SkinRecord { Target = Skins.HeroTarget(hero), Head = 125 };
                        hr.Slots[4] = "Mystery S4/Ninja/Arms";
                        hr.Tints[3] = 0xD94D4D;
                        list.Add(hr);
                    }
                    skinsByPlayer[World.PlayerOf(camp)] = list;
                }
            }
            // Testing is on only when at least one player received a list.
            PlayerSkins.Testing = skinsByPlayer.Count > 0;
            PlayerSkins.SetRoom(skinsByPlayer);
        }

        void StartTestBattle()
        {
            // The setup is saved first. testRunning is set before BuildTest so that PlaceSide
            // stands the defenders' leftover units.
            BattleTest.Save();
            testRunning = true;
            BuildTest(false);
            // Frame the field, looking down.
            testRig?.Frame(testRadius * 0.5f * 1.5f + 2f, 24f * Sqrt3);
            if (testRig != null)
            {
                testRig.pitch = 58f;
                // Centre the rig on the field's middle.
                testRig.focus = UnityEngine.Vector3.zero;
            }
            speed = 1f;
            paused = false;
            testPageDirty = true;
        }

        void StopTestBattle()
        {
            // Clearing testRunning before the rebuild returns the field to its placement state,
            // where defenders' leftovers are not stood.
            testRunning = false;
            paused = true;
            BuildTest(true);
            testPageDirty = true;
        }

        void LeaveBattleTest()
        {
            // Undoes the test's global state (zoom readout, test skins) before going back to the
            // editor.
            ZoomReadout.Suppressed = false;
            PlayerSkins.Testing = false;
            PlayerSkins.Clear();
            BattleTest.BackToEditor();
        }

        TestStat StatOf(Fighter f)
        {
            // The display name is chosen in priority order: door (named "Wall" when the battle has
            // a wall side), tower, hero, wall archer (a fighter on the wall whose army id is
            // negative), and otherwise a generic name. A mounted level-3 unit with a weapon reads
            // "<name> Lv3 on horse +weapon".
            string name = f.IsDoor ? (battle.WallSide != 0 ? "Wall" : "Castle door") : f.IsTower ? "Tower" :
                f.Hero != null ? f.Def.Name + " (hero)" :
                f.OnWall && f.Army != null && f.Army.Id < 0 ? "Wall archer" :
                $"{BattleTest.NameOf(f.Def.Id)} Lv{f.Def.Level}{(f.Def.Mounted ? " on horse" : "")}{(f.Unit != null ? " +weapon" : "")}";
            // The camp is part of the key, so the same kind of unit on two sides gets two separate
            // rows.
            string key = f.Camp + "|" + name;
            if (!testStats.TryGetValue(key, out var s)) testStats[key] = s = new TestStat { Name = name, Camp = f.Camp, Type = f.Def.Type };
            // The Ids set makes sure each fighter adds to Units only once, however many times it
            // is seen.
            if (s.Ids.Add(f.Id)) s.Units++;
            return s;
        }

        void NoteTestTick()
        {
            // Reads the current tick's hits. A hit whose target cannot be found is skipped
            // entirely, while a hit with a missing attacker still counts as damage taken.
            foreach (var h in battle.Hits)
            {
                var target = battle.Get(h.TargetId);
                var attacker = battle.Get(h.AttackerId);
                if (target == null) continue;
                StatOf(target).Taken += h.Damage;
                if (attacker != null)
                {
                    var s = StatOf(attacker);
                    s.Dealt += h.Damage;
                    if (h.Killed) s.Kills++;
                    if (h.Crit) s.Crits++;
                }
                if (showDamage)
                    AddFloater(target, h.Damage.ToString(), h.Crit, h.Dot, attacker?.Camp ?? 0, false);
            }
            foreach (int id in battle.Misses)
            {
                var f = battle.Get(id);
                if (f == null) continue;
                StatOf(f).Misses++;
                if (showDamage) AddFloater(f, "MISS", false, false, 0, true);
            }
        }

        void AddFloater(Fighter target, string text, bool crit, bool dot, int byCamp, bool miss)
        {
            if (floaterCanvas == null)
            {
                // The canvas is created on the first number, and every later number reuses it.
                floaterCanvas = Ui.Canvas("Damage numbers", 4);
                // A click must still reach the wall the unit is standing
                // against, not whichever number sits above it.
                floaterCanvas.GetComponent<GraphicRaycaster>().enabled = false;
            }
            // Once more than 300 numbers are live, the oldest is recycled before adding the new
            // one, so the list never holds more than 301.
            if (floaters.Count > 300)
            {
                // Recycled, not Destroyed.
                var old = floaters[0];
                floaters.RemoveAt(0);
                Recycle(old.Text);
            }
            var at = FighterPoint(target);
            // Spreads numbers on the same target so they do not overlap exactly. The step is in
            // -4..4 and is multiplied by 0.03. For id 1 with no live numbers, 37 % 9 = 1 gives -3,
            // which moves x by -0.09 and z by +0.045.
            float drift = ((target.Id * 37 + floaters.Count * 13) % 9 - 4) * 0.03f;
            at += new Vector3(drift, 0f, -drift * 0.5f);
            // A pooled text is reused when one is free; a new one is made only when the pool is
            // empty.
            var text3d = floaterPool.Count > 0
                ? floaterPool.Pop()
                : Gui.Text(floaterCanvas.transform, "", 30, Color.white, TextAlignmentOptions.Center, true, true);
            text3d.gameObject.SetActive(true);
            text3d.text = crit ? text + "!" : text;
            text3d.textWrappingMode = TextWrappingModes.NoWrap;
            text3d.rectTransform.anchorMin = text3d.rectTransform.anchorMax = UnityEngine.Vector2.zero;
            text3d.rectTransform.sizeDelta = new UnityEngine.Vector2(240, 80);
            // Colour is picked in priority order: miss, damage over time, crit, then the
            // attacker's camp.
            text3d.color = miss ? new Color(0.85f, 0.85f, 0.85f)
                : dot ? new Color(0.55f, 0.95f, 0.4f)
                : crit ? new Color(1f, 0.8f, 0.12f)
                : byCamp == 2 ? new Color(1f, 0.92f, 0.86f) : new Color(0.86f, 0.93f, 1f);
            // Crits live 1.3 s and start at size 54. Misses and damage-over-time use size 22, and
            // other hits use 30 for 0.9 s. The position is fixed here and does not follow the
            // fighter afterwards.
            var f = new Floater
            {
                At = at,
                Text = text3d,
                Start = Time.time,
                Crit = crit,
                Life = crit ? 1.3f : 0.9f,
                Size = miss || dot ? 22 : crit ? 54 : 30
            };
            floaters.Add(f);
            // Drawn at once, so the number is already in place before the next UpdateFloaters.
            DrawFloater(f);
        }

        /// <summary> Hides a number and returns it to the pool. </summary>
        void Recycle(TextMeshProUGUI t)
        {
            // A null text is ignored, so it never enters the pool.
            if (t == null) return;
            t.gameObject.SetActive(false);
            floaterPool.Push(t);
        }

        void ClearFloaters()
        {
            // Every live text goes back to the pool before the list empties, so none are lost.
            foreach (var f in floaters) Recycle(f.Text);
            floaters.Clear();
        }

        void UpdateFloaters()
        {
            // Iterates backwards so that RemoveAt does not skip the next entry.
            for (int i = floaters.Count - 1; i >= 0; i--)
            {
                var f = floaters[i];
                if (Time.time - f.Start > f.Life)
                {
                    Recycle(f.Text);
                    floaters.RemoveAt(i);
                }
                else DrawFloater(f);
            }
        }

        void DrawFloater(Floater f)
        {
            var cam = Camera.main;
            if (cam == null || floaterCanvas == null) return;
            // t runs from 0 to 1 over the number's life, and the number rises 0.55 units over that
            // time.
            float t = (Time.time - f.Start) / f.Life;
            var p = cam.WorldToScreenPoint(f.At + Vector3.up * (0.55f * t));
            // A point behind the camera has z ≤ 0; its text is hidden and not moved.
            f.Text.enabled = p.z > 0;
            if (p.z <= 0) return;
            // A crit POPS: big on the beat, then settles.
            float s = f.Crit ? Mathf.Lerp(1.7f, 1f, Mathf.Clamp01(t * 6f)) : 1f;
            f.Text.fontSize = f.Size * s;
            f.Text.rectTransform.anchoredPosition =
                new Vector2(p.x, p.y) / Mathf.Max(0.01f, floaterCanvas.scaleFactor);
            var c = f.Text.color;
            // Fully opaque until 70% of the life, then fading linearly to 0: at t = 0.85, alpha is
            // 0.5.
            c.a = t < 0.7f ? 1 : 1 - (t - 0.7f) / 0.3f;
            f.Text.color = c;
        }

        /// <summary> Between a floater's two endpoints by its act's own progress, so a number
        /// rides an attack up to its blow instead of sitting while the unit closes. </summary>
        Vector3 FighterPoint(Fighter f)
        {
            // Outside a timed move, the fighter's current cell is used as is.
            Vector3 o = CellPos(f.Cell);
            // The position is only interpolated during a move with a positive duration, which
            // also avoids dividing by zero.
            if (f.Act == Act.Moving && f.ActEndMs > f.ActStartMs)
                o = Vector3.Lerp(CellPos(f.FromCell), CellPos(f.Cell), Mathf.Clamp01((float)(battle.TimeMs - f.ActStartMs) / (f.ActEndMs - f.ActStartMs)));
            // The height above the cell depends on what the fighter is. A door sits higher on a
            // walled field, a unit on the wall sits above the wall top, a hero uses WallHeight,
            // and a mounted unit sits above foot level.
            float head = f.IsDoor ? (wallBattle ? wallTop + 0.6f : 2.1f) :
                f.OnWall ? wallTop + 0.9f :
                f.Def.Type == PawnType.Hero ? WallHeight :
                f.Def.Mounted ? 1.05f : 0.9f;
            return o + Vector3.up * head;
        }

        /// <summary> The zone you are placing into, and the troops already down. Green where
        /// this side may stand, red where it may not. </summary>
        void DrawTestOverlay(LineBuilder lb)
        {
            // Drawn only on placement step 2 of test mode, and never while a test runs.
            if (!testMode || testRunning || testStep != 2) return;
            // placeSide 0 is the attacker, which decides whose zone counts as green.
            bool attacking = placeSide == 0;
            var grid = battle.Grid;
            string field = BattleTest.ZoneField(Setup);
            var own = new Color(0.1f, 0.9f, 0.2f, zoneEdit ? 0.55f : 0.45f);
            var no = new Color(1f, 0.08f, 0.06f, zoneEdit ? 0.5f : 0.4f);
            // Every passable cell is filled green or red; blocked cells get no fill. Both colours
            // are brighter while the zone itself is being edited.
            for (int i = 0; i < grid.Count; i++)
            {
                if (battle.TerrainOf(i) == Battle.Blocked) continue;
                lb.Fill(CellPos(i) + Vector3.up * LineLift, 0.44f, BattleTest.InZone(grid.Cells[i], attacking, testEdge, testRadius, field) ? own : no, 0.4f);
            }
            // Placed units of both sides are outlined in their side colour, and placements that
            // fall off the grid are skipped.
            foreach (var (side, atk) in new[] { (Setup.attacker, true), (Setup.defender, false) })
                foreach (var p in side.placed)
                {
                    int i = grid.IndexOf(BattleTest.ToField(p, atk, testEdge, testRadius));
                    var c = atk ? new Color(1f, 0.4f, 0.3f, 0.95f) : new Color(0.35f, 0.6f, 1f, 0.95f);
                    if (i >= 0) Outline(lb, i, c, 0.03f, new Color(c.r, c.g, c.b, 0.25f));
                }
        }

        /// <summary> A run named on the command line that plays in this scene alone, with no
        /// world part before it, comes straight here from the first scene; Awake picks it. </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void FromArgs()
        {
            var all = Environment.GetCommandLineArgs();
            int observe = Array.IndexOf(all, "-observebattle");
            // -observebattle counts only when another argument follows it. Any of these flags
            // marks a run that belongs in this scene.
            bool alone = FxTest || (observe >= 0 && observe + 1 < all.Length) || Array.IndexOf(all, "-siegetest") >= 0
                || Array.IndexOf(all, "-skintest") >= 0 || Array.IndexOf(all, "-ruintest") >= 0;
            // Loads the Battle scene only when it is not already active, so this does not reload
            // the scene after it is loaded.
            if (alone && SceneManager.GetActiveScene().name != "Battle")
                SceneManager.LoadScene("Battle");
        }

        /// <summary>
        /// Builds the shared meshes first, then opens exactly one mode. The checks are tried in
        /// order and the first match wins: shaping, looking, observing, live battle, battle test,
        /// design test, the command-line tests, and finally a default siege.
        /// </summary>
        void Awake()
        {
            Application.targetFrameRate = 60;
            testPage = false;

            // Shared meshes, built once before anything draws.
            hexMesh = BuildHexPrism();
            capsule = PrimitiveMesh(PrimitiveType.Capsule);
            cube = PrimitiveMesh(PrimitiveType.Cube);
            cylinder = PrimitiveMesh(PrimitiveType.Cylinder);
            sphere = PrimitiveMesh(PrimitiveType.Sphere);
            CacheUnitProps();

            var live = WorldSession.Watching;
            // Moves screenshot phase 2 on to 3 when this scene loads.
            if (WorldSession.ShotPhase == 2) WorldSession.ShotPhase = 3;
            // The -autoshot flag only matters in the live branch and the default siege branch.
            bool dev = Array.IndexOf(Environment.GetCommandLineArgs(), "-autoshot") >= 0;
            if (WorldSession.ShapingArmy >= 0 && WorldSession.World != null)
            {
                StartShape();
            }
            else if (WorldSession.LookingCell >= 0 && WorldSession.World != null)
            {
                StartLook();
            }
            else if (Observe.Battle != null)
            {
                StartObserve();
            }
            else if (live != null)
            {
                UseLive(live);
                BuildLiveHud();
                if (dev) StartCoroutine(LiveShots());
                if (WorldView.WallTest) StartCoroutine(WallBattleShots());
                if (WorldView.TroopTest) StartCoroutine(TroopBattleShots());
            }
            else if (BattleTest.Open)
            {
                StartBattleTest();
            }
            else if (DesignEditor.Testing != null)
            {
                // Testing a saved design opens its own field.
                TestDesign(DesignEditor.Testing);
            }
            else if (Array.IndexOf<string>(Environment.GetCommandLineArgs(), "-lifetest") >= 0)
            {
                StartSiege(10, 30, 40);
                StartCoroutine(LifeShots());
            }
            else if (WorldView.EraTest)
            {
                EraBattle();
            }
            else if (FxTest)
            {
                FxBattle();
            }
            else if (Array.IndexOf<string>(Environment.GetCommandLineArgs(), "-siegetest") >= 0)
            {
                MachineSiege();
                StartCoroutine(MachineShots());
            }
            else if (Array.IndexOf<string>(Environment.GetCommandLineArgs(), "-skintest") >= 0)
            {
                SkinBattle();
                StartCoroutine(SkinShots());
            }
            else if (Array.IndexOf<string>(Environment.GetCommandLineArgs(), "-ruintest") >= 0 &&
                     DesignStore.Get("starter-ruin") != null)
            {
                TestDesign(DesignStore.Get("starter-ruin"));
                StartCoroutine(RuinShots());
            }
            else
            {
                StartSiege(12, 40, 60);
                if (dev) StartCoroutine(AutoShot());
            }
        }

        /// <summary> Scripted captures of a default siege, a field battle, heroes, two duels,
        /// the hero panel and the lineup, then quits. </summary>
        System.Collections.IEnumerator AutoShot()
        {
            // Every capture is logged with time since start and average fps.
            void Shot(string name)
            {
                ScreenCapture.CaptureScreenshot(name);
                Debug.Log($"[Ixtera] shot {name} at {Time.realtimeSinceStartup:F1}s fps {fpsAvg:F0}");
            }

            speed = 4f;
            yield return new WaitForSeconds(4f);
            Shot("shot-siege.png");
            yield return new WaitForSeconds(0.5f);
            CameraRig rig = FindFirstObjectByType<CameraRig>();
            // The starting distance is kept so it can be restored before the field battle.
            float far = rig.distance;
            rig.distance = 7f; rig.pitch = 45f; rig.yaw = 20f;
            selectedCell = battle.Grid.IndexOf(new Ixtera.Sim.Hex(2, 1));
            backupEdge = 0;
            edgeShownUntil = Time.unscaledTime + 3f;
            yield return new WaitForSeconds(0.5f);
            Shot("shot-close.png");
            yield return new WaitForSeconds(0.3f);
            rig.distance = 3.2f; rig.pitch = 35f;
            yield return new WaitForSeconds(0.3f);
            Shot("shot-units.png");
            selectedCell = -1;
            yield return new WaitForSeconds(0.5f);

            rig.distance = far; rig.pitch = 58f; rig.yaw = 0f;
            StartField(22, 300);
            yield return new WaitForSeconds(5f);
            Shot("shot-field.png");
            yield return new WaitForSeconds(0.5f);

            foreach (string heroShot in new[] { "shot-hero-a.png", "shot-hero-b.png" })
            {
                // Uses the first living hero in fighter order, so both shots can show the same
                // hero. The loop stops early once no living hero is left.
                var hero = battle.Fighters.Find(x => x.Def.Type == PawnType.Hero && !x.Dead);
                if (hero == null) break;
                rig.focus = CellPos(hero.Cell);
                rig.distance = 3.2f; rig.pitch = 30f; rig.yaw = 30f;
                yield return new WaitForSeconds(0.4f);
                ScreenCapture.CaptureScreenshot(heroShot);
                yield return new WaitForSeconds(0.6f);
            }
            rig.focus = Vector3.zero;

            foreach (var (atkHero, defHero, duel) in new[] { (1, 3, "knight-ranger"), (2, 4, "barbarian-mage") })
            {
                // Hero choices and start level are set before Loadout builds the two loadouts.
                // Portrait and tier are then set per hero.
                attackerHero = atkHero;
                defenderHero = defHero;
                startLevel = 6;
                HeroLoadout atk = Loadout(2);
                HeroLoadout def = Loadout(1);
                atk.PortraitId = atkHero == 1 ? 1101 : 1202;
                atk.Tier = atkHero == 1 ? 6 : 3;
                def.PortraitId = defHero == 3 ? 1302 : 1401;
                def.Tier = defHero == 3 ? 4 : 8;
                Use(Scenarios.Field(4, 0, 1, atk, def, 0, null), "Duel", 4);
                speed = 1f;
                rig.distance = 4.5f; rig.pitch = 30f; rig.yaw = 60f;
                for (int i = 0; i < 3; i++)
                {
                    // Three captures per duel, taken about 2.2 s, 3.5 s and 4.8 s after it starts.
                    yield return new WaitForSeconds(i == 0 ? 2.2f : 1.3f);
                    Shot($"shot-duel-{duel}-{i}.png");
                }
                yield return new WaitForSeconds(0.3f);
            }

            // Restores the first duel's heroes and switches to tab 1 for the hero panel shot.
            attackerHero = 1;
            defenderHero = 3;
            tab = 1;
            yield return new WaitForSeconds(0.3f);
            Shot("shot-panel-heroes.png");
            yield return new WaitForSeconds(0.3f);

            // The lineup shot uses a paused level-1 lineup with heroes cleared.
            tab = 0;
            startLevel = 1;
            paused = true;
            lineup = true;
            ClearHeroes();
            rig.distance = 6f; rig.pitch = 20f; rig.yaw = 0f;
            yield return new WaitForSeconds(0.5f);
            Shot("shot-lineup.png");
            yield return new WaitForSeconds(0.5f);
            Debug.Log($"[Ixtera] autoshot fps={fpsAvg:F0} sim={simMsAvg:F2}ms alive={battle.Fighters.Count}");
            yield return new WaitForSeconds(1f);
            Application.Quit();
        }

        /// <summary> Scatters a pile prop on every blocked cell, its pick, turn and size
        /// seeded by the cell, unless the field already draws its own blockers. </summary>
        void DrawObstacles()
        {
            // Stops when there is no obstacle land type, no battle, a walled or town field, or no
            // KayKit assets.
            if (obstacleLand == 0 || battle == null || wallBattle || townLayout != null || !HasKayKit) return;
            // A designed field that marks its own blocked tiles already shows its blockers, so no
            // props are added.
            if (fieldDesign != null && fieldDesign.cells.Exists(c => c.flag == TileDesign.Blocked)) return;
            string[] pile = obstacleLand == Land.Wood ? ObstacleTrees : obstacleLand == Land.Stone ? ObstacleRocks : ObstacleStones;
            float scale = obstacleLand == Land.Wood ? 0.95f : obstacleLand == Land.Stone ? 3.4f : 2.6f;
            for (int i = 0; i < battle.Grid.Count; i++)
            {
                if (battle.TerrainOf(i) != Battle.Blocked) continue;
                Hex h = battle.Grid.Cells[i];
                // The seed depends only on the cell, so the same cell gets the same prop on every
                // draw. The multiplication wraps as int before the cast.
                uint seed = (uint)(h.Q * 73856093 ^ h.R * 19349663);
                var prop = props.Get(pile[(int)(seed % (uint)pile.Length)]);
                if (prop == null) continue;
                // Turn is (seed>>4) % 360 degrees, and the size factor is 0.85 plus (seed>>9) % 30
                // hundredths, so it lies between 0.85 and 1.14. Cell (0,0) gives seed 0: the first
                // prop, no turn and a size factor of 0.85.
                Matrix4x4 m = Matrix4x4.TRS(CellPos(i), Quaternion.Euler(0f, (seed >> 4) % 360, 0f),
                    Vector3.one * (KayKitScale * scale * (0.85f + (seed >> 9) % 30 / 100f)));
                for (int k = 0; k < prop.meshes.Length; k++)
                    BatchFor(kaykitMaterial, prop.meshes[k], prop.submeshes[k]).Add(m * prop.local[k]);
            }
        }
    }
}
