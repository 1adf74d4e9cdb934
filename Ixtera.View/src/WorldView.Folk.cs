/*
 * Simulates and draws village folk near the camera focus. UpdateVillagers runs PlanFolk once a
 * second. PlanFolk rebuilds each owner's house and workplace lists, spawns workers at crew slots
 * and strollers at house doors, and sends home folk who have lost their post or must hide. Every
 * frame, StepFolk moves each folk through Walk, Work, Linger and Gone, and DrawFolk queues its
 * body, carried item and tool. The tool and item meshes are gathered into toolBatches and rendered
 * after all folk. housesOf, placesOf and folkKeysNear are filled by one plan and read by StepFolk,
 * NearestHouse and the next plan.
 */
using System;
using System.Collections.Generic;
using Ixtera.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace Ixtera.View {
  // Village folk around the camera: workers at their posts, strollers between houses.
  public sealed partial class WorldView : MonoBehaviour {
    // the shell's Screen and the world's DoorPhoto used one body
    CrowdLibrary.Look FolkLookFor(string clip, int seed) {
      // Picks a look by work clip. Clips with two looks split on seed parity: Digging with seed 4
      // gives "Folk Farmer", with seed 5 "Folk Farmhand".
      string p = clip == "Digging" || clip == "Working_A" ? (seed % 2 == 0 ? "Folk Farmer" : "Folk Farmhand")
                 : clip == "Hammering" ? "Folk Engineer"
                 : clip == "Idle" ? "Folk Trader"
                 : clip == "Chopping" || clip == "Pickaxing" || clip == "Fishing_Idle" ? (seed % 2 == 0 ? "Folk Hiker" : "Folk Helper")
                 : null;
      // The library is asked only when a clip matched a look name.
      var l = p != null ? crowdLibrary.Get(p) : null;
      // An unmatched clip, or a look the library lacks, falls back to FolkLook(seed).
      return l ?? FolkLook(seed);
    }
    /// <summary>
    /// Each call advances the shared folkRng, so the order of calls changes every later roll.
    /// </summary>
    float FolkR(float a, float b) => a + (float)folkRng.NextDouble() * (b - a);
    // the ground a folk stands on: hexes and steps (see SurfaceAt); below 0 is water drawn
    float Ground(Vector3 p) { int c = CellAtPoint(p); return c < 0 ? 0f : Mathf.Max(0f, SurfaceAt(c, p)); }

    // The door of a cell: on a hashed side of the hex.
    Vector3 DoorOf(int cell) => Pos(cell) + Quaternion.Euler(0f, (Hash(cell, 9) % 6) * 60f, 0f) * new Vector3(0f, 0f, 0.38f);

    // Folk stay indoors while their hall is alarmed or a fight or a foreign army is close by
    bool FolkHide(int owner, int cell) {
      // The alarmed owner's folk hide anywhere, whatever the distance.
      if (owner == folkAlarmFor) return true;
      var here = Pos(cell);
      foreach (var b in world.Battles) {
        // A siege against the owner hides its folk across the map. Other battles count only within
        // 6 units (36 = 6²), and only when the owner holds the battle's cell or defends it.
        if (b.Siege && b.Defender == owner) return true;
        if ((world.Owner[b.Cell] == owner || b.Defender == owner) && (Pos(b.Cell) - here).sqrMagnitude < 36f) return true;
      }
      // Foreign armies not in a battle (BattleId 0) hide folk within 3 units.
      foreach (var a in world.Armies)
        if (a.Owner != owner && a.BattleId == 0 && (Pos(a.Cell) - here).sqrMagnitude < 9f) return true;
      return false;
    }

    /// <summary>
    /// Scans a box of rows and columns, then keeps cells whose centre is within range. Rows are 1.5
    /// apart in z and columns Sqrt3 apart in x, padded by one column each side and clamped to the
    /// map. Example: centre z 6, range 3 gives rows 2 to 6.
    /// </summary>
    void CellsNear(Vector3 centre, float range, List<int> into) {
      into.Clear();
      int zLo = Mathf.FloorToInt((centre.z - range) / 1.5f), zHi = Mathf.CeilToInt((centre.z + range) / 1.5f);
      int xLo = Mathf.FloorToInt((centre.x - range) / Sqrt3) - 1, xHi = Mathf.CeilToInt((centre.x + range) / Sqrt3) + 1;
      for (int z = Mathf.Max(0, zLo); z <= Mathf.Min(map.Height - 1, zHi); z++)
        for (int x = Mathf.Max(0, xLo); x <= Mathf.Min(map.Width - 1, xHi); x++) { int c = z * map.Width + x;
          if ((Pos(c) - centre).sqrMagnitude <= range * range) into.Add(c);
      }
    }

    // Village life around the camera: planned once a second, walked and drawn
    // every frame, dropped by distance. Each realm's strolling cap follows its
    // idle people, its mood and the weather.
    void UpdateVillagers() {
      // Nothing runs until the crowd library, map and buildings exist.
      if (crowdLibrary == null || map == null || world.Buildings == null) return;
      // Planning follows the camera focus, once a second.
      if (Time.time >= folkCheckAt) { folkCheckAt = Time.time + 1f; PlanFolk(rig.focus); }
      float dt = Time.deltaTime;
      // Walks the list backwards so RemoveAt does not skip the next folk.
      for (int i = folk.Count - 1; i >= 0; i--) {
        var f = folk[i]; StepFolk(f, dt);
        if (f.State == FolkState.Gone) folk.RemoveAt(i); else DrawFolk(f);
      }
      DrawVillageLife();
      DrawQueuedRaiders();
      // Renders the tool and carried-item batches that the DrawFolk calls above have just filled.
      foreach (var kv in toolBatches) kv.Value.Render(kv.Key);
      DrawTraderFolk();
    }

    // A trader walks beside each cart near the camera that you can see.
    void DrawTraderFolk() {
      // The trader look is fetched lazily and cached. If the library lacks it, no traders are
      // drawn.
      if (traderLook == null) traderLook = crowdLibrary.Get("Folk Trader");
      if (traderLook == null) return;
      var walk = traderLook.Get("Walk") ?? traderLook.Get("Idle");
      foreach (var t in world.Transits) {
        var at = TraderAt(t, out var yaw);
        int c = CellAtPoint(at);
        // Skips carts off the map, on unseen cells, or farther than LifeRange from the focus.
        if (c < 0 || !SeesCell(c) || (at - rig.focus).sqrMagnitude > LifeRange * LifeRange) continue;
        // Places the trader 0.22 to the right of the cart's heading.
        var beside = at + Quaternion.Euler(0f, yaw, 0f) * new Vector3(0.22f, 0f, 0f);
        beside.y = Ground(beside);
        // Offsets each transit's animation by 0.37 s per Id, so traders do not walk in step.
        float frame = traderLook.Row(walk, Time.time + t.Id * 0.37f);
        // Scales so the look's height becomes FolkHeight. The Max keeps a tiny or zero height from
        // blowing up the scale.
        worldCrowd.Add(traderLook, Matrix4x4.TRS(beside, Quaternion.Euler(0f, yaw - traderLook.facing, 0f),
          Vector3.one * (FolkHeight / Mathf.Max(0.1f, traderLook.height))), frame, Color.clear);
      }
    }

    /// <summary>
    /// Plans worker slots for the cells near the centre, settles which folk keep or lose their
    /// posts, then adds strollers. It also sets cheers, army waves and pair-facing, and sends
    /// hiding folk home.
    /// </summary>
    void PlanFolk(Vector3 centre) {
      float range = LifeRange;
      // Folk beyond about 1.26 × range (range² × 1.6) are removed outright instead of walking
      // home.
      folk.RemoveAll(f => (f.Pos - centre).sqrMagnitude > range * range * 1.6f);
      CellsNear(centre, range, nearCells);
      lifeCells.Clear(); housesOf.Clear(); placesOf.Clear();
      var want = new Dictionary<int, (int cell, int owner, string clip, int seed)>();
      var slotsWant = new HashSet<int>();
      foreach (var c in nearCells) {
        int owner = world.Owner[c]; var bd = world.Buildings[c];
        if (owner < 0 || bd.Type == 0 || world.IsWild(owner)) continue;
        if (owner != Me && !SeesCell(c)) continue;
        bool hide = FolkHide(owner, c);
        NoteLife(c, owner, bd.Type);
        if (bd.Type == World.House && world.Ready(c))
          (housesOf.TryGetValue(owner, out var houses) ? houses : housesOf[owner] = new()).Add(c);
        if (bd.Type is World.Farm or World.Blacksmith or World.GrandLibrary)
          if (world.Ready(c))
            (placesOf.TryGetValue(owner, out var places) ? places : placesOf[owner] = new()).Add(c);
        string clip; int maxWorkers;
        // An unfinished building that is not a wall piece gets two hammerers, whatever its staff.
        if (!world.Ready(c) && !Ixtera.Sim.World.IsWallPiece(bd.Type)) { clip = "Hammering"; maxWorkers = 2; }   // raising it yourselves
        else { clip = JobOf(bd.Type, out maxWorkers);
               // a task with items (Sit_Floor_Idle) fits any crew; every other shape follows the hands the building has
               if (clip != "Sit_Floor_Idle") maxWorkers = Mathf.Min(maxWorkers, bd.Staff); }
        // Storm is compared by byte value, so every level at or above Storm counts.
        bool storm = (byte)world.LevelAt(c) >= (byte)WeatherLevel.Storm;   // folk do not go out to work in a storm
        for (int s = 0; s < maxWorkers; s++) {
          // The slot key packs cell and slot as c × 4 + s, so cell 10, slot 1 gives 41.
          int key = c * 4 + s;
          // Hidden and storm slots still enter slotsWant, so they stay known as near for the next
          // plan.
          slotsWant.Add(key);
          if (!hide && !storm) want[key] = (c, owner, clip, s);   // a hidden post's folk stay indoors
        }
      }
      // send home the folk whose posts are gone or out of range; a slot that
      // still has its folk is not filled again
      var arriving = new HashSet<int>();
      // Only workers (Key ≥ 0) are checked. A worker whose slot is still wanted, or who is already
      // gone or heading home, holds its key so the slot is not filled twice. Every other worker is
      // sent home, running if its spot is hidden.
      foreach (var f in folk) {
        if (f.Key < 0) continue;
        if (f.State == FolkState.Gone || f.Then == FolkState.Gone || want.ContainsKey(f.Key)) arriving.Add(f.Key); else GoHome(f, FolkHide(f.Owner, CellAtPoint(f.Pos))); }
      // Open slots are filled only while the folk count is below FolkMax.
      foreach (var kv in want) { if (arriving.Contains(kv.Key) || folk.Count >= FolkMax) continue;
        var (cell, owner, clip, seed) = kv.Value;
        // The look seed is cell + slot, so a slot keeps the same look each time it is refilled.
        var spot = WorkSpot(cell, seed, clip, out var faced); var look = FolkLookFor(clip, cell + seed);
        var f = NewFolk(look, owner); f.Key = kv.Key; f.Clip = clip; f.Face = faced; f.Tool = FolkTools.TryGetValue(clip, out var tool) ? tool.model : null;
        // A slot also wanted by the last plan gets a worker walking out of the nearest house door.
        // A slot new to this plan, such as one just come into range, gets its worker placed at the
        // spot already working.
        int houseHere = folkKeysNear.Contains(kv.Key) ? NearestHouse(owner, spot) : -1;
        if (houseHere >= 0) { f.Pos = DoorOf(houseHere); f.Home = houseHere; WalkTo(f, spot, FolkState.Work); }   // from the door
        else { f.Pos = spot; f.Home = NearestHouse(owner, spot); f.State = FolkState.Work; }
        // For a worker who walks out, StepFolk replaces this timer on arrival with 20–45 s.
        f.Timer = FolkR(8f, 30f);
      }
      // folkKeysNear becomes this plan's full slot set, hidden slots included.
      folkKeysNear.Clear(); foreach (var k in slotsWant) folkKeysNear.Add(k);
      // who is already out strolling
      strollersOf.Clear();
      // Counts live strollers (Key < 0) per owner.
      foreach (var f in folk) if (f.Key < 0 && f.State != FolkState.Gone) strollersOf[f.Owner] = (strollersOf.TryGetValue(f.Owner, out var cn) ? cn : 0) + 1;
      foreach (var kv in housesOf) {
        int owner = kv.Key; var houses = kv.Value;
        var realm = world.RealmOf(owner); if (realm == null || houses.Count == 0) continue;
        int idle = realm.Population - realm.Workers - realm.Training.Count;        // not tending a post, not at drill
        // The cap is 0 when starving, 1 below 40 happiness, 7 from 75 up, and 5 otherwise.
        int cap = realm.Starving ? 0 : realm.Happiness < 40 ? 1 : realm.Happiness >= 75 ? 7 : 5;
        var weather = world.LevelAt(houses[0]);
        if ((byte)weather >= (byte)WeatherLevel.Storm) cap = 0;           // nobody strolls in a storm
        else if ((byte)weather >= (byte)WeatherLevel.LightRain) cap /= 2;
        // Example: idle 10, cap 7 and 3 houses gives a goal of min(10, 7, 4) = 4.
        int goal = Mathf.Min(idle, Mathf.Min(cap, 1 + houses.Count));
        strollersOf.TryGetValue(owner, out int have);
        // At most one stroller is added per owner per plan, and only when the roll is at most
        // 0.45.
        if (have >= goal || folk.Count >= FolkMax || folkRng.NextDouble() > 0.45) continue;
        int cell = houses[folkRng.Next(houses.Count)];
        if (FolkHide(owner, cell)) continue;
        var f = NewFolk(FolkLook(folkRng.Next()), owner);
        f.Home = cell; f.Pos = DoorOf(cell);
        var workplaces = placesOf.TryGetValue(owner, out var w) ? w : null;
        // Three strollers in four head to a random workplace if there is one; the rest go to a
        // random house.
        int target = ((workplaces is { Count: > 0 }) && folkRng.NextDouble() < 0.75) ? workplaces[folkRng.Next(workplaces.Count)] : houses[folkRng.Next(houses.Count)];
        var spot = EdgeSpot(target, folkRng.Next(), FolkR(-0.6f, 0.6f));
        WalkTo(f, spot, FolkState.Linger);
        double roll = folkRng.NextDouble();
        // Rolls the clip: 45% Idle, 25% Waving, 20% Sit_Floor_Idle, 10% Cheering.
        f.Clip = roll < 0.45 ? "Idle" : roll < 0.7 ? "Waving" : roll < 0.9 ? "Sit_Floor_Idle" : "Cheering";
        f.Face = Pos(target);
      }
      // a hall that has risen is greeted, for a while
      foreach (var kv in housesOf) {
        var realm = world.RealmOf(kv.Key); if (realm == null) continue;
        // A hall level higher than at the last plan sets a 6 s cheer. An owner seen for the first
        // time is only recorded.
        if (folkHall.TryGetValue(kv.Key, out var before) && realm.HallLevel > before) folkCheer[kv.Key] = Time.time + 6f;
        folkHall[kv.Key] = realm.HallLevel;
      }
      // folk greet their own army marching close by
      foreach (var f in folk) if (!f.Running && !f.Delivering && Time.time >= f.NextWave &&
          (f.State == FolkState.Walk || f.State == FolkState.Linger))
        foreach (var a in world.Armies)
          if (a.Owner == f.Owner && a.Marching && !((Pos(a.Cell) - f.Pos).sqrMagnitude > 4f)) {
            // Waves for 2.5 s at an own marching army within 2 units, then not again for 15 s.
            // While waving, a walker stops and turns to the army.
            f.WaveUntil = Time.time + 2.5f; f.NextWave = Time.time + 15f; f.WaveAt = Pos(a.Cell); break;
          }
      // strollers caught out in bad weather head home
      foreach (var f in folk) if (f.Key < 0 && f.State != FolkState.Gone && (f.State != FolkState.Walk || f.Then != FolkState.Gone) && world.LevelAt(Mathf.Max(0, CellAtPoint(f.Pos))) >= WeatherLevel.Storm) GoHome(f, false);
      // idle strollers close together turn to each other
      foreach (var f in folk) {
        // Each free-standing stroller pairs with the first matching stroller within about 0.71
        // units (0.5 squared). Both turn to face each other and switch to Idle.
        if (f.Key >= 0 || f.State != FolkState.Linger || f.Clip == "Sit_Floor_Idle" || f.Delivering) continue;
        foreach (var o in folk) {
          if (ReferenceEquals(o, f) || o.Owner != f.Owner || o.Key >= 0 || o.State != FolkState.Linger || o.Clip == "Sit_Floor_Idle") continue;
          if ((o.Pos - f.Pos).sqrMagnitude > 0.5f) continue;
          f.Face = o.Pos; o.Face = f.Pos; f.Clip = o.Clip = "Idle"; break;
        }
      }
      // a hidden player's folk come home — unless they are already on their way
      foreach (var f in folk)
        if (f.State != FolkState.Gone && (f.State != FolkState.Walk || f.Then != FolkState.Gone || !f.Running) &&
            FolkHide(f.Owner, CellAtPoint(f.Pos))) GoHome(f, true);
    }

    Folk NewFolk(CrowdLibrary.Look look, int owner) {
      // Ids only increase. A Phase between 0 and 3 puts each folk's animation out of step with the
      // others.
      var f = new Folk { Look = look, Id = ++folkIds, Owner = owner, Phase = FolkR(0f, 3f) };
      folk.Add(f); return f;
    }
    // Where a folk works at a crew slot: just outside the hex, slot by slot,
    // facing the building or turned aside to the work.
    Vector3 WorkSpot(int cell, int slot, string clip, out Vector3 face) {
      // The salt 31 + slot gives each slot of a cell its own hash, and so its own side and offset.
      uint h = Hash(cell, (uint)(31 + slot));
      var spot = EdgeSpot(cell, (int)(h % 997) + slot * 2, U(h, 8) - 0.5f);
      bool works = clip != "Hammering" && clip != "Sit_Floor_Idle";
      var dir = Pos(cell) - spot;
      // Hammerers and sitters face the building centre. Other work turns the facing ±70° by slot
      // parity, so neighbouring slots turn opposite ways.
      face = works ? spot + Quaternion.Euler(0f, slot % 2 == 0 ? 70f : -70f, 0f) * dir : Pos(cell);
      return spot;
    }
    // A spot just outside cell `cell`, towards the neighbour `pick` chooses
    // (an empty one away from any capital if there is one), `along` sideways.
    Vector3 EdgeSpot(int cell, int pick, float along) {
      // Builds six-bit masks of neighbours. free holds passable, non-water neighbours. doors holds
      // those among them with no building and not within 1 of any player's capital.
      int doors = 0, free = 0;
      for (int n = 0; n < 6; n++) { int m = map.Neighbor(cell, n); if (m < 0 || !map.Passable(m) || IsWater(m)) continue; free |= 1 << n;
        if (world.Buildings[m].Type == 0 && world.Players.FindIndex(p => p.Capital >= 0 && map.Distance(p.Capital, m) <= 1) < 0) doors |= 1 << n; }
      // Prefers doors, then free, then all six sides.
      int mask = doors != 0 ? doors : free != 0 ? free : 0b111111;
      int count = 0; for (int n = 0; n < 6; n++) if ((mask & (1 << n)) != 0) count++;
      // Clearing the sign bit keeps k non-negative, and the loop below picks the k-th set bit.
      // Example: mask 0b010110 has 3 bits, pick 7 gives k 1, so side 2.
      int k = (pick & 0x7fffffff) % count, dir = 0;
      for (int n = 0; n < 6; n++) if ((mask & (1 << n)) != 0 && k-- == 0) { dir = n; break; }
      int nb = map.Neighbor(cell, dir); var c = Pos(cell);
      // w is d turned a right angle in the ground plane. A missing neighbour, possible under the
      // all-six fallback, uses forward.
      var d = nb >= 0 ? (Pos(nb) - c).normalized : Vector3.forward; var w = new Vector3(d.z, 0, -d.x);
      // The spot is 0.8 towards the neighbour, shifted sideways by along × 0.45.
      return c + d * 0.8f + w * along * 0.45f;
    }
    int NearestHouse(int owner, Vector3 p) {
      // With no ready house in housesOf, the capital stands in. A capital of −1 makes GoHome
      // remove the folk at once.
      if (!housesOf.TryGetValue(owner, out var hs) || hs.Count == 0) return world.Players[owner].Capital;
      int best = -1; float bd = float.MaxValue;
      foreach (int c in hs) { float d = (Pos(c) - p).sqrMagnitude; if (d < bd) { bd = d; best = c; } }
      return best;
    }
    void GoHome(Folk f, bool run) {
      int home = NearestHouse(f.Owner, f.Pos);
      // Going home drops any load and abandons a delivery.
      f.Running = run; f.Carry = null; f.Delivering = false;
      if (home < 0) { f.State = FolkState.Gone; return; }
      f.Home = home; WalkTo(f, DoorOf(home), FolkState.Gone);
    }
    void WalkTo(Folk f, Vector3 to, FolkState then) {
      f.To = to; f.Then = then; f.State = FolkState.Walk;
      // A stroll speed is FolkWalk times a random factor between 0.85 and 1.15.
      f.Speed = f.Running ? FolkRun : FolkWalk * FolkR(0.85f, 1.15f); // a saunter, not a run-by
      // Non-running walkers on a cell at LightRain or worse move 1.5 times faster.
      int c = CellAtPoint(f.Pos); if (!f.Running && c >= 0 && (byte)world.LevelAt(c) >= (byte)WeatherLevel.LightRain) f.Speed *= 1.5f;   // in bad weather: quicker
    }

    void StepFolk(Folk f, float dt) {
      switch (f.State) {
        case FolkState.Walk: {
          // While waving, a walker stands still and turns towards WaveAt at 540°/s.
          if (Time.time < f.WaveUntil) { var dir = f.WaveAt - f.Pos; f.Yaw = Mathf.MoveTowardsAngle(f.Yaw, Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, 540f * dt); return; }
          var d = f.To - f.Pos; d.y = 0f; float step = f.Speed * dt;   // flat: no glide up a slope
          // Snaps to the target when this step would reach or pass it, then takes the Then state.
          if (d.magnitude <= step) { f.Pos = f.To; f.State = f.Then;
            // A linger lasts 6–14 s, plus 6 s for sitters. A delivery linger is FogLiftSeconds,
            // and Work gets 20–45 s.
            f.Timer = FolkR(6f, 14f); if (f.State == FolkState.Linger && f.Clip == "Sit_Floor_Idle") f.Timer += 6f;   // chatting on the step
            if (f.State == FolkState.Linger && f.Delivering) f.Timer = FogLiftSeconds;   // delivered: drop the load soon
            if (f.State == FolkState.Work) f.Timer = FolkR(20f, 45f); }
          else { f.Pos += d.normalized * step; f.Yaw = Mathf.MoveTowardsAngle(f.Yaw, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 540f * dt); }
        } break;
        case FolkState.Work: {
          var d = f.Face - f.Pos;
          // Skips turning when Face is almost on the folk, since the angle would be meaningless
          // there.
          if (d.sqrMagnitude > 1e-4f) f.Yaw = Mathf.MoveTowardsAngle(f.Yaw, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 360f * dt);
          f.Timer -= dt;
          if (f.Timer <= 0f) {
            // The timer resets whether or not a delivery starts.
            f.Timer = FolkR(20f, 45f);
            int capital = world.Players[f.Owner].Capital;
            // Only clips listed in FolkCarries deliver, and only for an owner with a capital.
            if (capital >= 0 && f.Clip != null && FolkCarries.TryGetValue(f.Clip, out var carry)) {
              var home = Pos(capital); var off = (f.Pos - home); off.y = 0f;
              // Workers within 12 units of the capital, but not on its centre (0.01 = 0.1²), carry
              // to a point 1.9 units from it on their own side. Back remembers the post.
              if (off.sqrMagnitude <= 12f * 12f && off.sqrMagnitude >= 0.01f) {
                f.Back = f.Pos; f.Carry = carry; f.Delivering = true;
                WalkTo(f, home + off.normalized * 1.9f, FolkState.Linger);
              }
            }
          }
        } break;
        case FolkState.Linger: {
          var d = f.Face - f.Pos;
          if (d.sqrMagnitude > 1e-4f && f.Clip != "Sit_Floor_Idle")
            f.Yaw = Mathf.MoveTowardsAngle(f.Yaw, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 360f * dt);
          f.Timer -= dt;
          // After a delivery linger, the load is dropped and the worker walks back to Back to work
          // again.
          if (f.Timer <= 0f && f.Delivering) { f.Delivering = false; f.Carry = null; WalkTo(f, f.Back, FolkState.Work); }
          else if (f.Timer <= 0f) {
            // Otherwise the folk heads to a random ready house and vanishes there, or vanishes at
            // once when there is none.
            if (housesOf.TryGetValue(f.Owner, out var hs) && hs.Count > 0) {                // done lingering: head home
              f.Home = hs[folkRng.Next(hs.Count)]; WalkTo(f, DoorOf(f.Home), FolkState.Gone);
            } else f.State = FolkState.Gone;
          }
        } break;
      }
    }

    void DrawFolk(Folk f) {
      var look = f.Look; if (look == null) return;
      bool waving = Time.time < f.WaveUntil;
      // Picks the clip in priority order: waving, walking or running, owner cheering, an idler's
      // wave for 1.6 s of each 6 s cycle, the work clip, then Idle when delivering, else the own
      // clip.
      string clip = waving ? "Waving"
        : f.State == FolkState.Walk ? (f.Running ? "Running_A" : "Walk")
        : Cheering(f.Owner) ? "Cheering"
        : (f.State == FolkState.Work || f.State == FolkState.Linger) && f.Clip == "Idle" && Mathf.Repeat(Time.time + f.Phase * 3f, 6f) < 1.6f ? "Waving"   // now and again an idler waves to nobody
        : f.State == FolkState.Work ? f.Clip
        : f.Delivering ? "Idle" : f.Clip ?? "Idle";
      // A clip the look lacks falls back to Idle.
      var clipKey = look.Get(clip) ?? look.Get("Idle");
      // Walk animation speed follows walking speed relative to FolkWalk, so rain-quickened walkers
      // step faster.
      float rate = f.State == FolkState.Walk ? f.Speed / FolkWalk : 1f;
      float frame = look.Row(clipKey, Time.time * rate + f.Phase);
      float size = FolkHeight / Mathf.Max(0.1f, look.height);   // folk stand 0.3 tall
      var at = Matrix4x4.TRS(new Vector3(f.Pos.x, hops.Y(1L << 40 | (uint)f.Id, Ground(f.Pos)), f.Pos.z), Quaternion.Euler(0f, f.Yaw - look.facing, 0f), Vector3.one * size);
      worldCrowd.Add(look, at, frame, Color.clear);
      if (f.Carry != null && catalog != null && catalog.Get(f.Carry) is { } item) {
        // The carried item is scaled so its bounds diagonal is 0.45 of the look's height. It is
        // placed at 0.98 of that height and turned 90°.
        float s = 0.45f * look.height / Mathf.Max(0.01f, item.bounds.size.magnitude);   // what folk carry, on the head
        AddProp(item, at * Matrix4x4.TRS(new Vector3(0f, look.height * 0.98f, 0f), Quaternion.Euler(0f, 90f, 0f), Vector3.one * s));
      }
      // A tool shows only while working and not cheering, and only when the look has a right-hand
      // bone.
      if (f.Tool != null && f.State == FolkState.Work && !Cheering(f.Owner) && catalog != null && look.handR != null && catalog.Get(f.Tool) is { } tool) {
        var toolKv = FolkTools[f.Clip];
        // A fit of zero or less keeps the tool's own scale. Otherwise its bounds diagonal becomes
        // fit × look height.
        float ts = toolKv.fit <= 0f ? 1f : toolKv.fit * look.height / Mathf.Max(0.01f, tool.bounds.size.magnitude);   // in hand
        // HandR(frame) makes the tool follow the animated hand.
        var toolAt = at * look.HandR(frame) * Matrix4x4.Scale(Vector3.one * ts);
        for (int i = 0; i < tool.meshes.Length; i++) {
          // Parts without a material are skipped. Instances are batched by material, mesh and
          // submesh.
          var mat = tool.materials != null && i < tool.materials.Length ? tool.materials[i] : null; if (mat == null) continue;
          var key = (mat, tool.meshes[i], tool.submeshes[i]);
          if (!toolBatches.TryGetValue(key, out var tb)) toolBatches[key] = tb = new ToolBatch();
          tb.Add(toolAt * tool.local[i]);
        }
      }
    }

    /// <summary>
    /// Queues a prop's parts into the shared toolBatches, which UpdateVillagers renders after
    /// drawing all folk.
    /// </summary>
    void AddProp(PropLibrary.Prop p, Matrix4x4 at) {
      for (int i = 0; i < p.meshes.Length; i++) {
        var mat = p.materials != null && i < p.materials.Length ? p.materials[i] : null;
        if (mat == null) continue;
        var key = (mat, p.meshes[i], p.submeshes[i]);
        if (!toolBatches.TryGetValue(key, out var tb)) toolBatches[key] = tb = new ToolBatch();
        tb.Add(at * p.local[i]);
      }
    }

    /// <summary>
    /// Front coordinates are thousandths of the grid. X is scaled by Sqrt3 and Y by 1.5 onto z, the
    /// spacing CellsNear uses. Example: X 2000 gives x = 2 × Sqrt3.
    /// </summary>
    Vector3 FrontPos(WeatherFront f) => new Vector3((Sqrt3 * f.X) / 1000f, 0f, (1.5f * f.Y) / 1000f);
  }
}
