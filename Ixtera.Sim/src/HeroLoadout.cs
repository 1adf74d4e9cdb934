using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtera.Sim
{
    /// <summary>
    /// The chosen build of a hero: one active skill, two passives, a fixed plan,
    /// equipment at each of the three slots, a portrait and Expertise.
    /// </summary>
    public sealed class HeroLoadout
    {
        public int HeroId;
        public int[] Passives = new int[2];
        /// <summary>Skill slot raised at each level past the first; slot 0 at most twice, the others at most three times.</summary>
        public int[] Plan = { 1, 0, 2, 1, 0, 2, 1, 2 };
        public int Weapon = HeroKit.Balanced;
        public int Armour = HeroKit.Padded;
        public int Trinket = HeroKit.NoTrinket;
        public int PortraitId;
        public int Active;
        public int Xp;
        public int Tier;
        /// <summary>Chosen Expertise ids.</summary>
        public int[] Expertise = new int[2];
        /// <summary>Class job, 0 = none.</summary>
        public int Job;
        /// <summary>Expertise slots: 2 without a portrait, otherwise by the portrait's tier.</summary>
        public int ExpertiseSlots => PortraitId == 0 ? 2 : Portraits.ExpertiseSlots(Tier);

        public static HeroLoadout Default(int heroId)
        {
            int c = HeroKit.ClassOf(heroId);
            var a = HeroKit.SkillsOf(c, true); var p = HeroKit.SkillsOf(c, false);
            return new HeroLoadout { HeroId = heroId, Active = a[0].Id, Passives = new[] { p[0].Id, p[1].Id },
                Expertise = new[] { HeroKit.Ambush, HeroKit.ForcedMarch } };
        }

        /// <summary>Validates: active is the hero's own class, passives are of the same class and distinct, the plan and kit are in range.</summary>
        public string Check(ICollection<int> owned = null)
        {
            // Returns null when the build passes, otherwise the first rule it breaks. A null owned
            // skips every ownership check.
            if (Heroes.Get(HeroId) == null) return "no such hero";
            int c = HeroKit.ClassOf(HeroId);
            var act = HeroKit.GetSkill(Active);
            if (act == null || !act.Active || act.Class != c) return "active skill not of this class";
            if (Job != 0 && !HeroSkills.JobFits(c, Job)) return "job not of this class's line";
            if (Passives == null || Passives.Length != 2 || Passives[0] == Passives[1]) return "two different passives";
            foreach (int p in Passives) { var s = HeroKit.GetSkill(p); if (s == null || s.Active || s.Class != c) return "passive not of this class"; }
            if (Plan == null) return "no plan";
            int[] cnt = new int[3];
            // Rank 0 starts at 1 and slots 1 and 2 at 0, so these caps hold every skill at rank 3
            // or below.
            foreach (int s in Plan) { if (s < 0 || s > 2) return "plan names a slot that is not 0-2"; if (++cnt[s] > (s == 0 ? 2 : 3)) return "plan raises a skill past rank 3"; }
            if (Array.FindIndex(HeroKit.Weapons, w => w.Id == Weapon) < 0) return "no such weapon";
            if (Array.FindIndex(HeroKit.Armours, w => w.Id == Armour) < 0) return "no such armour";
            if (Array.FindIndex(HeroKit.Trinkets, w => w.Id == Trinket) < 0) return "no such trinket";
            var port = PortraitId == 0 ? null : HeroKit.GetPortrait(PortraitId);
            if (PortraitId != 0 && (port == null || port.Class != c)) return "portrait not of this class";
            if (port != null && owned != null && !owned.Contains(PortraitId)) return "portrait not repaired";
            if (PortraitId != 0 && (Tier < 1 || Tier > Portraits.MaxTier)) return "portrait not repaired";
            // The slot count depends on the portrait and tier checked above.
            if (Expertise == null || Expertise.Length < 1 || Expertise.Length > ExpertiseSlots) return "1 to " + ExpertiseSlots + " Expertise";
            // Duplicates are compared pairwise, which is enough for the two-to-few slots allowed.
            for (int i = 0; i < Expertise.Length; i++) for (int j = i + 1; j < Expertise.Length; j++) if (Expertise[i] == Expertise[j]) return "each Expertise once";
            int field = 0;
            foreach (int e in Expertise)
                if (Array.FindIndex(HeroKit.CommonExpertise, x => x.Id == e) < 0 && HeroKit.JobOfExpertise(e) == 0)
                {
                    // Ids above 10000 stand for a portrait's signature taken at field reach,
                    // offset by 10000.
                    if (e > HeroKit.FieldSig)
                    {
                        // A field signature is the portrait's own.
                        if (port == null || port.Signature != e - HeroKit.FieldSig) return "a field signature must be the portrait's own";
                        if (Tier < Portraits.MaxTier) return "only a Chosen portrait takes its signature at field reach";
                        // This rejects a field signature alongside the plain signature id, as well
                        // as more than one field entry.
                        if (++field > 1 || Has(e - HeroKit.FieldSig)) return "the signature once, at troop or field reach";
                    }
                    else
                    {
                        var sig = Array.Find(HeroKit.Portraits, x => x.Signature == e);
                        if (sig == null) return "no such Expertise";
                        // With no owned set, this ownership check is skipped, as it is for the
                        // portrait above.
                        if (owned != null && !owned.Contains(sig.Id)) return "signature of a portrait not repaired";
                    }
                }
            return null;
        }

        public bool Has(int expertise) => Expertise != null && Array.IndexOf(Expertise, expertise) >= 0;

        public HeroLoadout Copy()
        {
            // MemberwiseClone shares arrays, so each array is cloned to keep edits to the copy off
            // the original.
            var l = (HeroLoadout)MemberwiseClone();
            l.Passives = (int[])Passives?.Clone();
            l.Plan = (int[])Plan?.Clone();
            l.Expertise = (int[])Expertise?.Clone();
            return l;
        }
    }

    /// <summary>Skill ranks of a hero at a level under his plan, and the spawned stats they imply.</summary>
    public sealed class HeroState
    {
        public HeroLoadout Loadout;
        public readonly int[] Rank = new int[3];
        public int Level, Xp;
        /// <summary>When his cooldown elapses.</summary>
        public int ReadyAtMs;
        /// <summary>Class of the hero.</summary>
        public int Class => HeroKit.ClassOf(Loadout.HeroId);
        public HeroState(HeroLoadout loadout, PawnDef baseDef)
        {
            // Stats and ranks come from the effective loadout, while Xp is read from the loadout
            // as given.
            Loadout = HeroSkills.Effective(loadout);
            BaseDef = baseDef;
            Xp = loadout.Xp;
            // Ranks are derived from the level, so they are rebuilt from scratch whenever the
            // level changes.
            SetLevel(HeroKit.LevelFor(Xp));
        }

        public void SetLevel(int level)
        {
            Level = level;
            Rank[0] = 1; Rank[1] = 0; Rank[2] = 0;
            // Only levels 2 to 9 raise a skill, so at most 8 plan entries are used. With the
            // default plan at level 4, slots 1, 0 and 2 are raised, giving ranks 2, 1, 1.
            int lv = Math.Min(level, 9) - 1;
            for (int i = 0; i < lv && i < Loadout.Plan.Length; i++) Rank[Loadout.Plan[i]]++;
        }

        /// <summary>Rank of a chosen passive, 0 if not chosen.</summary>
        public int Passive(int skillId)
        {
            // The first passive follows plan slot 1 and the second follows slot 2, so swapping the
            // passives swaps their ranks.
            if (Loadout.Passives[0] == skillId) return Rank[1];
            if (Loadout.Passives[1] == skillId) return Rank[2];
            return 0;
        }

        /// <summary>Value of a chosen passive.</summary>
        public int PassiveValue(int skillId)
        {
            var s = HeroKit.GetSkill(skillId);
            return s == null ? 0 : s.At(Passive(skillId));
        }

        public HeroKit.Skill ActiveSkill => HeroKit.GetSkill(Loadout.Active);

        /// <summary>Rage it takes to fire once.</summary>
        public int RageNeeded => HeroSkills.RageOf(Loadout.Active);

        /// <summary>Cooldown of the active at this rank, with the cooldown-cutting passive, trinket and Expertise folded in.</summary>
        public int CooldownMs(int policyCut = 0)
        {
            int cut = PassiveValue(HeroKit.SwiftMind) + policyCut;
            if (Loadout.Trinket == HeroKit.Hourglass) cut += 200;
            if (Loadout.Has(HeroKit.Patience)) cut += 250;
            if (Loadout.Has(HeroKit.Relativity)) cut += 150;
            if (Loadout.Has(HeroKit.GeneralStaff)) cut += 200;
            // The cut is in thousandths, and the factor never drops below 300. A 10000 ms skill
            // with a cut of 250 gives 7500 ms. A cut of 900 or more is held at 3000 ms.
            return ActiveSkill.CooldownMs * Math.Max(300, 1000 - cut) / 1000;
        }

        // The spawned definition: the hero's own base (attack class type, bullet, restrain) with stats overridden.
        /// <summary>A pawn definition from this build: base stats of the hero, skill values and equipment added.</summary>
        public PawnDef BuildDef()
        {
            PawnDef b = BaseDef;
            // Growth is indexed by level minus one, clamped to 0-10, so levels past 11 reuse the
            // last entry.
            int g = Jobs.Growth[Math.Max(0, Math.Min(10, Level - 1))];
            // The multipliers are in thousandths of the base stat, so 1000 leaves it unchanged.
            int mulH = g + (Level >= 10 ? 100 : 0);
            int mulA = g + (Level >= 10 ? 100 : 0);
            int mulS = 1000;
            int vel = b.Velocity, rng = b.Range;
            // Equipment
            switch (Loadout.Weapon)
            {
                case HeroKit.Heavy: mulA += 250; mulS += 200; break;
                case HeroKit.Swift: mulA -= 100; mulS -= 200; break;
            }
            switch (Loadout.Armour)
            {
                case HeroKit.Plate: mulH += 300; vel -= 15; break;
                case HeroKit.Leather: mulH -= 50; vel += 15; break;
                case HeroKit.WardedRobe: mulH -= 100; break;
                case HeroKit.SpikedMail: mulH -= 50; break;
            }
            // Skill values
            mulH += PassiveValue(HeroKit.ThickSkin);
            vel += PassiveValue(HeroKit.Vanguard);
            rng += PassiveValue(HeroKit.EagleEye);
            // mulS scales swing and hit times, so a lower value means faster attacks.
            mulS -= PassiveValue(HeroKit.QuickDraw);
            // Portrait tier
            if (Loadout.PortraitId != 0)
            {
                // This is applied after equipment and passives but before Expertise, so the
                // Expertise additions below are not scaled by the portrait bonus. For example,
                // mulH 1100 with a bonus of 20 gives 1320.
                int bonus = Portraits.StatBonus(Loadout.Tier);
                mulH = mulH * (100 + bonus) / 100;
                mulA = mulA * (100 + bonus) / 100;
            }
            // Expertise
            if (Loadout.Has(HeroKit.GreenDragon)) mulA += 100;
            if (Loadout.Has(HeroKit.OldGeneralsBow)) rng += 1;
            if (Loadout.Has(HeroKit.Wrath)) mulA += 200;
            if (Loadout.Has(HeroKit.Sharpshooter)) { rng += 1; mulA += 100; }
            // These jobs lift range to at least 2, but never lower a longer range.
            if (Loadout.Job == 3103 || Loadout.Job == 3203) rng = Math.Max(rng, 2);
            // Class skills
            if (PassiveValue(HeroSkills.PassiveOf(1301)) > 0) rng += 1;
            if (PassiveValue(HeroSkills.PassiveOf(1406)) > 0) rng += 1;
            if (PassiveValue(HeroSkills.PassiveOf(1302)) > 0) vel += 15;
            // A portrait replaces the displayed name of the base definition.
            string name = Loadout.PortraitId != 0 ? HeroKit.GetPortrait(Loadout.PortraitId).Name : b.Name;

            return new PawnDef(b.Id, Level, name, b.Type,
                Math.Max(4 * 10, vel), b.AttackSpeed,
                b.Hp * mulH / 1000, b.Attack * mulA / 1000,
                rng, b.SwingMs * mulS / 1000, b.HitMs * mulS / 1000,
                b.BulletSpeed, b.BulletId, b.AttackRestrain, b.DefenseRestrain, false);

        }
        /// <summary>The hero's own base definition.</summary>
        public PawnDef BaseDef;
    }
}
