/*
 * Runs one deterministic battle on a hex grid in fixed 50 ms ticks. Setup calls (door, wall,
 * buildings, obstacles, placements and queued arrivals) shape the terrain and the `occupant` map
 * before ticking starts. Each Tick clears the per-tick event lists, streams arrivals in, advances
 * buffs and holds, lets every living fighter finish or choose an action, lands projectiles, frees
 * the cells of the dead, revives wall posts and checks for an end. Fighters share the `occupant`
 * array, which maps each cell to a fighter id. Every random roll draws on the single `rng` state,
 * so the order of calls decides the outcome.
 */
using System.Collections.Generic;

namespace Ixtera.Sim;

/// <summary>
/// One battle: the grid, everyone on it, and armies streaming in at the edges. Deterministic.
/// </summary>
public sealed partial class Battle
{
    /// <summary>
    /// Each Tick advances TimeMs by this much, so every timer below is only checked at 50 ms steps.
    /// </summary>
    public const int TickMs = 50;
    public const int CellPx = 80;
    public const int EndRoundMs = 250;
    /// <summary>
    /// Paced divides a duration by this percentage, which lengthens it.
    /// </summary>
    public const int PacePct = 70;
    public const int RethinkMs = 250;
    /// <summary>
    /// How long Think leaves alone a target it found no route to.
    /// </summary>
    public const int UnreachableMs = 1500;
    public const int MaxTimeMs = 10_800_000;
    /// <summary>
    /// Winner holds a camp or one of these two values; any value other than Undecided makes Over
    /// true and stops Tick.
    /// </summary>
    public const int Undecided = -1;
    public const int NoWinner = -2;

    public readonly HexGrid Grid;
    public readonly PlotKind Kind;
    /// <summary>
    /// The defending camp: the door, its tower and the wall posts spawn in it, and DoorOpenTo never
    /// opens the door to it.
    /// </summary>
    public readonly int HolderCamp;
    public int Winner = Undecided;
    public int TimeMs;

    /// <summary>
    /// Dead fighters stay in this list, because Bury only frees their cells and Respawn revives
    /// them in place; list order is also update order.
    /// </summary>
    public readonly List<Fighter> Fighters = new();
    public readonly List<Army> Armies = new();
    public readonly List<Projectile> Projectiles = new();
    /// <summary>
    /// Hits, Misses and Casts are cleared at the start of every Tick, so they only hold events from
    /// the latest tick.
    /// </summary>
    public readonly List<HitEvent> Hits = new();
    public readonly List<int> Misses = new();

    public Fighter Door { get; private set; }
    public PolicyMods HolderPolicy { get; private set; }
    /// <summary>
    /// Id lookup behind Get, filled by Spawn alongside Fighters.
    /// </summary>
    readonly Dictionary<int, Fighter> byId = new();
    /// <summary>
    /// Batches queued by Arrive; SpawnArrivals drops a batch once its queue is empty.
    /// </summary>
    readonly List<Arrival> arrivals = new();
    int nextId = 1;
    /// <summary>
    /// int.MinValue means not computed yet. Reach fills it from WallSide the first time a door is
    /// targeted and never refreshes it, so SetupWall has to run before that first check.
    /// </summary>
    int wallSideCache = int.MinValue;
    readonly List<FormationHold> holds = new();
    public readonly List<SkillEvent> Casts = new();
    readonly List<Fighter> heroes = new();
    public WeatherLevel Weather = WeatherLevel.Cloudy;
    /// <summary>
    /// Towers and wall posts never write here, so a door's hex stays the door's. A moving fighter
    /// holds both its old and its new cell until the step ends.
    /// </summary>
    readonly int[] occupant;      // cell -> fighter id, -1 free, -2 blocked
    int nextEnter;
    // Path search scratch (stamped instead of cleared).
    readonly int[] bfsStamp, bfsFirst, bfsQueue;
    int stamp;
    public long Thinks;
    public long Searches;
    public long SearchCells;
    /// <summary>
    /// Number of post slots handed out so far; the next slot's position along row 0 is derived from
    /// it.
    /// </summary>
    int wallPosts;
    /// <summary>
    /// Set only around the Spawn call in PlaceOnWall, so that Spawn marks the fighter OnWall and
    /// does not claim its cell.
    /// </summary>
    bool spawningOnWall;
    public const int WallRespawnMs = 180_000;
    public const int WallPostsMax = 125;
    /// <summary>
    /// Passed to Chance, which takes odds per mille, so a covered shot misses 20% of the time.
    /// </summary>
    public const int CoverMissPer1000 = 200;
    public int HorsesLost;
    public const int HoldWaitMs = 4000;
    /// <summary>
    /// The constructor replaces a zero seed with 1.
    /// </summary>
    uint rng;
    /// <summary>
    /// Release reads these inside the same object initializer that calls AttackerDamage. Member
    /// assignments run in written order, so Damage is computed before Crit and Jolt are copied.
    /// </summary>
    bool lastCrit, lastJolt;
    public const int RageFloor = 300;
    public const int CheatDeathRegenMs = 4_000;
    public const int Shell = -1;
    public const int ShellBurnMs = 3000;
    /// <summary>
    /// Used below as the per-mille base of 1000: swing-time scaling, the restrain tables in Damage,
    /// and the full-health value in Spawn.
    /// </summary>
    public const int HitRageMs = 1000;
    /// <summary>
    /// Terrain codes read through TerrainOf; Slow doubles a step's duration in Think.
    /// </summary>
    public const byte Open = 0;
    public const byte Blocked = 1;
    public const byte Slow = 2;
    /// <summary>
    /// Equals the blocked marker used in `occupant`.
    /// </summary>
    public const int BlockedCell = -2;
    /// <summary>
    /// May be null; CoverMiss skips cover entirely when it is.
    /// </summary>
    byte[] terrain;
    public const int HeroCounter = 250;
    bool sigAny;
    int sigArmies = -1;

