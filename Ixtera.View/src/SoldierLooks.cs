/*
 * Maps each sim pawn definition to what the crowd view draws: a body look, a prop for each hand
 * and an attack clip. For picks a kit by monster name, pawn id or the pawn type's default, makes a
 * rider kit for mounted pawns, then lets a LookStore design replace its props. Each stage caches
 * in a static dictionary, so one kit instance serves many pawns. The Row methods pick the idle,
 * walk, attack or death clip, using saddle clips for mounted kits, and turn elapsed time into a
 * row through the look. DrawHands places the props at the hand poses and passes them to the
 * caller's sink.
 */
using System.Collections.Generic;
using Ixtera.Sim;
using UnityEngine;

namespace Ixtera.View
{
    /// <summary>The soldier looks — one body per character class. Every look
    /// shares its pack's humanoid rig and clips, so one animator drives them
    /// all. A kit decides which weapon goes in which hand and which clip the
    /// attack plays.</summary>
    public static class SoldierLooks
    {
        public const float Scale = 0.25f;

        /// <summary>
        /// These clip names are passed to look.Get. Mounted kits use Ride in place of both Idle and
        /// Walk. For attacks they use RidePrefix plus the kit's attack name, so the saddle form of
        /// a one-handed chop is "Ride:Melee_1H_Attack_Chop".
        /// </summary>
        public const string Idle = "Idle";
        public const string Walk = "Walk";
        public const string Hit = "Hit";
        public const string Death = "Death";
        public const string Ride = "Ride";
        public const string RideHit = "RideHit";
        public const string RidePrefix = "Ride:";
        /// <summary>
        /// These attack clip names are used by the look table and the kit tables. A kit's Attack is
        /// handed to look.Get exactly as written, so changing one of these renames the clip that
        /// every kit using it asks for.
        /// </summary>
        const string Stab2H = "Melee_2H_Attack_Stab";
        const string Chop2H = "Melee_2H_Attack_Chop";
        const string Chop1H = "Melee_1H_Attack_Chop";
        const string Stab1H = "Melee_1H_Attack_Stab";
        const string DualStab = "Melee_Dualwield_Attack_Stab";
        const string DualSlice = "Melee_Dualwield_Attack_Slice";
        const string Bow = "Ranged_Bow_Release";
        const string Shoot2H = "Ranged_2H_Shoot";
        const string Magic = "Ranged_Magic_Shoot";
        const string Slam2H = "Melee_2H_Slam";

