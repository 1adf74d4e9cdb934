using System;
using System.Collections.Generic;

namespace Ixtera.Sim
{
    public sealed partial class World
    {
        public string HireHero(int player, int heroId, int tier = 0, string expertise = null)
        {
            string refused = CanHire(player);
            if (refused != null) return refused;

            if (HeroSkills.KitOf(heroId) is { } k)
            {
                if (Players[player].Bot) return "unknown hero";         // your banner's hero, not a hire
                 refused = NamedHeroWhy(player, heroId);                 // the warband, the task,
                if (refused != null) return refused;                    // the cast, the unlock
                var p = System.Array.Find(HeroKit.Portraits, x => x.Id == heroId);
                var l = HeroLoadout.Default(9000 + p.Class);            // just you
                l.PortraitId = heroId;
                l.Tier = tier;
                int[] ex = Ints(expertise);
                if (ex.Length > 0) l.Expertise = ex;
                if (l.Expertise.Length > l.ExpertiseSlots)
                    System.Array.Resize(ref l.Expertise, System.Math.Max(1, l.ExpertiseSlots));
                refused = l.Check();                                    // the expertise gates hold
                if (refused != null) return refused;                    //  for the walk-ins too
                return QueueHire(player, l.HeroId, l, 1);               // one day here
            }
            if (Heroes.Get(heroId) == null) return "unknown hero";
            else if (!Players[player].Bot) return QueueHire(player, heroId);  // one day here
            else
            {
                if (!HeroHasPlace(player))
                    return "every army has a hero or is away: bring one home without a hero";
                Pay(RealmOf(player), new[] { HeroFood, 0, 0, HeroGold });
                PlaceHero(player, heroId);
                return null;
            }
        }

        /// <summary>A free army without a hero: one at home in the capital, or room
        ///  for a new one — a raise standing abroad serves no kingdom's champion.</summary>
        private bool HeroHasPlace(int player)
        {
            WorldPlayer p = Players[player];
            int mine = 0;
            foreach (WorldArmy a in Armies)
            {
                if (a.Owner != player) continue;
                mine++;
                if (a.Hero == null && a.Cell == p.Capital && !a.Marching && a.BattleId == 0)
                    return true;
            }
            return mine < MaxArmiesOf(player);
        }

        /// <summary>Puts the hero in the biggest free army at home, raising a fresh
        ///  one if there's room; false when every army is at work or abroad.</summary>
        private bool PlaceHero(int player, int heroId)
        {
            WorldPlayer p = Players[player];
            WorldArmy best = null;
            int mine = 0;
            foreach (WorldArmy a in Armies)
            {
                if (a.Owner != player) continue;
                mine++;
                if (a.Hero == null && a.Cell == p.Capital && !a.Marching && a.BattleId == 0
                    && (best == null || a.Size > best.Size)) best = a;
            }
            if (best == null && mine >= MaxArmiesOf(player)) return false;
            if (best != null) best.Hero = HeroLoadout.Default(heroId);
            else NewArmy(p, 0, HeroLoadout.Default(heroId));
            return true;
        }

        /// <summary>Why a NAMED hero can't serve for this player right now: the job
        ///  not unlocked, already leading a troop, waiting at the Altar or on the way.</summary>
        public string NamedHeroWhy(int player, int portrait, WorldArmy except = null)
        {
            if (HeroSkills.KitOf(portrait) is not { } kit) return null;            // no such hero
            if (Players[player].Bot) return null;
             if (!Array.Exists(Jobs.Basics, j => j == kit.Job) && !JobUnlocked(player, kit.Job))
                return System.Array.Find(HeroKit.Portraits, x => x.Id == portrait)?.Name
                     + " needs the " + PawnTable.Get(kit.Job, 1)?.Name + " job unlocked at the Barracks";
            foreach (WorldArmy a in Armies)
                if (a.Owner == player && a != except && a.Hero != null
                    && a.Hero.PortraitId == portrait) return "that hero leads one of your troops already";
            Realm r = RealmOf(player);
            if (r != null)
            {
                foreach (HeroLoadout f in r.FallenHeroes)
                    if (f.PortraitId == portrait) return "that hero waits at your Altar";
                foreach (HeroLoadout q in r.HireRevived)
                    if (q != null && q.PortraitId == portrait) return "that hero is on the way already";
            }
            return null;
        }

        /// <summary>Sets who an army's hero is and what expertise it has — only for an
        ///  army at home in the capital that already has a hero.</summary>
        public string SetHero(int player, int armyId, int portraitId, int tier, string expertise)
        {
            WorldArmy a = Armies.Find(x => x.Id == armyId);
            if (a == null || a.Owner != player) return "not your army";
            if (a.Hero == null) return "that army has no hero";
            if (portraitId != 0 && portraitId != a.Hero.PortraitId)
                if (NamedHeroWhy(player, portraitId, a) is { } refused) return refused;
             if (a.Marching || a.BattleId != 0 || a.Cell != Players[player].Capital)
                return "only at home in your capital";
            string[] parts = (expertise ?? "").Split('|');              // CSV | job
            var ex = new System.Collections.Generic.List<int>();
            foreach (string s in parts[0].Split(','))
                if (int.TryParse(s, out int v)) ex.Add(v);
            var l = a.Hero.Copy();                                      // keeps tools + stats
            if (parts.Length > 1 && int.TryParse(parts[1], out int job))
                l.Job = job;
            l.PortraitId = portraitId;                                  // gift the banner's hero
            l.Tier = portraitId != 0 ? tier : 0;                        //  (capped in tier)
            l.Expertise = ex.ToArray();
            if (l.Check() is { } why) return why;                       // the real gates, in Sim
            foreach (int e in l.Expertise)
            {
                int gate = HeroKit.JobOfExpertise(e);
                if (gate != 0 && !JobUnlocked(player, gate))
                    return HeroKit.ExpertiseName(e) + " needs the " + PawnTable.Get(gate, 1)?.Name
                         + " job unlocked at the Barracks";
            }
            a.Hero = l;
            return null;
        }