    /// <summary>
    /// Integer scaling with truncation: 700 becomes 700*100/70 = 1000, and 100 becomes 142.
    /// </summary>
    public static int Paced(int ms) => ms * 100 / PacePct;

    public bool Over => Winner != Undecided;

    /// <summary>
    /// Every cell starts free (-1). Terrain setup and placements come after construction.
    /// </summary>
    public Battle(int radius, PlotKind kind, int holderCamp = -1, uint seed = 20241024)
    {
        rng = seed == 0 ? 1 : seed;
        Grid = new HexGrid(radius);
        Kind = kind;
        HolderCamp = holderCamp;
        occupant = new int[Grid.Count];
        for (int i = 0; i < occupant.Length; i++) occupant[i] = -1;
        bfsStamp = new int[Grid.Count];
        bfsFirst = new int[Grid.Count];
        bfsQueue = new int[Grid.Count];
    }

    /// <summary>
    /// Returns null for an id that was never spawned.
    /// </summary>
    public Fighter Get(int id) => byId.TryGetValue(id, out Fighter f) ? f : null;

    /// <summary>Who is standing there. -1 when free, -2 for a building or the edge.</summary>
    public int OccupantOf(int cell) => occupant[cell];

    /// <summary>Move an already-spawned fighter (un-jumbling a pen of pawns that bunched up).</summary>
    public void Relocate(Fighter f, int cell)
    {
        // Invalid cells, a null fighter or a move onto its own cell change nothing.
        if (f == null || cell < 0 || cell >= occupant.Length || f.Cell == cell) return;
        int here = occupant[cell];
        Fighter swap = here >= 0 ? Get(here) : null;
        // Anything below -1 is a building or the edge, so the move is refused.
        if (here < -1) return;                      // a wall or the edge
        int from = f.Cell;
        // Frees the old cell only if this fighter still holds it.
        if (occupant[from] == f.Id) occupant[from] = -1;
        // When the target cell holds someone, that fighter swaps into the mover's old cell. Both
        // fighters get Cell and FromCell set, so no half-finished step is left behind.
        if (swap != null) { swap.Cell = from; swap.FromCell = from; occupant[from] = swap.Id; }
        f.Cell = cell; f.FromCell = cell;
        occupant[cell] = f.Id;
    }

    public int PendingArrivals
    {
        // Counts soldiers across all queued batches, including those whose start time has not come
        // yet.
        get { int n = 0; foreach (Arrival a in arrivals) n += a.Left.Count; return n; }
    }

    /// <summary>Soldiers from this army that have not streamed onto the field yet.</summary>
    public List<PawnDef> Waiting(Army army)
    {
        // A fresh list each call, so changing it does not touch the queues.
        List<PawnDef> left = new();
        foreach (Arrival a in arrivals) if (a.Army == army) left.AddRange(a.Left);
        return left;
    }

    /// <summary>The defenders' door at the centre, with its tower on the same hex.</summary>
    public void SetupDoor(PawnDef tower, int doorHp = 0)
    {
        // The door and the tower share the centre hex; because Spawn never lets a tower claim a
        // cell, the door stays the occupant. A doorHp of zero or less gives the door the tower's
        // Hp.
        int c = Grid.IndexOf(new Hex(0, 0));
        var wall = new PawnDef(0, 1, "Door", 100, 0, 0, doorHp > 0 ? doorHp : tower.Hp,
            0, 0, 0, 0, 0, 0, System.Array.Empty<int>(), System.Array.Empty<int>(), false);
        Door = Spawn(null, HolderCamp, wall, c);
        Door.IsDoor = true;
        Spawn(null, HolderCamp, tower, c).IsTower = true;
    }

    /// <summary>Wall off one side of the centre row, leaving the door as the only gap, and man it with archers.</summary>
    public void SetupWall(int hp, PawnDef archer, int archers, int openSide)
    {
        // Post numbering restarts, so posts placed after this start again at the centre.
        wallPosts = 0;
        int sign = openSide >= 0 ? 1 : -1;
        int drawbridge = Grid.IndexOf(new Hex(0, 0));
        foreach (Hex h in Grid.Cells)
        {
            int i = Grid.IndexOf(h);
            // With sign 1, every hex with R <= 0 is blocked except the centre, leaving the R > 0
            // half open. WallSide then finds (0,-1) blocked and (0,1) open and returns 1.
            if (i == drawbridge || h.R * sign > 0) continue;
            SetTerrain(i, Blocked);
        }
        // The gate always has at least 1 Hp.
        var gate = new PawnDef(0, 1, "Wall", 100, 0, 0, System.Math.Max(1, hp),
            0, 0, 0, 0, 0, 0, System.Array.Empty<int>(), System.Array.Empty<int>(), false);
        Door = Spawn(null, HolderCamp, gate, drawbridge);
        Door.IsDoor = true;
        Army holder = new(-4, HolderCamp, null, null);
        // PickTarget ranks targets by their position in this list before distance.
        holder.Priority = new[] { 3, 5 };
        var army = holder;
        var shooters = new List<PawnDef>();
        for (int i = 0; i < archers; i++) shooters.Add(archer);
        // Posts placed here respawn while the door stands.
        PlaceOnWall(army, shooters, true);
    }