        /// <summary>
        /// Each entry describes one body, and the kit tables below refer to a body by its Name.
        /// Line entries are Adventurers-pack bodies. Skeleton entries swap in the skeleton idle,
        /// walk and death clip names. Folk entries get the full civilian clip list. Off and Big
        /// change the entry they are called on and return it, so they chain inside this
        /// initializer.
        /// </summary>
        public static readonly LookSpec[] Looks =
        {
            // Four classes with six variants each. A variant gets a recoloured
            // texture, hides an outfit piece, or has a bigger body.
            Line("Barbarian", "Barbarian", null, Chop2H, Stab2H, DualSlice, Chop1H),
            Line("Berserker", "Barbarian", "alt_A", DualSlice).Off("Barbarian_BearHat"),
            Line("Reaver", "Barbarian", "alt_B", Stab2H),
            Line("Skullcrusher", "Barbarian", "alt_C", Chop2H),
            new LookSpec { Name = "Warlord", Pack = "Adventurers", Character = "Barbarian_Large",
                Texture = "alt_A", Attacks = new[] { Slam2H }, Size = 0.85f },
            Line("Bloodreaver", "Barbarian", null, Chop1H).Off("Barbarian_BearHat"),
            Line("Knight", "Knight", null, Chop1H, Stab1H, Stab2H),
            Line("Guardian", "Knight", "alt_B", Chop1H).Big(1.1f),
            Line("Hoplite", "Knight", null, Stab1H).Off(
                "Knight_Helmet", "Knight_HelmetVisor", "Knight_Cape"),
            Line("Crusader", "Knight", "alt_C", Chop1H),
            Line("Paladin", "Knight", "alt_A", Chop1H),
            Line("Sentinel", "Knight", "alt_C", Chop1H).Off("Knight_HelmetVisor", "Knight_Cape"),
            Line("Ranger", "Ranger", null, Bow, Shoot2H),
            Line("CrossbowRanger", "Rogue", null, Shoot2H),
            Line("ToxicRanger", "Ranger", "alt_B", Bow),
            Line("Hunter", "Rogue_Hooded", null, Bow),
            Line("Sniper", "Rogue_Hooded", "alt_A", Shoot2H),
            Line("FireRanger", "Ranger", "alt_C", Bow),
            Line("Mage", "Mage", null, Magic),
            Line("Wizard", "Druid", null, Magic),
            Line("Sorcerer", "Mage", "alt_C", Magic).Off("Mage_Cape"),
            Line("Archmage", "Mage", "alt_B", Magic).Big(1.1f),
            Line("Cryomancer", "Mage", null, Magic).Off("Mage_Hat"),
            Line("Pyromancer", "Mage", "alt_A", Magic),

            // Mounted looks. "Ride" loops while the rider idles or walks.
            // "Ride:<attack>" plays an attack in the saddle.
            new LookSpec { Name = "BarbarianRider", Pack = "Adventurers",
                Character = "Barbarian", Mounted = true,
                Attacks = new[] { Chop2H, Chop1H, DualSlice, Stab2H } },
            new LookSpec { Name = "KnightRider", Pack = "Adventurers",
                Character = "Knight", Mounted = true,
                Attacks = new[] { Chop1H, Stab1H, Stab2H } },
            new LookSpec { Name = "RangerRider", Pack = "Adventurers",
                Character = "Ranger", Mounted = true,
                Attacks = new[] { Bow, Shoot2H } },
            new LookSpec { Name = "MageRider", Pack = "Adventurers",
                Character = "Mage", Mounted = true,
                Attacks = new[] { Magic } },

            // Mystery-pack soldiers, one model each.
            new LookSpec { Name = "Infantry", Pack = "Mystery S6",
                Character = "ToySoldier", Hide = new[] { "ToySoldier_WindupKey" },
                Attacks = new[] { Stab2H, Chop2H, DualStab } },
            new LookSpec { Name = "Shield", Pack = "Mystery S4",
                Character = "Paladin_with_Helmet", Attacks = new[] { Chop1H, Stab1H } },
            new LookSpec { Name = "Archer", Pack = "Mystery S6",
                Character = "Marksman", Attacks = new[] { Bow, Shoot2H } },
            new LookSpec { Name = "Rider", Pack = "Mystery S4",
                Character = "Paladin", Mounted = true,
                Attacks = new[] { Stab2H, Chop1H, Bow } },

            // Foes and the troops of later eras, one model each.
            new LookSpec { Name = "Raider", Pack = "Mystery S4",
                Character = "OrcRaider", Attacks = new[] { Chop1H, Bow } },
            new LookSpec { Name = "Assassin", Pack = "Mystery S4",
                Character = "Ninja", Attacks = new[] { DualSlice } },
            new LookSpec { Name = "Brute", Pack = "Mystery S6",
                Character = "OrcBrute", Attacks = new[] { Slam2H }, Size = 0.72f },
            new LookSpec { Name = "Necromancer", Pack = "Skeletons",
                Character = "Necromancer", Attacks = new[] { Magic } },
            new LookSpec { Name = "Modern", Pack = "Mystery S4",
                Character = "Survivalist", Attacks = new[] { Shoot2H, Stab2H } },
            new LookSpec { Name = "Spacer", Pack = "Mystery S4",
                Character = "SpaceRanger", Attacks = new[] { Shoot2H, Chop1H } },
            new LookSpec { Name = "Mech", Pack = "Mystery S5",
                Character = "CombatMech", Attacks = new[] { Chop1H },
                Size = 1.3f },
            new LookSpec { Name = "Robot", Pack = "Mystery S4",
                Character = "Robot_Two", Attacks = new[] { Magic } },

            // The undead: four skeleton classes and a golem. They use the
            // skeleton rig, whose clips have their own names.
            Skeleton("SkelMinion", "Skeleton_Minion", Chop1H),
            Skeleton("SkelWarrior", "Skeleton_Warrior", Chop1H),
            Skeleton("SkelRogue", "Skeleton_Rogue", DualSlice),
            Skeleton("SkelMage", "Skeleton_Mage", Magic),
            new LookSpec { Name = "SkelGolem", Pack = "Skeletons",
                Character = "Skeleton_Golem", Attacks = new[] { Slam2H },
                Size = 0.75f },
            // The folk: civilians. Their attack slots hold work and leisure
            // clips.
            Folk("Folk Farmer", "Mystery S6", "Farmer_A"),
            Folk("Folk Farmhand", "Mystery S6", "Farmer_B"),
            Folk("Folk Engineer", "Adventurers", "Engineer"),
            Folk("Folk Hiker", "Mystery S5", "Hiker"),
            Folk("Folk Helper", "Mystery S5", "Helper_A"),
            Folk("Folk Trader", "Mystery S6", "Hoarder"),
        };