        private static int[] Ints(string s)
        {
            var list = new System.Collections.Generic.List<int>();
            foreach (string v in (s ?? "").Split(','))
                if (int.TryParse(v, out int n)) list.Add(n);
            return list.ToArray();
        }

        /// <summary>Your own army, base-side: the exclusive edits' lookup and gate.</summary>
        private WorldArmy HomeArmy(int player, int armyId, out string why)
        {
            WorldArmy a = Armies.Find(x => x.Id == armyId);
            why = a == null || a.Owner != player ? "not your army"
                : a.Marching || a.BattleId != 0 || a.Cell != Players[player].Capital
                    ? "only at home in your capital" : null;
            return why == null ? a : null;
        }

        /// <summary>Puts an exclusive weapon on an army (weapon 0 takes it off): a
        ///  tier 1-4 weapon and a troop with a unit that can carry it.</summary>
        public string SetExclusive(int player, int armyId, int weapon, int tier, string effects)
        {
            WorldArmy a = HomeArmy(player, armyId, out string why);
            if (a == null) return why;
            if (weapon == 0)
            {
                if (a.ExclusiveForged && a.Exclusive != null)           // the Blacksmith's work goes
                    RealmOf(player)?.ExclusiveStore.Add(a.Exclusive);   // back to the store
                a.Exclusive = null;
                a.ExclusiveForged = false;
                return null;
            }
            if (!Rewards.IsWeapon(weapon)) return "no such weapon";
            if (!Players[player].Bot && SmithLevel(player) < 8)
                return "exclusive weapons are put on once your Blacksmith is level "
                     + 8;   // a bot wields freely
            if (ExclusiveBlocked(player, weapon) is { } closed) return closed;
            if (tier < 1 || tier > 4) return "that weapon isn't repaired";
            if (!a.Troops.Exists(d => Exclusives.Fits(weapon, d.Id)))
                return "the troop has no " + PawnTable.Get(weapon, 1)?.Name + "s to carry it";
            if (a.ExclusiveForged && a.Exclusive != null)               // FORGED gear goes back
                RealmOf(player)?.ExclusiveStore.Add(a.Exclusive);       // to the store
            a.ExclusiveForged = false;
            a.Exclusive = new ExclusiveGear { Id = weapon, Tier = tier,
                Effects = Ints(effects) };
            a.ExclusiveUnit = CarrierOf(a);
            if (a.ExclusiveUnit >= 0)
            {
                ClearSecond(a, a.ExclusiveUnit);
                ClearThird(a, a.ExclusiveUnit);
            }
            return null;
        }

        /// <summary>Re-rolls the held exclusive weapon's effects — 60 steel, at any
        ///  tier; the effects are rolled from the client's seed.</summary>
        public string RecastExclusive(int player, int armyId, int seed)
        {
            WorldArmy a = HomeArmy(player, armyId, out string why);
            if (a == null) return why;
            if (a.Exclusive == null) return "the troop carries no exclusive weapon";
            if (a.ExclusiveForged) return "a weapon of your Blacksmith's is not recast";
            Realm r = RealmOf(player);
            string afford = Afford(r, Res.Of(0, 0, 0, 0, 60));
            if (afford != null) return afford;
            Pay(r, Res.Of(0, 0, 0, 0, 60));
            a.Exclusive.Effects = Exclusives.RollEffects(a.Exclusive.Tier, seed);
            return null;
        }

        /// <summary>Melts other exclusive weapons INTO the held one. 120 steel + the
        ///  donors; source: a comma list, its first number and then the donors.</summary>
        public string SmeltExclusive(int player, int armyId, int pick, string source)
        {
            WorldArmy a = HomeArmy(player, armyId, out string why);
            if (a == null) return why;
            if (a.Exclusive == null) return "the troop carries no exclusive weapon";
            if (a.ExclusiveForged) return "a weapon of your Blacksmith's is not smelted";
            int[] src = Ints(source);
            if (src.Length < 3) return "nothing to smelt";
            Realm r = RealmOf(player);
            string afford = Afford(r, Res.Of(0, 0, 0, 0, 120));
            if (afford != null) return afford;
            Pay(r, Res.Of(0, 0, 0, 0, 120));
            int[] donor = new int[src.Length - 1];
            System.Array.Copy(src, 1, donor, 0, donor.Length);
            a.Exclusive.Effects = Exclusives.Smelt(a.Exclusive.Effects,
                a.Exclusive.Tier, donor, src[0], pick / 10, pick % 10);
            return null;
        }

