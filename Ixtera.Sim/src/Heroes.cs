using System;

namespace Ixtera.Sim
{
    /// <summary>
    /// The four class heroes, generated rather than data-filed: each stands on its class's
    /// line kind (World.StartKind) at the line's top level, as a hero of its own id.
    /// </summary>
    public static class Heroes
    {
        /// <summary>
        /// By class, 9000 + class: Knight, Barbarian, Ranger, Mage.
        /// </summary>
        public static readonly int[] All = { 9001, 9002, 9003, 9004 };

        static PawnDef[] rows;

        /// <summary>A class hero's base definition; null when the id is not one.</summary>
        public static PawnDef Get(int heroId)
        {
            int i = Array.IndexOf(All, heroId);
            if (i < 0) return null;
            if (rows == null)
            {
                var made = new PawnDef[All.Length];
                for (int k = 0; k < All.Length; k++)
                {
                    // The line kind keeps its speed, reach, bolts and counters; the name is the class's.
                    PawnDef b = PawnTable.Get(World.StartKind(All[k]), Jobs.MaxLevel);
                    made[k] = new PawnDef(All[k], 1, b.Name, PawnType.Hero, b.Velocity, b.AttackSpeed, b.Hp, b.Attack,
                        b.Range, b.SwingMs, b.HitMs, b.BulletSpeed, b.BulletId, b.AttackRestrain, b.DefenseRestrain);
                }
                rows = made;
            }
            return rows[i];
        }
    }
}