        /// <summary>
        /// These are the civilian clip names. Folk fills every civilian look's attack slots with
        /// all eleven, in this order.
        /// </summary>
        public const string Dig = "Digging";
        public const string Chop = "Chopping";
        public const string Pick = "Pickaxing";
        public const string Hammer = "Hammering";
        public const string Saw = "Sawing";
        public const string Work = "Working_A";
        public const string Run = "Running_A";
        public const string Wave = "Waving";
        public const string Cheer = "Cheering";
        public const string Sit = "Sit_Floor_Idle";
        public const string Fish = "Fishing_Idle";

        const string FW = "Fantasy Weapons/";
        const string AP = "Adventurer Props/";
        const string SP = "Skeleton Props/";
        const string PR = "Prototype/";

        /// <summary>
        /// One body's description: its pack and character names, an optional texture, the outfit
        /// pieces to hide, a size factor, its idle, walk and death clip names, and the attack clips
        /// it carries. Its fields are public and mutable, and the entries in Looks are the only
        /// instances built here.
        /// </summary>
        public sealed class LookSpec
        {
            /// <summary>
            /// For soldier looks, Kit.Look values match Name: kit 3201 names "Knight", which is the
            /// Line entry with Character "Knight". Several looks share one Character, as the six
            /// Knight variants do.
            /// </summary>
            public string Name, Pack, Character;
            public string[] Attacks;
            /// <summary>
            /// Marks a rider body. Mounted kits come from K and RiderKit, which decide mounting on
            /// their own and do not read this flag.
            /// </summary>
            public bool Mounted;
            public string Texture;
            /// <summary>A civilian look: its attacks are work and leisure
            /// clips.</summary>
            public bool Folk;
            /// <summary>
            /// Off replaces the Hide list rather than adding to it. Both methods return the same
            /// instance, so the calls chain in the Looks initializer.
            /// </summary>
            public LookSpec Off(params string[] parts) { Hide = parts; return this; }
            public LookSpec Big(float size) { Size = size; return this; }
            // The defaults are the Adventurer pack's clip names. The skeletons
            // use their own names.
            public string[] Hide = new string[0];
            /// <summary>
            /// Relative body size, 1 by default. Entries set it through Big or directly, e.g. 1.1
            /// for Guardian and 0.72 for Brute.
            /// </summary>
            public float Size = 1f;
            public string IdleClip = "Idle_A", WalkClip = "Walking_A", DeathClip = "Death_A";
        }

        /// <summary>A civilian look. Its attack slots hold its work and leisure
        /// clips.</summary>
        static LookSpec Folk(string name, string pack, string character) => new LookSpec
        {
            Name = name, Pack = pack, Character = character, Folk = true,
            Attacks = new[] { Dig, Chop, Pick, Hammer, Saw, Work, Run, Wave, Cheer, Sit, Fish },
        };

        /// <summary>One Adventurers-pack look. Texture null = the pack's own
        /// sheet.</summary>
        static LookSpec Line(string name, string character, string texture = null,
            params string[] attacks) =>
            new LookSpec { Name = name, Pack = "Adventurers",
                Character = character, Texture = texture, Attacks = attacks };

