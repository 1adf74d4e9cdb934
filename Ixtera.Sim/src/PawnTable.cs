/*
 * Holds a fixed table of pawn definitions and answers lookups by id and level, merging that table
 * with the SoldierLines, EraPawns and Monsters sources. Two caches are built lazily and then
 * reused: the list behind All, and a dictionary keyed by id * 1000 + level behind Get. Get is the
 * core path: it tries the dictionary, then falls back to Monsters.Get. Top walks levels downward
 * through Get, Old converts a level through Jobs.FromOld before calling Top, and the mounted
 * overload passes Get's result through SoldierLines.Mounted. The two caches settle overlaps
 * differently: All drops whole ids, while Get overwrites single id-level entries.
 */
using System.Collections.Generic;
namespace Ixtera.Sim
{
    /// <summary>
    /// Every member is static, so both caches are shared by all callers in the process and live as
    /// long as it does. Nothing in this class clears or rebuilds them, so the source tables are
    /// read only once, at the first All read or the first Get call. A source table that changed
    /// after that point would not show up in the results.
    /// </summary>
    public static class PawnTable
    {
        /// <summary>
        /// Maps id * 1000 + level to a definition; for example, id 4201 at level 10 becomes key
        /// 4201010. It stays null until the first Get call, whether direct or through Top, Old or
        /// the mounted overload. That null check is the only thing that starts a build, so the
        /// dictionary is filled exactly once and then only read.
        /// </summary>
        private static Dictionary<long, PawnDef> byKey;
        /// <summary>
        /// Cache for the merged list that All returns; null means it has not been built yet. Once
        /// set, the same instance is handed to every later caller, so all callers share one list
        /// object rather than each getting a copy.
        /// </summary>
        private static List<PawnDef> all;
        /// <summary>
        /// Lists definitions drawn only from Rows and SoldierLines.Rows. EraPawns entries and
        /// Monsters results, which Get can return, never appear here, and Jobs.NewScale plays no
        /// part in what is kept. The order is fixed: the kept Rows entries in table order come
        /// first, followed by all of SoldierLines.Rows in that table's order.
        /// </summary>
        public static IReadOnlyList<PawnDef> All
        {
            // Builds the list on the first read and reuses it on every read after that, so the two
            // loops below run once per process.
            get
            {
                // Any non-null value means the build has already happened, so the cached list is
                // returned without reading the source tables again.
                if (all != null)
                {
                    // Returns the cached object itself, not a copy, so every caller sees the same
                    // list instance.
                    return all;
                }

                // The new list is stored in the field before it is filled, and the loops below add
                // to it in place through that field.
                all = new List<PawnDef>();
                // Holds ids only, not id-level pairs, so the filter below works on whole families.
                // If SoldierLines.Rows contains even one row with id 3101, all six local 3101 rows
                // are left out, including any levels that SoldierLines itself lacks.
                HashSet<int> seen = new HashSet<int>();
                // This first pass only records ids and adds nothing to the list. The SoldierLines
                // rows are appended in a single step after the local rows, which puts them at the
                // end of the list.
                foreach (PawnDef pawn in SoldierLines.Rows)
                {
                    // HashSet.Add returns false for an id it already holds, so several
                    // SoldierLines rows sharing one id, such as one row per level, simply collapse
                    // into a single entry.
                    seen.Add(pawn.Id);
                }

                // The second pass walks the local table in declaration order, so the kept rows
                // keep the order in which Rows lists them.
                foreach (PawnDef pawn in Rows)
                {
                    // A row survives only when SoldierLines has no row at all with the same id.
                    // For example, if id 4101 is absent from SoldierLines, all six local rows for
                    // that id are kept in the list.
                    if (!seen.Contains(pawn.Id))
                    {
                        // Rows that pass the check are added one by one, so the kept rows form the
                        // front part of the list.
                        all.Add(pawn);
                    }
                }

                // Appends the whole SoldierLines table without any filtering, after the kept local
                // rows. Because the local rows for these ids were dropped above, each of these ids
                // appears in the list only with the rows SoldierLines supplies.
                all.AddRange(SoldierLines.Rows);
                // Returns the list that is now cached; later reads take the early return above
                // instead of rebuilding it.
                return all;
            }
        }

        /// <summary>
        /// Finds a definition by exact id and level; level defaults to 1. On the first call it
        /// builds the index from three sources, with later writes winning: Rows (leaving out ids
        /// that Jobs.NewScale flags), then SoldierLines, then EraPawns. When the key is missing,
        /// the lookup falls through to Monsters.Get with the same arguments. The callers in this
        /// class check the result for null before using it.
        /// </summary>
        public static PawnDef Get(int id, int level = 1)
        {
            // Runs only while the index is unbuilt, which means on the first call. Every later
            // call skips straight to the lookup below.
            if (byKey == null)
            {
                // The index is filled in a local variable and published to byKey only at the end.
                // If a source table or Jobs.NewScale throws partway through, byKey stays null and
                // the next call starts the build again from scratch.
                Dictionary<long, PawnDef> index = new Dictionary<long, PawnDef>();
                // The local table is read first, so it has the lowest precedence. Any SoldierLines
                // or EraPawns row with the same key replaces its entry.
                foreach (PawnDef pawn in Rows)
                {
                    // Jobs.NewScale decides this per id and is called once for each row. When it
                    // returns true for an id, none of that id's local rows enter the index, so
                    // lookups for that id can only come from SoldierLines, EraPawns or Monsters.
                    // Those rows still appear in All, unless SoldierLines has the id.
                    if (!Jobs.NewScale(pawn.Id))
                    {
                        // The id is cast to long before the multiply, so the key is computed in
                        // 64-bit arithmetic; with int arithmetic, ids above about 2,147,483 would
                        // overflow. For example, id 3102 at level 4 gives key 3102004. The indexer
                        // overwrites an existing key, where Dictionary.Add would throw.
                        index[(long)pawn.Id * 1000 + pawn.Level] = pawn;
                    }
                }

                // SoldierLines overwrites single id-level entries here, unlike All, which drops
                // whole ids. If SoldierLines held only 3101 at level 1, Get(3101, 2) would still
                // find the local level-2 row, as long as NewScale is false for 3101, while All
                // would leave it out.
                foreach (PawnDef pawn in SoldierLines.Rows)
                {
                    // Uses the same key formula as the lookup below. The two must stay in step, or
                    // entries would be stored under keys that the lookup never asks for.
                    index[(long)pawn.Id * 1000 + pawn.Level] = pawn;
                }

                // EraPawns is written last, so for any key it shares with the other two sources,
                // its row is the one stored.
                foreach (PawnDef pawn in EraPawns.Rows)
                {
                    // Same key formula. Because this is the last write, an EraPawns row replaces
                    // any earlier entry with the same id and level.
                    index[(long)pawn.Id * 1000 + pawn.Level] = pawn;
                }

                // Publishes the finished index. From here on, every call takes the lookup path
                // directly and skips the build.
                byKey = index;
            }

            // Callers must keep level between 0 and 999, or the key spills into a neighbouring id.
            // For example, Get(3101, 1001) builds key 3102001, the key for id 3102 at level 1.
            // Levels in range map to distinct keys.
            if (byKey.TryGetValue((long)id * 1000 + level, out PawnDef found))
            {
                // Returns the stored entry; the Monsters fallback below is skipped.
                return found;
            }

            // Any miss goes to Monsters.Get with the original id and level, not the combined key,
            // and its result is returned as is, null or not. Because this runs on every miss,
            // Top's downward walk calls Monsters.Get once for each level it cannot find in the
            // index.
            return Monsters.Get(id, level);
        }

