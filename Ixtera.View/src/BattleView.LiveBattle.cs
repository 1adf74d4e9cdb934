/*
 * Draws the buildings on a battle field, starts either a watched world battle or a local practice
 * battle, runs it each frame, and builds the ground and scenery around it. UseLive and the
 * practice starters all end in Use, which resets the per-battle view state, picks the first
 * attacker and defender armies and calls BuildGround. Update either lets WorldSession advance the
 * whole world, through LiveUpdate, or ticks the local battle in fixed steps, and then handles the
 * pointer and draws. Placement uses one axial hex layout (CellPos, HexPos, PointToHex), and
 * CellHash gives each hex the same scenery on every rebuild. BuildGround stores the wall hexagon,
 * which InWallRing and GroundHeight then read to keep hills and props out of the walled town.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Ixtera.Sim;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Ixtera.View
{
    public sealed partial class BattleView : MonoBehaviour
    {
        // ---- buildings on the field -----------------------------------------

        // The building that stands on the fought-over plot, at the centre hex.
        private void DrawPlotBuilding()
        {
            var world = WorldSession.World;
            // plotBuildingCell is -1 for siege and wall battles (see UseLive), so only a plain
            // field battle over a world plot gets past this check.
            if (plotBuildingCell < 0 || world == null || world.Buildings == null || battle == null || !HasKayKit)
                return;
            var building = world.Buildings[plotBuildingCell];
            var owner = world.Owner[plotBuildingCell];
            var centre = battle.Grid.IndexOf(new Hex(0, 0));
            // The building is drawn only where the battle treats the centre hex as Blocked
            // terrain, so the model stands where no fighter can walk; an empty plot (type 0) or an
            // unowned one draws nothing.
            if (building.Type == 0 || owner < 0 || centre < 0 || battle.TerrainOf(centre) != Battle.Blocked)
                return;
            var colour = CampColour(Kit(World.CampOf(owner)));
            // A plot the world does not report as ready shows scaffolding first. If that prop is
            // missing, or the plot is ready, the town model for the type and level is used, then
            // the plain home model. If none of them is loaded, nothing is drawn.
            var prop = !world.Ready(plotBuildingCell) ? props.Get("building_scaffolding") : null;
            if (prop == null)
                prop = props.Get(TownModel(building.Type, building.Level, colour)) ?? props.Get("building_home_A_" + colour);
            if (prop == null)
                return;
            // The fixed 30° yaw and the scale used here differ from the town buildings in
            // DrawTown. The plot building sits alone on the centre hex.
            var place = Matrix4x4.TRS(CellPos(centre), Quaternion.Euler(0f, 30f, 0f), Vector3.one * 1.2124361f);
            for (var i = 0; i < prop.meshes.Length; i++)
            {
                // Each mesh of a prop is queued in the batch for its material, mesh and submesh,
                // with the prop's own local matrix applied after the placement.
                var batch = BatchFor(kaykitMaterial, prop.meshes[i], prop.submeshes[i]);
                batch.Add(place * prop.local[i]);
            }
        }

        // The besieged town's buildings, each on its own hex.
        private void DrawTown()
        {
            // The colour comes from the castle door's camp, so a siege with no Door draws no town
            // at all.
            if (townLayout == null || battle == null || !HasKayKit || battle.Door == null)
                return;
            var colour = CampColour(Kit(battle.Door.Camp));
            foreach (var (hex, type, level) in townLayout)
            {
                var cell = battle.Grid.IndexOf(hex);
                // Layout hexes that fall outside this battle's grid, or that are not Blocked, are
                // skipped. A building is never drawn where fighters can stand.
                if (cell < 0 || battle.TerrainOf(cell) != Battle.Blocked)
                    continue;
                var prop = props.Get(TownModel(type, level, colour)) ?? props.Get("building_home_A_" + colour);
                if (prop == null)
                    continue;
                // The yaw is one of six 60° steps chosen from the hex. For example, (1,2) gives
                // 7+6=13, then 13%6=1, so 90°; and (-1,0) gives -7%6=-1, then +6 and %6 give 5, so
                // 330°. The extra +6 and %6 keep negative coordinates in the range 0..5.
                var yaw = 30f + ((hex.Q * 7 + hex.R * 3) % 6 + 6) % 6 * 60f;
                var place = Matrix4x4.TRS(CellPos(cell), Quaternion.Euler(0f, yaw, 0f), Vector3.one * 1.1258335f);
                for (var i = 0; i < prop.meshes.Length; i++)
                {
                    var batch = BatchFor(kaykitMaterial, prop.meshes[i], prop.submeshes[i]);
                    batch.Add(place * prop.local[i]);
                }
            }
        }

        /// <summary>
        /// Turns a building type and level into a model name. The kit argument receives the colour
        /// string from CampColour. Any type not listed falls back to the plain home model. Walls
        /// grow with level: 1 or lower is tower A, 2 is tower B, and 3 or higher is the catapult
        /// tower.
        /// </summary>
        private static string TownModel(int type, int level, string kit)
        {
            switch (type)
            {
                case World.House:
                case World.Apartment:
                case World.Habitat:
                    // Housing switches to the larger home model from level 2 upward.
                    return level < 2 ? "building_home_A_" + kit : "building_home_B_" + kit;
                case World.Farm:
                    return "building_windmill_" + kit;
                case World.LumberCamp:
                case World.SawMill:
                    return "building_lumbermill_" + kit;
                case World.Quarry:
                case World.GoldMine:
                case World.CrystalMine:
                case World.IronQuarry:
                    return "building_mine_" + kit;
                case World.SteelWorks:
                    return "building_blacksmith_" + kit;
                case World.Barracks:
                case World.DrillGround:
                    return "building_barracks_" + kit;
                case World.Market:
                    return "building_market_" + kit;
                case World.Shrine:
                case World.Cathedral:
                    return "building_church_" + kit;
                case World.Walls:
                    if (level >= 3)
                        return "building_tower_catapult_" + kit;
                    return level == 2 ? "building_tower_B_" + kit : "building_tower_A_" + kit;
                case World.GreatWork:
                case World.ResearchLab:
                    return "building_tower_B_" + kit;
                case World.School:
                    return "building_tavern_" + kit;
                case World.IronMine:
                case World.OilWell:
                case World.Factory:
                case World.Blacksmith:
                    return "building_blacksmith_" + kit;
                case World.University:
                    return "building_tower_A_" + kit;
                case World.Harbour:
                    return "building_watermill_" + kit;
                case World.GrandLibrary:
                    return "building_castle_" + kit;
                default:
                    return "building_home_A_" + kit;
            }
        }

        // ---- watching a battle of the world ---------------------------------

        private void UseLive(WorldBattle wb)
        {
            live = wb;
            wallBattle = wb.Wall;
            // Only a siege has a town layout, drawn by DrawTown.
            townLayout = wb.Siege ? WorldSession.World?.TownLayout(wb.Cell) : null;
            // Only a plain field battle shows the single building of the fought-over plot, so
            // siege and wall battles set -1 here.
            plotBuildingCell = wb.Siege || wb.Wall ? -1 : wb.Cell;
            // In open battles the land type of the cell is kept for obstacles; siege and wall
            // battles use 0.
            obstacleLand = !wb.Siege && !wb.Wall && WorldSession.World != null
                ? WorldSession.World.Map.Type[wb.Cell]
                : 0;
            gateBattle = wb.Wall && wb.Gate;
            var world = WorldSession.World;
            var map = world.Map;
            // The title reads like "Land Lv.N (col, row)", built from the land name and level of
            // the world map cell.
            liveTitle = string.Format("{0} Lv.{1} ({2}, {3})", Land.Name(map.Type[wb.Cell]), map.Level[wb.Cell], map.Col(wb.Cell), map.Row(wb.Cell));
            // Wall battles carry no tile design, so BuildGround draws its random field props
            // instead.
            fieldDesign = wb.Wall ? null : DesignStore.ForCell(map, wb.Cell, out _);
            var holder = world.CapitalOwner(wb.Cell);
            if (wb.Siege)
            {
                // A siege title names the player who holds the capital at this cell. With no such
                // player it names the holder camp.
                liveTitle = string.Format("the capital of {0} ({1}, {2})",
                    holder >= 0 ? world.Players[holder].Name : WorldSession.CampName(wb.Battle.HolderCamp),
                    map.Col(wb.Cell), map.Row(wb.Cell));
            }
            // The battle passed here is live.Battle, so the block in Use that reads the practice
            // observe* settings is skipped, and the flags set above stay in force.
            Use(wb.Battle, "Battle at " + liveTitle, wb.Battle.Grid.Radius);
            // The world calls this hook with a battle it has just ticked. The hook ignores every
            // battle but the watched one, flashes each hit target for 100 ms of battle time, and
            // turns each cast into an effect. BackToMap removes the hook.
            world.AfterBattleTick = b =>
            {
                if (b != live)
                    return;
                foreach (var hit in b.Battle.Hits)
                    flashUntil[hit.TargetId] = b.Battle.TimeMs + 100;
                foreach (var cast in b.Battle.Casts)
                    AddEffect(cast);
            };
        }

        private void LiveUpdate()
        {
            // The local speed and pause copy the world's, because in a live battle the world
            // drives the clock and this view only shows it.
            speed = WorldSession.Speed;
            paused = WorldSession.Paused;
            BattleKeys();
            var watch = Stopwatch.StartNew();
            // The whole world advances by the frame's scaled time, not just this battle. simMsAvg
            // is an exponential average that gives each new frame a weight of 0.05.
            WorldSession.Advance(Time.deltaTime, null);
            simMsAvg = Mathf.Lerp(simMsAvg, (float)watch.Elapsed.TotalMilliseconds, 0.05f);
            // The battle counts as over once the world no longer lists it. liveOver then stays
            // set, and LivePanel shows the result.
            if (!liveOver && WorldSession.FindBattle(live.Id) == null)
                liveOver = true;
        }

        private void BattleKeys()
        {
            if (live == null)
                return;
            if (Keys.Down(KeyCode.Escape) || Keys.Down(KeyCode.M))
                BackToMap();
        }

        private void BackToMap()
        {
            // The flag stops a second scene load when Escape, M, the button or LiveShots ask to
            // leave in the same or a later frame. Update also stops at once once it is set.
            if (leaving)
                return;
            leaving = true;
            // The hook is cleared so that the world, which lives on after this scene, stops
            // calling into this view.
            if (WorldSession.World != null)
                WorldSession.World.AfterBattleTick = null;
            WorldSession.WatchingBattleId = 0;
            lookCell = -1;
            AreaArmies.Close();
            SceneManager.LoadScene("World");
        }

        private int Kit(int camp)
        {
            // Practice battles clamp the camp into 0..4. For example, camp 7 uses kit 4 and camp
            // -1 uses kit 0. Live battles ask WorldSession for the camp's kit.
            if (live == null)
                return Mathf.Clamp(camp, 0, 4);
            return WorldSession.KitOf(camp);
        }

        private string CampLabel(int camp)
        {
            if (live != null)
                return WorldSession.CampName(camp);
            // Practice labels match Use, which takes camp 2 as the attacker and camp 1 as the
            // defender.
            if (camp == 2)
                return "Attacker";
            if (camp == 1)
                return "Defender";
            return "Camp " + camp;
        }

        private void LivePanel()
        {
            GUILayout.Label(string.Format("<b>{0} {1}</b>  t={2:F1}s", live.Siege ? "Siege of" : "Battle at", liveTitle, battle.TimeMs / 1000f), Rich());

            // A sorted dictionary lists the sides in rising camp order. Dead fighters, the door
            // and towers are left out, so the counts are fighters still standing.
            var standing = new SortedDictionary<int, int>();
            foreach (var f in battle.Fighters)
            {
                if (f.Dead || f.IsDoor || f.IsTower)
                    continue;
                standing[f.Camp] = (standing.TryGetValue(f.Camp, out var n) ? n : 0) + 1;
            }
            foreach (var side in standing)
            {
                GUILayout.Label(string.Format("<color=#{0}>{1}</color>  {2} standing",
                    ColorUtility.ToHtmlStringRGB(KitTint[Kit(side.Key)]), CampLabel(side.Key), side.Value), Rich());
            }
            if (battle.Door != null)
            {
                GUILayout.Label(battle.Door.Dead
                    ? "<b>The castle has fallen</b>"
                    : string.Format("Castle door {0}/{1} (struck only once its defenders are gone)", battle.Door.Hp, battle.Door.MaxHp), Rich());
            }
            if (battle.PendingArrivals > 0)
                GUILayout.Label(string.Format("{0} waiting at the edge", battle.PendingArrivals), Rich());
            GUILayout.Label(string.Format("FPS {0:F0}   world {1:F2} ms/frame", fpsAvg, simMsAvg), Rich());
            if (liveOver)
            {
                string result;
                // The garrison camp is checked before the general case. Any negative winner reads
                // as no winner.
                if (battle.Winner == World.GarrisonCamp)
                    result = "<b>The garrison held</b>";
                else if (battle.Winner >= 0)
                    result = "<b><color=#" + ColorUtility.ToHtmlStringRGB(KitTint[Kit(battle.Winner)]) + ">" + CampLabel(battle.Winner) + " won</color></b>";
                else
                    result = "<b>No winner</b>";
                GUILayout.Label(result, Rich());
            }

            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Speed", GUILayout.Width(48f));
            foreach (var s in new[] { 1f, 2f, 4f })
            {
                // Each toggle shows as on while the world runs at that speed. GUILayout.Toggle
                // returns the shown state, so the active button sets the same values again each
                // frame, and clicking another sets its speed and unpauses.
                if (GUILayout.Toggle(!WorldSession.Paused && Mathf.Approximately(WorldSession.Speed, s), "x" + s, GUI.skin.button))
                {
                    WorldSession.Speed = s;
                    WorldSession.Paused = false;
                }
            }
            // The pause button writes straight to the world, so it pauses the whole world and not
            // just this view.
            WorldSession.Paused = GUILayout.Toggle(WorldSession.Paused, "||", GUI.skin.button);
            GUILayout.EndHorizontal();
            GUILayout.Label("The whole world keeps running while you watch.", Rich());
            GUILayout.Space(6f);
            showGrid = GUILayout.Toggle(showGrid, " Show hex grid");
            if (GUILayout.Button("Back to the map"))
                BackToMap();
        }

        // Screenshots of a watched battle: start, close up, and the end.
        private IEnumerator LiveShots()
        {
            // Takes three screenshots in a row: one at the start, one zoomed to at most 9 units at
            // a 40° pitch, and one after the battle ends. Then it hands off to the map with
            // ShotPhase 1.
            var rig = FindFirstObjectByType<CameraRig>();
            yield return new WaitForSeconds(1.5f);
            Shot("shot-watch-1.png");
            rig.distance = Mathf.Min(rig.distance, 9f);
            rig.pitch = 40f;
            yield return new WaitForSeconds(2.5f);
            Shot("shot-watch-2.png");
            WorldSession.Speed = 4f;
            rig.distance *= 1.6f;
            // Waits at most 300 × 0.2 s, about 60 s, for the battle to end, at four times speed.
            // WaitForSeconds counts scaled time.
            for (var i = 0; i < 300 && !liveOver; i++)
                yield return new WaitForSeconds(0.2f);
            yield return new WaitForSeconds(0.6f);
            Shot("shot-watch-end.png");
            yield return new WaitForSeconds(0.3f);
            // Speed goes back to 1 before leaving, because the speed is world state that outlives
            // this scene.
            WorldSession.Speed = 1f;
            WorldSession.ShotPhase = 1;
            BackToMap();
        }

        private void Shot(string file)
        {
            ScreenCapture.CaptureScreenshot(file);
            UnityEngine.Debug.Log(string.Format("[Ixtera] shot {0} at {1:F1}s fps {2:F0}", file, Time.realtimeSinceStartup, fpsAvg));
        }

        // ---- practice scenarios ---------------------------------------------

        private void TestDesign(TileDesign d)
        {
            fieldDesign = d;
            // The field is never smaller than radius 6, whatever the design asks for.
            var radius = Mathf.Max(6, d.fieldRadius);
            var plan = DesignStore.PlanOf(d);
            var garrison = plan.Garrison();
            // A design with no garrison becomes a plain field fight of 40 troops a side.
            if (garrison == null)
            {
                Use(Scenarios.Field(radius, 40, 1, Loadout(2), Loadout(1), -1, plan), "Test: " + d.name, radius);
                return;
            }
            // A fixed seed lets each test of the same design replay the same way.
            var b = new Battle(radius, default(PlotKind), -1, 20241024u);
            plan.ApplyTo(b);
            // Garrison troops go into a camp-1 army with HpPct 200.
            var holders = new Army(-1, 1, null, null) { HpPct = 200 };
            // the garrison fills the rings from the centre outwards
            for (int placed = 0, ring = 1; ring <= radius && placed < garrison.Count; ring++)
            {
                // Each ring rescans the whole grid. Cells the plan has already filled (occupant
                // not -1) are skipped, and the centre hex (ring 0) is never used. For example, 8
                // troops with 6 free hexes on ring 1 put 6 there and 2 on ring 2.
                for (var i = 0; i < b.Grid.Count && placed < garrison.Count; i++)
                {
                    if (Hex.Distance(b.Grid.Cells[i], new Hex(0, 0)) == ring && b.OccupantOf(i) == -1)
                        b.Place(holders, garrison[placed++], i);
                }
            }
            // Forty attackers in camp 2 arrive at time 0 to face the garrison.
            b.Arrive(new Army(2, 2, null, Loadout(2)), Scenarios.Troops(40, 1, 0, 0), 0, 0);
            Use(b, "Test: " + d.name, radius);
        }

        private void StartSiege(int radius, int defenders, int attackers)
        {
            fieldDesign = null;
            Use(Scenarios.Siege(radius, defenders, attackers, 0, 1, null, null, Loadout(2), Loadout(1), null),
                string.Format("Siege {0} v {1}", defenders, attackers), radius);
        }

        private void StartField(int radius, int perSide)
        {
            fieldDesign = null;
            Use(Scenarios.Field(radius, perSide, 1, Loadout(2), Loadout(1), -1, null),
                string.Format("Field {0} v {1}", perSide, perSide), radius);
        }

        private void Use(Battle b, string name, int radius)
        {
            // For a practice battle the wall, gate, town and obstacle choices come from the
            // observe* settings. A live battle keeps what UseLive set.
            if (b != live?.Battle)
            {
                wallBattle = b.WallSide != 0 && observeWall;
                gateBattle = wallBattle && observeGate;
                if (!observeSiege)
                    townLayout = null;
                obstacleLand = observeLand;
            }
            battle = b;
            scenarioName = name;
            scenarioRadius = radius;
            accMs = 0f;
            // Clears the view state tied to the previous battle: turn facings, hit flashes,
            // effects, heroes, hover and selection.
            facing.Clear();
            flashUntil.Clear();
            effects.Clear();
            ClearHeroes();
            hoverCell = selectedCell = -1;
            cursorFor = cursorSel = -2;
            attackerArmy = defenderArmy = null;
            // The first camp-2 army and the first camp-1 army become the attacker and defender
            // shown in the HUD. Later armies of either camp are not picked.
            foreach (var army in b.Armies)
            {
                if (army.Camp == 2 && attackerArmy == null)
                    attackerArmy = army;
                if (army.Camp == 1 && defenderArmy == null)
                    defenderArmy = army;
            }
            // Practice armies take the priorities chosen in the view. Live armies keep those from
            // the world.
            if (live == null)
                ApplyPriorities();
            BuildGround();
            SpawnWildlife();
            var rig = FindFirstObjectByType<CameraRig>();
            // For example, radius 8 frames 8×0.75+2 = 8 units. keepFrame leaves the camera as it
            // is.
            if (rig != null && !keepFrame)
                rig.Frame(radius * 0.5f * 1.5f + 2f, 24f * Sqrt3);
        }

        private void ApplyPriorities()
        {
            foreach (var army in battle.Armies)
                army.Priority = Priorities[army.Camp == 2 ? attackerPrio : defenderPrio].order;
        }

        private void SendBackup(int camp, int count)
        {
            // The army takes the current id, and the troops are built with the id after it, since
            // nextArmyId is raised in between. ApplyPriorities then covers the newcomer too.
            var army = new Army(nextArmyId++, camp, null, null);
            battle.Arrive(army, Scenarios.Troops(count, 1, nextArmyId, 0), backupEdge, battle.TimeMs);
            ApplyPriorities();
        }

        // ---- frame ----------------------------------------------------------

        private void Update()
        {
            if (leaving)
                return;
            // The floor on the frame time avoids dividing by zero. The frame rate is smoothed with
            // weight 0.05.
            fpsAvg = Mathf.Lerp(fpsAvg, 1f / Mathf.Max(Time.unscaledDeltaTime, 0.0001f), 0.05f);
            if (testMode)
                TestUpdate();
            if (lookCell >= 0)
                LookUpdate();
            if (shapeArmy >= 0)
                ShapeUpdate();
            if (live != null)
            {
                LiveUpdate();
                UpdateLiveHud();
            }
            else if (!paused && !battle.Over)
            {
                // fixed 50 ms ticks, at most 40 per frame
                accMs += Time.deltaTime * 1000f * speed;
                var watch = Stopwatch.StartNew();
                var ticks = 0;
                // ticks counts how many ran, but stops counting once accMs is short. After 40
                // ticks in one frame the loop ends even if time is still owed.
                while (accMs >= Battle.TickMs && ticks++ < 40)
                {
                    accMs -= Battle.TickMs;
                    battle.Tick();
                    foreach (var hit in battle.Hits)
                        flashUntil[hit.TargetId] = battle.TimeMs + 100;
                    foreach (var cast in battle.Casts)
                        AddEffect(cast);
                    if (testMode)
                        NoteTestTick();
                    if (battle.Over)
                        break;
                }
                // When the cap is reached the owed time is dropped, so a slow frame does not pile
                // up more ticks for the next ones.
                if (ticks >= 40)
                    accMs = 0f;
                simMsAvg = Mathf.Lerp(simMsAvg, (float)watch.Elapsed.TotalMilliseconds, 0.05f);
            }
            HandlePointer();
            Draw();
        }

        private Vector3 CellPos(int cell)
        {
            var h = battle.Grid.Cells[cell];
            // The axial layout: each step in Q moves x by 0.5·Sqrt3, and each step in R moves x by
            // half that and z by -0.75. HexPos uses the same formula for hexes that need not be in
            // the grid.
            return new Vector3(0.5f * Sqrt3 * (h.Q + h.R * 0.5f), 0f, -0.75f * h.R);
        }

        private Batch BatchFor(Material mat, Mesh mesh, int submesh = 0)
        {
            return BatchIn(batches, mat, mesh, submesh);
        }

        private static Batch BatchIn(Dictionary<long, Batch> set, Material mat, Mesh mesh, int submesh)
        {
            // The key packs the material id into the upper half and XORs in the mesh id, then
            // multiplies by 31 and adds the submesh. Each material, mesh and submesh draw
            // therefore gets its own batch.
            var key = ((long)mat.GetInstanceID() << 32 ^ (uint)mesh.GetInstanceID()) * 31L + submesh;
            if (!set.TryGetValue(key, out var batch))
                set[key] = batch = new Batch { Mat = mat, Mesh = mesh, Submesh = submesh };
            return batch;
        }

        /// <summary>
        /// The grass hex prop serves as the probe for whether the model set loaded.
        /// </summary>
        private bool HasKayKit => props != null && kaykitMaterial != null && props.Get("hex_grass") != null;

        private bool HasUnits => HasKayKit && props.Get("unit_red_full") != null;

        private bool DrawProp(Dictionary<long, Batch> set, string name, Vector3 pos, float yaw, float scale = 1f)
        {
            var prop = props.Get(name);
            if (prop == null)
                return false;
            // The caller's scale multiplies KayKitScale. Returns false, drawing nothing, when the
            // prop name is unknown.
            var place = Matrix4x4.TRS(pos, Quaternion.Euler(0f, yaw, 0f), Vector3.one * (KayKitScale * scale));
            for (var i = 0; i < prop.meshes.Length; i++)
            {
                var batch = BatchIn(set, kaykitMaterial, prop.meshes[i], prop.submeshes[i]);
                batch.Add(place * prop.local[i]);
            }
            return true;
        }

        // ---- hex geometry ---------------------------------------------------

        private static Vector3 HexPos(Hex h)
        {
            return new Vector3(0.5f * Sqrt3 * (h.Q + h.R * 0.5f), 0f, -0.75f * h.R);
        }

        private static Hex PointToHex(Vector3 p)
        {
            // Inverts HexPos to fractional axial q and r, with s = -q - r, then rounds in cube
            // coordinates.
            var r = -p.z / 0.75f;
            var q = p.x / (0.5f * Sqrt3) - r * 0.5f;
            var s = -q - r;
            var rq = Mathf.RoundToInt(q);
            var rr = Mathf.RoundToInt(r);
            var rs = Mathf.RoundToInt(s);
            var dq = Mathf.Abs(rq - q);
            var dr = Mathf.Abs(rr - r);
            var ds = Mathf.Abs(rs - s);
            // Rounding each axis alone can break q+r+s = 0, so the axis that moved most is rebuilt
            // from the other two. For example, q=1.3, r=0.4, s=-1.7 round to 1, 0, -2. r moved
            // most (0.4), so it becomes 1, giving hex (1,1).
            if (dq > dr && dq > ds)
                rq = -rr - rs;
            else if (dr > ds)
                rr = -rq - rs;
            return new Hex(rq, rr);
        }

        // Fractional hex distance of a point from the centre.
        private static float HexRing(Vector3 p)
        {
            var r = -p.z / 0.75f;
            var q = p.x / (0.5f * Sqrt3) - r * 0.5f;
            // This is the cube distance max(|q|,|r|,|s|) without rounding. HexPos(3,-1) gives
            // exactly 3, and points between rings give fractions.
            return Mathf.Max(Mathf.Abs(q), Mathf.Abs(r), Mathf.Abs(q + r));
        }

        private static uint CellHash(Hex h, uint salt)
        {
            // Integer arithmetic wraps here, and the XOR-shift steps then mix the bits. The same
            // hex and salt always give the same value. Salt 1 picks field props and salt 2 picks
            // the country, so the two choices for one hex are unrelated.
            var x = h.Q * 73856093 ^ h.R * 19349663 ^ (int)salt * 83492791;
            var y = (x ^ (int)((uint)x >> 13)) * 1540483477;
            return (uint)(y ^ (int)((uint)y >> 15));
        }

        private static float Unit01(uint r, int shift)
        {
            // Takes the ten bits starting at shift and scales them to 0..1. For example, 512 gives
            // about 0.5.
            return (r >> shift & 1023u) / 1023f;
        }

        // Rolling hills beyond the field's edge.
        private float GroundHeight(Vector3 p)
        {
            // Ground stays flat up to 0.6 beyond the last ring, and everywhere inside the wall
            // ring plus a 0.8 margin.
            var beyond = HexRing(p) - (battle.Grid.Radius + 0.6f);
            if (beyond <= 0f || InWallRing(p, -0.8f))
                return 0f;
            var rise = Mathf.SmoothStep(0f, 1f, beyond / 4f);
            var noise = Mathf.PerlinNoise(p.x * 0.35f + 11.3f, p.z * 0.35f + 7.1f);
            // The rise eases in over four rings, and the height then varies between 0.25 and 0.8
            // of it with the noise. For example, 2 rings out gives a rise of 0.5, so a height of
            // 0.125 to 0.4.
            return rise * (0.25f + noise * 0.55f);
        }

        // ---- ground and scenery ---------------------------------------------

        private void BuildGround()
        {
            scenery.Clear();
            var grid = battle.Grid;
            // The wall hexagon must exist before anything calls InWallRing or GroundHeight below.
            // For other battles it is null, and those checks treat every point as outside.
            wallHex = wallBattle && battle.WallSide != 0 ? WallHexagon() : null;
            BuildBorder();
            gridMesh = null;
            // Without the terrain material the field falls back to flat hex tiles, and no scenery
            // is drawn.
            if (terrainMaterial == null)
            {
                for (var i = 0; i < grid.Count; i++)
                {
                    var h = grid.Cells[i];
                    var m = Matrix4x4.TRS(CellPos(i) + Vector3.down * 0.1f, Quaternion.identity, Vector3.one * 0.96f);
                    var mat = Hex.Distance(h, new Hex(0, 0)) == grid.Radius
                        ? edgeMaterial
                        : ((h.Q - h.R) % 3 + 3) % 3 == 0 ? groundAltMaterial : groundMaterial;
                    BatchIn(scenery, mat, hexMesh, 0).Add(in m);
                }
                return;
            }
            BuildGroundMesh();
            if (!HasKayKit)
                return;
            if (fieldDesign != null)
                DrawDesign(fieldDesign);

            // a few small props on the open field
            for (var i = 0; i < grid.Count && fieldDesign == null; i++)
            {
                var h = grid.Cells[i];
                var ring = Hex.Distance(h, new Hex(0, 0));
                var hash = CellHash(h, 1u);
                // Roughly one hex in 19, going by the hash, gets a prop. The three inner rings and
                // the walled town are kept clear.
                if (ring < 3 || hash % 19u != 0u || InWallRing(CellPos(i), 0f))
                    continue;
                // A jitter of up to ±0.3 on each axis keeps props off the exact hex centre.
                var jitter = new Vector3((Unit01(hash, 4) - 0.5f) * 0.6f, 0f, (Unit01(hash, 14) - 0.5f) * 0.6f);
                DrawProp(scenery, Small[(int)((hash >> 8) % (uint)Small.Length)], CellPos(i) + jitter,
                    Unit01(hash, 20) * 360f, 0.5f + Unit01(hash, 24) * 0.3f);
            }

            // the country around the field, ring by ring
            for (var ring = grid.Radius + 1; ring <= grid.Radius + CountryRings; ring++)
            {
                // Walks each ring as six runs of ring steps from one corner, covering its 6·ring
                // hexes.
                var h = Hex.Directions[4] * ring;
                for (var dir = 0; dir < 6; dir++)
                {
                    for (var step = 0; step < ring; step++, h = h.Neighbor(dir))
                    {
                        var hash = CellHash(h, 2u);
                        var outside = ring - grid.Radius;
                        var p = HexPos(h) + new Vector3((Unit01(hash, 2) - 0.5f) * 0.8f, 0f, (Unit01(hash, 12) - 0.5f) * 0.8f);
                        p.y = GroundHeight(p) - 0.02f;
                        if (InWallRing(p, -0.6f))
                            continue;
                        var yaw = Unit01(hash, 22) * 360f;
                        var scale = 0.8f + Unit01(hash, 7) * 0.45f;
                        var roll = Unit01(hash, 17);
                        var forestRoll = Unit01(hash, 27);
                        // Low-frequency noise marks wooded patches. For example, noise 0.57 gives
                        // (0.57-0.42)/0.3 = 0.5, which eases to 0.5, so a tree chance of 0.06+0.21
                        // = 0.27.
                        var woods = Mathf.SmoothStep(0f, 1f, (Mathf.PerlinNoise(p.x * 0.16f + 5.3f, p.z * 0.16f + 2.9f) - 0.42f) / 0.3f);
                        var pick = (int)((hash >> 5) % (uint)Copse.Length);
                        // The first ring outside the field gets only sparse copses, 12% of hexes,
                        // so the edge stays readable.
                        if (outside == 1)
                        {
                            if (roll < 0.12f)
                                DrawProp(scenery, Copse[pick], p, yaw, scale * 0.85f);
                            continue;
                        }
                        var treeChance = 0.06f + 0.42f * woods;
                        if (roll < treeChance)
                        {
                            if (woods > 0.7f && forestRoll < 0.35f)
                                DrawProp(scenery, Forest[(int)((hash >> 5) % (uint)Forest.Length)], p, yaw, scale);
                            else
                                DrawProp(scenery, Copse[pick], p, yaw, scale * (0.8f + 0.3f * woods));
                        }
                        else if (outside >= 6 && roll > 0.95f)
                        {
                            DrawProp(scenery, Heights[(int)((hash >> 5) % (uint)Heights.Length)], p, yaw, scale);
                        }
                        else if (roll > 0.9f && roll <= 0.95f)
                        {
                            DrawProp(scenery, Small[(int)((hash >> 5) % (uint)Small.Length)], p, yaw, scale * 0.6f);
                        }
                    }
                }
            }
            DrawWallEstate();
        }

        // The six corners of the town wall, its first side along the row of the centre.
        private Vector3[] WallHexagon()
        {
            var grid = battle.Grid;
            // A WallSide of 0 counts as 1 here, though BuildGround only asks for the hexagon when
            // the side is non-zero.
            var side = battle.WallSide == 0 ? 1 : battle.WallSide;
            var centre = grid.IndexOf(new Hex(0, 0));
            var east = grid.IndexOf(new Hex(1, 0));
            var left = grid.IndexOf(new Hex(-grid.Radius, 0));
            var right = grid.IndexOf(new Hex(grid.Radius, 0));
            var inside = grid.IndexOf(new Hex(0, -side));
            // A grid missing any hex used for measuring gets no wall.
            if (centre < 0 || east < 0 || left < 0 || right < 0 || inside < 0)
                return null;
            var step = CellPos(east) - CellPos(centre);
            var along = step.normalized;
            // The first side runs along row R=0, from half a cell beyond the left edge hex to half
            // a cell beyond the right one. Radius 4, for example, gives a side 9 cell steps long.
            var start = CellPos(left) - along * (step.magnitude * 0.5f);
            var end = CellPos(right) + along * (step.magnitude * 0.5f);
            var length = Vector3.Distance(start, end);
            var toInside = CellPos(inside) - CellPos(centre);
            var turn = Quaternion.Euler(0f, 60f, 0f);
            // Each side turns 60° toward the hex (0, -side), so the hexagon closes on the WallSide
            // half of the field.
            if (Vector3.Dot(turn * along, toInside) < 0f)
                turn = Quaternion.Euler(0f, -60f, 0f);
            var corners = new Vector3[6];
            corners[0] = start;
            corners[1] = end;
            var dir = turn * along;
            // All six sides have the same length, so the hexagon is regular and the last corner
            // plus one more side lands back on corners[0].
            for (var i = 2; i < 6; i++)
            {
                corners[i] = corners[i - 1] + dir * length;
                dir = turn * dir;
            }
            return corners;
        }

        private bool InWallRing(Vector3 p, float margin)
        {
            if (wallHex == null)
                return false;
            var middle = Vector3.zero;
            foreach (var corner in wallHex)
                middle += corner;
            middle /= wallHex.Length;
            for (var i = 0; i < wallHex.Length; i++)
            {
                var a = wallHex[i];
                var edge = wallHex[(i + 1) % wallHex.Length] - a;
                // The normal of each edge is flipped to point toward the middle, so the dot
                // product is the distance inward from that edge.
                var normal = new Vector3(-edge.z, 0f, edge.x).normalized;
                if (Vector3.Dot(middle - a, normal) < 0f)
                    normal = -normal;
                // A point counts as inside only if it is at least margin inward from every edge. A
                // negative margin lets points just outside the wall count as inside.
                if (Vector3.Dot(p - a, normal) < margin)
                    return false;
            }
            return true;
        }
    }
}
