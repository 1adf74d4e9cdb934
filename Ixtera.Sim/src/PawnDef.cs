/*
 * Carries one pawn's fixed stats at one level as read-only fields that the constructor sets once;
 * IsRanged and ToString are derived from them.
 */
using System;

namespace Ixtera.Sim
{
    // Static pawn data.
    public sealed class PawnDef
    {
        public readonly int Id, Level, Type, Velocity, AttackSpeed, Hp, Attack;
        public readonly int Range, SwingMs, HitMs, BulletSpeed, BulletId;
        /// <summary>
        /// Monsters hands every entry the same shared empty array, so the contents of these arrays
        /// must not be changed in place.
        /// </summary>
        public readonly int[] AttackRestrain;   // type ids: bonus vs target type
        public readonly int[] DefenseRestrain;  // type ids: damage reduced vs attacker type
        public readonly string Name;
        public readonly bool Mounted;

        public PawnDef(int id, int level, string name, int type, int velocity,
            int attackSpeed, int hp, int attack, int range, int swingMs, int hitMs,
            int bulletSpeed, int bulletId, int[] attackRestrain, int[] defenseRestrain, bool mounted = false)
        {
            Mounted = mounted;
            Id = id; Level = level; Name = name; Type = type; Velocity = velocity;
            AttackSpeed = attackSpeed; Hp = hp; Attack = attack; Range = range;
            SwingMs = swingMs; HitMs = hitMs; BulletSpeed = bulletSpeed;
            BulletId = bulletId; AttackRestrain = attackRestrain;
            DefenseRestrain = defenseRestrain;
        }

        /// <summary>
        /// A pawn is ranged whenever BulletSpeed is positive: the generated Blob Wizard with 400
        /// counts as ranged, and monsters with 0 do not.
        /// </summary>
        public bool IsRanged { get { return BulletSpeed > 0; } }

        public override string ToString()
        {
            return string.Format("{0} Lv.{1}{2}", Name, Level, Mounted ? " (mounted)" : "");
        }
    }
}