        /// <summary>
        /// Turns a level from an older numbering into the current one using Jobs.FromOld, then
        /// resolves it with Top. So if no row exists at the converted level, the nearest lower
        /// level found is returned instead, and the result is null only when Top finds nothing.
        /// </summary>
        public static PawnDef Old(int id, int oldLevel)
        {
            // Both the id and the old level go to Jobs.FromOld. The id is passed on to Top
            // unchanged, and only the converted level is used for the search.
            return Top(id, Jobs.FromOld(id, oldLevel));
        }

        /// <summary>
        /// Unlike the first overload, level has no default here, which keeps the two overloads
        /// apart when they are called. The base lookup is an exact match on id and level, with no
        /// downward search.
        /// </summary>
        public static PawnDef Get(int id, int level, bool mounted)
        {
            // Resolves through the ordinary exact lookup, which includes the Monsters fallback. A
            // level with no row gives whatever Monsters.Get returns for that id and level.
            PawnDef pawn = Get(id, level);
            // The || short-circuits, so a null base never reaches SoldierLines.Mounted, and an
            // unmounted request gets the base definition untouched.
            if (!mounted || pawn == null)
            {
                // Covers both the unmounted case and the not-found case: the value from Get is
                // returned without change.
                return pawn;
            }

            // The result of SoldierLines.Mounted is returned as is. This overload adds no further
            // fallback if that call gives back null.
            return SoldierLines.Mounted(pawn);
        }

        // A row at or below the level.
        public static PawnDef Top(int id, int level)
        {
            // Walks from the requested level down to 0 inclusive, making at most level + 1 calls
            // to Get. For example, take Top(4206, 8), assuming Jobs.NewScale(4206) is false and no
            // other source has the id. The local 4206 rows sit only at levels 9 and 10, so the
            // walk never finds them, because it only goes down. With a negative level, the loop
            // body never runs.
            for (int at = level; at >= 0; at--)
            {
                // Each step is a full Get call, including the Monsters fallback. A non-null
                // Monsters result therefore ends the walk, even when a lower level exists in the
                // index.
                PawnDef pawn = Get(id, at);
                // Because the walk goes downward, the first non-null result is the highest level
                // at or below the one requested that any source can supply.
                if (pawn != null)
                {
                    // Returns immediately, so levels below the first hit are never queried.
                    return pawn;
                }
            }

            // Reached when level is below 0, or when every level from the requested one down to 0
            // gave null. In that case it asks for level 1 and returns the answer, which may itself
            // be null. For any level of 1 or more, this lookup was already made inside the loop.
            return Get(id, 1);
        }

