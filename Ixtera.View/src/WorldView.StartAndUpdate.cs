using System;
using System.Collections;
using System.Collections.Generic;
using Ixtera.Sim;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Vector2 = UnityEngine.Vector2;

namespace Ixtera.View
{
    /// <summary>
    /// The playable world. Every realm on the same tile grid, owned and buildable,
    /// and the capital is yours to build.
    /// </summary>
    public sealed partial class WorldView : MonoBehaviour
    {
        private IEnumerator RealmShots()
        {
            yield return new WaitForSeconds(2.0f);
            var me = world.RealmOf(Me);
            for (var k = 0; k < Res.Count; k++) me.Stock[k] = 400_000;
            // the buildings the realm tabs list, one of them at a higher level
            var capital = world.Players[Me].Capital;
            var cells = new List<int>();
            world.Map.Around(capital, 3, cells);
            // Only unowned, holdable plots at distance 2 or 3 from the capital are granted, so the
            // ring next to the capital keeps its current owner.
            foreach (var tile in cells)
                if (world.Owner[tile] < 0 && world.Map.Holdable(tile) && world.Map.Distance(tile, capital) >= 2)
                    world.Grant(Me, tile);
            int[] kinds = {World.Barracks, World.Market, World.House, World.House, World.Farm, World.LumberCamp, World.Quarry, World.Blacksmith};
            var placed = 0;
            // Plots are walked in the order Around filled them, and each kind is tried once per
            // free plot: a plot that refuses the current kind is skipped, and the same kind is
            // tried on the next plot.
            foreach (var tile in cells)
            {
                if (placed >= kinds.Length) break;
                if (world.Owner[tile] != Me || world.Buildings[tile].Type != 0 || world.Protected(tile)) continue;
                // CanBuild returns null when the build is allowed, else a reason; only allowed
                // builds go ahead.
                if (world.CanBuild(Me, tile, kinds[placed]) != null) continue;
                world.Build(Me, tile, kinds[placed]);
                var b = world.Buildings[tile];
                // Setting ReadyMs to now makes the building count as finished at once instead of
                // waiting out its build time.
                b.ReadyMs = world.TimeMs;
                // The first building placed, kind 6, is set to level 3 so the tabs show one
                // building above level 1.
                b.Level = placed == 0 ? 3 : 1;
                // Buildings holds values, so the edited copy has to be written back for the change
                // to stick.
                world.Buildings[tile] = b;
                placed++;
            }
            // one tab per shot
            realmTab = 0;
            OpenRealm();
            yield return new WaitForSeconds(0.35f);
            Shot("realm-opening");
            yield return new WaitForSeconds(1.6f);
            var tabNames = new[] { "realm", "realm-people", "realm-limits", "realm-buildings" };
            // tabNames has four entries, so the loop bound has to match its length.
            for (var tab = 0; tab < 4; tab++)
            {
                realmTab = tab;
                RefreshRealm();
                yield return new WaitForSeconds(0.6f);
                Shot(tabNames[tab]);
                yield return null;
            }

            // the people tab, after the tax is set
            realmTab = 1;
            RefreshRealm();
            SetTax(5);
            // SetTax is called twice with the same value, so the shot shows the people tab after
            // two tax calls rather than one.
            SetTax(5);
            yield return new WaitForSeconds(FogLiftSeconds);
            Shot("realm-changed");
            yield return null;
            // growing the hall: what the next step asks for, and watching it start
            me.Population = Mathf.Max(me.Population, World.HallPopulation[Mathf.Min(World.HallTop, me.HallLevel + 1)]);
            realmTab = 0;
            // The stock is refilled because the tax and build steps above may have spent from it;
            // every one of the 16 goods is set to 400,000.
            for (var k = 0; k < Res.Count; k++) me.Stock[k] = 400_000;
            GrowHall();
            yield return new WaitForSeconds(1.5f);
            Shot("realm-upgrading");
            yield return null;
            // and that the work can be stopped
            Debug.Log($"[Ixtera] realm test: hall {world.Buildings[world.Players[Me].Capital].Level}, cancel {WorldSession.Do(new Ixtera.Sim.Command { Kind = CommandKind.CancelHall }) ?? "ok"}, now {world.Buildings[world.Players[Me].Capital].Level}");
            CloseRealm();
            yield return new WaitForSeconds(0.5f);
            OpenDoor();
            yield return new WaitForSeconds(1.0f);
            Shot("door");
            yield return null;
            CloseDoor();
            // duty: enact a measure once the door is shut
            world.Mode = 4;
            world.MatchStartMs = (int)world.TimeMs;
            world.MatchLengthMs = 45 * 60_000;
            yield return new WaitForSeconds(2.0f);
            OpenDuty();
            yield return new WaitForSeconds(FogLiftSeconds);
            Shot("duty");
            yield return null;
            var policies = world.PoliciesOf(Me);
            // Picks can be empty, in which case no policy is enacted and the shot shows the card
            // unchanged.
            if (policies != null && policies.Slots[0].Picks.Length > 0)
                WorldSession.Do(new Ixtera.Sim.Command { Kind = CommandKind.Policy, A = 0, B = policies.Slots[0].Picks[0] });
            var near = new List<int>();
            world.Map.Around(world.Players[Me].Capital, 6, near);
            // Plots are granted until the player holds 13; Tiles is read on each pass, so it grows
            // as grants go through.
            foreach (var tile in near)
                if (world.Players[Me].Tiles < 13 && world.Map.Holdable(tile) && world.Owner[tile] < 0)
                    world.Grant(Me, tile);
            yield return new WaitForSeconds(2.0f);
            RefreshDuty();
            yield return new WaitForSeconds(0.8f);
            Shot("duty-enacted");
            yield return null;
            CloseDuty();
            yield return new WaitForSeconds(0.5f);
            Debug.Log("[Ixtera] realm test done");
            UnityEngine.Application.Quit();
        }

