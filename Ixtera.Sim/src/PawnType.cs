/*
 * Integer ids for pawn kinds, with Name turning an id into its display label.
 */
using System;

namespace Ixtera.Sim
{
    // Pawn type ids and their display names.
    public static class PawnType
    {
        public const int Pikeman = 1;       // Barbarian
        public const int Peltast = 2;       // Knight
        public const int Archer = 3;        // Ranger
        public const int Sowar = 4;         // Mage
        public const int Machine = 5;
        public const int Beast = 6;
        public const int Cateran = 7;       // Bandit
        public const int Hero = 8;
        /// <summary>
        /// Monsters gives all of its generated entries this type.
        /// </summary>
        public const int Monster = 9;
        /// <summary>
        /// Build and Tower sit at 100 and 101, apart from the unit kinds 1 to 9; Name shows Build
        /// as "Door".
        /// </summary>
        public const int Build = 100;
        public const int Tower = 101;

        public static string Name(int type)
        {
            switch (type)
            {
                case Pikeman: return "Barbarian";
                case Peltast: return "Knight";
                case Archer: return "Ranger";
                case Sowar: return "Mage";
                case Machine: return "Machine";
                case Beast: return "Beast";
                case Cateran: return "Bandit";
                case Hero: return "Hero";
                case Monster: return "Monster";
                case Build: return "Door";
                case Tower: return "Tower";
                // Any other id still gets a label; for example, Name(42) returns "Type 42".
                default: return "Type " + type;
            }
        }
    }
}
