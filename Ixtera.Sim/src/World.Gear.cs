using System;
using System.Collections.Generic;
using System.IO;

namespace Ixtera.Sim;
public sealed partial class World
{
    /// <summary>Pads or trims a gear list to its troops: three slots each. Null when all empty.</summary>
    static void FitGear(WorldArmy a) {
        // A null list stands for a troop with no gear. Callers create the list before they write
        // to it.
        if (a.Gear == null) return;
        while (a.Gear.Count < a.Troops.Count * 3) a.Gear.Add(0);
        if (a.Gear.Count > a.Troops.Count * 3) a.Gear.RemoveRange(a.Troops.Count * 3, a.Gear.Count - a.Troops.Count * 3);
        // An all-empty list goes back to null, the same form ReadGear gives an empty saved array.
        if (!a.Gear.Exists(k => k != 0)) a.Gear = null;
    }
    /// <summary>Whether an item fits this unit: never a machine; an item of no line fits all, else it must be of the unit's line.</summary>
    public static bool GearFits(PawnDef unit, int id) {
        var g = GearTable.Get(id);
        if (g == null || unit == null || unit.Type == PawnType.Machine || unit.Type == PawnType.Hero) return false;
        return g.Line == 0
            || Jobs.BasicOf(unit.Id) == g.Line
            || BasicOfType(unit.Type) == g.Line;
    }
    /// <summary>Returns an item to the armoury; nothing and free weapons go nowhere.</summary>
    static void Give(Realm r, int kind) {
        if (kind == 0 || FreeWeapon(kind)) return;
        r.Armoury.TryGetValue(kind, out var n);
        r.Armoury[kind] = n + 1;
    }
    public string? EquipThird(int player, int armyId, int unit, int kind) {
        var a = ArmyOf(player, armyId); var r = RealmOf(player);
        if (a == null || r == null) return "not your troop";
        if (!OnOwnLand(a)) return "weapons are changed on your own land, out of battle";
        if (unit < 0 || unit >= a.Troops.Count) return "no such unit";
        int old = ThirdOf(a, unit);
        if (kind != 0) {
            if (WeaponSlots(player) < 2) return "a second weapon slot opens at Blacksmith level 8";
            if (CarrierOf(a) == unit) return "it carries the exclusive weapon in both hands";
            if (kind == old) return "it carries that already";
            if (!SecondFits(a.Troops[unit], kind)) return "a weapon of its own line (a Ranger or Mage may take a Barbarian's or Knight's)";
            if (!FreeWeapon(kind) && InStore(player, kind) <= 0) return "none in the armoury: forge one at the Blacksmith";
            // Free weapons are never counted in the armoury, so they are neither taken out here
            // nor returned by Give.
            if (!FreeWeapon(kind)) r.Armoury[kind]--;
        }
        else if (old == 0) return "its second slot is empty";
        // The old weapon goes back after the new one is taken. When the slot is only emptied, this
        // is all that happens besides clearing the entry.
        Give(r, old);
        a.Third ??= new List<int>();
        while (a.Third.Count < a.Troops.Count) a.Third.Add(0);
        a.Third[unit] = kind;
        FitThird(a);
        return null;
    }
    public string? EquipGear(int player, int armyId, int unit, int slot, int id) {
        var a = ArmyOf(player, armyId);var r = RealmOf(player);
        if (a == null || r == null) return "not your troop";
        if (!OnOwnLand(a)) return "gear is changed on your own land, out of battle";
        if (unit < 0 || unit >= a.Troops.Count) return "no such unit";
        if (slot < 1 || slot > 2) return "no such slot: Weapon 1 or Weapon 2";
        int old = GearOf(a, unit, slot);
        if (id != 0) {
            if (!Items.IsPiece(id)) return "not a piece the Blacksmith forges";
            var t = a.Troops[unit];
            if (t.Type == PawnType.Machine || t.Type == PawnType.Hero) return "machines carry no pieces";
            if (slot == 2 && WeaponSlots(player) < 2) return "Weapon 2 opens at Blacksmith level 8";
            if (CarrierOf(a) == unit) return "it carries the exclusive weapon, which fights alone";
            if (id == old) return "it carries that already";
            if (InStore(player, id) <= 0) return "none in the armoury: forge one at the Blacksmith";
            // The armoury only loses the piece after every check has passed, so a refusal costs
            // nothing.
            r.Armoury[id]--;
        }
        else if (old == 0) return "nothing to take off";
        Give(r, old);
        a.Gear ??= new List<int>();
        while (a.Gear.Count < a.Troops.Count * 3) a.Gear.Add(0);
        // Slot 1 is index unit * 3 and slot 2 is unit * 3 + 1. The third entry of each triple is
        // not set here.
        a.Gear[unit * 3 + slot - 1] = id;
        FitGear(a);
        return null;
    }
    /// <summary>Puts an exclusive weapon on a unit (from the store) or takes one off (back to it). A negative index takes off, a negative unit finds one that fits.</summary>
    public string? WearExclusive(int player, int armyId, int index, int unit) {
        var a = ArmyOf(player, armyId);var r = RealmOf(player);
        if (a == null || r == null) return "not your troop";
        if (!OnOwnLand(a)) return "weapons are changed on your own land, out of battle";
        if (index < 0) {
            if (a.Exclusive == null || !a.ExclusiveForged) return "the troop carries none of your Blacksmith's";
            r.ExclusiveStore.Add(a.Exclusive);
            a.Exclusive = null;a.ExclusiveForged = false;a.ExclusiveUnit = -1;
            return null;
        }
        if (index >= r.ExclusiveStore.Count) return "no such weapon in the store";
        var want = r.ExclusiveStore[index];
        // With no unit given, the first unit that fits is chosen. If none fits, FindIndex gives -1
        // and the check below reports who can carry the weapon.
        if (unit < 0) unit = a.Troops.FindIndex(d => Exclusives.Fits(want.Id, d.Id));
        if (unit < 0 || unit >= a.Troops.Count || !Exclusives.Fits(want.Id, a.Troops[unit].Id))
            return !Jobs.IsBasic(want.Id) ? $"only a {PawnTable.Get(want.Id, 1)?.Name} can carry it"
                : $"only a unit of the {PawnTable.Get(want.Id, 0)?.Name} line can carry it";
        // The old forged weapon goes to the end of the store before the RemoveAt. Adding at the
        // end leaves index still pointing at the chosen weapon. A weapon not forged here is simply
        // replaced and is not stored.
        if (a.Exclusive != null && a.ExclusiveForged) r.ExclusiveStore.Add(a.Exclusive);
        r.ExclusiveStore.RemoveAt(index);
        a.Exclusive = want;a.ExclusiveForged = true;a.ExclusiveUnit = unit;
        // The carrier fights with the exclusive weapon alone, so its second weapon and pieces are
        // taken off. Equipping them later is refused while it carries this weapon.
        ClearSecond(a, unit); ClearThird(a, unit);
        return null;
    }
    /// <summary>Moves one unit's second weapon and gear from one troop to another (a join), so the kit isn't orphaned at an index it no longer has.</summary>
    static void MoveGear(WorldArmy from, int unit, WorldArmy to) {
        int w = ThirdOf(from, unit);
        if (from.Third != null && unit < from.Third.Count) { from.Third.RemoveAt(unit); FitThird(from); }
        if (w != 0 || to.Third != null) {
            to.Third ??= new List<int>();
            while (to.Third.Count < to.Troops.Count - 1) to.Third.Add(0);
            to.Third.Add(w);
            FitThird(to);
        }
        var g = GearsOf(from, unit);
        if (from.Gear != null && unit * 3 + 2 < from.Gear.Count) {
            // This drops the unit's whole triple so every later unit keeps its kit. Without it,
            // the kits would slide one unit off.
            from.Gear.RemoveRange(unit * 3, 3);
            FitGear(from);
        }
        if (g != null || to.Gear != null) {
            to.Gear ??= new List<int>();
            while (to.Gear.Count < (to.Troops.Count - 1) * 3) to.Gear.Add(0);
            // A unit with no gear still takes an empty triple, which keeps the target aligned at
            // three entries per unit.
            to.Gear.AddRange(g ?? new int[3]);
            FitGear(to);
        }
    }
    /// <summary>Hands a field's second weapons and gear over, so a battle (bots too) fights with what was dressed.</summary>
    static void CarryGear(Army army, WorldArmy a) {
        for (int i = 0; i < a.Troops.Count; i++) {
            int t = ThirdOf(a, i);
            if (t != 0) (army.Thirds ??= new()).Add((a.Troops[i], t));
            var slots = GearsOf(a, i);
            if (slots != null) (army.Gears ??= new()).Add((a.Troops[i], slots));
        }
    }
    /// <summary>A unit as it fights: its gear's stat lines on top, in the same kind.</summary>
    public static PawnDef WithGear(PawnDef d, int[]? gear) {
        if (gear == null || d == null) return d;
        var horse = HorseQ(gear);
        // The horse is applied first, so the percentage lines below scale the mounted values
        // rather than the bare ones.
        if (horse != 0) d = WithHorse(d, horse);
        // haste is attack speed in tenths of a percent (shortens the gap between swings)
        int hp = 0, speed = 0, atk = 0, flatHp = 0, haste = 0;
        foreach (int id in gear) {
            if (Items.IsPiece(id)) {
                foreach (var (st, v) in Items.StatsOf(id)) switch (st) {
                        case Items.Stat.Atk: atk += v; break;
                        case Items.Stat.Hp: flatHp += v; break;
                        case Items.Stat.HpPct: hp += v; break;
                        case Items.Stat.Speed: speed += v; break;
                        case Items.Stat.AttackSpeed: haste += v; break;
                    }
                continue;
            }
            var s = GearTable.Get(id);
            if (s == null) continue;
            if (s.Slot == 1) hp += s.Value;
            if (s.Slot == 3) speed += s.Value;
        }
        // With no stat at all, the same def comes back, so no copy is made for a unit without
        // gear.
        if (hp == 0 && speed == 0 && atk == 0 && flatHp == 0 && haste == 0) return d;
        // Haste shortens the timings by 1000 / (1000 + haste). A 1000 ms swing with haste 250
        // becomes 1000 * 1000 / 1250 = 800 ms. The floor of 1 keeps a timing from reaching zero,
        // and zero or negative haste leaves the timings as they are.
        var swing = haste > 0 ? Math.Max(1, d.SwingMs * 1000 / (1000 + haste)) : d.SwingMs;
        var hit = haste > 0 ? Math.Max(1, d.HitMs * 1000 / (1000 + haste)) : d.HitMs;
        // Percentage lines are in tenths of a percent, and the flat HP is added after scaling. Hp
        // 1000 with hp 200 and flatHp 50 gives 1000 * 1200 / 1000 + 50 = 1250. Speed 100 raises
        // the velocity by 10%.
        return new PawnDef(d.Id, d.Level, d.Name, d.Type,
            d.Velocity * (1000 + speed) / 1000, d.AttackSpeed,
            d.Hp * (1000 + hp) / 1000 + flatHp, d.Attack + atk,
            d.Range, swing, hit, d.BulletSpeed, d.BulletId,
            d.AttackRestrain, d.DefenseRestrain, d.Mounted);
    }
    /// <summary>Folds one stat line of a piece into the mods: attack onto Bonus, damage taken onto Guard and dodge onto Dodge, the last two for defence only. Lines that are no combat mods are dropped.</summary>
    public static void AddPieceStat(WeaponMods m, Items.Stat s, int v, bool defence = true) {
        switch (s) {
        case Items.Stat.Attack: m.Bonus += v; break;
        case Items.Stat.CritChance: m.Crit += v; break;
        case Items.Stat.CritDamage: m.CritMul += v; break;
        case Items.Stat.Lifesteal: m.Lifesteal += v; break;
        // A stun line always lasts at least a second, whatever the other lines set.
        case Items.Stat.StunChance: m.StunChance += v; m.StunMs = Math.Max(m.StunMs, 1000); break;
        case Items.Stat.SplashDamage: m.Splash += v; break;
        case Items.Stat.SkillDamage: m.SkillDamage += v; break;
        case Items.Stat.HealingReceived: m.HealingReceived += v; break;
        case Items.Stat.RageGain: m.RageGain += v; break;
        case Items.Stat.HitChance: m.HitChance += v; break;
        case Items.Stat.ArmourPierce: m.ArmourPierce += v; break;
        case Items.Stat.Def: m.DefFlat += v; break;
        // The defence flag leaves DamageTaken and Dodge out when the mods serve the attacker.
        // PieceMods does that by default.
        case Items.Stat.DamageTaken: if (defence) m.Guard += v; break;
        case Items.Stat.Dodge: if (defence) m.Dodge += v; break;
        }
    }
    /// <summary>The pieces' combat lines, folded: what they add to a unit's own weapon and shield. Null when there are no pieces.</summary>
    public static WeaponMods? PieceMods(int[]? gear, bool defence = false) {
        if (gear == null) return null;
        WeaponMods? m = null;
        foreach (int id in gear) {
            if (!Items.IsPiece(id)) continue;
            m ??= new WeaponMods();
            foreach (var (st, v) in Items.StatsOf(id)) AddPieceStat(m, st, v, defence);
        }
        return m;
    }
    /// <summary>A unit's defence from its gear: flat damage absorbed per hit from armour and pieces' DamageTaken lines, and the dodge chance from boots and pieces' Dodge lines.</summary>
    public static (int Absorb, int Dodge) GearDefence(int[]? gear) {
        int absorb = 0, dodge = 0;
        if (gear != null) foreach (int id in gear) {
            if (Items.IsPiece(id)) {
                foreach (var (st, v) in Items.StatsOf(id)) {
                    if (st == Items.Stat.DamageTaken) absorb += v;
                    else if (st == Items.Stat.Dodge) dodge += v;
                }
                continue;
            }
            var def = GearTable.Get(id);
            if (def == null) continue;
            // Armour absorbs Value per hit and Boots give a Value2% dodge chance (GearTable).
            if (def.Slot == 2) absorb += def.Value;
            if (def.Slot == 3) dodge += def.Value2;
        }
        return (absorb, dodge);
    }
    void WriteGear(BinaryWriter w) { foreach (var a in Armies) { w.Write(a.ExclusiveForged); IntArray(w, a.Third?.ToArray()); IntArray(w, a.Gear?.ToArray()); } }
    /// <summary>
    /// The reading order must match WriteGear exactly, one record per army in Armies order. An
    /// empty array is loaded as null, the form FitGear keeps.
    /// </summary>
    void ReadGear(BinaryReader r) { foreach (var a in Armies) { a.ExclusiveForged = r.ReadBoolean(); var t = ReadIntArray(r); a.Third = t != null && t.Length > 0 ? new List<int>(t) : null; var g = ReadIntArray(r); a.Gear = g != null && g.Length > 0 ? new List<int>(g) : null; } }
    /// <summary>Spends Books to speed the current research: each takes a minute off, no more than the time left needs.</summary>
    public string? ReadBooks(int player, int count) {
        var r = RealmOf(player); if (r == null) return "no realm"; if (r.Researching == 0) return "nothing is being researched";
        if (count < 1) return "read at least one book"; int left = (int)Math.Max(0L, r.ResearchReadyMs - TimeMs); if (left <= 0) return "the research is done";
        // The count is cut to the minutes still needed, rounded up. With 90,001 ms left, (90001 +
        // 59999) / 60000 = 2 Books, so no Book is spent on time that is already gone.
        count = Math.Min(count, (left + 60000 - 1) / 60000); if (r.Amount(Res.Books) < count) return $"needs {count} Books";
        // Stock is kept at 1000 per Book, so count Books come off as count * 1000. The ready time
        // never falls below now, so a partial last minute finishes the research at once.
        r.Stock[Res.Books] -= count * 1000L; r.ResearchReadyMs = Math.Max(TimeMs, r.ResearchReadyMs - count * 60 * 1000);
        return null;
    }
    /// <summary>A realm with wool in stock and people wears some, one per fifty people and at least one, and gives 5; otherwise 0.</summary>
    int WoolWorn(Realm r) {
        if (r.Stock[Res.Wool] <= 0L || r.Population <= 0) return 0;
        r.Upkeep[Res.Wool] += Math.Max(1, r.Population / 50);
        return 5;
    }
    /// <summary>A main hall's city stage: 1 up to level 3, 2 up to 6, 3 up to 9, 4 from level 10.</summary>
    public static int StageOf(int hallLevel) => hallLevel > 3 ? (hallLevel > 6 ? (hallLevel > 9 ? 4 : 3) : 2) : 1;
    /// <summary>The first hall level of a city stage: 1, 4, 7 or 10.</summary>
    public static int FirstLevelOf(int stage) => stage switch { <= 1 => 1, 2 => 4, 3 => 7, _ => 10 };
    /// <summary>A player's city stage, by their hall level.</summary>
    public int HallStageOf(int player) => StageOf(RealmOf(player)?.HallLevel ?? 1);
    /// <summary>Old records kept a hall's stage (1 to 4); it becomes the stage's first level.</summary>
    static int LevelFromStage(int old) => FirstLevelOf(Math.Max(1, Math.Min(4, old)));
    /// <summary>Whether a cell is a capital whose main hall stands at level 10 or more: the big castle.</summary>
    public bool BigCastle(int capital) => capital >= 0 && Buildings != null && Buildings[capital].Type == Hall && Buildings[capital].Level >= CastleLevel && IsCapital(capital);
    /// <summary>Whether a cell lies beside its owner's big castle.</summary>
    public bool CastleGround(int cell) => cell >= 0 && Owner[cell] >= 0 && Players[Owner[cell]].Capital is var c && c >= 0 && c != cell && Map.Distance(c, cell) == 1 && BigCastle(c);
    /// <summary>The cells round a player's capital that hold a building.</summary>
    public List<int> CastleClears(int player) { var list = new List<int>(); int cap = player >= 0 && player < Players.Count ? Players[player].Capital : -1; if (cap < 0 || Buildings == null) return list; for (int d = 0; d < 6; d++) { int n = Map.Neighbor(cap, d); if (n >= 0 && Buildings[n].Type != 0) list.Add(n); } return list; }
    /// <summary>What stops the big castle: a holdable cell round the capital that the player doesn't hold, or a battle beside it. Null when the castle may rise.</summary>
    string? CastleWhy(int player) { int cap = Players[player].Capital; for (int d = 0; d < 6; d++) { int n = Map.Neighbor(cap, d); if (n >= 0 && Map.Holdable(n)) { if (Owner[n] != player) return $"the castle needs the six plots round it: ({Map.Col(n)}, {Map.Row(n)}) isn't yours"; if (BattleAt(n) != null) return "there is a battle beside the capital"; } } return null; }
    /// <summary>Clears the buildings round the capital as the big castle rises.</summary>
    void RaiseCastle(int player) { foreach (int n in CastleClears(player)) SetBuilding(n, default); }
    /// <summary>A field's captain: the chosen unit, else the first on the ranks; -1 for a hero's troop or an empty one.</summary>
    public static int CaptainOf(WorldArmy a) { if (a.Hero != null) return -1; return a.Captain >= 0 && a.Captain < a.Troops.Count ? a.Captain : a.Troops.Count > 0 ? 0 : -1; }
    /// <summary>Picks the unit that leads the troop. A hero's own army keeps its hero.</summary>
    public string? SetCaptain(int player, int armyId, int unit) { var a = ArmyOf(player, armyId); if (a == null) return "not your troop"; if (a.Hero != null) return "its hero is its captain"; if (unit < 0 || unit >= a.Troops.Count) return "no such unit"; a.Captain = unit; return null; }
    /// <summary>Finds the captain again after the ranks change: the same kind and level, else the same kind, else none.</summary>
    static void KeepCaptain(WorldArmy a, PawnDef? was) { if (was == null) { a.Captain = -1; return; } a.Captain = a.Troops.FindIndex(d => d.Id == was.Id && d.Level == was.Level); if (a.Captain < 0) a.Captain = a.Troops.FindIndex(d => d.Id == was.Id); }
    /// <summary>Once a minute people drift: happy ones move into free housing, and now and then an unhappy one leaves.</summary>
    void Migrate(int pi, Realm r) {
        // This runs only on a tick that lands exactly on a whole minute. A clock that steps past
        // the minute mark skips it.
        if (TimeMs % 60000 != 0) return;
        // Above 50 happiness the chance of arrivals is happiness − 50 in a hundred: 70 happiness
        // gives 20%. Below 40 and from 30 up, the chance of one leaving is (40 − happiness) × 3:
        // 35 gives 15%. The last person never leaves.
        if (r.Happiness > 50 && !r.Starving && r.Population < r.Housing && Rand(100) < r.Happiness - 50) { int n = Math.Min(r.Housing - r.Population, Flow(r)); r.Population += n; Migrations.Add((pi, -1, n)); }
        else if (r.Happiness < 40 && r.Happiness >= 30 && r.Population > 1 && Rand(100) < (40 - r.Happiness) * 3) r.Population--;
    }
    /// <summary>How many happy people move in at once: one, and one more for each ten points of happiness above 50.</summary>
    static int Flow(Realm r) => 1 + Math.Max(0, r.Happiness - 50) / 10;
    /// <summary>Newcomers from a cell just gained: by the realm's happiness, a chance that some move in, up to the free housing and the cell's level plus one.</summary>
    void MigrantsFrom(int player, int cell) {
        var r = RealmOf(player); if (r == null || IsWild(player) || r.Population >= r.Housing) return;
        // Happiness 50 gives 30 in a hundred, and 90 gives 50. The chance is clamped to 10 through
        // 80.
        int chance = Math.Max(10, Math.Min(80, 30 + (r.Happiness - 50) / 2));                       // the contentment makes the draw, 10 to 80 in a hundred
        if (Rand(100) >= chance) return;
        int room = Math.Min(r.Housing - r.Population, 1 + Math.Max(0, (int)Map.Level[cell]));             // no more people than the housing and the land have room for
        if (room <= 0) return;
        r.Population += room; Migrations.Add((player, cell, room));
    }

