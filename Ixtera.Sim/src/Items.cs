/*
 * Builds a fixed blueprint table once, at class load, and packs each finished piece into one
 * integer id whose decimal digits hold the blueprint, the study and the gem. The decoding helpers
 * read those digits back. ValueAt and StatsOf turn a piece id into stat values scaled by study and
 * gem, and StatText and Name format them for display. GemWhy, RestudyCost and RestudySeconds give
 * the rules and costs for adding a gem and for raising study.
 */
using System;
using System.Collections.Generic;

namespace Ixtera.Sim
{
    /// <summary>
    /// Gear: the blueprints a smith can build, and the pieces made from them.
    /// </summary>
    public static class Items
    {
        /// <summary>
        /// These kind values index KindNames, the rows of Basic and BasicStat, so they must stay
        /// 0..3 in this order.
        /// </summary>
        public const int Weapon = 0, Head = 1, Body = 2, Cape = 3;

        /// <summary>
        /// A piece's id carries its blueprint, its study (0..MaxStudy) and its
        /// gem: NoGem, Diamond or Emerald.
        /// </summary>
        public const int MaxStudy = 8;
        /// <summary>
        /// A gem occupies the last decimal digit of a piece id. It is also the value SideOf
        /// returns, so ValueAt and GemWhy compare the two directly, and it indexes GemNames.
        /// </summary>
        public const int NoGem = 0, Diamond = 1, Emerald = 2;
        /// <summary>
        /// A piece id is PieceBase + blueprint * 100 + study * 10 + gem; blueprint 3 at study 8
        /// with an Emerald is 100000 + 300 + 80 + 2 = 100382.
        /// </summary>
        public const int PieceBase = 100000;

        /// <summary>The stats a piece can carry.</summary>
        public enum Stat
        {
            /// <summary>
            /// StatNames is indexed by (int)s, so adding or reordering a stat here must be mirrored
            /// there.
            /// </summary>
            Atk, Hp, Def, Attack, CritChance, ArmourPierce, AttackSpeed, HitChance,
            SkillDamage, HealingReceived, Dodge, CritDamage, StunChance, HpPct, Lifesteal,
            SplashDamage, RageGain, DamageTaken, Speed,
        }

        /// <summary>Flat bonus rather than a percent.</summary>
        public static bool Flat(Stat s) { return s == Stat.Atk || s == Stat.Hp || s == Stat.Def; }

