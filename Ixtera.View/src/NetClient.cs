/*
 * Keeps one WebSocket connection to the game server and turns its binary messages into client
 * state that the screens read. A background task reads whole messages, plus one-byte OPEN and
 * CLOSE markers, into a concurrent inbox. Update drains that inbox on the main thread through
 * Receive, which updates the status, lobby, room, chat, shop and profile fields and bumps Changed.
 * Requests are built with Net.Message and queued to a blocking outbox, which a dedicated thread
 * sends while the socket is open. Order and Checked messages wait in a pending queue until Pump
 * applies them tick by tick to the World, asking for a fresh copy when a hash or tick number
 * disagrees.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Ixtera.Sim;
using Ixtera;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Ixtera.View
{
    /// <summary>
    /// One WebSocket to the server, as a MonoBehaviour so the scene can own it.
    /// A background task receives into <c>inbox</c>, which the main thread drains in Update;
    /// a background thread sends whatever is queued in <c>outbox</c>.
    /// </summary>
    public sealed class NetClient : MonoBehaviour
    {
        /// <summary>
        /// The single live client: Open creates it, and Close and OnDestroy clear it.
        /// </summary>
        public static NetClient Instance;
        /// <summary>
        /// Account id taken from Welcome; a profile view whose Uid matches it is treated as my own.
        /// </summary>
        public int Uid;
        public static string Url
        {
            get
            {
                string[] args = Environment.GetCommandLineArgs();
                // Reads the value that follows the "-server" flag, so launching with "-server X"
                // connects to X.
                int at = Array.IndexOf(args, "-server");
                // The at + 1 bound keeps a trailing "-server" with no value from indexing past the
                // array; it then falls back to the built-in address, as does a missing flag.
                return at >= 0 && at + 1 < args.Length ? args[at + 1] : "wss://game.example/a3d/";
            }
        }

        /// <summary>Open the world server connection, or reuse the open one and head for the wanted room.</summary>
        public static NetClient Open()
        {
            // Reuse path: an existing client only heads for WantRoom, so no second socket or
            // sender thread is made.
            if (Instance != null) { Instance.Go(WantRoom); return Instance; }
            var go = new GameObject("Net");
            // The connection object survives scene loads, so changing screens keeps the socket.
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<NetClient>();
            // The sender thread is started once per client and runs until OnDestroy completes the
            // outbox.
            Instance.StartSender();
            Instance.Connect();
            return Instance;
        }

        /// <summary>Close the world connection, so we never leak two sockets.</summary>
        public static void Close()
        {
            if (Instance == null) return;
            // Cancelling ends the receive loop; Abort drops the socket without a close handshake,
            // and any exception it throws is ignored.
            Instance.cancel?.Cancel();
            try { Instance.ws?.Abort(); } catch { }
            // Unity runs OnDestroy for this object later; Instance is already null by then, so
            // OnDestroy's own check leaves any newer client alone.
            Destroy(Instance.gameObject);
            Instance = null;
            WorldSession.Online = false;
            WorldSession.Me = 0;
        }

        /// <summary>The room this client wants to be in; a reconnect heads back to it.</summary>
        public static int WantRoom;
        /// <summary>
        /// Role flags come from Welcome; Staff combines Admin and Teacher.
        /// </summary>
        public bool Admin;
        public bool Student;
        public bool Teacher;
        /// <summary>An admin watching a room without a seat in it.</summary>
        public bool Observer;
        /// <summary>Admins and teachers.</summary>
        public bool Staff => Admin || Teacher;
        /// <summary>The room we are in (mode + its start instant) for the play screen.</summary>
        public byte RoomMode;
        /// <summary>
        /// Server-side Unix milliseconds from Joined; compare them with NowUnixMs, which is
        /// skew-corrected, not with the raw local clock.
        /// </summary>
        public long RoomStartUnixMs;
        public long RoomEndUnixMs;

        /// <summary>
        /// Written only inside this class, by the connect, login, lobby and room steps.
        /// </summary>
        public State Status { get; private set; }
        /// <summary>
        /// Progress or error text shown to the player; empty once a step succeeds.
        /// </summary>
        public string Message { get; private set; } = "";
        /// <summary>
        /// -1 means no seat; set by Joined and YouAre, and reset by ToLobby.
        /// </summary>
        public int Player = -1;
        /// <summary>
        /// Four slots filled from the Formations message; entries past the fourth are read but
        /// dropped.
        /// </summary>
        public readonly string[] Formations = new string[4];
        /// <summary>
        /// Filled by Welcome and overwritten by my own profile view; JoinAs falls back on it for a
        /// name.
        /// </summary>
        public string AccountName = "";
        /// <summary>Lobby state, whenever the server sends it (lobby and inside a room alike).</summary>
        public LobbyState Lobby;
        /// <summary>
        /// -1 means on the lobby, not in a room.
        /// </summary>
        public int RoomId = -1;
        public string RoomName = "";
        /// <summary>Chat lines, the last 200.</summary>
        public readonly List<Line> Chats = new List<Line>();
        /// <summary>
        /// From and To are uids; ChatLine fills them in the order From, FromName, To, Text,
        /// AtUnixMs.
        /// </summary>
        public sealed class Line { public int From, To; public string FromName, Text; public long AtUnixMs; }
        /// <summary>Pending party invites (leader, name).</summary>
        public readonly List<(int uid, string name)> Invites = new List<(int, string)>();
        /// <summary>The answer to the last friend search.</summary>
        public int FoundUid = -1;
        /// <summary>
        /// FindFriend resets FoundUid to -1, so a screen can tell a pending search from its answer.
        /// </summary>
        public string FoundName = "";
        /// <summary>Bumped on each change, so screens know to repaint.</summary>
        public int Changed;
        /// <summary>
        /// Static, so the closing note outlives the ToLobby that follows RoomClosed.
        /// </summary>
        public static string RoomEndedText;
        /// <summary>My own session's profile, whenever the server sends it.</summary>
        public PlayerProfile Mine;
        /// <summary>The last profile the server sent.</summary>
        public PlayerProfile Viewed;
        public bool FoundOnline;
        /// <summary>The last draw (banner, awards). Null until drawn.</summary>
        public (byte banner, List<(byte kind, int id, int exp)> awards)? LastDraw;
        /// <summary>
        /// Collects shop results, and notices that arrive while no room is live, for the lobby
        /// screens to show.
        /// </summary>
        public readonly System.Collections.Generic.Queue<string> LobbyNotices = new System.Collections.Generic.Queue<string>();
        /// <summary>My adcoins; -2 until it has been read.</summary>
        public int Adcoins = -2;
        /// <summary>Match outcomes the server sent, oldest first.</summary>
        public static readonly List<MatchResult> Results = new List<MatchResult>();

        /// <summary>The server's leaderboard, once sent.</summary>
        public Leaderboard Board;

        /// <summary>
        /// Replaced on each Connect; the sender thread reads this field per message, so sends go to
        /// the newest socket.
        /// </summary>
        ClientWebSocket ws;
        /// <summary>
        /// A new source per Connect; cancelling it stops that connection's receive task.
        /// </summary>
        CancellationTokenSource cancel;
        /// <summary>
        /// Filled by the receive task and drained only by Update; one-byte messages 0 and 255 are
        /// the OPEN and CLOSE markers.
        /// </summary>
        readonly ConcurrentQueue<byte[]> inbox = new ConcurrentQueue<byte[]>();
        /// <summary>
        /// Raw Order and Checked messages in arrival order, used on the main thread only; cleared
        /// whenever the world is replaced or left.
        /// </summary>
        readonly Queue<byte[]> pending = new Queue<byte[]>();
        /// <summary>
        /// Consecutive drops; the retry delay is min(30, 2 × retries) seconds, so the first drop
        /// waits 2 s, the third 6 s, and the fifteenth onward 30 s.
        /// </summary>
        int retries;
        /// <summary>
        /// -1 means no retry is scheduled; unscaled time keeps the countdown running when the
        /// game's time scale is changed.
        /// </summary>
        float retryAt = -1f;
        /// <summary>
        /// Makes sure only one Join goes out per room entry; reset by Joined and ToLobby.
        /// </summary>
        bool joinSent;
        /// <summary>
        /// Send adds to it from any thread, and the sender thread consumes it in order.
        /// </summary>
        readonly BlockingCollection<byte[]> outbox = new BlockingCollection<byte[]>();

        /// <summary>
        /// World time per tick: the expected tick number is TimeMs / StepMs, so TimeMs 2500 expects
        /// tick 25.
        /// </summary>
        const long StepMs = 100;

        static class Msg
        {
            /// <summary>
            /// Sent in Hello so the server can compare protocol versions.
            /// </summary>
            public const int ProtoVersion = 43;

            /// <summary>
            /// Codes this client sends to the server.
            /// </summary>
            public const byte Hello = 1, Login = 2, Command = 3, DesyncDrift = 4, EnterRoom = 5, LeaveRoom = 6,
                CreateRoom = 7, AskLobby = 8, FindFriend = 9, AskFriend = 10, AnswerFriend = 11, RemoveFriend = 12,
                Chat = 13, InviteParty = 14, AnswerParty = 15, LeaveParty = 16, Profile = 17, SetProfile = 18,
                ClaimChoice = 19, RepairPortrait = 20, Exchange = 21, RerollExpertise = 22, Draw = 23,
                TradeIngots = 24, Buy = 25, Wallet = 26, RepairExclusive = 27, Skin = 28, Watch = 29,
                Restart = 30, Leaderboard = 31, ChapterDone = 32, Formation = 33;

            /// <summary>
            /// Codes the server sends back; Receive switches on them, and Pump on Order and
            /// Checked.
            /// </summary>
            public const byte Welcome = 101, Error = 102, Snapshot = 103, Order = 104, Checked = 105, YouAre = 106,
                Notice = 107, Lobby = 108, Joined = 109, FriendFound = 110, ChatLine = 111, PartyInvite = 112,
                RoomClosed = 113, Left = 114, ProfileView = 115, MatchDone = 116, Drawn = 117, Balance = 118,
                ShopDone = 119, RoomSkins = 120, LeaderboardData = 121, Formations = 122;
        }

        /// <summary>
        /// Normal flow is Connecting, then NeedLogin or LoggingIn, then Lobby, Loading and Ready;
        /// Failed makes Receive ignore the CLOSE marker, so no reconnect is scheduled.
        /// </summary>
        public enum State
        {
            Connecting,
            NeedLogin,
            LoggingIn,
            Lobby,
            Loading,
            Ready,
            Failed,
        }

        /// <summary>
        /// Local UTC time plus the measured skew: if the server runs 600 ms ahead, 600 is added.
        /// </summary>
        public long NowUnixMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ClockSkewMs;
        /// <summary>The server's clock minus this client's (measured on lobby states), so countdowns read true.</summary>
        public long ClockSkewMs;

        /// <summary>
        /// Returns null before any lobby state has arrived, or when the id is not listed.
        /// </summary>
        public LobbyState.Room RoomById(int id) { return Lobby?.Rooms.Find(x => x.Id==id); }

        void Connect()
        {
            Status = State.Connecting;
            Message = "Connecting to the world...";
            // Queued orders belong to the world of the dropped connection, so they are discarded.
            pending.Clear();
            cancel = new CancellationTokenSource();
            ws = new ClientWebSocket();
            // The task captures its own socket and token, so a later Connect replacing the fields
            // does not disturb a loop that is still ending.
            var sock = ws;
            var token = cancel.Token;
            _ = Task.Run(async () =>
            {
                try
                {
                    await sock.ConnectAsync(new Uri(Url), token);
                    inbox.Enqueue(new byte[] { 0 });                  // synthetic OPEN event
                    // A message can span several frames: bytes build up in the stream until
                    // EndOfMessage, and then one copy is queued and the stream is emptied for the
                    // next message.
                    var buf = new byte[64 * 1024];
                    using var msg = new System.IO.MemoryStream();
                    while (sock.State == WebSocketState.Open && !token.IsCancellationRequested)
                    {
                        var r = await sock.ReceiveAsync(new ArraySegment<byte>(buf), token);
                        if (r.MessageType == WebSocketMessageType.Close) break;
                        msg.Write(buf, 0, r.Count);
                        if (r.EndOfMessage) { inbox.Enqueue(msg.ToArray()); msg.SetLength(0); }
                    }
                }
                catch (Exception e) { Debug.Log("[Ixtera] net: " + e.Message); }
                // Reached however the loop ends (close frame, cancel, failed connect or receive
                // error), so Receive sees every drop.
                inbox.Enqueue(new byte[] { 255 });                    // synthetic CLOSE event
            });
        }

        void Send(byte[] m)
        {
            // After OnDestroy completes the outbox, new messages are dropped instead of queued.
            if (!outbox.IsAddingCompleted) outbox.Add(m);
        }

        /// <summary>Sends queued messages on a background thread; one queued while the socket is not open is dropped.</summary>
        void StartSender()
        {
            new Thread(() =>
            {
                // Blocks until a message is queued, and ends once adding is completed and the
                // queue is empty.
                foreach (var m in outbox.GetConsumingEnumerable())
                {
                    var s = ws;
                    if (s != null && s.State == WebSocketState.Open)
                    {
                        // This thread is the only sender, so sends go one at a time and in queue
                        // order; each waits at most 5 s before the next is taken.
                        try { s.SendAsync(new ArraySegment<byte>(m), WebSocketMessageType.Binary, true, CancellationToken.None).Wait(5000); }
                        catch (Exception e) { Debug.Log("[Ixtera] net send: " + e.Message); }
                    }
                }
            }){ IsBackground = true, Name = "Ixtera net send" }.Start();
        }

        public void Login(string id, string password)
        {
            // Set before the reply arrives; an Error received while LoggingIn returns to NeedLogin
            // with the server's text.
            Status = State.LoggingIn;
            Message = "Logging in...";
            Send(Net.Message(Msg.Login, w => { w.Write(id ?? ""); w.Write(password ?? ""); }));
        }

        public void JoinAs(int hero)
        {
            // Remember the choice, so the next reconnect joins without asking again.
            var me = Profile.Current;
            me.commanderHero = hero;
            me.startHeroChosen = true;
            me.Save();
            // Uses the saved commander name unless it is empty or the default "Commander"; then it
            // tries the account name, and finally "Commander". An empty commander with account
            // name "X" joins as "X".
            var name = string.IsNullOrEmpty(me.commander) || me.commander == "Commander" ? (string.IsNullOrEmpty(AccountName) ? "Commander" : AccountName) : me.commander;
            // Goes through Do, so an observer sends nothing.
            Do(new Command { Kind = CommandKind.Join, S = name, A = hero, B = me.banner });
            Message = "Finding a place for your village...";
        }

        public void SaveFormation(int slot, string text)
        {
            // The slot goes out as one byte, and a null text is sent as an empty string.
            Send(Net.Message(Msg.Formation, w => { w.Write((byte)slot); w.Write(text ?? ""); }));
        }

        /// <summary>Ask the server to restart this commander with the given hero.</summary>
        public void Restart(string password, int hero)
        {
            // The hero is saved locally before the server answers.
            Profile.Current.commanderHero = hero;
            Profile.Current.Save();
            Send(Net.Message(Msg.Restart, w => { w.Write(password ?? ""); w.Write(hero); }));
        }

        public void Do(Command c)
        {
            if (Observer) return;                                  // a watcher has no seat to command
            Send(Net.Message(Msg.Command, w => c.Write(w)));
        }
        /// <summary>Watch a room as its admin, by number, without taking a seat in it.</summary>
        public void Watch(int room)
        {
            // The request goes out only from the lobby; otherwise only WantRoom is remembered.
            WantRoom = room;
            if (Status == State.Lobby)
            { Send(Net.Message(Msg.Watch, w => w.Write(room))); Status = State.Loading; Message = "Loading the world..."; }
        }
        public void Go(int room)
        {
            WantRoom = room;
            // Sends only from the lobby, for a non-negative room other than the current one; a
            // negative room just clears the wish.
            if (room >= 0 && Status == State.Lobby && room != RoomId)
            { Send(Net.Message(Msg.EnterRoom, w => w.Write(room))); Status = State.Loading; Message = "Loading the world..."; }
        }
        /// <summary>Step out of a room back onto the lobby.</summary>
        public void LeaveRoom()
        {
            // Clearing the wish means a reconnect stays on the lobby.
            WantRoom = -1;
            if (RoomId < 0) return;   // already on the lobby
            Send(Net.Message(Msg.LeaveRoom, null));
            // Local state moves to the lobby at once, without waiting for the server's Left.
            ToLobby();
        }

        /// <summary>Drop out of any matches and onto the lobby screen, whatever the reason.</summary>
        void ToLobby()
        {
            RoomId = -1;
            Player = -1;
            pending.Clear();
            joinSent = false;
            Observer = false;
            WorldSession.Observer = false; WorldSession.GodView = false;
            // Failed and NeedLogin are kept, so leaving a room does not hide an error or the login
            // screen.
            if (Status != State.Failed && Status != State.NeedLogin) Status = State.Lobby;
            WorldSession.Online = false;
            // The local world copy is dropped together with its pending orders.
            WorldSession.World = null;
            Changed++;
        }

        /// <summary>
        /// Clears WantRoom before asking for a new room, so a reconnect does not return to the
        /// previous one.
        /// </summary>
        public void Create(byte mode, bool open, string name)            { WantRoom = -1; Send(Net.Message(Msg.CreateRoom, w => { w.Write(mode); w.Write(open); w.Write(name ?? ""); })); }
        public void AskLobby()                                          => Send(Net.Message(Msg.AskLobby, null));
        public void FindFriend(int uid)                                  { FoundUid = -1; Send(Net.Message(Msg.FindFriend, w => w.Write(uid))); }
        public void AskFriend(int uid)                                  => Send(Net.Message(Msg.AskFriend, w => w.Write(uid)));
        public void AnswerFriend(int uid, bool yes)                     => Send(Net.Message(Msg.AnswerFriend, w => { w.Write(uid); w.Write(yes); }));
        public void RemoveFriend(int uid)                                => Send(Net.Message(Msg.RemoveFriend, w => w.Write(uid)));
        public void Say(int to, string text)                            => Send(Net.Message(Msg.Chat, w => { w.Write(to); w.Write(text ?? ""); }));
        public void InviteToParty(int uid)                              => Send(Net.Message(Msg.InviteParty, w => w.Write(uid)));
        /// <summary>
        /// The invite is removed locally right away, before the server replies.
        /// </summary>
        public void AnswerParty(int leader, bool yes)                    { Invites.RemoveAll(i => i.uid == leader); Changed++; Send(Net.Message(Msg.AnswerParty, w => { w.Write(leader); w.Write(yes); })); }
        public void LeaveParty()                                        => Send(Net.Message(Msg.LeaveParty, null));
        public void AskProfile(int uid)                                 => Send(Net.Message(Msg.Profile, w => w.Write(uid)));
        public void RepairPortrait(int id, IList<int> keep = null)      => Send(Net.Message(Msg.RepairPortrait, w => { w.Write(id); WriteKeep(w, keep); }));
        public void RerollExpertise(int id, IList<int> keep)            => Send(Net.Message(Msg.RerollExpertise, w => { w.Write(id); WriteKeep(w, keep); }));

        static void WriteKeep(BinaryWriter w, IList<int> keep)
        {
            // Writes the count and then each id; null writes count 0. For example, [3, 7] goes out
            // as 2, 3, 7.
            w.Write(keep?.Count ?? 0); if (keep != null) foreach (var k in keep) w.Write(k);
        }

        public void Draw(byte banner, int times)
        { LastDraw = null; Send(Net.Message(Msg.Draw, w => { w.Write(banner); w.Write(times); })); }
        public void TradeIngots(int tallies)                            => Send(Net.Message(Msg.TradeIngots, w => w.Write(tallies)));
        public void Buy(string package)                                 => Send(Net.Message(Msg.Buy, w => w.Write(package)));
        public void SaveSkin(SkinRecord skin)                           => Send(Net.Message(Msg.Skin, w => skin.Write(w)));
        public void AskWallet()                                         => Send(Net.Message(Msg.Wallet, null));
        public void AskLeaderboard()                                    => Send(Net.Message(Msg.Leaderboard, null));
        public void ChapterDone(int chapter)                            => Send(Net.Message(Msg.ChapterDone, w => w.Write(chapter)));
        public void RepairExclusive(int id)                             => Send(Net.Message(Msg.RepairExclusive, w => w.Write(id)));
        public void ExchangePortrait(int a, int b, int c, int to)        => Send(Net.Message(Msg.Exchange, w => { w.Write(a); w.Write(b); w.Write(c); w.Write(to); }));
        public void ClaimChoice(byte kind, int id)                      => Send(Net.Message(Msg.ClaimChoice, w => { w.Write(kind); w.Write(id); }));
        public void SetProfile(string name, string avatar)               => Send(Net.Message(Msg.SetProfile, w => { w.Write(name ?? ""); w.Write(avatar ?? ""); }));

        void Update()
        {
            while (inbox.TryDequeue(out var m)) Receive(m);     // drain inbox
            // Reconnects run on the main thread once the scheduled time has passed, and only once
            // per schedule.
            if (retryAt > 0f && Time.unscaledTime >= retryAt) { retryAt = -1f; Connect(); }
        }

        void Receive(byte[] m)
        {
            if (m.Length == 1 && m[0] == 0)                      // OPEN
            {
                retries = 0;                                     // we reached it, so the next drop starts counting again
                // Opens each connection with the protocol version and the stored session; the
                // server's Welcome or Error decides the next state.
                Send(Net.Message(Msg.Hello, w => { w.Write(Msg.ProtoVersion); w.Write(Profile.Current.session ?? ""); }));
                return;
            }
            if (m.Length == 1 && m[0] == 255)                    // CLOSE
            {
                // A failed client stays failed: no retry is scheduled.
                if (Status == State.Failed) return;
                retries++;
                // Example: the third drop in a row retries 6 s later, and the message shows the
                // same number.
                retryAt = Time.unscaledTime + Mathf.Min(30f, 2f * retries);
                Message = Status == State.Ready ? "Lost the connection: reconnecting..."
                    : "Can't reach the world server. Trying again in " + Mathf.Min(30, 2 * retries) + " s...";
                // NeedLogin is kept, so the login screen stays up during reconnects.
                if (Status != State.NeedLogin) Status = State.Connecting;
                return;
            }

            // The first byte is the message type; types not listed below are ignored.
            using var r = new BinaryReader(new MemoryStream(m));
            switch (r.ReadByte())
            {
                case Msg.Error:
                    var why = r.ReadString();
                    if (why == "login")
                    {
                        // The stored session is gone: ask for a login.
                        Status = State.NeedLogin;
                        Message = "";
                    }
                    else if (Status == State.LoggingIn) { Status = State.NeedLogin; Message = why; }
                    else { Status = State.Failed; Message = why; }
                    break;
                case Msg.Welcome:
                    // The session is stored for the next Hello, so a reconnect needs no password.
                    Profile.Current.session = r.ReadString();
                    Profile.Current.Save();
                    Uid = r.ReadInt32();
                    AccountName = r.ReadString();
                    Admin = r.ReadBoolean();
                    Teacher = r.ReadBoolean();
                    Student = r.ReadBoolean();
                    // The admin flag is saved only when it changes.
                    if (Profile.Current.admin != Admin) { Profile.Current.admin = Admin; Profile.Current.Save(); }
                    Status = State.Lobby;
                    Message = "";
                    RoomId = -1;
                    Changed++;
                    AskProfile(0);                               // my own, so the lobby menu can greet me
                    // After a reconnect, this re-enters the room that was last wanted, if there is
                    // one.
                    Go(WantRoom);                    // land back on the world we left
                    break;
                case Msg.Lobby:
                    Lobby = LobbyState.Read(r);
                    // Example: the lobby reports 10,000 ms while the local clock reads 9,400, so
                    // the skew is +600.
                    ClockSkewMs = Lobby.NowUnixMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    Changed++;
                    break;
                case Msg.Joined:
                    // The fields must be read in the server's write order.
                    RoomId = r.ReadInt32();
                    RoomMode = r.ReadByte();
                    Player = r.ReadInt32();
                    RoomStartUnixMs = r.ReadInt64();
                    RoomEndUnixMs = r.ReadInt64();
                    RoomName = r.ReadString();
                    Observer = r.ReadBoolean();
                    WorldSession.Observer = Observer;
                    WorldSession.GodView = Observer;
                    Debug.Log($"[Ixtera] net: entered room {RoomId} ({MatchModes.Name(RoomMode)}), seat {Player}{(Observer ? ", watching as its admin" : "")}");
                    WantRoom = RoomId;               // a reconnect returns to this world
                    joinSent = false;
                    // Orders left from a previous room are discarded before this room's seat and
                    // snapshot arrive.
                    pending.Clear();
                    // Land on the play screen now: the server sends our seat next, then the snapshot.
                    Status = State.Loading;
                    Message = "Loading the world...";
                    Changed++;
                    break;
                case Msg.Left:
                    // The server took us out of the room we were in.
                    if (RoomId >= 0) ToLobby();
                    PlayerSkins.Clear();
                    break;
                case Msg.RoomSkins:                      // the room's seated commanders' coats, wherever we are
                    PlayerSkins.SetRoom(Skins.ReadAll(r));
                    break;
                case Msg.RoomClosed:
                    int ended = r.ReadInt32();           // which room: a stale goodbye beats a fresh room's entry
                    var note = r.ReadString();
                    if (ended == RoomId)
                    {
                        // Online is captured before ToLobby clears it, so the play screen is left
                        // only if it was live.
                        RoomEndedText = note; var was = WorldSession.Online; ToLobby();
                        if (was) Ixtera.View.Lobby.BackToLobby();
                    }
                    break;
                case Msg.ProfileView:
                    var view = PlayerProfile.Read(r);
                    Viewed = view;
                    // When the profile is my own, it also updates Mine and AccountName, and saves
                    // the commander name if it differs.
                    if (view.Uid == Uid) { Mine = view; AccountName = view.Name; if (!string.IsNullOrEmpty(view.Name) && Profile.Current.commander != view.Name) { Profile.Current.commander = view.Name; Profile.Current.Save(); } }
                    Changed++;
                    break;
                case Msg.Drawn:
                    {
                        // A banner byte and a count, then count triples of kind, id and exp.
                        var banner = r.ReadByte(); int count = r.ReadInt32();
                        var list = new List<(byte kind, int id, int exp)>();
                        for (int i = 0; i < count; i++) list.Add((r.ReadByte(), r.ReadInt32(), r.ReadInt32()));
                        LastDraw = (banner, list); Changed++;
                    }
                    break;
                case Msg.LeaderboardData:
                    Board = Leaderboard.Read(r); Changed++;
                    break;
                case Msg.Balance:
                    Adcoins = r.ReadInt32(); Changed++;
                    break;
                case Msg.ShopDone:
                    {
                        var package = Shop.Get(r.ReadString()); bool paid = r.ReadBoolean(); var text = r.ReadString();
                        // A paid purchase is announced by package name; otherwise the server's
                        // text is shown.
                        LobbyNotices.Enqueue(paid ? package?.Name + " is yours!" : text);
                        Changed++;
                    }
                    break;
                case Msg.MatchDone:
                    Results.Add(MatchResult.Read(r));
                    Changed++;
                    break;
                case Msg.FriendFound:
                    FoundUid = r.ReadInt32(); FoundName = r.ReadString(); FoundOnline = r.ReadBoolean();
                    Changed++;
                    break;
                case Msg.ChatLine:
                    var line = new Line { From = r.ReadInt32(), FromName = r.ReadString(), To = r.ReadInt32(), Text = r.ReadString(), AtUnixMs = r.ReadInt64() };
                    Chats.Add(line);
                    // Keeps the newest 200 lines by dropping the oldest.
                    if (Chats.Count > 200) Chats.RemoveAt(0);
                    Changed++;
                    break;
                case Msg.PartyInvite:
                    var lead = r.ReadInt32(); var leaderName = r.ReadString();
                    // A second invite from the same leader replaces the first.
                    Invites.RemoveAll(i => i.uid == lead);
                    Invites.Add((lead, leaderName));
                    Changed++;
                    break;
                case Msg.Snapshot:
                    // The first int is skipped; a size-prefixed, gzipped world follows.
                    r.ReadInt32();
                    int size = r.ReadInt32();
                    var world = World.Load(Net.Gunzip(r.ReadBytes(size)));
                    // Orders queued before this snapshot are discarded; Pump then expects ticks
                    // counted from the snapshot's TimeMs.
                    pending.Clear();
                    WorldSession.Join(world, Player);
                    if (Observer)
                    {
                        // A watcher has no seat: no hero to choose, no join request to send.
                        WorldSession.Me = Player >= 0 ? Player : 0;
                        Status = State.Ready;
                    }
                    else if (Player < 0 && !joinSent)
                    {
                        joinSent = true;
                        if (Profile.Current.startHeroChosen || Profile.OnlineTest != null)
                        {
                            // Either a returning commander, or an online self-test that is already signed in.
                            JoinAs(Profile.Current.commanderHero);
                        }
                        else
                        {
                            // The server cannot know which hero this commander picks, so we ask first.
                            Message = "Choose your soldiers";
                            HeroChoice.Show(JoinAs);
                        }
                    }
                    else Status = State.Ready;
                    break;
                case Msg.Formations:
                    int n = r.ReadInt32();
                    for (int i = 0; i < n; i++)
                    {
                        var f = r.ReadString();
                        // Every entry is read, but only the first four are kept.
                        if (i < Formations.Length) Formations[i] = f;
                    }
                    Changed++;
                    break;
                case Msg.YouAre:
                    Player = r.ReadInt32();
                    Debug.Log($"[Ixtera] net: seated in room {RoomId} as player {Player}");
                    WorldSession.Me = Player;
                    // Also updates the loaded world, if there is one, so it follows the new seat.
                    if (WorldSession.World is not null) WorldSession.World.Watcher = Player;
                    Status = State.Ready;
                    break;
                case Msg.Order:
                case Msg.Checked:
                    // Kept raw, type byte included; Pump parses them tick by tick.
                    pending.Enqueue(m);
                    break;
                case Msg.Notice:
                    var notice = r.ReadString();
                    // Notices go to the play screen only while a room is live, and otherwise to
                    // the lobby queue.
                    if (RoomId >= 0 && WorldSession.Online) WorldSession.Notices.Enqueue(notice);
                    else { LobbyNotices.Enqueue(notice); Changed++; }
                    break;
            }
        }

        /// <summary>Apply every tick whose orders have arrived, in order, then run the tick.</summary>
        public int Pump(World world, System.Action onTick, System.Action<string> myError, int max = 300)
        {
            // Too far behind to catch up: drop the queued ticks and ask the server for the world again.
            if (pending.Count > 6000) { pending.Clear(); Send(Net.Message(Msg.DesyncDrift, null)); return 0; }
            // Counts the ticks run; at most max run per call, so a long backlog is worked off over
            // several frames.
            int ran = 0;
            while (pending.Count > 0 && ran < max)
            {
                // Peeks first, so the type decides how the head message is consumed.
                var br = new BinaryReader(new MemoryStream(pending.Peek()));
                if (br.ReadByte() == Msg.Checked)
                {
                    pending.Dequeue();
                    var ms = br.ReadInt64();
                    var hash = br.ReadUInt64();
                    long hashBegan = System.Diagnostics.Stopwatch.GetTimestamp();
                    // Only a check for the step this world is at can be compared.
                    bool drift = ms == world.TimeMs && hash != world.Hash();
                    // The last measurement, not smoothed.
                    Perf.HashMs = (float)((System.Diagnostics.Stopwatch.GetTimestamp() - hashBegan) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
                    if (drift)
                    {
                        Debug.LogWarning("[Ixtera] net: the world drifted at " + ms + " ms; asking for it again");
                        pending.Clear();
                        Send(Net.Message(Msg.DesyncDrift, null));
                        // Stops at once: orders after a drift would apply to a wrong world.
                        return ran;
                    }
                    continue;
                }
                pending.Dequeue();
                int tick = br.ReadInt32();
                // Example: at TimeMs 2500 tick 25 is expected; 26 triggers a resync, and 24 is
                // skipped.
                if (tick != world.TimeMs / StepMs)
                {
                    // A tick that jumped ahead means the server moved past a step we
                    // never received, which only a fresh copy of the world can fix.
                    // A tick already behind us is dropped.
                    if (tick > world.TimeMs / StepMs)
                    {
                        pending.Clear();
                        Send(Net.Message(Msg.DesyncDrift, null));
                        return ran;
                    }
                    continue;
                }
                // All commands of this tick are applied in order, then the world steps once.
                var count = br.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    var c = Command.Read(br);
                    var err = world.Apply(c);
                    // Only my own rejected commands are reported, except a Join.
                    if (err != null && c.Player == WorldSession.Me && c.Kind != CommandKind.Join)
                        myError?.Invoke(err);
                }

                long tickBegan = System.Diagnostics.Stopwatch.GetTimestamp();
                // An exception in a tick is logged, and pumping goes on.
                try { world.Tick(); } catch (Exception e) { Debug.LogException(e); }
                long tickEnded = System.Diagnostics.Stopwatch.GetTimestamp();
                ran++;
                // Called after every tick, so the view can follow each step.
                onTick?.Invoke();
                long frameEnded = System.Diagnostics.Stopwatch.GetTimestamp();
                // An average moving 10% toward each sample: an average of 2 ms and a sample of 12
                // ms give 3 ms.
                Perf.TickMs = Mathf.Lerp(Perf.TickMs, (float)((tickEnded - tickBegan) * 1000.0 / System.Diagnostics.Stopwatch.Frequency), 0.1f);
                Perf.AfterMs = Mathf.Lerp(Perf.AfterMs, (float)((frameEnded - tickEnded) * 1000.0 / System.Diagnostics.Stopwatch.Frequency), 0.1f);
            }
            // Smoothed more slowly (5%) over calls, with one sample per Pump call, including calls
            // that run nothing.
            Perf.TicksPerFrame = Mathf.Lerp(Perf.TicksPerFrame, ran, 0.05f);
            return ran;
        }

        /// <summary>
        /// Static timing figures shared by all callers, for display.
        /// </summary>
        public static class Perf
        {
            public static float TickMs, AfterMs, HashMs, TicksPerFrame;
        }

        /// <summary>
        /// Counts queued Order and Checked messages alike.
        /// </summary>
        public int Behind => pending.Count;

        void OnDestroy()
        {
            // Stops the receive task, and completing the outbox lets the sender thread finish.
            cancel?.Cancel();
            outbox.CompleteAdding();
            // Clears Instance only if it still points here, so a newer client is left in place.
            if (Instance == this) Instance = null;
        }
    }
}
