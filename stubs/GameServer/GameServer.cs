// A stand-in for the game's server, written from the client's calls (Ixtera.View/src/NetClient.cs,
// AccountSignUp.cs, UpdateCheck.cs): not the real server. Everything is kept in memory, on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Ixtera.Sim;

namespace Ixtera.Server
{
    /// <summary>
    /// One port for everything: the game's WebSocket at /a3d/, the site's sign-up route at
    /// /a3d/signup and its /version.json. All state sits behind one lock; the rooms' clock
    /// takes it every 100 ms.
    /// </summary>
    public sealed partial class GameServer
    {
        /// <summary>The billing stand-in: -1 says "this login has no wallet", so every purchase
        /// answers unpaid. Only a test's own code sets a balance here.</summary>
        public static int Adcoins = -1;

        readonly object gate = new object();
        readonly byte[] mapBytes;
        readonly Random random = new Random();
        readonly List<Conn> conns = new List<Conn>();
        HttpListener http;
        Thread clock;
        volatile bool running;

        public int Port { get; private set; }

        /// <summary>The accounts (by the name or email they log in with) that are staff: an admin
        /// or a teacher may watch any room.</summary>
        public readonly HashSet<string> Admins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Teachers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Above 0, every match started here lasts this long instead of its mode's length,
        /// so one can be played to its end.</summary>
        public long MatchLengthMs;

        /// <summary>The map is the one the offline world starts on; found above the program's
        /// folder when no path is given.</summary>
        public GameServer(string mapPath = null)
        {
            mapBytes = File.ReadAllBytes(mapPath ?? FindMap());
            rooms.Add(NewRoom(0, MatchModes.Normal, MatchModes.Name(MatchModes.Normal), null, true));
        }

