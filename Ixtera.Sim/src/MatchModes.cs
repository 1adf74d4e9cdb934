namespace Ixtera.Sim
{
    /// <summary>
    /// Match modes. Mode is fixed when a room is opened; duration and seats follow.
    /// </summary>
    public static class MatchModes
    {
        /// <summary>
        /// Byte values are stored in rooms and sent over the wire, so existing values must not be
        /// renumbered.
        /// </summary>
        public const byte Normal = 0, Classic = 1, Brawl = 2, Quick = 3, Mini = 4, Adventure = 5;
        public const int Count = 6;
        public const int MaxRunning = 3;

        public static string Name(byte mode)
        {
            switch (mode)
            {
                case Normal: return "Story Mode";
                case Classic: return "Classic Match";
                case Brawl: return "Brawl Match";
                case Quick: return "Quick Match";
                case Mini: return "Mini Match";
                case Adventure: return "Adventure";
                default: return "Mode " + mode;
            }
        }

        public static bool Creatable(byte mode)
        {
            // Players can open only Classic, Quick and Mini rooms. The other modes come from
            // elsewhere.
            return mode == Classic || mode == Quick || mode == Mini;
        }

        /// <summary>Length of a match: 45 minutes, 90 minutes, 1 day, 3 days.</summary>
        public static long LengthMs(byte mode)
        {
            switch (mode)
            {
                // 45 × 60 × 1000 = 2,700,000 ms. The L suffix keeps the longer spans in long
                // arithmetic.
                case Mini: return 45L * 60 * 1000;
                case Quick: return 90L * 60 * 1000;
                case Brawl: return 24L * 3600 * 1000;
                case Classic: return 72L * 3600 * 1000;
                // Normal, Adventure and unknown modes have length 0.
                default: return 0;
            }
        }

        public static int Seats(byte mode)
        {
            switch (mode)
            {
                case Mini: return 10;
                case Quick: return 20;
                case Brawl:
                case Classic: return 50;
                // Normal, Adventure and unknown modes get 1000 seats.
                default: return 1000;
            }
        }

        /// <summary>Whether hero portraits may be used in a mode; every mode allows them.</summary>
        public static bool AllowsPortraits(byte mode) { return true; }

        /// <summary>Whether exclusive weapons may be used in a mode; every mode allows them.</summary>
        public static bool AllowsWeapons(byte mode) { return true; }

        /// <summary>Gifts between players are open everywhere.</summary>
        public static bool AllowsTrade(byte mode) { return true; }

        /// <summary>The collection rule of a mode, one honest sentence: what you can carry out, plainly.</summary>
        public static string CollectionRule(byte mode)
        {
            // While both Allows methods return true, only the first sentence is ever returned.
            bool p = AllowsPortraits(mode), r = AllowsWeapons(mode);
            if (p && r) return "Your hero portraits and exclusive weapons come with you: they are yours for good, in every match.";
            if (p) return "Your hero portraits come with you; exclusive weapons are not allowed in this mode.";
            if (r) return "Your exclusive weapons come with you; hero portraits are not allowed in this mode.";
            return "Hero portraits and exclusive weapons are not allowed in this mode: everyone fights with plain heroes and troops.";
        }
    }
}
