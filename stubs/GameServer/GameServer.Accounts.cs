// A stand-in for the game's server, written from the client's calls: accounts, the lobby, friends,
// the party, chat and each player's profile, with the sim's own rules (Muster, Portraits, Skins...).
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ixtera.Sim;

namespace Ixtera.Server
{
    public sealed partial class GameServer
    {
        /// <summary>The lobby's party row has five seats.</summary>
        const int PartySize = 5;

        sealed class Account
        {
            public string Key;
            public byte[] Salt, Hash;
            public PlayerProfile Profile;
            public int Uid => Profile.Uid;
            public readonly string[] Formations = { "", "", "", "" };
            public readonly HashSet<int> Friends = new HashSet<int>();
            public readonly HashSet<int> Requests = new HashSet<int>();   // who asked to be my friend
            public readonly HashSet<int> Invites = new HashSet<int>();    // party leaders who invited me
            public readonly HashSet<int> Chapters = new HashSet<int>();   // story chapters already paid
            public Party Party;
        }

        sealed class Party
        {
            public int Leader;
            public readonly List<int> Members = new List<int>();
        }

        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<int, Account> byUid = new Dictionary<int, Account>();
        readonly Dictionary<string, int> sessions = new Dictionary<string, int>();
        int nextUid = 1000001;
        bool lobbyDirty;

        /// <summary>A new account: its key is the email (or name) it logs in with. Null when made,
        /// else why not.</summary>
        public string AddAccount(string key, string password)
        {
            lock (gate)
            {
                key = (key ?? "").Trim();
                if (key.Length == 0 || key.Length > 120 || key.Contains(' ')) return "That isn't an email address.";
                if (accounts.ContainsKey(key)) return "That email already has an account: log in with it.";
                int uid = nextUid++;
                string name = Net.Clean(key.Split('@')[0], 18);
                byte[] salt = RandomNumberGenerator.GetBytes(16);
                var a = new Account { Key = key, Salt = salt, Hash = HashOf(salt, password ?? ""),
                                      Profile = new PlayerProfile { Uid = uid, Name = name.Length > 0 ? name : "Commander" } };
                accounts[key] = a;
                byUid[uid] = a;
                return null;
            }
        }

        static byte[] HashOf(byte[] salt, string password) =>
            Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 10000, HashAlgorithmName.SHA256, 32);

        static bool PasswordOk(Account a, string password) =>
            CryptographicOperations.FixedTimeEquals(a.Hash, HashOf(a.Salt, password ?? ""));

