// A stand-in for the game's server, written from the client's calls: the rooms, each a World run
// in lockstep (World.Apply + World.Tick every 100 ms, a Frame each tick, a Snapshot on entry and on Resync).
using System;
using System.Collections.Generic;
using Ixtera.Sim;

namespace Ixtera.Server
{
    public sealed partial class GameServer
    {
        /// <summary>Every this many ticks a room sends its world's hash, for the clients to check theirs.</summary>
        const int HashEvery = 50;

        sealed class Room
        {
            public int Id, OwnerUid;
            public byte Mode;
            public string Name, OwnerName;
            public bool Open;
            public long StartUnixMs, EndUnixMs;
            public World World;
            public readonly List<(Command Command, int Uid)> Queue = new List<(Command, int)>();   // for the next tick
            public readonly Dictionary<int, int> Seats = new Dictionary<int, int>();          // uid -> player
            public readonly Dictionary<int, long> SeatedAtMs = new Dictionary<int, long>();   // uid -> world time
            public readonly HashSet<int> Joining = new HashSet<int>();     // asked for a seat, not yet given
            public readonly HashSet<int> Party = new HashSet<int>();       // who came in with the owner
            public readonly List<Conn> Conns = new List<Conn>();
            public long SavedAtMs = -1;
            public byte[] Saved;
        }

        readonly List<Room> rooms = new List<Room>();
        int nextRoom = 1;

        /// <summary>A room's world, made as the offline game makes one: a new World on the map
        /// with a fresh seed; a match also carries its mode and length.</summary>
        Room NewRoom(int id, byte mode, string name, Account owner, bool open)
        {
            var world = new World(WorldMap.FromBytes(mapBytes), (uint)random.Next(1, int.MaxValue)) { Watcher = -1 };
            world.Mode = mode;
            world.MatchStartMs = 0;
            long now = Now, length = MatchModes.LengthMs(mode) > 0 && MatchLengthMs > 0 ? MatchLengthMs : MatchModes.LengthMs(mode);
            world.MatchLengthMs = (int)length;
            world.RecordXp = mode == MatchModes.Classic;                    // the long match
            return new Room { Id = id, Mode = mode, Name = name, OwnerUid = owner?.Uid ?? 0, OwnerName = owner?.Profile.Name ?? "",
                              Open = open, StartUnixMs = now, EndUnixMs = length > 0 ? now + length : 0, World = world };
        }

        /// <summary>Why this account may not take a seat in the room, or null.</summary>
        string CanEnter(Account a, Room r)
        {
            if (r.Seats.ContainsKey(a.Uid)) return null;
            if (!r.Open && r.OwnerUid != a.Uid && !r.Party.Contains(a.Uid)) return "That server is closed to you.";
            if (r.Seats.Count + r.Joining.Count >= MatchModes.Seats(r.Mode)) return "That server is full.";
            return null;
        }

        void ToRoom(Room r, byte[] m)
        {
            foreach (var c in r.Conns) c.Send(m);
        }

        byte[] SkinsOf(Room r)
        {
            var all = new List<(int Id, List<SkinRecord> Skins)>();
            foreach (var kv in r.Seats) all.Add((kv.Value, byUid[kv.Key].Profile.Skins));
            return Net.Message(Net.SkinsOf, w => Skins.WriteAll(w, all));
        }

        /// <summary>The world as it stands before its next tick; the next frame on this socket is that tick.</summary>
        void SendSnapshot(Conn c)
        {
            var r = c.Room;
            if (r.SavedAtMs != r.World.TimeMs) { r.Saved = Net.Gzip(r.World.Save()); r.SavedAtMs = r.World.TimeMs; }
            byte[] data = r.Saved;
            c.Send(Net.Message(Net.Snapshot, w => { w.Write((int)(r.World.TimeMs / World.TickMs)); w.Write(data.Length); w.Write(data); }));
            c.SnapshotAtMs = Now;
            c.WantsSnapshot = false;
        }

        /// <summary>Enter a room to play (a seat, or a join to come), or watch it as its owner.</summary>
        void Enter(Conn c, int id, bool watch)
        {
            var a = c.Account;
            var r = rooms.Find(x => x.Id == id);
            string why = r == null ? "That server has ended."
                : watch ? (r.OwnerUid == a.Uid || Admins.Contains(a.Key) || Teachers.Contains(a.Key) ? null : "Only the one who started a server, or staff, can watch it.")
                : CanEnter(a, r);
            if (why != null)
            {
                // The client waits on "Loading" once it asks; the close of the room it is in
                // (none, -1) puts it back on the lobby with the reason.
                c.Send(Net.Message(Net.RoomClosed, w => { w.Write(c.Room?.Id ?? -1); w.Write(why); }));
                return;
            }
            Leave(c);
            int seat = !watch && r.Seats.TryGetValue(a.Uid, out int s) ? s : -1;
            c.Room = r;
            c.Watching = watch;
            r.Conns.Add(c);
            c.Send(Net.Message(Net.Entered, w =>
            {
                w.Write(r.Id); w.Write(r.Mode); w.Write(seat); w.Write(r.StartUnixMs); w.Write(r.EndUnixMs); w.Write(r.Name); w.Write(watch);
            }));
            c.Send(SkinsOf(r));
            SendSnapshot(c);
            lobbyDirty = true;
        }