        /// <summary>One player's guard: the city's own, the player's, and each ready
        ///  wall building's by its level.</summary>
        public int GuardOf(int player)
        {
            if (player < 0) return CityGuard;
            int sum = CityGuard + Players[player].Guard;
            if (Buildings != null)
                foreach (int c in buildingCells)
                    if (Owner[c] == player && Buildings[c].Type == Walls && Ready(c))
                        sum += WallGuards[System.Math.Min(2, Buildings[c].Level - 1)];
            return sum;
        }

        /// <summary>Which zone a building MIGHT serve: 1 farmland, 2 homes, 3 workshops,
        ///  4 market district; 0 none.</summary>
        public static int ZoneFor(int type)
        {
            switch (type)
            {
                case Farm: return ZoneFarms;
                case House: return ZoneHomes;
                case LumberCamp: case Quarry: return ZoneIndustry;
                case Market: case Shrine: return ZoneTrade;
                default: return ZoneNone;
            }
        }

        /// <summary>One cell counts for its plan — zoned, and that zone is the kind.</summary>
        public bool Zoned(int cell) => Zones != null && Buildings != null
            && Zones[cell] != 0 && Zones[cell] == ZoneFor(Buildings[cell].Type);

        /// <summary>Zones one cell your own.</summary>
        public string SetZone(int player, int cell, int zone)
        {
            Realm r = RealmOf(player);
            if (r == null || !OnMap(cell) || Owner[cell] != player) return "zone only your own land";
            if (StageOf(r.HallLevel) < 3) return "the territory plan opens at the City stage (Village Hall level "
                + FirstLevelOf(3) + ")";
            if (zone < 0 || zone >= ZoneNames.Length) return "unknown zone";
            if (Zones == null) Zones = new byte[Map.Count];
            Zones[cell] = (byte)zone;
            BuildingChanges.Add(cell);
            return null;
        }

        /// <summary>Your zoned land — what the screen lists, and the plan-progress reward reads.</summary>
        public int ZonedCount(int player)
        {
            if (Zones == null) return 0;
            int n = 0;
            foreach (int c in OwnedCells(player)) if (Zones[c] != 0) n++;
            return n;
        }

        /// <summary>The bot kingdom whose capital is nearest yours (wild ones and
        ///  those in <paramref name="taken"/> left out), or -1.</summary>
        public int NearestLord(int player, System.Collections.Generic.ICollection<int> taken = null)
        {
            int cap = Players[player].Capital;
            int best = -1, bestD = int.MaxValue;
            if (cap < 0) return -1;
            foreach (WorldPlayer q in Players)
            {
                if (!q.Bot || q.Capital < 0 || IsWild(q.Id)) continue;
                if (taken != null && taken.Contains(q.Id)) continue;
                int d = Map.Distance(cap, q.Capital);
                if (d < bestD) { bestD = d; best = q.Id; }
            }
            return best;
        }

        /// <summary>Powers up a bot kingdom: its name, its guard, and armies of
        ///  seasoned heroes and troops.</summary>
        public void Crown(int bot, string name, int guard, int armies, int soldiers,
            int heroLevel, int troopLevel = 1)
        {
            WorldPlayer p = Players[bot];
            p.Name = name;
            p.Guard += guard;
            for (int i = 0; i < armies; i++)
            {
                var hero = HeroLoadout.Default(Heroes.All[Rand(4)]);
                hero.Xp = HeroKit.LevelXp[System.Math.Max(1, System.Math.Min(heroLevel, HeroKit.LevelXp.Length - 1))];
                WorldArmy a = NewArmy(p, soldiers, hero);
                for (int j = 0; j < a.Troops.Count; j++)
                    if (a.Troops[j].Type != PawnType.Hero) a.Troops[j] = PawnTable.Old(a.Troops[j].Id, troopLevel);
                a.Posted = true;                                         // her warriors are HERS at home
            }
        }

