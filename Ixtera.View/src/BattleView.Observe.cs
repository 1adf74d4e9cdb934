/*
 * Sets up scripted test and observation battles, draws health and rage bars, and builds the battle
 * shown when looking inside a world plot. The scripted setups fill a Battle, hand it to Use, and
 * can start a coroutine. The coroutines wait on battle.TimeMs, aim the CameraRig at the living
 * fighters, capture screenshots and then quit. NoteHpBar fills hpBars with bar entries, and
 * DrawHpBars turns them into batched camera-facing quads and empties the list. RebuildLook builds
 * a plot's battle from the world's preview and records LookKey and PlacesKey as signatures of the
 * world state that build reflects.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Ixtera.Sim;
using Debug = UnityEngine.Debug;

namespace Ixtera.View
{
    public sealed partial class BattleView : MonoBehaviour
    {
        // The era match-up in a single cage: thirty-six first-line men against twenty-four second-line men,
        // so the generations can be read at a glance.
        private void EraBattle()
        {
            // first holds the attackers and mounts the defenders, which arrive first as army 1.
            var first = new List<PawnDef>();
            var mounts = new List<PawnDef>();
            int[] firsts = { 3105, 3202, 3302, 3404, 3501, 5201, 5301, 5401, 5501 };
            int[] seconds = { 6101, 6301, 6401, 6501, 8101, 8201, 8301, 8401 };
            // The modulo cycles through the id arrays: 36 over nine ids gives each id four times,
            // and 24 over eight ids gives each three times. Top's second argument is 3 for this
            // side and 2 for the other.
            for (int i = 0; i < 36; i++) first.Add(PawnTable.Top(firsts[i % firsts.Length], 3));
            for (int i = 0; i < 24; i++) mounts.Add(PawnTable.Top(seconds[i % seconds.Length], 2));
            var b = new Battle(12, PlotKind.Den, -1, 20241024u);
            b.Arrive(new Army(1, 1), mounts, 3, 0);
            b.Arrive(new Army(2, 2), first, 0);
            // RebuildLook sets fieldDesign just before its own Use call, so it is cleared here to
            // keep a design left from an earlier look out of this battle.
            fieldDesign = null;
            Use(b, "Eras", 12);
            // StartCoroutine runs the coroutine at once up to its first yield, and that first step
            // already reads battle, so it is started only after Use.
            StartCoroutine(EraBattleShots());
        }

        private System.Collections.IEnumerator EraBattleShots()
        {
            var rig = FindFirstObjectByType<CameraRig>();
            foreach (var (at, name) in new[] { (2.5f, "march"), (7f, "clash"), (13f, "fight") })
            {
                while (battle.TimeMs < at * 1000f) yield return null;
                if (rig != null)
                {
                    // The centroid covers living fighters other than doors and towers. When none
                    // are left, n stays 0 and focus keeps its old value instead of dividing by
                    // zero.
                    Vector3 c = Vector3.zero; int n = 0;
                    foreach (var f in battle.Fighters) if (!f.Dead && !f.IsDoor && !f.IsTower) { c += CellPos(f.Cell); n++; }
                    if (n > 0) rig.focus = c / n;
                    // The first, "march" shot is framed from 9 units and the later two from 6.
                    rig.distance = name == "march" ? 9f : 6f;
                }
                // WaitForSeconds is scaled by Time.timeScale, so this pause is in game time, not
                // wall-clock time.
                yield return new WaitForSeconds(0.4f);
                // Unity writes the screenshot at the end of the frame, and the yield below lets
                // that frame finish before the next mark is awaited.
                ScreenCapture.CaptureScreenshot("shot-era-battle-" + name + ".png");
                Debug.Log($"[Ixtera] shot shot-era-battle-{name}.png at {battle.TimeMs / 1000} s");
                yield return null;
            }
            Debug.Log("[Ixtera] era test done");
            // Application.Quit ends a built player and is ignored in the editor.
            Application.Quit();
        }

        // Witness the arrow effects: two lines blast away and shots are checked for being airborne.
        public static bool FxTest => System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-fxtest") >= 0;

        private void FxBattle()
        {
            var a = new List<PawnDef>();
            var d = new List<PawnDef>();
            // Eighteen archers over three kinds gives six of each, interleaved.
            int[] archers = { 3306, ToxicRanger, Pyromancer };
            for (int i = 0; i < 18; i++) a.Add(PawnTable.Get(archers[i % archers.Length], 3));
            // Every defender here is the same definition, so only the archer kinds vary between
            // shots.
            for (int i = 0; i < 18; i++) d.Add(PawnTable.Get(3101, 3));
            var b = new Battle(12, PlotKind.Den, -1, 20241024u);
            b.Arrive(new Army(1, 1), d, 3, 0);
            b.Arrive(new Army(2, 2), a, 0);
            fieldDesign = null;
            Use(b, "Effects", 12);
            StartCoroutine(FxShots());
        }

        private System.Collections.IEnumerator FxShots()
        {
            var rig = FindFirstObjectByType<CameraRig>();
            for (int i = 0; i < 8; i++)
            {
                while (battle.TimeMs < (12f + i * 1.6f) * 1000f) yield return null;
                if (rig != null)
                {
                    // Track the living fighters' centroid; alternate close and far.
                    Vector3 c = Vector3.zero; int n = 0;
                    foreach (var f in battle.Fighters) if (!f.Dead && !f.IsDoor && !f.IsTower) { c += CellPos(f.Cell); n++; }
                    if (n > 0) rig.focus = c / n;
                    // The first two shots are taken from 6 units and the remaining six closer,
                    // from 3.8.
                    rig.distance = i < 2 ? 6f : 3.8f;
                }
                yield return new WaitForSeconds(0.25f);     // let a flight or two develop
                string name = $"shot-fx-{i}.png";
                ScreenCapture.CaptureScreenshot(name);
                // Logs how many projectiles are in flight and whether fx is set, so the shot can
                // be matched to a count.
                Debug.Log($"[Ixtera] shot {name} at {battle.TimeMs / 1000} s, {battle.Projectiles.Count} in flight, effects {fx != null}");
                yield return null;
            }
            Debug.Log("[Ixtera] fx test done");
            Application.Quit();
        }

        /// <summary>
        /// Resets every observe flag, then builds the battle named by Observe.Battle. Any id
        /// without its own case falls to the default siege. The shared tail applies weather,
        /// optional shots and a title. "ruin" returns early because TestDesign installs its own
        /// battle.
        /// </summary>
        private void StartObserve()
        {
            fieldDesign = null;     // the siege / failing branches below never set this
            observeWall = observeGate = observeSiege = false;
            observeLand = 0;
            string id = Observe.Battle;
            Battle b;
            // mine serves only the field cases. engines is shared by the walled cases and the
            // default siege.
            var mine = Scenarios.Troops(12);
            // Four engines, two of each id, alternating.
            var engines = new List<PawnDef> { PawnTable.Get(3501), PawnTable.Get(3502), PawnTable.Get(3501), PawnTable.Get(3502) };
            switch (id)
            {
                case "field-beasts":
                case "field-bandits":
                {
                    // A field battle: a full-strength camp of beasts or bandits ringed round the centre,
                    // against the attacker's troops.
                    b = new Battle(10, PlotKind.Den, -1, 20241024u);
                    observeLand = id == "field-beasts" ? Land.Wood : Land.Stone;      // the world grid's own tile ids, not the land table's
                    // The obstacles use the same land id the overlay is given, so the drawn ground
                    // matches the blocking terrain.
                    b.Obstacles(observeLand, id == "field-beasts" ? 11U : 23U);
                    var camp = new Army(-1, 1) { HpPct = 200 };      // full, whatever the world's record of them says
                    // The bandit list repeats 4201, 4202 and 4204 so that both lists hold eight
                    // entries and fill eight ring cells.
                    int[] kinds = id == "field-beasts" ? new[] { 4101, 4102, 4103, 4105, 4107, 4110, 4112, 4119 }
                                                       : new[] { 4201, 4202, 4203, 4204, 4205, 4201, 4202, 4204 };
                    // PlaceRing puts one pawn per entry into the free cells nearest the centre.
                    PlaceRing(b, camp, kinds);
                    b.Arrive(new Army(2, 2, null, Loadout(2)), mine, 0);
                    break;
                }
                case "ruin":
                {
                    var design = DesignStore.Get("starter-ruin");
                    // With no stored design, control jumps into the field case while id is still
                    // "ruin". Every ternary there then takes its non-beast side: Land.Stone, 23U
                    // and the bandit kinds. The title is still looked up under "ruin".
                    if (design == null) goto case "field-beasts";
                    // TestDesign sets up and shows its own battle, so weather is set on the battle
                    // field and the method returns before the shared tail and its Use call.
                    TestDesign(design);
                    battle.Weather = Observe.Weather;
                    if (Observe.Shots) StartCoroutine(Observe.Shoot(id, new[] { 3f, 9f, 16f }));
                    return;
                }
                case "eras":
                {
                    // First-line men for the attacker against second-line men, so the ages can be read off one shot.
                    b = new Battle(9, PlotKind.Den, -1, 20241024u);
                    var a = new List<PawnDef>(); var d = new List<PawnDef>();
                    // Ten a side: 3105 appears twice among the firsts, and 6301 and 8301 twice
                    // among the seconds. Unlike EraBattle, both sides use Top at 3.
                    int[] firsts = { 3105, 3202, 3302, 3404, 5201, 5301, 5401, 5501, 3501, 3105 };
                    int[] seconds = { 6101, 6301, 6401, 6501, 8101, 8201, 8301, 8401, 6301, 8301 };
                    foreach (int k in firsts) a.Add(PawnTable.Top(k, 3));
                    foreach (int k in seconds) d.Add(PawnTable.Top(k, 3));
                    b.Arrive(new Army(1, 1), d, 3, 0);
                    b.Arrive(new Army(2, 2), a, 0);
                    break;
                }
                case "wall":
                case "gate":
                case "open-wall":
                {
                    // A walled plot: a manned wall, a gate with a garrison behind it, a wall nearly down.
                    b = new Battle(10, PlotKind.Door, 1, 20241024u);
                    // gate uses the base gate strength, wall five times it, and open-wall a tenth
                    // of the wall's. Multiplying before dividing keeps the integer result exact
                    // for round values: a base of 1000 gives 5000 and then 500.
                    int gateHp = id == "gate" ? Sim.World.GateHp[0]
                               : id == "wall" ? Sim.World.GateHp[0] * 5
                               : Sim.World.GateHp[0] * 5 * 10 / 100;     // a tenth of the wall's
                    b.SetupWall(gateHp, World.WallArcher(1), id == "open-wall" ? 0 : 5, 1);            // plot level 1
                    if (id == "wall")
                    {
                        // a held wall is manned by fifteen men
                        var crew = new List<PawnDef>();
                        // i % 3 == 0 holds for i = 0, 3, 6, 9 and 12, so the crew is five of 3302
                        // and ten of 3301.
                        for (int i = 0; i < 15; i++) crew.Add(PawnTable.Get(i % 3 == 0 ? 3302 : 3301, 2));
                        b.PlaceOnWall(new Army(-5, 1), crew, false);
                    }
                    if (id == "gate")                                    // a standing garrison behind the gate
                    {
                        var garrison = new Army(-3, 1);
                        // PlaceFront puts each garrison man in the nearest free cell to the
                        // centre, so six men fill the inner ring outward.
                        foreach (var man in Scenarios.Troops(6, 1, 2))
                            PlaceFront(b, garrison, man);
                    }
                    // open-wall sends 12 troops with no engines. wall and gate send 16 troops plus
                    // the four engines, 20 in all.
                    var work = new List<PawnDef>(Scenarios.Troops(id == "open-wall" ? 12 : 16));
                    if (id != "open-wall") work.AddRange(engines);
                    b.Arrive(new Army(2, 2, null, Loadout(2)), work, 1);
                    observeWall = true;
                    observeGate = id == "gate";
                    break;
                }
                case "lair":
                {
                    // A monster lair: the mushroom king and a muster of monsters at full strength,
                    // against a levelled hero's troops.
                    b = new Battle(12, PlotKind.Den, -1, 20241024u);
                    var camp = new Army(-1, 1) { HpPct = 200 };
                    // mob starts with every monster named "Big MushroomKing", then pads with every
                    // seventh entry of Monsters.All until it holds 16. Without a king, indices 0,
                    // 7, 14 and onward are taken, wrapping by the list's count. With 16 or more
                    // kings no padding runs. Monsters.All must be non-empty for the modulo.
                    var mob = new List<int>();
                    foreach (var m in Monsters.All) if (m.Name == "Big MushroomKing") mob.Add(m.Id);
                    for (int k = 0; mob.Count < 16; k += 7) mob.Add(Monsters.All[k % Monsters.All.Count].Id);
                    int placed = 0;
                    // This is the same ring scan as PlaceRing, but it takes monster definitions at
                    // level 2. Entries left over once the radius is exhausted stay unplaced.
                    for (int r = 1; r <= b.Grid.Radius && placed < mob.Count; r++)
                        for (int i = 0; i < b.Grid.Count && placed < mob.Count; i++)
                            if (Hex.Distance(b.Grid.Cells[i], new Hex(0, 0)) == r && b.OccupantOf(i) == -1)
                                b.Place(camp, Monsters.Get(mob[placed++], 2), i);
                    var hero = HeroLoadout.Default(9001);
                    // The hero's Xp is set to the LevelXp entry at index 5 before the troops are
                    // built from its HeroId.
                    hero.Xp = HeroKit.LevelXp[5];
                    b.Arrive(new Army(2, 2, null, hero), Scenarios.Troops(16, 2, 0, hero.HeroId), 0);
                    break;
                }
                default:
                {
                    b = Scenarios.Siege(20, 10, 16, 0, 1, null, null, Loadout(2), Loadout(1), null);
                    // the town's buildings: cell, type, level
                    townLayout = new List<(Hex, int, int)> { (new Hex(5, 0), World.House, 1), (new Hex(-5, 5), World.Barracks, 1), (new Hex(0, -5), World.Market, 1), (new Hex(10, -5), World.Farm, 1),
                        (new Hex(-10, 5), World.House, 2), (new Hex(5, 5), World.Shrine, 1), (new Hex(-5, -5), World.Walls, 2), (new Hex(-15, 10), World.LumberCamp, 1),
                        (new Hex(10, 5), World.Blacksmith, 1), (new Hex(0, 10), World.House, 1), (new Hex(-10, 0), World.Quarry, 1), (new Hex(15, -10), World.Farm, 2) };
                    // PlaceBuilding receives only the cell. Kind and level stay in townLayout
                    // alongside the battle.
                    foreach (var (cell, kind, _) in townLayout) b.PlaceBuilding(cell);
                    observeSiege = true;
                    b.Arrive(new Army(3, 2), engines, 0, 2000);
                    break;
                }
            }
            // This shared tail runs for every case except ruin, which has already returned.
            b.Weather = Observe.Weather;
            if (Observe.Shots) StartCoroutine(Observe.Shoot(id, new[] { 3f, 9f, 16f }));
            // The ?? falls back to the raw id when the matching entry's Title is null.
            string title = System.Array.Find(Observe.Battles, x => x.Id == id).Title ?? id;
            // The caption shows "clear" for WeatherLevel.None and the level's name otherwise. The
            // last argument is the battle grid's radius.
            Use(b, $"{title}  ·  {(Observe.Weather == WeatherLevel.None ? "clear" : Sim.World.LevelName(Observe.Weather))}", b.Grid.Radius);
        }


        /// <summary>
        /// Walks rings from distance 1 outward and, within a ring, cells in grid-index order,
        /// giving each free cell the next kind. The centre cell, at distance 0, is never used.
        /// Kinds left when the radius runs out are dropped.
        /// </summary>
        private static void PlaceRing(Battle b, Army army, int[] kinds)
        {
            int k = 0;
            for (int r = 1; r <= b.Grid.Radius && k < kinds.Length; r++)
                for (int i = 0; i < b.Grid.Count && k < kinds.Length; i++)
                    if (Hex.Distance(b.Grid.Cells[i], new Hex(0, 0)) == r && b.OccupantOf(i) == -1)
                        b.Place(army, PawnTable.Get(kinds[k++]), i);
        }

        /// <summary>
        /// Places def in the first free cell of the innermost ring that has one. If every cell is
        /// taken, nothing is placed and no error is raised.
        /// </summary>
        private static void PlaceFront(Battle b, Army army, PawnDef def)
        {
            for (int r = 1; r <= b.Grid.Radius; r++)
                for (int i = 0; i < b.Grid.Count; i++)
                    if (Hex.Distance(b.Grid.Cells[i], new Hex(0, 0)) == r && b.OccupantOf(i) == -1)
                    { b.Place(army, def, i); return; }
        }

        private void NoteHpBar(Fighter f, Vector3 pos)
        {
            // Skipping MaxHp <= 0 also keeps the fraction below from dividing by zero.
            if (f.Dead || f.IsTower || f.MaxHp <= 0) return;        // towers use the door's line
            float fraction = Mathf.Clamp01((float)f.Hp / f.MaxHp);
            // Doors get a single wide bar above their cell: wallTop + 0.45 up in a wall battle,
            // otherwise 1.9. They get no rage bar.
            if (f.IsDoor) { hpBars.Add((CellPos(f.Cell) + Vector3.up * (wallBattle ? wallTop + 0.45f : 1.9f), fraction, f.Camp, 1.6f)); return; }
            bool big = f.Def.Type == PawnType.Hero;
            bool riding = f.Def.Mounted;
            // Heroes get a higher, wider bar (1.05 up, 0.6 wide). Mounted pawns sit at 0.95 and
            // others at 0.8, with width 0.42.
            var at = pos + Vector3.up * (big ? 1.05f : riding ? 0.95f : 0.8f);
            float width = big ? 0.6f : 0.42f;
            hpBars.Add((at, fraction, f.Camp, width));
            // A rage bar is added only when RageNeeded is positive. It sits width·0.13 + 0.035
            // below the health bar, about 0.09 for a 0.42 bar. Its camp slot holds RageFull or
            // RageFilling, which is how DrawHpBars tells it apart, so camp ids must not equal
            // those values.
            int need = battle != null ? battle.RageNeeded(f) : 0;
            if (need > 0)
            {
                float r = Mathf.Clamp01((float)f.Rage / need);
                hpBars.Add((at - Vector3.up * (width * 0.13f + 0.035f), r, r >= 1 ? RageFull : RageFilling, width));
            }
        }

        /// <summary>
        /// Sets the legacy color plus _BaseColor when the shader has it, and emission at 60% of the
        /// colour so the bars read in shade.
        /// </summary>
        private static void Tint(Material m, Color c)
        {
            m.color = c;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", c * 0.6f);
        }

        private void DrawHpBars()
        {
            var cam = Camera.main;
            // The list is cleared even when nothing is drawn, so entries never pile up across
            // frames without a camera.
            if (cam == null || hpBars.Count == 0) { hpBars.Clear(); return; }
            if (barQuad == null) barQuad = PrimitiveMesh(PrimitiveType.Quad);
            if (barBack == null) { barBack = new Material(flashMaterial); Tint(barBack, new Color(0.08f, 0.07f, 0.06f, 1f)); }
            var rot = cam.transform.rotation;
            var right = cam.transform.right;
            foreach (var (at, fraction, camp, width) in hpBars)
            {
                bool rage = camp == RageFilling || camp == RageFull;
                // Fill materials are created once per camp key and cached in barFill. Rage bars
                // get a fixed gold or orange. Camp bars take the camp material's base colour,
                // lightened 15% toward white.
                if (!barFill.TryGetValue(camp, out var fill)) { fill = new Material(flashMaterial); Tint(fill, rage ? (camp == RageFull ? new Color(1f, 0.86f, 0.25f) : new Color(1f, 0.5f, 0.12f)) : Color.Lerp(CampMaterial(camp).HasProperty("_BaseColor") ? CampMaterial(camp).GetColor("_BaseColor") : CampMaterial(camp).color, Color.white, 0.15f)); barFill[camp] = fill; }
                // Health bars are 0.13 of their width tall and rage bars 0.07. A full rage bar
                // pulses between 1 and 1.35 times that height at 8 radians per second.
                float height = width * (rage ? 0.07f : 0.13f);
                if (camp == RageFull) height *= 1 + 0.35f * (0.5f + 0.5f * Mathf.Sin(Time.time * 8));
                var back = BatchFor(barBack, barQuad);
                // The dark backing is 0.04 larger than the bar in each direction, leaving a
                // border.
                var m = Matrix4x4.TRS(at, rot, new Vector3(width + 0.04f, height + 0.04f, 1));
                back.Add(in m);
                // Shifts the fill's centre left by half the missing part so it stays anchored to
                // the left edge. For width 0.42 at half health, the 0.21-wide fill moves 0.105
                // left. The small nudge toward the camera draws it over the backing.
                var left = at - right * (width * (1 - fraction) / 2) - cam.transform.forward * 0.01f;
                // An empty bar draws only its backing.
                if (fraction > 0)
                {
                    var part = BatchFor(fill, barQuad);
                    m = Matrix4x4.TRS(left, rot, new Vector3(width * fraction, height, 1));
                    part.Add(in m);
                }
            }
            hpBars.Clear();
        }

        // The plot-card test from inside: logs whether the centre is walled, takes a shot, then selects the centre cell.
        private System.Collections.IEnumerator PlotCardInsideShots()
        {
            yield return new WaitForSeconds(1.5f);                 // the field's fighters have thought about it
            // IndexOf gives -1 when the grid has no centre cell, which the log guards against
            // before asking for its terrain.
            int centre = battle.Grid.IndexOf(new Hex(0, 0));
            Debug.Log($"[Ixtera] plot card test: inside, middle blocked {centre >= 0 && battle.TerrainOf(centre) == Terrain.Wall}, building cell {plotBuildingCell}");
            ScreenCapture.CaptureScreenshot("shot-plotcard-inside.png");
            Debug.Log("[Ixtera] shot shot-plotcard-inside.png");
            yield return new WaitForSeconds(0.4f);
            selectedCell = centre;
            yield return new WaitForSeconds(1f);
            // The tap opens the building's window in here; the run goes on back on the map, at its card.
            Popup.CloseAll(); WorldSession.OpenTileOnReturn = lookCell; BackToMap();
        }

        // -armstest ends inside the capital: a shot as it stands and, when troops of ours stand
        // there, one while setting their formation; then it quits.
        private System.Collections.IEnumerator ArmsLookShots()
        {
            yield return new WaitForSeconds(2f);
            Shot("shot-arms-inside.png");
            yield return null;
            // The formation shot is taken only when the plot is ours and troops of ours stand on
            // it. It locks the rig and rebuilds the HUD in setting mode first.
            if (LookOwn && LookHasMine())
            {
                lookSetting = true;
                if (lookRig != null) lookRig.locked = true;
                testOverlay++;
                BuildLookHud();
                yield return new WaitForSeconds(1f);
                Shot("shot-arms-inside-formation.png");
                yield return null;
            }
            Debug.Log("[Ixtera] arms test done");
            Application.Quit();
        }

        // ---- looking inside a plot ----

        private Sim.World LookWorld => WorldSession.World;

        private void StartLook()
        {
            // LookingCell is reset to -1 once read, so the request is used up. A failed build goes
            // straight back to the map.
            lookCell = WorldSession.LookingCell;
            lookBuilt = false;
            lookMovesPending = 0;
            WorldSession.LookingCell = -1;
            if (!RebuildLook()) { BackToMap(); return; }
            BuildLookHud();
            var rig = lookRig = FindFirstObjectByType<CameraRig>();
            // Frames a width of radius·0.75 + 2, e.g. 9.5 for radius 10, at a steep 62° pitch
            // facing the centre.
            if (rig != null) { rig.Frame(battle.Grid.Radius * 0.5f * 1.5f + 2f, 24f * Sqrt3); rig.pitch = 62f; rig.yaw = 0f; rig.focus = Vector3.zero; }
            if (WorldView.ArmsTest) StartCoroutine(ArmsLookShots());
            if (WorldView.PlotCardTest) StartCoroutine(PlotCardInsideShots());
            if (WorldView.CapitalFieldTest) StartCoroutine(CapitalFieldInsideShots());
        }

        /// <summary>Build the looked-at plot's battle and put it on the board, keeping the camera.</summary>
        private bool RebuildLook()
        {
            var w = LookWorld;
            if (w == null || lookCell < 0) return false;
            var enc = w.Preview(WorldSession.Me, lookCell);
            if (enc == null) return false;
            var map = w.Map;
            observeWall = observeGate = false;
            // Only sieges carry a town layout and town cells. Other plots mark their own cell as
            // the building cell.
            observeSiege = enc.Siege;
            townLayout = enc.Siege ? w.TownLayout(lookCell) : null;     // the lot overlay — type ids mean what the land table's mean
            townCells = enc.Siege ? w.TownCells(lookCell) : null;
            plotBuildingCell = enc.Siege ? -1 : lookCell;
            observeLand = enc.Siege ? Terrain.Open : map.Type[lookCell];       // the overlay only — the battle's ground is the custom design built just below
            fieldDesign = DesignStore.ForCell(map, lookCell, out _);            // the developed ground
            lookField = LookWorld.ZoneFieldOf(lookCell, enc.Siege, false);   // the world view's field, same judge as the overlay
            // keepFrame is set only on rebuilds after the first successful one, so Use keeps the
            // camera where the player left it. It is reset straight after so later Use calls frame
            // normally.
            keepFrame = battle != null && lookBuilt;
            Use(enc.Battle, "Inside " + LookPlotName(), enc.Battle.Grid.Radius);
            keepFrame = false;
            lookBuilt = true;
            lookBuilds++;
            paused = true;               // play one move at a time
            lookPick = -1;
            // Both signatures are stored as of this build, describing the world state the shown
            // battle reflects.
            lookKey = LookKey();
            lookPlacesKey = PlacesKey();
            testOverlay++;
            return true;
        }

        /// <summary>Everything that changes the battle inside: owner, scouting, buildings, a battle there and the armies standing on it.</summary>
        private string LookKey()
        {
            var w = LookWorld;
            var sb = new StringBuilder();
            // The owner comes first, then the time of our latest scouting of the cell, 0 when
            // never scouted.
            sb.Append(w.Owner[lookCell]).Append('|').Append(w.ScoutedAt(WorldSession.Me, lookCell)?.AtMs ?? 0L);
            if (w.Buildings != null)            // a structure added is the man changing, and its type and level too
            {
                // 'r' or 'u' records whether the structure is ready, so finishing it changes the
                // key.
                sb.Append('b').Append(w.Buildings[lookCell].Type).Append('.').Append(w.Buildings[lookCell].Level).Append(w.Ready(lookCell) ? 'r' : 'u');
                if (w.IsCapital(lookCell))      // the surrounding lots are part of the capital's battle
                    foreach (int c in w.TownCells(lookCell)) sb.Append('t').Append(c).Append('.').Append(w.Buildings[c].Type).Append('.').Append(w.Buildings[c].Level);
            }
            sb.Append(w.BattleAt(lookCell) != null ? 'B' : '-');
            foreach (var a in w.Armies)
                if (a.Cell == lookCell && !a.Marching)
                {
                    sb.Append('|').Append(a.Id).Append(':').Append(a.BattleId);
                    // Each troop adds its id, level, a mount flag and its health divided by 50. If
                    // health is whole-numbered, changes within one step of 50 leave the key alone.
                    for (int i = 0; i < a.Troops.Count; i++) sb.Append(',').Append(a.Troops[i].Id).Append(a.Troops[i].Level).Append(a.Troops[i].Mounted ? 'h' : '-').Append(World.HealthOf(a, i) / 50);
                }
            return sb.ToString();
        }

        /// <summary>The plot differs only in where its defenders stand — no rebuild, just their hexes.</summary>
        private string PlacesKey()
        {
            var sb = new StringBuilder();
            // Only standing armies with defend places count. Each one adds its id and every chosen
            // hex, so moving a defender changes this key but not LookKey.
            foreach (var a in LookWorld.Armies)
                if (a.Cell == lookCell && !a.Marching && a.DefendPlaces != null)
                { sb.Append('|').Append(a.Id); foreach (short p in a.DefendPlaces) sb.Append('d').Append((int)p); }
            return sb.ToString();
        }

        /// <summary>
        /// False when there is no world or the looked-at cell belongs to someone other than
        /// WorldSession.Me.
        /// </summary>
        private bool LookOwn => LookWorld != null && LookWorld.Owner[lookCell] == WorldSession.Me;
    }
}