        void Leave(Conn c)
        {
            if (c.Room == null) return;
            c.Room.Conns.Remove(c);
            c.Room = null;
            c.Watching = false;
            lobbyDirty = true;
        }

        /// <summary>A new match server; its starter and the starter's party come in.</summary>
        void Create(Conn c, byte mode, bool open, string name)
        {
            var a = c.Account;
            string why = !MatchModes.Creatable(mode) ? "That kind of match can't be started."
                : a.Party != null && a.Party.Leader != a.Uid ? "Your party's leader picks the server."
                : rooms.FindAll(x => x.Mode == mode).Count >= MatchModes.MaxRunning
                    ? MatchModes.MaxRunning + " servers are running: join one, or wait for one to end."
                : null;
            if (why != null) { c.Send(Notice(why)); return; }
            name = Net.Clean(name, 40);
            var r = NewRoom(nextRoom++, mode, name.Length > 0 ? name : a.Profile.Name + "'s " + MatchModes.Name(mode), a, open);
            if (a.Party != null) r.Party.UnionWith(a.Party.Members);
            rooms.Add(r);
            Enter(c, r.Id, false);
            foreach (var x in conns.ToArray())
                if (x != c && x.Account != null && x.Account != a && r.Party.Contains(x.Account.Uid)) Enter(x, r.Id, false);
        }

        /// <summary>A command for the room's next tick, stamped with the sender's seat. Unseated,
        /// only the request for a seat is taken.</summary>
        void Do(Conn c, Command cmd)
        {
            var r = c.Room;
            if (r == null || c.Watching) return;
            int uid = c.Account.Uid;
            if (r.Seats.TryGetValue(uid, out int seat))
            {
                // The server alone gives these: a start over (after the password), a level.
                if (cmd.Kind == CommandKind.Restart || cmd.Kind == CommandKind.Level) return;
                cmd.Player = seat;
                r.Queue.Add((cmd, uid));
                return;
            }
            if (cmd.Kind != CommandKind.Join || r.Joining.Contains(uid)) return;
            string why = CanEnter(c.Account, r);
            if (why != null) { c.Send(Notice(why)); return; }
            string name = Net.Clean(cmd.S, 18);
            cmd.S = name.Length > 0 ? name : c.Account.Profile.Name;
            r.Joining.Add(uid);
            r.Queue.Add((cmd, uid));
        }

        /// <summary>Begin again in the shared world: the password first, then the world's own restart.</summary>
        void Restart(Conn c, string password, int hero)
        {
            var r = c.Room;
            if (r == null || r.Id != 0 || c.Watching || !r.Seats.TryGetValue(c.Account.Uid, out int seat))
            { c.Send(Notice("Only a commander in Story Mode can begin again.")); return; }
            if (!PasswordOk(c.Account, password)) { c.Send(Notice("Wrong password: nothing was changed.")); return; }
            r.Queue.Add((new Command { Kind = CommandKind.Restart, Player = seat, A = hero }, c.Account.Uid));
        }

        /// <summary>The account's level, for the world's level gaps, wherever the account has a seat.</summary>
        void LevelTo(Account a)
        {
            foreach (var r in rooms)
                if (r.Seats.TryGetValue(a.Uid, out int seat))
                    r.Queue.Add((new Command { Kind = CommandKind.Level, Player = seat, A = a.Profile.Level }, a.Uid));
        }