        /// <summary>A story step's part in the world (a chapter's "spawn:", "lord:" and "gift:"
        ///  acts): robbers, pirates (robbers where no shore is near) or a monster lair near
        ///  the player, its cell the player's place of that name; the bot kingdom nearest the
        ///  player that plays no other lord crowned as the named one, kept under "lord:" and
        ///  its capital the player's place; a gift, as often as StoryGifts allows each player.
        ///  A place already made is kept.</summary>
        public string StoryStep(int player, string action)
        {
            string[] f = (action ?? "").Split(':');
            string name = f.Length > 1 ? f[1] : "", at = player + ":" + name;
            switch (f[0])
            {
                case "spawn" when name == "robbers" || name == "pirates" || name == "lair":
                {
                    if (StoryPlaces.ContainsKey(at)) return null;
                    ThreatCamp camp = name == "lair" ? SpawnLair(player)
                        : Spawn(player, name == "pirates" ? ThreatCamp.Pirates : ThreatCamp.Robbers);
                    if (camp == null) return "no room near you for the " + name;
                    StoryPlaces[at] = camp.Cell;
                    return null;
                }
                case "lord" when System.Array.IndexOf(StoryLords, name) >= 0:
                {
                    if (StoryPlaces.TryGetValue("lord:" + name, out int crowned))
                    {
                        if (!StoryPlaces.ContainsKey(at) && Players[crowned].Capital >= 0) StoryPlaces[at] = Players[crowned].Capital;
                        return null;
                    }
                    var taken = new System.Collections.Generic.List<int>();
                    foreach (string l in StoryLords) if (StoryPlaces.TryGetValue("lord:" + l, out int t)) taken.Add(t);
                    int bot = NearestLord(player, taken);
                    if (bot < 0) return "no kingdom left for the " + name;
                    // Sized against the story's own assault on a lord (100 and 60 an era soldiers,
                    // a level 8 hero): 60 an era more guards, a retinue of a fresh army's size led
                    // by a level 8 hero, its units at the bots' cap for the era (Jobs.EraCap, on the
                    // old scale Crown reads).
                    int era = RealmOf(player)?.Era ?? 1;
                    Crown(bot, name switch
                    {
                        "baron" => LordNames.Baron, "warlord" => LordNames.Warlord, "duke" => LordNames.Duke,
                        "admiral" => LordNames.Admiral, "magnate" => LordNames.Magnate, _ => LordNames.Overseer,
                    }, 60 * era, 1, FreshArmySize, 8, era + 1);
                    StoryPlaces["lord:" + name] = bot;
                    StoryPlaces[at] = Players[bot].Capital;
                    Reveal(player, Players[bot].Capital, CampSight);
                    return null;
                }
                case "gift":
                {
                    string gift = f.Length == 3 ? name + ":" + f[2] : "";
                    int res = System.Array.FindIndex(Res.Names, n => string.Equals(n, name, System.StringComparison.OrdinalIgnoreCase));
                    Realm r = RealmOf(player);
                    if (!StoryGifts.TryGetValue(gift, out int most) || res < 0 || r == null) return "no such gift";
                    StoryPlaces.TryGetValue(player + ":gift:" + gift, out int given);
                    if (given >= most) return "that gift is given already";
                    StoryPlaces[player + ":gift:" + gift] = given + 1;
                    Gain(r, res, int.Parse(f[2]) * 1000L);
                    return null;
                }
            }
            return "unknown story step: " + action;
        }

        /// <summary>Shows a player part of the globe.</summary>
        public void Reveal(int player, int centre, int radius)
        {
            var cells = new System.Collections.Generic.List<int>();
            Map.Around(centre, radius, cells);
            WorldPlayer p = Players[player];
            foreach (int c in cells)
                if (p.Seen[c] == 0) { p.Seen[c] = 1; if (player == Watcher) FogChanges.Add(c); }
        }

        /// <summary>True if the player holds land within 2 of the capital cell.</summary>
        public bool Reaches(int player, int capitalCell) => HoldsNear(player, capitalCell, 2);

        /// <summary>How many of a player's connected buildings of a type are standing and ready.</summary>
        public int ReadyCount(int player, int type)
        {
            int n = 0;
            if (Buildings == null) return 0;
            foreach (int c in buildingCells)
                if (Owner[c] == player && Buildings[c].Type == type && Ready(c)) n++;
            return n;
        }

        /// <summary>The best level of a player's ready building of a type (a Temple,
        ///  a Clinic).</summary>
        public int BestSpecial(int player, int type)
        {
            int best = 0;
            if (Buildings == null) return 0;
            foreach (int c in buildingCells)
                if (Owner[c] == player && Buildings[c].Type == type && Ready(c))
                    best = System.Math.Max(best, System.Math.Max(1, Buildings[c].Level));
            return best;
        }

        /// <summary>A player's winnings, in WHOLE units.</summary>
        public void Gift(int player, int res, int amount)
        {
            Realm r = RealmOf(player);
            if (r != null && res >= 0 && res < Res.Count) r.Stock[res] += amount * 1000L;
        }

        public bool IsCapital(int cell) => CapitalOwner(cell) >= 0;

        /// <summary>The player whose capital this is, or -1.</summary>
        public int CapitalOwner(int cell)
        {
            foreach (WorldPlayer p in Players) if (p.Capital == cell) return p.Id;
            return -1;
        }

        public int TruceLeftMs(int player) => (int)System.Math.Max(0L, Players[player].TruceUntilMs - TimeMs);

        /// <summary>Why a player can't take a cell (null: their attack may send).</summary>
        public string CanAttack(int player, int cell)
        {
            if (cell < 0 || !Map.Holdable(cell)) return "this land can't be held";
            int owner = Owner[cell];
            if (owner == player) return "it is yours";
            if (Allies(player, owner)) return "it is your ally's";
            if (PvE && owner >= 0 && Human(owner)) return "in this world nobody attacks a player's land";
            int capOwner = CapitalOwner(cell);
            if (capOwner >= 0)
            {
                if (TruceLeftMs(capOwner) > 0) return $"under truce for {TruceLeftMs(capOwner) / 1000} s";
                if (!HoldsNear(player, cell, 2)) return "hold land touching its ground first";
                return null;
            }
            if (Protected(cell)) return "a capital's ground falls with its capital";
            if (Players[player].Tiles == 0) return null;           // the foothold: anywhere
            var camp = CampAt(cell);                               // a camp: its own reach holds
            if (camp != null)
            {
                if (!FriendlyNear(player, camp.Cell, 2)) return "not next to your land or an ally's";
                return null;
            }
            if (!BordersFriendly(player, cell)) return "not next to your land or an ally's";
            return null;
        }

