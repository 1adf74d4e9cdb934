using System;
using System.Collections.Generic;
using Ixtera.Sim;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Ixtera.View
{
    // The iteration rig, opened on its own from the main menu, never an arena
    // anyone plays. It sets up a battle directly, names its start line, runs
    // it on the same engine a live battle uses, and keeps named setups on
    // disk, so a scene can be watched again without building it by hand.
    public static class BattleTest
    {
        /// <summary>
        /// Set while the test rig is running; Start and a -battletest launch set it, BackToEditor
        /// clears it.
        /// </summary>
        public static bool Open;

        // Set by a -battletest launch. Such a run never saves over the
        // player's last setup.
        public static bool Shots;

        // The field a -battletest run opens on: an index into FieldNames.
        public static int ShotField;

        /// <summary>
        /// Null until first read; the Setup getter loads it from disk, or makes a fresh one.
        /// </summary>
        static TestSetup setup;   // the setup on the page

        public const int FieldOpen = 0;
        public const int FieldFarm = 1;
        public const int FieldForest = 2;
        public const int FieldQuarry = 3;
        public const int FieldWall = 4;
        public const int FieldRingWall = 5;
        public const int FieldGate = 6;
        public const int FieldCapital = 7;
        public const int FieldDesign = 8;
        public const int FormPlaced = 0;
        public const int FormGame = 1;

        // A -battletest run starts straight into battle with a fixed setup:
        // one command line, one finished fight.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void FromArgs()
        {
            var all = System.Environment.GetCommandLineArgs();
            int at = System.Array.IndexOf(all, "-battletest");
            // Runs only once per process: Shots is set on the first pass, so a later scene load
            // does not build the quick setup again.
            if (at < 0 || Shots) return;
            Shots = true;
            Open = true;
            // The argument after -battletest, when it is a number, picks the field; it is clamped
            // into FieldNames, so 99 opens the last field and -3 opens the first.
            if (at + 1 < all.Length && int.TryParse(all[at + 1], out var pick))
                ShotField = Mathf.Clamp(pick, 0, FieldNames.Length - 1);
            var quick = new TestSetup { field = ShotField };
            TestTroop fighter = quick.attacker.troops[0];
            fighter.hero = 9001;
            fighter.portrait = 1101;
            fighter.heroLevel = 5;
            fighter.heroTier = 4;
            fighter.weapon = 3101;
            fighter.weaponTier = 4;
            quick.attacker.hold = FormationHold.ForTime;
            quick.attacker.holdSeconds = 12;
            TestTroop riders = new TestTroop();
            riders.units.Add(new TestUnit { kind = 3305, count = 5, level = 3 });
            riders.units.Add(new TestUnit { kind = 3204, count = 6, level = 2, horse = true });
            quick.attacker.troops.Add(riders);
            quick.defender.hold = FormationHold.UntilFewer;
            quick.defender.holdMin = 8;
            // The radius is taken after both lines are complete, since it grows with the unit
            // count; placement must use the same depth the scene will read.
            int depth = Radius(quick);
            PlaceRest(quick.attacker, true, depth, c => true);
            PlaceRest(quick.defender, false, depth, c => true);
            setup = quick;
            if (SceneManager.GetActiveScene().name != "Battle")
                SceneManager.LoadScene("Battle");
        }

        public static TestSetup Setup
        {
            get
            {
                // Reading Setup before anything else loads the saved file; Load keeps a setup that
                // is already on the page.
                if (setup == null) Load();
                return setup;
            }
            set => setup = value;
        }

        public static bool IsWall(int field) => field == FieldWall || field == FieldRingWall || field == FieldGate;

        // The land level a field reads as: 3 on a farm, 4 in a forest, 5 in
        // a quarry, 0 everywhere else.
        public static int LandOf(int field) => field == FieldQuarry ? Land.Stone : field == FieldForest ? Land.Wood : field == FieldFarm ? Land.Crop : 0;

        // The zone radius the scene and the placement read against: the
        // set-up's own, or one derived from what is testing (bigger on a
        // wall, so the bigger line has room forward).
        public static int Radius(TestSetup s)
        {
            if (s.radius > 0) return s.radius;
            // The capital plot always tests at radius 20 unless the setup sets its own.
            if (s.field == FieldCapital) return 20;   // the capital plot
            int n = s.attacker.Units + s.defender.Units;
            // With 30 units on open ground this gives 4 + 5 + 0 = 9; on a wall it gives 10. The
            // wall floor of 10 leaves room for the bigger line to move forward.
            int r = IsWall(s.field)
                ? Mathf.Clamp(5 + (int)Mathf.Sqrt(n) + n / 40, 10, 21)
                : Mathf.Clamp(4 + (int)Mathf.Sqrt(n) + n / 40, 6, 21);
            if (s.field == FieldDesign)
            {
                // a designed tile tests at least its own plot's radius
                var d = DesignStore.Get(s.design);
                // A design that is not found leaves the derived radius as it is.
                if (d != null) r = Mathf.Max(r, DesignStore.PlanOf(d).Radius);
            }
            // No test field is ever smaller than radius 9, whatever the count.
            return Mathf.Max(r, 9);
        }

        // The edge the test stands its wall on: on a wall field an edge along
        // row zero maps to another side.
        public static int EdgeOf(TestSetup s) =>
            IsWall(s.field) && Hex.Directions[s.edge].R == 0 ? (s.edge != 0 ? 2 : 5) : s.edge;

        // The zone layout is a pure engine function (ZoneTable).
        public static Hex Rot(Hex h, int k) => ZoneTable.Rot(h, k);
        /// <summary>
        /// Placements are stored relative to the side's zone, so changing the edge or the radius
        /// moves them without rewriting them.
        /// </summary>
        public static Hex ToField(TestPlace p, bool attacker, int edge, int radius) =>
            ZoneTable.ToField(new Hex(p.q, p.r), attacker, edge, radius);
        public static TestPlace FromField(Hex cell, bool attacker, int edge, int radius, int troop, int unit)
        {
            Hex r = ZoneTable.FromField(cell, attacker, edge, radius);
            return new TestPlace { troop = troop, unit = unit, q = r.Q, r = r.R };
        }
        public static int AttackRows(int radius) => ZoneTable.AttackRows(radius);
        public static string ZoneField(TestSetup s) =>
            s.field != FieldDesign ? "field" + s.field : ZoneTable.Design(s.design);
        public static bool InZone(Hex cell, bool attacker, int edge, int radius, string field) =>
            FormationZones.Table.InZone(cell, attacker, edge, radius, field);

        // The default deployment zone (ZoneTable.InDefault).
        public static bool InDefaultZone(Hex cell, bool attacker, int edge, int radius) =>
            ZoneTable.InDefault(cell, attacker, edge, radius);

        // Every (troop, unit-or--1 for the hero, still to place) the line has
        // left loose: loose is the count less what the saved placement holds
        // for it, so a placed figure is never lost and a new one appears.
        public static List<(int troop, int unit, int left)> Unplaced(TestSide side)
        {
            var list = new List<(int troop, int unit, int left)>();
            for (int t = 0; t < side.troops.Count; t++)
            {
                var tr = side.troops[t];
                if (tr.hero != 0)
                    list.Add((t, -1, side.placed.Exists(p => p.troop == t && p.unit == -1) ? 0 : 1));
                for (int u = 0; u < tr.units.Count; u++)
                {
                    int held = 0;
                    foreach (var p in side.placed) if (p.troop == t && p.unit == u) held++;
                    // A count that drops below what is already placed reports zero, never a
                    // negative number.
                    list.Add((t, u, Mathf.Max(0, tr.units[u].count - held)));
                }
            }
            return list;
        }

        // Drops a placement the line lost (a figure deleted, a count brought
        // down): what stays is kept and nothing is doubled.
        public static void Tidy(TestSide side)
        {
            // Counts placements seen so far per (troop, unit); the key allows up to 999 units per
            // troop before keys collide.
            var count = new Dictionary<long, int>();
            side.placed.RemoveAll(p =>
            {
                // A placement whose troop no longer exists is dropped.
                if (p.troop < 0 || p.troop >= side.troops.Count) return true;
                var tr = side.troops[p.troop];
                int owed = p.unit == -1 ? (tr.hero != 0 ? 1 : 0)
                    : p.unit < tr.units.Count ? tr.units[p.unit].count : 0;
                long key = p.troop * 1000L + p.unit;
                count.TryGetValue(key, out int have);
                // Once a figure's count is filled, any further placements for it are dropped, so
                // duplicates and placements past a lowered count go and the earlier ones stay.
                if (have >= owed) return true;
                count[key] = have + 1;
                return false;
            });
        }

        // The rank a kind is set in (the smaller, the nearer the front):
        // bows first, then the line, the heavy, riders, guns and siege, and
        // everything else last.
        public static int Rank(int type) => type switch
        {
            PawnType.Peltast => 0,
            PawnType.Pikeman => 1, PawnType.Beast => 1, PawnType.Cateran => 1, PawnType.Monster => 1,
            PawnType.Hero => 2,
            PawnType.Sowar => 3,
            PawnType.Archer => 4,
            _ => 5,
        };

        // Places whatever the line did not pick, lowest rank first, band by
        // band from the centre column outward, at most a share of the loose
        // figures per band; leftovers go to the remaining free cells.
        public static void PlaceRest(TestSide side, bool attacker, int radius, Func<Hex, bool> free)
        {
            var loose = new List<(int troop, int unit, int rank)>();
            foreach (var (t, u, count) in Unplaced(side))
            {
                // a hero ranks as heavy
                int rank = Rank(u == -1 ? PawnType.Hero : (PawnTable.Get(side.troops[t].units[u].kind) is PawnDef d ? d.Type : 0));
                for (int N = 0; N < count; N++) loose.Add((t, u, rank));
            }
            // Sorted by rank, then by troop, then by unit, so a troop's figures of one rank sit
            // side by side.
            loose.Sort((a, b) => a.rank != b.rank ? a.rank.CompareTo(b.rank)
                : a.troop != b.troop ? a.troop.CompareTo(b.troop) : a.unit.CompareTo(b.unit));
            var taken = new HashSet<long>();
            // Cells are keyed as q*100000+r, which stays unique while |r| is below 100000.
            foreach (var p in side.placed) taken.Add(p.q * 100000L + p.r);
            int attackRows = AttackRows(radius);
            var rows = new List<int>();
            // The attacker fills its rows from radius-attackRows+2 up to the rim, and its
            // frontmost row radius-attackRows+1 last; the defender fills from row 1 back to
            // -radius.
            if (attacker) for (int y = radius - attackRows + 2; y <= radius; y++) rows.Add(y);
            else for (int y = 1; y >= -radius; y--) rows.Add(y);
            if (attacker) rows.Add(radius - attackRows + 1);
            int i = 0;
            // Each band takes at least 5 figures, or a third of the loose ones: 20 loose gives 7
            // per band, so the line spreads over several bands instead of filling one.
            int per = Mathf.Max(5, Mathf.CeilToInt(loose.Count / 3f));
            foreach (int y in rows)
            {
                if (i >= loose.Count) break;
                int onBand = 0;   // how many went on this band
                // the band's cells, centred on column zero outward
                var xs = new List<Hex>();
                for (int x = -radius * 2; x <= radius * 2; x++)
                {
                    var hh = new Hex(x, y);
                    if (Hex.Distance(hh, new Hex(0, 0)) <= radius) xs.Add(hh);
                }
                // Sorted by distance from the centre column in hex-offset terms, q + r/2, so each
                // band fills outward from the middle.
                xs.Sort((a, b) => Mathf.Abs(a.Q + a.R * .5f).CompareTo(Mathf.Abs(b.Q + b.R * .5f)));
                foreach (var cell in xs)
                {
                    if (i >= loose.Count) break;
                    if (onBand >= per) break;   // the rest waits for the next band
                    // The attacker's field cell is shifted back into its own zone frame before it
                    // is stored; the free test still reads the field cell.
                    var zoneCell = attacker ? cell - new Hex(-(radius / 2), radius) : cell;
                    if (taken.Contains(zoneCell.Q * 100000L + zoneCell.R) ||
                        !free(cell)) continue;
                    taken.Add(zoneCell.Q * 100000L + zoneCell.R);
                    side.placed.Add(new TestPlace
                    {
                        troop = loose[i].troop, unit = loose[i].unit,
                        q = zoneCell.Q, r = zoneCell.R
                    });
                    i++; onBand++;
                }
            }
            // Whatever the bands could not hold goes on any free cell, nearest the side's own rows
            // first.
            if (i >= loose.Count) return;
            // the rest on whatever cells are still free
            var all = new List<Hex>();
            for (int x = -radius * 2; x <= radius * 2; x++)
                for (int y = -radius; y <= radius; y++)
                {
                    var hh = new Hex(x, y);
                    if (Hex.Distance(hh, new Hex(0, 0)) <= radius) all.Add(hh);
                }
            all.Sort((a, b) => a.R != b.R ? (attacker ? b.R.CompareTo(a.R) : a.R.CompareTo(b.R))
                : Mathf.Abs(a.Q + a.R * .5f).CompareTo(Mathf.Abs(b.Q + b.R * .5f)));
            foreach (var cell in all)
            {
                if (i >= loose.Count) return;
                var zoneCell = attacker ? cell - new Hex(-(radius / 2), radius) : cell;
                if (taken.Contains(zoneCell.Q * 100000L + zoneCell.R) || !free(cell)) continue;
                taken.Add(zoneCell.Q * 100000L + zoneCell.R);
                side.placed.Add(new TestPlace
                {
                    troop = loose[i].troop, unit = loose[i].unit,
                    q = zoneCell.Q, r = zoneCell.R
                });
                i++;
            }
        }

        // The line a test opens on.
        public static TestSide DefaultSide(bool attacking)
        {
            var s = new TestSide();
            var t = new TestTroop();
            if (attacking)
            {
                t.units.Add(new TestUnit { kind = 3101, count = 7 });
                t.units.Add(new TestUnit { kind = 3301, count = 8 });
            }
            else
            {
                t.units.Add(new TestUnit { kind = 3201, count = 8 });
                t.units.Add(new TestUnit { kind = 3401, count = 7 });
            }
            s.troops.Add(t);
            return s;
        }

        // How many troops a side may field: sixteen on the capital field or
        // a special designed tile, eight elsewhere.
        public static int TroopCap(TestSetup s)
        {
            // Field 8 returns 16 only when its design is found and marked special.
            if (s.field == FieldCapital) return 16;
            if (s.field == FieldDesign)
            {
                var design = DesignStore.Get(s.design);
                if (design != null && design.special) return 16;
            }
            return 8;
        }

        public static void Start(string designId)
        {
            Open = true;
            // A design passed in is used only when the setup has none, so a test already aimed at
            // a design keeps it.
            if (!string.IsNullOrEmpty(designId) && string.IsNullOrEmpty(Setup.design))
                Setup.design = designId;   // opened on a design: test that
            SceneManager.LoadScene("Battle");
        }

        // The editor's Test button: leave the test, back to the editor.
        public static void BackToEditor()
        {
            Open = false;
            // Saved before leaving so the editor's next test opens on this setup.
            Save();
            SceneManager.LoadScene("Editor");
        }

        // Every combat kind, read from the generated tables (SoldierLines,
        // EraPawns, PawnTable, Monsters), never re-typed. A kind lists once.
        public sealed class Kind
        {
            public int Id;
            public int Type;
            public int MaxLevel;
            public string Name;
            public string Group;
            public bool CanRide;
        }

        public static List<Kind> Kinds
        {
            get
            {
                if (kinds != null) return kinds;
                kinds = new List<Kind>();
                var seen = new HashSet<int>();
                void AddRow(PawnDef d)
                {
                    // The first table a kind appears in wins; later tables never overwrite it.
                    if (d == null || !seen.Add(d.Id)) return;
                    // no combat line to test
                    if (d.Type == PawnType.Build || d.Type == PawnType.Tower || d.Type == PawnType.Hero || d.Attack <= 0) return;
                    int max = 1;
                    while (max < 12 && PawnTable.Get(d.Id, max + 1) != null) max++;
                    kinds.Add(new Kind
                    {
                        Id = d.Id, Type = d.Type, MaxLevel = max,
                        Name = SoldierLooks.DisplayName(d) ?? d.Name,
                        Group = GroupOf(d),
                        CanRide = SoldierLines.CanRide(d)
                    });
                }
                foreach (var d in SoldierLines.Rows) AddRow(d);
                foreach (var d in EraPawns.Rows) AddRow(d);
                foreach (var d in PawnTable.All) AddRow(d);
                foreach (var d in Monsters.All) AddRow(d);
                // kinds of one group stand together, in Groups order, then by id
                kinds.Sort((a, b) => a.Group != b.Group
                    ? Array.IndexOf(Groups, a.Group).CompareTo(Array.IndexOf(Groups, b.Group))
                    : a.Id.CompareTo(b.Id));
                return kinds;
            }
        }

        public static readonly string[] Groups =
            { "Barbarians", "Knights", "Rangers", "Mages", "Machines", "Later eras", "Beasts", "Bandits", "Monsters", "Others" };

        static string GroupOf(PawnDef d)
        {
            // The lane is the id's hundreds: 3104 is lane 31.
            int lane = d.Id / 100;
            if (lane == 31) return "Barbarians";
            if (lane == 32) return "Knights";
            if (lane == 33) return "Rangers";
            if (lane == 34) return "Mages";
            if (d.Type == PawnType.Machine) return "Machines";
            if (d.Type == PawnType.Monster) return "Monsters";
            if (d.Type == PawnType.Beast) return "Beasts";
            if (d.Type == PawnType.Cateran) return "Bandits";
            if (d.Id >= 5000 && d.Id < 9000) return "Later eras";
            return "Others";
        }

        static List<Kind> kinds;

        public static Kind KindOf(int id) => Kinds.Find(k => k.Id == id);
        /// <summary>
        /// Falls back to PawnTable, then to "Unit &lt;id&gt;", so a kind that never listed still
        /// gets a name.
        /// </summary>
        public static string NameOf(int id) => KindOf(id)?.Name
            ?? PawnTable.Get(id)?.Name ?? $"Unit {id}";

        // The lanes 31 to 34 expand to their six weapons (lane*100+1..6);
        // any other kind stands for itself.
        public static List<int> WeaponsOf(int id)
        {
            int lane = id / 100;
            if (lane >= 31 && lane <= 34)
            {
                var forms = new List<int>();
                for (int t = 1; t <= 6; t++) forms.Add(lane * 100 + t);
                return forms;
            }
            return new List<int> { id };
        }

        // every exclusive-weapon kind: four lanes x six tiers
        public static List<int> ExclusiveKinds()
        {
            var ids = new List<int>();
            for (int lane = 31; lane <= 34; lane++)
                for (int t = 1; t <= 6; t++)
                    ids.Add(lane * 100 + t);
            return ids;
        }

        // the stat behind a kind at one level: its own level's row, mounted
        // if asked and the kind can ride, else the kind's first row
        public static PawnDef DefOf(TestUnit u)
        {
            var k = KindOf(u.kind);
            int level = Mathf.Clamp(u.level, 1, k?.MaxLevel ?? 1);
            // Asks for the mounted row only when the kind can ride; a missing row falls back to
            // the kind's first row.
            return PawnTable.Get(u.kind, level, u.horse && (k?.CanRide ?? false))
                ?? PawnTable.Get(u.kind);
        }

        // the hero block the test hangs on a troop: the class hero's default
        // loadout at the test's level, with the picked portrait, tier and
        // signature expertise applied when the portrait belongs to that class
        public static HeroLoadout HeroOf(TestTroop t)
        {
            if (t.hero == 0 || Heroes.Get(t.hero) == null) return null;
            var h = HeroLoadout.Default(t.hero);
            HeroKit.Portrait portrait = t.portrait != 0 ? HeroKit.GetPortrait(t.portrait) : null;
            // Portrait, tier and signature apply only when the portrait's class maps to this
            // troop's hero; otherwise the class hero stays default.
            if (portrait != null && Heroes.All[portrait.Class - 1] == t.hero)
            {
                h.PortraitId = portrait.Id;
                h.Tier = Mathf.Clamp(t.heroTier, 1, 8);
                h.Expertise[0] = portrait.Signature;
            }
            // The level is clamped to 1..10 before it indexes LevelXp.
            h.Xp = HeroKit.LevelXp[Mathf.Clamp(t.heroLevel, 1, HeroKit.MaxLevel)];
            return h;
        }

        // the name the test list shows: the portrait's name or the class hero's
        public static string HeroName(TestTroop t)
        {
            if (t.hero == 0) return "No hero";
            var portrait = t.portrait != 0 ? HeroKit.GetPortrait(t.portrait) : null;
            return (portrait != null ? portrait.Name : Heroes.Get(t.hero)?.Name + " (class hero)")
                + $" Lv{t.heroLevel}";
        }

        // the exclusive weapon the hero carries, rolled from the test's tier
        // and seed; no weapon, no gear
        public static ExclusiveGear WeaponOf(TestTroop t)
        {
            if (t.weapon == 0) return null;
            // The tier is clamped to 0..4 before the effects are rolled, and one seed always rolls
            // the same effects.
            int tier = Mathf.Clamp(t.weaponTier, 0, 4);
            return new ExclusiveGear { Id = t.weapon, Tier = tier, Effects = Exclusives.RollEffects(tier, t.weaponSeed) };
        }

        static string FilePath => System.IO.Path.Combine(Application.persistentDataPath, "battle-tests.json");

        [Serializable] sealed class Saved { public TestSetup last; public List<TestSetup> tests = new(); }

        static Saved saved;

        public static List<TestSetup> SavedTests
        {
            get { if (saved == null) Load(); return saved.tests; }
        }

        static void Load()
        {
            try
            {
                saved = System.IO.File.Exists(FilePath)
                    ? JsonUtility.FromJson<Saved>(System.IO.File.ReadAllText(FilePath)) : null;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Ixtera] battle tests not read: {e.Message}");
                saved = null;
            }
            // A missing, unreadable or empty file all leave an empty store, so the rig still
            // opens.
            if (saved == null) saved = new Saved();
            saved.tests ??= new List<TestSetup>();
            // a setup already on the page stays; otherwise the last tested
            // one, or a fresh one
            if (setup == null)
                setup = saved.last != null && saved.last.attacker != null && saved.last.defender != null
                    ? saved.last : new TestSetup();
        }

        public static void Save()
        {
            if (Shots) return;   // a -battletest run would overwrite the last real set-up
            if (saved == null) Load();
            saved.last = Setup;
            try { System.IO.File.WriteAllText(FilePath, JsonUtility.ToJson(saved, true)); }
            catch (Exception e) { Debug.LogWarning($"[Ixtera] battle tests not saved: {e.Message}"); }
        }

        public static readonly string[] FieldNames =
        {
            "Open ground (nothing in the way)", "Plot: farm (a few stones)",
            "Plot: forest (trees)", "Plot: quarry (rocks)",
            "Wall that closes no ring (weak, no archers)", "Wall in a ring (5 archers on top)",
            "Gate in a ring (archers + guards)", "Capital: inside the castle (siege)",
            "A designed tile (ruin, special place...)"
        };
        public static readonly string[] EdgeNames = { "South-east", "South", "South-west", "North-west", "North", "North-east" };

        public static void SaveAs(string name)
        {
            // A copy is stored, so further edits on the page do not change the saved test.
            var s = Setup.Copy();
            s.name = string.IsNullOrWhiteSpace(name) ? FieldNames[s.field] : name.Trim();
            Setup.name = s.name;
            // A save under an existing name replaces that test; an empty name saves under the
            // field's name.
            SavedTests.RemoveAll(t => t.name == s.name);
            SavedTests.Add(s);
            Save();
        }
    }
}
