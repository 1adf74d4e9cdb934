/*
 * Two coroutines stage scripted screenshot runs for the local player's realm. VillageShots fills
 * the land around the capital with stock, tiles and buildings. It then moves the camera rig onto
 * villagers working, carrying, cheering, at sights, at play, visiting and under alarm, calling
 * Shot at each stop. WindowsShots places one building of each kind and opens its window, then the
 * construction state, build list, confirm popup, walls and capital window in turn. Both share the
 * view's world, rig and folk state, wait before each Shot so placement and windows settle, and end
 * by quitting the application.
 */
using System.Collections.Generic;
using Ixtera.Sim;
using UnityEngine;

namespace Ixtera.View
{
    public sealed partial class WorldView : MonoBehaviour
    {
        /// <summary>
        /// Camp, Outpost, BotCity and City reuse the values of Robbers, Pirates, Lord and Player,
        /// so they compare equal to them; Count (11) comes before the aliases, so it still counts
        /// only the distinct entries.
        /// </summary>
        private enum Mark { Home, Army, Battle, Special, Robbers, Pirates, Lair, Lord, Player, Hills, Water, Count,
            Camp = Robbers, Outpost = Pirates, BotCity = Lord, City = Player }
        private enum Brush { Land, Special, Erase }
        private enum MarchSide { Mine, Enemy, Ally }
        /// <summary>
        /// Build is an alias of None, so both share the value 0.
        /// </summary>
        private enum SheetKind { None, Tile, Army, Armies, More, Realm, Weather, Building, Build = None }
        private enum FolkState { Walk, Work, Linger, Gone }

