/*
 * Renders the world's weather and its wildlife around the camera focus, and stages two camera
 * tours that take screenshots. DrawWeather rebuilds its output every frame: it clears the reused
 * cloud lists and rain line builder, fills them from each nearby weather front, draws them, and
 * eases the directional light toward a brightness chosen by the weather at the focus. RainOn adds
 * streaks and storm bolts to that same builder, using nextBolt for per-front bolt timing and the
 * shared flash value for the light. UpdateWildlife builds the Wildlife helper on first use, clears
 * the shared crowd, tops up animal spots, birds and flocks once per second through TrySpot, then
 * updates and renders. WeatherShots and LifeShots are coroutines that move the camera rig, capture
 * images, and then quit, start a battle or load the Battle scene.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Ixtera.Sim;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using System;
using TMPro;

namespace Ixtera.View
{
    public sealed partial class WorldView : MonoBehaviour
    {
        readonly List<(UiButton open, UiButton buildFirst, string word, int kind)> rightButtons =
            new List<(UiButton open, UiButton buildFirst, string word, int kind)>();
        readonly Dictionary<UiButton, (TMP_Text count, HoverName name)> rightBadges =
            new Dictionary<UiButton, (TMP_Text count, HoverName name)>();
        int keptTab = -1;

        readonly Dictionary<int, List<(WallRing ring, int slot, int target)>> ringEdges =
            new Dictionary<int, List<(WallRing, int, int)>>();

        readonly HashSet<int> ringCellsDrawn = new HashSet<int>();

        int ringVersionSeen = -1;
        int ringsReadySeen = -1;

        int[] shownEras = new int[0];

        int marchCell = -1;
        readonly List<int> marchPicked = new List<int>();
        readonly Dictionary<int, Ixtera.Sim.Prediction> marchGuess =
            new Dictionary<int, Ixtera.Sim.Prediction>();
        int postSell = 1, postSellN = 100, postBuy = 3, postBuyN = 50;
        int giftTo = -1, giftN = 100;
        int postLife = 2;
        readonly Dictionary<int, int> buyPart = new Dictionary<int, int>();
        int natTo = 2, natN = 100;

        int testHoverCell = -1;
        int hoverLabelCell = -1;
        int plotShownCell = -1;
        TMP_Text[] resText = new TMP_Text[Res.Count];
        int shownChipEra = -1;
        int buildOpenCell = -1;
        int clinicTroop = -1;
        readonly List<UiButton> realmTabs = new List<UiButton>();

        int troopPick = -1;
        int forgeTab = 1;

        int ringRadius = 1;
        readonly HashSet<int> ringLeftOut = new HashSet<int>();

        readonly List<(int cell, RectTransform chip, TextMeshProUGUI text)> workChips =
            new List<(int, RectTransform, TextMeshProUGUI)>();
        readonly List<int> workCells = new List<int>();

        int sheetCell = -1;
        float mapZoom = 1f;

        readonly TextMeshProUGUI[] mapCounts = new TextMeshProUGUI[(int)Mark.Count];
        readonly CanvasGroup[] mapLegendRows = new CanvasGroup[(int)Mark.Count];

        int brushLand = 8;
        int brushLevel = 1;
        int brushSize = 1;
        int lastPainted = -1;
        int hoverCellForPaint = -1;

        public string mapName = "maps_13";
        public int bots = 7;

        float fpsAvg = 60f;

        readonly HashSet<int> announced = new HashSet<int>();
        readonly HashSet<int> readyWatch = new HashSet<int>();
        readonly Dictionary<int, int> flatTo = new Dictionary<int, int>();
        long flatSign = long.MinValue;
        readonly List<int> flatCells = new List<int>();

        /// <summary>
        /// Shared mesh pieces. PieceOf hands out indices into this list, and the cloud batches
        /// store those indices rather than meshes.
        /// </summary>
        readonly List<(Mesh mesh, int sub, Material mat)> pieces =
            new List<(Mesh, int, Material)>();
        readonly Dictionary<(int mesh, int sub, int mat), int> pieceIndex =
            new Dictionary<(int, int, int), int>();
        readonly Dictionary<Material, Material> worldMats =
            new Dictionary<Material, Material>();
        readonly Dictionary<int, float> buildingTop = new Dictionary<int, float>();
        readonly Dictionary<string, float> propHeights = new Dictionary<string, float>();
        readonly List<Chunk> visible = new List<Chunk>();
        int visX0 = -1;
        bool visibleDirty = true;
        bool showSmall = true;

        readonly List<Batch> batches = new List<Batch>();
        readonly LineBuilder cursor = new LineBuilder();
        readonly Dictionary<int, Batch> armyBatches = new Dictionary<int, Batch>();
        readonly Dictionary<int, (GameObject go, long key, int frame)> captains = new Dictionary<int, (GameObject, long, int)>();
        readonly List<(CrowdLibrary.Look look, SoldierLooks.Kit kit, Matrix4x4 trs, float row)> raidersToDraw =
            new List<(CrowdLibrary.Look, SoldierLooks.Kit, Matrix4x4, float)>();

        int hoverCell = -1, selectedCell = -1;

        readonly List<(int cell, int owner, int type)> lifeCells = new List<(int, int, int)>();
        readonly Dictionary<int, List<Matrix4x4>> smokeBatches = new Dictionary<int, List<Matrix4x4>>();
        readonly Dictionary<int, float> folkCheer = new Dictionary<int, float>();
        readonly Dictionary<int, int> folkHall = new Dictionary<int, int>();
        readonly List<Folk> folk = new List<Folk>();
        readonly HashSet<int> folkKeysNear = new HashSet<int>();
        readonly Dictionary<int, List<int>> housesOf = new Dictionary<int, List<int>>();
        readonly Dictionary<int, List<int>> placesOf = new Dictionary<int, List<int>>();
        readonly Dictionary<int, int> strollersOf = new Dictionary<int, int>();
        readonly List<int> nearCells = new List<int>();
        System.Random folkRng = new System.Random(23);

        int folkAlarmFor = -1;

        readonly Hops hops = new Hops();

        readonly Dictionary<(Material mat, Mesh mesh, int sub), ToolBatch> toolBatches =
            new Dictionary<(Material, Mesh, int), ToolBatch>();

        /// <summary>
        /// Lazily built cloud materials, one per weather level; the level's byte value is the slot
        /// index.
        /// </summary>
        readonly Material[] cloudMats = new Material[6];
        /// <summary>
        /// Instance matrices keyed by mesh piece and weather level. The lists are cleared each
        /// frame but kept, so their storage is reused.
        /// </summary>
        readonly Dictionary<(int piece, int level), List<Matrix4x4>> cloudBatches =
            new Dictionary<(int, int), List<Matrix4x4>>();
        /// <summary>
        /// Rain streaks and lightning bolts for the current frame; it is cleared at the start of
        /// DrawWeather and drawn at its end.
        /// </summary>
        readonly LineBuilder rain = new LineBuilder();
        /// <summary>
        /// sunBase stays -1 until a directional light is found, which keeps light dimming off.
        /// sunNow is the current multiplier on that base intensity.
        /// </summary>
        float sunBase = -1, sunNow = 1;

        /// <summary>
        /// Next lightning time per front id, in Time.time seconds. Only storms within reach add
        /// entries, and DrawWeather drops the ids of fronts it skipped.
        /// </summary>
        readonly Dictionary<int, float> nextBolt = new Dictionary<int, float>();
        readonly Crowd worldCrowd = new Crowd();
        /// <summary>
        /// Positions already given animals. TrySpot keeps them at least 6 units apart, and
        /// UpdateWildlife drops those that have fallen out of range.
        /// </summary>
        readonly List<Vector3> lifeSpots = new List<Vector3>();

        /// <summary>
        /// A fixed seed, so random spot, bird and flock choices repeat from run to run.
        /// </summary>
        System.Random lifeRng = new System.Random(11);

        void DrawWeather()
        {
            // The first directional light found is taken as the sun, and its starting intensity
            // becomes the base the weather scales. If none exists, the search runs again every
            // frame.
            if (sun == null)
            {
                foreach (Light light in FindObjectsByType<Light>(FindObjectsSortMode.None))
                {
                    if (light.type == LightType.Directional)
                    {
                        sun = light;
                        break;
                    }
                }
                if (sun != null) sunBase = sun.intensity;
            }
            rain.Clear();
            foreach (List<Matrix4x4> list in cloudBatches.Values) list.Clear();

            Vector3 focus = rig.focus;
            // Fronts are culled by horizontal distance against this reach plus their own radius.
            // For example, at distance 10 the reach is 38.
            float reach = rig.distance * 2.4f + 14f;
            float time = Time.time;
            // Cloud strength runs from 0 at WorldCamera.CloseDist to 1 at 8.214286f, clamped, so
            // very close views show no clouds.
            float cloudsOn = Mathf.InverseLerp(WorldCamera.CloseDist, 8.214286f, rig.distance);
            float cloudY = 3.5f + rig.distance * 0.08f + CloudLift;
            Vector3 side = rig.transform.right;
            side.y = 0f;
            side.Normalize();
            var live = new HashSet<int>();

            foreach (WeatherFront front in world.Fronts)
            {
                Vector3 centre = FrontPos(front);
                float radius = front.Radius * 1f * Sqrt3;
                var offset = new Vector2(centre.x - focus.x, centre.z - focus.z);
                if (offset.magnitude > reach + radius) continue;
                // A front fades in over its first minute and out over its last. One 30 s old that
                // ends in 5 minutes gives min(30000, 300000)/60000 = 0.5.
                float life = Mathf.Clamp01(Mathf.Min((float)(world.TimeMs - front.StartMs),
                                                     (float)(front.EndMs - world.TimeMs)) / 60000f);
                if (life <= 0f) continue;
                // Only fronts that pass both the reach and life checks count as live for the
                // bolt-timer cleanup below.
                live.Add(front.Id);
                // The velocity is scaled by WorldSession.AccMs/1000 and Sqrt3/1000 and added to
                // the centre, so the drawn front sits off FrontPos by that amount.
                Vector3 drift = new Vector3((float)front.Vx, 0f, (float)front.Vy)
                                * (1f * Sqrt3 / 1000f) * (WorldSession.AccMs / 1000f);
                centre += drift;
                int level = (byte)front.Level;
                bool wet = front.Level >= WeatherLevel.LightRain;

                if (cloudsOn > 0f)
                {
                    // A wet front adds three puffs, and the count is clamped to 3..16. Radius 5
                    // with rain gives 8 clouds, and radius 1 when dry still gives 3.
                    int count = Mathf.Clamp(front.Radius + (wet ? 3 : 0), 3, 16);
                    for (int i = 0; i < count; i++)
                    {
                        // The hash depends only on front id and puff index, so each puff keeps its
                        // place, turn, height and size from frame to frame. Only the sine bob
                        // changes over time.
                        uint hash = Hash(front.Id * 31 + i, 77u);
                        float angle = U(hash, 0) * Mathf.PI * 2f;
                        // Taking the square root of a uniform value spreads puffs evenly over the
                        // disc's area instead of bunching them at the centre. The 0.85 keeps them
                        // inside the front's edge.
                        float dist = Mathf.Sqrt(U(hash, 10)) * radius * 0.85f;
                        Vector3 at = centre + new Vector3(Mathf.Cos(angle) * dist,
                                                          cloudY + U(hash, 20) * 1.4f,
                                                          Mathf.Sin(angle) * dist);
                        at.y += Mathf.Sin(time * 0.25f + i) * 0.12f;
                        float scale = (0.45f + U(hash, 5) * 0.55f)
                                      * (front.Level == WeatherLevel.Storm ? 1.3f
                                         : front.Level == WeatherLevel.HeavyRain ? 1.15f : 1f)
                                      * life * cloudsOn * CloudScale;
                        // Hash parity picks one of two cloud props. If a prop is missing, that
                        // puff is skipped.
                        PropLibrary.Prop prop = props.Get((hash & 1u) == 0u ? "cloud_big" : "cloud_small");
                        if (prop == null) continue;
                        Matrix4x4 trs = Matrix4x4.TRS(at, Quaternion.Euler(0f, U(hash, 15) * 360f, 0f),
                                                      Vector3.one * (KayKitScale * scale * 2f));
                        for (int m = 0; m < prop.meshes.Length; m++)
                        {
                            int piece = PieceOf(prop.meshes[m], prop.submeshes[m], null);
                            if (!cloudBatches.TryGetValue((piece, level), out List<Matrix4x4> list))
                                cloudBatches[(piece, level)] = list = new List<Matrix4x4>();
                            // Each sub-mesh gets the puff's transform times its local offset,
                            // filed under its piece and the front's level so it is drawn with that
                            // level's tint.
                            list.Add(trs * prop.local[m]);
                        }
                    }
                }
                // Rain starts once the camera is closer than 34 units and reaches full strength at
                // 26. At 30 its strength is half, on top of the front's life fade.
                if (wet && rig.distance < 34f)
                    RainOn(front, centre, radius, life * Mathf.InverseLerp(34f, 26f, rig.distance), side, time);
            }

            // The keys are copied first because removing entries from a Dictionary while
            // enumerating it throws.
            foreach (int id in new List<int>(nextBolt.Keys))
                if (!live.Contains(id)) nextBolt.Remove(id);

            WeatherReadout();

            foreach (KeyValuePair<(int piece, int level), List<Matrix4x4>> batch in cloudBatches)
            {
                if (batch.Value.Count == 0) continue;
                var rp = new RenderParams(CloudMaterial(batch.Key.level)) { shadowCastingMode = ShadowCastingMode.Off };
                var piece = pieces[batch.Key.piece];
                // Each list is sent in slices of at most 1023 matrices, passing a start offset.
                // 2500 clouds of one piece become calls of 1023, 1023 and 454.
                for (int start = 0; start < batch.Value.Count; start += 1023)
                    Graphics.RenderMeshInstanced(rp, piece.mesh, piece.sub, batch.Value,
                                                 Mathf.Min(1023, batch.Value.Count - start), start);
            }

            rain.Build(ref rainMesh, "Rain");
            if (rain.V.Count > 0)
            {
                var rp = new RenderParams(overlayMaterial) { shadowCastingMode = ShadowCastingMode.Off };
                Graphics.RenderMesh(rp, rainMesh, 0, Matrix4x4.identity);
            }

            if (sun != null && sunBase > 0f)
            {
                int cell = CellAtPoint(focus);
                WeatherLevel here = cell < 0 ? WeatherLevel.None : world.LevelAt(cell);
                // Any level not listed, storms included, dims the light to half. Clear sky raises
                // it slightly above its base.
                float target = here switch
                {
                    WeatherLevel.HeavyRain => 0.6f,
                    WeatherLevel.Raining => 0.7f,
                    WeatherLevel.LightRain => 0.82f,
                    WeatherLevel.Cloudy => 0.92f,
                    WeatherLevel.None => 1.08f,
                    _ => 0.5f,
                };
                // The multiplier changes by at most 0.25 per second, so going from clear (1.08) to
                // heavy rain (0.6) takes about 1.9 s. The lightning flash adds on top and drops by
                // 6 per second, so a 0.9 flash is gone in 0.15 s.
                sunNow = Mathf.MoveTowards(sunNow, target, Time.deltaTime * 0.25f);
                flash = Mathf.Max(0f, flash - Time.deltaTime * 6f);
                sun.intensity = sunBase * sunNow + flash;
            }
        }

        /// <summary>
        /// Places a storm and a heavy-rain front near the home cell, falling back to an existing or
        /// spawned front when the offset point is off the map. It photographs them, then tries to
        /// start a battle under the rain and hands it to Watch.
        /// </summary>
        IEnumerator WeatherShots()
        {
            yield return new WaitForSeconds(2f);
            Vector3 home = Pos(HomeCell);
            int stormCell = CellAtPoint(home + new Vector3(12f, 0f, 4f) * 1f * Sqrt3);
            int wetCell = CellAtPoint(home + new Vector3(-6f, 0f, 3f) * 1f * Sqrt3);
            WeatherFront storm = stormCell < 0
                ? FrontInMap(Sky.Storm) ?? SpawnFront(Sky.Storm)
                : world.AddFront(stormCell, WeatherLevel.Storm, 5);
            WeatherFront wet = wetCell < 0
                ? FrontInMap(Sky.Rain) ?? SpawnFront(Sky.Rain)
                : world.AddFront(wetCell, WeatherLevel.HeavyRain, 6);
            RevealFront(storm);
            RevealFront(wet);

            if (storm != null)
            {
                rig.focus = FrontPos(storm);
                rig.distance = 30f;
                rig.Place();
                yield return new WaitForSeconds(2.5f);
                Shot("weather-storm");
                rig.distance = 60f;
                rig.Place();
                yield return new WaitForSeconds(4f);
                Shot("weather-sky");
            }
            if (wet != null)
            {
                rig.focus = FrontPos(wet);
                rig.distance = 14f;
                rig.Place();
                yield return new WaitForSeconds(2.5f);
                Shot("weather-rain");
            }

            // The plot search centres on the rain front when there is one, else on the storm. With
            // neither front, the app quits.
            WeatherFront front = wet ?? storm;
            if (front == null)
            {
                Application.Quit();
                yield break;
            }

            int target = -1;
            int start = -1;
            var near = new List<int>();
            // Integer division of the front's Y and X by 1000 gives the row and column for the
            // index passed to HexOf. Cells within 3 steps of that hex are gathered.
            map.Around(map.IndexOf(map.HexOf(front.Y / 1000 * map.Width + front.X / 1000)), 3, near);
            foreach (int cell in near)
            {
                // A target must be holdable, unowned, garrisoned and under some weather, and it
                // needs a holdable unowned neighbour to launch from. The first cell that meets all
                // of this wins.
                if (!map.Holdable(cell) || world.Owner[cell] >= 0 || world.GarrisonOf(cell).Count == 0 ||
                    world.SkyAt(cell) == Sky.Clear) continue;
                for (int k = 0; k < 6 && start < 0; k++)
                {
                    int next = map.Neighbor(cell, k);
                    if (next >= 0 && map.Holdable(next) && world.Owner[next] < 0) start = next;
                }
                if (start >= 0)
                {
                    target = cell;
                    break;
                }
            }
            if (target < 0)
            {
                Debug.Log("[Ixtera] weather test: no plot under the rain");
                Application.Quit();
                yield break;
            }

            // The launch cell is granted to the player so the 40-strong army raised there can be
            // sent next door. The outcome of Send is only logged.
            world.Grant(Me, start);
            WorldArmy army = world.Raise(Me, 40, HeroLoadout.Default(9003));
            army.Cell = start;
            Debug.Log(string.Format("[Ixtera] weather test: battle at {0} under {1}: {2}",
                                    target, world.SkyAt(target), world.Send(army, target)));
            float started = Time.time;
            while (world.BattleAt(target) == null && Time.time - started < 30f) yield return null;
            WorldBattle battle = world.BattleAt(target);
            if (battle == null)
            {
                Application.Quit();
                yield break;
            }
            Watch(battle);
        }

        /// <summary>
        /// Builds each level's cloud material on first request by copying propMaterial. It applies
        /// that level's tint with CloudAlpha, alpha blending, no depth writes and render queue
        /// 3000, so clouds draw as see-through overlays after opaque geometry.
        /// </summary>
        Material CloudMaterial(int sky)
        {
            if (cloudMats[sky] == null)
            {
                Material mat = cloudMats[sky] = new Material(propMaterial) { name = "Cloud " + ((WeatherLevel)sky).ToString() };
                Color tint = CloudTint[sky];
                mat.SetColor("_Tint", new Color(tint.r, tint.g, tint.b, CloudAlpha));
                mat.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
                mat.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
                mat.SetFloat("_ZWrite", 0f);
                mat.renderQueue = 3000;
            }
            return cloudMats[sky];
        }

        /// <summary>
        /// Adds a front's falling rain streaks to the shared rain builder and, for storms, an
        /// occasional lightning bolt that can also flash the sun.
        /// </summary>
        void RainOn(WeatherFront f, Vector3 c, float r, float life, Vector3 side, float t)
        {
            bool storm = f.Level == WeatherLevel.Storm;
            float height = Mathf.Max(2.6f, rig.distance * 0.12f);
            // Any level beyond heavy rain, such as a storm, gets density 5.
            float density = f.Level == WeatherLevel.LightRain ? 0.8f
                          : f.Level == WeatherLevel.Raining ? 3f
                          : f.Level == WeatherLevel.HeavyRain ? 4.5f : 5f;
            // The drop count grows with area, density and fade, then is capped by level. Radius 10
            // at Raining with full life gives 10*10*3 = 300, under the cap of 450.
            int count = Mathf.Min(storm ? 700 : f.Level == WeatherLevel.HeavyRain ? 600 : 450,
                                  (int)(r * r * density * life));
            Vector3 drift = new Vector3((float)f.Vx, 0f, (float)f.Vy).normalized * (storm ? 0.35f : 0.12f);
            float speed = storm ? 9f : 6.5f;
            var col = new Color(0.8f, 0.86f, 0.98f, storm ? 0.75f : 0.62f);
            var clear = new Color(col.r, col.g, col.b, 0f);
            float len = Mathf.Clamp(rig.distance * 0.02f, 0.25f, 0.6f) * (storm ? 1.4f : 1f);
            float width = Mathf.Clamp(rig.distance * 0.004f, 0.03f, 0.1f);

            for (int i = 0; i < count; i++)
            {
                uint hash = Hash(f.Id * 977 + i, 13u);
                float angle = U(hash, 0) * Mathf.PI * 2f;
                float dist = Mathf.Sqrt(U(hash, 10)) * r;
                // Each drop cycles its height once every height/speed seconds; at height 2.6 and
                // speed 6.5 that is 0.4 s. The hashed offset keeps drops out of step.
                float phase = (t * speed / height + U(hash, 20)) % 1f;
                // At phase 0 a drop is a full height up and shifted against the drift. At phase 1
                // it lands on its ground spot.
                Vector3 at = c + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist)
                             + Vector3.up * (height * (1f - phase)) - drift * (height * (1f - phase));
                // The streak's upper end is transparent and its lower end coloured, so each drop
                // fades into a tail above it.
                rain.Streak(at + Vector3.up * len + drift * len, at, side, width, clear, col);
            }
            if (!storm) return;

            // A storm's first bolt comes 1–6 s after it is first seen. The bolt then shows for
            // 0.18 s, after which the next one is scheduled 3–9 s later.
            if (!nextBolt.TryGetValue(f.Id, out float boltAt))
                nextBolt[f.Id] = boltAt = Time.time + UnityEngine.Random.Range(1f, 6f);
            if (Time.time < boltAt) return;
            if (Time.time > boltAt + 0.18f)
            {
                nextBolt[f.Id] = Time.time + UnityEngine.Random.Range(3f, 9f);
                return;
            }

            // The seed comes from the front id and the scheduled time, so the bolt keeps the same
            // path on every frame of its 0.18 s window.
            var rng = new System.Random(f.Id * 7919 + (int)(boltAt * 10f));
            float boltAngle = (float)rng.NextDouble() * Mathf.PI * 2f;
            float boltDist = (float)rng.NextDouble() * r * 0.8f;
            Vector3 ground = c + new Vector3(Mathf.Cos(boltAngle) * boltDist, 0f, Mathf.Sin(boltAngle) * boltDist);
            Vector3 top = ground + Vector3.up * (height + 1.2f);
            var white = new Color(0.95f, 0.97f, 1f, 1f);
            Vector3 prev = top;
            for (int i = 1; i <= 6; i++)
            {
                // The bolt runs in six segments from above the ground point down to it. Inner
                // joints are pushed up to 0.25 units sideways, and the last joint lands exactly on
                // the ground point.
                Vector3 next = Vector3.Lerp(top, ground, i / 6f)
                               + (i < 6 ? new Vector3((float)rng.NextDouble() - 0.5f, 0f, (float)rng.NextDouble() - 0.5f) * 0.5f
                                        : Vector3.zero);
                rain.Streak(prev, next, side, Mathf.Max(0.06f, width * 3f), white, white);
                prev = next;
            }
            // Only bolts within 1.5 camera distances of the focus, measured flat, light up the
            // scene.
            if (Vector2.Distance(new Vector2(ground.x, ground.z), new Vector2(rig.focus.x, rig.focus.z)) < rig.distance * 1.5f)
                flash = Mathf.Max(flash, 0.9f);
        }

        /// <summary>
        /// Frames the first wild animal, saves a screenshot, adds a flock at the focus and frames
        /// it for a second screenshot, then loads the Battle scene.
        /// </summary>
        IEnumerator LifeShots()
        {
            yield return new WaitForSeconds(3f);
            Vector3? first = worldLife?.First;
            if (first.HasValue)
            {
                rig.focus = first.Value;
                rig.distance = 7f;
                rig.Place();
            }
            yield return new WaitForSeconds(1.5f);
            ScreenCapture.CaptureScreenshot("shot-life-world.png");
            Debug.Log(string.Format("[Ixtera] shot shot-life-world.png, {0} animals, {1} birds, {2} flocks",
                                    worldLife?.Count, worldLife?.Birds, worldLife?.Flocks));
            yield return new WaitForSeconds(0.3f);
            worldLife?.AddFlock(rig.focus, 6f, 4f);
            yield return new WaitForSeconds(2.5f);
            Vector3? flock = worldLife?.FirstFlock;
            if (flock.HasValue)
            {
                rig.focus = new Vector3(flock.Value.x, 0f, flock.Value.z);
                rig.distance = 9f;
                rig.Place();
            }
            yield return null;
            ScreenCapture.CaptureScreenshot("shot-life-flock.png");
            Debug.Log("[Ixtera] shot shot-life-flock.png");
            yield return new WaitForSeconds(0.3f);
            SceneManager.LoadScene("Battle");
        }

        /// <summary>
        /// Returns the position of the nearest army or battle strictly inside range, or null.
        /// Squared distances are compared, so the range is squared once up front.
        /// </summary>
        Vector3? NearestDanger(Vector3 p, float range)
        {
            Vector3? best = null;
            float bestD = range * range;
            void Try(Vector3 at)
            {
                float d = (at - p).sqrMagnitude;
                if (d < bestD)
                {
                    bestD = d;
                    best = at;
                }
            }
            foreach (WorldArmy army in world.Armies) Try(Pos(army.Cell));
            foreach (WorldBattle battle in world.Battles) Try(Pos(battle.Cell));
            return best;
        }

        /// <summary>
        /// Negative cell indices count as dry land, so points off the map are never water.
        /// </summary>
        bool IsWater(int c) => c >= 0 && (map.Type[c] == Land.Lake || map.Type[c] == Land.Sea);

        void UpdateWildlife()
        {
            if (crowdLibrary == null || map == null) return;
            if (worldLife == null)
            {
                // The callbacks let Wildlife ask about the map. Walkable ground must be an on-map,
                // passable, non-water cell the player has seen. Ground height falls back to 0 off
                // the map, and NearestDanger supplies what animals flee.
                worldLife = new Wildlife(crowdLibrary, worldCrowd, transform, 0.5f, 1f * Sqrt3,
                    p =>
                    {
                        int cell = CellAtPoint(p);
                        return cell >= 0 && map.Passable(cell) && !IsWater(cell) && SeenCell(cell);
                    },
                    p => IsWater(CellAtPoint(p)),
                    p =>
                    {
                        int cell = CellAtPoint(p);
                        if (cell < 0) return 0f;
                        return SurfaceAt(cell, p);
                    },
                    NearestDanger);
            }
            // The crowd is emptied every frame, before Wildlife and the villagers refill it, so
            // Render draws only this frame's figures.
            worldCrowd.Clear();
            if (Time.time >= lifeCheckAt)
            {
                lifeCheckAt = Time.time + 1f;
                Vector3 centre = rig.focus;
                // Once per second, animals more than 33.8 units from the focus are forgotten.
                // Spots beyond the same distance are dropped, since 1142.44 is 33.8 squared.
                worldLife.Forget(centre, 33.8f);
                lifeSpots.RemoveAll(s => (s - centre).sqrMagnitude > 1142.44f);
                // At most 30 random attempts per check are made to bring the spot count up to
                // LifeSpots, so a sparse area fills over several seconds.
                for (int tries = 0; tries < 30 && lifeSpots.Count < LifeSpots; tries++)
                    TrySpot(centre);
                // Birds start in a square of ±0.6·LifeRange around the focus, 5 to 8 units up.
                while (worldLife.Birds < LifeBirds)
                    worldLife.AddBird(centre + new Vector3(R(-LifeRange, LifeRange), 0f, R(-LifeRange, LifeRange)) * 0.6f,
                                      5f + R(0f, 3f));
                // While fewer than two flocks exist, each check has a 12% chance to add one.
                if (worldLife.Flocks < 2 && lifeRng.NextDouble() < 0.12)
                    worldLife.AddFlock(centre, LifeRange, 4f);
            }
            worldLife.Update(Time.deltaTime, Time.time);
            UpdateVillagers();
            worldCrowd.Render();
        }

        /// <summary>
        /// Returns a value from a up to b, drawn from the shared seeded generator.
        /// </summary>
        float R(float a, float b) => a + (float)lifeRng.NextDouble() * (b - a);

        void TrySpot(Vector3 centre)
        {
            // Picks a random point in the ±LifeRange square. It is rejected off the map, on an
            // unseen cell, or within 6 units (36 squared) of an existing spot.
            Vector3 at = centre + new Vector3(R(-LifeRange, LifeRange), 0f, R(-LifeRange, LifeRange));
            int cell = CellAtPoint(at);
            if (cell < 0 || !SeenCell(cell)) return;
            foreach (Vector3 spot in lifeSpots)
                if ((spot - at).sqrMagnitude < 36f) return;

            // The point snaps to the cell centre, which is the position recorded as the spot.
            at = Pos(cell);
            TileDesign design = DesignStore.ForCell(map, cell, out int turns);
            bool placed = false;
            if (design != null)
            {
                // Design placements are turned by the cell's 60-degree turns and scaled by
                // KayKitScale. Each model that AnimalOf maps to an animal becomes a placed animal.
                Quaternion rot = Quaternion.Euler(0f, turns * 60f, 0f);
                foreach (Placement item in design.world)
                {
                    string animal = Wildlife.AnimalOf(item.model);
                    if (animal == null) continue;
                    worldLife.AddPlaced(animal, at + rot * new Vector3(item.x, 0f, item.z) * KayKitScale);
                    placed = true;
                }
            }
            if (!placed)
            {
                // Without design animals, the land type decides: packs in woods, shoals in water,
                // an even chance of play or a prowling cat on crops, and cats on stone or beach.
                switch (map.Type[cell])
                {
                    case Land.Wood:
                        worldLife.AddPack(at);
                        break;
                    case Land.Sea:
                    case Land.Lake:
                        worldLife.AddShoal(at);
                        break;
                    case Land.Crop:
                        if (lifeRng.NextDouble() < 0.5) worldLife.AddPlay(at);
                        else worldLife.AddProwl(at, "Cat");
                        break;
                    case Land.Stone:
                    case Land.Beach:
                        worldLife.AddProwl(at, "Cat");
                        break;
                    default:
                        // Other land returns without recording a spot, so the area stays open for
                        // later tries.
                        return;
                }
            }
            lifeSpots.Add(at);
        }
    }
}