    /// <summary>
    /// The captain indices are written per army in Armies order. They are only valid against the
    /// troop order saved with them.
    /// </summary>
    void WriteV14(BinaryWriter w) { foreach (var a in Armies) w.Write(a.Captain); }
    void ReadV14(BinaryReader r) { foreach (var a in Armies) a.Captain = r.ReadInt32(); }

    /// <summary>Upgrades a v13 save: refunds old wall pieces, turns the stages of main halls and realms into hall levels (1, 4, 7 or 10) and splits big troops.</summary>
    void UpgradeTo14() { RefundOldWallPieces(); if (Buildings != null) foreach (var c in new List<int>(buildingCells)) if (Buildings[c].Type == Hall) { var b = Buildings[c]; b.Level = LevelFromStage(b.Level); Buildings[c] = b; } foreach (var r in Realms) if (r != null) r.HallLevel = LevelFromStage(r.HallLevel); SplitBigTroops(); }

    // ===== heroes =====
    /// <summary>The highest level of a player's finished Altars, 0 for none.</summary>
    public int AltarLevel(int player) { int a = 0; foreach (int c in buildingCells) if (Owner[c] == player && Buildings[c].Type == Altar && Ready(c)) a = Math.Max(a, Buildings[c].Level); return a; }
    /// <summary>How many heroes a player may have on the ground and in the living at once.</summary>
    public int MaxHeroes(int player)
    {
        var pl = Players[player];
        if (pl.Bot) return 3;
        int a = BestSpecial(player, Altar);
        int cap = 0;
        // AltarForHeroes[i] is the Altar level needed for i + 1 heroes. Any Altar at all gives
        // one.
        if (a > 0) { cap = 1; for (int i = 1; i < AltarForHeroes.Length; i++) if (a >= AltarForHeroes[i]) cap = i + 1; }
        // Bots return early and always get 3, without an Altar.
        return cap + (pl.StartHero ? 1 : 0);                                                        // a campaign hero stands outside the altar's count
    }
    /// <summary>Heroes in the field, fallen, rising and queued at the Altar.</summary>
    public int HeroesOf(int player)
    {
        int n = 0;
        foreach (var a in Armies) if (a.Owner == player && a.Hero != null) n++;
        var r = RealmOf(player);
        if (r != null) n += r.FallenHeroes.Count + r.Reviving.Count + r.HireQueue.Count;
        return n;
    }
    /// <summary>The highest Altar level a hall allows: five above it, up to 20.</summary>
    public static int AltarLevelCap(int hallLevel) => Math.Min(AltarTop, hallLevel + 5);
    /// <summary>The cost of recalling a fallen hero, by their level at the fall.</summary>
    public static int[] ReviveCost(HeroLoadout h) { int l = HeroKit.LevelFor(h.Xp); return Res.Of(50 + 20 * l, 0, 0, 100 + 40 * l); }
    /// <summary>The seconds before one rises, the same way.</summary>
    public static int ReviveSeconds(HeroLoadout h) => 60 + 20 * HeroKit.LevelFor(h.Xp);
    /// <summary>The price of one Altar job (training onwards), by the level the job stands at: 40,0,0,80 at level 1 up to 400,0,0,800 at level 10.</summary>
    public static int[] TrainCost(int level) => Res.Of(40 * level, 0, 0, 80 * level);
    /// <summary>An Altar job's seconds.</summary>
    public static int TrainSeconds(int level) => 30 * level;
    /// <summary>An Altar job's seconds at the Drill Ground, for this realm: less its level's discount, then the drill policy's.</summary>
    public int HeroTrainSeconds(int player, int level) => DrillSeconds(player, TrainSeconds(level));
    /// <summary>A unit's level at the Drill Ground, by the level it reaches: the level's exercise points at a food and DrillSecondsPerXp each, and Books from level 4 (1 to level 4, 2 to 5...).</summary>
    public static int[] TrainLevelCost(int level) { var c = Res.Of(LevelPoints(level)); c[Res.Books] = Math.Max(0, level - 3); return c; }
    public int TrainLevelSeconds(int player, int level) => DrillSeconds(player, LevelPoints(level) * DrillSecondsPerXp);
    static int LevelPoints(int level) { level = Math.Max(1, Math.Min(Jobs.MaxLevel, level)); return Jobs.XpTo[level] - Jobs.XpTo[level - 1]; }
    /// <summary>Drill seconds for this realm: less its Drill Ground's discount, then the drill policy's.</summary>
    int DrillSeconds(int player, int seconds) =>
        Math.Max(1, seconds * (100 - DrillDiscount(DrillLevel(player))) / 100 * (100 - PolicyValue(player, Policies.Perseverance)) / 100);
    /// <summary>How many orders the Drill Ground's queue holds.</summary>
    public int DrillQueueMax(int player) => WorkQueueMax + PolicyValue(player, Policies.TalentsGathering);
    /// <summary>Where a unit's order (unit -1: the hero's) stands in the Drill Ground's queue, or -1.</summary>
    public int DrillOrderOf(int player, int armyId, int unit) => RealmOf(player)?.DrillQueue.FindIndex(o => o.Army == armyId && o.Unit == unit) ?? -1;
    /// <summary>Whether a troop has any order in the Drill Ground's queue: it stays home.</summary>
    public bool InDrill(int player, int armyId) => RealmOf(player)?.DrillQueue.Exists(o => o.Army == armyId) ?? false;
    /// <summary>Why a troop's hero can't be queued to train a level, or null when it can.</summary>
    public string? CanTrainHero(int player, WorldArmy? a)
    {
        var r = RealmOf(player);
        if (r == null || a == null || a.Owner != player) return "not your troop";
        if (a.Hero == null) return "that troop has no hero";
        if (DrillLevel(player) == 0) return "build a Drill Ground first";
        if (!AtHome(a)) return "heroes train at home";
        int lv = HeroKit.LevelFor(a.Hero.Xp);
        if (lv >= HeroKit.MaxLevel) return $"already the top level ({HeroKit.MaxLevel})";
        foreach (var o in r.DrillQueue) if (o.Army == a.Id && o.Unit < 0) return "the hero is in the queue already";
        int room = DrillQueueMax(player);
        if (r.DrillQueue.Count >= room) return $"the Drill Ground's queue is full ({room})";
        return Afford(r, TrainCost(lv));
    }
    /// <summary>Why a troop's unit can't be queued to train a level, or null when it can: a level-0 basic takes the job given, at level 1.</summary>
    public string? CanTrain(int player, WorldArmy? a, int unit, int job)
    {
        var r = RealmOf(player);
        if (r == null || a == null || a.Owner != player) return "not your troop";
        if (DrillLevel(player) == 0) return "build a Drill Ground first";
        if (!AtHome(a)) return "units train at home";
        if (unit < 0 || unit >= a.Troops.Count) return "no such unit";
        if (DrillOrderOf(player, a.Id, unit) >= 0) return "it is in the queue already";
        PawnDef u = a.Troops[unit];
        if (!Jobs.NewScale(u.Id) || u.Type == PawnType.Hero) return "it can't train";
        bool basic = u.Level == 0 && Jobs.IsBasic(u.Id);
        if (basic && job == 0) return "choose its job";
        if (basic && !r.Unlocked.Contains(job)) return "pick that job in a Barracks job slot first";
        if (basic && !TakesJob(u, job)) return "only a " + PawnTable.Get(Jobs.BasicOf(job), 1)?.Name + " can become a " + PawnTable.Get(job, 1)?.Name;
        if (!basic && u.Level >= MaxUnitLevel(player)) return $"level {MaxUnitLevel(player)} is the most: raise the Drill Ground";
        if (r.DrillQueue.Count >= DrillQueueMax(player)) return $"the Drill Ground's queue is full ({DrillQueueMax(player)})";
        return Afford(r, TrainLevelCost(basic ? 1 : u.Level + 1));
    }
    /// <summary>Why the Altar can't do anything just now, or null when it can.</summary>
    string? AltarWhy(int player) => AltarLevel(player) > 0 ? null : "build an Altar of Heroes first";
    /// <summary>Recalls a fallen hero into the Altar's queue, their levels kept.</summary>
    public string? Revive(int player, int index)
    {
        var r = RealmOf(player); if (r == null) return "no realm";
        var why = AltarWhy(player); if (why != null) return why;
        if (index < 0 || index >= r.FallenHeroes.Count) return "no such hero";
        // The Altar shares one queue of three between hires and revivals. The cost is checked
        // before anything is paid or removed.
        if (r.HireQueue.Count >= HireQueueMax) return "the Altar's queue is full (3)";
        var h = r.FallenHeroes[index]; var cost = ReviveCost(h); why = Afford(r, cost); if (why != null) return why;
        Pay(r, cost); r.FallenHeroes.RemoveAt(index);
        AltarAdd(player, r, h.HeroId, h, 2);
        return null;
    }
    /// <summary>Queues a drill that raises a troop's hero a level, paid up front.</summary>
    public string? TrainHero(int player, int armyId)
    {
        var r = RealmOf(player);
        var why = CanTrainHero(player, ArmyOf(player, armyId));
        if (why != null) return why;
        var a = ArmyOf(player, armyId)!;
        int lv = HeroKit.LevelFor(a.Hero!.Xp); var cost = TrainCost(lv); Pay(r!, cost);
        // Only the head of an empty queue sets the ready time. Later orders wait for the ones
        // ahead of them.
        if (r!.DrillQueue.Count == 0) r.DrillReadyMs = TimeMs + HeroTrainSeconds(player, lv) * 1000;
        r.DrillQueue.Add(new DrillOrder { Army = a.Id, Unit = -1, Kind = a.Hero.HeroId, Level = lv, Paid = cost });
        return null;
    }
    /// <summary>Queues a level of drill, paid up front, for a troop's unit (a level-0 basic takes the job given, else the first of its line picked at the Barracks, at level 1) or for each of its units that can train (unit -1); "stop" calls the unit's orders off instead (unit -1: all of the troop's, its hero's too).</summary>
    public string? Drill(int player, int armyId, int unit, int job, string? order)
    {
        var r = RealmOf(player); var a = ArmyOf(player, armyId);
        if (r == null || a == null) return "not your troop";
        int n = 0; string? why = null;
        if (order == "stop")
        {
            for (int i = r.DrillQueue.Count - 1; i >= 0; i--)
                if (r.DrillQueue[i].Army == armyId && (unit < 0 || r.DrillQueue[i].Unit == unit)) { CancelDrill(player, i); n++; }
            return n > 0 ? null : "none of them is in the queue";
        }
        for (int k = Math.Max(0, unit); k < (unit < 0 ? a.Troops.Count : unit + 1); k++)
        {
            PawnDef? u = k < a.Troops.Count ? a.Troops[k] : null;
            int pick = job != 0 || u == null ? job : r.Unlocked.Find(j => Jobs.BasicOf(j) == u.Id);
            why = CanTrain(player, a, k, pick);
            if (why != null) continue;
            bool basic = u!.Level == 0 && Jobs.IsBasic(u.Id);
            var cost = TrainLevelCost(basic ? 1 : u.Level + 1); Pay(r, cost);
            var o = new DrillOrder { Army = a.Id, Unit = k, Kind = u.Id, Level = u.Level, Job = basic ? pick : 0, Paid = cost };
            if (r.DrillQueue.Count == 0) r.DrillReadyMs = TimeMs + OrderSeconds(player, o) * 1000L;
            r.DrillQueue.Add(o); n++;
        }
        return n > 0 ? null : why;
    }
    /// <summary>An order's seconds at the Drill Ground: a hero's by the level it stands at, a unit's by the level it reaches.</summary>
    int OrderSeconds(int player, DrillOrder o) => o.Unit < 0 ? HeroTrainSeconds(player, o.Level) : TrainLevelSeconds(player, o.Level == 0 && Jobs.IsBasic(o.Kind) ? 1 : o.Level + 1);
    /// <summary>The Drill Ground's queue: the order at its head, once its time is up and its troop is at home, takes the troop's hero to the level after the one it was queued at, or gives the unit still in its place the exercise points of the level it trained for (with the job it was queued with) and settles it; the next order then starts its time.</summary>
    void TickDrill(int player, Realm r)
    {
        if (r.DrillQueue.Count == 0 || TimeMs < r.DrillReadyMs) return;
        var o = r.DrillQueue[0];
        var a = ArmyOf(player, o.Army);
        if (a != null && !AtHome(a)) return;
        r.DrillQueue.RemoveAt(0);
        if (o.Unit < 0 && a?.Hero != null) a.Hero.Xp = Math.Max(a.Hero.Xp, HeroKit.LevelXp[Math.Min(HeroKit.MaxLevel, o.Level + 1)]);
        else if (o.Unit >= 0 && a != null && o.Unit < a.Troops.Count && a.Troops[o.Unit].Id == o.Kind)
        {
            SetXp(a, o.Unit, Math.Max(XpOf(a, o.Unit), Jobs.XpTo[o.Level == 0 && Jobs.IsBasic(o.Kind) ? 1 : o.Level + 1]));
            Settle(a, o.Unit, o.Job);
        }
        if (r.DrillQueue.Count > 0) r.DrillReadyMs = TimeMs + OrderSeconds(player, r.DrillQueue[0]) * 1000L;
    }
    /// <summary>Calls off a Drill Ground order: what it paid comes back, and an order moving to the head starts its time.</summary>
    public string? CancelDrill(int player, int index)
    {
        var r = RealmOf(player);
        if (r == null || index < 0 || index >= r.DrillQueue.Count) return "no such order";
        Refund(r, r.DrillQueue[index].Paid);
        r.DrillQueue.RemoveAt(index);
        if (index == 0) r.DrillReadyMs = r.DrillQueue.Count > 0 ? TimeMs + OrderSeconds(player, r.DrillQueue[0]) * 1000L : 0;
        return null;
    }
    /// <summary>Puts a risen hero with the largest idle troop at the capital, else in a new troop. False when there is no capital or no room for another troop.</summary>
    bool PlaceLoadout(int pi, HeroLoadout h) { var p = Players[pi]; if (p.Capital < 0) return false; WorldArmy? best = null; int n = 0; foreach (var a in Armies) if (a.Owner == pi) { n++; if (a.Hero == null && a.Cell == p.Capital && !a.Marching && a.BattleId == 0 && (best == null || a.Size > best.Size)) best = a; } if (best == null && n >= MaxArmiesOf(pi)) return false; if (best != null) best.Hero = h; else NewArmy(p, 0, h); return true; }
    /// <summary>Musters heroes whose revival is done, with the largest idle troop at the capital or in a new one, and finishes hero training: a level up, to the tenth at most.</summary>
    void TickHeroes(int pi, Realm r)
    {
        // The loop runs backwards because entries are removed as it goes. A hero with no capital
        // or no room for a troop stays in the list and is tried again on a later tick.
        for (int i = r.Reviving.Count - 1; i >= 0; i--)
        {
            var (h, ready) = r.Reviving[i];
            if (TimeMs < ready) continue;
            var p = Players[pi];
            if (p.Capital >= 0)
            {
                WorldArmy? best = null; int n = 0;
                foreach (var a in Armies) if (a.Owner == pi) { n++; if (a.Hero == null && a.Cell == p.Capital && !a.Marching && a.BattleId == 0 && (best == null || a.Size > best.Size)) best = a; }
                if (best != null || n < MaxArmiesOf(pi)) { r.Reviving.RemoveAt(i); if (best != null) best.Hero = h; else NewArmy(p, 0, h); }
            }
        }
        if (r.HeroTraining.Count == 0) return;
        for (int i = r.HeroTraining.Count - 1; i >= 0; i--)
        {
            var (army, ready) = r.HeroTraining[i]; if (TimeMs < ready) continue;
            r.HeroTraining.RemoveAt(i);
            var a = Armies.Find(x => x.Id == army);
            // Xp is raised to the next level's threshold and never lowered. Level 10 is the top,
            // so LevelXp is never read beyond index 10.
            if (a?.Hero != null) { int lv = HeroKit.LevelFor(a.Hero.Xp); if (lv < HeroKit.MaxLevel) a.Hero.Xp = Math.Max(a.Hero.Xp, HeroKit.LevelXp[lv + 1]); }
        }
    }
    // ===== world start =====
    /// <summary>Banks a fallen hero in their realm for the Altar to revive; the heroes of wild kingdoms and bots are lost.</summary>
    void HeroFell(WorldArmy a) { if (a.Hero == null || IsWild(a.Owner) || Players[a.Owner].Bot) return; RealmOf(a.Owner)?.FallenHeroes.Add(a.Hero); }
    /// <summary>The kind of unit a new player's first troop is made of, by their hero.</summary>
    public static int StartKind(int hero) => hero switch
    {
        9004 => 3401,
        9003 => 3301,
        9002 => 3101,
        _ => 3201,
    };
    void StartTroop(WorldPlayer p)
    {
        var a = NewArmy(p, 0, null);
        int kind = StartKind(p.Hero);
        for (int i = 0; i < 6; i++) a.Troops.Add(PawnTable.Get(kind, 0));
        // Kinds 3301 and 3401 get two more units of 3101 or 3201, at even odds.
        if (kind == 3301 || kind == 3401)
        {
            int more = Rand(2) == 0 ? 3101 : 3201;
            for (int i = 0; i < 2; i++) a.Troops.Add(PawnTable.Get(more, 0));
        }
    }
    /// <summary>Seats every player still without a capital as a world begins: on good ground from near to far steps from the centre and at least apart steps from every capital, each with the starting troop.</summary>
    public void Seat(int near, int apart, int far)
    {
        foreach (var p in Players)
        {
            if (p.Capital >= 0 || IsWild(p.Id)) continue;
            var sites = new List<int>();
            for (int c = 0; c < Map.Count; c++)
            {
                int d = Map.Distance(c, Centre);
                if (d < near || d > far || !GoodSeat(c)) continue;
                bool clear = true;
                foreach (var q in Players) if (q.Capital >= 0 && Map.Distance(q.Capital, c) < apart) { clear = false; break; }
                if (clear) sites.Add(c);
            }
            if (sites.Count == 0) continue;
            PlaceCapital(p, sites[Rand(sites.Count)]);
            StartTroop(p);
        }
    }
    /// <summary>A commander joins the world (a new one takes the next seat): named, with the hero their soldiers follow and their banner, on fresh land with the starting troop.</summary>
    public string? JoinWorld(int player, string name, int hero, int banner)
    {
        if (player == Players.Count) AddPlayer(string.IsNullOrEmpty(name) ? "Commander" : name, false);
        if (player < 0 || player >= Players.Count) return "no such player";
        var p = Players[player];
        if (p.Capital >= 0) return "your village already stands";
        if (!string.IsNullOrEmpty(name)) p.Name = name;
        if (Heroes.Get(hero) != null) p.Hero = hero;
        p.Banner = banner;
        int cell = FreshSite(-1);
        if (cell < 0) return "no free land to start on";
        PlaceCapital(p, cell);
        StartTroop(p);
        ScheduleThreat(p.Id, TimeMs + ThreatFirstMs);
        return null;
    }
    /// <summary>Starts one player over on fresh land: their land, buildings, troops, walls, policies, scouts, trade orders and deliveries go, and a new capital is placed. Refused while they fight or are attacked.</summary>
    public string? RestartPlayer(int player, int hero)
    {
        if (player < 0 || player >= Players.Count) return "no such player";
        var p = Players[player];
        // All three refusals come before any land or troop is touched, so a refused restart leaves
        // the player as they were.
        foreach (var a in Armies) if (a.Owner == player && a.BattleId != 0) return "a troop of yours is fighting: wait for it to end";
        foreach (var b in Battles) if (b.Defender == player) return "your land is under attack: wait for the battle to end";
        int cell = FreshSite(-1);
        if (cell < 0) return "no free land to start on";
        for (int i = 0; i < Owner.Length; i++) if (Owner[i] == player)
        {
            if (Buildings != null && Buildings[i].Type != 0) SetBuilding(i, default);
            // Each held cell gives back its vision and its tile count, and is reported as an owner
            // change.
            Owner[i] = -1; p.Tiles--; AddVision(p, i, VisionLand, -1);
            OwnerChanges.Add(i);
        }
        // The owner cache is dropped after the ownership sweep so it can be rebuilt.
        ownedCache = null;
        if (p.Capital >= 0) AddVision(p, p.Capital, VisionCapital, -1);
        p.Capital = -1;
        for (int i = Armies.Count - 1; i >= 0; i--) { var a = Armies[i]; if (a.Owner == player) { AddVision(p, a.Marching && a.Path.Count > 0 ? a.Cell : a.Cell, VisionArmy, -1); Armies.RemoveAt(i); } }
        // Walls are recomputed only when a ring of theirs was actually removed.
        if (Rings.RemoveAll(r => r.Owner == player) > 0) RecomputeWalls();
        ClearPolicies(player);
        p.Scouts.Clear(); p.Scouted.Clear();
        Orders.RemoveAll(o => o.Seller == player); Transits.RemoveAll(t => t.Owner == player);
        // An unknown hero id keeps the current hero. A restarted player is no longer counted as
        // holding a campaign hero.
        p.Hero = Heroes.Get(hero) != null ? hero : p.Hero; p.StartHero = false;
        var gift = new List<string>();                                                               // the old start's gift sites go
        foreach (var k in StoryPlaces.Keys) if (k.StartsWith(player + ":gift:")) gift.Add(k);
        foreach (var k in gift) StoryPlaces.Remove(k);
        PlaceCapital(p, cell);
        ScheduleThreat(p.Id, TimeMs + ThreatFirstMs);                                   // a restart is a fresh first hour
        Reports.Add(new BattleReport { Cell = cell, WinnerPlayer = -1, Players = new[] { player }, Text = $"{p.Name} begins again" });
        return null;
    }
    // ===== persistence =====
    void WriteHeroes(BinaryWriter w)
    {
        // Each realm starts with a presence flag, so null realms keep their places on reading.
        foreach (var r in Realms) { w.Write(r != null); if (r == null) continue; w.Write(r.FallenHeroes.Count); foreach (var h in r.FallenHeroes) WriteLoadout(w, h); w.Write(r.Reviving.Count); foreach (var (h,ready) in r.Reviving) { WriteLoadout(w, h); w.Write(ready); }
            w.Write(r.HeroTraining.Count); foreach (var (army,ready) in r.HeroTraining) { w.Write(army); w.Write(ready); } }
    }
    void ReadHeroes(BinaryReader r)
    {
        for (int pi = 0; pi < Realms.Count; pi++)
        {
            // A realm is expected to exist wherever the flag was written as true.
            if (!r.ReadBoolean()) continue;
            var realm = Realms[pi];
            int n = r.ReadInt32(); for (int i = 0; i < n; i++) realm.FallenHeroes.Add(ReadLoadout(r));
            n = r.ReadInt32(); for (int i = 0; i < n; i++) realm.Reviving.Add((ReadLoadout(r), ReadTime(r)));
            n = r.ReadInt32(); for (int i = 0; i < n; i++) realm.HeroTraining.Add((r.ReadInt32(), ReadTime(r)));
        }
    }
    /// <summary>Seconds between foals at a stables level: 120 at level 1, down to 60 at level 10.</summary>
    public static int BreedSecondsAt(int level) => 120 - ((Math.Max(1, Math.Min(10, level)) - 1) * 60 * 2 + 9) / 18;
    /// <summary>The Royal Stables' cap: ten horses a level, up to 100.</summary>
    public static int StablesAt(int level) => level > 0 ? 10 * Math.Min(10, level) : 0;
};
