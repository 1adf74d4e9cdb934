using System;
using System.IO;
using System.Collections.Generic;

namespace Ixtera.Sim
{
    /// <summary>everything the game remembers about one player.</summary>
    public sealed class PlayerProfile
    {
        public int Uid;

        public string Name = "";

        /// <summary>which face the player shows. one of <see cref="Avatars.Pictures"/>, or
        /// <c>portrait:</c> followed by a portrait id (see <see cref="Avatars.PortraitOf"/>).</summary>
        public string Avatar = Avatars.Default;
        public int Choices;
        public int Tallies;
        public int Coins;
        public int Ingots;
        public int Stones;
        public readonly ModeRecord[] Modes = new ModeRecord[MatchModes.Count];
        public readonly List<PortraitRecord> Portraits = new List<PortraitRecord>();
        public readonly List<ExclusiveRecord> Exclusives = new List<ExclusiveRecord>();
        public readonly List<string> Owned = new List<string>();
        public int HeroSinceBig, WeaponSinceBig;

        public readonly List<SkinRecord> Skins = new List<SkinRecord>();

        public int Level = 1;

        public int Xp;

        public PlayerProfile() { for (int i = 0; i < Modes.Length; i++) Modes[i] = new ModeRecord(); }

        /// <summary>the highest <see cref="PortraitRecord.Tier"/> among their portraits, or 0 for none.</summary>
        public int BestTier
        {
            get { int t = 0; foreach (PortraitRecord r in Portraits) t = Math.Max(t, r.Tier); return t; }
        }

        // --- binary
        public void Write(BinaryWriter w)
        {
            w.Write(Uid);
            w.Write(Name ?? "");
            w.Write(Avatar ?? "");
            w.Write(Choices); w.Write(Tallies); w.Write(Coins); w.Write(Ingots); w.Write(Stones);
            w.Write(HeroSinceBig); w.Write(WeaponSinceBig);
            // The mode count is written first so Read can take snapshots holding more or fewer
            // modes than Modes has room for.
            w.Write(Modes.Length);
            foreach (ModeRecord m in Modes) { w.Write(m.Played); w.Write(m.Wins); w.Write(m.Top3); w.Write(m.Best); }
            w.Write(Portraits.Count);
            foreach (PortraitRecord r in Portraits)
            {
                w.Write(r.Id); w.Write(r.Fragments); w.Write(r.Tier); w.Write(r.Redraws); w.Write(r.Pity);
                // A null Expertise is written as an empty list, so Read always gives back an
                // array, never null.
                int[] e = r.Expertise ?? Array.Empty<int>();
                w.Write(e.Length); foreach (int v in e) w.Write(v);
            }
            w.Write(Exclusives.Count);
            foreach (ExclusiveRecord e in Exclusives)
            {
                w.Write(e.Id); w.Write(e.Fragments); w.Write(e.Tier); w.Write(e.Redraws); w.Write(e.Pity);
                World.IntArray(w, e.Effects ?? Array.Empty<int>());
            }
            // Owned holds keys such as "part:..." or "weapon:..." that Skins.Check looks up when a
            // paid item is used.
            w.Write(Owned.Count); foreach (string o in Owned) w.Write(o);
            w.Write(Skins.Count); foreach (SkinRecord s in Skins) s.Write(w);
            w.Write(Level); w.Write(Xp);
        }