        /// <summary>Which gem raises a stat: Diamond the defensive ones, Emerald
        /// the offensive ones, 0 neither.</summary>
        public static int SideOf(Stat s)
        {
            // RageGain and Speed fall to the default and return 0, so no gem ever raises them.
            switch (s)
            {
                case Stat.Hp: case Stat.Def: case Stat.HealingReceived:
                case Stat.Dodge: case Stat.HpPct: case Stat.Lifesteal: case Stat.DamageTaken:
                    return Diamond;
                case Stat.Atk: case Stat.Attack: case Stat.CritChance: case Stat.ArmourPierce:
                case Stat.AttackSpeed: case Stat.HitChance: case Stat.SkillDamage: case Stat.CritDamage:
                case Stat.StunChance: case Stat.SplashDamage:
                    return Emerald;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Min is the value at study 0 and Max the value at MaxStudy; percent stats are given here
        /// in whole percents and only become tenths in ValueAt.
        /// </summary>
        public struct StatRange
        {
            public Stat Stat;
            public int Min, Max;
            public StatRange(Stat s, int min, int max) { Stat = s; Min = min; Max = max; }
        }

        /// <summary>
        /// Stats[0] is always the basic stat from Basic/BasicStat, followed by the blueprint's own
        /// rolls; Id is its 1-based position in All.
        /// </summary>
        public sealed class Blueprint
        {
            public int Id, Kind, Tier;
            public string Key, Name, Model;
            public StatRange[] Stats;
            public int[] Cost;
            public int Seconds;
        }

        public static readonly string[] KindNames = { "Weapon", "Head gear", "Body armour", "Cape" };
        /// <summary>
        /// Rows are kinds and columns tiers 1..3, each the min and max of the basic stat; Body tier
        /// 2, for example, rolls DEF 4..10.
        /// </summary>
        static readonly (int, int)[,] Basic =
        {
            { (2,10),(6,18),(12,30) }, { (20,50),(40,90),(70,150) },
            { (2,6),(4,10),(8,18) }, { (1,4),(2,7),(4,12) },
        };
        /// <summary>
        /// Head gear's basic stat is HP, while both Body armour and Capes use DEF.
        /// </summary>
        static readonly Stat[] BasicStat = { Stat.Atk, Stat.Hp, Stat.Def, Stat.Def };

        public static readonly string[] GemNames = { "", "Diamond", "Emerald" };
        /// <summary>
        /// HpPct shares the "HP" label with Hp; StatText tells them apart only by printing HpPct as
        /// a percent.
        /// </summary>
        public static readonly string[] StatNames =
        {
            "ATK", "HP", "DEF", "Attack", "Crit chance", "Armour pierce", "Attack speed", "Hit chance",
            "Skill damage", "Healing received", "Dodge", "Crit damage", "Stun chance", "HP", "Lifesteal",
            "Splash damage", "Rage gain", "Damage taken", "Speed",
        };

        /// <summary>
        /// Get, IsPiece and every piece-id decoding rely on this list's order and count, which are
        /// fixed once it is built here.
        /// </summary>
        public static readonly List<Blueprint> All = Make();

        /// <summary>The blueprint table: each one's basic stat comes from a
        /// shared table by kind and tier, followed by what it uniquely rolls.
        /// Ids follow the table's order from 1.</summary>
        static List<Blueprint> Make()
        {
            (string Key, string Name, int Kind, int Tier, string Model, (Stat, int, int)[] Rolls)[] table =
            {
                ("sword","Iron Sword",Weapon,1,"Fantasy Weapons/sword_A",
                    new[] { (Stat.Attack,2,6), (Stat.CritChance,1,4) }),
                ("handaxe","Hand Axe",Weapon,1,"Adventurer Props/axe_1handed",
                    new[] { (Stat.Attack,3,7), (Stat.ArmourPierce,1,4) }),
                ("dagger","Dagger",Weapon,1,"Adventurer Props/dagger",
                    new[] { (Stat.AttackSpeed,2,6), (Stat.CritChance,2,5) }),
                ("bow","Hunting Bow",Weapon,1,"Adventurer Props/bow",
                    new[] { (Stat.Attack,2,5), (Stat.HitChance,2,6) }),
                ("druid","Druid Staff",Weapon,1,"Adventurer Props/druid_staff",
                    new[] { (Stat.SkillDamage,2,6), (Stat.HealingReceived,2,5) }),
                ("dirk","Dirk",Weapon,1,"Fantasy Weapons/dagger_C",
                    new[] { (Stat.AttackSpeed,2,5), (Stat.Dodge,1,3) }),
                ("falchion","Falchion",Weapon,2,"Fantasy Weapons/sword_C",
                    new[] { (Stat.Attack,4,9), (Stat.CritDamage,5,15) }),
                ("maul","Maul",Weapon,2,"Fantasy Weapons/hammer_B",
                    new[] { (Stat.Attack,4,10), (Stat.StunChance,1,4) }),
                ("halberd","Halberd",Weapon,2,"Fantasy Weapons/halberd",
                    new[] { (Stat.Attack,3,8), (Stat.ArmourPierce,3,8) }),
                ("elder","Elder Staff",Weapon,2,"Fantasy Weapons/staff_B",
                    new[] { (Stat.SkillDamage,4,10), (Stat.AttackSpeed,2,6) }),
                ("hatchet","Hatchet",Weapon,2,"Fantasy Weapons/axe_D",
                    new[] { (Stat.AttackSpeed,3,8), (Stat.Lifesteal,1,4) }),
                ("kblade","Knight's Blade",Weapon,2,"Fantasy Weapons/sword_G",
                    new[] { (Stat.Attack,3,8), (Stat.HpPct,2,6) }),
                ("greatsword","Greatsword",Weapon,3,"Adventurer Props/sword_2handed",
                    new[] { (Stat.Attack,6,14), (Stat.CritChance,3,8) }),
                ("runeblade","Runeblade",Weapon,3,"Fantasy Weapons/sword_F",
                    new[] { (Stat.Attack,5,12), (Stat.Lifesteal,2,6) }),
                ("scythe","War Scythe",Weapon,3,"Fantasy Weapons/scythe",
                    new[] { (Stat.Attack,5,12), (Stat.SplashDamage,5,15) }),
                ("bone","Bone Staff",Weapon,3,"Fantasy Weapons/staff_C",
                    new[] { (Stat.SkillDamage,6,14), (Stat.RageGain,5,12) }),
                ("claws","Iron Claws",Weapon,3,"Fantasy Weapons/fistweapon_A",
                    new[] { (Stat.AttackSpeed,5,12), (Stat.CritDamage,10,25) }),
                ("warhammer","Warhammer",Weapon,3,"Fantasy Weapons/hammer_D",
                    new[] { (Stat.Attack,6,13), (Stat.StunChance,2,6) }),

                ("cap","Leather Cap",Head,1,"Gear_Helmet_02",new[] { (Stat.HpPct,2,6) }),
                ("horned","Horned Helm",Head,2,"Gear_Helmet_03",new[] { (Stat.HpPct,4,10) }),
                ("greathelm","Great Helm",Head,3,"Gear_Helmet_04",new[] { (Stat.HpPct,6,14) }),

                ("jerkin","Padded Jerkin",Body,1,"Gear_Chest_01",new[] { (Stat.DamageTaken,2,5) }),
                ("chain","Chain Mail",Body,2,"Gear_Chest_01",new[] { (Stat.DamageTaken,4,8) }),
                ("lamellar","Lamellar Armour",Body,2,"Gear_Chest_01",
                    new[] { (Stat.DamageTaken,3,7), (Stat.HpPct,1,4) }),
                ("plate","Knight's Plate",Body,3,"Gear_Chest_01",new[] { (Stat.DamageTaken,6,12) }),

                ("woolcape","Wool Cape",Cape,1,"Item_Flag_02_Red",
                    new[] { (Stat.Speed,1,3), (Stat.Dodge,1,3) }),
                ("furcloak","Fur Cloak",Cape,2,"Item_Flag_02_Blue",
                    new[] { (Stat.Speed,1,5), (Stat.Dodge,1,5) }),
                ("mantle","Mantle of the Void",Cape,3,"Item_Flag_02_Purple",
                    new[] { (Stat.Speed,3,8), (Stat.Dodge,3,8) }),
            };
            var list = new List<Blueprint>();
            for (int i = 0; i < table.Length; i++)
            {
                var t = table[i];
                // Tier must be 1..3, because Tier - 1 selects the column of Basic.
                var (basicMin, basicMax) = Basic[t.Kind, t.Tier - 1];
                var stats = new List<StatRange> { new StatRange(BasicStat[t.Kind], basicMin, basicMax) };
                foreach (var (s, min, max) in t.Rolls) stats.Add(new StatRange(s, min, max));
                list.Add(new Blueprint
                {
                    Id = i + 1, Key = t.Key, Name = t.Name, Kind = t.Kind, Tier = t.Tier,
                    Model = t.Model, Stats = stats.ToArray(),
                    Cost = t.Kind == Weapon ? Res.Of(0, 15 * t.Tier, 10 * t.Tier, 8 * t.Tier)
                                             : Res.Of(0, 12 * t.Tier, 6 * t.Tier, 10 * t.Tier),
                    Seconds = t.Kind == Weapon ? 6 * t.Tier : 10 * t.Tier,
                });
            }
            return list;
        }

        /// <summary>
        /// Returns null for any id outside 1..All.Count, including 0.
        /// </summary>
        public static Blueprint Get(int id) { return id < 1 || id > All.Count ? null : All[id - 1]; }

        /// <summary>The id of blueprint `blueprint` at study `study` (ceiling
        /// MaxStudy), raised by `gem` (NoGem, Diamond, Emerald).</summary>
        public static int PieceId(int blueprint, int study = 0, int gem = NoGem)
        {
            // Study is clamped to 0..MaxStudy so it stays in its own digit; the gem is added as
            // given, so callers pass NoGem, Diamond or Emerald.
            return PieceBase + blueprint * 100 + Math.Max(0, Math.Min(MaxStudy, study)) * 10 + gem;
        }

        /// <summary>
        /// With 28 blueprints the upper bound is PieceBase + 2900, so the last accepted id is
        /// 102899.
        /// </summary>
        public static bool IsPiece(int id) { return id > PieceBase && id < PieceBase + (All.Count + 1) * 100; }
        /// <summary>
        /// For 100382 the three decoders read 382 as blueprint 382 / 100 = 3, study (382 / 10) % 10
        /// = 8 and gem 382 % 10 = 2.
        /// </summary>
        public static int BlueprintOf(int piece) { return (piece - PieceBase) / 100; }
        public static int StudyOf(int piece) { return ((piece - PieceBase) / 10) % 10; }
        public static int GemOf(int piece) { return (piece - PieceBase) % 10; }
        public static Blueprint BlueprintOfPiece(int piece) { return IsPiece(piece) ? Get(BlueprintOf(piece)) : null; }

        /// <summary>A stat's value for a piece: min..max by study, plus 20%
        /// (diamond) or 30% (emerald) when the gem's side matches the stat.
        /// Percent stats come back in tenths of a percent: 45 is 4.5%.</summary>
        public static int ValueAt(StatRange r, int study, int gem)
        {
            // num interpolates between Min and Max in eighths of the study range and then
            // multiplies by the gem factor in thousandths; adding 4000, half of the 8000 divisor,
            // rounds halves up.
            study = Math.Max(0, Math.Min(MaxStudy, study));
            // A Diamond or Emerald only counts when it sits on the same side as this stat;
            // otherwise the factor stays 1000.
            int factor = gem != NoGem && SideOf(r.Stat) == gem ? (gem == Diamond ? 1200 : 1300) : 1000;
            long num = (long)(r.Min * MaxStudy + (r.Max - r.Min) * study) * factor;
            // Atk 2..10 at study 8 with no gem gives (16 + 64) * 1000 = 80000, and (80000 + 4000)
            // / 8000 = 10.
            if (Flat(r.Stat)) return (int)((num + 4000) / (MaxStudy * 1000));
            // The extra * 10 yields tenths of a percent: Attack 2..6 at study 4 with an Emerald
            // gives (16 + 16) * 1300 = 41600, then (416000 + 4000) / 8000 = 52, which is 5.2%.
            return (int)((num * 10 + 4000) / (MaxStudy * 1000));
        }

        public static List<(Stat Stat, int Value)> StatsOf(int piece)
        {
            var list = new List<(Stat, int)>();
            var b = BlueprintOfPiece(piece);
            if (b == null) return list;
            // Every stat of the blueprint, the basic one included, is valued at the same study and
            // gem taken from the piece id.
            foreach (var r in b.Stats) list.Add((r.Stat, ValueAt(r, StudyOf(piece), GemOf(piece))));
            return list;
        }

        public static string StatText(Stat s, int value)
        {
            // DamageTaken is stored as a positive value but shown with a minus sign as a
            // reduction.
            string sign = s == Stat.DamageTaken ? "-" : "+";
            if (Flat(s)) return StatNames[(int)s] + " " + sign + value;
            // Tenths are split into whole and decimal parts, so 52 prints as "+5.2%" and 50 prints
            // as "+5%", with no ".0".
            return StatNames[(int)s] + " " + sign + (value / 10) + (value % 10 != 0 ? "." + (value % 10) : "") + "%";
        }

        public static string Name(int piece)
        {
            var b = BlueprintOfPiece(piece);
            if (b == null) return "?";
            int g = GemOf(piece);
            // The name shows the gem, e.g. "Emerald Iron Sword", but not the study.
            return (g != NoGem ? GemNames[g] + " " : "") + b.Name;
        }

        /// <summary>Why a piece can't take a gem, or null when it can: the gem
        /// must match a stat's side and needs full study.</summary>
        public static string GemWhy(Blueprint b, int study, int gem)
        {
            if (gem == NoGem) return null;
            // Capes are refused before the study check, so even a fully studied cape gets this
            // reason.
            if (b.Kind == Cape) return "capes don't take a gem: weapons, caps and armour do";
            if (study < MaxStudy) return "a gem needs full stars: restudied " + study + " / " + MaxStudy;
            // Any stat on the gem's side is enough, the basic stat included; a fully studied cap
            // takes a Diamond through its HP, but an Emerald finds nothing to raise.
            foreach (var r in b.Stats) if (SideOf(r.Stat) == gem) return null;
            return "nothing on it for " + (gem == Emerald ? "an" : "a") + " " + GemNames[gem] + " to raise";
        }

        /// <summary>The cost and time of restudying a piece to its next star;
        /// step counts up from 0.</summary>
        public static int[] RestudyCost(Blueprint b, int step) { return Res.Of(0, 40 * b.Tier * (step + 1), 30 * b.Tier * (step + 1), 30 * b.Tier * (step + 1)); }
        /// <summary>
        /// Time grows linearly with tier and step; a tier-3 piece going from step 7 to its eighth
        /// star takes 30 * 3 * 8 = 720 seconds.
        /// </summary>
        public static int RestudySeconds(Blueprint b, int step) { return 30 * b.Tier * (step + 1); }
    }
}