        /// <summary>
        /// Local definitions that feed both All and Get. Rows sharing a first argument and a name
        /// form a family, and the second argument counts through that family's levels. Most
        /// families cover 1 to 6, ids 4201 to 4205 run 1 to 10, 4113 to 4115 have only 7 and 8, and
        /// 4206 has only 9 and 10. 3501 and 3502 have one row each; 7001 runs 1 to 29, while 7002
        /// and 7003 run 1 to 20. Within a family, only the seventh and eighth arguments change, and
        /// the last argument is false in every row.
        /// </summary>
        private static readonly PawnDef[] Rows = new[]
        {
            new PawnDef(3101, 1, "Longspearman", 1, 90, 6, 135, 10, 1, 840, 560, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3101, 2, "Longspearman", 1, 90, 6, 167, 12, 1, 840, 560, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3101, 3, "Longspearman", 1, 90, 6, 207, 15, 1, 840, 560, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3101, 4, "Longspearman", 1, 90, 6, 257, 19, 1, 840, 560, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3101, 5, "Longspearman", 1, 90, 6, 319, 24, 1, 840, 560, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3101, 6, "Longspearman", 1, 90, 6, 396, 30, 1, 840, 560, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3102, 1, "Lancer", 1, 90, 6, 104, 12, 1, 840, 560, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3102, 2, "Lancer", 1, 90, 6, 129, 15, 1, 840, 560, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3102, 3, "Lancer", 1, 90, 6, 160, 19, 1, 840, 560, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3102, 4, "Lancer", 1, 90, 6, 198, 24, 1, 840, 560, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3102, 5, "Lancer", 1, 90, 6, 246, 30, 1, 840, 560, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3102, 6, "Lancer", 1, 90, 6, 305, 37, 1, 840, 560, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3103, 1, "Dagger-axe Soldier", 1, 85, 6, 88, 8, 2, 840, 560, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3103, 2, "Dagger-axe Soldier", 1, 85, 6, 109, 10, 2, 840, 560, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3103, 3, "Dagger-axe Soldier", 1, 85, 6, 135, 12, 2, 840, 560, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3103, 4, "Dagger-axe Soldier", 1, 85, 6, 167, 15, 2, 840, 560, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3103, 5, "Dagger-axe Soldier", 1, 85, 6, 207, 19, 2, 840, 560, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3103, 6, "Dagger-axe Soldier", 1, 85, 6, 257, 24, 2, 840, 560, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3104, 1, "Modao Soldier", 1, 90, 6, 94, 3, 1, 780, 520, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3104, 2, "Modao Soldier", 1, 90, 6, 117, 4, 1, 780, 520, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3104, 3, "Modao Soldier", 1, 90, 6, 145, 5, 1, 780, 520, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3104, 4, "Modao Soldier", 1, 90, 6, 180, 6, 1, 780, 520, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3104, 5, "Modao Soldier", 1, 90, 6, 223, 7, 1, 780, 520, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3104, 6, "Modao Soldier", 1, 90, 6, 277, 9, 1, 780, 520, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3105, 1, "Long Swordsman", 1, 85, 6, 177, 9, 1, 1170, 910, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3105, 2, "Long Swordsman", 1, 85, 6, 219, 11, 1, 1170, 910, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3105, 3, "Long Swordsman", 1, 85, 6, 272, 14, 1, 1170, 910, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3105, 4, "Long Swordsman", 1, 85, 6, 337, 17, 1, 1170, 910, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3105, 5, "Long Swordsman", 1, 85, 6, 418, 21, 1, 1170, 910, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3105, 6, "Long Swordsman", 1, 85, 6, 518, 26, 1, 1170, 910, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3106, 1, "Twin Spearman", 1, 95, 6, 125, 11, 1, 660, 330, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3106, 2, "Twin Spearman", 1, 95, 6, 155, 14, 1, 660, 330, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3106, 3, "Twin Spearman", 1, 95, 6, 192, 17, 1, 660, 330, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3106, 4, "Twin Spearman", 1, 95, 6, 238, 21, 1, 660, 330, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3106, 5, "Twin Spearman", 1, 95, 6, 295, 26, 1, 660, 330, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3106, 6, "Twin Spearman", 1, 95, 6, 366, 32, 1, 660, 330, 0, 0, new[] { 4, 1400 }, new[] { 4, 600 }, false),
            new PawnDef(3201, 1, "Saber&Shield Soldier", 2, 80, 8, 265, 6, 1, 720, 480, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3201, 2, "Saber&Shield Soldier", 2, 80, 8, 326, 7, 1, 720, 480, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3201, 3, "Saber&Shield Soldier", 2, 80, 8, 401, 9, 1, 720, 480, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3201, 4, "Saber&Shield Soldier", 2, 80, 8, 493, 11, 1, 720, 480, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3201, 5, "Saber&Shield Soldier", 2, 80, 8, 606, 14, 1, 720, 480, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3201, 6, "Saber&Shield Soldier", 2, 80, 8, 745, 17, 1, 720, 480, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3202, 1, "Heavy Shield Soldier", 2, 75, 9, 318, 4, 1, 560, 280, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3202, 2, "Heavy Shield Soldier", 2, 75, 9, 391, 5, 1, 560, 280, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3202, 3, "Heavy Shield Soldier", 2, 75, 9, 481, 6, 1, 560, 280, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3202, 4, "Heavy Shield Soldier", 2, 75, 9, 592, 7, 1, 560, 280, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3202, 5, "Heavy Shield Soldier", 2, 75, 9, 728, 9, 1, 560, 280, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3202, 6, "Heavy Shield Soldier", 2, 75, 9, 895, 11, 1, 560, 280, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3203, 1, "Spear&Shield Soldier", 2, 80, 8, 278, 5, 1, 840, 560, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3203, 2, "Spear&Shield Soldier", 2, 80, 8, 342, 7, 1, 840, 560, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3203, 3, "Spear&Shield Soldier", 2, 80, 8, 421, 9, 1, 840, 560, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3203, 4, "Spear&Shield Soldier", 2, 80, 8, 518, 11, 1, 840, 560, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3203, 5, "Spear&Shield Soldier", 2, 80, 8, 637, 13, 1, 840, 560, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3203, 6, "Spear&Shield Soldier", 2, 80, 8, 784, 15, 1, 840, 560, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3204, 1, "Hammer&Shield Soldier", 2, 80, 8, 239, 5, 1, 980, 560, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3204, 2, "Hammer&Shield Soldier", 2, 80, 8, 294, 6, 1, 980, 560, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3204, 3, "Hammer&Shield Soldier", 2, 80, 8, 362, 7, 1, 980, 560, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3204, 4, "Hammer&Shield Soldier", 2, 80, 8, 445, 9, 1, 980, 560, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3204, 5, "Hammer&Shield Soldier", 2, 80, 8, 547, 11, 1, 980, 560, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3204, 6, "Hammer&Shield Soldier", 2, 80, 8, 673, 14, 1, 980, 560, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3205, 1, "Sword&Shield Soldier", 2, 80, 7, 159, 3, 1, 840, 560, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3205, 2, "Sword&Shield Soldier", 2, 80, 7, 194, 4, 1, 840, 560, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3205, 3, "Sword&Shield Soldier", 2, 80, 7, 237, 5, 1, 840, 560, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3205, 4, "Sword&Shield Soldier", 2, 80, 7, 289, 6, 1, 840, 560, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3205, 5, "Sword&Shield Soldier", 2, 80, 7, 353, 7, 1, 840, 560, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3205, 6, "Sword&Shield Soldier", 2, 80, 7, 431, 8, 1, 840, 560, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3206, 1, "Axe&Shield Soldier", 2, 80, 7, 212, 9, 1, 840, 560, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3206, 2, "Axe&Shield Soldier", 2, 80, 7, 261, 12, 1, 840, 560, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3206, 3, "Axe&Shield Soldier", 2, 80, 7, 321, 15, 1, 840, 560, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3206, 4, "Axe&Shield Soldier", 2, 80, 7, 395, 18, 1, 840, 560, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3206, 5, "Axe&Shield Soldier", 2, 80, 7, 486, 21, 1, 840, 560, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3206, 6, "Axe&Shield Soldier", 2, 80, 7, 598, 24, 1, 840, 560, 0, 0, new[] { 3, 1400 }, new[] { 3, 600 }, false),
            new PawnDef(3301, 1, "Longbowman", 3, 110, 5, 78, 7, 4, 0, 420, 500, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3301, 2, "Longbowman", 3, 110, 5, 86, 9, 4, 0, 420, 500, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3301, 3, "Longbowman", 3, 110, 5, 95, 11, 4, 0, 420, 500, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3301, 4, "Longbowman", 3, 110, 5, 105, 13, 4, 0, 420, 500, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3301, 5, "Longbowman", 3, 110, 5, 116, 15, 4, 0, 420, 500, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3301, 6, "Longbowman", 3, 110, 5, 128, 17, 4, 0, 420, 500, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3302, 1, "Crossbowman", 3, 110, 5, 117, 6, 3, 0, 280, 550, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3302, 2, "Crossbowman", 3, 110, 5, 138, 7, 3, 0, 280, 550, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3302, 3, "Crossbowman", 3, 110, 5, 163, 8, 3, 0, 280, 550, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3302, 4, "Crossbowman", 3, 110, 5, 192, 10, 3, 0, 280, 550, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3302, 5, "Crossbowman", 3, 110, 5, 227, 12, 3, 0, 280, 550, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3302, 6, "Crossbowman", 3, 110, 5, 268, 14, 3, 0, 280, 550, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3303, 1, "Toxibowman", 3, 110, 5, 76, 5, 4, 0, 360, 500, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3303, 2, "Toxibowman", 3, 110, 5, 84, 6, 4, 0, 360, 500, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3303, 3, "Toxibowman", 3, 110, 5, 92, 7, 4, 0, 360, 500, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3303, 4, "Toxibowman", 3, 110, 5, 101, 8, 4, 0, 360, 500, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3303, 5, "Toxibowman", 3, 110, 5, 111, 9, 4, 0, 360, 500, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3303, 6, "Toxibowman", 3, 110, 5, 122, 10, 4, 0, 360, 500, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3304, 1, "Hunter", 3, 115, 5, 94, 7, 4, 0, 420, 500, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3304, 2, "Hunter", 3, 115, 5, 103, 8, 4, 0, 420, 500, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3304, 3, "Hunter", 3, 115, 5, 113, 9, 4, 0, 420, 500, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3304, 4, "Hunter", 3, 115, 5, 124, 10, 4, 0, 420, 500, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3304, 5, "Hunter", 3, 115, 5, 136, 11, 4, 0, 420, 500, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3304, 6, "Hunter", 3, 115, 5, 150, 12, 4, 0, 420, 500, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3305, 1, "Improved Crossbowman", 3, 90, 5, 55, 15, 5, 1000, 0, 0, 0, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3305, 2, "Improved Crossbowman", 3, 90, 5, 58, 19, 5, 1000, 0, 0, 0, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3305, 3, "Improved Crossbowman", 3, 90, 5, 61, 23, 5, 1000, 0, 0, 0, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3305, 4, "Improved Crossbowman", 3, 90, 5, 64, 27, 5, 1000, 0, 0, 0, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3305, 5, "Improved Crossbowman", 3, 90, 5, 67, 32, 5, 1000, 0, 0, 0, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3305, 6, "Improved Crossbowman", 3, 90, 5, 70, 38, 5, 1000, 0, 0, 0, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3306, 1, "Fire Bowman", 3, 110, 5, 78, 6, 4, 0, 560, 500, 5019, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3306, 2, "Fire Bowman", 3, 110, 5, 86, 7, 4, 0, 560, 500, 5019, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3306, 3, "Fire Bowman", 3, 110, 5, 95, 8, 4, 0, 560, 500, 5019, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3306, 4, "Fire Bowman", 3, 110, 5, 105, 9, 4, 0, 560, 500, 5019, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3306, 5, "Fire Bowman", 3, 110, 5, 116, 10, 4, 0, 560, 500, 5019, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3306, 6, "Fire Bowman", 3, 110, 5, 128, 11, 4, 0, 560, 500, 5019, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(3401, 1, "Sword Cavalry", 4, 150, 6, 155, 14, 1, 700, 420, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3401, 2, "Sword Cavalry", 4, 150, 6, 194, 18, 1, 700, 420, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3401, 3, "Sword Cavalry", 4, 150, 6, 243, 23, 1, 700, 420, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3401, 4, "Sword Cavalry", 4, 150, 6, 304, 29, 1, 700, 420, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3401, 5, "Sword Cavalry", 4, 150, 6, 380, 36, 1, 700, 420, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3401, 6, "Sword Cavalry", 4, 150, 6, 475, 43, 1, 700, 420, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3402, 1, "Spear Cavalry", 4, 150, 7, 186, 10, 1, 700, 560, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3402, 2, "Spear Cavalry", 4, 150, 7, 233, 13, 1, 700, 560, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3402, 3, "Spear Cavalry", 4, 150, 7, 291, 16, 1, 700, 560, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3402, 4, "Spear Cavalry", 4, 150, 7, 364, 20, 1, 700, 560, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3402, 5, "Spear Cavalry", 4, 150, 7, 455, 25, 1, 700, 560, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3402, 6, "Spear Cavalry", 4, 150, 7, 569, 31, 1, 700, 560, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3403, 1, "Broadsword Cavalry", 4, 150, 6, 126, 18, 1, 980, 560, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3403, 2, "Broadsword Cavalry", 4, 150, 6, 157, 23, 1, 980, 560, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3403, 3, "Broadsword Cavalry", 4, 150, 6, 197, 29, 1, 980, 560, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3403, 4, "Broadsword Cavalry", 4, 150, 6, 246, 36, 1, 980, 560, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3403, 5, "Broadsword Cavalry", 4, 150, 6, 308, 44, 1, 980, 560, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3403, 6, "Broadsword Cavalry", 4, 150, 6, 386, 53, 1, 980, 560, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3404, 1, "Heavy Cavalry", 4, 145, 8, 256, 7, 1, 700, 420, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3404, 2, "Heavy Cavalry", 4, 145, 8, 320, 9, 1, 700, 420, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3404, 3, "Heavy Cavalry", 4, 145, 8, 400, 11, 1, 700, 420, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3404, 4, "Heavy Cavalry", 4, 145, 8, 500, 14, 1, 700, 420, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3404, 5, "Heavy Cavalry", 4, 145, 8, 625, 18, 1, 700, 420, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3404, 6, "Heavy Cavalry", 4, 145, 8, 781, 23, 1, 700, 420, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3405, 1, "Bow Cavalry", 4, 155, 6, 93, 8, 4, 0, 420, 500, 5001, new[] { 2, 1200 }, new[] { 2, 800 }, false),
            new PawnDef(3405, 2, "Bow Cavalry", 4, 155, 6, 112, 10, 4, 0, 420, 500, 5001, new[] { 2, 1200 }, new[] { 2, 800 }, false),
            new PawnDef(3405, 3, "Bow Cavalry", 4, 155, 6, 134, 12, 4, 0, 420, 500, 5001, new[] { 2, 1200 }, new[] { 2, 800 }, false),
            new PawnDef(3405, 4, "Bow Cavalry", 4, 155, 6, 161, 14, 4, 0, 420, 500, 5001, new[] { 2, 1200 }, new[] { 2, 800 }, false),
            new PawnDef(3405, 5, "Bow Cavalry", 4, 155, 6, 193, 16, 4, 0, 420, 500, 5001, new[] { 2, 1200 }, new[] { 2, 800 }, false),
            new PawnDef(3405, 6, "Bow Cavalry", 4, 155, 6, 232, 18, 4, 0, 420, 500, 5001, new[] { 2, 1200 }, new[] { 2, 800 }, false),
            new PawnDef(3406, 1, "Axe Cavalry", 4, 150, 7, 202, 9, 1, 910, 520, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3406, 2, "Axe Cavalry", 4, 150, 7, 253, 11, 1, 910, 520, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3406, 3, "Axe Cavalry", 4, 150, 7, 316, 14, 1, 910, 520, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3406, 4, "Axe Cavalry", 4, 150, 7, 395, 17, 1, 910, 520, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3406, 5, "Axe Cavalry", 4, 150, 7, 494, 21, 1, 910, 520, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3406, 6, "Axe Cavalry", 4, 150, 7, 618, 26, 1, 910, 520, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(3501, 1, "Catapult", 5, 60, 4, 50, 15, 5, 0, 300, 500, 5003, new[] { 100, 3000 }, new int[0], false),
            new PawnDef(3502, 1, "Trebuchet", 5, 60, 4, 50, 18, 5, 0, 750, 800, 5004, new int[0], new int[0], false),
            new PawnDef(4101, 1, "Boar", 6, 100, 6, 25, 13, 1, 560, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4101, 2, "Boar", 6, 100, 6, 50, 15, 1, 560, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4101, 3, "Boar", 6, 100, 6, 101, 17, 1, 560, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4101, 4, "Boar", 6, 100, 6, 201, 20, 1, 560, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4101, 5, "Boar", 6, 100, 6, 301, 24, 1, 560, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4101, 6, "Boar", 6, 100, 6, 404, 28, 1, 560, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4102, 1, "Wolf", 6, 135, 8, 30, 14, 1, 840, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4102, 2, "Wolf", 6, 135, 8, 60, 17, 1, 840, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4102, 3, "Wolf", 6, 135, 8, 123, 20, 1, 840, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4102, 4, "Wolf", 6, 135, 8, 243, 23, 1, 840, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4102, 5, "Wolf", 6, 135, 8, 363, 26, 1, 840, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4102, 6, "Wolf", 6, 135, 8, 483, 29, 1, 840, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4103, 1, "Bear", 6, 70, 9, 227, 21, 1, 840, 560, 0, 0, new int[0], new int[0], false),
            new PawnDef(4103, 2, "Bear", 6, 70, 9, 303, 23, 1, 840, 560, 0, 0, new int[0], new int[0], false),
            new PawnDef(4103, 3, "Bear", 6, 70, 9, 368, 25, 1, 840, 560, 0, 0, new int[0], new int[0], false),
            new PawnDef(4103, 4, "Bear", 6, 70, 9, 708, 32, 1, 840, 560, 0, 0, new int[0], new int[0], false),
            new PawnDef(4103, 5, "Bear", 6, 70, 9, 748, 34, 1, 840, 560, 0, 0, new int[0], new int[0], false),
            new PawnDef(4103, 6, "Bear", 6, 70, 9, 788, 36, 1, 840, 560, 0, 0, new int[0], new int[0], false),
            new PawnDef(4104, 1, "Lion", 6, 135, 7, 243, 16, 1, 700, 560, 0, 0, new int[0], new int[0], false),
            new PawnDef(4104, 2, "Lion", 6, 135, 7, 328, 18, 1, 700, 560, 0, 0, new int[0], new int[0], false),
            new PawnDef(4104, 3, "Lion", 6, 135, 7, 394, 20, 1, 700, 560, 0, 0, new int[0], new int[0], false),
            new PawnDef(4104, 4, "Lion", 6, 135, 7, 732, 28, 1, 700, 560, 0, 0, new int[0], new int[0], false),
            new PawnDef(4104, 5, "Lion", 6, 135, 7, 772, 30, 1, 700, 560, 0, 0, new int[0], new int[0], false),
            new PawnDef(4104, 6, "Lion", 6, 135, 7, 812, 32, 1, 700, 560, 0, 0, new int[0], new int[0], false),
            new PawnDef(4105, 1, "Hedgehog", 6, 90, 9, 124, 17, 1, 720, 480, 0, 0, new int[0], new int[0], false),
            new PawnDef(4105, 2, "Hedgehog", 6, 90, 9, 208, 20, 1, 720, 480, 0, 0, new int[0], new int[0], false),
            new PawnDef(4105, 3, "Hedgehog", 6, 90, 9, 302, 23, 1, 720, 480, 0, 0, new int[0], new int[0], false),
            new PawnDef(4105, 4, "Hedgehog", 6, 90, 9, 622, 26, 1, 720, 480, 0, 0, new int[0], new int[0], false),
            new PawnDef(4105, 5, "Hedgehog", 6, 90, 9, 643, 28, 1, 720, 480, 0, 0, new int[0], new int[0], false),
            new PawnDef(4105, 6, "Hedgehog", 6, 90, 9, 664, 30, 1, 720, 480, 0, 0, new int[0], new int[0], false),
            new PawnDef(4106, 1, "Skunk", 6, 100, 7, 145, 16, 1, 980, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4106, 2, "Skunk", 6, 100, 7, 231, 19, 1, 980, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4106, 3, "Skunk", 6, 100, 7, 323, 21, 1, 980, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4106, 4, "Skunk", 6, 100, 7, 646, 26, 1, 980, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4106, 5, "Skunk", 6, 100, 7, 668, 28, 1, 980, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4106, 6, "Skunk", 6, 100, 7, 688, 30, 1, 980, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4107, 1, "Lizard", 6, 100, 9, 101, 16, 1, 840, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4107, 2, "Lizard", 6, 100, 9, 146, 20, 1, 840, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4107, 3, "Lizard", 6, 100, 9, 221, 23, 1, 840, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4107, 4, "Lizard", 6, 100, 9, 434, 27, 1, 840, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4107, 5, "Lizard", 6, 100, 9, 261, 32, 1, 840, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4107, 6, "Lizard", 6, 100, 9, 306, 36, 1, 840, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4108, 1, "Leopard", 6, 140, 7, 36, 18, 1, 840, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4108, 2, "Leopard", 6, 140, 7, 88, 20, 1, 840, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4108, 3, "Leopard", 6, 140, 7, 115, 25, 1, 840, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4108, 4, "Leopard", 6, 140, 7, 184, 28, 1, 840, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4108, 5, "Leopard", 6, 140, 7, 274, 30, 1, 840, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4108, 6, "Leopard", 6, 140, 7, 364, 32, 1, 840, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4109, 1, "Bumblebee", 6, 110, 6, 50, 12, 4, 0, 700, 500, 5008, new int[0], new int[0], false),
            new PawnDef(4109, 2, "Bumblebee", 6, 110, 6, 85, 14, 4, 0, 700, 500, 5008, new int[0], new int[0], false),
            new PawnDef(4109, 3, "Bumblebee", 6, 110, 6, 129, 18, 4, 0, 700, 500, 5008, new int[0], new int[0], false),
            new PawnDef(4109, 4, "Bumblebee", 6, 110, 6, 215, 24, 4, 0, 700, 500, 5008, new int[0], new int[0], false),
            new PawnDef(4109, 5, "Bumblebee", 6, 110, 6, 248, 26, 4, 0, 700, 500, 5008, new int[0], new int[0], false),
            new PawnDef(4109, 6, "Bumblebee", 6, 110, 6, 301, 28, 4, 0, 700, 500, 5008, new int[0], new int[0], false),
            new PawnDef(4110, 1, "Elephant", 6, 60, 9, 199, 19, 1, 840, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4110, 2, "Elephant", 6, 60, 9, 276, 25, 1, 840, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4110, 3, "Elephant", 6, 60, 9, 473, 31, 1, 840, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4110, 4, "Elephant", 6, 60, 9, 802, 34, 1, 840, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4110, 5, "Elephant", 6, 60, 9, 852, 37, 1, 840, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4110, 6, "Elephant", 6, 60, 9, 902, 39, 1, 840, 700, 0, 0, new int[0], new int[0], false),
            new PawnDef(4111, 1, "Buffalo", 6, 80, 9, 188, 20, 1, 600, 360, 0, 0, new int[0], new int[0], false),
            new PawnDef(4111, 2, "Buffalo", 6, 80, 9, 352, 24, 1, 600, 360, 0, 0, new int[0], new int[0], false),
            new PawnDef(4111, 3, "Buffalo", 6, 80, 9, 402, 27, 1, 600, 360, 0, 0, new int[0], new int[0], false),
            new PawnDef(4111, 4, "Buffalo", 6, 80, 9, 562, 30, 1, 600, 360, 0, 0, new int[0], new int[0], false),
            new PawnDef(4111, 5, "Buffalo", 6, 80, 9, 725, 33, 1, 600, 360, 0, 0, new int[0], new int[0], false),
            new PawnDef(4111, 6, "Buffalo", 6, 80, 9, 811, 37, 1, 600, 360, 0, 0, new int[0], new int[0], false),
            new PawnDef(4112, 1, "Tiger", 6, 135, 7, 170, 22, 1, 820, 560, 0, 0, new int[0], new int[0], false),
            new PawnDef(4112, 2, "Tiger", 6, 135, 7, 286, 25, 1, 820, 560, 0, 0, new int[0], new int[0], false),
            new PawnDef(4112, 3, "Tiger", 6, 135, 7, 359, 28, 1, 820, 560, 0, 0, new int[0], new int[0], false),
            new PawnDef(4112, 4, "Tiger", 6, 135, 7, 511, 30, 1, 820, 560, 0, 0, new int[0], new int[0], false),
            new PawnDef(4112, 5, "Tiger", 6, 135, 7, 648, 35, 1, 820, 560, 0, 0, new int[0], new int[0], false),
            new PawnDef(4112, 6, "Tiger", 6, 135, 7, 718, 40, 1, 820, 560, 0, 0, new int[0], new int[0], false),
            new PawnDef(4113, 7, "Rat", 6, 0, 9, 887, 45, 6, 640, 480, 0, 0, new int[0], new int[0], false),
            new PawnDef(4113, 8, "Rat", 6, 0, 9, 1166, 66, 6, 640, 480, 0, 0, new int[0], new int[0], false),
            new PawnDef(4114, 7, "Ape", 6, 0, 9, 1004, 115, 6, 640, 480, 0, 0, new int[0], new int[0], false),
            new PawnDef(4114, 8, "Ape", 6, 0, 9, 1002, 88, 6, 640, 480, 0, 0, new int[0], new int[0], false),
            new PawnDef(4115, 7, "Goat", 6, 0, 9, 1166, 69, 6, 640, 400, 0, 0, new int[0], new int[0], false),
            new PawnDef(4115, 8, "Goat", 6, 0, 9, 1213, 76, 6, 640, 400, 0, 0, new int[0], new int[0], false),
            new PawnDef(4116, 1, "Porcupine", 6, 100, 7, 72, 14, 1, 600, 480, 0, 0, new int[0], new int[0], false),
            new PawnDef(4116, 2, "Porcupine", 6, 100, 7, 91, 16, 1, 600, 480, 0, 0, new int[0], new int[0], false),
            new PawnDef(4116, 3, "Porcupine", 6, 100, 7, 182, 20, 1, 600, 480, 0, 0, new int[0], new int[0], false),
            new PawnDef(4116, 4, "Porcupine", 6, 100, 7, 271, 23, 1, 600, 480, 0, 0, new int[0], new int[0], false),
            new PawnDef(4116, 5, "Porcupine", 6, 100, 7, 342, 26, 1, 600, 480, 0, 0, new int[0], new int[0], false),
            new PawnDef(4116, 6, "Porcupine", 6, 100, 7, 503, 29, 1, 600, 480, 0, 0, new int[0], new int[0], false),
            new PawnDef(4117, 1, "Viper", 6, 110, 6, 58, 15, 2, 600, 400, 0, 0, new int[0], new int[0], false),
            new PawnDef(4117, 2, "Viper", 6, 110, 6, 72, 17, 2, 600, 400, 0, 0, new int[0], new int[0], false),
            new PawnDef(4117, 3, "Viper", 6, 110, 6, 144, 19, 2, 600, 400, 0, 0, new int[0], new int[0], false),
            new PawnDef(4117, 4, "Viper", 6, 110, 6, 245, 22, 2, 600, 400, 0, 0, new int[0], new int[0], false),
            new PawnDef(4117, 5, "Viper", 6, 110, 6, 344, 25, 2, 600, 400, 0, 0, new int[0], new int[0], false),
            new PawnDef(4117, 6, "Viper", 6, 110, 6, 446, 28, 2, 600, 400, 0, 0, new int[0], new int[0], false),
            new PawnDef(4118, 1, "Snapping Turtle", 6, 70, 5, 63, 20, 1, 720, 600, 0, 0, new int[0], new int[0], false),
            new PawnDef(4118, 2, "Snapping Turtle", 6, 70, 5, 76, 22, 1, 720, 600, 0, 0, new int[0], new int[0], false),
            new PawnDef(4118, 3, "Snapping Turtle", 6, 70, 5, 152, 24, 1, 720, 600, 0, 0, new int[0], new int[0], false),
            new PawnDef(4118, 4, "Snapping Turtle", 6, 70, 5, 253, 26, 1, 720, 600, 0, 0, new int[0], new int[0], false),
            new PawnDef(4118, 5, "Snapping Turtle", 6, 70, 5, 354, 28, 1, 720, 600, 0, 0, new int[0], new int[0], false),
            new PawnDef(4118, 6, "Snapping Turtle", 6, 70, 5, 455, 30, 1, 720, 600, 0, 0, new int[0], new int[0], false),
            new PawnDef(4119, 1, "Rhino", 6, 110, 9, 207, 20, 1, 840, 600, 0, 0, new int[0], new int[0], false),
            new PawnDef(4119, 2, "Rhino", 6, 110, 9, 348, 22, 1, 840, 600, 0, 0, new int[0], new int[0], false),
            new PawnDef(4119, 3, "Rhino", 6, 110, 9, 489, 24, 1, 840, 600, 0, 0, new int[0], new int[0], false),
            new PawnDef(4119, 4, "Rhino", 6, 110, 9, 580, 26, 1, 840, 600, 0, 0, new int[0], new int[0], false),
            new PawnDef(4119, 5, "Rhino", 6, 110, 9, 671, 28, 1, 840, 600, 0, 0, new int[0], new int[0], false),
            new PawnDef(4119, 6, "Rhino", 6, 110, 9, 712, 30, 1, 840, 600, 0, 0, new int[0], new int[0], false),
            new PawnDef(4201, 1, "Minion", 7, 90, 8, 112, 13, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4201, 2, "Minion", 7, 90, 8, 158, 11, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4201, 3, "Minion", 7, 90, 8, 190, 13, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4201, 4, "Minion", 7, 90, 8, 228, 15, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4201, 5, "Minion", 7, 90, 8, 274, 18, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4201, 6, "Minion", 7, 90, 8, 611, 29, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4201, 7, "Minion", 7, 90, 8, 622, 30, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4201, 8, "Minion", 7, 90, 8, 474, 24, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4201, 9, "Minion", 7, 90, 8, 455, 32, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4201, 10, "Minion", 7, 90, 8, 531, 35, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4202, 1, "Bandit Saberman", 7, 90, 9, 125, 16, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4202, 2, "Bandit Saberman", 7, 90, 9, 175, 11, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4202, 3, "Bandit Saberman", 7, 90, 9, 210, 13, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4202, 4, "Bandit Saberman", 7, 90, 9, 252, 16, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4202, 5, "Bandit Saberman", 7, 90, 9, 302, 19, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4202, 6, "Bandit Saberman", 7, 90, 9, 625, 31, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4202, 7, "Bandit Saberman", 7, 90, 9, 663, 37, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4202, 8, "Bandit Saberman", 7, 90, 9, 521, 28, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4202, 9, "Bandit Saberman", 7, 90, 9, 521, 37, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4202, 10, "Bandit Saberman", 7, 90, 9, 625, 41, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4203, 1, "Assassin", 7, 120, 6, 90, 12, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4203, 2, "Assassin", 7, 120, 6, 108, 14, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4203, 3, "Assassin", 7, 120, 6, 130, 17, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4203, 4, "Assassin", 7, 120, 6, 156, 20, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4203, 5, "Assassin", 7, 120, 6, 187, 24, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4203, 6, "Assassin", 7, 120, 6, 533, 37, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4203, 7, "Assassin", 7, 120, 6, 544, 40, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4203, 8, "Assassin", 7, 120, 6, 323, 32, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4203, 9, "Assassin", 7, 120, 6, 323, 43, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4203, 10, "Assassin", 7, 120, 6, 388, 48, 1, 700, 420, 0, 0, new int[0], new int[0], false),
            new PawnDef(4204, 1, "Bandit Bowman", 7, 110, 6, 80, 7, 4, 0, 560, 500, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(4204, 2, "Bandit Bowman", 7, 110, 6, 96, 8, 4, 0, 560, 500, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(4204, 3, "Bandit Bowman", 7, 110, 6, 115, 10, 4, 0, 560, 500, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(4204, 4, "Bandit Bowman", 7, 110, 6, 138, 12, 4, 0, 560, 500, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(4204, 5, "Bandit Bowman", 7, 110, 6, 166, 14, 4, 0, 560, 500, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(4204, 6, "Bandit Bowman", 7, 110, 6, 247, 20, 4, 0, 560, 500, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(4204, 7, "Bandit Bowman", 7, 110, 6, 344, 26, 4, 0, 560, 500, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(4204, 8, "Bandit Bowman", 7, 110, 6, 287, 23, 4, 0, 560, 500, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(4204, 9, "Bandit Bowman", 7, 110, 6, 344, 26, 4, 0, 560, 500, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(4204, 10, "Bandit Bowman", 7, 110, 6, 413, 29, 4, 0, 560, 500, 5001, new[] { 1, 1400 }, new[] { 1, 600 }, false),
            new PawnDef(4205, 1, "Boar Knight", 7, 150, 7, 160, 15, 1, 980, 560, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(4205, 2, "Boar Knight", 7, 150, 7, 194, 18, 1, 980, 560, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(4205, 3, "Boar Knight", 7, 150, 7, 235, 22, 1, 980, 560, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(4205, 4, "Boar Knight", 7, 150, 7, 284, 27, 1, 980, 560, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(4205, 5, "Boar Knight", 7, 150, 7, 404, 33, 1, 980, 560, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(4205, 6, "Boar Knight", 7, 150, 7, 737, 70, 1, 980, 560, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(4205, 7, "Boar Knight", 7, 150, 7, 827, 85, 1, 980, 560, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(4205, 8, "Boar Knight", 7, 150, 7, 609, 58, 1, 980, 560, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(4205, 9, "Boar Knight", 7, 150, 7, 737, 70, 1, 980, 560, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(4205, 10, "Boar Knight", 7, 150, 7, 892, 85, 1, 980, 560, 0, 0, new[] { 2, 1400 }, new[] { 2, 600 }, false),
            new PawnDef(4206, 9, "Soulreaper", 7, 0, 6, 827, 88, 6, 640, 480, 0, 0, new int[0], new int[0], false),
            new PawnDef(4206, 10, "Soulreaper", 7, 0, 6, 1034, 110, 6, 640, 480, 0, 0, new int[0], new int[0], false),
            new PawnDef(7001, 1, "Tower 7001", 101, 0, 9, 40, 12, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7001, 2, "Tower 7001", 101, 0, 9, 45, 14, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7001, 3, "Tower 7001", 101, 0, 9, 50, 16, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7001, 4, "Tower 7001", 101, 0, 9, 55, 18, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7001, 5, "Tower 7001", 101, 0, 9, 60, 20, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7001, 6, "Tower 7001", 101, 0, 9, 65, 22, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7001, 7, "Tower 7001", 101, 0, 9, 70, 24, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7001, 8, "Tower 7001", 101, 0, 9, 75, 26, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7001, 9, "Tower 7001", 101, 0, 9, 80, 28, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7001, 10, "Tower 7001", 101, 0, 9, 85, 30, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7001, 11, "Tower 7001", 101, 0, 9, 90, 32, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7001, 12, "Tower 7001", 101, 0, 9, 95, 34, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7001, 13, "Tower 7001", 101, 0, 9, 100, 36, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7001, 14, "Tower 7001", 101, 0, 9, 105, 38, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7001, 15, "Tower 7001", 101, 0, 9, 110, 40, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7001, 16, "Tower 7001", 101, 0, 9, 115, 42, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7001, 17, "Tower 7001", 101, 0, 9, 120, 44, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7001, 18, "Tower 7001", 101, 0, 9, 125, 46, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7001, 19, "Tower 7001", 101, 0, 9, 130, 48, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7001, 20, "Tower 7001", 101, 0, 9, 135, 50, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7001, 21, "Tower 7001", 101, 0, 9, 140, 52, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7001, 22, "Tower 7001", 101, 0, 9, 145, 54, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7001, 23, "Tower 7001", 101, 0, 9, 150, 56, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7001, 24, "Tower 7001", 101, 0, 9, 155, 58, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7001, 25, "Tower 7001", 101, 0, 9, 160, 60, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7001, 26, "Tower 7001", 101, 0, 9, 165, 62, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7001, 27, "Tower 7001", 101, 0, 9, 170, 64, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7001, 28, "Tower 7001", 101, 0, 9, 175, 66, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7001, 29, "Tower 7001", 101, 0, 9, 180, 68, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7002, 1, "Tower 7002", 101, 0, 9, 80, 16, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7002, 2, "Tower 7002", 101, 0, 9, 90, 18, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7002, 3, "Tower 7002", 101, 0, 9, 100, 20, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7002, 4, "Tower 7002", 101, 0, 9, 110, 22, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7002, 5, "Tower 7002", 101, 0, 9, 120, 24, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7002, 6, "Tower 7002", 101, 0, 9, 130, 26, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7002, 7, "Tower 7002", 101, 0, 9, 140, 28, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7002, 8, "Tower 7002", 101, 0, 9, 150, 30, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7002, 9, "Tower 7002", 101, 0, 9, 160, 32, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7002, 10, "Tower 7002", 101, 0, 9, 170, 34, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7002, 11, "Tower 7002", 101, 0, 9, 180, 36, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7002, 12, "Tower 7002", 101, 0, 9, 190, 38, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7002, 13, "Tower 7002", 101, 0, 9, 200, 40, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7002, 14, "Tower 7002", 101, 0, 9, 210, 42, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7002, 15, "Tower 7002", 101, 0, 9, 220, 44, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7002, 16, "Tower 7002", 101, 0, 9, 230, 46, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7002, 17, "Tower 7002", 101, 0, 9, 240, 48, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7002, 18, "Tower 7002", 101, 0, 9, 250, 50, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7002, 19, "Tower 7002", 101, 0, 9, 260, 52, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7002, 20, "Tower 7002", 101, 0, 9, 270, 54, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7003, 1, "Tower 7003", 101, 0, 9, 200, 22, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7003, 2, "Tower 7003", 101, 0, 9, 220, 25, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7003, 3, "Tower 7003", 101, 0, 9, 240, 28, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7003, 4, "Tower 7003", 101, 0, 9, 260, 31, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7003, 5, "Tower 7003", 101, 0, 9, 280, 34, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7003, 6, "Tower 7003", 101, 0, 9, 300, 37, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7003, 7, "Tower 7003", 101, 0, 9, 320, 40, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7003, 8, "Tower 7003", 101, 0, 9, 340, 43, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7003, 9, "Tower 7003", 101, 0, 9, 360, 46, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7003, 10, "Tower 7003", 101, 0, 9, 380, 49, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7003, 11, "Tower 7003", 101, 0, 9, 400, 52, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7003, 12, "Tower 7003", 101, 0, 9, 420, 55, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7003, 13, "Tower 7003", 101, 0, 9, 440, 58, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7003, 14, "Tower 7003", 101, 0, 9, 460, 61, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7003, 15, "Tower 7003", 101, 0, 9, 480, 64, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7003, 16, "Tower 7003", 101, 0, 9, 500, 67, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7003, 17, "Tower 7003", 101, 0, 9, 520, 70, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7003, 18, "Tower 7003", 101, 0, 9, 540, 73, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7003, 19, "Tower 7003", 101, 0, 9, 560, 76, 6, 0, 200, 500, 5001, new int[0], new int[0], false),
            new PawnDef(7003, 20, "Tower 7003", 101, 0, 9, 580, 79, 6, 0, 200, 500, 5001, new int[0], new int[0], false)
        };
    }
}