        // The mounted look for each class type.
        static string RiderLook(int type) => type switch
        {
            PawnType.Sowar => "MageRider", PawnType.Archer => "RangerRider", PawnType.Peltast => "KnightRider", PawnType.Pikeman => "BarbarianRider",
            _ => "Rider"
        };

        /// <summary>
        /// A skeleton-rig look carries one attack and needs the skeleton idle, walk and death clip
        /// names in place of the Adventurer defaults.
        /// </summary>
        static LookSpec Skeleton(string name, string character, string attack) =>
            new LookSpec { Name = name, Pack = "Skeletons", Character = character,
                Attacks = new[] { attack },
                IdleClip = "Skeletons_Idle", WalkClip = "Skeletons_Walking",
                DeathClip = "Skeletons_Death" };

        /// <summary>
        /// What one pawn shows: a look name, a prop model path for each hand (null leaves the hand
        /// empty), the attack clip name and whether the look is a rider. Kits returned by For come
        /// from shared tables and caches, so changing a field changes it for every pawn that gets
        /// that instance.
        /// </summary>
        public sealed class Kit
        {
            public string Look, Right, Left, Attack;
            /// <summary>
            /// Makes the Row methods use Ride clips and makes attacks look up RidePrefix plus
            /// Attack.
            /// </summary>
            public bool Mounted;
        }

        /// <summary>
        /// Builds a table kit. Mounted comes from the look name: "Rider" or any name ending in
        /// "Rider", such as "KnightRider", counts as mounted. No look in ById ends that way, so
        /// every kit in that table comes out unmounted.
        /// </summary>
        static Kit K(string look, string attack, string right, string left = null) =>
            new Kit { Look = look, Attack = attack, Right = right, Left = left,
                Mounted = look == "Rider" || look.EndsWith("Rider") };

        // Vehicles: model name and scale.
        public static (string, float)? Vehicle(int id) => id switch
        {
            5501 => ("cannon_{c}_full", 0.42f),
            6501 => ("cannon_{c}_full", 0.52f),
            _ => null
        };

        /// <summary>Vehicles get no kit because the caller draws them. A
        /// monster's kit is built from its name.</summary>
        public static Kit For(PawnDef d)
        {
            // Vehicle is checked by id first, so a vehicle id never reaches the monster or table
            // lookups, whatever its type.
            if (d == null || Vehicle(d.Id).HasValue)
                return null;
            // A monster gets a kit named after the def itself. Look is d.Name, Attack is the
            // literal "Attack" and neither hand holds a prop. The kit is built on the first call
            // for that id and reused after that. Monster kits skip both mounting and designs.
            if (d.Type == PawnType.Monster)
            {
                if (!MonsterKits.TryGetValue(d.Id, out Kit k))
                    MonsterKits[d.Id] = k = new Kit { Look = d.Name, Attack = "Attack" };
                return k;
            }
            Kit kit;
            // An exact id wins. Otherwise the type's default kit is used, so an unlisted Pikeman
            // id gets kit 3101. A def that matches neither gets no kit.
            if (!ById.TryGetValue(d.Id, out kit) && !ByType.TryGetValue(d.Type, out kit))
                return null;
            // Mounting happens before the design lookup, so a mounted pawn's design is found under
            // the rider look's name. A mounted Peltast on kit 3201 is looked up as "KnightRider",
            // not "Knight".
            return Designed(d.Mounted ? RiderKit(kit, d.Type) : kit);
        }