        static string FindMap()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string path = Path.Combine(dir.FullName, "Ixtera.View", "Resources", "World", "maps_13.bytes");
                if (File.Exists(path)) return path;
            }
            throw new FileNotFoundException("maps_13.bytes is not above " + AppContext.BaseDirectory + ": give --map PATH");
        }

        public static int Main(string[] args)
        {
            if (args.Length == 0 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: GameServer PORT [--account NAME:PASSWORD]... [--admin NAME]... [--teacher NAME]... [--match-seconds N] [--map maps_13.bytes]");
                return 2;
            }
            var made = new List<string>();
            string map = null;
            long matchMs = 0;
            var admins = new List<string>();
            var teachers = new List<string>();
            for (int i = 1; i + 1 < args.Length; i += 2)
                if (args[i] == "--account") made.Add(args[i + 1]);
                else if (args[i] == "--map") map = args[i + 1];
                else if (args[i] == "--admin") admins.Add(args[i + 1]);
                else if (args[i] == "--teacher") teachers.Add(args[i + 1]);
                else if (args[i] == "--match-seconds" && long.TryParse(args[i + 1], out long seconds)) matchMs = seconds * 1000;
            var server = new GameServer(map) { MatchLengthMs = matchMs };
            server.Admins.UnionWith(admins);
            server.Teachers.UnionWith(teachers);
            foreach (string s in made)
            {
                int colon = s.IndexOf(':');
                string why = colon > 0 ? server.AddAccount(s.Substring(0, colon), s.Substring(colon + 1)) : "give NAME:PASSWORD";
                if (why != null) Console.Error.WriteLine("--account " + s + ": " + why);
            }
            server.Start(port);
            Console.WriteLine("Game server stand-in on ws://127.0.0.1:" + port + "/a3d/ (Ctrl+C stops it)");
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
            server.Stop();
            return 0;
        }

        public void Start(int port)
        {
            Port = port;
            http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            running = true;
            _ = Task.Run(Accept);
            clock = new Thread(Clock) { IsBackground = true, Name = "rooms" };
            clock.Start();
        }

        public void Stop()
        {
            running = false;
            clock?.Join();
            lock (gate) foreach (var c in conns) c.Close();
            try { http?.Close(); } catch (ObjectDisposedException) { }
        }

        static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        static void Log(string text) => Console.WriteLine("[server] " + text);

        async Task Accept()
        {
            while (running)
            {
                HttpListenerContext ctx;
                try { ctx = await http.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(ctx));
            }
        }

        async Task Serve(HttpListenerContext ctx)
        {
            try
            {
                var q = ctx.Request;
                string path = q.Url.AbsolutePath.TrimEnd('/');
                if (q.IsWebSocketRequest && path == "/a3d")
                {
                    var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
                    await Talk(new Conn(ws));
                    return;
                }
                if (q.HttpMethod == "GET" && path == "/version.json") { Answer(ctx, 200, "{\"version\":" + Net.Version + "}"); return; }
                if (q.HttpMethod == "POST" && path == "/a3d/signup")
                {
                    string body;
                    using (var rd = new StreamReader(q.InputStream, Encoding.UTF8)) body = await rd.ReadToEndAsync();
                    Answer(ctx, 200, SignUp(body));
                    return;
                }
                Answer(ctx, 404, "{\"ok\":false,\"message\":\"Nothing here.\"}");
            }
            catch (Exception e) { Log("http: " + e.Message); }
        }

        static void Answer(HttpListenerContext ctx, int status, string json)
        {
            byte[] data = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        /// <summary>One client's socket: whole messages in, each handled under the lock.</summary>
        async Task Talk(Conn c)
        {
            lock (gate) conns.Add(c);
            Task sending = c.SendLoop();
            var buf = new byte[64 * 1024];
            var msg = new MemoryStream();
            try
            {
                while (c.Socket.State == WebSocketState.Open)
                {
                    var r = await c.Socket.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    msg.Write(buf, 0, r.Count);
                    if (msg.Length > 1 << 20) break;
                    if (!r.EndOfMessage) continue;
                    byte[] m = msg.ToArray();
                    msg.SetLength(0);
                    lock (gate)
                    {
                        try { Receive(c, m); }
                        catch (EndOfStreamException) { Log("a message too short for its type " + m[0]); }
                        Flush();
                    }
                }
            }
            catch (WebSocketException) { }
            lock (gate) { Gone(c); Flush(); }
            c.Close();
            await sending;
        }

        void Receive(Conn c, byte[] m)
        {
            var r = new BinaryReader(new MemoryStream(m));
            byte type = r.ReadByte();
            if (type == Net.Hello) { Hello(c, r.ReadInt32(), r.ReadString()); return; }
            if (!c.Greeted) return;
            if (type == Net.Login) { Login(c, r.ReadString(), r.ReadString()); return; }
            Account a = c.Account;
            if (a == null) return;                                  // everything else needs a login
            switch (type)
            {
                case Net.Do: Do(c, Command.Read(r)); break;
                case Net.Resync: if (Now - c.SnapshotAtMs > 1000) c.WantsSnapshot = true; break;
                case Net.Enter: Enter(c, r.ReadInt32(), false); break;
                case Net.Watch: Enter(c, r.ReadInt32(), true); break;
                case Net.Leave: Leave(c); break;
                case Net.Create: Create(c, r.ReadByte(), r.ReadBoolean(), r.ReadString()); break;
                case Net.LobbyAsk: c.Send(LobbyOf(a)); break;
                case Net.FriendFind: FriendFind(c, r.ReadInt32()); break;
                case Net.FriendAsk: FriendAsk(c, r.ReadInt32()); break;
                case Net.FriendAnswer: FriendAnswer(a, r.ReadInt32(), r.ReadBoolean()); break;
                case Net.FriendRemove: FriendRemove(a, r.ReadInt32()); break;
                case Net.Chat: Chat(c, r.ReadInt32(), r.ReadString()); break;
                case Net.PartyInvite: PartyInvite(c, r.ReadInt32()); break;
                case Net.PartyAnswer: PartyAnswer(c, r.ReadInt32(), r.ReadBoolean()); break;
                case Net.PartyLeave: PartyLeave(a); break;
                case Net.ProfileAsk: ProfileAsk(c, r.ReadInt32()); break;
                case Net.ProfileSet: ProfileSet(c, r.ReadString(), r.ReadString()); break;
                case Net.ChoiceClaim: ChoiceClaim(c, r.ReadByte(), r.ReadInt32()); break;
                case Net.PortraitRepair: PortraitRepair(c, r.ReadInt32(), Keep(r), false); break;
                case Net.PortraitReroll: PortraitRepair(c, r.ReadInt32(), Keep(r), true); break;
                case Net.PortraitExchange: PortraitExchange(c, new[] { r.ReadInt32(), r.ReadInt32(), r.ReadInt32() }, r.ReadInt32()); break;
                case Net.ExclusiveRepair: ExclusiveRepair(c, r.ReadInt32()); break;
                case Net.MusterDraw: MusterDraw(c, r.ReadByte(), r.ReadInt32()); break;
                case Net.Trade: Trade(c, r.ReadInt32()); break;
                case Net.WalletAsk: c.Send(Wallet()); break;
                case Net.Buy: Buy(c, r.ReadString()); break;
                case Net.SkinSave: SkinSave(c, SkinRecord.Read(r)); break;
                case Net.FormationSave: FormationSave(a, r.ReadByte(), r.ReadString()); break;
                case Net.LeaderboardAsk: c.Send(LeaderboardOf(a)); break;
                case Net.ChapterDone: ChapterDone(c, r.ReadInt32()); break;
                case Net.Restart: Restart(c, r.ReadString(), r.ReadInt32()); break;
            }
        }

        static List<int> Keep(BinaryReader r)
        {
            int n = r.ReadInt32();
            var keep = new List<int>();
            for (int i = 0; i < n && i < 16; i++) keep.Add(r.ReadInt32());
            return keep;
        }

        static byte[] Notice(string text) => Net.Message(Net.Notice, w => w.Write(text));

        /// <summary>Every socket of one account, wherever it is.</summary>
        void ToUid(int uid, byte[] m)
        {
            foreach (var c in conns) if (c.Account != null && c.Account.Uid == uid) c.Send(m);
        }

        /// <summary>The rooms' clock: every 100 ms each room takes a step. A clock that fell far
        /// behind skips ahead rather than rushing.</summary>
        void Clock()
        {
            var watch = Stopwatch.StartNew();
            long next = 0;
            while (running)
            {
                long now = watch.ElapsedMilliseconds;
                if (now < next) { Thread.Sleep((int)(next - now)); continue; }
                next = Math.Max(next + World.TickMs, now - 10 * World.TickMs);
                lock (gate)
                {
                    foreach (var room in rooms.ToArray()) Step(room);
                    Flush();
                }
            }
        }

        /// <summary>One client's socket. Sends go through a queue so they leave in order.</summary>
        sealed class Conn
        {
            public readonly WebSocket Socket;
            readonly Channel<byte[]> outbox = Channel.CreateUnbounded<byte[]>();
            public Account Account;
            public bool Greeted;
            public Room Room;
            public bool Watching;
            public bool WantsSnapshot;
            public long SnapshotAtMs;

            public Conn(WebSocket socket) { Socket = socket; }

            public void Send(byte[] m) => outbox.Writer.TryWrite(m);

            public void Close() => outbox.Writer.TryComplete();

            public async Task SendLoop()
            {
                try
                {
                    await foreach (byte[] m in outbox.Reader.ReadAllAsync())
                        await Socket.SendAsync(new ArraySegment<byte>(m), WebSocketMessageType.Binary, true, CancellationToken.None);
                    if (Socket.State == WebSocketState.Open || Socket.State == WebSocketState.CloseReceived)
                        await Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                }
                catch (WebSocketException) { }
                catch (ObjectDisposedException) { }
            }
        }
    }
}
