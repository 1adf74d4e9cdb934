using System.Collections.Generic;

namespace Ixtera.Sim
{
    public sealed partial class World
    {
        /// <summary>
        /// Moves one unit from a troop into another of the player's troops on the same cell, or into a
        /// new troop when <paramref name="toArmy"/> is negative. The unit keeps its wounds, its experience,
        /// its second weapon and its gear. Moving the last unit away dissolves the troop. Refused while
        /// either troop is marching or in a battle. Returns null on success, else the reason.
        /// </summary>
        public string MoveUnit(int player, int fromArmy, int unit, int toArmy)
        {
            WorldArmy a = ArmyOf(player, fromArmy);
            if (a == null)
            {
                return "not your troop";
            }
            if (a.Marching || a.BattleId != 0)
            {
                return "the troop is busy";
            }
            if (unit < 0 || unit >= a.Troops.Count)
            {
                return "no such unit";
            }
            WorldArmy b;
            if (toArmy < 0)
            {
                int n = 0;
                foreach (WorldArmy x in Armies)
                {
                    if (x.Owner == player)
                    {
                        n++;
                    }
                }
                // Every troop the player owns counts toward the cap, wherever it stands.
                if (n >= MaxArmiesOf(player))
                {
                    return "you keep " + MaxArmiesOf(player) + " troops at most: grow your hall for more";
                }
                b = new WorldArmy { Id = nextArmyId++, Owner = player, Cell = a.Cell };
                Armies.Add(b);
                // the new troop starts scouting from where its unit stands
                AddVision(Players[player], b.Cell, VisionArmy, 1);
            }
            else
            {
                b = ArmyOf(player, toArmy);
                if (b == null || b == a)
                {
                    return "no such troop";
                }
                if (b.Cell != a.Cell || b.Marching || b.BattleId != 0)
                {
                    return "the troops must stand together";
                }
                // Twelve units is the hard cap for a troop that receives a unit.
                if (b.Troops.Count >= MaxUnits)
                {
                    return "a troop holds 12 units";
                }
            }

            // carry the unit with what it is: how hurt, how experienced, how it rides and bears arms
            int hp = HealthOf(a, unit);
            // The commander is looked up before the unit leaves, because removing it shifts the
            // indices. When the moved unit is itself the captain, null is kept instead.
            PawnDef commander = CaptainOf(a) >= 0 && CaptainOf(a) != unit ? a.Troops[CaptainOf(a)] : null;
            b.Troops.Add(a.Troops[unit]);
            if (hp < FullHealth || b.Health != null)
            {
                if (b.Health == null)
                {
                    b.Health = new List<short>();
                }
                // Pad b's Health list up to the new unit's index first, so the appended value
                // lands at index Troops.Count - 1 and not on an earlier unit.
                FitHealthTo(b, b.Troops.Count - 1);
                b.Health.Add((short)hp);
                FitHealth(b);
            }
            int xp = XpOf(a, unit);
            if (a.Xp != null || b.Xp != null)
            {
                if (b.Xp == null)
                {
                    b.Xp = new List<int>();
                }
                // A missing Xp entry is filled with what XpOf reports for that index, so units
                // that had no list keep their value once b starts keeping one.
                while (b.Xp.Count < b.Troops.Count - 1)
                {
                    b.Xp.Add(XpOf(b, b.Xp.Count));
                }
                b.Xp.Add(xp);
            }
            // From here on, the indices in a shift down by one, so every per-unit list of a (Xp,
            // Health, Second, gear, ExclusiveUnit) has to drop the same index to stay aligned with
            // Troops.
            a.Troops.RemoveAt(unit);
            if (a.Xp != null && unit < a.Xp.Count)
            {
                a.Xp.RemoveAt(unit);
            }
            // This is called after Troops and Xp have shifted, but it still passes the old index
            // unit together with the new index in b.
            DrillMoved(player, a.Id, unit, b.Id, b.Troops.Count - 1);
            if (a.Health != null && unit < a.Health.Count)
            {
                a.Health.RemoveAt(unit);
                FitHealth(a);
            }
            // The second weapon is read from a before its entry is removed. A zero with no list on
            // b adds nothing.
            int sec = SecondOf(a, unit);
            if (a.Second != null && unit < a.Second.Count)
            {
                a.Second.RemoveAt(unit);
                FitSecond(a);
            }
            if (sec != 0 || b.Second != null)
            {
                if (b.Second == null)
                {
                    b.Second = new List<int>();
                }
                // Units already in b that had no entry get 0, which is read as no second weapon.
                while (b.Second.Count < b.Troops.Count - 1)
                {
                    b.Second.Add(0);
                }
                b.Second.Add(sec);
                FitSecond(b);
            }
            MoveGear(a, unit, b);
            // The exclusive slot follows its unit. Moving that unit clears it, and moving an
            // earlier unit shifts it down by one.
            if (a.ExclusiveUnit == unit)
            {
                a.ExclusiveUnit = -1;
            }
            else if (a.ExclusiveUnit > unit)
            {
                a.ExclusiveUnit--;
            }
            if (a.Hero == null)
            {
                KeepCaptain(a, commander);
            }
            // Stored slots, places and defence posts are indexed by unit, so after the move both
            // troops fall back to derived placement.
            a.Slots = null;
            b.Slots = null;
            a.Places = null;
            b.Places = null;
            a.DefendPlaces = null;
            b.DefendPlaces = null;
            // An empty troop is dissolved, and the vision it added on its cell is taken back with
            // the opposite sign.
            if (a.Size == 0)
            {
                AddVision(Players[player], a.Cell, VisionArmy, -1);
                Armies.Remove(a);
            }
            return null;
        }