        /// <summary>A design in LookStore that names this class replaces the
        /// kit's gear. An empty name empties that hand.</summary>
        static Kit Designed(Kit k)
        {
            // Designs are found by the kit's look name, so every kit that shares a look gets the
            // same design, such as the three Raider kits 4201, 4202 and 4204.
            LookDesign d = LookStore.Get(LookDesign.SoldierId(k.Look));
            // A design that sets neither hand leaves the kit unchanged, and nothing is cached.
            if (d == null || d.Right == null && d.Left == null)
                return k;
            // A cached copy is used only while LookStore.Version is still the version it was built
            // under. Any change to the version rebuilds the copy on the next call.
            if (designed.TryGetValue(k, out var cached) && cached.version == LookStore.Version)
                return cached.kit;
            // A null in the design keeps the kit's own prop. For example, a design with Right ""
            // and Left null on kit 3201 gives no right-hand prop and keeps the shield.
            string right = d.Right ?? k.Right, left = d.Left ?? k.Left;
            Kit kit = new Kit { Look = k.Look, Attack = k.Attack, Mounted = k.Mounted,
                Right = right == "" ? null : right, Left = left == "" ? null : left };
            // The cache is keyed by the base kit instance, so each base kit keeps at most one
            // designed copy, which is replaced when the version changes.
            designed[k] = (LookStore.Version, kit);
            return kit;
        }

        /// <summary>The mounted form of a kit: the same gear on the class's
        /// rider look, cached per kit.</summary>
        static Kit RiderKit(Kit k, int type)
        {
            // An already-mounted kit is returned unchanged rather than wrapped a second time.
            if (k.Mounted)
                return k;
            // The rider keeps the base kit's props and attack and takes RiderLook's body for the
            // type. Sowar gives MageRider, Archer gives RangerRider, Peltast gives KnightRider and
            // Pikeman gives BarbarianRider. Every other type gets the single Rider look.
            if (!riders.TryGetValue(k, out Kit rider))
                riders[k] = rider = new Kit { Look = RiderLook(type), Attack = k.Attack,
                    Right = k.Right, Left = k.Left, Mounted = true };
            return rider;
        }