        private System.Collections.IEnumerator VillageShots()
        {
            yield return new WaitForSeconds(1.5f);
            var cap = world.Players[Me].Capital;
            var r = world.RealmOf(Me);
            // Every resource slot from 0 to Res.Count - 1 is set to 5,000,000.
            for (var i = 0; i < Res.Count; i++) r.Stock[i] = 5000000L;
            r.HallLevel = 7;
            var near = new List<int>();
            // Around fills near with the tiles within radius 4 of the capital, and near is reused
            // below as the search list for placing and finding buildings.
            world.Map.Around(cap, 4, near);
            foreach (var i in near)
                if (world.Map.Holdable(i) && world.Owner[i] < 0) world.Grant(Me, i);
            var built = 0;
            var done = true;
            // put calls FindSpot n times and adds each return value to built; it captures done by
            // reference, so changing done later changes what the following calls pass.
            void put(int t, int n) { for (var k = 0; k < n; k++) built += world.FindSpot(Me, t, near, done); }
            put(World.House, 5); put(World.Farm, 3); put(World.LumberCamp, 1); put(World.Quarry, 1);
            put(World.Market, 1); put(World.Blacksmith, 1); put(World.Barn, 1); put(World.Barracks, 1); put(World.Shrine, 1);
            r.Horses = 3;
            // Earlier calls passed true; the single house placed after this passes false.
            done = false;
            put(World.House, 1);
            r.Population = 40;
            Debug.Log("[Ixtera] village test: " + built + " buildings");
            yield return new WaitForSeconds(4f);
            // The original minDist is kept to serve as the wide framing distance, here and again
            // before the alarm, because minDist itself is lowered below.
            var savedMinDist = rig.minDist;
            rig.focus = Pos(cap); rig.distance = savedMinDist; rig.Place();
            yield return new WaitForSeconds(6f);
            Shot("village");
            yield return null;
            Debug.Log("[Ixtera] village test: " + folk.Count + " folk out");
            // minDist is lowered to 1 before the close framings of 1.3 to 2.4 units that follow.
            rig.minDist = 1f;
            var want = new[] { "Digging", "Chopping", "Pickaxing", "Hammering" };
            for (var i = 0; i < want.Length; i++)
            {
                var job = want[i];
                // Find takes the first villager playing this clip; with none the job is logged as
                // "nobody" and no shot is taken for it.
                var w = folk.Find(x => x.Clip == job);
                Debug.Log("[Ixtera] village test: " + job + " " + (w != null ? "at work" : "nobody"));
                if (w != null)
                {
                    // The focus height comes from Ground at the villager's position rather than
                    // from its own y.
                    rig.focus = new Vector3(w.Pos.x, Ground(w.Pos), w.Pos.z);
                    rig.distance = 1.3f; rig.Place();
                    yield return new WaitForSeconds(0.8f);
                    Shot("village-" + job.ToLowerInvariant());
                    yield return null;
                }
            }
            foreach (var m in folk)
                if (m.State == FolkState.Work && m.Clip != null && FolkCarries.ContainsKey(m.Clip)) m.Timer = 0f;
            Folk carrier = null;
            // Polls once per frame for up to 30 frames; if no delivering walker turns up, the
            // carrier shot is still taken with the previous framing.
            for (var i = 0; i < 30 && carrier == null; i++)
            {
                carrier = folk.Find(x => x.Delivering && x.State == FolkState.Walk);
                if (carrier == null) yield return null;
            }
            yield return new WaitForSeconds(1.5f);
            if (carrier != null)
            {
                rig.focus = new Vector3(carrier.Pos.x, Ground(carrier.Pos), carrier.Pos.z);
                rig.distance = 1.3f; rig.Place();
            }
            yield return new WaitForSeconds(0.3f);
            Shot("village-carrier");
            yield return null;
            Debug.Log("[Ixtera] village test: " + folk.FindAll(x => x.Delivering).Count + " carrying to the hall");
            // The cheer for this realm is set to last until 8 seconds past the current time.
            folkCheer[Me] = Time.time + 8;
            // A working villager is preferred, with a lingering one as fallback; with neither the
            // camera stays where it was.
            var speaker = folk.Find(x => x.State == FolkState.Work) ?? folk.Find(x => x.State == FolkState.Linger);
            if (speaker != null)
            {
                rig.focus = new Vector3(speaker.Pos.x, Ground(speaker.Pos), speaker.Pos.z);
                rig.distance = 1.6f; rig.Place();
            }
            yield return new WaitForSeconds(0.8f);
            Shot("village-cheer");
            yield return null;
            // Each pair links a shot name to the building type framed for it; "smoke" is shot at a
            // house.
            var sights = new[] { ("drill", World.Barracks), ("barn", World.Barn), ("shrine", World.Shrine), ("smoke", World.House) };
            for (var i = 0; i < sights.Length; i++)
            {
                var what = sights[i].Item1;
                var type = sights[i].Item2;
                var at = -1;
                foreach (var n in near)
                    if (world.Owner[n] == Me && world.Buildings[n].Type == type && world.Ready(n)) { at = n; break; }
                Debug.Log("[Ixtera] village test: " + what + " at " + at
                    + (what == "shrine"
                        ? ", " + folk.FindAll(x => x.Clip == "Sit_Floor_Idle" && x.State == FolkState.Work).Count + " sitting at shrines"
                        : ""));
                if (at < 0) continue;
                rig.focus = Pos(at) + Vector3.up * Height(at);
                // Houses are framed from 2.4 units for the smoke, the other sights from 2.
                rig.distance = what == "smoke" ? 2.4f : 2f; rig.Place();
                yield return new WaitForSeconds(0.8f);
                Shot("village-" + what);
                yield return null;
            }
            Debug.Log("[Ixtera] village test: " + kidsDrawn + " children playing, "
                + folk.FindAll(x => x.Clip == "Idle" && x.State == FolkState.Work).Count + " at the market stalls");
            // kidsAt is nullable; when it is null the children shot keeps the last framing.
            if (kidsAt != null)
            {
                rig.focus = kidsAt.Value; rig.distance = 1.8f; rig.Place();
            }
            yield return new WaitForSeconds(0.5f);
            Shot("village-children");
            yield return null;
            var market = -1;
            // Unlike the sights loop, this search does not require the market to be Ready.
            foreach (var i in near) if (world.Owner[i] == Me && world.Buildings[i].Type == World.Market) { market = i; break; }
            if (market >= 0) { rig.focus = Pos(market) + Vector3.up * Height(market); rig.distance = 2f; rig.Place(); }
            yield return new WaitForSeconds(0.6f);
            Shot("village-market");
            yield return null;
            // a visitor from another realm, wandering
            Folk stroller = null;
            // Up to 20 tries half a second apart, so about 10 seconds at most, for a lingering
            // villager with a negative Key.
            for (var w = 0; w < 20 && stroller == null; w++)
            {
                stroller = folk.Find(f => f.Key < 0 && f.State == FolkState.Linger);
                if (stroller == null) yield return new WaitForSeconds(0.5f);
            }
            if (stroller != null)
            {
                rig.focus = stroller.Pos; rig.distance = 2.4f; rig.Place();
            }
            yield return new WaitForSeconds(0.6f);
            Shot("village-stroller");
            yield return null;
            rig.focus = Pos(cap); rig.distance = savedMinDist; rig.Place();
            // The alarm targets this realm, and zeroing folkCheckAt comes first; two shots follow,
            // one after FogLiftSeconds and one 5 seconds later.
            folkAlarmFor = Me;
            folkCheckAt = 0f;
            yield return new WaitForSeconds(FogLiftSeconds);
            Shot("village-alarm");
            yield return null;
            yield return new WaitForSeconds(5f);
            Shot("village-hidden");
            yield return null;
            Debug.Log("[Ixtera] village test: " + folk.Count + " folk out after the alarm");
            Debug.Log("[Ixtera] village test done");
            Application.Quit();
        }