        /// <summary>True if a neighbour of `cell` is the player's (or an ally's)
        ///  — the foothold rule, shared with the contest check.</summary>
        public bool BordersFriendly(int player, int cell)
        {
            for (int i = 0; i < 6; i++)
            {
                int n = Map.Neighbor(cell, i);
                if (n >= 0 && Owner[n] >= 0 && (Owner[n] == player || Allies(player, Owner[n]))) return true;
            }
            return false;
        }

        /// <summary>True if any land in radius of `cell` is the player's (or an
        ///  ally's) — the camp rule.</summary>
        public bool FriendlyNear(int player, int cell, int radius)
        {
            var cells = new System.Collections.Generic.List<int>();
            Map.Around(cell, radius, cells);
            foreach (int c in cells)
                if (Owner[c] >= 0 && (Owner[c] == player || Allies(player, Owner[c]))) return true;
            return false;
        }

        /// <summary>Same non-zero team: their lands, seats and troops are theirs — no
        ///  attacks, their land counts as ours.</summary>
        public bool Allies(int a, int b)
            => a != b && a >= 0 && b >= 0 && a < Players.Count && b < Players.Count
            && Players[a].Team != 0 && Players[a].Team == Players[b].Team;

        private bool HoldsNear(int player, int cell, int radius)
        {
            var cells = new System.Collections.Generic.List<int>();
            Map.Around(cell, radius, cells);
            foreach (int c in cells) if (Owner[c] == player) return true;
            return false;
        }

        /// <summary>Power a player's capital can put in the field right now.</summary>
        public long CapitalStrength(int player)
        {
            WorldPlayer p = Players[player];
            long sum = Garrisons.Power(Scenarios.Troops(GuardOf(player), 1, 5));
            foreach (WorldArmy a in Armies)
                if (a.Owner == player && a.Cell == p.Capital && !a.Marching && a.BattleId == 0)
                    sum += a.Power;
            return sum;
        }

        /// <summary>Everything standing around a player's capital — connected,
        ///  ready, on the same ring set TownCells uses — as town layout data.</summary>
        public System.Collections.Generic.List<(Hex pos, int type, int level)> TownLayout(int capital)
        {
            var list = new System.Collections.Generic.List<(Hex, int, int)>();
            if (capital < 0 || Buildings == null) return list;
            int owner = Owner[capital];
            Hex ch = Map.HexOf(capital);
            var near = new System.Collections.Generic.List<int>();
            Map.Around(capital, TownReach, near);        // same radius as TownCells
            near.Sort();                         // same order as well: the client builds
                                                 // the town from this list
            foreach (int c in near)
            {
                if (c == capital || Owner[c] != owner || Buildings[c].Type == 0 || !Ready(c)) continue;
                Hex d = Map.HexOf(c) - ch;
                list.Add((new Hex((d.Q + d.R) * 5, -d.R * 5), Buildings[c].Type, Buildings[c].Level));
            }
            return list;
        }


        public System.Collections.Generic.List<int> TownCells(int capital)
        {
            var list = new System.Collections.Generic.List<int>();
            if (capital < 0 || Buildings == null) return list;
            int owner = Owner[capital];
            var near = new System.Collections.Generic.List<int>();
            Map.Around(capital, TownReach, near);
            near.Sort();
            foreach (int c in near)
                if (c != capital && Owner[c] == owner && Buildings[c].Type != 0 && Ready(c))
                    list.Add(c);
            return list;
        }

        /// <summary>Places standing fighters on successive rings, centre out, on
        ///  the first free cells of each ring.</summary>
        private static void PlaceRound(Battle battle, System.Collections.Generic.List<(Army army, PawnDef def)> standing, int firstRing)
        {
            HexGrid g = battle.Grid;
            int i = 0;
            for (int ring = firstRing; ring <= g.Radius && i < standing.Count; ring++)
                for (int c = 0; c < g.Count && i < standing.Count; c++)
                    if (Hex.Distance(g.Cells[c], new Hex(0, 0)) == ring && battle.OccupantOf(c) == -1)
                    {
                        (Army s, PawnDef d) = standing[i++];
                        battle.Place(s, d, c);
                    }
        }

        /// <summary>A capital falls: what its holder held passes to the conqueror,
        ///  their armies at rest are gone, and a fresh place is found for them.</summary>
        private void FallCapital(int victim, int conqueror)
        {
            WorldPlayer v = Players[victim];
            WorldPlayer k = Players[conqueror];
            int cap = v.Capital;
            FallenCapitals.Add(cap);
            if (Buildings != null && Buildings[cap].Type == Hall)
                SetBuilding(cap, default(Building));
            CapitalsTaken++;
            GiveXp(conqueror, PlayerLevels.CapitalTaken, "a capital taken");              // the conquest's own payout
            v.Capital = -1;
            AddVision(v, cap, VisionCapital, -1);
            TakeTown(victim, conqueror);
            for (int i = 0; i < Owner.Length; i++)                  // their town passes with them
                if (Owner[i] == victim) Take(k, i);
            for (int i = Armies.Count - 1; i >= 0; i--)             // their armies are gone
            {
                WorldArmy a = Armies[i];
                if (a.Owner == victim && a.BattleId == 0)
                {
                    AddVision(v, a.Cell, VisionArmy, -1);
                    Armies.RemoveAt(i);
                }
            }
            Spoils(victim, conqueror);                              // what was theirs
            ClearPolicies(victim);                                  // and what only their head did
            int site = FreshSite(cap);
            if (site >= 0) PlaceCapital(v, site);
            Reports.Add(new BattleReport
            {
                Cell = cap, WinnerPlayer = conqueror, Taken = true, Capital = true,
                Players = new[] { victim, conqueror },
                Text = k.Name + " took the capital of " + v.Name
                     + (site >= 0 ? $"; {v.Name} starts again elsewhere" : ""),
            });
        }