        /// <summary>
        /// Kits by pawn id. Several ids share a look with different props, e.g. 4101, 4116, 4117
        /// and 4118 are all SkelMinion. ByType's defaults are these same instances, so the
        /// kit-keyed caches treat a fallback pawn and its source id alike.
        /// </summary>
        static readonly Dictionary<int, Kit> ById = new Dictionary<int, Kit>
        {
             // The Adventurer child classes, in the order the sim has them.
            [3101] = K("Barbarian", Chop2H, "Adventurer Props/axe_2handed"),
            [3102] = K("Berserker", DualSlice, "Fantasy Weapons/axe_A",  "Fantasy Weapons/axe_B"),
            [3103] = K("Reaver",    Stab2H, "Fantasy Weapons/spear_B"),
            [3104] = K("Skullcrusher", Chop2H, "Fantasy Weapons/hammer_C"),
            [3105] = K("Warlord",   Slam2H, "Adventurer Props/axe_2handed_Large"),
            [3106] = K("Bloodreaver", Chop1H, "Fantasy Weapons/sword_D", "Adventurer Props/shield_round_barbarian"),
            [3201] = K("Knight",    Chop1H, "Adventurer Props/sword_1handed", "Adventurer Props/shield_round_color"),
            [3202] = K("Guardian",  Chop1H, "Fantasy Weapons/sword_B", "Adventurer Props/shield_square_color"),
            [3203] = K("Hoplite",   Stab1H, "Fantasy Weapons/spear_A", "Adventurer Props/shield_badge_color"),
            [3204] = K("Crusader",  Chop1H, "Fantasy Weapons/hammer_A", "Fantasy Weapons/shield_B"),
            [3205] = K("Paladin",   Chop1H, "Fantasy Weapons/sword_E", "Adventurer Props/shield_badge_color"),
            [3206] = K("Sentinel",  Chop1H, "Fantasy Weapons/axe_C",   "Adventurer Props/shield_spikes_color"),
            [3301] = K("Ranger",    Bow, null, "Adventurer Props/bow_withString"),
            [3302] = K("CrossbowRanger", Shoot2H, "Adventurer Props/crossbow_2handed"),
            [3303] = K("ToxicRanger", Bow, null, "Fantasy Weapons/bow_B_withString"),
            [3304] = K("Hunter",    Bow, null, "Fantasy Weapons/bow_C_withString"),
            [3305] = K("Sniper",    Shoot2H, "Adventurer Props/crossbow_1handed", null),
            [3306] = K("FireRanger", Bow, null, "Fantasy Weapons/bow_A_withString"),
            [3401] = K("Mage",      Magic, "Adventurer Props/staff", null),
            [3402] = K("Wizard",    Magic, "Adventurer Props/wand", "Adventurer Props/spellbook_open"),
            [3403] = K("Sorcerer",  Magic, "Fantasy Weapons/wand_A", null),
            [3404] = K("Archmage",  Magic, "Fantasy Weapons/staff_D", null),
            [3405] = K("Cryomancer", Magic, "Fantasy Weapons/wand_B", null),
            [3406] = K("Pyromancer", Magic, "Fantasy Weapons/staff_A", null),
            // Raiders and other foes.
            [4201] = K("Raider",    Chop1H, "Adventurer Props/axe_1handed"),
            [4202] = K("Raider",    Chop1H, "Fantasy Weapons/sword_D"),
            [4203] = K("Assassin",  DualSlice, "Fantasy Weapons/dagger_A", "Fantasy Weapons/dagger_B"),
            [4204] = K("Raider",    Bow, null, "Fantasy Weapons/bow_B_withString"),
            [4205] = K("Brute",     Slam2H, "Adventurer Props/axe_2handed_Large"),
            [4206] = K("Necromancer", Magic, "Fantasy Weapons/staff_C", null),
            [5201] = K("Knight",    Stab2H, "Fantasy Weapons/halberd"),
            // Later eras.
            [5301] = K("Ranger",    Shoot2H, "Prototype/Gun_Rifle"),
            [5401] = K("Mage",      Magic, "Adventurer Props/smokebomb"),
            [6101] = K("Modern",    Stab2H, "Prototype/Gun_Rifle"),
            [6401] = K("Modern",    Shoot2H, "Adventurer Props/shotgun"),
            [6301] = K("Modern",    Shoot2H, "Prototype/Gun_Sniper"),
            [8101] = K("Spacer",    Chop1H,  "Fantasy Weapons/sword_E"),
            [8201] = K("Mech",      Chop1H,  null),
            [8301] = K("Spacer",    Shoot2H, "Prototype/Gun_Rifle"),
            [8401] = K("Robot",     Magic, null),
            // Skeletons carry bone weapons and shields.
            [4101] = K("SkelMinion", Chop1H, "Skeleton Props/Skeleton_Blade", "Skeleton Props/Skeleton_Shield_Small_A"),
            [4102] = K("SkelRogue",  DualSlice, "Skeleton Props/Skeleton_Dagger", "Skeleton Props/Skeleton_Dagger"),
            [4103] = K("SkelGolem",  Slam2H, "Skeleton Props/Skeleton_Golem_Axe_Large"),
            [4104] = K("SkelRogue",  DualSlice, "Skeleton Props/Skeleton_Dagger", "Skeleton Props/Skeleton_Dagger"),
            [4105] = K("SkelWarrior", Chop1H, "Skeleton Props/Skeleton_Axe", "Skeleton Props/Skeleton_Shield_Large_A"),
            [4106] = K("SkelWarrior", Chop1H, "Skeleton Props/Skeleton_Mace", "Skeleton Props/Skeleton_Shield_Large_B"),
            [4107] = K("SkelWarrior", Chop1H, "Skeleton Props/Skeleton_Axe", "Skeleton Props/Skeleton_Shield_Small_B"),
            [4108] = K("SkelRogue",  DualSlice, "Skeleton Props/Skeleton_Dagger", "Skeleton Props/Skeleton_Dagger"),
            [4109] = K("SkelMage",   Magic, "Skeleton Props/Skeleton_Staff"),
            [4110] = K("SkelGolem",  Slam2H, "Skeleton Props/Skeleton_Golem_Axe_Large"),
            [4111] = K("SkelGolem",  Slam2H, "Skeleton Props/Skeleton_Mace_Large"),
            [4112] = K("SkelRogue",  DualSlice, "Skeleton Props/Skeleton_Dagger", "Skeleton Props/Skeleton_Dagger"),
            [4116] = K("SkelMinion", Chop1H, "Skeleton Props/Skeleton_Blade", "Skeleton Props/Skeleton_Shield_Small_B"),
            [4117] = K("SkelMinion", Chop1H, "Skeleton Props/Skeleton_Scythe"),
            [4118] = K("SkelMinion", Chop1H, "Skeleton Props/Skeleton_Mace", "Skeleton Props/Skeleton_Shield_Small_A"),
            [4119] = K("SkelGolem",  Slam2H, "Skeleton Props/Skeleton_Golem_Axe_Large"),
        };

