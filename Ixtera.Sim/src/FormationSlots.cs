using System;
using System.Collections.Generic;

namespace Ixtera.Sim
{
    /// <summary>Saved formation plans for an army: named lists of places (q, r) in the formation
    /// shape, each carrying its line (0 for the hero, otherwise the troop type)</summary>
    public static class FormationSlots
    {
        /// <summary>The number of formation slots</summary>
        public const int Count = 4;

        /// <summary>The longest the plan name may be</summary>
        public const int MaxName = 20;

        /// <summary>The most places a slot may hold</summary>
        public const int MaxPlaces = 20;

        /// <summary>A slot as formation text: the name, a |, the places, their line included</summary>
        public static string Text(Slot s)
        {
            // A | in the name would split the text at the wrong point when parsed again, so it
            // becomes a space.
            System.Text.StringBuilder t = new System.Text.StringBuilder(
                Net.Clean(s.Name ?? "", MaxName).Replace("|", " "));
            t.Append('|');
            // Only the first MaxPlaces places are written, which matches the cap Parse applies.
            for (int i = 0; i < s.Places.Count && i < MaxPlaces; i++)
            {
                if (i > 0)
                {
                    t.Append(';');
                }
                t.Append(s.Places[i].Q).Append(',').Append(s.Places[i].R)
                    .Append(',').Append(s.Places[i].Line);
            }
            return t.ToString();
        }

        /// <summary>Parse the slot text into a slot, good places only, no two on one cell</summary>
        public static Slot Parse(string text)
        {
            Slot s = new Slot();
            if (string.IsNullOrEmpty(text))
            {
                return s;
            }
            int bar = text.IndexOf('|');
            if (bar < 0)
            {
                return s;
            }
            s.Name = Net.Clean(text.Substring(0, bar), MaxName);
            HashSet<long> seen = new HashSet<long>();
            foreach (string item in text.Substring(bar + 1).Split(';'))
            {
                string[] p = item.Split(',');
                // A place is kept only if all three numbers parse, the cell lies in the shape and
                // the line is 0..99; seen.Add drops a second place on a cell already taken,
                // keeping the first.
                if (p.Length == 3 && int.TryParse(p[0], out int q) && int.TryParse(p[1], out int r)
                    && int.TryParse(p[2], out int line)
                    && World.InShape(new Hex(q, r)) && line >= 0 && line <= 99
                    && seen.Add(ZoneTable.Key(q, r)))
                {
                    s.Places.Add(new Place { Q = q, R = r, Line = line });
                }
            }
            // Trimmed after filtering, so the first 20 good places survive even when bad items
            // come earlier.
            if (s.Places.Count > MaxPlaces)
            {
                s.Places.RemoveRange(MaxPlaces, s.Places.Count - MaxPlaces);
            }
            return s;
        }

        /// <summary>The only text a slot is kept and shared as</summary>
        public static string Clean(string text)
        {
            Slot s = Parse(text);
            // A plan with no good places is kept as the empty string, never as a bare name.
            return s.Empty ? "" : Text(s);
        }

        /// <summary>An army's formation as a new plan: the hero first on line 0, each troop on its type's line</summary>
        public static Slot From(WorldArmy a, string name)
        {
            Slot s = new Slot { Name = name ?? "" };
            List<Hex> shape = World.ShapeOf(a, out Hex hero);
            if (a.Hero != null)
            {
                s.Places.Add(new Place { Q = hero.Q, R = hero.R, Line = 0 });
            }
            for (int i = 0; i < shape.Count; i++)
            {
                // Shape cells pair with troops by index, so this assumes ShapeOf returns one cell
                // per troop in troop order.
                s.Places.Add(new Place { Q = shape[i].Q, R = shape[i].R, Line = a.Troops[i].Type });
            }
            return s;
        }