        /// <summary>What the account knows and the client may not claim: a named hero's tier and
        /// expertise, an account weapon's tier and effects, a smelt's donor weapon (its tier and
        /// effects, its fragments taken once the world has done it), and whether a reset is paid
        /// (its Coins taken once the world has done it). The Coins a paid reset costs, else 0.</summary>
        int FromAccount(World w, ref Command cmd, PlayerProfile p)
        {
            int a = cmd.A, b = cmd.B;
            switch (cmd.Kind)
            {
                case CommandKind.Hire when HeroSkills.KitOf(cmd.A) != null:
                    var portrait = p.Portraits.Find(x => x.Id == a);
                    cmd.C = portrait?.Tier ?? 0;
                    cmd.S = portrait?.Expertise != null ? string.Join(",", portrait.Expertise) : "";
                    return 0;
                case CommandKind.Exclusive when cmd.B != 0:
                    var weapon = p.Exclusives.Find(x => x.Id == b);
                    cmd.C = weapon?.Tier ?? 0;
                    cmd.S = weapon?.Effects != null ? string.Join(",", weapon.Effects) : "";
                    return 0;
                case CommandKind.Smelt:
                    var donor = p.Exclusives.Find(x => x.Id == b);
                    cmd.S = donor?.Effects != null && donor.Fragments >= Exclusives.SmeltFragments ? donor.Tier + "," + string.Join(",", donor.Effects) : "";
                    return 0;
                case CommandKind.Policy:
                case CommandKind.SmithSlot:
                case CommandKind.JobSlot:
                    var realm = cmd.Player < w.Realms.Count ? w.Realms[cmd.Player] : null;
                    bool paid = cmd.B == 0 && (cmd.Kind == CommandKind.Policy ? w.ResetIsPaid(cmd.Player, cmd.A)
                        : cmd.Kind == CommandKind.SmithSlot ? w.SmithResetIsPaid(cmd.Player, cmd.A)
                        : realm != null && cmd.A >= 0 && cmd.A < realm.JobSlots.Count && realm.JobSlots[cmd.A].Resets > 0);
                    int coins = cmd.Kind == CommandKind.JobSlot ? World.JobResetCoins : Policies.ResetCoins;
                    cmd.C = paid && p.Coins >= coins ? 1 : 0;
                    return cmd.C == 1 ? coins : 0;
            }
            return 0;
        }

        static int UidOf(Room r, int seat)
        {
            foreach (var kv in r.Seats) if (kv.Value == seat) return kv.Key;
            return 0;
        }

        void ToSeat(Room r, int uid, byte[] m)
        {
            foreach (var c in r.Conns) if (c.Account.Uid == uid && !c.Watching) c.Send(m);
        }

        /// <summary>One tick: the queued commands applied in order, the world ticked, the frame
        /// (and now and then the hash) to everyone in the room, then whatever the tick decided.</summary>
        void Step(Room r)
        {
            var w = r.World;
            int tick = (int)(w.TimeMs / World.TickMs);
            var commands = new List<Command>();
            var told = new List<(int Uid, byte[] Message)>();
            var queue = r.Queue.ToArray();
            r.Queue.Clear();
            foreach (var (queued, uid) in queue)
            {
                var cmd = queued;
                var a = byUid[uid];
                int players = w.Players.Count;
                if (cmd.Kind == CommandKind.Join && !r.Seats.ContainsKey(uid)) cmd.Player = players;   // the next seat
                int coins = FromAccount(w, ref cmd, a.Profile);
                commands.Add(cmd);
                string err = w.Apply(cmd);
                if (err == null && coins > 0) { a.Profile.Coins -= coins; Changed(a); }
                if (err == null && cmd.Kind == CommandKind.Smelt) { a.Profile.Exclusives.Find(x => x.Id == cmd.B).Fragments -= Exclusives.SmeltFragments; Changed(a); }
                if (cmd.Kind == CommandKind.Join && r.Joining.Remove(uid))
                {
                    if (w.Players.Count > players)
                    {
                        r.Seats[uid] = cmd.Player;
                        r.SeatedAtMs[uid] = w.TimeMs;
                        told.Add((uid, Net.Message(Net.Joined, m => m.Write(cmd.Player))));
                        r.Queue.Add((new Command { Kind = CommandKind.Level, Player = cmd.Player, A = a.Profile.Level }, uid));
                    }
                    if (err != null) told.Add((uid, Notice("No place for your village: " + err)));
                }
                else if (cmd.Kind == CommandKind.Restart)
                    told.Add((uid, Notice(err == null ? "You begin again." : "Can't begin again: " + err)));
            }
            // As the client does: a tick that throws still counts, and a later hash tells.
            try { w.Tick(); }
            catch (Exception e) { Log("room " + r.Id + " tick " + tick + ": " + e); }
            ToRoom(r, Net.FrameMessage(tick, commands));
            if (tick % HashEvery == HashEvery - 1) ToRoom(r, Net.Message(Net.HashCheck, m => { m.Write(w.TimeMs); m.Write(w.Hash()); }));
            // What the tick decided that only the server keeps: the xp the accounts earn; the
            // lists the players' screens read are not the server's to keep.
            foreach (var g in w.XpGains)
            {
                int uid = UidOf(r, g.Player);
                if (uid == 0) continue;
                var a = byUid[uid];
                if (PlayerLevels.Add(ref a.Profile.Level, ref a.Profile.Xp, g.Amount) > 0) LevelTo(a);
                Changed(a);
            }
            w.XpGains.Clear(); w.Reports.Clear(); w.Migrations.Clear();
            w.BuildingChanges.Clear(); w.FogChanges.Clear(); w.OwnerChanges.Clear();
            bool seated = false;
            foreach (var (uid, message) in told)
            {
                ToSeat(r, uid, message);
                seated |= message[0] == Net.Joined;
            }
            if (seated) { ToRoom(r, SkinsOf(r)); lobbyDirty = true; }
            foreach (var c in r.Conns.ToArray()) if (c.WantsSnapshot) SendSnapshot(c);
            if (r.EndUnixMs > 0 && Now >= r.EndUnixMs) End(r);
        }

