/*
 * Serializes the whole simulation world into a versioned binary stream and back, and holds the
 * per-realm hire and recruit queue logic whose state that stream carries. Save runs Write over a
 * MemoryStream. Write lays down a marker and the format version, then every section in a fixed
 * order, and a closing marker last, so any reader must take the same fields in the same order.
 * Load hands a reader to Read, and the read helpers here consult the static readVersion to accept
 * older layouts, while ConvertTo24 and ConvertTo31 fill fields that older saves lack. Arrays pass
 * through run-length and count-checked helpers, so malformed data throws InvalidDataException
 * instead of reading past the end.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Ixtera.Sim;

public sealed partial class World
{
    /// <summary>
    /// Removes one pending hire and refunds it, returning an error text or null on success.
    /// HireQueue, HireRevived and HireWhat are parallel lists by position, but the side lists may
    /// be shorter, so each is read and removed only when it reaches index.
    /// </summary>
    public string CancelHire(int player, int index)
    {
        var r = RealmOf(player);
        if (r == null || index < 0 || index >= r.HireQueue.Count) return "no such hero on the way";
        var h = index < r.HireRevived.Count ? r.HireRevived[index] : null;
        // The entry's kind is the stored HireWhat value. When none is stored, it is 2 if a revived
        // loadout sits at this slot and 0 otherwise.
        int what = index < r.HireWhat.Count ? r.HireWhat[index] : (h != null ? 2 : 0);
        r.HireQueue.RemoveAt(index);
        if (index < r.HireRevived.Count) r.HireRevived.RemoveAt(index);
        if (index < r.HireWhat.Count) r.HireWhat.RemoveAt(index);
        // A revive (kind 2 with a loadout) gives back its revive cost and returns the hero to the
        // fallen list. Any other entry refunds HeroFood and HeroGold, scaled by 1000, straight
        // into Stock.
        if (what == 2 && h != null) { Refund(r, ReviveCost(h)); r.FallenHeroes.Add(h); }
        else { r.Stock[Res.Food] += HeroFood * 1000; r.Stock[Res.Gold] += HeroGold * 1000; }
        // Only the head entry is being worked on, so cancelling it restarts the timer for the new
        // head from now. Cancelling a later entry leaves the running timer alone, and an emptied
        // queue sets it to 0.
        if (index == 0) r.HireReadyMs = r.HireQueue.Count > 0 ? TimeMs + AltarJobSeconds(player, 0) * 1000 : 0;
        return null;
    }

    /// <summary>Work through the recruitment order for one altar.</summary>
    void TickHire(int player, Realm r)
    {
        // Nothing happens until the head's timer has run out.
        if (r.HireQueue.Count == 0 || TimeMs < r.HireReadyMs) return;
        var revived = r.HireRevived.Count > 0 ? r.HireRevived[0] : null;
        // A revived loadout at the head is placed as it stands; otherwise the queued id is placed
        // as a new hero.
        bool placed = revived != null ? PlaceLoadout(player, revived) : PlaceHero(player, r.HireQueue[0]);
        // If placement fails, the head stays queued with its timer already passed, so it is tried
        // again on every later tick.
        if (!placed) return;
        r.HireQueue.RemoveAt(0);
        if (r.HireRevived.Count > 0) r.HireRevived.RemoveAt(0);
        if (r.HireWhat.Count > 0) r.HireWhat.RemoveAt(0);
        // The next entry's timer starts only once the previous hero has been placed.
        r.HireReadyMs = r.HireQueue.Count > 0 ? TimeMs + AltarJobSeconds(player, 0) * 1000 : 0;
    }
    /// <summary>
    /// Counts one finished unit against the first recruit order. For example, orders [3, 2] need
    /// three calls to drop the first order, leaving [2]. The matching head of RecruitTroops goes
    /// with it, which keeps the two lists aligned.
    /// </summary>
    static void OrderDone(Realm r)
    {
        if (r.RecruitOrders.Count == 0) return;
        var o = r.RecruitOrders; o[0]--;
        if (o[0] <= 0) { r.RecruitOrders.RemoveAt(0); if (r.RecruitTroops.Count > 0) r.RecruitTroops.RemoveAt(0); }
    }
    /// <summary>
    /// Written for each non-null realm in list order. The reader walks Realms the same way, so the
    /// realm list must already have the same null slots when read back.
    /// </summary>
    void WriteQueues(BinaryWriter w)
    {// per-realm training queues
        foreach (var r in Realms) if (r != null)
        {
            w.Write(r.BreedOrders);
            var q = r.HireQueue;
            w.Write(q.Count);
            foreach (var t in q) w.Write(t);
            w.Write(r.HireReadyMs);
            w.Write(r.RecruitOrders.Count);
            foreach (var o in r.RecruitOrders) w.Write(o);
        }
    }
    /// <summary>
    /// Appends to the realm lists, so they are expected to start empty. HireReadyMs goes through
    /// ReadTime, which takes an int for saves before 28 and a long after.
    /// </summary>
    void ReadQueues(BinaryReader rd)
    {
        foreach (var r in Realms) if (r != null)
        {
            r.BreedOrders = rd.ReadInt32();
            int n = rd.ReadInt32();
            for (int i = 0; i < n; i++) r.HireQueue.Add(rd.ReadInt32());
            r.HireReadyMs = ReadTime(rd);
            n = rd.ReadInt32();
            for (int i = 0; i < n; i++) r.RecruitOrders.Add(rd.ReadInt32());
        }
    }
    void ConvertTo24()
    {// pre-24 worlds: no breeding, and the training under way becomes one order
        foreach (var r in Realms) if (r != null)
        {
            r.BreedOrders = 0; r.BreedReadyMs = 0;
            // The order's size is Training.Count, one unit per troop in training, which OrderDone
            // then counts down one at a time.
            if (r.Training.Count > 0) r.RecruitOrders.Add(r.Training.Count);
        }
    }

    void WriteRecruits(BinaryWriter w)
    {// LOADOUTS. A revived hero's kit, a hired one's levying kind.
        foreach (var r in Realms) if (r != null)
        {
            while (r.RecruitTroops.Count < r.RecruitOrders.Count) r.RecruitTroops.Add(0);
            // The padding just above changes the live realm so that RecruitTroops has at least one
            // entry per recruit order, with missing troop kinds saved as 0.
            w.Write(r.RecruitTroops.Count);
            foreach (var t in r.RecruitTroops) w.Write(t);
            while (r.HireRevived.Count < r.HireQueue.Count) r.HireRevived.Add(null);
            // HireRevived is padded with null and HireWhat with 0 to the length of HireQueue, so
            // after saving all three lists line up by position.
            w.Write(r.HireRevived.Count);
            // Each non-null entry carries this flag and then WriteLoadout's own flag, and
            // ReadRecruits takes both in that order.
            foreach (HeroLoadout h in r.HireRevived) { w.Write(h != null); if (h != null) WriteLoadout(w, h); }
            while (r.HireWhat.Count < r.HireQueue.Count) r.HireWhat.Add(0);
            w.Write(r.HireWhat.Count);
            foreach (var k in r.HireWhat) w.Write(k);
        }
    }
    /// <summary>
    /// Reads the three lists in the order WriteRecruits wrote them, appending to each one.
    /// </summary>
    void ReadRecruits(BinaryReader rd)
    {
        foreach (var r in Realms) if (r != null)
        {
            int n = rd.ReadInt32();
            for (int i = 0; i < n; i++) r.RecruitTroops.Add(rd.ReadInt32());
            n = rd.ReadInt32();
            for (int i = 0; i < n; i++) r.HireRevived.Add(rd.ReadBoolean() ? ReadLoadout(rd) : null);
            n = rd.ReadInt32();
            for (int i = 0; i < n; i++) r.HireWhat.Add(rd.ReadInt32());
        }
    }
    /// <summary>
    /// For saves older than 31, gives every recruit order a troop kind of 0 and every hire entry a
    /// null loadout and kind 0, so the parallel lists match as WriteRecruits would leave them. It
    /// also trims JobSlots to at most JobSlotLevels.Length entries.
    /// </summary>
    void ConvertTo31()
    {
        foreach (var r in Realms) if (r != null)
        {
            foreach (var o in r.RecruitOrders) r.RecruitTroops.Add(0);
            foreach (var q in r.HireQueue) { r.HireRevived.Add(null); r.HireWhat.Add(0); }
            if (r.JobSlots.Count > JobSlotLevels.Length)
                r.JobSlots.RemoveRange(JobSlotLevels.Length, r.JobSlots.Count - JobSlotLevels.Length);
        }
    }

    /// <summary>A player's starting party: six of the hero's starting kind,
    /// and two of kind 3201 on top when that kind is 3301 or 3401.</summary>
    public static int[] StartSoldiers(int hero)
    {
        // The two extra entries come after the six, and TickRescue hands soldiers out by index, so
        // they are mustered last.
        int kind = StartKind(hero);
        var r = new List<int>();
        for (int i = 0; i < 6; i++) r.Add(kind);
        if (kind is 3301 or 3401) { r.Add(3201); r.Add(3201); }
        return r.ToArray();
    }

    /// <summary>
    /// Counts troops across every army the player owns, wherever it is, including armies that are
    /// marching or in battle.
    /// </summary>
    public int SoldiersOf(int player)
    {
        int n = 0;
        foreach (var a in Armies) if (a.Owner == player) n += a.Troops.Count;
        return n;
    }

    /// <summary>
    /// True when the realm's food is below the food price of one unit of the hero's starting kind.
    /// </summary>
    bool CantRecruit(int player, Realm r) => r.Amount(Res.Food) < RecruitCost(player, StartKind(Players[player].Hero), 1)[Res.Food];

    /// <summary>The muster, when a player has no troops and can't pay for
    /// one: every five minutes one starting troop appears, until the
    /// starting party is there.</summary>
    void TickRescue(int pi, Realm r)
    {
        var p = Players[pi];
        // Bots, wild players and players without a capital never get a muster, and any pending one
        // is cleared.
        if (p.Bot || IsWild(pi) || p.Capital < 0) { p.RescueAtMs = 0; return; }
        int have = SoldiersOf(pi); var party = StartSoldiers(p.Hero);
        // Starting a muster needs zero soldiers and too little food for one recruit. Once a muster
        // is running it goes on until the party size is reached, and it stops early if food for a
        // recruit comes in.
        bool need = p.RescueAtMs != 0 ? have < party.Length && CantRecruit(pi, r)
                                      : have == 0 && CantRecruit(pi, r);
        if (!need) { p.RescueAtMs = 0; return; }
        // The first pass only arms the timer and posts the report, so the first soldier appears
        // one RescueMs later.
        if (p.RescueAtMs == 0) { p.RescueAtMs = TimeMs + RescueMs; Reports.Add(new BattleReport
            { Cell = p.Capital, WinnerPlayer = -1, Players = new[] { pi }, Text = p.Name + " has no troops and too little food: the capital musters the starting troop, a soldier every 5 minutes" }); return; }
        if (TimeMs < p.RescueAtMs) return;
        WorldArmy g = null;
        // Prefers one of the player's armies that sits idle at the capital: not marching, not in
        // battle, and below MaxUnits.
        foreach (var a in Armies) if (a.Owner == pi && a.Cell == p.Capital && !a.Marching && a.BattleId == 0 && a.Troops.Count < MaxUnits) { g = a; break; }
        if (g == null) { int n = 0; foreach (var a in Armies) if (a.Owner == pi) n++;
                         // At the army cap with no room anywhere, this round is skipped and
                         // retried one RescueMs later.
                         if (n >= MaxArmiesOf(pi)) { p.RescueAtMs = TimeMs + RescueMs; return; }
                         g = NewArmy(p, 0, null); }
        // The soldier given is the party entry at position have, clamped to the last. With eight
        // in the party and five held, entry 5 is given.
        var def = PawnTable.Get(party[Math.Min(have, party.Length - 1)], 0);
        if (def != null) AddUnits(g, new List<PawnDef> { def });
        // The timer re-arms only while the party is still short after this soldier. With eight in
        // the party and seven held before, it goes to 0.
        p.RescueAtMs = have + 1 < party.Length ? TimeMs + RescueMs : 0;
    }
    /// <summary>
    /// Both are created on first access and shared by all worlds.
    /// </summary>
    static List<(int, int, int)> oldDrills => oldDrillsT ?? (oldDrillsT = new());
    static Dictionary<WorldArmy, int> oldMarks => oldMarksT ?? (oldMarksT = new());

    internal static int CurrentSaveVersion => SaveVersion;

    /// <summary>
    /// The inner using closes the writer, which flushes it, before ToArray runs; ToArray still
    /// works on a closed MemoryStream.
    /// </summary>
    public byte[] Save()
    {
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms)) Write(w);
        return ms.ToArray();
    }

    public static World? Load(byte[] data)
    {
        using var rd = new BinaryReader(new MemoryStream(data));
        return Read(rd);
    }

    /// <summary>
    /// The layout is positional. No field carries a tag, so the reading side must take them in
    /// exactly this order, and any added field must be matched there.
    /// </summary>
    void Write(BinaryWriter w)
    {
        // A fixed marker integer comes first, then the format version.
        w.Write(1094931031);
        w.Write(CurrentSaveVersion);
        w.Write(Map.Width); w.Write(Map.Height); w.Write(Map.Type); w.Write(Map.Level);
        w.Write(rng); w.Write(TimeMs); w.Write(StepMs); w.Write(nextArmyId); w.Write(Watcher);
        // The owner of each cell, run-length encoded by Ints.
        Ints(w, Owner);

        w.Write(Players.Count);
        foreach (var p in Players)
        {
            // A null name is saved as an empty string.
            w.Write(p.Id); w.Write(p.Name ?? ""); w.Write(p.Bot); w.Write(p.Hero);
            w.Write(p.Capital); w.Write(p.Tiles); w.Write(p.NextThinkMs); w.Write(p.NextMusterMs);
            w.Write(p.TruceUntilMs); w.Write(p.Guard); w.Write(p.Banner); w.Write(p.ExtraTroops);
            w.Write(p.Team);
            w.Write(p.Level);
            // Both per-cell rows are run-length encoded. Seen may be null, which Bytes marks with
            // -1.
            Shorts(w, p.Seeing); Bytes(w, p.Seen);
        }
        w.Write(Armies.Count);
        foreach (var a in Armies) WriteArmy(w, a);
        w.Write(nextBattleId); w.Write(BattlesFought); w.Write(GarrisonsHeld); w.Write(PlotsTakenInBattle);
        Bytes(w, cleared);

        w.Write(Battles.Count);
        foreach (var b in Battles)
        {
            w.Write(b.Id); w.Write(b.Cell); w.Write(b.StartMs);
            w.Write(b.Garrison); w.Write(b.Siege); w.Write(b.Wall); w.Write(b.Defender);
            w.Write(b.Players.Count); foreach (var p in b.Players) w.Write(p);
            b.Battle.WriteTo(w);
            w.Write(b.Sides.Count);
            // Sides are saved as positions: the inner army by its index in the battle's own list,
            // the outer by its index in world Armies, and -1 when an army is not found.
            foreach (var (inner, outer) in b.Sides) { w.Write(b.Battle.Armies.IndexOf(inner)); w.Write(Armies.IndexOf(outer)); }
            w.Write(b.Queue.Count);
            // Queued armies are stored the same way, as indexes into the Armies order written
            // above.
            foreach (var (arm, from) in b.Queue) { w.Write(Armies.IndexOf(arm)); w.Write(from); }
        }

        w.Write(CapitalTruceMs);

        w.Write(TowerId); w.Write(TowerLevel); w.Write(CityGuard); w.Write(CapitalsTaken);
        w.Write(FallenCapitals.Count); foreach (var f in FallenCapitals) w.Write(f);
        w.Write(PvE);
        w.Write(nextEconomyMs);
        w.Write(Realms.Count);
        foreach (var r in Realms)
        {
            // A flag per slot keeps null realms in their positions.
            w.Write(r != null);
            if (r == null) continue;
            foreach (var s in r.Stock) w.Write(s);   // the resources before the numbers that run on them
            w.Write(r.Population); w.Write(r.Happiness); w.Write(r.TaxRate); w.Write(r.HallLevel); w.Write(r.HallReadyMs);
            foreach (var v in r.Income) w.Write(v);
            foreach (var v in r.Upkeep) w.Write(v);
            w.Write(r.Housing); w.Write(r.Jobs); w.Write(r.Workers);
            w.Write(r.HappinessTarget);
            w.Write(r.HappinessWhy.Count);
            foreach (var (why, pts) in r.HappinessWhy) { w.Write(why); w.Write(pts); }
            w.Write(r.GrowMs); w.Write(r.LeaveMs);
            w.Write(r.Training.Count); foreach (var v in r.Training) w.Write(v);
            w.Write(r.TrainReadyMs);
            w.Write(r.Starving);
            w.Write(r.Era);
            w.Write(r.Techs); w.Write(r.Researching); w.Write(r.ResearchReadyMs);
            w.Write(r.Launched);
            // Armoury keys are sorted, so the same contents always give the same bytes.
            var kinds = new List<int>(r.Armoury.Keys); kinds.Sort();
            w.Write(kinds.Count);
            foreach (var k in kinds) { w.Write(k); w.Write(r.Armoury[k]); }
            w.Write(r.Forging.Count);
            foreach (var v in r.Forging) w.Write(v);
            w.Write(r.ForgeReadyMs);
            w.Write(0);
            w.Write(r.Horses);
            w.Write(r.BreedReadyMs);
        }

        w.Write(Buildings != null);
        if (Buildings != null)
        {
            // Only buildings listed in buildingCells are saved, in that list's order, each looked
            // up in Buildings by its id.
            w.Write(buildingCells.Count);
            foreach (var id in buildingCells)
            {
                var b = Buildings[id];
                w.Write(id); w.Write(b.Type); w.Write(b.Level); w.Write(b.ReadyMs);w.Write(b.Staff);
            }
        }
        Bytes(w, Zones);
        w.Write(StoryGarrisons.Count);
        // Each garrison is written as its key followed by its pawn list.
        foreach (var kv in StoryGarrisons) { w.Write(kv.Key); Defs(w, kv.Value); }
        w.Write(Threats); w.Write(ThreatFirstMs); w.Write(ThreatEveryMs);
        w.Write(MaxCamps); w.Write(FirstRaidMs); w.Write(RaidEveryMs);
        w.Write(nextCampId);
        w.Write(wilds);
        IntMap(w,campsBeaten);
        TimeMap(w,nextThreatMs);
        TimeMap(w,lastRaidMs);
        w.Write(Camps.Count);
        foreach (var t in Camps)
        {
            w.Write(t.Id); w.Write(t.Cell); w.Write(t.Kind); w.Write(t.Target); w.Write(t.Level); w.Write(t.Ship);
            w.Write(t.Captives);
            foreach (var v in t.Loot) w.Write(v);
            // The raiding army is stored as its index in Armies, or -1 when there is none.
            Defs(w, t.Band); w.Write(t.NextRaidMs); w.Write(t.Raid != null ? Armies.IndexOf(t.Raid) : -1); w.Write(t.RaidTarget);
        }

        w.Write(designs != null);
        if (designs != null)
        {
            w.Write(designs.Entries.Count);
            foreach (var e in designs.Entries)
            {
                w.Write(e.Id); w.Write(e.Land); w.Write(e.Level); w.Write(e.Weight); w.Write(e.Special);
                w.Write(e.Plan.Radius);
                w.Write(e.Plan.Cells.Count);
                // Each plan cell is written as its two hex coordinates and its rule.
                foreach (var (h, rule) in e.Plan.Cells) { w.Write(h.Q); w.Write(h.R); w.Write(rule); }
                w.Write(e.Plan.Defenders.Count);
                foreach (var (k, n, gid) in e.Plan.Defenders) { w.Write(k); w.Write(n); w.Write(gid); }
            }
            IntMap(w, designs.Painted);
        }

        // The story's places, in text rows.
        w.Write(StoryPlaces.Count);
        var pk = new List<string>(StoryPlaces.Keys);
        pk.Sort(StringComparer.Ordinal);    // equal maps, equal bytes
        foreach (var k in pk) { w.Write(k); w.Write(StoryPlaces[k]); }
        // The weather, each storm on the way or still crossing.
        w.Write(WeatherOn); w.Write(weatherRng); w.Write(nextFrontId); w.Write(nextWeatherMs);
        w.Write(windX); w.Write(windY); w.Write(nextWindMs);
        w.Write(Fronts.Count);
        foreach (var fr in Fronts)
        {
            // Kind and Level are narrowed to one byte each.
            w.Write(fr.Id); w.Write((byte)fr.Kind); w.Write(fr.X); w.Write(fr.Y); w.Write(fr.Vx); w.Write(fr.Vy);
            w.Write(fr.Radius); w.Write(fr.StartMs); w.Write(fr.EndMs); w.Write((byte)fr.Level); w.Write(fr.Rising); w.Write(fr.NextMs);
            w.Write(fr.DriftX); w.Write(fr.DriftY);
        }
        w.Write(nextFormMs);
        // The wind itself and the targets it is sliding toward.
        w.Write(WindDir); w.Write(WindSpeed); w.Write(windDirTarget); w.Write(windSpeedTarget);
        WritePolicies(w);
        WriteTrade(w);
        FormationZones.Write(w);
        WriteArms(w);
        WriteRings(w);
        // These per-battle fields go in a second pass over Battles, in the same order as the
        // first, so they pair with the battles by position.
        foreach (var b in Battles) { w.Write(b.WallEdge); w.Write(b.Gate); }
        WriteV14(w);
        WriteHeroes(w);
        WriteSeconds(w);
        WriteJobs(w);
        WriteClinic(w);
        WriteShapes(w);
        WriteBuildQueue(w);
        // One StartHero per player, in the order Players was written.
        foreach (var p in Players) w.Write(p.StartHero);
        WriteQueues(w);
        WriteSmith(w);
        WriteDrill(w);
        WriteGear(w);
        w.Write(nextBotDrillMs);
        WriteLand(w);
        WriteRecruits(w);
        WriteForge(w);
        // A closing marker ends the stream.
        w.Write(1162757153);
    }

    /// <summary>
    /// Fields are positional, like Write's, and the hero loadout carries its own null flag.
    /// </summary>
    void WriteArmy(BinaryWriter w, WorldArmy a)
    {
        w.Write(a.Id); w.Write(a.Owner); w.Write(a.Cell);
        w.Write(a.Path.Count); foreach (var c in a.Path) w.Write(c);
        w.Write(a.StepStartMs); w.Write(a.StepMs); w.Write(a.Target);
        Defs(w, a.Troops);
        WriteLoadout(w, a.Hero);
        IntArray(w, a.Priority);
        w.Write(a.BattleId);
        w.Write(a.Posted);
        w.Write(a.Goal);
        w.Write(a.Formation);
        Bytes(w, a.Slots);
        w.Write(0);
        ExclusiveGear.Write(w, a.Exclusive);
        // Places is written as -1 when null; otherwise its length comes first, then its values.
        w.Write(a.Places != null ? a.Places.Length : -1);
        if (a.Places != null) foreach (var p in a.Places) w.Write(p);
        w.Write(a.MarchFrom); w.Write(a.MarchStartMs); w.Write(a.FixedStepMs); w.Write(a.Returning);
    }

    /// <summary>A hero as levied and equipped: three gear slots, an active
    /// ability, the passive abilities, the plan and the expertise.</summary>
    internal static void WriteLoadout(BinaryWriter w, HeroLoadout? h)
    {
        w.Write(h != null);
        if (h == null) return;
        w.Write(h.HeroId); w.Write(h.PortraitId);
        w.Write(h.Active); IntArray(w, h.Passives); IntArray(w, h.Plan);
        w.Write(h.Weapon); w.Write(h.Armour); w.Write(h.Trinket);
        IntArray(w, h.Expertise);
        w.Write(h.Xp); w.Write(h.Tier); w.Write(h.Job);
    }

    internal static HeroLoadout ReadLoadout(BinaryReader r)
    {
        // A false flag means no loadout, and null is returned.
        if (!r.ReadBoolean()) return null!;
        var h = new HeroLoadout
        {
            HeroId = r.ReadInt32(),
            PortraitId = r.ReadInt32(),
            Active = r.ReadInt32(), Passives = ReadIntArray(r), Plan = ReadIntArray(r),
            Weapon = r.ReadInt32(), Armour = r.ReadInt32(), Trinket = r.ReadInt32(),
            Expertise = ReadIntArray(r),
            Xp = r.ReadInt32(), Tier = r.ReadInt32(),
        };
        // Job exists only from version 19 on; older loadouts keep the default.
        if (readVersion >= 19) h.Job = r.ReadInt32();
        return h;
    }

    internal static void WriteDef(BinaryWriter w, PawnDef? d)
    {
        w.Write(d != null);
        if (d == null) return;
        w.Write(d.Id); w.Write(d.Level); w.Write(d.Name ?? ""); w.Write(d.Type);
        w.Write(d.Velocity); w.Write(d.AttackSpeed); w.Write(d.Hp); w.Write(d.Attack);
        w.Write(d.Range); w.Write(d.SwingMs); w.Write(d.HitMs);
        w.Write(d.BulletSpeed); w.Write(d.BulletId);
        IntArray(w, d.AttackRestrain); IntArray(w, d.DefenseRestrain);
        w.Write(d.Mounted);
    }

    /// <summary>
    /// Rebuilds one pawn kind, preferring the table's current definition when the saved stats still
    /// match it.
    /// </summary>
    internal static PawnDef ReadDef(BinaryReader r)
    {
        if (!r.ReadBoolean()) return null!;
        int id = r.ReadInt32(); int level = r.ReadInt32();
        // Saves before 18 held levels on an older scale for the ids Jobs.NewScale selects, and
        // Jobs.FromOld maps those levels over.
        if (readVersion < 18 && Jobs.NewScale(id)) level = Jobs.FromOld(id, level);
        string? name = r.ReadString(); int type = r.ReadInt32(); int velocity = r.ReadInt32();
        int attackSpeed = r.ReadInt32(); int hp = r.ReadInt32(); int attack = r.ReadInt32();
        int range = r.ReadInt32(); int swing = r.ReadInt32(); int hit = r.ReadInt32();
        int bulletSpeed = r.ReadInt32(); int bulletId = r.ReadInt32();
        int[]? attackRestrain = ReadIntArray(r); int[]? defenseRestrain = ReadIntArray(r);
        // a kind saved before the mounted field existed is read as on foot
        bool mounted = readVersion >= 7 && r.ReadBoolean();
        // Before the field existed, a kind of type 1 to 5 that the table
        // knows is taken from the table as it is now.
        if (readVersion < 7 && type >= 1 && type <= 5
            && PawnTable.Get(id, level) != null) return PawnTable.Get(id, level)!;
        var known = PawnTable.Get(id, level, mounted);
        // Only name, hp, attack, velocity, swing, range and type are compared. Attack speed, hit
        // time, bullet fields and restrain arrays are not, so on a match the table's values are
        // used for those as well.
        if (known != null && known.Name == (name ?? "") && known.Hp == hp && known.Attack == attack
            && known.Velocity == velocity && known.SwingMs == swing && known.Range == range
            && known.Type == type)
            return known;  // the kind's current stats, unless they changed since it was bred
        // A kind that no longer matches is rebuilt from the saved stats, with null restrain arrays
        // replaced by empty ones.
        return new PawnDef(id, level, name ?? "", type, velocity, attackSpeed, hp, attack, range, swing, hit, bulletSpeed, bulletId,
            attackRestrain ?? new int[0], defenseRestrain ?? new int[0], mounted);
    }

    static void Defs(BinaryWriter w, List<PawnDef> list)
    {
        w.Write(list.Count);
        foreach (var d in list) WriteDef(w, d);
    }

    static List<PawnDef> ReadDefs(BinaryReader r)
    {
        int n = r.ReadInt32();
        // Each def takes at least one byte, its null flag, so the count is checked against the
        // bytes left at one per entry.
        CheckCount(r, n, 1);
        var list = new List<PawnDef>(n);
        for (int i = 0; i < n; i++) list.Add(ReadDef(r));
        return list;
    }

    internal static void IntArray(BinaryWriter w, int[]? a)
    {
        // -1 marks a null array, so null and empty stay distinct.
        w.Write(a != null ? a.Length : -1);
        if (a != null) foreach (var v in a) w.Write(v);
    }

    internal static int[] ReadIntArray(BinaryReader r)
    {
        int n = r.ReadInt32();
        if (n < 0) return null!;
        // Four bytes per element. With 30 bytes left, a count of 10 throws, because 30 / 4 is 7.
        CheckCount(r, n, sizeof(int));
        var a = new int[n];
        for (int i = 0; i < n; i++) a[i] = r.ReadInt32();
        return a;
    }

    /// <summary>A count read from the stream must fit in the bytes that are left.</summary>
    private static void CheckCount(BinaryReader r, long count, int size)
    {
        if (count < 0) throw new InvalidDataException("negative count in world data");
        var s = r.BaseStream;
        // The check applies only to seekable streams, and the division rounds down. The reader
        // built by Load sits on a MemoryStream, which is seekable.
        if (s.CanSeek && count > (s.Length - s.Position) / size)
            throw new InvalidDataException("count runs past the end of the world data");
    }

    /// <summary>A run must be at least one long and end within the row.</summary>
    private static void CheckRun(int run, int done, int len)
    {
        // With len 8 and 6 already filled, a run of 3 throws because only 2 places remain. A run
        // of 0 is rejected too, since it would leave the reader loops stuck at the same position.
        if (run < 1 || run > len - done) throw new InvalidDataException("bad run length in world data");
    }
    // Saves before version 28 kept times as ints.
    internal static long ReadTime(BinaryReader r) => readVersion < 28 ? r.ReadInt32() : r.ReadInt64();
    static void TimeMap(BinaryWriter w, Dictionary<int, long> m)
    {// deterministic bytes whatever the insertion order
        var keys = new List<int>(m.Keys); keys.Sort();
        w.Write(keys.Count);
        foreach (var k in keys) { w.Write(k); w.Write(m[k]); }
    }
    static void ReadTimeMap(BinaryReader r, Dictionary<int, long> m)
    {
        int n = r.ReadInt32();
        // Entries are set by key, so a repeated key keeps its last value, and the map is not
        // cleared first.
        for (int i = 0; i < n; i++) { int k = r.ReadInt32(); m[k] = ReadTime(r); }
    }

    static void IntMap(BinaryWriter w, Dictionary<int, int> m)
    {// deterministic bytes whatever the insertion order
        var keys = new List<int>(m.Keys); keys.Sort();
        w.Write(keys.Count);
        foreach (var k in keys) { w.Write(k); w.Write(m[k]); }
    }
    static void ReadIntMap(BinaryReader r, Dictionary<int, int> m)
    {
        // Cleared first, so the map ends up holding only what the stream carries.
        m.Clear();
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++) { int k = r.ReadInt32(); m[k] = r.ReadInt32(); }
    }
    static void Ints(BinaryWriter w, int[] a)
    {// Runs of one value are written as their length and the value
        w.Write(a.Length);
        // For example, [5, 5, 5, 0] writes the length 4, then run (3, 5), then run (1, 0).
        for (int i = 0; i < a.Length;)
        {
            int j = i;
            while (j < a.Length && a[j] == a[i] && j - i < int.MaxValue) j++;
            w.Write(j - i); w.Write(a[i]);
            i = j;
        }
    }
    static void ReadInts(BinaryReader r, int[] into)
    {
        int len = r.ReadInt32();
        // A row may be shorter than the target array; elements past len keep their previous
        // values.
        if (len > into.Length) throw new InvalidDataException("row longer than its array in world data");
        for (int i = 0; i < len;)
        {
            int run = r.ReadInt32(); int v = r.ReadInt32();
            CheckRun(run, i, len);
            for (int k = 0; k < run; k++) into[i++] = v;
        }
    }
    static void Shorts(BinaryWriter w, short[] a)
    {// Runs of one value are written as their length and the value
        w.Write(a.Length);
        for (int i = 0; i < a.Length;)
        {
            int j = i;
            while (j < a.Length && a[j] == a[i]) j++;
            w.Write(j - i); w.Write(a[i]);
            i = j;
        }
    }
    /// <summary>
    /// Same scheme as ReadInts, but each run is an int length followed by a two-byte value.
    /// </summary>
    static void ReadShorts(BinaryReader r, short[] into)
    {
        int len = r.ReadInt32();
        if (len > into.Length) throw new InvalidDataException("row longer than its array in world data");
        for (int i = 0; i < len;)
        {
            int run = r.ReadInt32(); short v = r.ReadInt16();
            CheckRun(run, i, len);
            for (int k = 0; k < run; k++) into[i++] = v;
        }
    }
    /// <summary>
    /// Null is written as length -1 with no runs; otherwise each run is an int length then one
    /// byte.
    /// </summary>
    static void Bytes(BinaryWriter w, byte[]? a)
    {// Runs of one value are written as their length and the value
        w.Write(a != null ? a.Length : -1);
        if (a == null) return;
        for (int i = 0; i < a.Length;)
        {
            int j = i;
            while (j < a.Length && a[j] == a[i]) j++;
            w.Write(j - i); w.Write(a[i]);
            i = j;
        }
    }
    static byte[] ReadBytes(BinaryReader r)
    {
        int len = r.ReadInt32();
        // A negative length stands for a null array, matching Bytes.
        if (len < 0) return null!;
        var a = new byte[len];
        for (int i = 0; i < len;)
        {
            int run = r.ReadInt32(); byte v = r.ReadByte();
            CheckRun(run, i, len);
            for (int k = 0; k < run; k++) a[i++] = v;
        }
        return a;
    }
}