        /// <summary>
        /// Fields must be read in exactly the order Write puts them down; any change to one must be
        /// made to the other as well.
        /// </summary>
        public static PlayerProfile Read(BinaryReader r)
        {
            var p = new PlayerProfile { Uid = r.ReadInt32(), Name = r.ReadString(), Avatar = r.ReadString(),
                                        Choices = r.ReadInt32(), Tallies = r.ReadInt32(), Coins = r.ReadInt32(), Ingots = r.ReadInt32() };
            // Stones is read on its own line but still comes straight after Ingots, as in Write.
            p.Stones = r.ReadInt32();
            p.HeroSinceBig = r.ReadInt32(); p.WeaponSinceBig = r.ReadInt32();
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                // by position, so a later snapshot with more modes does not break an older one
                var m = new ModeRecord { Played = r.ReadInt32(), Wins = r.ReadInt32(), Top3 = r.ReadInt32(), Best = r.ReadInt32() };
                // Extra modes are read to keep the stream in step, then dropped; missing ones keep
                // their fresh empty record.
                if (i < p.Modes.Length) p.Modes[i] = m;
            }
            n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                var pr = new PortraitRecord { Id = r.ReadInt32(), Fragments = r.ReadInt32(), Tier = r.ReadInt32(),
                                              Redraws = r.ReadInt32(), Pity = r.ReadInt32(),
                                              Expertise = new int[r.ReadInt32()] };
                // The expertise length comes from the stream as a count, so a corrupt count
                // allocates that many entries before the reads fail.
                for (int j = 0; j < pr.Expertise.Length; j++) pr.Expertise[j] = r.ReadInt32();
                p.Portraits.Add(pr);
            }
            n = r.ReadInt32();
            for (int i = 0; i < n; i++)
                p.Exclusives.Add(new ExclusiveRecord { Id = r.ReadInt32(), Fragments = r.ReadInt32(), Tier = r.ReadInt32(),
                                                       Redraws = r.ReadInt32(), Pity = r.ReadInt32(),
                                                       Effects = World.ReadIntArray(r) ?? Array.Empty<int>() });
            n = r.ReadInt32();
            for (int i = 0; i < n; i++) p.Owned.Add(r.ReadString());
            n = r.ReadInt32();
            for (int i = 0; i < n; i++) p.Skins.Add(SkinRecord.Read(r));
            // Level and Xp sit last, after the variable-length lists, so every count before them
            // must be right for these to land.
            p.Level = r.ReadInt32();
            p.Xp    = r.ReadInt32();
            return p;
        }
    }

    /// <summary>the faces a player can put up for themselves — one of
    /// <see cref="Pictures"/>, or the portrait of a hero they have repaired.</summary>
    public static class Avatars
    {
        public const string Default = "Characters_01_Head";

        /// <summary>what stands before a hero's id.</summary>
        public const string PortraitPrefix = "portrait:";

        /// <summary>the hero an <see cref="PlayerProfile.Avatar"/> names, or 0 for
        /// a picture.</summary>
        public static int PortraitOf(string avatar)
        {
            // Anything without the prefix, or with a tail that is not a whole number, gives 0,
            // which never matches a portrait id in Allowed.
            return avatar != null && avatar.StartsWith(PortraitPrefix)
                && int.TryParse(avatar.Substring(PortraitPrefix.Length), out int id) ? id : 0;
        }

        /// <summary>the pictures shipped with the game.</summary>
        public static readonly string[] Pictures = {
            "Characters_01_Head", "Characters_02_Head", "Characters_03_Head",
            "Characters_04_Head", "Characters_05_Head", "Characters_06_Head",
            "Character_01", "Character_02", "Character_03", "Character_04", "Character_05", "Character_06",
            "Sample_Cha03", "Sample_Cha04_1", "Sample_Cha04_2", "Sample_Cha04_3",
            "Sample_Mon01_1", "Sample_Mon01_2", "Sample_Mon01_3", "Sample_Mon01_4", "Sample_Mon02_1", "Sample_Mon02_2",
        };

        /// <summary>whether the player may show this face: any of the pictures, or the
        /// portrait of a hero of theirs that is repaired.</summary>
        public static bool Allowed(string avatar, PlayerProfile p)
        {
            if (Array.IndexOf(Pictures, avatar) >= 0) return true;
            int id = PortraitOf(avatar);
            // A portrait avatar needs both a parsed id and a repaired record of that id on this
            // profile; a null profile allows pictures only.
            return id != 0 && p != null && p.Portraits.Exists(x => x.Id == id && x.Repaired);
        }
    }

    /// <summary>what a finish pays out.</summary>
    public static class Rewards
    {
        /// <summary>which book a shard belongs to: 0 is a portrait and 1 a weapon.</summary>
        public const byte HeroKind = 0, WeaponKind = 1;

        /// <summary>the payout band for a rank among <paramref name="ranked"/>: the top three
        /// their own, then the upper and the lower half of the rest.</summary>
        public static int Band(int rank, int ranked)
        {
            // Ranks 1 to 3 give bands 0 to 2; the rest split on half the field, e.g. with 10
            // ranked, rank 5 gives band 3 and rank 6 gives band 4.
            if (rank <= 3) return rank - 1;
            return rank > (ranked + 1) / 2 ? 4 : 3;
        }

        /// <summary>the shards a finish gives, by mode and band.</summary>
        public static (int shards, int unlockForOthers, int unlockForYou) For(byte mode, int band)
        {
            int[,] r;
            switch (mode)
            {
            // Rows are bands 0 to 4; columns are shards, unlock for others, unlock for you. Only
            // band 0 in modes 1 and 3 unlocks for you.
            case MatchModes.Classic: r = new[,] { { 12, 12, 1 }, { 9, 9, 0 }, { 7, 7, 0 }, { 4, 4, 0 }, { 2, 2, 0 } }; break;
            case MatchModes.Quick: r = new[,] { {  6,  6, 1 }, { 5, 5, 0 }, { 4, 4, 0 }, { 2, 2, 0 }, { 1, 1, 0 } }; break;
            case MatchModes.Mini: r = new[,] { {  4,  4, 0 }, { 3, 3, 0 }, { 2, 2, 0 }, { 1, 1, 0 }, { 1, 0, 0 } }; break;
            default: return (0, 0, 0);
            }
            // Band is clamped into 0 to 4, so a rank outside the table pays like the nearest end
            // instead of throwing.
            band = Math.Max(0, Math.Min(4, band));
            return (r[band, 0], r[band, 1], r[band, 2]);
        }

        /// <summary>how much of either currency a finish pays, by mode and band.</summary>
        public static (int coins, int ingots) Currency(byte mode, int band)
        {
            int[] c, i;
            switch (mode)
            {
            // In mode 1 a band 2 finish pays 12 coins and 600 ingots.
            case MatchModes.Classic: c = new[] { 20, 15, 12, 8, 4 }; i = new[] { 1000, 800, 600, 400, 200 }; break;
            case MatchModes.Quick: c = new[] { 10,  8,  6, 4, 2 }; i = new[] {  500, 400, 300, 200, 100 }; break;
            case MatchModes.Mini: c = new[] {  6,  5,  4, 2, 1 }; i = new[] {  300, 250, 200, 100,  50 }; break;
            default: return (0, 0);
            }
            // Clamped the same way as in For so both tables agree on out-of-range bands.
            band = Math.Max(0, Math.Min(4, band));
            return (c[band], i[band]);
        }

        /// <summary>is what one player did in one match worth counting? they must hold
        /// tiles and have been seated for at least a quarter of the match.</summary>
        public static bool Counts(long seatedMs, long matchMs, int tiles)
        {
            // Seated time is multiplied rather than the match divided, so no rounding: 15000 ms of
            // a 60000 ms match counts, 14999 does not.
            return tiles > 0 && seatedMs * 4 >= matchMs;
        }

        public static readonly int[] Weapons =
            { 3101, 3102, 3103, 3104, 3105, 3106,
              3201, 3202, 3203, 3204, 3205, 3206,
              3301, 3302, 3303, 3304, 3305, 3306,
              3401, 3402, 3403, 3404, 3405, 3406 };

        public static bool IsWeapon(int id) => Array.IndexOf(Weapons, id) >= 0;

        /// <summary>the card's own name where there is one, an id where there is not.</summary>
        public static string Name(byte kind, int id)
        {
            // Falls back to "Hero 42" or "Soldier 42's weapon" when no card is found for the id.
            return kind == HeroKind ? HeroKit.GetPortrait(id)?.Name ?? "Hero " + id
                                    : (PawnTable.Get(id, 1)?.Name ?? "Soldier " + id) + "'s weapon";
        }

        /// <summary>the shards land on the record with that id, which is made where the
        /// list has none.</summary>
        public static void Give(List<PortraitRecord> portraits, List<ExclusiveRecord> weapons, byte kind, int id, int count)
        {
            // Any kind other than HeroKind goes to the weapon list.
            if (kind == HeroKind)
            {
                PortraitRecord r = portraits.Find(x => x.Id == id);
                // The first shards for an id create its record, so ids stay unique in each list as
                // long as only Give adds them.
                if (r == null) portraits.Add(r = new PortraitRecord { Id = id });
                r.Fragments += count;
            }
            else
            {
                ExclusiveRecord w = weapons.Find(x => x.Id == id);
                if (w == null) weapons.Add(w = new ExclusiveRecord { Id = id });
                w.Fragments += count;
            }
        }
    }

    /// <summary>what the clients are told to show at the end of a match.</summary>
    public sealed class MatchResult
    {
        public string RoomName = "";

        public byte Mode;
        public long EndUnixMs;
        public int MyUid;
        public readonly List<Row> Rows = new List<Row>();
        public readonly List<(byte Kind, int Id, int Count)> Gains = new List<(byte, int, int)>();

        /// <summary>
        /// Null when no row carries MyUid.
        /// </summary>
        public Row Mine => Rows.Find(r => r.Uid == MyUid);

        public void Write(BinaryWriter w)
        {
            w.Write(RoomName ?? ""); w.Write(Mode); w.Write(EndUnixMs); w.Write(MyUid);
            w.Write(Rows.Count);
            foreach (Row r in Rows)
            {
                // Row fields are written in the order Read builds them; keep both in step.
                w.Write(r.Rank); w.Write(r.Uid); w.Write(r.Name ?? ""); w.Write(r.Tiles);
                w.Write(r.Team);
                w.Write(r.Hero); w.Write(r.Weapon); w.Write(r.Choice);
                w.Write(r.Tallies); w.Write(r.Coins);
                w.Write(r.Counted);
            }
            w.Write(Gains.Count);
            // Each gain is a kind byte followed by two ints, matching the tuple read back
            // below.
            foreach ((byte kind, int id, int count) in Gains) { w.Write(kind); w.Write(id); w.Write(count); }
        }

        public static MatchResult Read(BinaryReader r)
        {
            var m = new MatchResult { RoomName = r.ReadString(), Mode = r.ReadByte(), EndUnixMs = r.ReadInt64(), MyUid = r.ReadInt32() };
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++)
                m.Rows.Add(new Row { Rank = r.ReadInt32(), Uid = r.ReadInt32(), Name = r.ReadString(),
                                     Tiles = r.ReadInt32(), Team = r.ReadInt32(),
                                     Hero = r.ReadInt32(), Weapon = r.ReadInt32(), Choice = r.ReadInt32(),
                                     Tallies = r.ReadInt32(), Coins = r.ReadInt32(), Counted = r.ReadBoolean() });
            n = r.ReadInt32();
            for (int i = 0; i < n; i++) m.Gains.Add((r.ReadByte(), r.ReadInt32(), r.ReadInt32()));
            return m;
        }

        public sealed class Row
        {
            public string Name = "";
            /// <summary>
            /// Band expects rank counted from 1.
            /// </summary>
            public int Rank;             // 1..n
            public int Uid;
            public int Tiles;
            public int Team;
            public int Hero;
            public int Weapon, Choice, Tallies, Coins;

            public bool Counted;
        }
    }
}