        private System.Collections.IEnumerator WindowsShots()
        {
            yield return new WaitForSeconds(2f);
            var r = world.RealmOf(Me);
            var cap = world.Players[Me].Capital;
            // The capital's building entry is read, given level 12 and written back into
            // world.Buildings.
            var cb = world.Buildings[cap]; cb.Level = 12; world.Buildings[cap] = cb;
            r.HallLevel = 12;
            var near = new List<int>();
            // A wider radius of 7 than the village run, with the same rule of granting only
            // unowned, holdable tiles.
            map.Around(cap, 7, near);
            foreach (var i in near) if (world.Owner[i] < 0 && map.Holdable(i)) world.Grant(Me, i);
            for (var i = 0; i < Res.Count; i++) r.Stock[i] = 500000L;
            // Population is raised to at least 200 but never lowered.
            r.Population = Mathf.Max(r.Population, 200);
            // plots is passed by ref to every PlaceFree call, so each placement sees the state
            // left by the ones before it.
            var plots = new StockedPlots { r = r, near = near };
            // Each entry pairs a PlaceFree result with its shot label; the placements run in list
            // order.
            var items = new List<(int, string)>
            {
                (PlaceFree(World.Barracks, 8, World.Barracks, ref plots), "barracks"), (PlaceFree(World.DrillGround, 8, World.DrillGround, ref plots), "drill"), (PlaceFree(World.Clinic, 8, World.Clinic, ref plots), "clinic"),
                (PlaceFree(World.Blacksmith, 8, World.Blacksmith, ref plots), "forge"), (PlaceFree(World.Altar, 8, World.Altar, ref plots), "altar"), (PlaceFree(World.Market, 5, World.Market, ref plots), "market"), (PlaceFree(World.Barn, 4, World.Farm, ref plots), "barn"),
                (PlaceFree(World.House, 3, World.House, ref plots), "house"), (PlaceFree(World.Farm, 1, World.Farm, ref plots), "farm"), (PlaceFree(World.LumberCamp, 3, World.LumberCamp, ref plots), "lumber"), (PlaceFree(World.Quarry, 3, World.Quarry, ref plots), "quarry"),
                (PlaceFree(World.LivestockFarm, 3, World.Farm, ref plots), "livestock"), (PlaceFree(World.Shrine, 3, World.Shrine, ref plots), "shrine"),
            };
            yield return new WaitForSeconds(2.5f);
            foreach (var (i, what) in items)
            {
                // Negative results are skipped without a shot.
                if (i >= 0)
                {
                    rig.focus = Pos(i); rig.distance = 10f; rig.Place();
                    OpenTile(i);
                    yield return new WaitForSeconds(FogLiftSeconds);
                    Shot("win-" + what);
                    yield return null;
                    // Every kind of window is closed after each shot so the next OpenTile starts
                    // from none open.
                    CloseSheet(); CloseForgeCard(); CloseMarket(); Popup.CloseAll();
                    yield return new WaitForSeconds(0.3f);
                }
            }
            // under construction
            var b = PlaceFree(World.Barn, 1, World.Farm, ref plots);
            if (b >= 0)
            {
                var bb = world.Buildings[b];
                // The barn's ReadyMs is set 75,000 ms past the current world time.
                bb.ReadyMs = world.TimeMs + 75000L;
                world.Buildings[b] = bb;
                OpenTile(b);
                yield return new WaitForSeconds(FogLiftSeconds);
                Shot("win-construction");
                yield return null;
                Popup.CloseAll();
                yield return new WaitForSeconds(0.3f);
            }
            // the build list
            var found = near.FindIndex(i => world.CanBuild(Me, i, World.Farm) == null);
            if (found >= 0)
            {
                rig.focus = Pos(near[found]); rig.distance = 10f; rig.Place();
                OpenTile(near[found]);
                yield return new WaitForSeconds(FogLiftSeconds);
                Shot("win-plotlist");
                yield return null;
                CloseSheet();
                yield return new WaitForSeconds(0.3f);
                // build confirm: what it will give
                BuildingPopups.ConfirmBuild(near[found], World.DefOf(World.Farm),
                    Gives(World.DefOf(World.Farm), 1), null);
                yield return new WaitForSeconds(1f);
                Shot("win-confirm");
                yield return null;
                Popup.CloseAll();
                yield return new WaitForSeconds(0.3f);
            }
            WallsPopup.OpenRing();
            yield return new WaitForSeconds(FogLiftSeconds);
            Shot("win-walls");
            yield return null;
            Popup.CloseAll();
            yield return new WaitForSeconds(0.3f);
            // the capital's own window
            OpenTile(cap);
            yield return new WaitForSeconds(1.5f);
            Shot("win-capital");
            yield return null;
            Popup.CloseAll();
            // CloseRealm follows Popup.CloseAll before the run logs completion and quits.
            CloseRealm();
            Debug.Log("[Ixtera] windows test done");
            Application.Quit();
        }
    }
}