    /// <summary>
    /// Null-safe: a null def counts as not ranged.
    /// </summary>
    public static bool Ranged(PawnDef d) => d != null && d.IsRanged;

    /// <summary>Posts go out from the centre along row 0, alternating sides, until the map ends.</summary>
    public int PlaceOnWall(Army army, List<PawnDef> archers, bool respawns)
    {
        // An army is registered once, however many times it places posts.
        if (!Armies.Contains(army)) Armies.Add(army);
        int n = 0;
        foreach (PawnDef def in archers)
        {
            // Stops once WallPostsMax posts exist across all calls since SetupWall.
            if (wallPosts >= WallPostsMax) break;
            int k = wallPosts++;
            // Slots go 0, 1, -1, 2, -2, ... for k = 0, 1, 2, 3, 4. The first post therefore stands
            // on the door's hex, then the posts move outwards alternately east and west.
            int q = ((k + 1) / 2) * (k % 2 == 1 ? 1 : -1);
            int cell = Grid.IndexOf(new Hex(q, 0));
            // |q| never shrinks from one slot to the next, so once one slot is off the map, every
            // later slot is too.
            if (cell < 0) break;            // the map does not carry that many posts
            spawningOnWall = true;
            Fighter f = Spawn(army, army.Camp, def, cell);
            spawningOnWall = false;
            f.Respawns = respawns;
            n++;
        }
        return n;
    }

    void Respawn()
    {
        // Nobody respawns once the door is down or was never set up.
        if (Door == null || Door.Dead) return;
        foreach (Fighter f in Fighters)
        {
            if (!f.Dead || !f.Respawns) continue;
            // The holder's policy can override the delay. A revived fighter keeps its cell and has
            // its Hp, action, target, buffs and rage reset.
            if (TimeMs < f.DiedAtMs + (HolderPolicy?.WallRespawnMs ?? WallRespawnMs)) continue;
            f.Dead = false;
            f.Hp = f.MaxHp;
            f.Act = Act.Idle;
            f.TargetId = -1;
            // Respawn runs after the update loop in Tick, so the revived fighter first acts on the
            // next tick.
            f.NextThinkMs = TimeMs;
            f.Buffs = null;
            f.Rage = 0;
        }
    }

    /// <summary>
    /// How far this fighter is from the target. Against the door, once a wall side has been
    /// carved, it is the distance to the wall's row.
    /// </summary>
    int Reach(int from, Fighter target)
    {
        // Against a carved wall, the door's distance is only the number of rows from row 0. A
        // fighter at R = 4 is 4 away from the door whatever its Q.
        if (target.IsDoor && wallSideCache == int.MinValue)
            wallSideCache = WallSide;
        if (target.IsDoor && wallSideCache != 0)
            return System.Math.Abs(Grid.Cells[from].R);
        return Grid.Distance(from, target.Cell);
    }

    /// <summary>
    /// Which side of row 0 the wall was carved on: -1 or 1, or 0 where nothing was carved.
    /// </summary>
    public int WallSide
    {
        get
        {
            // Looks only at the two hexes directly above and below the centre.
            int south = Grid.IndexOf(new Hex(0, 1));
            int north = Grid.IndexOf(new Hex(0, -1));
            if (Door == null || south < 0 || north < 0) return 0;
            bool s = TerrainOf(south) == Blocked, n = TerrainOf(north) == Blocked;
            // Both blocked or both open counts as no wall.
            return s == n ? 0 : (s ? -1 : 1);
        }
    }

    public bool PlaceFormed(Army army, PawnDef def, int edge, int row, int col, bool fromEdge)
    {
        // Columns run along the direction two steps round from the edge direction. The depth
        // clamps to at least 1, and col 2 is the middle of the line.
        Hex outward = Hex.Directions[(edge + 2) % 6];
        // With radius 10, a fromEdge row 0 lies 7 steps out from the centre, row 1 lies 8, and so
        // on. Otherwise row 0 lies 3 steps out and rows move inwards.
        int depth = fromEdge ? (Grid.Radius - 3 + row) : (3 - row);
        Hex at = Hex.Directions[edge] * System.Math.Max(1, depth) + outward * (col - 2);
        int cell = Grid.IndexOf(at);
        // Off-map, occupied or blocked slots fail without throwing, unlike Place.
        if (cell < 0 || occupant[cell] != -1) return false;
        Place(army, def, cell);
        return true;
    }

    /// <summary>
    /// Block the centre hex and its six neighbours, wherever nothing stands on them.
    /// </summary>
    public void PlaceCentreBuilding()
    {
        var at = new Hex(0, 0);
        int c = Grid.IndexOf(at);
        // Hexes that already hold someone, such as a door, are left unblocked.
        if (c >= 0 && occupant[c] == -1) SetTerrain(c, Blocked);
        for (int d = 0; d < 6; d++)
        {
            int k = Grid.IndexOf(at + Hex.Directions[d]);
            if (k >= 0 && occupant[k] == -1) SetTerrain(k, Blocked);
        }
    }