        /// <summary>What a conqueror gets of the fallen capital: a cut of
        ///  its stores, and weapons by the conqueror's policy.</summary>
        private void Spoils(int victim, int conqueror)
        {
            Realm kr = RealmOf(conqueror);
            if (kr == null) return;                   // nothing to loot among strangers
            Realm vr = RealmOf(victim);
            int cut = PolicyValue(conqueror, Policies.Plunderer);      // % of the fallen kingdom's stores
            if (cut > 0 && vr != null)
            {
                long cap = StorageOf(kr) * 1000L;
                for (int r = 0; r < Res.Count; r++)
                {
                    long take = vr.Stock[r] * cut / 100;
                    if (Res.Capped(r)) take = System.Math.Max(0, System.Math.Min(take, cap - kr.Stock[r]));
                    kr.Stock[r] += take;
                    vr.Stock[r] -= take;
                }
            }
            int weapons = PolicyValue(conqueror, Policies.Opportunist);
            if (weapons > 0)
            {
                kr.Stock[Res.Gold] += 100L * kr.Era * weapons * 1000L;
                GiveWeapons(conqueror, weapons);
            }
        }

        /// <summary>A site for a fallen people: 25+ hops from the
        ///  capital that fell, on an empty stretch, picked at random among the
        ///  nearest to the centre.</summary>
        private int FreshSite(int oldCapital)
        {
            var wide = PvE ? Sites(oldCapital, 20, 12) : new System.Collections.Generic.List<(int Distance, int Cell)>();
            if (wide.Count == 0) wide = Sites(oldCapital, 10, 6);
            if (wide.Count == 0) return -1;
            wide.Sort((a, b) => a.Distance != b.Distance ? a.Distance.CompareTo(b.Distance) : a.Cell.CompareTo(b.Cell));
            return wide[Rand(System.Math.Min(64, wide.Count))].Cell;
        }

        /// <summary>Good seats far from every capital, from 10 to 150 hops from the
        ///  centre, none within 25 of the fallen capital's cell; `apart` is how far
        ///  the sites keep from the capitals.</summary>
        private System.Collections.Generic.List<(int Distance, int Cell)> Sites(int oldCapital, int apart, int clearRadius)
        {
            var sites = new System.Collections.Generic.List<(int Distance, int Cell)>();
            for (int c = 0; c < Map.Count; c++)
            {
                int dC = Map.Distance(c, Centre);
                if (dC < 10 || dC > 150) continue;
                if (oldCapital >= 0 && Map.Distance(c, oldCapital) < 25) continue;
                if (!GoodSeat(c)) continue;
                bool far = true;
                foreach (WorldPlayer q in Players)
                    if (q.Capital >= 0 && Map.Distance(q.Capital, c) < apart) { far = false; break; }
                if (far && NobodyWithin(c, clearRadius)) sites.Add((dC, c));
            }
            return sites;
        }

        /// <summary>Ground a capital can stand on: free land that can be held, with no camp,
        ///  story garrison or battle on it and no camp near.</summary>
        private bool GoodSeat(int cell)
            => Map.Holdable(cell) && Owner[cell] < 0 && CampAt(cell) == null && !StoryGarrisons.ContainsKey(cell)
            && BattleAt(cell) == null && FarFromCamps(cell);

        private bool NobodyWithin(int cell, int radius)
        {
            var cells = new System.Collections.Generic.List<int>();
            Map.Around(cell, radius, cells);
            foreach (int c in cells) if (Owner[c] >= 0) return false;
            return true;
        }

        /// <summary>Hands a cell to a player (the battle the client won; capitals
        ///  come by settling).</summary>
        public void Grant(int player, int cell) => Take(Players[player], cell);

        public WorldArmy Raise(int player, int soldiers, HeroLoadout hero = null)
            => NewArmy(Players[player], soldiers, hero);
        public static int ClinicBeds(int level)
        { if (level <= 0) return 0; return 50 + ((System.Math.Min(20, level) - 1) * 50 + 19) / 38 * 10; }

        public static int ClinicHeavy(int level)
        { return 30 - ((System.Math.Max(1, System.Math.Min(20, level)) - 1) * 40 + 19) / 38; }

        public static int JobDeath(int level)
        { return 20 - (System.Math.Max(1, System.Math.Min(10, level)) - 1) * 15 / 9; }

        /// <summary>Your best ready Clinic's level — the whole of your care.</summary>
        public int ClinicLevel(int player)
        {
            int best = 0;
            if (Buildings == null) return 0;
            foreach (int c in buildingCells)
                if (Owner[c] == player && Buildings[c].Type == Clinic && Ready(c))
                    best = System.Math.Max(best, System.Math.Max(1, Buildings[c].Level));
            return best;
        }

        /// <summary>A level-indexed value read at your best ready Clinic's level.</summary>
        private int ClinicsSum(int player, int[] byLevel)
        {
            int best = BestSpecial(player, Clinic);
            return best == 0 ? 0 : byLevel[System.Math.Min(byLevel.Length - 1, best)];
        }