        private IEnumerator ArmyShots()
        {
            yield return new WaitForSeconds(2.0f);
            Ixtera.Sim.WorldArmy army = null;
            // The first army owned by the player is used; with none, the run logs it and quits
            // early.
            foreach (var a in world.Armies) if (a.Owner == Me) { army = a; break; }
            if (army == null) { Debug.Log("[Ixtera] army test: no army"); UnityEngine.Application.Quit(); yield break; }
            // give it a hero so the strip shows, then look down at it
            army.Hero = Ixtera.Sim.HeroLoadout.Default(9001);
            army.Hero.Xp = 2100;
            rig.focus = Pos(army.Cell);
            rig.distance = 9f;
            rig.Place();
            OpenArmy(army);
            yield return new WaitForSeconds(0.25f);
            Shot("army-opening");
            yield return new WaitForSeconds(1.6f);
            Shot("army");
            yield return null;

            // and without a hero
            army.Hero = null;
            yield return new WaitForSeconds(1.0f);
            Shot("army-nohero");
            yield return null;

            // and marching: sent to the first nearby cell that takes the order
            army.Hero = Ixtera.Sim.HeroLoadout.Default(9003);
            var reach = new List<int>();
            map.Around(army.Cell, 2, reach);
            // Each nearby cell other than the army's own is tried in turn, and the loop stops at
            // the first Move that Do accepts (a null reply); if none accepts, the army stays put
            // and the log shows it not marching.
            foreach (var t in reach)
                if (t != army.Cell && WorldSession.Do(new Ixtera.Sim.Command { Kind = Ixtera.Sim.CommandKind.March, A = army.Id, B = t }) == null)
                    break;
            OpenArmy(army);
            yield return new WaitForSeconds(FogLiftSeconds);
            Shot("army-marching");
            yield return null;
            CloseSheet();
            yield return new WaitForSeconds(0.5f);
            Debug.Log($"[Ixtera] army test done, marching {army.Marching}");
            UnityEngine.Application.Quit();
        }

        private IEnumerator PlotShots()
        {
            yield return new WaitForSeconds(2.0f);
            var capital = HomeCell;
            // find one of each kind of plot
            int warring = -1, free = -1, own = -1;
            var near = new List<int>();
            map.Around(capital, 6, near);
            foreach (var tile in near)
            {
                if (!world.Sees(Me, tile)) continue;
                // Each kind keeps the first visible plot that fits it; plots the player cannot see
                // are skipped, so a kind can stay -1.
                if (warring < 0 && world.Owner[tile] != Me && world.GarrisonOf(tile).Count > 0) warring = tile;
                if (free < 0 && map.Holdable(tile) && world.Owner[tile] < 0 && world.GarrisonOf(tile).Count == 0) free = tile;
                if (own < 0 && world.Owner[tile] == Me && tile != capital
                    && world.Buildings != null && world.Buildings[tile].Type == 0) own = tile;
            }
            // Spawn may return null; the camp shot is only added, and AfterTick only run, when it
            // returns an army.
            var spawned = world.Spawn(Me, 1);
            if (spawned != null) AfterTick();
            var targets = new List<(int cell, string name)>
            {
                (warring, "guarded"), (free, "free"), (own, "own"), (capital, "capital")
            };
            if (spawned != null) targets.Add((spawned.Cell, "camp"));
            var first = true;
            foreach (var (cell, name) in targets)
            {
                // A kind with no plot found logs that and is skipped, so the run still goes on to
                // the other shots.
                if (cell < 0) { Debug.Log($"[Ixtera] plot test: no {name} plot"); continue; }
                rig.focus = Pos(cell);
                rig.distance = 10f;
                rig.Place();
                OpenTile(cell);
                // The opening shot is taken only once, 0.3 s into the first card that opens, to
                // catch its animation.
                if (first) { yield return new WaitForSeconds(0.3f); Shot("plot-opening"); first = false; }
                yield return new WaitForSeconds(1.6f);
                Shot($"plot-{name}");
                yield return null;
            }
            CloseSheet();
            yield return new WaitForSeconds(0.5f);
            Debug.Log("[Ixtera] plot test done");
            UnityEngine.Application.Quit();
        }

