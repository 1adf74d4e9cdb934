/*
 * builds ready-made battles from a fixed seed, so the same arguments lay out the same field.
 * troops builds a roster with an optional hero first, then soldiers taken in turn from mix. siege
 * places the defenders on free cells ring by ring outward from the centre, then sends the
 * attackers in at an edge. field sends both sides in at edges.
 */
using System.Collections.Generic;

namespace Ixtera.Sim
{
    public static class Scenarios
    {
        public const int Defender = 1, Attacker = 2;

        public static System.Collections.Generic.List<PawnDef> Troops(int count, int level = 1, int offset = 0, int hero = 0)
        {
            // count + 1 leaves room for the hero ahead of the soldiers.
            var l = new System.Collections.Generic.List<PawnDef>(count + 1);
            PawnDef h = Heroes.Get(hero);
            if (h != null) l.Add(h);
            // offset shifts where the soldiers start in mix and wraps around: with offset 3 and
            // count 2, you get 3401 then 3102.
            for (int i = 0; i < count; i++) l.Add(PawnTable.Old(Mix[(i + offset) % Mix.Length], level));
            return l;
        }

        /// <summary>siege: the defenders fill the free cells ring by ring round the centre,
        /// the attackers arrive at an edge.</summary>
        public static Battle Siege(int radius, int defenders, int attackers, int attackEdge = 0, int level = 1,
                                   int[] attackerPriority = null, int[] defenderPriority = null,
                                   HeroLoadout attackerHero = null, HeroLoadout defenderHero = null,
                                   FieldPlan plan = null)
        {
            var b = new Battle(radius, PlotKind.Door, 1, 20241024u);
            // the plan is applied before the door or any pawn goes on the field.
            plan?.ApplyTo(b);
            b.SetupDoor(PawnTable.Get(7001, 1), 0);
            Army dArmy = new Army(Defender, 1, defenderPriority, defenderHero);
            List<PawnDef> dRoll = Troops(defenders, level, 3, defenderHero != null ? defenderHero.HeroId : 0);
            Hex centre = new Hex(0, 0);
            // each ring scans the whole grid and skips taken cells. the hero comes first in the
            // roll, so it gets ring 1's first free cell. any defenders left once the rings pass
            // radius are never placed.
            for (int placed = 0, ring = 1; ring <= radius && placed < dRoll.Count; ring++)
                for (int cell = 0; cell < b.Grid.Count && placed < dRoll.Count; cell++)
                    if (Hex.Distance(b.Grid.Cells[cell], centre) == ring && b.OccupantOf(cell) == -1)
                        b.Place(dArmy, dRoll[placed++], cell);
            b.Arrive(new Army(Attacker, 2, attackerPriority, attackerHero),
                     Troops(attackers, level, 0, attackerHero != null ? attackerHero.HeroId : 0), attackEdge, 0);
            return b;
        }

        /// <summary>field: two sides, each arriving at an edge.</summary>
        public static Battle Field(int radius, int perSide, int level = 1, HeroLoadout attackerHero = null, HeroLoadout defenderHero = null,
                                   int defenders = -1, FieldPlan plan = null)
        {
            var b = new Battle(radius, PlotKind.Den, -1, 20241024u);
            plan?.ApplyTo(b);
            // a negative defenders count means the same number as perSide. defenders enter at edge
            // 3, attackers at edge 0.
            b.Arrive(new Army(Defender, 1, null, defenderHero), Troops(defenders < 0 ? perSide : defenders, level, 3, defenderHero != null ? defenderHero.HeroId : 0), 3, 0);
            b.Arrive(new Army(Attacker, 2, null, attackerHero), Troops(perSide, level, 0, attackerHero != null ? attackerHero.HeroId : 0), 0, 0);
            return b;
        }

        public static readonly int[] Mix = { 3101, 3201, 3301, 3401, 3102, 3202, 3302, 3402 };
    }
}