        /// <summary>How many wounded troops can wait: the best Clinic's beds.</summary>
        public int ClinicRoom(int player)
        { return ClinicBeds(BestSpecial(player, Clinic)); }
        /// <summary>How many troops the healer works on at once: 10 with a Clinic,
        ///  plus what policies add.</summary>
        public int HealPlaces(int player)
        { return ClinicLevel(player) == 0 ? 0 : 10 + PolicyValue(player, Policies.ProsperousHub); }

        /// <summary>A wound's price, growing with the unit's level.</summary>
        public static int[] HealCost(PawnDef u)
        { int l = System.Math.Max(0, u != null ? u.Level : 0); return Res.Of(10 + 10 * l, 0, 0, 5 + 5 * l); }
        /// <summary>A wound's time: 20 + 10 per level, less your Clinic's discount.</summary>
        public int HealSeconds(int player, PawnDef u)
        {
            int s = 20 + 10 * System.Math.Max(0, u != null ? u.Level : 0);
            int d = DrillDiscount(ClinicLevel(player)) + PolicyValue(player, Policies.HealersTouch);
            return System.Math.Max(1, s * (100 - System.Math.Min(90, d)) / 100);
        }

        /// <summary>One dead fighter of THIS player: maybe their casualty — light
        ///  (the wound), heavy (straight to a lower rank), or dead.
        ///  No room, no care: else dead.</summary>
        private int WoundRoll(int player, Fighter f)
        {
            Realm r = RealmOf(player);
            if (r == null || f.Hero != null || IsWild(player) || ClinicLevel(player) == 0) return 0;
            if (r.Wounded.Count >= ClinicRoom(player)) return 0;
            PawnDef u = SoldierLines.OnFoot(f.Unit ?? f.Def);            // a horse is mounted, not wounded — the man who stood here went down
            u = PawnTable.Get(u.Id, u.Level) ?? u;              // re-resolved
            int roll = Rand(100);
            bool jobs = u.Level >= 1;
            int death = jobs ? JobDeath(u.Level) : 60;
            int heavy = jobs ? ClinicHeavy(ClinicLevel(player)) : 0;
            int lightUntil = 100 - heavy - death;
            if (roll >= lightUntil + heavy) return 0;                        // dead
            var w = new WoundedUnit { Unit = u, Xp = f.Xp };
            if (roll >= lightUntil)                                          // heavy: a rank down
            {
                int to = System.Math.Max(1, u.Level - 1);
                if (Jobs.NewScale(u.Id) && !Jobs.IsJob(u.Id)) to = System.Math.Max(0, u.Level - 1);
                w.Unit = PawnTable.Get(u.Id, to) ?? u;
                w.Xp = Jobs.XpTo[System.Math.Max(0, System.Math.Min(Jobs.MaxLevel, to))];
                w.Heavy = true;
            }
            r.Wounded.Add(w);
            return w.Heavy ? 2 : 1;
        }

        /// <summary>The finished battle's casualty line: how many of the sides with a
        ///  Clinic were wounded (light, heavy) and how many died; null when no side
        ///  has a Clinic.</summary>
        internal string ClinicAfterBattle(WorldBattle wb)
        {
            int light = 0, heavy = 0, dead = 0;
            bool any = false;
            foreach (var kv in wb.Sides)
            {
                WorldArmy a = kv.Value;
                if (a.Owner < 0 || a.Owner >= Players.Count || ClinicLevel(a.Owner) == 0) continue;
                any = true;
                foreach (Fighter f in wb.Battle.Fighters)
                {
                    if (f.Army != kv.Key || !f.Dead || f.Hero != null || f.IsDoor || f.IsTower) continue;
                    int k = WoundRoll(a.Owner, f);
                    if (k == 1) light++; else if (k == 2) heavy++; else dead++;
                }
            }
            return any ? $"Clinic: {light + heavy} wounded ({light} light, {heavy} heavy), {dead} dead" : null;
        }

        /// <summary>Puts a wounded troop in for treatment: into an army AT HOME, or
        ///  into a NEW one (armyId -1) — one place in the queue.</summary>
        public string Heal(int player, int index, int armyId)
        {
            Realm r = RealmOf(player);
            if (r == null) return "no realm";
            if (ClinicLevel(player) == 0) return "build a Clinic first";
            if (index < 0 || index >= r.Wounded.Count) return "no such wounded unit";
            if (r.HealQueue.Count >= HealPlaces(player))
                return $"the heal queue is full ({HealPlaces(player)})";
            if (armyId == -1)
            {
                if (!HealRoom(player))
                    return $"no troop at home has room and you have {MaxArmiesOf(player)} troops already: "
                        + "bring a troop home with room, or grow your hall";
            }
            else
            {
                WorldArmy a = Armies.Find(x => x.Id == armyId);
                if (a == null || a.Owner != player) return "not your troop";
                // At HOME — where the rest is: return the troop first.
                if (a.Marching || a.BattleId != 0 || a.Cell != Players[player].Capital)
                    return "the troop must be at home in your capital";
                int inFlight = 0;                                     // queued heals for this
                foreach (HealJob q in r.HealQueue)                    // troop count too
                    if (q.Army == armyId) inFlight++;
                if (a.Troops.Count + inFlight >= MaxUnits)
                    return $"that troop is full ({MaxUnits} units)";
            }
            WoundedUnit w = r.Wounded[index];
            int[] cost = HealCost(w.Unit);
            if (UseFree(player, Policies.SaintsMercy))   // the treatment, free
                cost = new int[cost.Length];
            else
            {
                string afford = Afford(r, cost);
                if (afford != null) return afford;
                Pay(r, cost);
            }
            r.Wounded.RemoveAt(index);
            r.HealQueue.Add(new HealJob { Unit = w, Army = armyId, Paid = cost });
            if (r.HealQueue.Count == 1)
                r.HealReadyMs = TimeMs + HealSeconds(player, w.Unit) * 1000;
            return null;
        }