    /// <summary>
    /// A building footprint: the hex and its neighbours. Rejected too near the centre or the
    /// edge, or where a fighter already stands.
    /// </summary>
    public bool PlaceBuilding(Hex at)
    {
        // With radius 10, only centres at distance 3 to 7 are accepted.
        if (Hex.Distance(at, new Hex(0, 0)) < 3) return false;
        if (Hex.Distance(at, new Hex(0, 0)) > Grid.Radius - 3) return false;
        var hexes = new List<int>();
        int c = Grid.IndexOf(at);
        if (c < 0) return false;
        hexes.Add(c);
        for (int d = 0; d < 6; d++)
        {
            int k = Grid.IndexOf(at + Hex.Directions[d]);
            // Neighbours off the map are dropped, so a footprint near the limit can be smaller
            // than seven hexes.
            if (k >= 0) hexes.Add(k);
        }
        // Every hex is checked before any is blocked, so a rejected footprint leaves no partial
        // building. Only fighters reject it; an already blocked hex does not.
        foreach (int h in hexes) if (occupant[h] >= 0) return false;
        foreach (int h in hexes) SetTerrain(h, Blocked);
        return true;
    }

    /// <summary>
    /// Scatter blocked hexes over the open land, at a rate per thousand that depends on the land.
    /// </summary>
    public void Obstacles(int land, uint seed)
    {
        // Per-mille odds for each eligible hex: land 4 blocks about 11%, and unlisted lands block
        // 4%.
        int rate = land switch { 3 => 25, 4 => 110, 5 => 80, _ => 40 };
        var centre = new Hex(0, 0);
        for (int i = 0; i < Grid.Count; i++)
        {
            Hex h = Grid.Cells[i];
            int d = Hex.Distance(h, centre);
            if (d < 3 || d > Grid.Radius - 3) continue;
            // A hash of the seed and the cell index, not the battle rng. The same seed always
            // gives the same map and leaves the rng untouched.
            uint x = seed * 2654435761u ^ (uint)(i * 0x85EBCA77);
            x ^= x >> 13; x *= 0x5BD1E995u; x ^= x >> 15;
            if (x % 1000u >= (uint)rate) continue;
            if (occupant[i] != -1) continue;
            SetTerrain(i, Blocked);
            // Some are two hexes across.
            if ((x >> 10) % 2 != 0) continue;
            int j = Grid.IndexOf(h + Hex.Directions[(int)((x >> 12) % 6)]);
            if (j < 0 || occupant[j] != -1) continue;
            Hex k = Grid.Cells[j];
            // The neighbour must also lie inside the 3..Radius-3 ring.
            if (Hex.Distance(k, centre) < 3 || Hex.Distance(k, centre) > Grid.Radius - 3) continue;
            SetTerrain(j, Blocked);
        }
    }

    /// <summary>A mounted shooter of type 3 may miss from the saddle, by the quality of his horse.</summary>
    bool SaddleMiss(Fighter f) =>
        f.Def.Mounted && f.Def.Type == PawnType.Archer
        && Chance(World.SaddleMissOf(World.HorseQ(f.Gear)));

    bool CoverMiss(Fighter f, Fighter target)
    {
        // Applies only on a map with terrain and no carved wall, and only when stone lies between
        // the two fighters. A nonzero Own(f, 1304) exempts the shooter.
        return terrain != null && WallSide == 0 && Covered(f.Cell, target.Cell)
            && Own(f, 1304) == 0 && Chance(CoverMissPer1000);
    }

    /// <summary>True when any hex strictly between the two is stone (hex line, Red Blob).</summary>
    bool Covered(int from, int to)
    {
        Hex a = Grid.Cells[from], b = Grid.Cells[to];
        // Samples the n - 1 hexes strictly between the ends, so adjacent fighters (n = 1) are
        // never covered.
        int n = Hex.Distance(a, b);
        for (int i = 1; i < n; i++)
        {
            // Interpolated coordinates are kept multiplied by n so the maths stays integer. From
            // (0,0) to (2,0), n = 2 and i = 1 gives q = 2 and r = 0, which RoundDiv turns into hex
            // (1,0).
            long q = (long)a.Q * (n - i) + (long)b.Q * i, r = (long)a.R * (n - i) + (long)b.R * i;
            long s = -q - r;
            long rq = RoundDiv(q, n), rs = RoundDiv(s, n), rr = RoundDiv(r, n);
            long dq = System.Math.Abs(rq * n - q), ds = System.Math.Abs(rs * n - s), dr = System.Math.Abs(rr * n - r);
            // Cube rounding: the coordinate with the largest rounding error is rebuilt from the
            // other two, so q + r + s stays 0.
            if (dq > ds && dq > dr) rq = -rs - rr;
            else if (ds > dr) rs = -rq - rr;
            else rr = -rq - rs;
            int cell = Grid.IndexOf(new Hex((int)rq, (int)rr));
            if (cell >= 0 && TerrainOf(cell) == Blocked) return true;
        }
        return false;
    }

    /// <summary>
    /// Rounds v/n to the nearest integer, with halves going away from zero: 1/2 gives 1, -1/2 gives
    /// -1, and 3/4 gives 1.
    /// </summary>
    static long RoundDiv(long v, int n) => v < 0 ? -((-v * 2 + n) / (2 * n)) : (v * 2 + n) / (2 * n);

    /// <summary>Put a soldier down now (tests, and the editor).</summary>
    public Fighter Place(Army army, PawnDef def, int cell)
    {
        // Unlike PlaceFormed, an occupied or blocked cell throws.
        if (occupant[cell] != -1) throw new System.InvalidOperationException($"cell taken {cell}");
        if (!Armies.Contains(army)) Armies.Add(army);
        return Spawn(army, army.Camp, def, cell);
    }

    /// <summary>Queue a batch to stream in at an edge starting at AtMs.</summary>
    public void Arrive(Army army, IEnumerable<PawnDef> soldiers, int edge, int atMs = 0)
    {
        if (!Armies.Contains(army)) Armies.Add(army);
        // The soldiers are copied into a queue now. Spawn cells come from Grid.EdgeCells and are
        // tried in that order.
        arrivals.Add(new Arrival
        {
            Army = army, Edge = edge, AtMs = atMs, Left = new Queue<PawnDef>(soldiers),
            Cells = Grid.EdgeCells(edge, 3)
        });
    }