        private IEnumerator HudShots()
        {
            yield return new WaitForSeconds(0.45f);
            Shot("hud-opening");
            yield return new WaitForSeconds(2.5f);
            Shot("hud");
            yield return null;
            // Moving to the next goal stage and updating the card shows the new-goal animation:
            // one shot early and one after it has settled.
            goalStage++;
            UpdateGoal();
            yield return new WaitForSeconds(0.25f);
            Shot("hud-newgoal");
            yield return new WaitForSeconds(1.5f);
            Shot("hud-newgoal-settled");
            yield return null;
            Debug.Log("[Ixtera] hud test done");
            UnityEngine.Application.Quit();
        }

        private IEnumerator UiShots()
        {
            yield return new WaitForSeconds(2.0f);
            OpenSheet(SheetKind.Armies);
            yield return new WaitForSeconds(FogLiftSeconds);
            Shot("ui-armies");
            yield return null;
            OpenSheet(SheetKind.More);
            yield return new WaitForSeconds(FogLiftSeconds);
            Shot("ui-more");
            yield return null;
            CloseSheet();
            Say("Your scouts report a pirate landing on the coast.", UiTheme.Warn, () => { }, "tent");
            Say("A Knight joins you: it leads an army at home", UiTheme.Good, null, "helmet");
            yield return new WaitForSeconds(0.8f);
            Shot("ui-news");
            yield return null;
            // every step-feature in one screen: dialog, card, portrait
            var assets = StoryAssets.Load();
            Texture portrait = null;
            if (assets?.characters != null)
            {
                var lk = assets.characters.characters.Find(c => c.name == "Lorekeeper");
                if (lk != null) portrait = StoryRunner.PortraitOf(lk.prefab, lk.sampleRoot, assets.characters);
            }
            var story = new StoryUi(transform, 50);
            story.Say("Edda, your steward", portrait,
                "The village is yours, Commander. Our people need food first: build a Farm on the farmland, then houses so more can come.",
                () => { });
            yield return new WaitForSeconds(0.6f);
            Shot("ui-dialog-typing");
            yield return new WaitForSeconds(2.2f);
            Shot("ui-dialog");
            yield return null;
            story.HideDialog();
            story.Card("Chapter 1 complete",
                "Your village stands and your people are fed. The road to a Town lies ahead.",
                ("Next chapter", ButtonStyle.Primary, () => { }),
                ("Stay a while", ButtonStyle.Secondary, () => { }));
            yield return new WaitForSeconds(FogLiftSeconds);
            Shot("ui-card");
            yield return null;
            story.Destroy();
            Debug.Log("[Ixtera] ui test done");
            UnityEngine.Application.Quit();
        }

        /// <summary>
        /// Both the tile and the building card show a plot; any other card gives -1.
        /// </summary>
        public int OpenTileCell => sheetKind == SheetKind.Tile || sheetKind == SheetKind.Building ? sheetCell : -1;

        public bool ArmyCardOpen => sheetKind == SheetKind.Army || selectedArmy != null;

        public bool RealmOpen => RealmPanelOpen;

        public bool AnyCardOpen => sheetKind != SheetKind.None || RealmPanelOpen || BuildListOpen
            || ArmiesBoxOpen || MarchPickerOpen || ResearchOpen || DutyOpen || MarketOpen
            || DoorOpen || TroopCardOpen || WorldMapOpen || MarchListOpen;

        /// <summary>The open plot card shows its build options.</summary>
        public bool BuildOptionsOpen => sheetKind == SheetKind.Tile && buildOpenCell >= 0 && buildOpenCell == sheetCell;

        public WorldCamera Rig => rig;

        public RectTransform HudRoot => hud != null ? (RectTransform)hud.transform : null;

        /// <summary>Tap a plot the way the player does.</summary>
        public void StoryTap(int cell) => Tap(cell);

        /// <summary>Send an army to a plot the way the player does.</summary>
        public void StoryMarch(Ixtera.Sim.WorldArmy a, int cell) => March(a, cell);

        /// <summary>A shown button by caption, one outside the HUD first, for story steps to tap.</summary>
        public UiButton ShownButton(string caption, bool prefix = false)
        {
            UiButton first = null;
            var root = HudRoot;
            foreach (var b in FindObjectsByType<UiButton>(FindObjectsSortMode.None))
            {
                var c = b.Caption;
                if (!b.isActiveAndEnabled || c == null) continue;
                // With prefix set, a caption that starts with the given text matches, so a button
                // whose caption carries a number after its name is still found.
                if (prefix ? !c.StartsWith(caption) : c != caption) continue;
                // HUD buttons are kept only as a fallback: a matching button on a card wins, and
                // the first HUD match is returned only when no card has one.
                if (root != null && b.transform.IsChildOf(root))
                {
                    if (first == null) first = b;
                    continue;
                }
                return b;
            }
            return first;
        }

