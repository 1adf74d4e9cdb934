/*
 * Builds and runs a one-copy help overlay as a static class whose state (canvas, body, current
 * tab, chosen rules mode, chosen topic) lives between calls. Open tears down any earlier copy,
 * makes a dimmed full-screen canvas with a centred, scaled sheet, then calls Build to fill it.
 * Every tab, mode, topic or reminder button changes a static field and calls Build again, which
 * empties the sheet's body and draws it anew from that state. The Tutorials tab reads each mode's
 * seen flag and the reminder settings. Its buttons can close the book, clear a tutorial's seen
 * flag, start a tour, or reload the World scene to replay Chapter 1.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Ixtera.Sim;

namespace Ixtera.View
{
    /// <summary>
    /// The help book: a sheet over the middle of the screen with three tabs.
    ///   Rules      - the current mode's rules (chosen by your match)
    ///   How it works - short pages on every part of the game
    ///   Tutorials  - each mode's tutorial can be played again, now or the
    ///                next time you enter one
    /// One copy at a time.
    /// </summary>
    public static class HelpBook
    {
        public enum Tab { Rules, Help, Tutorials }

        /// <summary>
        /// Non-null exactly while the book is shown; IsOpen reads it and Close destroys and clears
        /// it, so it is the one thing that marks an open copy.
        /// </summary>
        static Canvas canvas;
        /// <summary>
        /// The full-sheet container that Build empties and refills; every page element is created
        /// under it, never directly under the canvas.
        /// </summary>
        static RectTransform body;
        /// <summary>
        /// Which tab Build draws; kept between opens, but Open always sets it from its argument.
        /// </summary>
        static Tab tab;

        /// <summary>
        /// Sheet size in the sheet's own units; Open scales the whole sheet down on narrow
        /// canvases, so every position below stays fixed in these units.
        /// </summary>
        const float SheetW = 1500f;
        const float SheetH = 940f;
        /// <summary>
        /// The selector column sits 50 from the left and 170 from the top, under the tab buttons
        /// drawn at 92 with height 72; its 420 width fits the 400-wide buttons placed in it.
        /// </summary>
        const float ListX = 50f;
        const float ListY = 170f;
        const float ListW = 420f;

        /// <summary>
        /// Fixes both the order of the mode buttons on the Rules tab and the order of the rows on
        /// the Tutorials tab; a mode left out here gets neither.
        /// </summary>
        static readonly byte[] RuleModes = { MatchModes.Normal, MatchModes.Classic, MatchModes.Brawl,
                                             MatchModes.Quick, MatchModes.Mini };
        /// <summary>
        /// The mode whose rules the Rules tab shows; set by Open, then by the mode buttons. It can
        /// differ from CurrentMode.
        /// </summary>
        static byte rulesMode;
        /// <summary>
        /// Index into Topics of the open help page; static, so it survives closing and reopening,
        /// and a tab switch puts it back to 0. It must stay below Topics.Length, or Build will
        /// index past the array.
        /// </summary>
        static int topic;

        /// <summary>
        /// Each entry is one help page: the name labels its button and heads the page, and the text
        /// is TextMeshPro rich text. Array order is button order, and entry 0 is what a tab switch
        /// shows first.
        /// </summary>
        static readonly (string name, string text)[] Topics =
        {
            ("The screen",
             "• <b>Top bar:</b> your resources (tap one for what it is for and how to get more), the plots you hold, your soldiers and your truce.\n" +
             "• <b>Goal card</b> (left): the one thing to do now, with a Show me button.\n" +
             "• <b>Bottom buttons:</b> Realm (your villagers, taxes and buildings), Armies (your troops), Attack (finds something to attack), Home (back to your capital), Map (the whole world) and More.\n" +
             "• <b>Tap a plot</b> for its card: who holds it, what stands on it, what you can build there, and Attack or March.\n" +
             "• <b>Plot colours:</b> <color=#2ED94D>green</color> plots are yours, <color=#3380FF>blue</color> your allies', <color=#F2332A>red</color> everyone else's (rivals, lords and raiders).\n" +
             "• Drag to move the map; roll the mouse wheel or pinch to zoom.\n" +
             "• Help (by the clock) opens this book any time."),
            ("Resources",
             "• <b>Food, wood, stone and gold</b> come first; iron, knowledge, oil and crystal come with later ages, and the worked goods (charcoal, steel, leather, wool, nails, books, EXP scrolls) with the buildings that make them.\n" +
             "• Buildings on your plots make them: Farms on farmland, Lumber Camps on forest, Quarries on quarry plots. Higher plot and building levels make more.\n" +
             "• Villagers pay gold as taxes. Soldiers eat food and draw pay.\n" +
             "• Tap a resource on the top bar: what it is for, how to get more, and what your realm makes and uses an hour.\n" +
             "• Short of something? The card that says so lists each missing resource and how to get it."),
            ("Villagers, happiness and taxes",
             "• Villagers come to land that is safe, fed and housed. They work your buildings and pay taxes.\n" +
             "• <b>Happiness</b>: food, houses, wool, low taxes and safety raise it; hunger and high taxes lower it. Unhappy villagers leave.\n" +
             "• Set the <b>tax</b> on the Capital card's People tab: more gold, less happiness.\n" +
             "• In Story Mode recruits come from your villagers, so a bigger village means a bigger army."),
            ("Building",
             "• Tap one of your plots to see what can stand on it, its cost and its time. The land decides: Farms on farmland, Lumber Camps on forest, Quarries on quarry plots, most other buildings anywhere you hold.\n" +
             "• A building can be upgraded for more output, or demolished.\n" +
             "• The <b>Capital</b> leads your realm (20 levels): its level opens new buildings and sets your limits - troops, horses, houses, farms, camps, quarries, the ruling family, storage and builders (the Capital card's Limits tab shows them now and at the next level). Its upgrade takes a builder and can be cancelled, all paid back; it can never be demolished.\n" +
             "• The Capital card (tap your capital, or Realm): Realm (income, stores, the next era), People (villagers, the ruling family, happiness, taxes), Limits, and Buildings (every building of your realm; tap one to open its window).\n" +
             "• Inside your capital (its plot card's Inside): your buildings round the castle with their names and levels; tap one to open its window, as on the map. While a battle is on there they can't be used.\n" +
             "• Builders work on a few buildings at once. With all of them busy, a new build or upgrade waits in the queue (5 at most), paid, and starts by itself; cancel it for a refund.\n" +
             "• The special buildings (Barracks, Drill Ground, Clinic, Blacksmith, Barn, Altar of Heroes) are 1 each (a second one built before 2026-11-01 stays but gives nothing). Tap one of them to open its window (its work, its upgrade and what the next level gives); the bar on the right (Recruit, Train, Forge, Equip, Heal, Breed, Heroes) opens them from anywhere. A building you have the most of leaves the build list.\n" +
             "• Buildings (left edge): what is going up and waiting, and All my buildings by kind, each with its state; tap a place to go there."),
            ("Recruiting soldiers",
             "• Build a <b>Barracks</b> and pick a job in its first job slot (see Jobs). It recruits the jobs you picked, at level 1, and the siege machines your research opens.\n" +
             "• A recruit costs food and gold (and in Story Mode a villager), and takes time. An order called off pays everything back.\n" +
             "• Choose the troop at home they join (< and > in its window), or let them join the fullest troop at home that has room, or start a new troop.\n" +
             "• Soldiers recruited before the Barracks took the job slots are basic soldiers at level 0: the Drill Ground gives them a job of their line."),
            ("Troops and captains",
             "• Your soldiers march in <b>troops</b>; each troop has its captain, shown on the map with its flag.\n" +
             "• A hero leads the troop it is in. Without a hero, the unit you pick (Make captain, in the armies popup) or the first unit is the captain.\n" +
             "• <b>Armies</b> (bottom bar) lists your troops. Tap one to see it, its units and their weapons.\n" +
             "• A plot holds only so many troops of one side; the plot card says how many."),
            ("Marching and attacking",
             "• Tap a plot, then <b>Attack</b> (or March here, for your own land): the Who marches? box lists your troops that can go. Tick them, then March.\n" +
             "• The plot card shows the defenders you know of and your <b>chance to win</b>, worked out with the same rules the battle uses.\n" +
             "• Win, and the plot is yours. Lose, and your surviving soldiers come back.\n" +
             "• Rain slows a march."),
            ("Scouts",
             "• You can't see inside an unclaimed plot until you <b>send a scout</b> (its card's Send scout button; it costs gold and travels).\n" +
             "• The card then shows what your scout saw and how long ago. Defenders can change since: scout again before a big attack.\n" +
             "• Scouts set off from your land."),
            ("Battles and formations",
             "• Battles fight themselves: your units choose their targets and use their skills when their rage is full.\n" +
             "• Before a battle you can set where each unit stands: the front takes the blows, ranged units stand behind.\n" +
             "• Defenders stand on their plot's own field; set your capital's defenders on its formation.\n" +
             "• Watch any battle from its plot card, or let it run."),
            ("Counters: which line beats which",
             "• The four lines beat each other in a circle:\n" +
             "   <b>Ranger > Barbarian > Mage > Knight > Ranger</b>\n" +
             "• Rangers' arrows cut the unarmoured Barbarian; the Barbarian rushes the frail Mage; magic goes through the Knight's plate; the Knight's shield blocks arrows.\n" +
             "• A unit deals <b>+50%</b> to the line it counters and takes <b>45% less</b> from it. Heroes count +-25%.\n" +
             "• A Chosen exclusive weapon gives every unit of its line in the troop +35% more against the line it beats.\n" +
             "• Scout first, then send the line that beats what you saw. Each job keeps its line's place in the circle."),
            ("Jobs and the Drill Ground",
             "• A basic soldier becomes a <b>job</b>: one of five specialists of its line (for example Berserker, Paladin, Sniper, Pyromancer). A job has an active skill and a passive.\n" +
             "• The <b>Barracks</b> (levels 1-20) has the job slots: they open at Barracks levels 1, 4, 8, 12, 16 and 20; each deals three jobs and you pick one for good (the first reset free, then 50 Coins). Slots 1 and 3 deal melee jobs (Barbarian and Knight lines), slots 2 and 4 ranged jobs (Ranger and Mage lines), the rest any job. A few jobs are dealt only after their research. The Barracks recruits the jobs you picked, at level 1, into a troop at home; the <b>Drill Ground</b> (levels 1-20) trains them a level at a time.\n" +
             "• Queue a unit on its card (Armies, then the unit): a level-0 soldier takes the job you pick at level 1; a job goes one level up. The queue holds 10, paid when queued.\n" +
             "• A job is for good. To have another job, train another unit."),
            ("Levels and experience",
             "• Units have levels 0 to 10; each level makes them stronger. The Drill Ground caps the level: half its own level (level 1 up to Drill Ground 3, level 10 at 20).\n" +
             "• A level at the Drill Ground costs food and time, and Books from level 4 (1 to level 4, 2 to 5...). XP also comes from battles and from <b>Books</b> (+20 XP).\n" +
             "• An <b>EXP Scroll</b> raises a unit a level at once, at home (the unit's card). The War Academy writes them from books.\n" +
             "• Heroes level from their battles too."),
            ("Rage and active skills",
             "• Jobs with an active skill, and every hero, have <b>rage</b>: the thin orange bar under the health bar.\n" +
             "• Each attack made gives +1 rage, and each direct hit taken +1 (at most 1 a second from hits).\n" +
             "• When the bar is full, the unit's next attack is its <b>active skill</b>: a heal, a volley, a charge, a fireball and so on. Then rage starts again from 0.\n" +
             "• A skill that needs something (a heal needs someone hurt) waits at full rage until it can be used.\n" +
             "• Every battle starts at 0 rage."),
            ("Passive skills and Expertise",
             "• A <b>passive skill</b> always works, with no rage: more armour, a chance to stun, a bonus against a line...\n" +
             "• Guardian, Bloodreaver, Sniper and Sorcerer have a stronger passive and no active.\n" +
             "• A hero has its active, its passives and its job's passive. A plain class hero picks its active and two passives.\n" +
             "• <b>Expertise</b> (on the hero card) gives the hero's troop, or the whole field, a lasting bonus."),
            ("Heroes and the Altar",
             "• A hero leads a troop and fights in it: strong, with its own active and passive skills, and a job.\n" +
             "• The 37 named heroes each have a kit of their own. Fragments from match rewards unlock them.\n" +
             "• You start with soldiers only. Heroes are recruited at the <b>Altar of Heroes</b> (a hero comes a minute after the call; 3 may wait): 1 at level 1, 2 at level 8, 3 at 14, 4 at 20. It also brings back heroes who fell in battle. Heroes train a level at a time at the <b>Drill Ground</b>, in its queue.\n" +
             "• Tap a hero for its card: level, skills, gear and Expertise."),
            ("Weapons and the armoury",
             "• The <b>Blacksmith</b> (levels 1-20) deals three blueprints in each slot it opens - weapons, helmets, armour and capes - and you pick one for good (the first reset free, then 30 Coins); at levels 8, 12, 16 and 20 an exclusive weapon. A unit carries one weapon, two from Blacksmith level 8, and the Lobby's exclusive weapons go on from level 8.\n" +
             "• A unit's card (Weapons and gear, on its troop's card or in Armies in this area) has five slots: weapon 1, weapon 2 (from Blacksmith level 8), head (+HP), body (less damage taken) and cape (speed and dodge). A job's own weapon is free and in no slot; an exclusive weapon fills both weapon slots.\n" +
             "• Blueprints are forged into the inventory (a queue of 10); they wait in the armoury until a unit carries them. A weapon nobody carries does nothing: equip it on the unit's card (Armies, then the unit).\n" +
             "• A unit may carry a <b>second weapon</b> as a bonus. Rangers and Mages carry a ranged weapon first and may switch to a melee one up close.\n" +
             "• An <b>exclusive weapon</b> is carried by one unit of the troop, in both hands; a Chosen one helps its whole line against the line it counters.\n" +
             "• Weapons can be lost or broken in battle. Broken ones go home to be repaired.\n" +
             "• Smithing Stones draw weapons; horses from the Barn let units ride."),
            ("The Clinic",
             "• Without a Clinic, units who fall in battle are lost.\n" +
             "• With a <b>Clinic</b>, many of the fallen come home <b>wounded</b> instead: light wounds heal at the same level, heavy ones a level lower. Higher-level units die less often.\n" +
             "• Heal them on the Clinic's card: a few heal places at once (more with its level). Units waiting there don't fight."),
            ("Walls and sieges",
             "• Walls and the castle door keep attackers out of your capital: they must break through first.\n" +
             "• Only ranged troops can hold a wall; archers on the walls shoot the attackers.\n" +
             "• The Village Hall's level opens bigger wall rings. A ring wall is ten times as hard as an open wall.\n" +
             "• To besiege a capital, bring siege machines and hold land touching its ground."),
            ("Admin Duty (policies)",
             "• Admin Duty gives your realm up to five <b>policies</b>: lasting bonuses such as faster drilling, more heal places or cheaper recruits.\n" +
             "• Slots open as your realm grows (the Hall and the ages; in a match, the plots you hold).\n" +
             "• Each slot deals you three candidates: enact one, or reset for new ones (the first reset is free)."),
            ("Research and the ages",
             "• Schools and Universities make <b>knowledge</b>; spend it on research. Each idea opens buildings, soldiers, weapons or the next age.\n" +
             "• Books read into the research under way save time.\n" +
             "• Each age (Village, Kingdom, Industrial, Modern, Space) asks for villagers, plots and its great work. A new age opens new resources and raises the units' level cap."),
            ("Trade and the Market",
             "• The <b>Market</b> buys and sells anything: resources, horses, weapons, knowledge.\n" +
             "• Its Trade Center trades with other players; you can send gifts.\n" +
             "• The Nature Exchange swaps resources a few times a day. Traders travel the roads between towns."),
            ("Threats: raids, camps and lairs",
             "• <b>Robbers' camps</b> and <b>pirates' landings</b> hold captured villagers: break them to free them.\n" +
             "• <b>Monster lairs</b> guard rich plots.\n" +
             "• Raiders sometimes march on your villages: keep troops at home and build walls.\n" +
             "• Scout before you attack: the plot card shows what your scout saw."),
            ("Truce and protection",
             "• A new capital has a short <b>truce</b>: nobody can besiege it. The blue shield on the top bar counts it down.\n" +
             "• A capital's ground falls only with the capital itself.\n" +
             "• In Story Mode nobody can attack a player at all; in the matches players fight each other (see Rules)."),
        };

        /// <summary>
        /// The war section shared by the match modes: Classic, Quick and Mini append it to their
        /// own rules, so editing it changes all three pages at once.
        /// </summary>
        const string WarRules =
            "<b>When you may attack</b>\n" +
            "• A plot you attack must touch your land. Robbers' camps and pirates' landings can be attacked from anywhere: they are rescues.\n" +
            "• A capital's ground falls only with its capital. To besiege a capital, hold land touching its ground first.\n" +
            "• A capital under <b>truce</b> can't be besieged. Every new capital gets a short truce (the blue shield on the top bar counts it down).\n" +
            "• Your party's players are your allies: you can't attack them, and you can march onto their land.\n" +
            "• The plot card says why an attack isn't allowed, and shows your chance to win before you march.";

        /// <summary>
        /// Reading this costs nothing and creates nothing; it is false again as soon as Close has
        /// run, even before Unity finishes destroying the canvas.
        /// </summary>
        public static bool IsOpen => canvas != null;

        /// <summary>The mode you are playing right now: the room's mode,
        /// Story outside a room.</summary>
        public static byte CurrentMode => NetClient.Instance != null && NetClient.Instance.RoomId > 0
            ? NetClient.Instance.RoomMode
            : MatchModes.Normal;

        /// <summary>
        /// True only in the scene named World while a world is loaded; it gates the "(now)" marker,
        /// the "play now" buttons and the Chapter 1 replay check.
        /// </summary>
        static bool InWorld => SceneManager.GetActiveScene().name == "World" && WorldSession.World != null;

        /// <summary>The rules a mode plays by. The modes not started yet say so.</summary>
        static string RulesOf(byte mode)
        {
            // Only the five modes in RuleModes have a case; any other byte reaches default.
            switch (mode)
            {
                case MatchModes.Normal:
                    return
                        "<b>Story Mode: the shared world, permanent</b>\n" +
                        "Everyone builds in the same world, and it keeps going while you are away. It never ends, and there is no winner.\n\n" +
                        "<b>The goal</b>\n" +
                        "• Grow your village into a capital and lead it through the five ages: Village, Kingdom, Industrial, Modern and Space. Each age asks for villagers, plots and a great work.\n" +
                        "• The last goal is the Space Age's colony ship.\n" +
                        "• The story's chapters give you a goal at a time (the goal card on the left), and experience for your player level.\n\n" +
                        "<b>Points and level</b>\n" +
                        "• Your player level grows with experience: story chapters, battles won, and what you build. The Lobby's leaderboard ranks the top 50 by level.\n\n" +
                        "<b>War</b>\n" +
                        "• <b>Nobody can attack a player</b> here: not your land, not your armies. Players work side by side.\n" +
                        "• Your enemies are the wilds: the bot lords' land, robbers' camps, pirates, monster lairs, and raiders who come for your villages. Defend your plots with troops and walls.\n" +
                        "• Plots you attack must touch your land; camps can be attacked from anywhere.\n\n" +
                        "<b>Starting again</b>\n" +
                        "• More > Begin again (with your password) starts your realm again from nothing. Only your own realm is reset.";
                case MatchModes.Classic:
                    return
                        "<b>Classic Match: 3 days, up to 50 players</b>\n" +
                        "Everyone starts from nothing on a fresh map, builds up, then fights the other players for the land.\n\n" +
                        "<b>How to win</b>\n" +
                        "• When the time is up, players are ranked by the <b>plots they hold</b>. A party counts as one: its members' plots are added together.\n" +
                        "• Rank 1 wins. Rewards by rank: hero and weapon fragments, Bronze Tallies and Coins.\n" +
                        "• You are counted only if you held a seat for at least a quarter of the match and hold at least one plot at the end.\n\n" +
                        "<b>Points</b>\n" +
                        "• Every plot you hold is a point at the end. Take plots from the wilds and from other players; keep yours defended.\n\n" +
                        WarRules + "\n\n" +
                        "<i>Classic's own rules are still to come: for now it plays the shared world's game, with players fighting players.</i>";
                case MatchModes.Brawl:
                    return
                        "<b>Brawl Match: 1 day, 10-50 players (coming soon)</b>\n" +
                        "A faster Classic Match that decides a winner in one day.\n\n" +
                        "<b>The plan</b>\n" +
                        "• The first 30 minutes to an hour: everyone is under truce. Farm and build.\n" +
                        "• Then war. Recruiting is faster and not limited by villagers.\n" +
                        "• Team up: make a union and invite your friends; surround and attack enemies together.\n" +
                        "• Win with tactics: formations, soldier lines and jobs, and weapons chosen to counter your enemy.\n\n" +
                        "<i>The Brawl isn't open yet; its winner rule and union size are still being decided.</i>";
                case MatchModes.Quick:
                    return
                        "<b>Quick Match: 1.5 hours, up to 20 players</b>\n" +
                        "A short match: strategy and war more than building.\n\n" +
                        "<b>How to win</b>\n" +
                        "• When the 1.5 hours are up, players are ranked by the <b>plots they hold</b> (a party counts as one).\n" +
                        "• Rank 1 wins. Rewards by rank; you are counted if you were seated for a quarter of the match and hold a plot.\n\n" +
                        "<b>Points</b>\n" +
                        "• Every plot held at the end is a point. Take land fast: the nearest farmland and camps first.\n\n" +
                        WarRules + "\n\n" +
                        "<i>Later a Quick Match starts with ready-built buildings and troops; for now it plays the shared world's game, players fighting players.</i>";
                case MatchModes.Mini:
                    return
                        "<b>Mini Match: 45 minutes, up to 10 players</b>\n" +
                        "Small, quick fights between friends.\n\n" +
                        "<b>How to win</b>\n" +
                        "• When the 45 minutes are up, players are ranked by the <b>plots they hold</b> (a party counts as one).\n" +
                        "• Rank 1 wins. Rewards by rank; you are counted if you were seated for a quarter of the match and hold a plot.\n\n" +
                        "<b>Points</b>\n" +
                        "• Every plot held at the end is a point.\n\n" +
                        WarRules + "\n\n" +
                        "<i>Later a Mini Match is about tactics, not building (farm to level your units, change their weapons); for now it plays the shared world's game, players fighting players.</i>";
                // An unknown mode yields an empty page rather than an error, for example when Open
                // is passed a mode outside RuleModes, which also leaves no mode button
                // highlighted.
                default:
                    return "";
            }
        }

        /// <summary>Opens on the current mode's rules by default; the
        /// tutorials list passes the mode it looks at instead.</summary>
        public static void Open(Tab on = Tab.Rules, byte? mode = null)
        {
            // Closing first keeps a single copy: a second Open replaces the first instead of
            // stacking another canvas.
            Close();
            tab = on;
            // With no mode given, the rules page follows the mode being played, so inside a room
            // it opens on that room's rules and outside any room it opens on Story Mode.
            rulesMode = mode ?? CurrentMode;
            // Every element of the book hangs under this canvas, so destroying it in Close removes
            // the whole book, including the Escape key handler.
            canvas = Ui.Canvas("Help", 70);
            var root = (RectTransform)canvas.transform;

            // Tap outside the sheet to close.
            var dim = Gui.Block(root, new Color(0.05f, 0.04f, 0.03f, 0.55f), "Dim");
            // The dim layer is stretched over the whole canvas, so any tap outside the sheet lands
            // on it.
            Ui.Fill(dim.rectTransform);
            // Pressing the dim layer calls the same Close as the close button and the Escape key.
            Gui.Pressable(dim.rectTransform, Close);

            // The sheet is anchored and pivoted at the screen centre with zero offset, so scaling
            // it shrinks it toward the centre.
            var sheet = Ui.At(Ui.Rect(root, "Fit"), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                              Vector2.zero, new Vector2(SheetW, SheetH));
            // The sheet shrinks to leave 16 units on each side, and it never grows past 1. For a
            // canvas 1332 wide, (1332 - 32) / 1500 gives about 0.867; for a canvas 2000 wide, the
            // 1.312 result is capped at 1.
            float fit = Mathf.Min(1f, (ScreenFit.CanvasWidth - 32f) / SheetW, 1.1148937f);
            sheet.localScale = new Vector3(fit, fit, 1f);
            // The sheet's background art; it is also the object that PopIn animates.
            var bg = Gui.Spawn("Popup_Box_02_DecoLine_Basic", sheet);
            Ui.Fill(bg);
            // An invisible catcher, so taps on the sheet don't close it.
            var catcher = bg.gameObject.AddComponent<Image>();
            // Alpha 0 hides the image, but the image still receives taps, so those taps stop at
            // the sheet instead of reaching the dim layer behind it.
            catcher.color = new Color(1f, 1f, 1f, 0f);
            // The body covers the whole background, which is why every TopLeft position in Build
            // is measured from the sheet's top-left corner.
            body = Ui.Rect(bg, "Body");
            Ui.Fill(body);
            // The nested Keys component rides on the canvas object, so it only checks for Escape
            // while the book is open and is destroyed with the book.
            canvas.gameObject.AddComponent<Keys>();
            // The pop-in is started before Build fills the body.
            Tween.PopIn(bg);
            // Build reads tab, rulesMode and topic, so it must run after they are set above.
            Build();
        }

        /// <summary>
        /// A nested component named like Ixtera.View.Keys, so the outer class is written in full.
        /// </summary>
        private sealed class Keys : MonoBehaviour { void Update() { if (Ixtera.View.Keys.Down(KeyCode.Escape)) Close(); } }

        public static void Close()
        {
            // Destroy waits until the end of the frame, but the field is cleared at once, so
            // IsOpen and a following Open see the book as gone straight away.
            if (canvas != null) UnityEngine.Object.Destroy(canvas.gameObject);
            canvas = null;
        }

        static void Build()
        {
            // Children are removed from the last index down. Destroy is deferred, so the old
            // children stay until the end of the frame while the new ones are added beside them.
            for (int i = body.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(body.GetChild(i).gameObject);

            // The title and the close button are recreated on every Build, at fixed sheet
            // positions.
            Gui.SetText(Gui.TopLeft(Gui.Spawn("Label_Tapered_01_Yellow", body),
                                    550f, 26f, 400f, 62f),
                        "HELP");
            Gui.Pressable(Gui.TopLeft(Gui.Spawn("Button_Close_Circle_01", body),
                                      1364f, 26f, 103f, 105f), Close);

            // Tab buttons are 280 wide and step 296, leaving a 16 gap: they start at x = 60, 356
            // and 652.
            float x = 60f;
            // This array sets the tab order on screen, and each entry pairs a tab with its button
            // caption.
            foreach (var (t, name) in new (Tab, string)[]
                     {
                         (Tab.Rules, "Rules"),
                         (Tab.Help, "How it works"),
                         (Tab.Tutorials, "Tutorials"),
                     })
            {
                // A per-pass copy for the click lambda, so each button switches to its own tab.
                var which = t;
                // The current tab's button is drawn in the Primary style and the others in
                // Secondary. A click also resets topic to 0 before rebuilding, so the help tab
                // always opens on its first page.
                Gui.TopLeft((RectTransform)Gui.Button(body, name, tab == t ? ButtonStyle.Primary : ButtonStyle.Secondary,
                               () => { tab = which; topic = 0; Build(); }, 72f, 280f).transform,
                            x, 92f, 280f, 72f);
                x += 296f;
            }

            // The tab and selector area is shared; this switch fills only the area below it.
            switch (tab)
            {
                case Tab.Rules:
                {
                    // Each call to List makes a new clipped, scrolling column under the body and
                    // returns the rows container that the buttons go into.
                    var sel = List();
                    foreach (byte m in RuleModes)
                    {
                        byte mode = m;
                        // "(now)" marks the mode being played, and only while inside the World
                        // scene, so the marker is not shown outside the world even when
                        // CurrentMode matches.
                        string name = MatchModes.Name(m) + (m == CurrentMode && InWorld ? "  (now)" : "");
                        // The shown mode is drawn gold. Clicking a mode only changes rulesMode and
                        // rebuilds; the tab stays Rules.
                        Gui.Button(sel, name, mode == rulesMode ? ButtonStyle.Gold : ButtonStyle.Secondary,
                            () => { rulesMode = mode; Build(); }, 76f, 400f);
                    }
                    // The rules page is drawn for rulesMode, not for CurrentMode, so browsing
                    // another mode's rules does not change anything about the game.
                    Page(RulesOf(rulesMode));
                    break;
                }
                case Tab.Help:
                {
                    var topics = List();
                    // One button for each topic, in array order; the open topic is drawn gold.
                    for (int i = 0; i < Topics.Length; i++)
                    {
                        int index = i;
                        Gui.Button(topics, Topics[i].name,
                            index == topic ? ButtonStyle.Gold : ButtonStyle.Secondary,
                            () => { topic = index; Build(); }, 68f, 400f);
                    }
                    // The page is headed by the topic's name in bold at size 36, followed by a
                    // blank line and then the topic's text.
                    Page("<b><size=36>" + Topics[topic].name + "</size></b>\n\n" + Topics[topic].text);
                    break;
                }
                case Tab.Tutorials:
                    Tutorials();
                    break;
            }
        }

        /// <summary>The selector list, a column under the tabs.</summary>
        static RectTransform List()
        {
            // The column is 710 tall, the same height as the page frame beside it, so the list and
            // the page line up top and bottom.
            var viewport = Gui.TopLeft(Ui.Rect(body, "List"),
                                       ListX, ListY, ListW, 710f);
            // Spacing 8 separates the selector buttons; Scroller returns the rows rect, not the
            // viewport.
            return Scroller(viewport, 8f);
        }

        /// <summary>The text panel on the right, beside the list; longer
        /// text scrolls.</summary>
        static void Page(string text)
        {
            // The page starts at x = 500, leaving 30 after the list column's right edge at 470.
            float pageX = 500f;
            // 1500 - 500 - 60 gives a 940-wide page, which ends 60 short of the sheet's right
            // edge.
            float pageW = SheetW - pageX - 60f;
            // A framed box of 940 by 710; the scroll viewport sits inside it, inset 24 across and
            // 18 down, at 892 by 674, so 18 of frame shows on each side.
            var viewport = Gui.TopLeft(
                Ui.Rect(Gui.TopLeft(Gui.Spawn("BasicFrame_Rectangle_04_Border_Ivory", body), pageX, ListY, pageW, 710f), "Page"),
                24f, 18f, pageW - 48f, 674f);
            // Spacing 0, since the column holds a single text block; its height follows the text,
            // so long pages scroll.
            var t = Gui.Text(Scroller(viewport, 0f), text, 28f, GuiPro.Ink, TextAlignmentOptions.TopLeft);
            // Wrapping is turned on so the text breaks into lines at the width set below instead
            // of running off to one side.
            t.textWrappingMode = TextWrappingModes.Normal;
            // 940 - 60 gives 880, just narrower than the 892 viewport, so the wrapped text is not
            // clipped at its sides.
            Ui.Size(t, pageW - 60f);
        }

        /// <summary>A clipped vertical scroller; returns its content rect,
        /// single-column and top-anchored.</summary>
        static RectTransform Scroller(RectTransform view, float spacing)
        {
            // RectMask2D hides the rows where they pass outside the viewport's rectangle.
            view.gameObject.AddComponent<RectMask2D>();
            var catcher = view.gameObject.AddComponent<Image>();   // masks need a graphic; invisible
            // Alpha 0 keeps it invisible while it still receives pointer events, so drags on empty
            // parts of the view also scroll.
            catcher.color = new Color(1f, 1f, 1f, 0f);
            // Rows is the content that moves; it is the only child the ScrollRect moves, and
            // callers add their items to it.
            var rows = Ui.Rect(view, "Rows");
            // Rows is anchored across the view's top edge with its pivot at the top, so it starts
            // flush with the top of the view, is as wide as the view, and grows downward.
            rows.anchorMin = new Vector2(0f, 1f);
            rows.anchorMax = new Vector2(1f, 1f);
            rows.pivot = new Vector2(0.5f, 1f);
            // Zero offsets make the rows exactly the view's width, with no inset on either side.
            rows.offsetMin = rows.offsetMax = Vector2.zero;
            // Children stack downward with the given gap between them.
            Ui.VStack(rows, spacing);
            // Only the height follows the children (false for width, true for height); the width
            // stays tied to the view through the anchors.
            Ui.FitContent(rows, false, true);
            // The scroll range is the rows height minus the view height; when the content is
            // shorter than the view, Clamped leaves nothing to scroll.
            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.content = rows;
            scroll.viewport = view;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped stops the content at either end with no overshoot.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 60f;
            return rows;
        }

        /// <summary>Every mode, whether its tutorial was played, and the replay buttons.</summary>
        static void Tutorials()
        {
            // Unlike the other tabs there is no selector column: a single 1400-wide scroller
            // starts at ListX and ends at 1450, leaving 50 before the sheet's edge.
            var list = Scroller(
                Gui.TopLeft(Ui.Rect(body, "Tutorials"), ListX, ListY, 1400f, 710f),
                12f);
            // The intro line is the scroller's first row, so it scrolls with the mode rows below
            // it.
            Ui.Size(Gui.Text(list, "Every mode has its tutorial: it plays the first time you enter the mode, you can skip it, and play it again here any time.",
                               26f, GuiPro.InkSoft, TextAlignmentOptions.Left), 1380f);

            // One row for each mode, in RuleModes order, with the reminders row added after them.
            foreach (byte m in RuleModes)
            {
                byte mode = m;
                var row = Gui.Spawn("BasicFrame_Rectangle_04_Border_Ivory", list);
                Ui.Size(row, 1380f, 132f);
                // A tutorial can run "now" only when the player is in the World scene playing that
                // same mode and is not an observer; in every other case the buttons only queue the
                // tutorial for the next time the mode is entered.
                bool here = InWorld && CurrentMode == m && !WorldSession.Observer;
                // Shows whether the seen flag is set for this mode; PlayTour clears it and then
                // rebuilds, so the row can change to "not played yet".
                string what = ModeTour.Seen(m) ? "played" : "not played yet";
                // Story's tutorial is the opening story arc and the tour of
                // the screen combined.
                string story = m == MatchModes.Normal
                    ? "Chapter 1, Two Spears (your first battles, founding your village), then the tour of the screen and Story Mode's rules."
                    : m == MatchModes.Brawl
                        ? "The tour of the screen and the Brawl's rules (the Brawl opens later)."
                        : "The tour of the screen and the " + MatchModes.Name(m) + "'s rules: how to win, points, when war is allowed.";
                // Line one is the mode name and its status in a muted colour; line two is the
                // description at size 22.
                var label = Gui.Text(row, "<b>" + MatchModes.Name(m) + "</b>   <color=#9A8B76>" + what + "</color>\n" +
                                      "<size=22>" + story + "</size>",
                                      28f, GuiPro.Ink, TextAlignmentOptions.TopLeft);
                label.textWrappingMode = TextWrappingModes.Normal;
                // The label is 1400 - 580 = 820 wide for Story, which has two buttons, and 1400 -
                // 520 = 880 for the other modes, which have one, so the text stops before the
                // buttons.
                Gui.TopLeft(label.rectTransform, 24f, 14f,
                            1400f - (m == MatchModes.Normal ? 580 : 520), 110f);
                // Auto-sizing shrinks the text, down to 18 at the least, so a long description
                // fits the 110-high label.
                label.enableAutoSizing = true;
                label.fontSizeMin = 18f;
                label.fontSizeMax = 28f;

                // The buttons are placed from this base so that every row's last button ends at
                // 1345: Story puts Replay at 870 (250 wide, ending 1120) and Tour at 1135 (210
                // wide); the other modes put one 300-wide button at 1045.
                float btnX = 910f;
                if (m == MatchModes.Normal)
                {
                    // The replay closes the book, sets the replay request, drops the loaded world
                    // and then reloads the World scene, in that order, so the request and the
                    // cleared world are both set before the scene load is started.
                    var replay = Gui.Button(row, "Replay Chapter 1", ButtonStyle.Gold, () =>
                    {
                        Close();
                        // This flag is the only thing that asks for Chapter 1 again; it is set
                        // before the load.
                        StoryRunner.ReplayAsked = true;
                        // Clearing the world also makes InWorld false from this point on.
                        WorldSession.World = null;
                        UnityEngine.SceneManagement.SceneManager.LoadScene("World");
                    }, 84f, 250f);
                    Gui.TopLeft((RectTransform)replay.transform, btnX - 40f,
                                24f, 250f, 84f);
                    // The replay is turned off only in one case: online, inside the World scene,
                    // and playing a match mode. For example, an online Classic match in the world
                    // disables it, while the same player in the Lobby scene can press it.
                    replay.Interactable = !WorldSession.Online || CurrentMode == MatchModes.Normal || !InWorld;
                    // here is worked out when Build runs, so the button's caption and its click
                    // use the same answer.
                    var tour = Gui.Button(row, here ? "Tour now" : "Tour next time", ButtonStyle.Primary, () =>
                        PlayTour(mode, here), 84f, 210f);
                    Gui.TopLeft((RectTransform)tour.transform, btnX + 225f, 24f, 210f, 84f);
                }
                else
                {
                    // Match modes have no chapter to replay, so they get a single, wider tour
                    // button.
                    var tour = Gui.Button(row, here ? "Play it now" : "Play next time", ButtonStyle.Primary, () =>
                        PlayTour(mode, here), 84f, 300f);
                    // 910 + 135 puts the button at 1045; it is 300 wide, so it ends at 1345 like
                    // Story's Tour button.
                    Gui.TopLeft((RectTransform)tour.transform, btnX + 135f,
                                24f, 300f, 84f);
                }
            }

            // The reminders: what calls you back, with a row to show them
            // all again after every one has been hushed.
            RemindersRow(list);
        }

        static void RemindersRow(RectTransform list)
        {
            // Collects the display names of the reminders that are turned off, in the order
            // Reminders.All lists them.
            var off = new System.Collections.Generic.List<string>();
            // Each entry is a key and a display name: the key is used to check whether the
            // reminder is off and the name is shown in the row.
            foreach (var (key, name) in Reminders.All)
                if (Reminders.Off(key)) off.Add(name);
            var row = Gui.Spawn("BasicFrame_Rectangle_04_Border_Ivory", list);
            Ui.Size(row, 1380f, 132f);
            // With none off, the row lists what the reminders cover; otherwise it names only the
            // ones turned off, joined with commas.
            string what = off.Count == 0
                ? "Every reminder is on: weapons nobody carries, an empty Drill Ground queue, wounded at the Clinic, unspent scrolls and books, job slots and blueprints to pick, empty Admin Duty slots, hungry villagers."
                : "Turned off: " + string.Join(", ", off) + ".";
            var label = Gui.Text(row, "<b>Reminders</b>\n<size=22>" + what + "</size>",
                                 28f, GuiPro.Ink, TextAlignmentOptions.TopLeft);
            label.textWrappingMode = TextWrappingModes.Normal;
            // The label is 1000 wide, which ends it at 1024, just before the button at 1045.
            Gui.TopLeft(label.rectTransform, 24f, 14f, 1000f, 110f);
            label.enableAutoSizing = true;
            label.fontSizeMin = 16f;
            label.fontSizeMax = 28f;
            // Clears every hushed reminder in the profile, saves the profile and then rebuilds, so
            // the row shows "Every reminder is on" straight away.
            var show = Gui.Button(row, "Turn all back on", ButtonStyle.Secondary, () =>
            {
                // Clearing the whole list turns every reminder back on at once; there is no
                // per-reminder choice here.
                Profile.Current.remindersOff.Clear();
                Profile.Current.Save();
                Build();
            }, 84f, 300f);
            // Placed at 1045 with width 300, so it ends at 1345 like the tutorial buttons above
            // it.
            Gui.TopLeft((RectTransform)show.transform, 1045f, 24f, 300f, 84f);
            // Greyed out when nothing is turned off, so there is nothing to clear.
            show.Interactable = off.Count > 0;
        }

        static void PlayTour(byte mode, bool now)
        {
            // The seen flag is cleared first in both branches, so even "next time" makes the
            // tutorial play again the next time the mode is entered.
            ModeTour.Forget(mode);
            // Playing now closes the book before the tour starts, so the book is not left open
            // over the tour.
            if (now)
            {
                Close();
                ModeTour.Play(mode);
            }
            else
            {
                // The rebuild refreshes the row's "played" status after the flag has been cleared.
                Build();
                // The confirmation goes through the world view's news, so it only appears when a
                // WorldView exists.
                WorldViewSay("The " + MatchModes.Name(mode) + " tutorial plays the next time you enter one.");
            }
        }

        static void WorldViewSay(string text)
        {
            // Searches the scene for a WorldView; outside the world there is none, and then the
            // message is dropped without any error.
            var view = UnityEngine.Object.FindFirstObjectByType<WorldView>();
            if (view != null) view.News(text);
        }
    }
}
