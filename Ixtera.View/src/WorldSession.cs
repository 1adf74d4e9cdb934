/*
 * Keeps the single current world and the local player's view of it as static state that screens
 * read and write. Start and StartChapter1 build a fresh offline world from a map and seed, while
 * Join adopts an existing online world; each one resets the tick accumulator. Commands pass
 * through Do, which either applies them locally or hands them to the network client. Advance runs
 * world ticks offline, or pumps the client when online.
 */
using System.Collections.Generic;
using Ixtera.Sim;
using UnityEngine;
namespace Ixtera.View
{
    public static class WorldSession
    {
        public static World World;
        public static int LookingCell = -1;
        public static int WatchingBattleId;
        public static bool ArmiesOnReturn;
        public static int ShapingArmy = -1;
        public static int OpenTileOnReturn = -1;
        public static int ShotPhase;
        public static float Speed = 1f;
        private static float accMs;
        /// <summary>
        /// OfflineChosen is read once, when the class is first used, from an -offline command-line
        /// argument, and it feeds WantOnline.
        /// </summary>
        public static bool Paused, OfflineChosen = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-offline") >= 0;
        public static bool Online;
        public static int Me;
        public static bool GodView;
        public static bool Observer;
        public static Chapter1.Sites? Chapter;
        public static bool WantOnline => !OfflineChosen && !StoryRunner.AnyTest;
        public static readonly Queue<string> Notices = new Queue<string>();
        public static float AccMs => accMs;
        public static Chapter1.Sites StartChapter1(WorldMap map, uint seed)
        {
            NetClient.Close();
            DesignStore.ApplyPaint(map);
            World = new World(map, seed);
            var me = Profile.Current;
            var you = World.AddPlayer(string.IsNullOrEmpty(me.commander) ? "Commander" : me.commander, false);
            you.Hero = me.commanderHero;
            you.Banner = me.banner;
            Me = 0;
            World.Watcher = 0;
            World.Designs = DesignStore.Table(map);
            World.FormationZones = FormationZones.Table;
            var sites = Chapter1.Find(World, World.Centre);
            Chapter1.Begin(World, you, sites, you.Hero);
            Chapter = sites;
            accMs = 0; return sites;
        }
        // The colour slot each player's army is drawn in. A chosen banner wins; without
        // one, the slot: you fly your own banner, and the rest avoid clashing with it.
        public static int Slot(int player)
        {
            var w = World;
            if (w != null && player >= 0 && player < w.Players.Count && w.Players[player].Banner >= 0)
                return w.Players[player].Banner;
            int mine = Profile.Current.banner;
            if (player == Me) return mine;
            // Example: with your banner at 2, player 2 gets slot 3, player 6 gets 7, and player 3
            // keeps 3. With a banner of 4 or more, b % 4 never matches, so no shift happens.
            int b = player % 8;
            return b % 4 == mine ? (b + 1) % 8 : b;
        }
        public static void Start(WorldMap map, int bots, uint seed)
        {
            NetClient.Close();
            DesignStore.ApplyPaint(map);
            Chapter = null;
            World = new World(map, seed);
            World.Designs = DesignStore.Table(map);
            World.FormationZones = FormationZones.Table;
            var me = Profile.Current;
            var you = World.AddPlayer(string.IsNullOrEmpty(me.commander) ? "You" : me.commander, false);
            you.Hero = me.commanderHero;
            you.Banner = me.banner;
            for (int i = 1; i <= bots; i++) World.AddPlayer("Bot " + i, true);
            Me = 0;
            World.Watcher = 0;
            World.Seat(10, 10, 40);
            accMs = 0;
        }
        // Sit down in a world that already exists — someone else's, on the server.
        public static void Join(World world, int player)
        {
            Chapter = null;
            // A negative player number makes Me fall back to 0, while the world's Watcher still
            // gets the number as given.
            World = world; Online = true; Me = player >= 0 ? player : 0;
            world.Watcher = player; accMs = 0; Speed = 1; Paused = false;
        }
        // Everything goes through here, so offline and online read the same.
        public static string Do(Command c)
        {
            // Returns null when the command is accepted, or a reason when it is refused; online,
            // null only means it was handed to the network client.
            if (Observer) return "you are watching as this room's admin: nothing can be changed";
            // While a chapter runs, the story may hold back a march. See StoryRunner.
            if (c.Kind == CommandKind.March && Chapter.HasValue)
            {
                var held = StoryRunner.TutorialMarch(c.B);
                if (held != null) return held;
            }
            if (Online)
            {
                if (NetClient.Instance == null) return "not connected to the world";
                NetClient.Instance.Do(c); return null;
            }
            // Only the offline path stamps the local player onto the command before the world
            // applies it.
            c.Player = Me;
            return World.Apply(c);
        }
        // The battle you are watching, if any.
        public static WorldBattle Watching => World != null && WatchingBattleId != 0 ? FindBattle(WatchingBattleId) : null;
        /// <summary>
        /// Scans the world's battles in order and returns null when no id matches.
        /// </summary>
        public static WorldBattle FindBattle(int id) { foreach (var b in World.Battles) if (b.Id == id) return b; return null; }
        // The colours a camp's soldiers wear: its player's, or a per-camp one for the wild.
        public static int KitOf(int camp) => camp == World.GarrisonCamp || World.IsWild(World.PlayerOf(camp)) ? 0 : Slot(World.PlayerOf(camp)) % 4 + 1;
        public static string CampName(int camp) => World == null ? "Camp " + camp :
            camp == World.GarrisonCamp ? Watching is WorldBattle b ? (World.CampAt(b.Cell)?.Name ?? "Garrison") : "Garrison" :
            World.PlayerOf(camp) is int p && p >= 0 && p < World.Players.Count ? World.Players[p].Name : "Camp " + camp;
        public static void Advance(float deltaSeconds, System.Action onTick)
        {
            if (World == null) return;
            if (Online)
            {
                var net = NetClient.Instance;
                int sent = net != null ? net.Pump(World, onTick, why => Notices.Enqueue("Can't: " + why), 300) : 0;
                // Online, the accumulator only measures time since Pump last returned a positive
                // count, capped at 99 ms; refused commands are queued as Can't notices.
                accMs = sent > 0 ? 0 : Mathf.Min(accMs + deltaSeconds*1000, 99);
                return;
            }
            if (Paused) return;
            // Offline time is scaled by Speed and paid out in whole ticks. If TickMs were 100, a
            // 0.16 s frame at Speed 2 would add 320 ms, run three ticks and keep 20 ms.
            accMs += deltaSeconds*1000*Speed;
            int guard = 0;
            while (accMs >= World.TickMs && guard++ < 200) { accMs -= World.TickMs; World.Tick(); onTick?.Invoke(); }
            // A frame runs at most 200 ticks; once that limit is hit, the remaining backlog is
            // dropped instead of being carried into the next frame.
            if (guard >= 200) accMs = 0;
        }
    }
}