        /// <summary>Press a shown card button the way a tap does; null means it pressed, else why not.</summary>
        public string StoryPress(string caption)
        {
            var b = ShownButton(caption, true);
            if (b == null) return "no \"" + caption + "\" button on screen";
            // A greyed-out button is not pressed; the reply gives its reason, or "no reason shown"
            // when Why is null.
            if (!b.Interactable) return "\"" + b.Caption + "\" is greyed out (" + (b.Why ?? "no reason shown") + ")";
            b.OnClick?.Invoke();
            return null;
        }

        public void StoryOpenRealm() => OpenSheet(SheetKind.Realm);

        public void StoryOpenResearch() => OpenResearch();

        public void OpenArmiesCard() => OpenArmiesBox();

        public void OpenDutyCard() => OpenDuty();

        /// <summary>Show the player's first building of a kind, wherever it stands.</summary>
        public void ShowBuilding(int type)
        {
            var w = world;
            // Buildings can be null; then nothing is shown. The scan goes in cell order, so the
            // lowest cell of that kind is the one shown.
            if (w.Buildings == null) return;
            for (var c = 0; c < map.Count; c++)
                if (w.Owner[c] == Me && w.Buildings[c].Type == type) { StoryShowCell(c); return; }
        }

        public void StoryFindTarget() => FindTarget();

        public void StoryCloseSheet()
        {
            CloseSheet();
            CloseResearch();
            CloseDuty();
            CloseDoor();
            CloseMarket();
        }

        /// <summary>Apply what the sim changed this frame, as a catch-up does.</summary>
        public void StoryRefresh()
        {
            foreach (var tile in world.OwnerChanges) Dirty(tile);
            foreach (var tile in world.CampChanges) Dirty(tile);
            // Each fog change rewrites its pixel and marks the fog for an upload, besides marking
            // the plot itself for redraw.
            foreach (var tile in world.FogChanges)
            {
                fogDirty = true;
                fogPixels[tile] = FogValue(tile);
                Dirty(tile);
            }
        }

        /// <summary>Centre the camera on a plot and open its card (tutorial "show me" links).</summary>
        public void StoryShowCell(int cell)
        {
            // A negative cell, the "none found" value of the helpers, does nothing.
            if (cell < 0) return;
            rig.focus = Pos(cell);
            // The camera only zooms in to 18 at most and never out, so a closer view is kept.
            rig.distance = Mathf.Min(rig.distance, 18f);
            OpenTile(cell);
        }

        /// <summary>Point at a free plot of yours to build a building on (tutorial helper).</summary>
        public void StoryBuildPlot(int type)
        {
            var buildDef = World.DefOf(type);
            // the build plot must be legal for this building: plot land and, for walls, the protected ring
            var near = new List<int>();
            map.Around(HomeCell, 10, near);
            var fallback = -1;
            foreach (var tile in near)
            {
                if (world.Owner[tile] != Me || world.Buildings == null || world.Buildings[tile].Type != 0) continue;
                // The first plot where the build is allowed is shown at once; otherwise the first
                // plot of the right land (and, for walls, on the protected ring) is kept as a
                // fallback, so the card can show why it cannot build there.
                if (world.CanBuild(Me, tile, type) == null) { StoryShowCell(tile); return; }
                if (fallback < 0 && buildDef != null)
                    if ((buildDef.Land <= 0 || buildDef.Land == map.Type[tile])
                        && (type != World.Walls || world.Protected(tile))) fallback = tile;
            }
            if (fallback >= 0) { StoryShowCell(fallback); return; }
            // For kind 9 with no usable plot, a built ring plot other than the capital is pointed
            // at, a kind 2 building preferred, so the player can clear it.
            if (type == World.Walls)
            {
                // every ring plot is built on: point at one to clear
                var toClear = -1;
                foreach (var tile in near)
                {
                    if (world.Owner[tile] != Me || !world.Protected(tile) || tile == world.Players[Me].Capital
                        || world.Buildings[tile].Type == 0) continue;
                    if (toClear < 0 || (world.Buildings[tile].Type == World.House && world.Buildings[toClear].Type != World.House)) toClear = tile;
                }
                Say($"Walls stand on your capital's ring, and every ring plot is built on: demolish one building there (Demolish on its card), then build Walls.", UiTheme.Warn);
                if (toClear >= 0) StoryShowCell(toClear);
                return;
            }
            Say(buildDef != null && buildDef.Land > 0
                ? $"You hold no free {Land.Name(buildDef.Land).ToLowerInvariant()} plot: take one first."
                : "No free plot of yours for it: take more land.", UiTheme.Warn);
            // FindTarget is only run when a land type is needed, to point at where such a plot can
            // be taken.
            if (buildDef != null && buildDef.Land > 0) FindTarget();   // where to take one
        }