        /// <summary>The site's sign-up route: {email, password} in, {ok, message} out.</summary>
        string SignUp(string json)
        {
            string email = null, password = null;
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("email", out var e)) email = e.GetString()?.Trim();
                if (doc.RootElement.TryGetProperty("password", out var p)) password = p.GetString();
            }
            catch (JsonException) { }
            string why = email == null || !email.Contains('@') ? "That isn't an email address."
                : password == null || password.Length < 8 ? "The password needs at least 8 characters."
                : AddAccount(email, password);
            return JsonSerializer.Serialize(new { ok = why == null, message = why ?? "Your account is ready: log in with your email and password." });
        }

        static byte[] Refused(string why) => Net.Message(Net.Refused, w => w.Write(why));

        void Hello(Conn c, int version, string session)
        {
            if (version != Net.Version) { c.Send(Refused("Your game is out of date: install the new version to play online.")); return; }
            c.Greeted = true;
            if (!string.IsNullOrEmpty(session) && sessions.TryGetValue(session, out int uid)) Welcome(c, byUid[uid], session);
            else c.Send(Refused("login"));
        }

        void Login(Conn c, string id, string password)
        {
            if (!accounts.TryGetValue((id ?? "").Trim(), out var a)) { c.Send(Refused("No account with that name or email: create one first.")); return; }
            if (!PasswordOk(a, password)) { c.Send(Refused("Wrong password.")); return; }
            string session = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            sessions[session] = a.Uid;
            Welcome(c, a, session);
        }

        void Welcome(Conn c, Account a, string session)
        {
            Leave(c);
            c.Account = a;
            // Staff as the start named them. A login by username, not email, stands for the school's
            // own: a student, who is shown the shop (every purchase still answers unpaid).
            c.Send(Net.Message(Net.Welcome, w => { w.Write(session); w.Write(a.Uid); w.Write(a.Profile.Name); w.Write(Admins.Contains(a.Key)); w.Write(Teachers.Contains(a.Key)); w.Write(!a.Key.Contains('@')); }));
            c.Send(FormationsOf(a));
            foreach (int leader in a.Invites) c.Send(PartyInvited(byUid[leader]));
            lobbyDirty = true;
        }

        void Gone(Conn c)
        {
            Leave(c);
            conns.Remove(c);
            lobbyDirty = true;
        }

        /// <summary>Every change that shows in the lobby pushes a fresh one, each viewer's own.</summary>
        void Flush()
        {
            if (!lobbyDirty) return;
            lobbyDirty = false;
            foreach (var c in conns) if (c.Account != null) c.Send(LobbyOf(c.Account));
        }

        byte[] LobbyOf(Account a)
        {
            var s = new LobbyState { NowUnixMs = Now };
            foreach (var r in rooms)
                s.Rooms.Add(new LobbyState.Room
                {
                    Id = r.Id, Mode = r.Mode, Name = r.Name, Owner = r.OwnerName, OwnerUid = r.OwnerUid, Open = r.Open,
                    Seated = r.Seats.Count, Online = r.Conns.Count, Seats = MatchModes.Seats(r.Mode),
                    StartUnixMs = r.StartUnixMs, EndUnixMs = r.EndUnixMs, CanEnter = CanEnter(a, r) == null,
                    Mine = r.Seats.ContainsKey(a.Uid), Watching = r.Conns.Exists(c => c.Account == a && c.Watching),
                });
            foreach (int uid in a.Friends) s.Friends.Add(Person(uid));
            foreach (int uid in a.Requests) s.Requests.Add(Person(uid));
            if (a.Party != null)
            {
                s.PartyLeader = a.Party.Leader;
                foreach (int uid in a.Party.Members) s.Party.Add(Person(uid));
            }
            return Net.Message(Net.Lobby, w => s.Write(w));
        }

        LobbyState.Person Person(int uid)
        {
            var p = byUid[uid].Profile;
            var c = conns.Find(x => x.Account != null && x.Account.Uid == uid && x.Room != null) ?? conns.Find(x => x.Account != null && x.Account.Uid == uid);
            return new LobbyState.Person { Uid = uid, Name = p.Name, Online = c != null, Room = c?.Room?.Id ?? -1, RoomMode = c?.Room?.Mode ?? 0,
                                           Avatar = p.Avatar, BestTier = p.BestTier, Level = p.Level };
        }

        // ---- friends

        void FriendFind(Conn c, int uid)
        {
            byUid.TryGetValue(uid, out var f);
            c.Send(Net.Message(Net.FriendFound, w => { w.Write(f != null ? uid : 0); w.Write(f?.Profile.Name ?? ""); w.Write(f != null && conns.Exists(x => x.Account == f)); }));
        }

        void FriendAsk(Conn c, int uid)
        {
            var a = c.Account;
            if (!byUid.TryGetValue(uid, out var f) || f == a) { c.Send(Notice("No player has that number.")); return; }
            if (a.Friends.Contains(uid)) return;
            // Two who asked each other are friends at once.
            if (a.Requests.Remove(uid)) { a.Friends.Add(uid); f.Friends.Add(a.Uid); }
            else f.Requests.Add(a.Uid);
            lobbyDirty = true;
        }

        void FriendAnswer(Account a, int uid, bool yes)
        {
            if (!a.Requests.Remove(uid)) return;
            if (yes && byUid.TryGetValue(uid, out var f)) { a.Friends.Add(uid); f.Friends.Add(a.Uid); }
            lobbyDirty = true;
        }

        void FriendRemove(Account a, int uid)
        {
            a.Friends.Remove(uid);
            if (byUid.TryGetValue(uid, out var f)) f.Friends.Remove(a.Uid);
            lobbyDirty = true;
        }

        /// <summary>A line to the party (to 0) or to one friend, and back to the sender.</summary>
        void Chat(Conn c, int to, string text)
        {
            var a = c.Account;
            text = Net.Clean(text, 200);
            if (text.Length == 0) return;
            var line = Net.Message(Net.ChatLine, w => { w.Write(a.Uid); w.Write(a.Profile.Name); w.Write(to); w.Write(text); w.Write(Now); });
            if (to == 0)
            {
                if (a.Party == null) { c.Send(Notice("You are in no party.")); return; }
                foreach (int uid in a.Party.Members) ToUid(uid, line);
            }
            else if (a.Friends.Contains(to)) { ToUid(a.Uid, line); ToUid(to, line); }
            else c.Send(Notice("You can only write to your friends."));
        }

        // ---- the party

        static byte[] PartyInvited(Account leader) => Net.Message(Net.PartyInvited, w => { w.Write(leader.Uid); w.Write(leader.Profile.Name); });

        void PartyInvite(Conn c, int uid)
        {
            var a = c.Account;
            if (!byUid.TryGetValue(uid, out var f) || f == a) return;
            string why = a.Party != null && a.Party.Leader != a.Uid ? "Only your party's leader invites."
                : a.Party != null && a.Party.Members.Count >= PartySize ? "Your party is full."
                : f.Party != null && f.Party == a.Party ? f.Profile.Name + " is in your party already."
                : null;
            if (why != null) { c.Send(Notice(why)); return; }
            f.Invites.Add(a.Uid);
            ToUid(uid, PartyInvited(a));
        }

        void PartyAnswer(Conn c, int leader, bool yes)
        {
            var a = c.Account;
            if (!a.Invites.Remove(leader) || !yes || !byUid.TryGetValue(leader, out var l)) return;
            if (l.Party != null && l.Party.Leader != leader) { c.Send(Notice(l.Profile.Name + " no longer leads a party.")); return; }
            if (l.Party != null && l.Party.Members.Count >= PartySize) { c.Send(Notice("That party is full.")); return; }
            PartyLeave(a);
            if (l.Party == null) { l.Party = new Party { Leader = leader }; l.Party.Members.Add(leader); }
            l.Party.Members.Add(a.Uid);
            a.Party = l.Party;
            lobbyDirty = true;
        }

        void PartyLeave(Account a)
        {
            var p = a.Party;
            if (p == null) return;
            p.Members.Remove(a.Uid);
            a.Party = null;
            // A party of one is no party.
            if (p.Members.Count == 1) { byUid[p.Members[0]].Party = null; p.Members.Clear(); }
            else if (p.Leader == a.Uid && p.Members.Count > 0) p.Leader = p.Members[0];
            lobbyDirty = true;
        }

        // ---- the profile and the collection

        static byte[] ProfileOf(Account a) => Net.Message(Net.ProfileInfo, w => a.Profile.Write(w));

        /// <summary>My profile changed: every socket of mine hears, and the lobby shows it.</summary>
        void Changed(Account a)
        {
            ToUid(a.Uid, ProfileOf(a));
            lobbyDirty = true;
        }

        int Roll(int n) => random.Next(Math.Max(1, n));

        void ProfileAsk(Conn c, int uid)
        {
            if (uid == 0) uid = c.Account.Uid;
            if (byUid.TryGetValue(uid, out var a)) c.Send(ProfileOf(a));
            else c.Send(Notice("No player has that number."));
        }

        void ProfileSet(Conn c, string name, string avatar)
        {
            var p = c.Account.Profile;
            name = Net.Clean(name, 18);
            if (name.Length > 0) p.Name = name;
            if (avatar == p.Avatar || Avatars.Allowed(avatar, p)) p.Avatar = avatar;
            else c.Send(Notice("That picture isn't yours to wear."));
            Changed(c.Account);
        }

        void ChoiceClaim(Conn c, byte kind, int id)
        {
            var p = c.Account.Profile;
            bool known = kind == Rewards.HeroKind ? HeroKit.GetPortrait(id) != null : kind == Rewards.WeaponKind && Rewards.IsWeapon(id);
            if (p.Choices <= 0) { c.Send(Notice("You have no fragment to pick.")); return; }
            if (!known) { c.Send(Notice("No such fragment.")); return; }
            p.Choices--;
            Rewards.Give(p.Portraits, p.Exclusives, kind, id, 1);
            Changed(c.Account);
        }

        /// <summary>A repair or redraw (the expertise rerolled with it, the kept ones 5 Ingots
        /// each), or a reroll of the expertise alone (100 Coins, plus the kept).</summary>
        void PortraitRepair(Conn c, int id, List<int> asked, bool rerollOnly)
        {
            var p = c.Account.Profile;
            var rec = p.Portraits.Find(x => x.Id == id);
            if (rec == null) { c.Send(Notice("You have no fragments of that hero.")); return; }
            var keep = rec.Tier == 0 ? new List<int>() : Muster.Keepable(rec, asked);
            int ingots = keep.Count * Muster.LockIngots, coins = rerollOnly ? Muster.RerollCoins : 0;
            string why = rerollOnly && rec.Tier == 0 ? "repair the portrait first"
                : p.Coins < coins ? "needs " + coins + " Coins"
                : p.Ingots < ingots ? "keeping needs " + ingots + " Ingots"
                : rerollOnly ? null : Portraits.Repair(rec, Roll);
            if (why != null) { c.Send(Notice("Can't: " + why)); return; }
            p.Coins -= coins;
            p.Ingots -= ingots;
            Muster.RollExpertise(rec, keep, Roll);
            Changed(c.Account);
        }

        void PortraitExchange(Conn c, int[] from, int to)
        {
            var p = c.Account.Profile;
            var owned = new Dictionary<int, PortraitRecord>();
            foreach (var rec in p.Portraits) owned[rec.Id] = rec;
            string why = Portraits.Exchange(owned, from, to);
            if (why != null) { c.Send(Notice("Can't: " + why)); return; }
            if (!p.Portraits.Contains(owned[to])) p.Portraits.Add(owned[to]);
            Changed(c.Account);
        }

        void ExclusiveRepair(Conn c, int id)
        {
            var rec = c.Account.Profile.Exclusives.Find(x => x.Id == id);
            string why = rec == null ? "you have no fragments of that weapon" : Exclusives.Repair(rec, Roll);
            if (why != null) { c.Send(Notice("Can't: " + why)); return; }
            Changed(c.Account);
        }

        void MusterDraw(Conn c, byte banner, int times)
        {
            var p = c.Account.Profile;
            if (banner > Muster.WeaponBanner || times < 1 || times > 100) return;
            int cost = times * Muster.DrawCost, have = banner == Muster.HeroBanner ? p.Tallies : p.Stones;
            if (have < cost) { c.Send(Notice("Can't: needs " + cost + " " + (cost == 1 ? Muster.CurrencyName(banner) : Muster.CurrencyNames(banner)))); return; }
            List<(byte Banner, int Id, int Count)> drawn;
            if (banner == Muster.HeroBanner) { p.Tallies -= cost; drawn = Muster.Draws(banner, times, Roll, ref p.HeroSinceBig); }
            else { p.Stones -= cost; drawn = Muster.Draws(banner, times, Roll, ref p.WeaponSinceBig); }
            foreach (var d in drawn) Rewards.Give(p.Portraits, p.Exclusives, d.Banner, d.Id, d.Count);
            c.Send(Net.Message(Net.MusterDrawn, w =>
            {
                w.Write(banner); w.Write(drawn.Count);
                foreach (var d in drawn) { w.Write(d.Banner); w.Write(d.Id); w.Write(d.Count); }
            }));
            Changed(c.Account);
        }

        /// <summary>Ingots for Bronze Tallies (a count above 0) or Smithing Stones (below 0).</summary>
        void Trade(Conn c, int tallies)
        {
            var p = c.Account.Profile;
            int n = Math.Abs(tallies);
            if (n == 0 || n > 100000) return;
            if (p.Ingots < n * Muster.IngotsPerTally) { c.Send(Notice("Can't: needs " + n * Muster.IngotsPerTally + " Ingots")); return; }
            p.Ingots -= n * Muster.IngotsPerTally;
            if (tallies > 0) p.Tallies += n; else p.Stones += n;
            Changed(c.Account);
        }

        static byte[] Wallet() => Net.Message(Net.Wallet, w => w.Write(Adcoins));

        static byte[] Bought(string id, bool paid, string text) => Net.Message(Net.Bought, w => { w.Write(id); w.Write(paid); w.Write(text); });

        /// <summary>Unpaid, always, unless a test has set a balance.</summary>
        void Buy(Conn c, string id)
        {
            var p = c.Account.Profile;
            var pack = Shop.Get(id);
            string why = pack == null ? "There is no such thing in the shop."
                : Adcoins < 0 ? "This server has no shop: nothing was bought and nothing was charged."
                : Adcoins < pack.Adcoins ? "Not enough adcoins."
                : pack.Item != null && p.Owned.Contains(pack.Item) ? "You have it already."
                : null;
            if (why != null) { c.Send(Bought(id, false, why)); return; }
            Adcoins -= pack.Adcoins;
            p.Tallies += pack.Tallies; p.Coins += pack.Coins; p.Ingots += pack.Ingots;
            if (pack.Item != null) p.Owned.Add(pack.Item);
            c.Send(Bought(id, true, ""));
            c.Send(Wallet());
            Changed(c.Account);
        }

        void SkinSave(Conn c, SkinRecord skin)
        {
            var p = c.Account.Profile;
            string why = Skins.Check(skin, p.Owned);
            int at = p.Skins.FindIndex(s => s.Target == skin.Target);
            if (why == null && at < 0 && p.Skins.Count >= Skins.MaxSkins) why = "no room for another skin";
            if (why != null) { c.Send(Notice("Can't wear that: " + why)); return; }
            if (at >= 0) p.Skins[at] = skin; else p.Skins.Add(skin);
            Changed(c.Account);
            foreach (var r in rooms) if (r.Seats.ContainsKey(c.Account.Uid)) ToRoom(r, SkinsOf(r));
        }

        static byte[] FormationsOf(Account a) => Net.Message(Net.Formations, w =>
        {
            w.Write(a.Formations.Length);
            foreach (string f in a.Formations) w.Write(f);
        });

        void FormationSave(Account a, byte slot, string text)
        {
            if (slot >= FormationSlots.Count) return;
            a.Formations[slot] = FormationSlots.Clean(text);
            ToUid(a.Uid, FormationsOf(a));
        }

        byte[] LeaderboardOf(Account a)
        {
            var all = new List<PlayerProfile>();
            foreach (var x in byUid.Values) all.Add(x.Profile);
            all.Sort((p, q) => Leaderboard.Compare(p.Level, p.Xp, p.Uid, q.Level, q.Xp, q.Uid));
            var board = new Leaderboard { MyRank = all.FindIndex(p => p.Uid == a.Uid) + 1 };
            for (int i = 0; i < all.Count && i < Leaderboard.Size; i++)
                board.Rows.Add(new Leaderboard.Row { Uid = all[i].Uid, Name = all[i].Name, Avatar = all[i].Avatar, Level = all[i].Level, Xp = all[i].Xp });
            return Net.Message(Net.Leaderboard, w => board.Write(w));
        }

        /// <summary>A story chapter's xp, once per chapter, in the shared world.</summary>
        void ChapterDone(Conn c, int chapter)
        {
            var a = c.Account;
            if (c.Room == null || c.Room.Mode != MatchModes.Normal || !a.Chapters.Add(chapter)) return;
            if (PlayerLevels.Add(ref a.Profile.Level, ref a.Profile.Xp, PlayerLevels.StoryChapter) > 0) LevelTo(a);
            Changed(a);
        }
    }
}