    Fighter Spawn(Army army, int camp, PawnDef def, int cell)
    {
        // 1000 per mille means full health unless a wounded record matches.
        int health = Battle.HitRageMs;
        if (army?.Wounded != null)
        {
            for (int i = 0; i < army.Wounded.Count; i++)
            {
                // Each side list matches by PawnDef reference and consumes at most one entry. Two
                // identical soldiers therefore take successive records.
                if (army.Wounded[i].Def != def) continue;
                health = army.Wounded[i].Health;
                army.Wounded.RemoveAt(i);
                break;
            }
        }
        PawnDef unit = null;
        int second = 0;
        if (army?.Seconds != null)
        {
            for (int i = 0; i < army.Seconds.Count; i++)
            {
                if (army.Seconds[i].Base != def) continue;
                second = army.Seconds[i].Kind;
                army.Seconds.RemoveAt(i);
                break;
            }
        }
        int xp = 0;
        if (army?.Xps != null)
        {
            for (int i = 0; i < army.Xps.Count; i++)
            {
                if (army.Xps[i].Base != def) continue;
                xp = army.Xps[i].Xp;
                army.Xps.RemoveAt(i);
                break;
            }
        }
        int third = 0;
        if (army?.Thirds != null)
        {
            for (int i = 0; i < army.Thirds.Count; i++)
            {
                if (army.Thirds[i].Base != def) continue;
                third = army.Thirds[i].Kind;
                army.Thirds.RemoveAt(i);
                break;
            }
        }
        int[] gear = null;
        if (army?.Gears != null)
        {
            for (int i = 0; i < army.Gears.Count; i++)
            {
                if (army.Gears[i].Base != def) continue;
                gear = army.Gears[i].Slots;
                army.Gears.RemoveAt(i);
                break;
            }
        }
        // Only the first spawn of the army's carrier def that Exclusives.Fits accepts gets the
        // exclusive. After that, CarrierGiven blocks it.
        bool carried = army != null && army.CarrierDef != null && !army.CarrierGiven
            && def == army.CarrierDef && Exclusives.Fits(army.Exclusive, def);
        if (carried) army.CarrierGiven = true;
        // Unit remembers the base def whenever jobs, gear or an exclusive alter it, so HorseAtRisk
        // can rebuild from the base.
        if (carried || second != 0 || third != 0 || gear != null) unit = def;
        def = Armed(def, carried ? army.Exclusive : null, carried ? 0 : second, carried ? 0 : third, gear);
        var f = new Fighter
        {
            Id = nextId++, Camp = camp, Army = army, Def = def,
            Hp = def.Hp * (army?.HpPct ?? 100) / 100, MaxHp = def.Hp * (army?.HpPct ?? 100) / 100,
            Cell = cell, FromCell = cell, EnterIndex = nextEnter++, NextThinkMs = TimeMs,
            Unit = unit
        };
        // Wounded soldiers come in with a per-mille share of MaxHp, never less than 1. For example
        // health 300 on MaxHp 200 gives 60 Hp.
        if (health < Battle.HitRageMs) f.Hp = System.Math.Max(1, (int)((long)f.MaxHp * health / 1000));
        f.Carries = carried;
        f.Xp = xp;
        f.SecondKind = carried ? 0 : second;
        f.ThirdKind = carried ? 0 : third;
        f.Gear = gear;
        (f.GearGuard, f.GearDodge) = World.GearDefence(gear);
        // The hybrid's other weapon is built from the base def; a carrier gets none.
        f.Alt = carried ? null : World.MeleeOf(unit ?? def, second);
        Fighters.Add(f);
        byId[f.Id] = f;
        // Towers and wall posts never claim their cell.
        if (f.Def.Type != PawnType.Tower && !spawningOnWall) occupant[cell] = f.Id;
        f.OnWall = spawningOnWall;
        OnSpawn(f);
        return f;
    }

    public void Tick()
    {
        // A finished battle ignores further ticks, and its event lists keep the last tick's
        // content.
        if (Over) return;
        TimeMs += TickMs;
        Hits.Clear();
        Misses.Clear();
        Casts.Clear();
        // Arrivals spawn before updates with NextThinkMs = TimeMs, so they can act in the tick
        // they appear.
        SpawnArrivals();
        TickBuffs();
        TickHolds();
        // Count is re-read on every pass, so fighters spawned during the loop are also updated
        // this tick.
        for (int i = 0; i < Fighters.Count; i++)
        {
            Fighter f = Fighters[i];
            if (f.Dead) continue;
            Update(f);
        }
        // Projectiles land after all swings, so one released this tick with a landing time already
        // reached lands at once.
        LandProjectiles();
        // Bury follows the hits, so cells freed by deaths are open on the next tick. CheckOver
        // runs last and sees the final state.
        Bury();
        Respawn();
        CheckOver();
    }

    void SpawnArrivals()
    {
        for (int a = 0; a < arrivals.Count; a++)
        {
            Arrival w = arrivals[a];
            // Each batch waits for its own start time independently.
            if (TimeMs < w.AtMs) continue;
            while (w.Left.Count > 0)
            {
                int cell = -1;
                // Takes the first free cell in the batch's list. When none is free, the rest of
                // the batch waits for a later tick.
                foreach (int c in w.Cells) if (occupant[c] == -1) { cell = c; break; }
                if (cell == -1) break;
                Spawn(w.Army, w.Army.Camp, w.Left.Dequeue(), cell);
            }
        }
        arrivals.RemoveAll(a => a.Left.Count == 0);
    }