        /// <summary>Point at one of your own plots: ready to build, or leave it bare (tutorial helper).</summary>
        public void StoryOwnPlot()
        {
            var near = new List<int>();
            map.Around(HomeCell, 10, near);
            var bare = -1;
            foreach (var tile in near)
            {
                if (world.Owner[tile] != Me || tile == world.Players[Me].Capital) continue;
                // The first built plot that is not zoned is shown at once; only when there is none
                // is a bare, unzoned plot shown, and if neither exists StoryShowCell gets -1 and
                // does nothing.
                if (world.Buildings[tile].Type != 0 && !world.Zoned(tile)) { StoryShowCell(tile); return; }
                if (bare < 0) if (world.Zones == null || world.Zones[tile] == 0) bare = tile;
            }
            StoryShowCell(bare);
        }

        // ---- the scene's start and its frames -------------------------------------------

        private void Start()
        {
            // Screenshot runs rely on a steady frame rate, as in the other scenes.
            Application.targetFrameRate = 60;
            Ui.Theme = theme;
            rig = FindFirstObjectByType<WorldCamera>();
            // A battle named on the command line is watched in its own scene, which BattleView
            // loads next.
            if (Observe.Battle != null) { enabled = false; return; }
            var runs = ScriptedRuns();
            // The lobby comes first, until its Play passes it; a scripted run or a test owns the
            // scene instead.
            if (!Lobby.Passed && runs.Count == 0 && !StoryRunner.AnyTest && Profile.OnlineTest == null)
            {
                enabled = false;
                Lobby.Show(theme);
                return;
            }
            // A world of your own: chapter 1 while the story should run, else you and the bots,
            // unless the shared world is wanted.
            if (WorldSession.World == null && (runs.Count > 0 || StoryRunner.ShouldRun || !WorldSession.WantOnline))
            {
                var fresh = WorldMap.FromBytes(Resources.Load<TextAsset>("World/" + mapName).bytes);
                uint seed = (uint)UnityEngine.Random.Range(1, int.MaxValue);
                if (runs.Count == 0 && StoryRunner.ShouldRun) WorldSession.StartChapter1(fresh, seed);
                else WorldSession.Start(fresh, bots, seed);
            }
            // The shared world: the gate stays up until its server has seated you, and then
            // loads this scene again.
            if (WorldSession.World == null || (WorldSession.Online && NetClient.Instance?.Status != NetClient.State.Ready))
            {
                enabled = false;
                OnlineGate.Show(theme);
                return;
            }
            world = WorldSession.World;
            map = world.Map;
            StoryRunner.Attach();
            gameObject.AddComponent<Reminders>().View = this;

            // The land streams in by chunks; the fog is one byte a cell.
            chunksX = (map.Width + ChunkSize - 1) / ChunkSize;
            chunksY = (map.Height + ChunkSize - 1) / ChunkSize;
            chunks = new Chunk[chunksX * chunksY];
            propsSeen = new bool[map.Count];
            godShown = WorldSession.GodView;
            fogPixels = new byte[map.Count];
            for (int c = 0; c < map.Count; c++) fogPixels[c] = FogValue(c);
            fogShown = new byte[map.Count];
            fogTex = new Texture2D(map.Width, map.Height, TextureFormat.R8, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            if (groundMaterial != null) groundMaterial.SetTexture("_FogTex", fogTex);
            FlushFog(true);
            // Buildings going up are watched, so each is drawn done once it is ready.
            if (world.Buildings != null)
                for (int c = 0; c < map.Count; c++)
                    if (world.Buildings[c].Type != 0 && !world.Ready(c)) readyWatch.Add(c);

            // The camera: back where it was before a battle or the formation editor, else home.
            rig.bounds = new Rect(0f, 0f, Sqrt3 * map.Width, 1.5f * map.Height);
            rig.focus = returnFocus ?? Pos(HomeCell);
            rig.distance = returnFocus.HasValue ? returnDistance : WorldCamera.StartDistance;
            returnFocus = null;
            rig.Place();
            BuildHud();
            if (WorldSession.OpenTileOnReturn >= 0) { OpenTile(WorldSession.OpenTileOnReturn); WorldSession.OpenTileOnReturn = -1; }
            if (WorldSession.ArmiesOnReturn) { WorldSession.ArmiesOnReturn = false; OpenArmiesBox(); }
            foreach (var run in runs) StartCoroutine(run);
        }

        /// <summary>The scripted runs asked for on the command line, each by its flag. A run that passes
        /// through another scene finds its place again here, by its own stage.</summary>
        private List<IEnumerator> ScriptedRuns()
        {
            var args = Environment.GetCommandLineArgs();
            bool Has(string flag) => Array.IndexOf(args, flag) >= 0;
            var runs = new List<IEnumerator>();
            if (Observe.World != null) runs.Add(ObserveWorld());
            if (WindowsTest) runs.Add(WindowsShots());
            if (JobsTest) runs.Add(JobsShots());
            if (ForgeTest) runs.Add(ForgeShots());
            if (LandTest) runs.Add(GrowWorld());
            if (HelpTest) runs.Add(HelpShots());
            if (EraTest) runs.Add(Era());
            if (WallTest) runs.Add(WallShots());
            if (TroopTest) runs.Add(TroopShots());
            if (ArmiesTest) runs.Add(ArmiesShots());
            if (ArmsTest) runs.Add(ArmsShots());
            if (PlotCardTest) runs.Add(PlotCardShots());
            if (CapitalFieldTest) runs.Add(CapitalFieldShots());
            if (Has("-villagetest")) runs.Add(VillageShots());
            if (Has("-markettest")) runs.Add(MarketTest());
            if (Has("-painttest")) runs.Add(PaintShots());
            if (Has("-herotest")) runs.Add(HeroShots());
            if (Has("-resulttest")) runs.Add(ResultShots());
            if (Has("-realmtest")) runs.Add(RealmShots());
            if (Has("-armytest")) runs.Add(ArmyShots());
            if (Has("-plottest")) runs.Add(PlotShots());
            if (Has("-hudtest")) runs.Add(HudShots());
            if (Has("-uitest")) runs.Add(UiShots());
            if (Has("-cloudtest")) runs.Add(CloudShots());
            if (Has("-maptest")) runs.Add(MapShots());
            if (Has("-weathertest")) runs.Add(WeatherShots());
            if (Has("-lifetest")) runs.Add(LifeShots());
            if (Has("-watchtest") && WorldSession.Observer) runs.Add(WatchShots());
            // The -autoshot tour comes back here from the siege's battle as its second phase.
            if (Has("-autoshot")) runs.Add(WorldSession.ShotPhase == 1 ? AfterSiegeShots() : AutoShot());
            return runs;
        }

        private void Update()
        {
            // A shared world replaced under the view (a resync) is taken up by starting the scene
            // again on it.
            if (WorldSession.World != null && WorldSession.World != world)
            {
                enabled = false;
                UnityEngine.SceneManagement.SceneManager.LoadScene("World");
                return;
            }
            float started = Time.realtimeSinceStartup;
            WorldSession.Advance(Time.deltaTime, AfterTick);
            // Both are smoothed over some twenty frames, for the More card and the shot logs.
            simMsAvg = Mathf.Lerp(simMsAvg, (Time.realtimeSinceStartup - started) * 1000f, 0.05f);
            fpsAvg = Mathf.Lerp(fpsAvg, 1f / Mathf.Max(0.001f, Time.unscaledDeltaTime), 0.05f);
            // The god view turned on or off redoes the fog.
            if (godShown != WorldSession.GodView) { godShown = WorldSession.GodView; LiftFog(); }
            LevelCapitals();
            WatchEras();
            WatchRings();
            HandleKeys();
            HandlePointer();
            UpdateHoverLabel();
            UpdateHud();
            Draw();
            FlushFog(false);
        }

        /// <summary>What one tick changed, brought onto the map: owners, camps, fog and buildings
        /// redrawn, a building drawn done once it is ready, and the news of your battles.</summary>
        private void AfterTick()
        {
            StoryRefresh();
            // The sim keeps each change list to what came since its last tick: read, not cleared.
            foreach (var tile in world.BuildingChanges) { Dirty(tile); readyWatch.Add(tile); }
            readyWatch.RemoveWhere(c => { if (!world.Ready(c)) return false; Dirty(c); return true; });
            foreach (var b in world.Battles)
                if ((b.Players.Contains(Me) || world.Owner[b.Cell] == Me) && announced.Add(b.Id))
                {
                    var fight = b;
                    Say($"A battle at ({map.Col(b.Cell)}, {map.Row(b.Cell)})", UiTheme.Enemy,
                        () => { if (world.Battles.Contains(fight)) Watch(fight); }, "sword");
                }
            foreach (var r in world.Reports)
            {
                FolkNews(r);
                if (r.Players == null || Array.IndexOf(r.Players, Me) < 0 || string.IsNullOrEmpty(r.Text)) continue;
                int at = r.Cell;
                Say(r.Text, r.WinnerPlayer == Me ? UiTheme.Good : r.WinnerPlayer >= 0 ? UiTheme.Enemy : UiTheme.Warn,
                    () => { rig.focus = Pos(at); OpenTile(at); });
            }
            world.Reports.Clear();
        }

        /// <summary>One tick of the world at once, brought onto the map as the frame's clock would.</summary>
        private void Step()
        {
            world.Tick();
            AfterTick();
        }

        private void BuildHud()
        {
            hud = Ui.Canvas("HUD", 10);
            var root = (RectTransform)hud.transform;
            // These handlers are static, so they point at this view until something else replaces
            // them.
            UiButton.ShowWhy = why => Say(why, UiTheme.Warn);
            UiButton.ShowShort = (cost, why) => ResourceGuide.ShowShortage(world.RealmOf(Me), cost, why);

            // top left: resources and realm chips, one bar
            topBar = Ui.At(Ui.Rect(root, "Top bar"), new Vector2(0, 1), new Vector2(0, 1), new Vector2(20, -18), new Vector2(0, 0));
            topBar.pivot = new Vector2(0, 1);
            // the top bar shrinks to fit on narrow screens (see Arrange)
            var topStack = Ui.VStack(topBar, 8f);
            topStack.childForceExpandWidth = false;
            Ui.FitContent(topBar, true, true);
            var resources = Ui.Rect(topBar, "Resources");
            Ui.HStack(resources, 10, 0, TextAnchor.MiddleLeft);
            var realmChips = Ui.Rect(topBar, "Realm");
            Ui.HStack(realmChips, 10, 0, TextAnchor.MiddleLeft);
            BuildResourceChips(resources, realmChips);
            landText = Chip(realmChips, "UI_Play_Map_01", "Plots you hold", name: "Plots");
            soldiersText = Chip(realmChips, "Gear_Helmet_04", "Soldiers in your armies (they eat food and draw gold)", name: "Soldiers");
            truceText = Chip(realmChips, "Gear_Shield_03_Blue", "Your capital's truce: nobody can besiege it", UiTheme.Gold, "Truce");
            // The chip is the label's parent, kept so the truce chip can be shown or hidden as a
            // whole.
            truceChip = (RectTransform)truceText.transform.parent;

            // top right: clock
            clockBar = Ui.At(Ui.Rect(root, "Clock"), new Vector2(1, 1), new Vector2(1, 1), new Vector2(-24, -20), new Vector2(0, 84));
            var clock = clockBar;
            Ui.HStack(clock, 12f, 0, TextAnchor.MiddleRight);
            Ui.FitContent(clock, true, false);
            windText = Chip(clock, "Icon_Arrow_02_Up", "The wind: the clouds move with it. It turns slowly every 15-25 minutes.");
            // The icon is found by the name Chip gives it; if it is missing, the wind arrow is
            // left null and the icon is not replaced.
            windArrow = windText.transform.parent.Find("Icon Icon_Arrow_02_Up") as RectTransform;
            if (windArrow != null)
            {
                var wind = windArrow.GetComponent<Image>();
                wind.sprite = Gui.UpArrow;
                wind.enabled = true;
            }
            timeText = Chip(clock, "Item_Clock_01_Gold", "Time in the match");
            ClockButton(clock, "Button_02_Green", "Help", 150f,
                () => HelpBook.Open(HelpBook.Tab.Rules));
            speedButton = ClockButton(clock, "Button_02_Blue", "x1", 130f, () => CycleSpeed());
            if (ScreenFit.CanSwitchWindow)
                windowButton = ClockButton(clock, "Button_02_Gray", "Full screen", 220f,
                    () => ScreenFit.SetFullscreen(!ScreenFit.Fullscreen));

            BuildGoalCard(root);

            // left side: the marches and buildings lists
            var left = Ui.At(Ui.Rect(root, "Lists"), new Vector2(0, 0.5f), new Vector2(0, 0.5f),
                new Vector2(20, -60), new Vector2(240, 0));
            Ui.VStack(left, 10);
            Ui.FitContent(left, false, true);
            marchesButton = ClockButton(left, "Button_02_Yellow", "Marches", 240f, () => OpenMarchList());
            buildingButton = ClockButton(left, "Button_02_Yellow", "Buildings", 240f, () => OpenBuildList());
            BuildRightBar(root);

            // news: top right, under the clock
            toasts = Ui.At(Ui.Rect(root, "News"), new Vector2(1, 1), new Vector2(1, 1), new Vector2(-24, -124), new Vector2(520, 0));
            Ui.VStack(toasts, 10, 0, TextAnchor.UpperRight);
            Ui.FitContent(toasts, false, true);

            // bottom bar: realm, armies, attack, home, map, more
            bottomBar = Ui.At(Ui.Rect(root, "Bottom bar"), new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, -2), new Vector2(0, Slot));
            Ui.HStack(bottomBar, 18, 0, TextAnchor.MiddleCenter);
            Ui.FitContent(bottomBar, true, false);
            BarButton("Realm", "Economy_Crown_01_Gold", () => OpenSheet(SheetKind.Realm));
            BarButton("Armies", "Gear_Helmet_04", () => OpenArmiesBox());
            BarButton("Attack", "UI_Play_Battle_01", () => FindTarget());
            BarButton("Home", "UI_Common_Home_01_Blue", () => { rig.focus = Pos(HomeCell); CloseSheet(); });
            BarButton("Map", "Item_Compass_01_Gold", () => ToggleWorldMap());
            BarButton("More", "UI_System_Setting_01", () => OpenSheet(SheetKind.More));

            // card
            sheet = Ui.Panel(root, UiTheme.Paper, 34f, "Sheet").rectTransform;
            Ui.At(sheet, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 24), new Vector2(1000f, 0));
            Ui.VStack(sheet, 16f, 28);
            Ui.FitContent(sheet, false, true);
            sheetBody = sheet;
            OverflowScroll.On(sheet);
            sheet.gameObject.SetActive(false);