        // Kits by pawn type, for ids that have no kit of their own.
        static readonly Dictionary<int, Kit> ByType = new Dictionary<int, Kit>
        {
            [PawnType.Pikeman] = ById[3101], [PawnType.Peltast] = ById[3201], [PawnType.Archer] = ById[3301], [PawnType.Sowar] = ById[3401],
            [PawnType.Cateran] = ById[4202], [PawnType.Beast] = ById[4101],
        };

        // Monster kits, cached per pawn id.
        static readonly Dictionary<int, Kit> MonsterKits = new Dictionary<int, Kit>();

        public const float DroneHover = 0.35f;

        // Designed kits, cached per base kit with the LookStore version that
        // built them.
        static readonly Dictionary<Kit, (int version, Kit kit)> designed =
            new Dictionary<Kit, (int, Kit)>();

        /// <summary>
        /// Mounted copies of table kits, one per base kit instance, built by RiderKit.
        /// </summary>
        static readonly Dictionary<Kit, Kit> riders = new Dictionary<Kit, Kit>();

        /// <summary>
        /// Readable names for the skeleton looks, used by DisplayName for Beast pawns.
        /// </summary>
        static readonly Dictionary<string, string> LookNames = new Dictionary<string, string>
            { ["SkelMinion"] = "Skeleton", ["SkelWarrior"] = "Skeleton Warrior",
              ["SkelRogue"] = "Skeleton Rogue", ["SkelMage"] = "Skeleton Mage",
              ["SkelGolem"] = "Skeleton Golem" };

        public static string DisplayName(PawnDef d)
        {
            // Monster names have their underscores turned into spaces, so "a_b" becomes "a b".
            if (d != null && d.Type == PawnType.Monster)
                return d.Name.Replace('_', ' ');
            // Only Beast pawns go through For. A Beast id without its own kit falls back to kit
            // 4101 and is shown as "Skeleton". Designs keep Look, so they never change the name.
            Kit k = d != null && d.Type == PawnType.Beast ? For(d) : null;
            // Looks missing from LookNames fall back to d.Name, and a null def gives null.
            return k != null && LookNames.TryGetValue(k.Look, out string n) ? n : d?.Name;
        }

        /// <summary>
        /// Matches the two plain saddle clips and every saddle attack, e.g.
        /// "Ride:Ranged_Bow_Release".
        /// </summary>
        public static bool IsRide(string clip) =>
            clip == Ride || clip == RideHit || clip.StartsWith(RidePrefix);

        /// <summary>A mounted kit plays the seated Ride clip when it idles or
        /// walks. The id offsets the phase so that a crowd does not move in
        /// step.</summary>
        public static float IdleRow(CrowdLibrary.Look look, Kit kit, float seconds, int id)
        {
            var c = look.Get(kit.Mounted ? Ride : Idle);
            // The phase shift is (id mod 7) × 0.37 s. Ids 3 and 10 both start 1.11 s ahead, and
            // the shift is at most 6 × 0.37 = 2.22 s.
            return look.Row(c, seconds + (id % 7) * 0.37f);
        }

        public static float WalkRow(CrowdLibrary.Look look, Kit kit, float seconds,
            float stepSeconds, int id)
        {
            // A mounted kit keeps looping Ride while it moves, the same clip it plays when idle.
            var c = look.Get(kit.Mounted ? Ride : Walk);
            // A look with no walk clip idles in place instead.
            if (c == null)
                return IdleRow(look, kit, seconds, id);
            // On foot the clip is stretched so that one play spans two steps. A 1.2 s clip with
            // 0.4 s steps plays at 1.2 / 0.8 = 1.5. The 0.1 floor keeps a zero or tiny step time
            // from dividing by zero. The saddle loop plays at its own speed.
            float speed = kit.Mounted ? 1f : c.length / Mathf.Max(0.1f, stepSeconds * 2f);
            // A second phase shift of (id mod 5) × 0.21 s, up to 0.84 s.
            return look.Row(c, seconds * speed + (id % 5) * 0.21f);
        }