        /// <summary>The unit kinds the realm's forge can make: its blueprints that are units, sorted, then the
        /// troops of every researched tech except commanders.</summary>
        public List<int> Forgeable(int player)
        {
            List<int> list = new();
            Realm r = RealmOf(player);
            if (r == null || SmithLevel(player) == 0)
            {
                return list;
            }
            List<int> known = new List<int>(r.Blueprints);
            known.Sort();
            foreach (int bp in known)
            {
                if (!GearTable.IsGear(bp) && PawnTable.Get(bp, 1) != null)
                {
                    list.Add(bp);
                }
            }
            foreach (TechDef d in TechDefs)
            {
                if (HasTech(player, d.Id))
                {
                    for (int i = 1; i < d.Troops.Length; i += 2)
                    {
                        if (PawnTable.Get(d.Troops[i], 1)?.Type == PawnType.Hero)
                        {
                            continue;
                        }
                        if (!list.Contains(d.Troops[i]))
                        {
                            list.Add(d.Troops[i]);
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>The gear pieces the realm's forge can make, in the gear table's order.</summary>
        public List<int> ForgeableGear(int player)
        {
            List<int> list = new();
            Realm r = RealmOf(player);
            if (r == null || SmithLevel(player) == 0)
            {
                return list;
            }
            foreach (GearDef g in GearTable.All)
            {
                if (r.Blueprints.Contains(g.Id))
                {
                    list.Add(g.Id);
                }
            }
            return list;
        }

        /// <summary>What forging one piece of a kind costs, by its tier and era. Paid up front.</summary>
        public static int[] ForgeCost(int kind)
        {
            // what the item is, not what age it was found: its tier rides the kind number, an older era raises it
            int forgeTier = kind % 100 >= 5 ? 3 : kind % 100 >= 3 ? 2 : 1;
            int era = KindEra(kind);
            if (era > 1)
            {
                forgeTier = System.Math.Max(forgeTier, era);
            }
            int[] c = new int[8];
            c[Res.Wood] = 15 * forgeTier;
            c[Res.Stone] = 10 * forgeTier;
            c[Res.Gold] = 8 * forgeTier;
            c[Res.Iron] = era >= 2 ? 3 * era : 0;
            c[Res.Oil] = era >= 4 ? 2 : 0;
            c[Res.Crystal] = era >= 5 ? 1 : 0;
            int[] cost = Res.Of(c);
            // Only kinds of era 2 and up add a charge in slot 9, equal to the tier.
            if (era >= 2)
            {
                cost[Res.Steel] = forgeTier;
            }
            return cost;
        }

        /// <summary>
        /// The same tier rule times the era, with at least 1. For example, a kind ending in 05 in
        /// era 1 takes 6*3*1 = 18.
        /// </summary>
        public static int ForgeSeconds(int kind) { return 6 * (kind % 100 >= 5 ? 3 : kind % 100 >= 3 ? 2 : 1) * System.Math.Max(1, KindEra(kind)); }
        public static bool FreeWeapon(int kind) { return System.Array.IndexOf(RecruitKinds, kind) >= 0; }
        public int InStore(int player, int kind)
        {
            Realm r = RealmOf(player);
            return r == null || !r.Armoury.TryGetValue(kind, out int n) ? 0 : n;
        }

        /// <summary>Queues pieces of a kind at the Blacksmith. Free forges the player has left cover part of the
        /// count; the rest is paid up front.</summary>
        public string Forge(int player, int kind, int count)
        {
            Realm r = RealmOf(player);
            if (r == null)
            {
                return "no realm";
            }
            bool g = GearTable.IsGear(kind);
            if (SmithLevel(player) == 0)
            {
                return "build a Blacksmith first";
            }
            if (g ? !r.Blueprints.Contains(kind) : !Forgeable(player).Contains(kind))
            {
                return "pick its blueprint in a Blacksmith slot first";
            }
            if (r.Forging.Count >= 10)
            {
                return string.Format("the forge's queue is full ({0})", 10);
            }
            // The count is clamped to at least 1 and at most the room left in a queue of 10. For
            // example, with 7 queued and 5 asked, 3 are queued.
            count = System.Math.Max(1, System.Math.Min(10 - r.Forging.Count, count));
            // Free forges pay for pieces first and only the rest is charged. For example, with
            // count 3 and one free forge, the cost is multiplied by 2. When every piece is free,
            // the cost becomes all zeros.
            int freeLeft = System.Math.Min(count, FreeLeft(player, Policies.ThoroughlyTempered));
            int[] cost = g ? GearTable.Cost(GearTable.Get(kind)) : ForgeCost(kind);
            for (int i = 0; i < Res.Count; i++)
            {
                cost[i] *= count - freeLeft;
            }
            // Nothing is paid and no free forge is used unless the whole charge can be afforded.
            string bad = Afford(r, cost);
            if (bad != null)
            {
                return bad;
            }
            Pay(r, cost);
            for (int i = 0; i < freeLeft; i++)
            {
                UseFree(player, Policies.ThoroughlyTempered);
            }
            // The timer starts only when the queue was empty. Otherwise TickForge restarts it as
            // each earlier piece finishes.
            if (r.Forging.Count == 0)
            {
                r.ForgeReadyMs = TimeMs + ForgeMs(player, kind);
            }
            for (int i = 0; i < count; i++)
            {
                r.Forging.Enqueue(kind);
            }
            return null;
        }

        /// <summary>Arm a unit from the armoury, giving its old weapon back. Weapons are pieces now, so any
        /// kind but 0 is refused with a pointer to the unit's weapon slots.</summary>
        public string Equip(int player, int armyId, int unit, int kind)
        {
            WorldArmy a = ArmyOf(player, armyId);
            Realm r = RealmOf(player);
            if (a == null || r == null)
            {
                return "not your troop";
            }
            if (kind != 0)
            {
                return "weapons are pieces now: put one in the unit's Weapon 1 or Weapon 2";
            }
            if (!OnOwnLand(a))
            {
                return "weapons are changed on your own land, out of battle";
            }
            if (unit < 0 || unit >= a.Troops.Count)
            {
                return "no such unit";
            }
            PawnDef now = a.Troops[unit];
            if (Jobs.InLines(now.Id))
            {
                return "its weapon comes with its job: train it at the Drill Ground, or give it a second weapon";
            }
            PawnDef want = PawnTable.Get(kind, 1);
            if (want == null || want.Type != now.Type || want.Type == PawnType.Hero)
            {
                return "not a weapon for this unit";
            }
            if (kind == now.Id)
            {
                return "it carries that already";
            }
            // the free recruits' weapons have no stock, so arming with one takes none and returning one gives none
            if (!FreeWeapon(kind) && InStore(player, kind) <= 0)
            {
                return "none in the armoury: forge one at the Blacksmith";
            }
            if (!FreeWeapon(kind))
            {
                r.Armoury[kind]--;
            }
            // The old weapon is returned to stock unless it is a free kind, and an entry is
            // created when the kind had none.
            if (!FreeWeapon(now.Id))
            {
                int back = r.Armoury.TryGetValue(now.Id, out int n) ? n : 0;
                r.Armoury[now.Id] = back + 1;
            }
            // riding is carried over onto the new weapon, not thrown away
            PawnDef top = PawnTable.Top(kind, now.Level);
            if (now.Mounted)
            {
                if (SoldierLines.CanRide(top))
                {
                    top = SoldierLines.Mounted(top);
                }
                else
                {
                    r.Horses++; // a weapon that will not hold a horse gives the horse back, not the weapon
                }
            }
            a.Troops[unit] = top;
            return null;
        }

        /// <summary>Moves finished pieces from the forge queue into the armoury; an exclusive goes to its own block.</summary>
        private void TickForge(int player, Realm r)
        {
            // Several pieces can finish in one tick when time has run past more than one ready
            // mark. Each next piece is timed from now, not from when the last one was due.
            while (r.Forging.Count > 0 && TimeMs >= r.ForgeReadyMs)
            {
                int kind = r.Forging.Dequeue();
                // Kinds from ExclusiveForge up to below 80100 are exclusives and go to their own
                // block, offset back by ExclusiveForge.
                if (kind >= ExclusiveForge && kind < ExclusiveForge + 100)
                {
                    // an exclusive goes to its own block
                    ForgedExclusive(r, kind - ExclusiveForge);
                }
                else
                {
                    r.Armoury.TryGetValue(kind, out int have);
                    int gift = PolicyValue(player, Policies.Rekindled);
                    // policy 1015: a chance that one batch turns out a second piece
                    r.Armoury[kind] = have + (gift > 0 && Rand(100) < gift ? 2 : 1);
                }
                if (r.Forging.Count > 0)
                {
                    r.ForgeReadyMs = TimeMs + ForgeMs(player, r.Forging.Peek());
                }
            }
        }

        /// <summary>A realm's Barn level (its best built Barn), for the client and the breeding pen.</summary>
        public int BarnLevel(int player)
        {
            int best = 0;
            foreach (int i in buildingCells)
            {
                if (Owner[i] == player && Buildings[i].Type == Barn && Ready(i))
                {
                    best = System.Math.Max(best, Buildings[i].Level);
                }
            }
            return best;
        }

        /// <summary>How many horses the Barns hold, by the realm's best Barn.</summary>
        public int StableRoom(int player) { return StablesAt(BestSpecial(player, Barn)); }

        /// <summary>Ride or train-down: put horses on a troop's units, or take them off.</summary>
        /// <param name="unit">-1 for the whole troop, else one unit</param>
        public string Saddle(int player, int armyId, int unit, bool on, int quality = -1)
        {
            WorldArmy a = ArmyOf(player, armyId);
            Realm r = RealmOf(player);
            if (a == null || r == null)
            {
                return "not your troop";
            }
            if (!OnOwnLand(a))
            {
                return "horses are saddled on your own land, out of battle";
            }
            // With unit -1 the whole troop is covered, 0 through Count - 1. Otherwise only that
            // index is.
            int from = unit < 0 ? 0 : unit;
            int to = unit < 0 ? a.Troops.Count - 1 : unit;
            if (unit >= a.Troops.Count)
            {
                return "no such unit";
            }
            int worked = 0;
            for (int i = from; i <= to; i++)
            {
                PawnDef now = a.Troops[i];
                if (on && !now.Mounted && SoldierLines.CanRide(now))
                {
                    // A quality from 0 to 2 is used as asked. Otherwise the best stabled quality
                    // is taken: 0 first, then 1, then 2.
                    int q = quality >= 0 && quality <= 2 ? quality : StabledOf(r, 0) > 0 ? 0 : StabledOf(r, 1) > 0 ? 1 : 2;
                    if (!Unstable(r, q)) // no horse of that quality left: stop here
                    {
                        // Saddling stops at the first unit with no horse. When some units were
                        // already saddled, that counts as success.
                        if (worked > 0)
                        {
                            return null;
                        }
                        if (BarnLevel(player) == 0 && r.Horses == 0)
                        {
                            return "build a Barn to breed horses";
                        }
                        return r.Horses != 0 ? "no " + HorseNames[q] + " horses in the Barn" : "no horses in the Barn";
                    }
                    a.Troops[i] = SoldierLines.Mounted(now);
                    MarkHorse(a, i, q);
                    worked++;
                }
                else if (!on && now.Mounted)
                {
                    // A horse comes off with the quality it was marked with and goes back to the
                    // stable, and the mark is reset to 0.
                    Stable(r, HorseQOf(a, i));
                    a.Troops[i] = SoldierLines.OnFoot(now);
                    MarkHorse(a, i, 0);
                    worked++;
                }
            }
            if (worked == 0)
            {
                return on ? "none of them can ride, or all already do" : "nobody is riding";
            }
            return null;
        }

        // whether a card's hex lies on the attacker's side of the field0 zone, within the field's radius
        public bool CardGreen(int q, int r)
        {
            Hex f = ZoneTable.ToField(new Hex(q, r), true, 1, CardRadius);
            return Hex.Distance(f, new Hex(0, 0)) <= CardRadius && FormationZones.InZone(f, true, 1, CardRadius, ZoneTable.Open);
        }

        /// <summary>
        /// Shape the troop before it goes. "d:" followed by "q,r;q,r;..." sets the city's defence posts,
        /// one per unit (a bare "d:" clears them); "s:" sets a shape. Otherwise the formation is set, and
        /// in the Flat formation (1) slots lists one slot (0..14, rank * 5 + file) per unit. A place that
        /// is not known, and two units asking for one, is refused.
        /// </summary>
        public string SetFormation(int player, int armyId, int mode, string slots)
        {
            WorldArmy a = ArmyOf(player, armyId);
            if (a == null)
            {
                return "not your troop";
            }
            if (mode < 0 || mode >= FormNames.Length)
            {
                return "no such formation";
            }
            // a city's defence posts: a list must name a place for every unit of the troop
            if (slots != null && slots.StartsWith("d:"))
            {
                if (slots.Length == 2)
                {
                    a.DefendPlaces = null;
                    return null;
                }
                string[] parts = slots.Substring(2).Split(';');
                if (parts.Length != a.Troops.Count)
                {
                    return "every unit needs a place";
                }
                // The posts are stored flat as q0,r0,q1,r1 and so on, so unit i's post is at 2i
                // and 2i+1.
                short[] posts = new short[parts.Length * 2];
                HashSet<long> seen = new();
                for (int i = 0; i < parts.Length; i++)
                {
                    string[] hex = parts[i].Split(',');
                    if (hex.Length != 2 || !int.TryParse(hex[0], out int q) || !int.TryParse(hex[1], out int r) || System.Math.Abs(q) > 40 || System.Math.Abs(r) > 40)
                    {
                        return "no such place";
                    }
                    if (!seen.Add(ZoneTable.Key(q, r)))
                    {
                        return "two units can't share a place";
                    }
                    posts[i * 2] = (short)q;
                    posts[i * 2 + 1] = (short)r;
                }
                a.DefendPlaces = posts;
                return null;
            }
            if (slots != null && slots.StartsWith("s:"))
            {
                return SetShape(a, slots);
            }
            // Every change of formation drops the placement that was set by hand, even when the
            // mode is unchanged.
            a.Formation = (byte)mode;
            // These are cleared before the slot list is validated, so a refused slot list still
            // leaves the troop without its old slots.
            a.Slots = null;
            a.Places = null;
            a.HeroAt = null;
            if (mode == FormCustom && !string.IsNullOrEmpty(slots))
            {
                string[] p = slots.Split(',');
                // In Flat mode each unit needs a distinct slot from 0 to 14. A missing or
                // unparsable entry becomes -1, so the whole call is refused.
                byte[] s = new byte[a.Troops.Count];
                HashSet<int> seen = new();
                for (int i = 0; i < s.Length; i++)
                {
                    int sl;
                    if (!(i < p.Length && int.TryParse(p[i], out int given)))
                    {
                        sl = -1;
                    }
                    else
                    {
                        sl = given;
                    }
                    if (sl < 0 || sl >= 15 || !seen.Add(sl))
                    {
                        return "two units can't share a place";
                    }
                    s[i] = (byte)sl;
                }
                a.Slots = s;
            }
            return null;
        }

        /// <summary>The order units reinforce in, as a comma-separated list of numbers from 1 to 99; an empty order clears it.</summary>
        public string SetPriority(int player, int armyId, string order)
        {
            WorldArmy a = ArmyOf(player, armyId);
            if (a == null)
            {
                return "not your troop";
            }
            if (string.IsNullOrEmpty(order))
            {
                a.Priority = null;
                return null;
            }
            List<int> o = new();
            foreach (string part in order.Split(','))
            {
                // Numbers outside 1..99, repeats and unparsable parts are silently dropped. If
                // nothing is left, the order is cleared.
                if (int.TryParse(part, out int u) && u > 0 && u < 100 && !o.Contains(u))
                {
                    o.Add(u);
                }
            }
            a.Priority = o.Count > 0 ? o.ToArray() : null;
            return null;
        }

        /// <summary>Where each of the troop's units stands for its formation, as rank * 5 + file, rank 0 the front. The Flat formation uses the slots that were set; the others are derived from the units' types. Null when the troop has no formation or no units.</summary>
        public static byte[] SlotsOf(WorldArmy a)
        {
            if (a.Formation == FormNone || a.Troops.Count == 0)
            {
                return null;
            }
            // Hand-set slots are used only while their count still matches the units, which is why
            // MoveUnit nulls them.
            if (a.Formation == FormCustom && a.Slots != null && a.Slots.Length == a.Troops.Count)
            {
                return a.Slots;
            }
            // slot index = rank * 5 + file, rank 0 front; the files fill from the centre outwards
            int[] fileOrder = { 2, 1, 3, 0, 4 };
            List<int>[] rank = new List<int>[3];
            for (int i = 0; i < 3; i++)
            {
                rank[i] = new List<int>();
            }
            for (int i = 0; i < a.Troops.Count; i++)
            {
                int type = a.Troops[i].Type;
                int r;
                switch (a.Formation)
                {
                    case 3: // march: riders up front, cavalry, slingers and the commander at the back
                        r = a.Troops[i].Mounted ? 0 : type == PawnType.Sowar || type == PawnType.Archer || type == PawnType.Hero ? 2 : 1;
                        break;
                    case 4: // column: cavalry leading, the commander last
                        r = type == PawnType.Hero ? 2 : type == PawnType.Sowar ? 0 : 1;
                        break;
                    default: // line: pikemen in front, cavalry, slingers and the commander rearmost
                        r = type == PawnType.Pikeman ? 0 : type == PawnType.Sowar || type == PawnType.Archer || type == PawnType.Hero ? 2 : 1;
                        break;
                }
                rank[r].Add(i);
            }
            byte[] slots = new byte[a.Troops.Count];
            var taken = new bool[15];
            int[][] prefer = new int[][]
            {
                new int[] { 0, 1, 2 },
                new int[] { 1, 0, 2 },
                new int[] { 2, 1, 0 },
            };
            // The front and rear ranks are filled before the middle, so the middle rank takes what
            // is left over. Each rank first tries its own row and then the nearest others, as
            // listed in prefer.
            int[] order = { 0, 2, 1 };
            foreach (int r in order)
            {
                foreach (int i in rank[r])
                {
                    int pick = -1;
                    foreach (int pr in prefer[r])
                    {
                        foreach (int file in fileOrder)
                        {
                            if (!taken[pr * 5 + file])
                            {
                                pick = pr * 5 + file;
                                break;
                            }
                        }
                        if (pick >= 0)
                        {
                            break;
                        }
                    }
                    // With 15 slots and troops of 12 units or fewer, a free slot is always found.
                    taken[pick] = true;
                    slots[i] = (byte)pick;
                }
            }
            return slots;
        }

        /// <summary>Arrival doctrine, shared by tavern volunteers and relieving marches: the units the owner assigned take their posts, and the rest line up behind in march order.</summary>
        private void ArriveArmy(Battle b, Army army, WorldArmy a, int edge, int atMs, string field = null)
        {
            // a troop already due marches onto its own shape when it has one
            if (field != null && atMs <= b.TimeMs && ArriveShaped(b, army, a, edge, field))
            {
                return;
            }
            byte[] slots = SlotsOf(a);
            if (slots == null || atMs > b.TimeMs)
            {
                // no formation, or not due yet: the muster arrives in march order
                b.Arrive(army, a.Muster(), edge, atMs);
                return;
            }
            // the hero and every unit that finds no place in the formation arrive in march order
            List<PawnDef> left = new();
            if (a.Hero != null)
            {
                left.Add(Heroes.Get(a.Hero.HeroId));
            }
            for (int i = 0; i < a.Troops.Count; i++)
            {
                if (!b.PlaceFormed(army, a.Troops[i], edge, slots[i] / 5, slots[i] % 5, true))
                {
                    left.Add(a.Troops[i]);
                }
            }
            if (left.Count > 0)
            {
                b.Arrive(army, left, edge, atMs);
            }
        }

        /// <summary>The free cell nearest a wanted hex: no occupant, not terrain 1, and inside the side's zone of the field. -1 when there is none.</summary>
        private int GreenCellNear(Battle b, Hex want, int edge, string field, bool attacker = true)
        {
            int R = b.Grid.Radius;
            // Terrain 1 is excluded, and so is any cell outside this side's zone of the named
            // field.
            bool Free(int h) { return b.OccupantOf(h) == -1 && b.TerrainOf(h) != Battle.Blocked && FormationZones.InZone(b.Grid.Cells[h], attacker, edge, R, field); }
            int at = b.Grid.IndexOf(want);
            if (at >= 0 && Free(at))
            {
                return at;
            }
            // This is a linear scan of the whole grid for the nearest free cell. Ties keep the
            // lowest index.
            int found = -1, best = int.MaxValue;
            for (int i = 0; i < b.Grid.Count; i++)
            {
                int d = Hex.Distance(b.Grid.Cells[i], want);
                if (d < best && Free(i))
                {
                    found = i;
                    best = d;
                }
            }
            return found;
        }

        /// <summary>Posts a standing troop: a city garrison on its defence posts, else by its formation slots. Units
        /// that find no place, and the hero, go to the leftovers. False when the troop has no formation to post by.</summary>
        private bool StandFormed(Battle b, Army army, WorldArmy a, int towards, List<(Army, PawnDef)> leftover, string field = null)
        {
            // Posts are used only when they still hold one pair per unit. Otherwise the troop
            // falls back to its formation slots.
            if (field != null && a.DefendPlaces != null && a.DefendPlaces.Length == a.Troops.Count * 2)
            {
                // a city's garrison stands on its own posts, on the defender's side; a post with no
                // free cell near it leaves its unit to the leftovers
                if (a.Hero != null)
                {
                    leftover.Add((army, Heroes.Get(a.Hero.HeroId)));
                }
                for (int i = 0; i < a.Troops.Count; i++)
                {
                    // Posts are stored on the defender's side of the field (false) and are turned
                    // to face the edge the troop stands towards.
                    Hex want = ZoneTable.ToField(new Hex(a.DefendPlaces[i * 2], a.DefendPlaces[i * 2 + 1]), false, towards, b.Grid.Radius);
                    int at = GreenCellNear(b, want, towards, field, false);
                    if (at >= 0)
                    {
                        b.Place(army, a.Troops[i], at);
                    }
                    else
                    {
                        leftover.Add((army, a.Troops[i]));
                    }
                }
                return true;
            }
            byte[] slots = SlotsOf(a);
            if (slots == null)
            {
                return false;
            }
            if (a.Hero != null)
            {
                leftover.Add((army, Heroes.Get(a.Hero.HeroId)));
            }
            for (int i = 0; i < a.Troops.Count; i++)
            {
                if (!b.PlaceFormed(army, a.Troops[i], towards, slots[i] / 5, slots[i] % 5, false))
                {
                    leftover.Add((army, a.Troops[i]));
                }
            }
            return true;
        }

        // ---------------------------------------------------------------- shaping

        private static void KeepSlots(WorldArmy a, List<PawnDef> before, byte[] slots, short[] places)
        {
            // Equal references are matched one for one with taken, so duplicate unit definitions
            // each keep a different entry. If any unit is not found in before, the kept placement
            // is dropped.
            if (places != null && a.Formation == FormCustom && places.Length == before.Count * 2)
            {
                // place [i] is unit i's place; each unit that is still there keeps its own
                var taken = new bool[before.Count];
                var after = new short[a.Troops.Count * 2];
                for (int i = 0; i < a.Troops.Count; i++)
                {
                    int at = -1;
                    for (int j = 0; j < before.Count; j++)
                    {
                        if (!taken[j] && before[j] == a.Troops[i])
                        {
                            at = j;
                            break;
                        }
                    }
                    if (at < 0)
                    {
                        a.Places = null;
                        return;
                    }
                    taken[at] = true;
                    after[i * 2] = places[at * 2];
                    after[i * 2 + 1] = places[at * 2 + 1];
                }
                a.Places = after;
                return;
            }
            a.Places = null;
            if (slots == null || a.Formation != FormCustom)
            {
                a.Slots = null;
                return;
            }
            var done = new bool[before.Count];
            byte[] kept = new byte[a.Troops.Count];
            for (int i = 0; i < a.Troops.Count; i++)
            {
                int at = -1;
                for (int j = 0; j < before.Count; j++)
                {
                    if (!done[j] && before[j] == a.Troops[i])
                    {
                        at = j;
                        break;
                    }
                }
                if (at < 0)
                {
                    a.Slots = null;
                    return;
                }
                done[at] = true;
                kept[i] = slots[at];
            }
            a.Slots = kept;
        }

        public int BigCentre(int cell)
        {
            if (cell < 0)
            {
                return -1;
            }
            if (IsCapital(cell))
            {
                return cell;
            }
            int o = Owner[cell];
            // A cell next to its owner's capital counts as part of the capital's big centre.
            if (o >= 0 && Players[o].Capital >= 0 && Map.Distance(Players[o].Capital, cell) == 1)
            {
                return Players[o].Capital;
            }
            if (IsSpecial(cell) || CampAt(cell) != null)
            {
                return cell;
            }
            // Owned cells count only as a capital, a neighbour of the capital, or a special or
            // camp cell. Only unowned cells look for a special or camp neighbour.
            if (o >= 0)
            {
                return -1;
            }
            for (int d = 0; d < 6; d++)
            {
                int n = Map.Neighbor(cell, d);
                if (n >= 0 && (IsSpecial(n) || CampAt(n) != null))
                {
                    return n;
                }
            }
            return -1;
        }

        public bool IsSpecial(int cell)
        {
            return designs != null && designs.Painted.TryGetValue(cell, out int e) && e >= 0 && e < designs.Entries.Count && designs.Entries[e].Special;
        }

        /// <summary>How many troops each side fields here: 16 at a big centre (a capital, a special tile or a camp), 8 elsewhere.</summary>
        public int TroopsPerSide(int cell)
        {
            return BigCentre(cell) < 0 ? PlotTroops : BigTroops;
        }

        public ThreatCamp SpawnLair(int player)
        {
            WorldPlayer p = Players[player];
            List<int> mine = new List<int>(OwnedCells(player));
            if (mine.Count == 0)
            {
                return null;
            }
            var near = new List<int>();
            Map.Around(p.Capital, 26, near);
            var ring = new List<int>();
            var close = new List<int>();
            foreach (int c in near)
            {
                if (!Map.Holdable(c) || !FreeForLair(c))
                {
                    continue;
                }
                bool open = true;
                for (int d = 0; d < 6 && open; d++)
                {
                    int n = Map.Neighbor(c, d);
                    open = n >= 0 && Map.Passable(n) && FreeForLair(n);
                }
                if (!open)
                {
                    continue;
                }
                int dist = int.MaxValue;
                foreach (int m in mine)
                {
                    dist = System.Math.Min(dist, Map.Distance(m, c));
                    // Once the distance falls under 2 the site is rejected, so the scan stops
                    // early.
                    if (dist < 2)
                    {
                        break;
                    }
                }
                if (dist < 2 || dist > 10)
                {
                    continue;
                }
                bool away = true;
                foreach (ThreatCamp x in Camps)
                {
                    if (Map.Distance(x.Cell, c) < 4)
                    {
                        away = false;
                    }
                }
                if (away)
                {
                    (dist == 2 ? close : ring).Add(c);
                }
            }
            // Sites exactly 2 cells away are preferred over the wider ring whenever there is any.
            if (close.Count > 0)
            {
                ring = close;
            }
            if (ring.Count == 0)
            {
                return null;
            }
            int cell = ring[Rand(ring.Count)];
            campsBeaten.TryGetValue(player, out int beaten);
            Realm realm = RealmOf(player);
            // it grows with the player: what they have broken, and their own power
            int level = System.Math.Min(5, 1 + beaten / 2 + (realm != null ? StageOf(realm.HallLevel) - 1 : 0));
            var lair = new ThreatCamp
            {
                Id = nextCampId++,
                Cell = cell,
                Kind = ThreatCamp.Lair,
                Target = player,
                Level = level,
                NextRaidMs = int.MaxValue, // a lair never raids: it waits to be broken
            };
            IReadOnlyList<PawnDef> foes = Monsters.All;
            // A level-3 lair holds 20 monsters, and a level-5 lair holds 28.
            int size = 8 + 4 * level;
            for (int i = 0; i < size; i++)
            {
                lair.Band.Add(Monsters.Get(foes[Rand(foes.Count)].Id, level));
            }
            if (level >= 2)
            {
                // and at least one of the biggest, or the lair is no prize
                PawnDef boss = foes[0];
                // The last monster with the wanted name wins. If none matches, the first monster
                // in the list stays the boss.
                foreach (PawnDef mdef in foes)
                {
                    if (mdef.Name == (level >= 4 ? "Flying Dragon_Evolved" : "Big MushroomKing"))
                    {
                        boss = mdef;
                    }
                }
                lair.Band[0] = Monsters.Get(boss.Id, level);
            }
            Camps.Add(lair);
            // The lair cell and its six neighbours are marked changed.
            for (int d = -1; d < 6; d++)
            {
                int n = d < 0 ? cell : Map.Neighbor(cell, d);
                if (n >= 0)
                {
                    CampChanges.Add(n);
                }
            }
            AddVision(p, cell, CampSight, 1);
            Reports.Add(new BattleReport
            {
                Cell = cell,
                WinnerPlayer = -1,
                Threat = true,
                Players = new[] { player },
                Text = $"A monster lair has risen at ({Map.Col(cell)}, {Map.Row(cell)})! A challenge of {size} monsters (level {level}): beat it for treasure.",
            });
            return lair;
        }

        private bool FreeForLair(int c)
        {
            return Owner[c] < 0 && CampAt(c) == null && ShipAt(c) == null && !StoryGarrisons.ContainsKey(c) && !IsSpecial(c) && BattleAt(c) == null && !IsCapital(c) && !Armies.Exists(a => a.Cell == c || a.Target == c);
        }

        /// <summary>Whoever wins the lair's battle is paid out by its level: gold, food, wood and stone up to what the store holds, pieces for the armoury, and a chance of a gem.</summary>
        private string LairTreasure(ThreatCamp lair, int winner)
        {
            Realm r = RealmOf(winner);
            int level = lair.Level;
            if (r == null)
            {
                return Players[winner].Name + " broke the monster lair";
            }
            // For example, a level-3 lair with no policy bonus gives 450. Stock is kept in
            // thousandths, hence the * 1000.
            int gold = 150 * level * (100 + PolicyValue(winner, Policies.SuperBounty)) / 100;
            r.Stock[Res.Gold] += gold * 1000L;
            List<string> wasted = new();
            foreach (int res in new[] { Res.Food, Res.Wood, Res.Stone })
            {
                // Gain returns how much of the amount went in. Whatever did not fit the store is
                // reported as left behind.
                long left = Gain(r, res, gold * 1000L);
                long lost = gold - left / 1000L;
                if (lost > 0)
                {
                    wasted.Add($"{lost} {Res.Names[res].ToLowerInvariant()}");
                }
            }
            int top = level >= 3 ? 3 : level >= 2 ? 2 : 1;
            List<Items.Blueprint> gear = Items.All.FindAll(x => x.Tier <= top);
            for (int i = 0; i < 2 * level; i++)
            {
                int p = Items.PieceId(gear[Rand(gear.Count)].Id);
                r.Armoury.TryGetValue(p, out int have);
                r.Armoury[p] = have + 1;
            }
            string fine = "";
            // The gem chance is 5 + 5 per level, capped at 25: 20% at level 3, and 25% from level
            // 4 up.
            int chance = 5 + 5 * level;
            if (Rand(100) < System.Math.Min(25, chance))
            {
                int g = Rand(2) == 0 ? Items.Diamond : Items.Emerald;
                r.Gems[g]++;
                fine = ", and " + (g == Items.Emerald ? "an" : "a") + " " + Items.GemNames[g] + "!";
            }
            return $"{Players[winner].Name} broke the monster lair at ({Map.Col(lair.Cell)}, {Map.Row(lair.Cell)}): {gold} gold, {gold} each of food, wood and stone, {2 * level} pieces for the armoury{fine}" + (wasted.Count > 0 ? "; the store was full: " + string.Join(", ", wasted) + " left behind." : ".");
        }

        /// <summary>Free ground around a newly painted capital is settled to it.</summary>
        private void TakeBigTile(WorldPlayer p, int centre)
        {
            for (int d = 0; d < 6; d++)
            {
                int c = Map.Neighbor(centre, d);
                if (c >= 0 && Owner[c] < 0 && Map.Holdable(c) && CampAt(c) == null)
                {
                    Take(p, c);
                }
            }
        }

        /// <summary>The gate's strength by hall level: 200 at level 1 to 1500 at 20.</summary>
        private static int[] MakeGates()
        {
            int[] g = new int[20];
            for (int level = 1; level <= 20; level++)
            {
                g[level - 1] = 200 + ((level - 1) * 130 * 2 + 19) / 38 * 10;
            }
            return g;
        }

        /// <summary>Guards and archers grow with the realm's hall: archers 5 at one to 15 at 20, guards 6 to 30.</summary>
        public static int ArchersAt(int level) { return 5 + ((System.Math.Max(1, System.Math.Min(20, level)) - 1) * 10 * 2 + 19) / 38; }
        public static int GuardsAt(int level) { return 6 + ((System.Math.Max(1, System.Math.Min(20, level)) - 1) * 24 * 2 + 19) / 38; }

        public static bool IsWallPiece(int type) { return type == CastleWall || type == CastleGate; }

        /// <summary>The realm's own wall, or null.</summary>
        public WallRing RingOf(int player) { return Rings.Find(r => r.Owner == player); }

        /// <summary>Standing: built, and not still going up.</summary>
        private bool Standing(WallRing r) { return r != null && TimeMs >= r.ReadyMs; }

        /// <summary>Whether a cell lies inside the player's wall ring.</summary>
        public bool InsideRingOf(int cell, int player) { return enclosed != null && player >= 0 && cell >= 0 && enclosed[cell] == player + 1; }

        /// <summary>Whether the edge between a cell and its neighbour in a direction is an unbroken edge of a standing ring.</summary>
        public bool WallEdge(int cell, int dir, out WallRing ring, out int edge)
        {
            ring = null;
            edge = -1;
            // Edges are keyed by cell * 6 + dir. A ring still being built, or a broken edge, does
            // not count as wall.
            if (!wallEdges.TryGetValue(cell * 6L + dir, out (WallRing Ring, int Edge) hit) || !Standing(hit.Ring) || hit.Ring.Broken.Contains(hit.Edge))
            {
                return false;
            }
            ring = hit.Ring;
            edge = hit.Edge;
            return true;
        }

        /// <summary>A cell is on a standing wall if any of its edges is one.</summary>
        public bool OnWall(int cell, out WallRing ring)
        {
            ring = null;
            for (int d = 0; d < 6; d++)
            {
                // The ring out value is the one of the first standing edge found. When no edge
                // stands, it is left null.
                if (WallEdge(cell, d, out ring, out _))
                {
                    return true;
                }
            }
            return false;
        }

        private int DirTo(int from, int to)
        {
            for (int d = 0; d < 6; d++)
            {
                if (Map.Neighbor(from, d) == to)
                {
                    return d;
                }
            }
            return -1;
        }

        /// <summary>Whether the castle door is being raised a level just now.</summary>
        public bool DoorBusy(int player) { Realm r = RealmOf(player); return r != null && TimeMs < r.DoorReadyMs; }

        /// <summary>The castle door's level: the one being raised counts once it is done.</summary>
        public int DoorLevel(int player)
        {
            Realm r = RealmOf(player);
            if (r == null) return 1;
            int level = TimeMs < r.DoorReadyMs ? r.DoorLevel - 1 : r.DoorLevel;
            return System.Math.Max(1, System.Math.Min(DoorMaxLevel, level));
        }

        /// <summary>Why the castle door can't be raised a level now, or null when it can.</summary>
        public string CanUpgradeDoor(int player)
        {
            Realm r = RealmOf(player);
            if (r == null || Players[player].Capital < 0) return "no capital";
            if (TimeMs < r.DoorReadyMs) return "the door is being raised";
            if (r.DoorLevel >= DoorMaxLevel) return "the door is at its top level";
            return Afford(r, DoorCost[r.DoorLevel + 1]);
        }

        /// <summary>Raises the castle door a level, paid now; the level counts once its time is up.</summary>
        public string UpgradeDoor(int player)
        {
            string why = CanUpgradeDoor(player);
            if (why != null) return why;
            Realm r = RealmOf(player);
            r.DoorLevel++;
            Pay(r, DoorCost[r.DoorLevel]);
            r.DoorReadyMs = TimeMs + DoorSeconds[r.DoorLevel] * 1000L;
            return null;
        }

        /// <summary>The castle door's strength from the tower's: raised by the door's level and the Iron-Bound Door policy, in percent.</summary>
        public int DoorHp(int owner, int hp)
        {
            return hp * (100 + DoorBonus[DoorLevel(owner)] + PolicyValue(owner, Policies.IronBoundDoor)) / 100;
        }

        /// <summary>Getting harder with the realm's hall: a wall edge stands 5 times a gate. A ring that is not closed stands at half a gate's strength on every edge.</summary>
        public int WallHp(WallRing ring, int edge)
        {
            int hall = System.Math.Max(1, System.Math.Min(RingTop, ring.Level));
            // The gate's strength by hall level (clamped to 1..20), raised by policy 1108 as a
            // percentage.
            long hp = GateHp[hall - 1] * (100 + PolicyValue(ring.Owner, Policies.StoutGates)) / 100;
            if (!ring.Closed)
            {
                // hp * 50 / 100 is half a gate, with a floor of 1. For example, 200 gives 100 on
                // every edge of a ring that is not closed.
                return (int)System.Math.Max(1L, hp * 5L * 10L / 100L);
            }
            // A closed ring gives a gate its strength and every other edge five times that. For
            // example, with a gate of 200, a wall edge is 1000.
            return (int)(ring.IsGate(edge) ? hp : hp * WallTimes);
        }

        /// <summary>The archers a closed wall gives its defender; none while it is not closed.</summary>
        public int WallArchers(WallRing ring)
        {
            if (!ring.Closed)
            {
                return 0;
            }
            // Policy 1109 adds flat archers on top of the level's count.
            return ArchersAt(ring.Level) + PolicyValue(ring.Owner, Policies.WallGarrison);
        }
    }
}