    void Update(Fighter f)
    {
        // A stunned fighter that is mid-step still finishes the step; anyone else stops here.
        if (f.Act != Act.Moving && f.Buffs != null && Stunned(f))
        {
            if (f.Act != Act.Idle && !f.HitDone) f.Act = Act.Idle;   // no landing, and no walking, while stunned
            return;
        }
        if (f.Act == Act.Casting)
        {
            // Land runs exactly once, when the hit time is reached.
            if (!f.HitDone && TimeMs >= f.HitAtMs) { f.HitDone = true; Land(f); }
            if (TimeMs < f.ActEndMs) return;
            f.Act = Act.Idle;
        }
        if (f.Act == Act.Moving)
        {
            if (TimeMs < f.ActEndMs) return;
            // The step is over, so the cell it was leaving is released if still held.
            if (occupant[f.FromCell] == f.Id) occupant[f.FromCell] = -1;
            f.FromCell = f.Cell;
            f.Act = Act.Idle;
        }
        // States fall through: a fighter whose action ends in this tick can think again in the
        // same tick.
        if (f.Act == Act.Swinging)
        {
            if (!f.HitDone && TimeMs >= f.HitAtMs)
            {
                f.HitDone = true;
                Release(f);
            }
            if (TimeMs < f.ActEndMs) return;
            f.Act = Act.Idle;
        }
        // Hero skills come first, then the army's hold, then ordinary targeting.
        if (!f.CanAct || TimeMs < f.NextThinkMs) return;
        if (f.Hero != null && TryCast(f)) return;
        if (f.Army?.Hold != null && HoldThink(f)) return;
        Think(f);
    }

    void Think(Fighter f)
    {
        Thinks++;
        Fighter target = PickTarget(f);
        if (target == null) { f.TargetId = -1; f.NextThinkMs = TimeMs + Battle.RethinkMs; return; }
        f.TargetId = target.Id;
        // A hybrid fights with whichever weapon is in reach. See Fighter.Alt.
        if (f.Alt != null && (Reach(f.Cell, target) <= 1) == f.Def.IsRanged)
        {
            PawnDef swap = f.Def; f.Def = f.Alt; f.Alt = swap;
        }
        int dist = Reach(f.Cell, target);
        // Both the distance and the range use Reach, so a carved wall lets attackers hit the door
        // from the row distance.
        if (dist <= f.Def.Range) { StartSwing(f, target, dist); return; }
        if (f.Def.Velocity <= 0 || f.OnWall) { f.NextThinkMs = TimeMs + Battle.RethinkMs; return; }  // cannot walk
        int step = FirstStepTowards(f, target);
        if (step < 0)
        {
            // No route: leave this target alone for a while.
            f.UnreachableId = target.Id;
            f.UnreachableUntilMs = TimeMs + Battle.UnreachableMs;
            f.TargetId = -1;
            f.NextThinkMs = TimeMs + Battle.RethinkMs;
            return;
        }
        // The step is claimed now: the new cell blocks others at once, and the old cell stays held
        // until Update sees ActEndMs.
        f.FromCell = f.Cell;
        f.Cell = step;
        occupant[step] = f.Id;
        f.Act = Act.Moving;
        f.ActStartMs = TimeMs;
        // Slow ground takes twice as long.
        f.ActEndMs = TimeMs + 80_000 / VelocityOf(f) * (TerrainOf(step) == Slow ? 2 : 1);
    }

    void StartSwing(Fighter f, Fighter target, int dist)
    {
        Fighter swung = target;
        // SkillReady receives the target by ref.
        f.SkillSwing = SkillReady(f, ref target);
        // A skill can retarget who the blow lands on; measure the distance to that fighter.
        if (target != swung) dist = Reach(f.Cell, target);
        f.Act = Act.Swinging;
        f.HitDone = false;
        f.TargetCell = target.Cell;
        f.ActStartMs = TimeMs;
        // Per-mille factor on timing, with 1000 leaving the def's times unchanged.
        int swing = SwingTimeOf(f);
        int hitMs = f.Def.HitMs * swing / HitRageMs;
        if (f.Def.IsRanged)
        {
            // Flight time is 80 px per cell at BulletSpeed px per second: 5 cells at speed 800
            // gives 500 ms.
            int flight = dist * CellPx * HitRageMs / f.Def.BulletSpeed;
            f.HitAtMs = TimeMs + hitMs;
            f.ActEndMs = TimeMs + hitMs + flight + Battle.EndRoundMs * swing / HitRageMs;
        }
        else
        {
            f.HitAtMs = TimeMs + hitMs;
            // A melee swing lasts at least one tick.
            f.ActEndMs = TimeMs + System.Math.Max(f.Def.SwingMs * swing / HitRageMs, Battle.TickMs)
                + Battle.EndRoundMs * swing / HitRageMs;
        }
    }