        public static float AttackRow(CrowdLibrary.Look look, Kit kit, float since, float swing)
        {
            // The saddle attack is the Ride-prefixed form of the same attack name.
            var c = look.Get(kit.Mounted ? RidePrefix + kit.Attack : kit.Attack);
            // Without the clip, the pawn idles with no phase shift. Otherwise time is scaled so
            // the whole clip fits the swing: a 1 s clip with a 0.5 s swing, 0.25 s after the
            // start, is 0.25 × 1 / 0.5 = 0.5 s into the clip. The swing is floored at 0.1 s.
            return c == null ? IdleRow(look, kit, since, 0)
                : look.Row(c, since * c.length / Mathf.Max(0.1f, swing));
        }

        /// <summary>
        /// Plays Death at its own speed from the moment of death, with no phase shift.
        /// </summary>
        public static float DeathRow(CrowdLibrary.Look look, float since) =>
            look.Row(look.Get(Death), since);

        /// <summary>How long a fallen soldier lingers: his <see cref="Death"/>
        /// clip plus one and a half seconds.</summary>
        public static float DeadForMs(CrowdLibrary.Look look) =>
            (look.Get(Death)?.length ?? 1f) * 1000 + 1500;

        /// <summary>Half a turn about y, for a bow held in the off
        /// hand.</summary>
        public static readonly Matrix4x4 BowTurn =
            Matrix4x4.Rotate(Quaternion.Euler(0f, 180f, 0f));

        /// <summary>
        /// Receives each prop with its world matrix and the caller's override material. DrawHands
        /// calls it at most twice, right hand first.
        /// </summary>
        public delegate void CatalogSink(PropLibrary.Prop p, in Matrix4x4 world,
            Material over);

        public static void DrawHands(CrowdLibrary.Look look, Kit kit, in Matrix4x4 root,
            float row, PropLibrary catalog, Material over, CatalogSink sink)
        {
            // Nothing is drawn when there is no prop catalog or the look has no right-hand data.
            if (catalog == null || look.handR == null)
                return;
            // A hand is drawn only when the kit names a prop and the catalog returns one for it.
            PropLibrary.Prop right = kit.Right != null ? catalog.Get(kit.Right) : null,
                left = kit.Left != null ? catalog.Get(kit.Left) : null;
            // The matrices compose in this order: root, then the hand's pose at this row, then the
            // prop's grip offset from WeaponGrips.
            if (right != null)
                sink(right, root * look.HandR(row) * WeaponGrips.Matrix(kit.Right), over);
            // A bow in the left hand gets BowTurn between the hand pose and the grip. IsBow rules
            // out crossbows explicitly because "crossbow_2handed" also contains "bow_". A bow in
            // the right hand gets no turn.
            if (left != null)
                sink(left, (IsBow(kit.Left) ? root * look.HandL(row) * BowTurn : root * look.HandL(row))
                    * WeaponGrips.Matrix(kit.Left), over);
        }

        /// <summary>A bow model, not a crossbow. A bow in the off hand gets
        /// <see cref="BowTurn"/>.</summary>
        public static bool IsBow(string model) =>
            model != null && model.Contains("bow_") && !model.Contains("crossbow");

        /// <summary>The rider's seat on the mount: 0.3 up and 0.04 back on
        /// the horse, scaled down to the rider, then lowered by the look's
        /// seat height.</summary>
        public static Matrix4x4 Saddle(CrowdLibrary.Look look, in Matrix4x4 horse) =>
            horse * Matrix4x4.TRS(new Vector3(0, .3f, -.04f), Quaternion.identity,
                    new Vector3(.24056251f, .24056251f, .24056251f))
                * Matrix4x4.Translate(new Vector3(0, -look.seatHeight, 0));
    }
}