            if (WorldSession.Observer) BuildObserverBar(root);
            // Arrange unsubscribes itself once the top bar is gone, and OnDestroy also removes it,
            // so a left-over handler does not run on a destroyed view.
            ScreenFit.Changed += Arrange;
            // place the bars for the current orientation
            Arrange(ScreenFit.Portrait);
            HookPopups();
        }

        /// <summary>Hook the read-only plot popup's buttons to the same paths a tap takes.</summary>
        private void HookPopups()
        {
            CapitalPopup.OnShortcut = key =>
            {
                CloseSheet();
                CloseRealm();
                if (key == "research") OpenResearch();
                else if (key == "door") OpenDoor();
                else if (key == "market") OpenMarket();
                else if (key == "duty") OpenDuty();
            };
            CapitalPopup.OnOpenCell = cell => OpenTile(cell);
            DrillPopup.OnMarch = a =>
            {
                if (a != null && world.Armies.Contains(a))
                {
                    OpenArmy(a);
                    Say(BuildingPopups.TroopName(a) + ": tap where it marches", UiTheme.Gold);
                }
            };
        }

        private void Arrange(bool portrait)
        {
            if (topBar == null) { ScreenFit.Changed -= Arrange; return; }
            // The layout is rebuilt first so the top bar's width is current before it is measured.
            LayoutRebuilder.ForceRebuildLayoutImmediate(topBar);
            const float edge = 40f;
            // In landscape the clock shares the top row, so its width and the gap come off the
            // room available; in portrait the clock moves under the top bar and the full width is
            // free.
            float available = ScreenFit.CanvasWidth - edge - (portrait ? 0 : clockBar.rect.width + BarGap);
            // The bar only shrinks, never grows; for example 1000 available over a bar 1250 wide
            // gives a scale of 0.8. The width is at least 1 so an empty bar does not divide by
            // zero.
            var scale = Mathf.Min(1f, available / Mathf.Max(1f, topBar.rect.width));
            topBar.localScale = new Vector3(scale, scale, 1f);
            // In portrait the clock drops below the scaled top bar plus 4; in landscape it stays
            // at -20.
            clockBar.anchoredPosition = new Vector2(-Edge, portrait ? -Edge - (topBar.rect.height + 4f) * scale : -20f);
            // the goal card keeps clear of the bars either side of it
            if (goalCard != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(clockBar);
                // The goal card goes at least 18 below the scaled top bar; in portrait it also
                // keeps 12 clear of the clock, and in landscape it sits no higher than -116.
                var below = -18f - topBar.rect.height * scale - 18f;
                goalCard.anchoredPosition = new Vector2(GoalCard, portrait
                    ? Mathf.Min(below, clockBar.anchoredPosition.y - clockBar.rect.height - 12f)
                    : Mathf.Min(-116f, below));
            }
            // the news sits lower in portrait, where the clock moves under the top bar
            toasts.anchoredPosition = new Vector2(-Edge, portrait ? -224f : -124f);
        }