    void Release(Fighter f)
    {
        Fighter target = Get(f.TargetId);
        if (target == null || target.Dead) return;
        // Rage is checked again at release, so a skill chosen at the start of the swing can fall
        // back to a normal blow.
        bool skill = f.SkillSwing && RageNeeded(f) > 0 && f.Rage >= RageNeeded(f);
        f.SkillSwing = false;
        if (f.Def.IsRanged)
        {
            if (skill) { ReleaseSkillShot(f, target); return; }
            GainRage(f, 1);
            // Flight time uses the distance at release, which can differ from the estimate in
            // StartSwing.
            int dist = Reach(f.Cell, target);
            Projectiles.Add(new Projectile
            {
                AttackerId = f.Id, AttackerCamp = f.Camp, TargetId = target.Id,
                FromCell = f.Cell, Damage = AttackerDamage(f, target, HitRageMs), Crit = lastCrit,
                Jolt = lastJolt, LaunchMs = TimeMs,
                Miss = SkyMiss(f) || CoverMiss(f, target) || SaddleMiss(f) || MissMore(f),
                LandMs = TimeMs + dist * CellPx * HitRageMs / f.Def.BulletSpeed,
                BulletId = f.Def.BulletId
            });
        }
        else
        {
            if (!skill) GainRage(f, 1);                  // a skill earns no rage
            // Out of reach both where the target is and where he came from: the blow is lost.
            if (Reach(f.Cell, target) > f.Def.Range && Grid.Distance(f.Cell, target.FromCell) > f.Def.Range) return;
            if (skill) { MeleeSkill(f, target); return; }
            if (f.Buffs != null && MissMore(f)) { Misses.Add(target.Id); return; }
            int dmg = AttackerDamage(f, target, HitRageMs);
            bool jolted = lastJolt;
            ApplyHit(f, f.Id, f.Camp, target, dmg, false, false, crit: lastCrit);
            if (jolted && !target.Dead)
                AddBuff(target, BuffKind.Stun, 0, JobSkills.WildJoltMs + JobEx(f, HeroKit.Chaos, 500), f);
        }
    }

    void LandProjectiles()
    {
        // Walking backwards keeps RemoveAt from skipping the next projectile.
        for (int i = Projectiles.Count - 1; i >= 0; i--)
        {
            Projectile p = Projectiles[i];
            if (TimeMs < p.LandMs) continue;
            Projectiles.RemoveAt(i);
            Fighter target = Get(p.TargetId);
            if (target == null || target.Dead) continue;
            if (p.Miss) { Misses.Add(target.Id); continue; }
            Fighter attacker = Get(p.AttackerId);
            // A dead shooter still gets its hit resolved, under the stored id and camp.
            if (attacker != null && attacker.Dead) attacker = null;
            if (p.Skill != 0) { LandSkillShot(p, attacker, target); continue; }
            ApplyHit(attacker, p.AttackerId, p.AttackerCamp, target, p.Damage, true, false, crit: p.Crit);
            if (p.Jolt && !target.Dead)
                AddBuff(target, BuffKind.Stun, 0, JobSkills.WildJoltMs + (attacker != null ? JobEx(attacker, HeroKit.Chaos, 500) : 0), attacker);
        }
    }

    void Strike(int attackerId, int attackerCamp, Fighter target, int damage, bool crit = false, bool dot = false)
    {
        if (target.Dead) return;
        // A saved blow is logged with its damage, but Hp stays untouched.
        if (CheatDeath(target, damage))
        {
            Hits.Add(new HitEvent { AttackerId = attackerId, TargetId = target.Id, Damage = damage, Crit = crit, Dot = dot });
            return;
        }
        target.Hp -= damage;
        bool killed = target.Hp <= 0;
        if (!killed) HorseAtRisk(target);
        if (killed)
        {
            target.Hp = 0;
            target.Dead = true;
            target.DiedAtMs = TimeMs;
            // Killing the door decides the battle for the striker's camp at once. The towers and
            // posts that fall with it never respawn.
            if (target.IsDoor)
            {
                // The door takes its towers and wall posts down with it, for good.
                foreach (Fighter f in Fighters) if (f.IsTower || f.OnWall)
                    if (!f.Dead) { f.Dead = true; f.DiedAtMs = TimeMs; f.Respawns = false; }
                Winner = attackerCamp;
            }
            if (target.Hero != null) OnHeroDeath(target);
            ExpertiseFallen(target);
            // Kills count only for an attacker still in the list, only against another camp, never
            // for the door and never for hitting oneself.
            if (!target.IsDoor && attackerId != target.Id)
            {
                Fighter who = Get(attackerId);
                if (who != null && who.Camp != target.Camp) who.Kills++;
            }
        }
        Hits.Add(new HitEvent
        {
            AttackerId = attackerId, TargetId = target.Id, Damage = damage,
            Killed = killed, Crit = crit, Dot = dot
        });
    }

    /// <summary>
    /// Hurt to 40% or less on a horse, he may be thrown, and from then on fights on foot.
    /// </summary>
    void HorseAtRisk(Fighter f)
    {
        // The roll happens once per fighter, because HorseRolled is set before it. Heroes are
        // never thrown. MaxHp 500 rolls at Hp 200 (20000 <= 20000) but not at 201.
        if (f.HorseRolled || !f.Def.Mounted || f.Hero != null || f.Hp * 100L > f.MaxHp * 40L) return;
        f.HorseRolled = true;
        int saved = f.Army?.Policy?.SteadfastSteeds ?? 0;
        // Steadfast steeds of 10 bring the odds down to 400 per mille.
        if (!Chance(500 - saved * 10)) return;        // he is thrown 50% of the time, less with steadfast steeds
        PawnDef foot = SoldierLines.OnFoot(f.Unit ?? f.Def);
        if (f.Unit != null) f.Unit = foot;
        f.Def = Armed(foot, f.Carries ? f.Army.Exclusive : null, f.SecondKind, f.ThirdKind, f.Gear);
        if (f.Alt != null) f.Alt = World.MeleeOf(foot, f.SecondKind);
        // Keep how hurt he was, so getting off does not heal him to a full bar.
        int old = f.MaxHp;
        int hpMax = f.Def.Hp * (f.Army?.HpPct ?? 100) / 100;
        if (hpMax > 0 && hpMax != old)
        {
            // The same share of the new bar is kept: Hp 200 of 500 with a new maximum of 300
            // becomes 120.
            f.Hp = System.Math.Max(1, (int)((long)f.Hp * hpMax / old));
            f.MaxHp = hpMax;
        }
        HorsesLost++;
    }