        /// <summary>Apply the plan to an army: each troop takes a free place of its own line,
        /// the hero the picked place (or the nearest free one to the front), the remaining places
        /// or the nearest free shape cells complete the formation</summary>
        public static string ApplyText(Slot s, WorldArmy a)
        {
            HashSet<long> taken = new HashSet<long>();
            List<Place> pool = new List<Place>(s.Places);
            Hex? hero = null;
            if (a.Hero != null)
            {
                // Only the first line 0 place is taken for the hero; any further line 0 places
                // stay in the pool as filler.
                int hi = pool.FindIndex(p => p.Line == 0);
                Hex wish = hi >= 0 ? new Hex(pool[hi].Q, pool[hi].R) : World.NearestFreeShape(World.HeroFront, taken);
                if (hi >= 0)
                {
                    pool.RemoveAt(hi);
                }
                hero = wish;
                taken.Add(ZoneTable.Key(hero.Value.Q, hero.Value.R));
            }
            else
            {
                // Without a hero, line 0 places are dropped so troops never fill them.
                pool.RemoveAll(p => p.Line == 0);
            }
            Hex?[] wished = new Hex?[a.Troops.Count];
            for (int i = 0; i < a.Troops.Count; i++)
            {
                // The first pass gives each troop a free place of its own type's line, going in
                // troop order.
                int j = pool.FindIndex(p => p.Line == a.Troops[i].Type && !taken.Contains(ZoneTable.Key(p.Q, p.R)));
                if (j >= 0)
                {
                    wished[i] = new Hex(pool[j].Q, pool[j].R);
                    taken.Add(ZoneTable.Key(pool[j].Q, pool[j].R));
                    pool.RemoveAt(j);
                }
            }
            List<Hex> shape = new List<Hex>();
            for (int i = 0; i < a.Troops.Count; i++)
            {
                if (!wished[i].HasValue)
                {
                    // Troops left without a place take the remaining plan places in order, then
                    // the free shape cells nearest the centre.
                    int j = pool.FindIndex(p => !taken.Contains(ZoneTable.Key(p.Q, p.R)));
                    Hex h = j >= 0 ? new Hex(pool[j].Q, pool[j].R) : World.NearestFreeShape(new Hex(0, 0), taken);
                    if (j >= 0)
                    {
                        pool.RemoveAt(j);
                    }
                    // Every cell handed out is marked taken, so no two troops, and no troop and
                    // the hero, share a cell.
                    taken.Add(ZoneTable.Key(h.Q, h.R));
                    wished[i] = h;
                }
                shape.Add(wished[i].Value);
            }
            return World.ShapeText(shape, hero);
        }

        /// <summary>A named formation plan</summary>
        public sealed class Slot
        {
            public bool Empty => Places.Count == 0;

            public string Name = "";

            public readonly List<Place> Places = new List<Place>();
        }

        /// <summary>One place of a plan: the cell and its line</summary>
        public struct Place
        {
            public int Q;
            public int R;
            public int Line;
        }
    }

    /// <summary>The per-field formation zones: the green tiles, one set per kind of field
    /// (open, farm, forest, quarry, wall, ring wall, gate, capital) and per side, kept as
    /// (q, r) on that side's own frame. A kind and side without a set of its own uses the
    /// default band. Stored as text (one line per kind and side, # a note) or in binary form</summary>
    public sealed class ZoneTable
    {
        public const string Open = "field0";
        public const string Farm = "field1";
        public const string Forest = "field2";
        public const string Quarry = "field3";
        public const string Wall = "field4";
        public const string RingWall = "field5";
        public const string Gate = "field6";
        public const string Capital = "field7";

        /// <summary>The zone id of a design</summary>
        public static string Design(string id)
        {
            return "design:" + id;
        }

        /// <summary>The set id: the kind and the side, say, "field0|a" attacker's,
        /// "field0|d" defender's</summary>
        static string Id(string field, bool attacker)
        {
            return field + (attacker ? "|a" : "|d");
        }

        public static long Key(int q, int r)
        {
            // Packs a cell into one long as q * 100000 + r, so (2, -3) gives 199997; cells stay
            // distinct only while r lies strictly between -50000 and 50000.
            return q * 100000L + r;
        }

        public static Hex FromKey(long k)
        {
            // Rounding k / 100000 recovers q even when r is negative: 199997 / 100000 = 1.99997
            // rounds to 2, and r = 199997 - 200000 = -3.
            long qq = (long)Math.Round(k / 100000.0);
            return new Hex((int)qq, (int)(k - qq * 100000L));
        }

        public int Count => sets.Count;

        /// <summary>A side's tiles of a kind, null when the kind has none of its own</summary>
        public HashSet<long> Get(string field, bool attacker)
        {
            // A null field, or a kind and side with no set of its own, yields null, and callers
            // then use the default band.
            return field != null && sets.TryGetValue(Id(field, attacker), out HashSet<long> s) ? s : null;
        }

        /// <summary>Set a side's tiles of a kind; null clears them</summary>
        public void Set(string field, bool attacker, HashSet<long> cells)
        {
            if (cells == null)
            {
                sets.Remove(Id(field, attacker));
            }
            else
            {
                sets[Id(field, attacker)] = cells;
            }
        }

        /// <summary>Rotate a cell by k sixth-turns clockwise</summary>
        public static Hex Rot(Hex h, int k)
        {
            // Folds any k, negative ones included, into 0..5, so -1 becomes 5 and 7 becomes 1.
            k = ((k % 6) + 6) % 6;
            for (int i = 0; i < k; i++)
            {
                // One sixth-turn maps (q, r) to (-r, q + r); six of them bring the cell back to
                // where it started.
                h = new Hex(-h.R, h.Q + h.R);
            }
            return h;
        }

        /// <summary>A place on the side's own frame as a field cell: the attacker's place shifted
        /// by (-(radius/2), radius), then rotated toward the attack's edge</summary>
        public static Hex ToField(Hex place, bool attacker, int edge, int radius)
        {
            if (attacker)
            {
                // The shift is applied before the rotation, so the offset turns with the edge;
                // radius 8 shifts by (-4, 8).
                place += new Hex(-(radius / 2), radius);
            }
            return Rot(place, edge - 1);
        }