        /// <summary>True if the troops at home have more room than the heal queue
        ///  will take up, or a fresh raise would fit.</summary>
        public bool HealRoom(int player)
        {
            Realm r = RealmOf(player);
            int cap = Players[player].Capital;
            int mine = 0, free = 0;
            foreach (WorldArmy a in Armies)
                if (a.Owner == player)
                {
                    mine++;
                    if (a.Cell == cap && !a.Marching && a.BattleId == 0)
                        free += MaxUnits - a.Troops.Count;
                }
            int queued = r != null ? r.HealQueue.Count : 0;
            return free > queued || mine < MaxArmiesOf(player);
        }

        /// <summary>Takes a job out of the queue: its paid care back, its man back to
        ///  the wounded.</summary>
        public string CancelHeal(int player, int index)
        {
            Realm r = RealmOf(player);
            if (r == null || index < 0 || index >= r.HealQueue.Count) return "no such heal";
            HealJob j = r.HealQueue[index];
            r.HealQueue.RemoveAt(index);
            for (int i = 0; i < j.Paid.Length; i++) r.Stock[i] += j.Paid[i] * 1000L;
            r.Wounded.Add(j.Unit);
            if (index == 0)
                r.HealReadyMs = r.HealQueue.Count > 0
                    ? TimeMs + HealSeconds(player, r.HealQueue[0].Unit.Unit) * 1000
                    : 0L;
            return null;
        }

        /// <summary>Lets a wounded unit go: it leaves the Clinic's list.</summary>
        public string QuitWounded(int player, int index)
        {
            Realm r = RealmOf(player);
            if (r == null || index < 0 || index >= r.Wounded.Count) return "no such wounded unit";
            r.Wounded.RemoveAt(index);
            return null;
        }

        /// <summary>The healer's queue: the unit at its head, once healed, rejoins the troop
        ///  it was put in for while that troop is at home with room, else a troop at home
        ///  with room, else a new one; with none of these it waits.</summary>
        private void TickHeal(int player, Realm r)
        {
            if (r.HealQueue.Count == 0 || TimeMs < r.HealReadyMs) return;
            HealJob j = r.HealQueue[0];
            WorldArmy to = ArmyOf(player, j.Army);
            if (to == null || !AtHome(to) || to.Troops.Count >= MaxUnits)
                to = Armies.Find(a => a.Owner == player && AtHome(a) && a.Troops.Count < MaxUnits);
            if (to == null)
            {
                if (Players[player].Capital < 0 || Armies.FindAll(a => a.Owner == player).Count >= MaxArmiesOf(player)) return;
                to = NewArmy(Players[player], 0, null);
            }
            to.Troops.Add(j.Unit.Unit);
            to.Slots = null;
            SetXp(to, to.Troops.Count - 1, j.Unit.Xp);
            FitHealth(to);
            r.HealQueue.RemoveAt(0);
            r.HealReadyMs = r.HealQueue.Count > 0
                ? TimeMs + HealSeconds(player, r.HealQueue[0].Unit.Unit) * 1000
                : 0L;
        }

        /// <summary>The Clinic's save: each realm's wounded, its heal queue and the queue's timer.</summary>
        private void WriteClinic(System.IO.BinaryWriter w)
        {
            foreach (Realm r in Realms) if (r != null)
            {
                w.Write(r.Wounded.Count);
                foreach (WoundedUnit u in r.Wounded) { WriteDef(w, u.Unit); w.Write(u.Xp); w.Write(u.Heavy); }
                w.Write(r.HealQueue.Count);
                foreach (HealJob j in r.HealQueue)
                {
                    WriteDef(w, j.Unit.Unit); w.Write(j.Unit.Xp); w.Write(j.Unit.Heavy);
                    w.Write(j.Army); IntArray(w, j.Paid);
                }
                w.Write(r.HealReadyMs);
            }
        }

        /// <summary>Read in the order WriteClinic writes.</summary>
        private void ReadClinic(System.IO.BinaryReader rd)
        {
            foreach (Realm r in Realms) if (r != null)
            {
                int n = rd.ReadInt32();
                for (int i = 0; i < n; i++) r.Wounded.Add(new WoundedUnit { Unit = ReadDef(rd), Xp = rd.ReadInt32(), Heavy = rd.ReadBoolean() });
                n = rd.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    var u = new WoundedUnit { Unit = ReadDef(rd), Xp = rd.ReadInt32(), Heavy = rd.ReadBoolean() };
                    r.HealQueue.Add(new HealJob { Unit = u, Army = rd.ReadInt32(), Paid = ReadIntArray(rd) ?? new int[0] });
                }
                r.HealReadyMs = ReadTime(rd);
            }
        }
    }
}