    /// <summary>
    /// A carried exclusive replaces the second and third jobs; gear goes on top of either.
    /// </summary>
    static PawnDef Armed(PawnDef d, ExclusiveGear exclusive, int second, int third, int[] gear)
    {
        // The exclusive takes precedence over both jobs; gear is applied last in either case.
        if (exclusive != null) d = Exclusives.Boost(d, exclusive);
        else
        {
            if (second != 0) d = World.WithSecond(d, second);
            if (third != 0) d = World.WithSecond(d, third);
        }
        return World.WithGear(d, gear);
    }

    public static int Damage(PawnDef attacker, PawnDef defender) => Damage(attacker, defender, 0, 0);

    static int Damage(PawnDef attacker, PawnDef defender, int moreAttack, int counterMore)
    {
        // Build defenders always take exactly 1.
        if (defender.Type == PawnType.Build) return 1;             // can't hurt a wall
        int a = attacker.Attack + moreAttack;
        var att = attacker.AttackRestrain;
        // The restrain tables are flat pairs of type and per-mille factor, and only the first
        // matching pair applies. counterMore is added only to factors above 1000. Attack 100
        // against a 1500 entry gives (150000+500)/1000 = 150. A defender entry of 800 then gives
        // 120.
        for (int i = 0; i + 1 < att.Length; i += 2)
            if (att[i] == defender.Type) { a = (a * (att[i + 1] + (att[i + 1] > Battle.HitRageMs ? counterMore : 0)) + 500) / Battle.HitRageMs; break; }   // per mille
        var def = defender.DefenseRestrain;
        for (int i = 0; i + 1 < def.Length; i += 2)
            if (def[i] == attacker.Type) { a = (a * def[i + 1] + 500) / Battle.HitRageMs; break; }
        return a;
    }

    void Bury()
    {
        for (int i = 0; i < Fighters.Count; i++)
        {
            Fighter f = Fighters[i];
            if (!f.Dead || !f.OccupiesCells) continue;
            // Each cell is freed only if the dead fighter still holds it, so a cell someone else
            // has since taken is left alone.
            if (occupant[f.Cell] == f.Id) occupant[f.Cell] = -1;
            if (occupant[f.FromCell] == f.Id) occupant[f.FromCell] = -1;
        }
    }

    /// <summary>
    /// The door opens to an attacking camp once everyone else against it, bar doors and towers, is down.
    /// </summary>
    bool DoorOpenTo(int camp)
    {
        if (camp == HolderCamp) return false;
        foreach (Fighter f in Fighters)
            if (!f.Dead && f.Camp != camp && !f.IsDoor && !f.IsTower) return false;
        return true;
    }

    Fighter PickTarget(Fighter f, bool inReach = false)
    {
        int[] priority = f.Army?.Priority;
        bool ordered = priority != null && priority.Length > 0;
        bool charmed = f.Buffs != null && Charmed(f);
        // DoorOpenTo is asked at most once per call and only when a door comes up.
        int doorState = -1;                                  // -1 not asked, 0 closed, 1 open
        Fighter best = null;
        long bestScore = long.MaxValue;
        for (int i = 0; i < Fighters.Count; i++)
        {
            Fighter other = Fighters[i];
            if (other.Dead || other.IsTower || other == f) continue;
            // A charmed fighter hunts its own camp instead, but never a door.
            if (charmed ? other.Camp != f.Camp || other.IsDoor : other.Camp == f.Camp) continue;
            if (other.OnWall && !Ranged(f.Def)) continue;    // melee cannot climb to a post
            if (other.IsDoor)
            {
                if (doorState == -1) doorState = DoorOpenTo(f.Camp) ? 1 : 0;
                if (doorState == 0) continue;
            }
            // The target given up on in Think is skipped until the timer runs out.
            if (other.Id == f.UnreachableId && TimeMs < f.UnreachableUntilMs) continue;
            int dist = Reach(f.Cell, other);
            if (inReach && dist > f.Def.Range) continue;
            long score;
            // An army with a priority list ranks by it first, then by distance.
            if (ordered && !charmed)
            {
                int rank = System.Array.IndexOf(priority, other.Def.Type);
                if (rank < 0) rank = priority.Length;
                score = rank;
                // The score packs keys from most to least important: priority rank or reach
                // bucket, then distance capped at 999, then faster attack speed, then EnterIndex.
                // Spawn gives each fighter a new EnterIndex, so two candidates never tie.
                score = score * 1000 + System.Math.Min(dist, 999);
            }
            else
            {
                // Unranked example: a target at distance 3 within range 4, with AttackSpeed 10,
                // scores (3*100+89)*100000 + EnterIndex.
                score = dist <= f.Def.Range ? 0 : 1;       // someone reachable beats a walker
                score = score * 1000 + System.Math.Min(dist, 999);
            }
            score = score * 100 + (99 - System.Math.Min(other.Def.AttackSpeed, 99));  // swing speed counts next
            score = score * 100000 + other.EnterIndex;
            if (score < bestScore) { bestScore = score; best = other; }
        }
        return best;
    }
}