        /// <summary>The inverse of ToField</summary>
        public static Hex FromField(Hex cell, bool attacker, int edge, int radius)
        {
            // Undoes ToField in reverse order: first rotates back by the opposite turn, then
            // removes the attacker's shift.
            Hex h = Rot(cell, 1 - edge);
            if (attacker)
            {
                h -= new Hex(-(radius / 2), radius);
            }
            return h;
        }

        /// <summary>The attacker's default band's depth: half the radius, kept between 3 and 7 rows</summary>
        public static int AttackRows(int radius)
        {
            // Radius 4 still gives 3 rows and radius 20 only 7, where the plain half would give 2
            // and 10.
            return Math.Max(3, Math.Min(7, radius / 2));
        }

        /// <summary>A field cell of the default zone: the attacker's band along its edge,
        /// the defender's cells within radius - 2 of the centre</summary>
        public static bool InDefault(Hex cell, bool attacker, int edge, int radius)
        {
            if (!attacker)
            {
                // The defender gets a disc kept two rings inside the field, so radius 8 allows a
                // distance of 6 from the centre.
                return Hex.Distance(cell, new Hex(0, 0)) <= radius - 2;
            }
            // Brings the cell back to the frame of edge 1 and keeps the last rows; radius 8 gives
            // 4 rows, so r above 4 counts.
            return Rot(cell, 1 - edge).R > radius - AttackRows(radius);
        }

        /// <summary>Whether a field cell is green: the side's own tiles, or the default zone</summary>
        public bool InZone(Hex cell, bool attacker, int edge, int radius, string field)
        {
            HashSet<long> s = Get(field, attacker);
            if (s == null)
            {
                return InDefault(cell, attacker, edge, radius);
            }
            // Stored tiles are on the side's own frame, so the field cell is mapped back before
            // the lookup.
            Hex h = FromField(cell, attacker, edge, radius);
            return s.Contains(Key(h.Q, h.R));
        }

        public string ToText()
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            s.Append("# Formation zones: green tiles per kind of field and side "
                + "(a attacker, d defender), q,r in the side's own frame.\n");
            // The sets are sorted by ordinal key and each set's cells are sorted, so equal tables
            // always give the same text and bytes.
            foreach (KeyValuePair<string, HashSet<long>> kv in sets)
            {
                s.Append(kv.Key);
                List<long> l = new List<long>(kv.Value);
                l.Sort();
                foreach (long k in l)
                {
                    Hex h = FromKey(k);
                    s.Append(' ').Append(h.Q).Append(',').Append(h.R);
                }
                s.Append('\n');
            }
            return s.ToString();
        }

        public static ZoneTable Parse(string text)
        {
            ZoneTable t = new ZoneTable();
            if (string.IsNullOrEmpty(text))
            {
                return t;
            }
            foreach (string line in text.Split('\n'))
            {
                string ln = line.Trim();
                if (ln.Length == 0 || ln[0] == '#')
                {
                    continue;
                }
                string[] toks = ln.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Lines whose first word does not end in |a or |d are skipped; a repeated key
                // keeps its last line.
                if (toks.Length == 0 || !(toks[0].EndsWith("|a") || toks[0].EndsWith("|d")))
                {
                    continue;
                }
                HashSet<long> cells = new HashSet<long>();
                for (int i = 1; i < toks.Length; i++)
                {
                    string[] qr = toks[i].Split(',');
                    // Unreadable pairs are dropped one by one, and the rest of the line is still
                    // read.
                    if (qr.Length == 2 && int.TryParse(qr[0], out int q) && int.TryParse(qr[1], out int r))
                    {
                        cells.Add(Key(q, r));
                    }
                }
                // A key with no good cells still gets an empty set, which makes every cell off the
                // zone instead of falling back to the default band.
                t.sets[toks[0]] = cells;
            }
            return t;
        }

        // Binary form of the same sets

        public void Write(System.IO.BinaryWriter w)
        {
            // Layout: the set count, then for each set its key string, its cell count and its
            // sorted cell keys as longs.
            w.Write(sets.Count);
            foreach (KeyValuePair<string, HashSet<long>> kv in sets)
            {
                w.Write(kv.Key);
                List<long> l = new List<long>(kv.Value);
                l.Sort();
                w.Write(l.Count);
                foreach (long k in l)
                {
                    w.Write(k);
                }
            }
        }

        public static ZoneTable Read(System.IO.BinaryReader r)
        {
            ZoneTable t = new ZoneTable();
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                string key = r.ReadString();
                int c = r.ReadInt32();
                HashSet<long> cells = new HashSet<long>();
                for (int j = 0; j < c; j++)
                {
                    cells.Add(r.ReadInt64());
                }
                t.sets[key] = cells;
            }
            return t;
        }

        readonly SortedDictionary<string, HashSet<long>> sets =
            new SortedDictionary<string, HashSet<long>>(StringComparer.Ordinal);
    }
}