        /// <summary>A finish's shards, as many hero fragments as weapon fragments, each drawn at
        /// random from the muster's pools, given to the profile; what was given, by id.</summary>
        List<(byte, int, int)> Fragments(PlayerProfile p, int shards)
        {
            var given = new List<(byte Kind, int Id, int Count)>();
            for (int i = 0; i < 2 * shards; i++)
            {
                byte kind = i < shards ? Rewards.HeroKind : Rewards.WeaponKind;
                int id = kind == Rewards.HeroKind ? HeroKit.Portraits[Roll(HeroKit.Portraits.Length)].Id : Rewards.Weapons[Roll(Rewards.Weapons.Length)];
                Rewards.Give(p.Portraits, p.Exclusives, kind, id, 1);
                int at = given.FindIndex(x => x.Kind == kind && x.Id == id);
                if (at < 0) given.Add((kind, id, 1));
                else given[at] = (kind, id, given[at].Count + 1);
            }
            return given;
        }

        /// <summary>The match is over: the standings by plots held, each counted finish paid as
        /// Rewards says, then the room closes.</summary>
        void End(Room r)
        {
            var w = r.World;
            var seats = new List<(int Uid, int Seat)>();
            foreach (var kv in r.Seats) seats.Add((kv.Key, kv.Value));
            seats.Sort((x, y) => w.Players[y.Seat].Tiles != w.Players[x.Seat].Tiles ? w.Players[y.Seat].Tiles.CompareTo(w.Players[x.Seat].Tiles) : x.Seat.CompareTo(y.Seat));
            var result = new MatchResult { RoomName = r.Name, Mode = r.Mode, EndUnixMs = r.EndUnixMs };
            var gains = new Dictionary<int, List<(byte, int, int)>>();
            int counted = 0;
            foreach (var (uid, seat) in seats)
                if (Rewards.Counts(w.TimeMs - r.SeatedAtMs[uid], w.MatchLengthMs, w.Players[seat].Tiles)) counted++;
            int rank = 0, countedRank = 0;
            foreach (var (uid, seat) in seats)
            {
                var wp = w.Players[seat];
                var p = byUid[uid].Profile;
                var row = new MatchResult.Row { Rank = ++rank, Uid = uid, Name = wp.Name, Tiles = wp.Tiles, Team = wp.Team,
                                                Counted = Rewards.Counts(w.TimeMs - r.SeatedAtMs[uid], w.MatchLengthMs, wp.Tiles) };
                var mode = p.Modes[Math.Min(r.Mode, (byte)(p.Modes.Length - 1))];
                mode.Played++;
                if (rank == 1) mode.Wins++;
                if (rank <= 3) mode.Top3++;
                mode.Best = mode.Best == 0 ? rank : Math.Min(mode.Best, rank);
                if (row.Counted)
                {
                    int band = Rewards.Band(++countedRank, counted);
                    var (coins, ingots) = Rewards.Currency(r.Mode, band);
                    var (shards, _, choice) = Rewards.For(r.Mode, band);
                    row.Coins = coins;
                    row.Hero = row.Weapon = shards;
                    row.Choice = choice;
                    gains[uid] = Fragments(p, shards);
                    p.Coins += coins;
                    p.Ingots += ingots;
                    p.Choices += row.Choice;
                }
                result.Rows.Add(row);
            }
            rooms.Remove(r);
            foreach (var (uid, seat) in seats)
            {
                result.MyUid = uid;
                result.Gains.Clear();
                if (gains.TryGetValue(uid, out var mine)) result.Gains.AddRange(mine);
                var message = Net.Message(Net.MatchOver, m => result.Write(m));
                ToUid(uid, message);
                Changed(byUid[uid]);
            }
            ToRoom(r, Net.Message(Net.RoomClosed, m => { m.Write(r.Id); m.Write("The match is over."); }));
            foreach (var c in r.Conns.ToArray()) Leave(c);
            lobbyDirty = true;
        }
    }
}