        private const float Edge = 24f;

        private const float BarGap = 30f;

        private const float GoalCard = 24f;

        private void OnDestroy()
        {
            ScreenFit.Changed -= Arrange;
            ZoomReadout.Suppressed = false;
            // The popup hooks are static and hold this view, so they are cleared when it goes.
            CapitalPopup.OnShortcut = null;
            CapitalPopup.OnOpenCell = null;
            DrillPopup.OnMarch = null;
            Popup.CloseAll();
        }

        /// <param name="onTap">Tap behaviour; null shows the explanation (resources).</param>
        private TMP_Text Chip(RectTransform parent, string icon, string help, Color? tint = null, string name = null, Action onTap = null)
        {
            var chip = Ui.Rect(parent, "Chip");
            var bg = chip.gameObject.AddComponent<Image>();
            bg.sprite = Gui.Pro != null ? Gui.Pro.Sprite("ResourceBar_Bg") : null;   // a bar, not a drawn box
            if (bg.sprite == null) bg.sprite = Ui.Rounded;
            bg.type = Image.Type.Sliced;
            // Any tint turns the background gold; the colour passed in is not used beyond that
            // check.
            bg.color = tint.HasValue ? new Color(0.91f, 0.64f, 0.09f, 0.95f) : new Color(0.118f, 0.118f, 0.122f, 0.78f);
            Ui.HStack(chip, 8, 0, TextAnchor.MiddleCenter).padding =
                new RectOffset(icon != null ? 8 : 22, 22, 6, 6);
            Ui.Size(chip, height: 72f);
            if (icon != null)
                Ui.Size(Gui.Picture(chip, icon, 56f), 56f, 56f);
            var label = Gui.Text(chip, "", 36, Color.white, TextAlignmentOptions.Left);
            label.textWrappingMode = TextWrappingModes.NoWrap;
            var button = chip.gameObject.AddComponent<UiButton>();
            button.Background = bg;
            button.OnClick = onTap ?? (() => Say(help, UiTheme.InkSoft));
            // a name shown over the chip
            if (name != null) chip.gameObject.AddComponent<HoverName>().Text = name;
            // a little later per chip so they pop one by one
            Tween.Bounce(chip, 0.4f, 0.1f + parent.childCount * 0.04f);
            return label;
        }
    }
}
