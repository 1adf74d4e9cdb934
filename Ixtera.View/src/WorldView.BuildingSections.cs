/*
 * Builds the Clinic, Barn and Altar sections of the building sheet, plus the wall ring line, a
 * plot's zone row, and the Realm card's open and close. Each section reads the player's realm from
 * world for Me and draws rows with Row, Note, SheetLabel and SheetButton. Its buttons send a
 * Command through WorldSession.Do, where a null error means success, report the outcome with Say,
 * then call RebuildSheet so the sheet redraws from the new state. The fields clinicTroop,
 * clinicQuit and saddleQ keep a player's choices across those rebuilds. OpenRealm and CloseRealm
 * share realmCanvas and the bottom bar's visibility.
 */
using System;
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View
{
    public sealed partial class WorldView : MonoBehaviour
    {
        /// <summary>
        /// Draws the heal queue with a Call off button per entry, the choice of troop to heal into,
        /// and up to 12 wounded units, each with Heal and a two-click Let go.
        /// </summary>
        void ClinicSection()
        {
            // Without a realm, nothing is drawn.
            var mine = world.RealmOf(Me);
            if (mine == null)
            {
                return;
            }
            // Room and places are read before the level check but only used once the Clinic is
            // built.
            int room = world.ClinicRoom(Me);
            int places = world.HealPlaces(Me);
            // Level 0 means the Clinic is not built, so only a note is shown.
            if (world.ClinicLevel(Me) == 0)
            {
                Note("The Clinic opens when it is built.", UiTheme.InkSoft);
                return;
            }
            Note($"<b>Wounded</b> {mine.Wounded.Count}/{room}  ·  <b>heal queue</b> {mine.HealQueue.Count}/{places}  ·  of the fallen, recruits come back 40%, job units 80-95% (higher levels more), a heavy wound a level less", UiTheme.Ink);
            for (int i = 0; i < mine.HealQueue.Count; i++)
            {
                // The for loop's i is one variable shared by every pass, so each button's lambda
                // needs its own copy of the queue position.
                int at = i;
                var job = mine.HealQueue[i];
                // Find gives null when no army has the job's army id; the row then reads as a
                // troop at home.
                var held = world.Armies.Find(a => a.Id == job.Army);
                // Only the head of the queue counts down, and Mathf.Max shows 0 once the ready
                // time has passed. Later entries just wait.
                string rest = i == 0
                    ? $"{Mathf.Max(0f, (mine.HealReadyMs - world.TimeMs + 999) / 1000)} s to go"
                    : "waiting";
                var qr = Row(8f);
                SheetLabel(qr, $"{job.Unit.Unit.Name} Lv.{job.Unit.Unit.Level}  ->  {(held != null ? "Army " + held.Id : "a troop at home")}  ·  {rest}", 22f, i == 0 ? UiTheme.You : UiTheme.InkSoft);
                SheetButton(qr, "Call off", null, ButtonStyle.Secondary, () =>
                {
                    // The queue position is sent as A, as it stood when the sheet was drawn.
                    string e = WorldSession.Do(new Command { Kind = CommandKind.CancelHeal, A = at });
                    Say(e == null ? "Called off, food and gold back: it is with the wounded again" : "Can't: " + e, e == null ? UiTheme.You : UiTheme.Bad);
                    RebuildSheet();
                }, 52f);
            }

            // With no wounded, the troop picker and list are skipped; the queue above is still
            // shown.
            if (mine.Wounded.Count == 0)
            {
                Note("Nobody is waiting. Units of yours who fall in battle may be brought here.", UiTheme.InkSoft);
                return;
            }
            int cap = world.Players[Me].Capital;
            // Troops that can take a healed unit: owned by Me, standing in the capital's cell, not
            // marching, not in a battle (BattleId 0), and under MaxUnits.
            var troops = world.Armies.FindAll(a => a.Owner == Me && a.Cell == cap && !a.Marching && a.BattleId == 0 && a.Troops.Count < World.MaxUnits);
            // The Heal buttons below are enabled by this flag, not by whether the troops list is
            // empty.
            bool opening = world.HealRoom(Me);
            if (troops.Count == 0)
            {
                // With no candidate troop, -1 goes out as the Heal target.
                clinicTroop = -1;
                Note(opening ? "No troop at home has room: the healed join a new troop in your capital." : $"Nowhere to heal into: every troop at home is full and you have {world.MaxArmiesOf(Me)} troops. Bring a troop home with room, or grow your hall for more troops.",
                    opening ? UiTheme.InkSoft : UiTheme.Warn);
            }
            else
            {
                // Keeps the earlier pick while that troop is still a candidate; otherwise falls
                // back to the first one listed.
                if (!troops.Exists(a => a.Id == clinicTroop))
                {
                    clinicTroop = troops[0].Id;
                }
                var pc = Row(8f);
                SheetLabel(pc, "Heal into", 22f, UiTheme.InkSoft);
                foreach (var troop in troops)
                {
                    int id = troop.Id;
                    // The chosen troop is drawn Primary. A click stores its id in the field and
                    // redraws.
                    SheetButton(pc, $"Army {troop.Id} ({troop.Troops.Count}/{World.MaxUnits})", null,
                        id == clinicTroop ? ButtonStyle.Primary : ButtonStyle.Secondary, () => { clinicTroop = id; RebuildSheet(); }, 52f);
                }
            }
            // The highest levels first: only 12 are listed.
            var order = new List<int>();
            // Sorts indices, not entries, so each row keeps its real position in mine.Wounded for
            // the Heal command.
            for (int i = 0; i < mine.Wounded.Count; i++)
            {
                order.Add(i);
            }
            // Level descending; equal levels keep their list order because the index breaks ties.
            // Example: levels 3, 5, 3 at indices 0, 1, 2 sort to 1, 0, 2.
            order.Sort((x, y) => { int c = mine.Wounded[y].Unit.Level.CompareTo(mine.Wounded[x].Unit.Level); return c != 0 ? c : x.CompareTo(y); });
            for (int s = 0; s < order.Count && s < 12; s++)
            {
                // This index is baked into the Heal lambda. If the list changes before the click,
                // it can point at a different unit.
                int index = order[s];
                var w = mine.Wounded[index];
                int[] cost = World.HealCost(w.Unit);
                var row = Row(8f);
                SheetLabel(row, $"{w.Unit.Name} Lv.{w.Unit.Level}{(w.Heavy ? "  (heavy wound)" : "")}  ·  {cost[Res.Food]} food, {cost[Res.Gold]} gold, {world.HealSeconds(Me, w.Unit)} s", 22f, UiTheme.Ink);
                // A full queue is reported first. The lack of a place to heal into only shows when
                // the queue has space.
                string why = mine.HealQueue.Count >= places ? $"the heal queue is full ({places}): wait for one to finish"
                    : !opening ? "nowhere to heal into: no troop at home with room, and no room for a new troop" : null;
                var healUi = SheetButton(row, "Heal", null, ButtonStyle.Go, () =>
                {
                    // clinicTroop is read at click time, so the latest pick in the Heal into row
                    // is used.
                    string e = WorldSession.Do(new Command { Kind = CommandKind.Heal, A = index, B = clinicTroop });
                    Say(e == null ? "Healing the " + w.Unit.Name : "Can't heal: " + e, e == null ? UiTheme.You : UiTheme.Bad);
                    RebuildSheet();
                }, 52f);
                // A blocked button stays visible, greyed, with its reason.
                healUi.Interactable = why == null;
                healUi.Why = why;
                // Two for the same click, said plainly: nothing is spent on letting one go, and there is no way back.
                bool letting = clinicQuit == w;
                SheetButton(row, letting ? "Let go for good?" : "Let go", null, letting ? ButtonStyle.Destructive : ButtonStyle.Secondary, () =>
                {
                    // The first click only arms the button and redraws it as the destructive
                    // confirm.
                    if (clinicQuit != w)
                    {
                        clinicQuit = w;
                        RebuildSheet();
                        return;
                    }
                    // Asked again, so it is meant.
                    clinicQuit = null;
                    // The index is looked up again at click time because the list may have changed
                    // since drawing. A missing realm or unit gives -1, and no command is sent.
                    int i = world.RealmOf(Me)?.Wounded.IndexOf(w) ?? -1;
                    string e = i < 0 ? "it is no longer on the list" : WorldSession.Do(new Command { Kind = CommandKind.QuitWounded, A = i });
                    Say(e == null ? "The " + w.Unit.Name + " let go" : "Can't: " + e, e == null ? UiTheme.InkSoft : UiTheme.Bad);
                    RebuildSheet();
                }, 52f);
            }

            // Tells how many wounded lie past the 12 shown.
            if (order.Count > 12)
            {
                Note($"... and {order.Count - 12} more (the highest levels are shown first).", UiTheme.InkSoft);
            }
        }

        /// <summary>
        /// The Barn: horses in the stables, the breeding queue, which quality the Saddle buttons put on, and the
        /// order buttons.
        /// </summary>
        void BarnSection()
        {
            // No realm, nothing drawn.
            var mine = world.RealmOf(Me);
            if (mine == null)
            {
                return;
            }
            // An unbuilt Barn shows only a note.
            if (world.BarnLevel(Me) == 0)
            {
                Note("The Barn breeds horses when it is built.", UiTheme.InkSoft);
                return;
            }
            int room = world.StableRoom(Me);
            // The queue cap of 10 is written here and again in the fits and why checks below; all
            // three must change together.
            Note($"<b>Horses</b> {mine.Horses}/{room}  ·  <b>ordered</b> {mine.BreedOrders}/{10}  ·  {World.HorseFood} food each, paid when ordered  ·  your realm keeps {world.HorseLimit(Me)} ({world.HorsesHeld(Me)} now: stabled, ridden, ordered)", UiTheme.Ink);
            // Percent chances for low, medium and high at the current Barn level.
            var odds = World.HorseOdds(world.BarnLevel(Me));
            // Qualities 0, 1 and 2 are low, medium and high in StabledOf.
            Note($"In the stables: <color=#8B5A2B>{world.StabledOf(mine, 0)} low</color>, <color=#C0392B>{world.StabledOf(mine, 1)} medium</color>, <color=#C8A000>{world.StabledOf(mine, 2)} high</color>  ·  a new horse: {odds.Item1}% low, {odds.Item2}% medium, {odds.Item3}% high", UiTheme.InkSoft);
            // Which quality the troop card's Saddle buttons put on.
            Note("Saddle with (the troop card's Saddle buttons use it):", UiTheme.InkSoft);
            var gear = Row(8f);
            // h = -1 is the plainest choice; 0 to 2 index HorseNames. The choice lives in saddleQ
            // and is drawn Gold.
            for (int h = -1; h <= 2; h++)
            {
                // Each button's lambda captures its own copy of h.
                int pick = h;
                SheetButton(gear, h < 0 ? "the plainest" : $"{World.HorseNames[h]} ({world.StabledOf(mine, h)})",
                    null, saddleQ == h ? ButtonStyle.Gold : ButtonStyle.Secondary, () => { saddleQ = pick; RebuildSheet(); }, 52f);
            }

            if (mine.BreedOrders > 0)
            {
                // Adding 999 before the whole-number divide rounds up to the next second: 1500 ms
                // left gives 2 s, 1 ms gives 1 s, and a passed time clamps to 0.
                int left = (int)Math.Max(0L, (mine.BreedReadyMs - world.TimeMs + 999) / 1000);
                // Full stables replace the countdown with a note that the next horse waits for
                // room.
                Note(mine.Horses >= room
                    ? "The stables are full: the next horse waits for room (saddle some units, or raise the Barn)."
                    : $"The next horse in {left} s{(mine.BreedOrders > 1 ? $", then {mine.BreedOrders - 1} more" : "")}.", UiTheme.You);
            }
            var row = Row(8f);
            // What still fits is the smaller of free queue places and stable room not yet taken by
            // horses or orders. Example: a queue of 10, 3 ordered, room 20, 15 horses gives min(7,
            // 2) = 2.
            int fits = Mathf.Min(10 - mine.BreedOrders, room - mine.Horses - mine.BreedOrders);
            // All three order sizes share one why. An order larger than fits is not blocked here;
            // the closing note says it orders what fits.
            foreach (int count in new[] { 1, 5, 10 })
            {
                int n = count;
                // The order size goes out as A.
                var order = SheetButton(row, $"Order {count}", "farm", ButtonStyle.Go, () =>
                {
                    string e = WorldSession.Do(new Command { Kind = CommandKind.Breed, A = n });
                    Say(e == null ? "Horses ordered" : "Can't: " + e, e == null ? UiTheme.You : UiTheme.Bad);
                    RebuildSheet();
                }, 56f);
                // A full queue is reported before the stables; fits can go negative, so the test
                // is <= 0.
                string why = mine.BreedOrders >= 10 ? $"the Barn's queue is full ({10})"
                    : fits <= 0 ? "the stables are full: saddle some units or raise the Barn"
                    : null;
                order.Interactable = why == null;
                order.Why = why;
            }
            // Call off only shows with something ordered. It takes no index and cancels one horse.
            if (mine.BreedOrders > 0)
            {
                SheetButton(row, "Call off one", null, ButtonStyle.Secondary, () =>
                {
                    string e = WorldSession.Do(new Command { Kind = CommandKind.CancelBreed });
                    Say(e == null ? $"One horse called off, {World.HorseFood} food back" : "Can't: " + e, e == null ? UiTheme.You : UiTheme.Bad);
                    RebuildSheet();
                }, 56f);
            }
            Note("An order of more than there is room for orders what fits. Saddle units from the troop card.", UiTheme.InkSoft);
        }

        /// <summary>"a"/"an" in front of a name, for the prompts.</summary>
        static string Article(string name) => !string.IsNullOrEmpty(name) && "AEIOUaeiou".IndexOf(name[0]) >= 0 ? "an" : "a";

        /// <summary>
        /// The Altar: heroes held and the cap, recruiting heroes and named heroes, the shared queue, and bringing
        /// fallen heroes back.
        /// </summary>
        void AltarSection()
        {
            // No realm, nothing drawn.
            var mine = world.RealmOf(Me);
            if (mine == null)
            {
                return;
            }
            int cap = world.MaxHeroes(Me);
            int have = world.HeroesOf(Me);
            // Array.Find returns the first level above the current Altar level, or 0 when none is
            // found, so lockedAt > 0 means a further step is listed.
            int lockedAt = Array.Find(World.AltarForHeroes, l => l > world.AltarLevel(Me));
            // Green while there is room for another hero.
            Note($"<b>Heroes</b> {have}/{cap}" + (lockedAt > 0 ? $"  ·  {cap + 1} at Altar level {lockedAt}" : "  ·  the most there can be"),
                have < cap ? UiTheme.Good : UiTheme.InkSoft);
            var roster = Row(10f);
            SheetLabel(roster, "Recruit", 26f, UiTheme.InkSoft);
            // One Recruit button for each hero id in Heroes.All.
            foreach (int id in Heroes.All)
            {
                int hero = id;
                string name = Heroes.Get(id)?.Name ?? "Hero";
                // The time is worked out when drawing and baked into the prompt text.
                int secs = world.AltarSeconds(Me, World.HireSeconds);
                // A click only opens the confirm popup; the Hire command is sent from its confirm
                // action.
                var hireUi = SheetButton(roster, name, "helmet", ButtonStyle.Gold, () =>
                {
                    AskPopup.Show("Recruit for good?",
                    $"<b>{name}</b> joins your realm: {World.HeroFood} food, {World.HeroGold} gold, {secs} s.\n\nYou can't dismiss or swap this hero: it only changes if your capital falls and your realm starts again on another plot, or the match is reset.\n\nHeroes after it: {world.HeroesOf(Me) + 1}/{world.MaxHeroes(Me)}.",
                    "Recruit " + name,
                    () =>
                    {
                        string e = WorldSession.Do(new Command { Kind = CommandKind.Hire, A = hero });
                        Say(e == null ? $"A {name} is called: it comes in its turn" : "Can't: " + e, e == null ? UiTheme.Good : UiTheme.Bad);
                        RebuildSheet();
                    }, "Cancel");
                }, 64f);
                // A full shared queue is reported first; otherwise CanHire's reason, where null
                // means allowed.
                string why = mine.HireQueue.Count >= World.HireQueueMax ? $"the Altar's queue is full ({World.HireQueueMax})" : world.CanHire(Me);
                hireUi.Interactable = why == null;
                hireUi.Why = why;
            }
            // Your named heroes: the portraits repaired in the Lobby, three to a row.
            var serverMine = NetClient.Instance != null ? NetClient.Instance.Mine : null;
            PlayerProfile me = serverMine ?? HeroCard.TestMine;
            if (me != null && me.Portraits != null)
            {
                RectTransform heroRow = null;
                int made = 0;
                foreach (var rec in me.Portraits)
                {
                    // A portrait is shown only if repaired, with a skill kit, and with an entry in
                    // HeroKit.Portraits.
                    if (!rec.Repaired)
                    {
                        continue;
                    }
                    var kit = HeroSkills.KitOf(rec.Id);
                    if (kit == null)
                    {
                        continue;
                    }
                    var pt = Array.Find(HeroKit.Portraits, p => p.Id == rec.Id);
                    if (pt == null)
                    {
                        continue;
                    }
                    // made counts only shown heroes, so a new row starts at the 1st, 4th, 7th…;
                    // five shown give rows of 3 and 2.
                    if (made++ % 3 == 0)
                    {
                        heroRow = Row(10f);
                    }
                    // Names the job from its level 1 PawnTable entry, with "job" as the fallback.
                    string jobName = PawnTable.Get(kit.Value.Job, 1)?.Name ?? "job";
                    int pid = rec.Id, tier = rec.Tier;
                    // Expertise goes out comma-joined; a null list becomes an empty string.
                    string ex = string.Join(",", rec.Expertise ?? new int[0]);
                    // The named hero's own reason comes first, then the queue, then CanHire.
                    string why = world.NamedHeroWhy(Me, pid) ?? (mine.HireQueue.Count >= World.HireQueueMax ? $"the Altar's queue is full ({World.HireQueueMax})" : world.CanHire(Me));
                    var hire = SheetButton(heroRow, pt.Name + " (" + jobName + ")", "helmet",
                        why == null ? ButtonStyle.Gold : ButtonStyle.Secondary, () =>
                        {
                            AskPopup.Show("Recruit for good?",
                                $"<b>{pt.Name}</b>, {Article(jobName)} {jobName}, joins your realm: {World.HeroFood} food, {World.HeroGold} gold, {world.AltarSeconds(Me, World.HireSeconds)} s.\n\nYou can't dismiss or swap this hero: it only changes if your capital falls and your realm starts again on another plot, or the match is reset.\n\nHeroes after it: {world.HeroesOf(Me) + 1}/{world.MaxHeroes(Me)}.",
                                "Recruit " + pt.Name,
                                () =>
                                {
                                    // Same Hire kind as plain recruits, with the portrait id in A,
                                    // tier in C and expertise in S.
                                    string e = WorldSession.Do(new Command { Kind = CommandKind.Hire, A = pid, C = tier, S = ex });
                                    Say(e == null ? pt.Name + " is called: on the way in turn" : "Can't: " + e, e == null ? UiTheme.Good : UiTheme.Bad);
                                    RebuildSheet();
                                }, "Cancel");
                        }, 60f);
                    hire.Interactable = why == null;
                    hire.Why = why;
                }
                // When no named hero was shown, explains where they come from.
                if (made == 0)
                {
                    Note("Your named heroes (portraits repaired in the Lobby) are recruited here too, once their job is unlocked at the Barracks.", UiTheme.InkSoft);
                }

            }
            // The Altar's speed-up text appears only when its discount is above 0.
            Note($"A hero costs {World.HeroFood} food and {World.HeroGold} gold and comes {world.AltarSeconds(Me, World.HireSeconds)} s after the call; heroes called and brought back share <b>one queue</b> {mine.HireQueue.Count}/{World.HireQueueMax}, one after another" + (World.DrillDiscount(world.AltarLevel(Me)) > 0 ? $"  ·  Altar level {world.AltarLevel(Me)}: {World.DrillDiscount(world.AltarLevel(Me))}% quicker" : ""), UiTheme.InkSoft);
            for (int i = 0; i < mine.HireQueue.Count; i++)
            {
                int at = i;
                // HireRevived lines up with HireQueue by position. A non-null entry marks a hero
                // being brought back; past its end, entries count as new hires.
                var back = i < mine.HireRevived.Count ? mine.HireRevived[i] : null;
                string name = back != null ? HeroLabel(back) : (Heroes.Get(mine.HireQueue[i])?.Name ?? "Hero");
                int wait = (int)Math.Max(0L, (mine.HireReadyMs - world.TimeMs + 999) / 1000);
                // Only the head counts down. A head whose time is up is shown waiting for a troop
                // to join.
                string rest = i > 0 ? "waiting" : wait > 0 ? $"comes in {wait} s" : "waits for a troop at home without a hero, or room for a new troop";
                var qr = Row(8f);
                SheetLabel(qr, $"{name} {(back != null ? "being brought back" : "on the way")}  ·  {rest}", 22f, i == 0 ? UiTheme.You : UiTheme.InkSoft);
                // Calls off by queue position at; queued revivals use the same command.
                SheetButton(qr, "Call off", null, ButtonStyle.Secondary, () =>
                {
                    string e = WorldSession.Do(new Command { Kind = CommandKind.CancelHire, A = at });
                    Say(e == null ? name + " called off, food and gold back" : "Can't: " + e, e == null ? UiTheme.You : UiTheme.Bad);
                    RebuildSheet();
                }, 52f);
            }

            // Each fallen hero gets a Bring back row, keyed by its list position.
            for (int i = 0; i < mine.FallenHeroes.Count; i++)
            {
                var fallen = mine.FallenHeroes[i];
                int index = i;
                var hr = Row(10f);
                SheetLabel(hr, $"Fallen: {HeroLabel(fallen)}", 24f, UiTheme.Warn);
                var c = World.ReviveCost(fallen);
                var reviveUi = SheetButton(hr, $"Bring back · {c[Res.Food]} food, {c[Res.Gold]} gold, {world.AltarSeconds(Me, World.ReviveSeconds(fallen))} s", "helmet", ButtonStyle.Go, () =>
                {
                    string e = WorldSession.Do(new Command { Kind = CommandKind.Revive, A = index });
                    Say(e == null ? "On the way back, in the Altar's queue" : "Can't: " + e, e == null ? UiTheme.Good : UiTheme.Bad);
                    RebuildSheet();
                }, 60f);
                // Only a full queue greys this button; other failures come back as the command's
                // error.
                if (mine.HireQueue.Count >= World.HireQueueMax)
                {
                    reviveUi.Interactable = false;
                    reviveUi.Why = $"the Altar's queue is full ({World.HireQueueMax})";
                }
            }

            // Reviving pairs a hero with its ready time in ms.
            foreach (var (h, ready) in mine.Reviving)
            {
                Note($"{HeroLabel(h)} comes back in {Mathf.Max(0f, (ready - world.TimeMs + 999) / 1000)} s.", UiTheme.You);
            }
            // Heroes training at the Drill Ground, each with the time to its next level.
            foreach (var t in mine.HeroTraining)
            {
                // Looks up the army whose id matches the training entry. An entry whose army is
                // gone or has no hero is skipped.
                var army = world.Armies.Find(a => a.Id == t.Hero);
                if (army?.Hero != null)
                {
                    Note($"{HeroLabel(army.Hero)} trains: {Mathf.Max(0f, (t.ReadyMs - world.TimeMs + 999) / 1000)} s to its next level.", UiTheme.You);
                }
            }
            Note("Heroes train at the Drill Ground (its window lists the heroes at home).", UiTheme.InkSoft);
        }

        /// <summary>
        /// Uses the portrait's name when PortraitId is set, else the plain hero's name; the level
        /// is worked out from Xp.
        /// </summary>
        static string HeroLabel(HeroLoadout h) => $"{(h.PortraitId != 0 ? HeroKit.GetPortrait(h.PortraitId)?.Name : Heroes.Get(h.HeroId)?.Name)} Lv {HeroKit.LevelFor(h.Xp)}";

        /// <summary>One line on the wall ring: going up, broken open, or closed with its strength.</summary>
        string RingLine(WallRing ring)
        {
            // Three states in this order: still building until ReadyMs, open when not Closed,
            // otherwise closed with its strength.
            if (world.TimeMs < ring.ReadyMs)
            {
                return $"<b>Wall ring</b> radius {ring.Radius}, level {ring.Level}: going up, {(ring.ReadyMs - world.TimeMs + 999) / 1000} s to go.";
            }
            if (!ring.Closed)
            {
                return $"<b>Wall ring</b> radius {ring.Radius}: <color=#D04040>{ring.Broken.Count} edge{(ring.Broken.Count == 1 ? "" : "s")} broken, the ring is open and weak</color>. Mend it from the Wall ring card.";
            }
            // Strength is read from the edge after the first gate, wrapping with the modulo: gate
            // at 5 with 6 edges reads edge 0.
            return $"<b>Wall ring</b> radius {ring.Radius}, level {ring.Level}: closed, {ring.Edges.Count} edges, walls {world.WallHp(ring, (ring.Gates[0] + 1) % ring.Edges.Count):N0} strong, {world.WallArchers(ring)} archers each, 4 gates.";
        }

        /// <summary>The territory plan's row for a plot: its zone and the bonus it gives.</summary>
        void ZoneRow(int c)
        {
            // Nothing is drawn without a realm or for the capital plot.
            var mine = world.RealmOf(Me);
            if (mine == null || c == world.Players[Me].Capital)
            {
                return;
            }
            var row = Row(8f);
            // Pack picks between two label styles for the same Zone label.
            if (Pack) Ui.Size(Gui.Text(row, "Zone", 28f, GuiPro.InkWarm, TextAlignmentOptions.Left), 110f, 60f);
            else Ui.Size(Ui.Label(row, "Zone", 26f, UiTheme.InkSoft, TextAnchor.MiddleLeft, false, true), 110f);
            // Without a zones array, zone 0 counts as the current one.
            int zone = world.Zones == null ? 0 : world.Zones[c];
            for (int z = 0; z < World.ZoneNames.Length; z++)
            {
                int pick = z;
                // A click sends the plot as A and the zone as B; only failures are reported, and
                // the sheet redraws either way.
                var btn = SheetButton(row, World.ZoneNames[z], null, z == zone ? ButtonStyle.Primary : ButtonStyle.Secondary, () =>
                {
                    string err = WorldSession.Do(new Command { Kind = CommandKind.Zone, A = c, B = pick });
                    if (err != null)
                    {
                        Say(err, UiTheme.Warn);
                    }
                    RebuildSheet();
                }, 60f);
                // The buttons stay disabled until the hall reaches stage 3; the reason names the
                // first hall level of that stage.
                btn.Interactable = World.StageOf(mine.HallLevel) >= 3;
                btn.Why = $"the territory plan opens at the City stage (Village Hall level {World.FirstLevelOf(3)})";
            }
            // The bonus note shows only for a plot with a building whose type maps to a nonzero
            // zone.
            if (world.Buildings[c].Type != 0 && World.ZoneFor(world.Buildings[c].Type) != 0)
            {
                Note(world.Zoned(c) ? $"Zoned for it: +{World.ZoneBonus}%." : $"A {World.ZoneNames[World.ZoneFor(world.Buildings[c].Type)]} zone would give it +{World.ZoneBonus}%.",
                    world.Zoned(c) ? UiTheme.Good : UiTheme.InkSoft);
            }
        }

        /// <summary>
        /// Resource icons reuse the cost icon set.
        /// </summary>
        static string[] ResIcons => CostIcons;

        /// <summary>Whether the Realm card, or the capital's own window, is open.</summary>
        public bool RealmPanelOpen => realmCanvas != null || CapitalWindowOpen;

        /// <summary>The open popup is the capital's own window.</summary>
        bool CapitalWindowOpen => Popup.Current != null && world != null && Popup.Current.Cell >= 0 && Popup.Current.Cell == world.Players[Me].Capital;
        /// <summary>
        /// Needs a realm and a founded capital. It first closes the sheet and every other panel,
        /// and if the card is already open it stops there.
        /// </summary>
        void OpenRealm()
        {
            if (world.RealmOf(Me) == null || world.Players[Me].Capital < 0)
            {
                Say("Found your village first.", UiTheme.Warn);
                return;
            }
            if (sheet.gameObject.activeSelf || armyCanvas != null || plotCanvas != null)
            {
                CloseSheet();
            }
            CloseResearch();
            CloseDuty();
            CloseDoor();
            CloseMarket();
            if (realmCanvas != null)
            {
                return;
            }

            realmCanvas = Ui.Canvas("Realm card", 44);
            var root = (RectTransform)realmCanvas.transform;
            // RealmKeys gets a reference back to this view.
            realmCanvas.gameObject.AddComponent<RealmKeys>().View = this;
            // The bottom bar hides while the card is open; CloseRealm shows it again.
            bottomBar.gameObject.SetActive(false);

            // The dim sets the realm apart from what is behind it, and a tap on it closes the card.
            var dim = Gui.Block(root, new Color(0.05f, 0.04f, 0.03f, 0.55f), "Dim");
            var dimRect = dim.rectTransform;
            Ui.Fill(dimRect, 0f);
            // The dim must take raycasts for a tap on it to reach RealmTapToClose.
            dim.GetComponent<Image>().raycastTarget = true;
            dim.gameObject.AddComponent<RealmTapToClose>().View = this;
            Tween.Fade(dimRect, 1f, 0.25f);

            // The card is the art at a fixed size, scaled down to fit narrow screens.
            var art = Ui.At(Ui.Rect(root, "Fit"), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(RealmW, RealmH));
            // The scale never goes above 1 and shrinks to fit the width minus 32. Example: 632
            // wide with a card 800 wide gives 600 / 800 = 0.75.
            float scale = Mathf.Min(new float[] { 1f, (ScreenFit.CanvasWidth - 32f) / RealmW, 1.0916667f });
            art.localScale = new Vector3(scale, scale, 1f);
            realmCard = Gui.Spawn("Popup_Box_02_DecoLine_Basic", art);
            Ui.Fill(realmCard, 0f);
            // A fully transparent Image on the card.
            realmCard.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0f);
            Tween.PopIn(realmCard, 0.38f, 0f, 0.82f);
            RealmHeader();
            // The strip above the page for the tabs, and the page inside the wood frame.
            realmStrip = Gui.TopLeft(Ui.Rect(realmCard, "Upgrade"), PageX, 150f, PageW, 92f);
            realmPage = Gui.TopLeft(Ui.Rect(realmCard, "Page"), PageX, PageY, PageW, PageH);
            // The page content is filled only after the strip and page rects exist.
            RefreshRealm();
        }

        /// <summary>
        /// Closes the capital window first, even when the Realm card itself is not open.
        /// </summary>
        void CloseRealm()
        {
            if (CapitalWindowOpen)
            {
                Popup.Current.Close();
            }
            if (realmCanvas == null)
            {
                return;
            }
            // The field is cleared before the close animation ends, so the destroy callback keeps
            // its own reference.
            var c = realmCanvas;
            // Clearing it at once makes RealmPanelOpen false at once and makes a repeat call
            // return early.
            realmCanvas = null;
            bottomBar.gameObject.SetActive(true);
            Tween.PopOut(realmCard, () => { if (c != null) { UnityEngine.Object.Destroy(c.gameObject); } }, 0.16f);
            // The dim is found by its child name to fade it out with the card.
            var dim = c.transform.Find("Dim");
            if (dim != null)
            {
                Tween.Fade(dim, 0f, 0.18f);
            }
        }
    }
}
