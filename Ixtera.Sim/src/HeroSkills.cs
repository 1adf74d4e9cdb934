/*
 * Builds a catalogue of hero skills, per-portrait kits and troop signatures, offers lookups over
 * it, and provides Effective, which rewrites a loadout before it fights. The static constructor
 * registers portraits 1101–1408 through K, then every NewHeroes entry through AddNewKits, then the
 * signatures through AddSigs. K fills the named list, the texts map and the kits map together. S
 * numbers signatures from FirstNewSig in the order they are added. Effective uses KitOf and the
 * class helpers LineOf, DefaultJob and JobFits to pick the job and skills, and both K and S are
 * private and called only from that one-time initialisation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtera.Sim
{
	/// <summary>
	/// Named skills, kits and signatures for the heroes whose specials are
	/// defined here rather than in HeroKit, plus the rules that turn a
	/// loadout into the one that actually fights.
	/// </summary>
	public static class HeroSkills
	{
		/// <summary>
		/// First id handed to a signature; the others follow in the order
		/// they are added.
		/// </summary>
		public const int FirstNewSig = 638;

		/// <summary>
		/// What a signature changes.  Amounts are in tenths of a percent.
		/// </summary>
		public enum SigWhat { Hp, Damage, Taken, RangedTaken, Speed, Swing, Regen, EarlyDamage }

		/// <summary>The troop the signature lifts: all, one line, a job, hooves.</summary>
		public enum SigWho { All, Line, Job, Mounted, Hero }

		/// <summary>
		/// One signature tied to a portrait; its Id comes from S according to its position in Sigs
		/// and is never set by hand here.
		/// </summary>
		public sealed class Sig
		{
			public int Id;
			/// <summary>
			/// The portrait that owns the signature; SigOf searches by this field.
			/// </summary>
			public int Portrait;
			public string Name, Text;
			/// <summary>
			/// Each tuple is one effect. who picks the group, and where narrows it: a line number
			/// for Line, a job id for Job, and 0 for All and Mounted in every entry added here.
			/// what picks the stat, and amount gives its size.
			/// </summary>
			public (SigWho who, int where, SigWhat what, int amount)[] Effects;
		}

		/// <summary>Per-level scaling of the skills defined here.</summary>
		private static readonly int[] Scale = { 1000, 1250, 1500 };

		/// <summary>
		/// Maps a portrait to its kit and is filled only by K; registering a portrait twice keeps
		/// the later kit because the indexer overwrites.
		/// </summary>
		private static readonly Dictionary<int, Kit> kits = new Dictionary<int, Kit>();
		/// <summary>
		/// Maps a skill id to its description and holds both the active and the passive id that K
		/// creates; Text reads it.
		/// </summary>
		private static readonly Dictionary<int, string> texts = new Dictionary<int, string>();

		/// <summary>Rage the class skills need.</summary>
		private static readonly Dictionary<int, int> classRage = new Dictionary<int, int>
		{
			{ 101, 24 }, { 102, 20 }, { 103, 26 },
			{ 201, 13 }, { 202, 22 }, { 203, 18 },
			{ 301, 10 }, { 302, 10 }, { 303, 11 },
			{ 401, 9 }, { 402, 13 }, { 403, 11 },
		};

		/// <summary>
		/// Every skill K builds, added as an active followed by its passive, so entries come in
		/// pairs in registration order: portraits 1101–1408 first, then NewHeroes.
		/// </summary>
		private static readonly List<HeroKit.Skill> named = new List<HeroKit.Skill>();

		/// <summary>
		/// The named skills, ready to join HeroKit.Skills.
		/// </summary>
		public static IReadOnlyList<HeroKit.Skill> Named { get { return named; } }

		/// <summary>Rage the skill needs, wherever it's defined.</summary>
		public static int RageOf(int skillId)
		{
			// classRage is checked before HeroKit, so its value wins for the same id. An id found
			// in neither gives 0 rather than null or an error; for example, RageOf(101) is 24 from
			// the table.
			int r;
			return classRage.TryGetValue(skillId, out r)
				? r
				: (HeroKit.GetSkill(skillId)?.Rage ?? 0);
		}

		/// <summary>
		/// The new heroes and their specials.
		/// </summary>
		internal static readonly (int portrait, string hero, int troop, string skill, int rage, string text, string passive, string ptext)[] NewHeroes =
		{
			(1111, "Yue Fei", 3201, "Repay the Nation", 20, "\"Serve the country with utmost loyalty\": allies within 3 regain 10% of their health and deal +15% for 6 s", "Shake the Mountain", "\"easier to shake a mountain than the Yue army\": stuns and slows on the soldiers of his troop are lifted each second while he stands"),
			(1112, "Tokugawa Ieyasu", 3201, "Patience of Edo", 22, "the turncoats of Sekigahara: 2 enemy soldiers within 4 lay down their arms for 4 s, and the enemies beside them take +20%", "The Patient Shogun", "takes 30% less for the first 20 s of a battle, then deals +20%"),
			(1113, "El Cid", 3201, "Campeador", 20, "charges the enemy hero within 5 (else the strongest): 200% and stun 1 s; riders of his troop deal +15% for 5 s", "Victory After Death", "when he falls, his troop deals +20% and takes 10% less for 10 s"),
			(1114, "Yi Sun-sin", 3202, "Turtle Ship", 22, "the turtle ships: he and allies within 2 take 60% less from arrows and bolts and 10% less from blows for 6 s", "Thirteen Ships", "+3% defence for each enemy more than his troop has, up to +30%"),
			(1115, "Scipio Africanus", 3203, "Zama Manoeuvre", 20, "the lanes at Zama: allies within 3 take 30% less for 4 s, and enemies within 3 are slowed 30% for 6 s", "Student of Hannibal", "the soldiers of his troop take 15% less from enemy heroes"),
			(1116, "Charlemagne", 3204, "Oath of the Paladins", 22, "up to 3 Knights of his troop within 4 deal +30% and regain 5% of their health a second for 5 s", "Father of Europe", "allied soldiers within 3 deal +5%, +8% if his troop holds 3 kinds or more"),
			(1117, "Florence Nightingale", 3205, "Lady with the Lamp", 24, "the 3 most hurt allies within 4 heal 30% of their health and can't fall below 1 HP for 3 s (waits for someone hurt)", "Sanitary Reform", "allies within 3 regain 1% of their health a second"),
			(1118, "Ma Chao", 3206, "Splendid Charge", 20, "rides through up to 3 enemies in a line, 160% each", "Vengeance of Xiliang", "+25% damage to enemies that have felled someone this battle"),
			(1211, "Genghis Khan", 3101, "Feigned Retreat", 20, "the Mongol feigned retreat: his troop moves 30% faster for 4 s, and enemies within 4 take +25% for 4 s", "Endless Horde", "riders of his troop move 15% faster and deal +10%"),
			(1212, "Attila the Hun", 3101, "Scourge of God", 18, "enemy soldiers within 3 deal 25% less for 5 s; those under half health are stunned 1.5 s", "Where My Horse Treads", "enemies he strikes heal 50% less for 5 s"),
			(1213, "Ragnar Lothbrok", 3101, "Viking Raid", 16, "leaps onto the farthest enemy archer or mage within 6 for 220% and stuns it 1 s", "Shield Wall", "Barbarians of his troop standing beside another of his troop take 10% less damage"),
			(1214, "Lü Bu", 3102, "Sky Piercer", 15, "Sky Piercer, his halberd: 180% to every enemy within 1, and the enemy hero within 2 is stunned 1.5 s", "Peerless Under Heaven", "+30% damage, but the soldiers of his troop take 5% more"),
			(1215, "Zhang Fei", 3103, "Roar at Changban Bridge", 16, "the roar that halted Cao Cao's army: enemies within 3 are stunned 1.5 s, and he takes 30% less for 4 s", "Drunken Fury", "below half health he swings 20% faster"),
			(1216, "Benkei", 3104, "Gojō Bridge", 16, "the duel on Gojō Bridge: 120% to every enemy within 1, and he takes 40% less for 6 s", "Standing Death", "once a battle, a blow that would fell him leaves him standing at 1 HP"),
			(1217, "Oda Nobunaga", 3105, "Rule by Force", 18, "the volleys at Nagashino: ranged soldiers of his troop shoot three times as fast for 2.5 s", "Demon King", "enemies within 2 deal 10% less"),
			(1218, "Xiang Yu", 3106, "Break the Cauldrons", 16, "break the cauldrons, sink the boats: his troop deals +30% and heals 20% of its damage for 6 s", "Hegemon-King", "+3% attack for each enemy he fells, up to +30%"),
			(1310, "Jumong", 3301, "Divine Archer", 10, "the divine archer of Goguryeo: an arrow at each of the 3 farthest enemies within reach, 150% each", "Founder of Goguryeo", "Rangers of his troop deal +10%"),
			(1311, "Nasu no Yoichi", 3301, "The Fan at Yashima", 11, "one shot at the farthest enemy within his reach + 3 for 280%; allies within 3 deal +10% for 5 s", "Steady Breath", "+20% crit chance on targets more than 4 cells away"),
			(1312, "Davy Crockett", 3301, "Remember the Alamo", 12, "the last stand at the Alamo: for 6 s he can't fall below 1 HP and shoots twice as fast", "King of the Wild Frontier", "+15% damage against beasts and raiders"),
			(1313, "Hattori Hanzō", 3302, "Shadow Bolts", 10, "a ninja's shadow: he takes 90% less for 2 s and fires 4 bolts at the enemy hero (else the strongest) within reach, 80% each", "Iga Escort", "allies within 2 take 10% less from heroes"),
			(1314, "Fūma Kotarō", 3303, "Night Raid", 11, "smoke on the most crowded enemies within reach: those within 1 are poisoned 25% a second for 4 s and miss 30% more", "Fūma Clan", "+20% damage to enemies that are poisoned or blinded"),
			(1315, "Lucrezia Borgia", 3303, "The Poisoned Cup", 12, "the enemy hero (else the strongest) is poisoned 40% a second for 5 s, and its healing halved", "Borgia Charm", "the first enemy hero to strike her each battle is charmed for 2 s"),
			(1316, "Theodore Roosevelt", 3304, "Rough Riders", 11, "the charge up San Juan Hill: his troop moves 40% faster and deals +20% for 5 s", "Big Stick", "+25% damage to beasts and to enemies above 80% health"),
			(1317, "Yang Youji", 3305, "A Hundred Paces", 12, "the willow leaf at a hundred paces: one arrow at the enemy hero (else the strongest) anywhere on the field, 300%, always a crit", "Willow Leaf", "his arrows can't be dodged"),
			(1318, "Qi Jiguang", 3306, "Mandarin Duck Formation", 12, "the mandarin duck formation: for 6 s the soldiers of his troop take 25% less and deal +15%", "Bane of Pirates", "+20% damage to raiders and pirates; his shots burn 10% a second for 2 s"),
			(1409, "Marie Curie", 3401, "Radiance", 12, "radiance: enemies within 1 of the target burn 20% a second and deal 15% less for 6 s", "Two Nobel Prizes", "her skill needs 15% less rage"),
			(1410, "Nikola Tesla", 3401, "Tesla Coil", 12, "lightning leaps between up to 6 enemies within 2 of the target, 110% each, stun 0.5 s", "Alternating Current", "a third of his bolts jump to a second enemy for 60%"),
			(1411, "Sejong the Great", 3401, "Hangul", 14, "Hangul, the alphabet he gave his people: allies within 4 gain 10 rage, and their next skill needs 20% less for 6 s", "Hall of Worthies", "Mages and job soldiers of his troop deal +10%"),
			(1412, "Steve Jobs", 3402, "One More Thing", 10, "\"one more thing\": allies within 4 deal +20% and swing 10% faster for 5 s", "Reality Distortion Field", "allies within 2 dodge 10% of blows and swing 10% faster"),
			(1413, "Abe no Seimei", 3403, "Onmyōdō", 12, "his shikigami: allies within 2 take 30% less for 8 s, and the enemies within 1 of the target take 60% three times", "Exorcist", "every 5 s he lifts the stuns, slows and curses from the most hindered ally within 3"),
			(1414, "Ada Lovelace", 3403, "The First Program", 12, "the first program, a loop: for 6 s each of her bolts repeats on another enemy beside its target at 70%", "Poetical Science", "each named skill an allied hero lands within 4 gives her 5 rage"),
			(1415, "Thomas Edison", 3404, "The Light Bulb", 15, "the electric light of Menlo Park: allies within 2 of him and of the target deal +15% for 8 s", "99% Perspiration", "+2% damage for each 10 s of battle, up to +20%"),
			(1416, "Roald Amundsen", 3405, "To the South Pole", 13, "a polar blizzard: enemies within 3 of the target are slowed 50% and take 15% a second for 6 s", "First to the South Pole", "slows on him and his troop are lifted each second"),
			(1417, "Zhou Yu", 3406, "Fire at Red Cliffs", 13, "the fire ships: 130% to every enemy on a line of 6 through the target, burning 20% a second for 3 s", "Zhou Lang Looks Back", "each enemy named skill landed within 4 gives him 3 rage"),
			(1418, "Alfred Nobel", 3406, "Dynamite", 12, "dynamite: 4 sticks on enemies within 2 of the target, 140% each and 50% to their neighbours", "The Prize", "allied heroes in the battle gain 10% more XP"),
		};

		/// <summary>The signatures, in id order from FirstNewSig.</summary>
		public static readonly List<Sig> Sigs = new List<Sig>();

		/// <summary>
		/// True exactly for the portrait ranges in NewHeroes: 1111–1118, 1211–1218, 1310–1318 and
		/// 1409–1418. Portraits 1101–1110 and the other kits registered directly in the static
		/// constructor return false even though KitOf finds them.
		/// </summary>
		public static bool IsNew(int portrait)
		{
			return (portrait >= 1111 && portrait <= 1118)
				|| (portrait >= 1211 && portrait <= 1218)
				|| (portrait >= 1310 && portrait <= 1318)
				|| (portrait >= 1409 && portrait <= 1418);
		}

		/// <summary>
		/// A portrait's kit: the troop job it leads and the ids of its
		/// active and passive skills.
		/// </summary>
		public struct Kit
		{
			/// <summary>
			/// Active and Passive hold the ids from ActiveOf and PassiveOf; Job is the troop id
			/// passed to K, which Effective applies without checking it against the class.
			/// </summary>
			public int Portrait, Job, Active, Passive;
		}

		public static Kit? KitOf(int portrait)
		{
			Kit k;
			// Null for any portrait K never registered, so a caller must check HasValue before
			// using it.
			return kits.TryGetValue(portrait, out k) ? k : null;
		}

		public static string Text(int skillId)
		{
			string s;
			// Null for any id K did not create, such as the class skills in classRage.
			return texts.TryGetValue(skillId, out s) ? s : null;
		}

		/// <summary>The base troop line of a hero class.</summary>
		public static int LineOf(int cls)
		{
			// Class 1 maps to 3201, 2 to 3101 and 3 to 3301; every other value, including 0 or 4,
			// falls through to 3401.
			switch (cls)
			{
				case 3: return 3301;
				case 2: return 3101;
				case 1: return 3201;
			}
			return 3401;
		}

		public static int TypeOf(int cls)
		{
			// Uses the same class numbering as LineOf, and any class outside 1–3 gets
			// PawnType.Sowar.
			switch (cls)
			{
				case 3: return PawnType.Archer;
				case 2: return PawnType.Pikeman;
				case 1: return PawnType.Peltast;
			}
			return PawnType.Sowar;
		}

		/// <summary>The job a hero class leads when its own doesn't fit.</summary>
		public static int DefaultJob(int cls)
		{
			// Class 1 falls back to 3206, 2 to 3102 and 3 to 3304, and anything else to 3402;
			// Effective calls this only for loadouts without a kit.
			switch (cls)
			{
				case 3: return 3304;
				case 2: return 3102;
				case 1: return 3206;
			}
			return 3402;
		}

		public static bool JobFits(int cls, int job)
		{
			// A job fits when it is the class's line itself or appears in the list Jobs.JobsOf
			// gives for that line. For example, class 3 accepts 3301 outright, and accepts 3304
			// only if JobsOf(3301) includes it.
			return job == LineOf(cls) || Array.IndexOf(Jobs.JobsOf(LineOf(cls)), job) >= 0;
		}

		/// <summary>
		/// The loadout that actually fights: a kit'd portrait brings its own
		/// active, first passive and job; otherwise an unfitting job falls
		/// back to the class default.
		/// </summary>
		public static HeroLoadout Effective(HeroLoadout l)
		{
			// A null loadout passes straight through as null.
			if (l == null)
				return null;
			// Every change is written to the result of Copy, not to l, and Passives is replaced
			// with a new array rather than edited in place.
			var e = l.Copy();
			// The class comes from the hero id, not the portrait, so a kit's passive and the class
			// passives may belong to different classes.
			int cls = HeroKit.ClassOf(e.HeroId);
			// A PortraitId of 0 means no portrait, so no kit is looked up and the job rule below
			// applies.
			Kit? kit = e.PortraitId != 0 ? KitOf(e.PortraitId) : null;
			if (kit.HasValue)
			{
				var k = kit.Value;
				// A kit forces its own active, whatever the loadout chose.
				e.Active = k.Active;
				// The first passive slot always becomes the kit's passive. The second is kept from
				// the loadout only when Passives has exactly two entries; otherwise 0 goes through
				// the checks below.
				int second = e.Passives != null && e.Passives.Length == 2 ? e.Passives[1] : 0;
				var skill = HeroKit.GetSkill(second);
				// The kept second passive must be a known passive of the hero's class and must
				// differ from the kit passive, or the first class passive from HeroKit.SkillsOf
				// replaces it. For example, with kit passive 11012 and loadout passives {a,
				// 11012}, the duplicate 11012 is swapped for that first class passive.
				if (skill == null || skill.Active || skill.Class != cls || second == k.Passive)
					second = HeroKit.SkillsOf(cls, false)[0].Id;
				e.Passives = new[] { k.Passive, second };
				// The kit's job is taken without the JobFits check, unlike the branch below.
				e.Job = k.Job;
			}
			else if (!JobFits(cls, e.Job))
			{
				// Reached only without a kit; a job that already fits the class is left as chosen.
				e.Job = DefaultJob(cls);
			}
			return e;
		}

		/// <summary>
		/// Creates and registers one portrait's active and passive. The ids come from ActiveOf and
		/// PassiveOf, and the skill class comes from the portrait's hundreds digit. The passive
		/// always gets 0 rage, and both skills share Scale. Worked example: K(1203, 3105, ...)
		/// gives class 2, active 12031 and passive 12032, and sets kits[1203].Job to 3105.
		/// </summary>
		private static void K(int portrait, int job, string active, int rage, string activeText,
			string passive, string passiveText)
		{
			// The hundreds digit of the portrait: 1101 / 100 is 11, and 11 % 10 gives 1; 1310
			// gives 3 and 1418 gives 4.
			int sch = portrait / 100 % 10;
			// The rage given to K is stored only on the active; the passive below always gets 0.
			var a = new HeroKit.Skill(ActiveOf(portrait), sch, active, true, rage, Scale);
			var b = new HeroKit.Skill(PassiveOf(portrait), sch, passive, false, 0, Scale);
			named.Add(a);
			named.Add(b);
			// Texts are keyed by skill id, so Text can answer for either skill of the portrait.
			texts[a.Id] = activeText;
			texts[b.Id] = passiveText;
			// The kit records the same ids just built, which Effective later copies into the
			// loadout.
			kits[portrait] = new Kit { Portrait = portrait, Job = job, Active = a.Id, Passive = b.Id };
		}

		/// <summary>
		/// The skill ids of a portrait's active and passive.
		/// </summary>
		public static int ActiveOf(int portrait) { return portrait * 10 + 1; }
		/// <summary>
		/// Multiplying by 10 leaves the last digit free, so two portraits never share an id: 1111
		/// gives 11111 and 11112, while 1112 gives 11121 and 11122.
		/// </summary>
		public static int PassiveOf(int portrait) { return portrait * 10 + 2; }

		// Active | passive.
		static HeroSkills()
		{
			// Portraits registered here come in blocks by hundreds: 11xx and 12xx give skill
			// classes 1 and 2, and 13xx and 14xx give classes 3 and 4. Each call's second argument
			// becomes that kit's job.
			K(1101, 3204, "Green Dragon Crescent Chop", 22, "a huge chop: 250% to the target, always a crit, stunned 1.5 s; 80% to the enemies beside it",
				"Saint of War", "15% chance a blow deals 200%");
			K(1102, 3206, "Raid at Hefei", 20, "leaps to the enemy hero within 5 (else the most crowded enemy): 200% and stun 1 s; his troop moves 20% faster for 5 s",
				"Dread of Wu", "enemies within 2 deal 10% less damage");
			K(1103, 3206, "Seven In, Seven Out", 22, "charges through the enemy line: every enemy on a line of up to 4 cells takes 150%, and he ends at its far end",
				"Dragon Scales", "15% chance to dodge a blow or arrow");
			K(1104, 3204, "Lion's Roar", 20, "Knights of his troop within 3 deal +25% for 6 s; enemies within 2 are slowed 20% for 3 s",
				"Coeur de Lion", "takes 15% less damage above half health");
			K(1105, 3205, "Standard of Orléans", 24, "allies within 3 heal 15% of their health and take 20% less damage for 5 s (waits for one below 80%)",
				"Voices", "cannot be stunned");
			K(1106, 3202, "Grand Battery", 22, "three cannonballs on the three most crowded enemies within 6: 150% each, 75% to their neighbours",
				"Old Guard", "Guardians and Knights within 2 take 8% less damage");
			K(1107, 3203, "Hammer and Anvil", 22, "charges the most crowded enemy within 5: 180% to it and 100% to every enemy beside it; riders of his troop +20% attack for 5 s",
				"Undefeated", "+2% attack for each enemy his troop kills this battle, up to +20%");
			K(1108, 3202, "Testudo", 22, "he and allies within 2 take 50% less from arrows and bolts and 20% less from blows for 6 s",
				"Commentarii", "allied soldiers within 2 deal +6%");
			K(1109, 3203, "Oblique Order", 20, "allies within 3 move 30% faster and swing 20% faster for 5 s",
				"Prussian Drill", "Knights of his troop within 3 swing 8% faster");
			K(1110, 3205, "Valley Forge", 24, "allies within 3 regain 4% of their health a second for 5 s; he takes 30% less for 5 s (waits for someone hurt)",
				"Steadfast", "below 30% health, takes 30% less damage");
			K(1201, 3104, "Tiger Fool's Smash", 16, "a meteor-hammer slam: 250% to the target, stun 2 s, 80% to the enemies beside it",
				"Bare-chested", "+20% attack, takes 10% more");
			K(1202, 3102, "Twin Ji Fury", 15, "strikes every enemy beside him twice, 100% each",
				"Holds the Gate", "below half health, takes 20% less and swings 20% faster");
			K(1203, 3105, "Southern Horde", 18, "Barbarians within 3 deal +20% and move 20% faster for 6 s; he regains 10% of his health",
				"Seven Captures", "once a battle, a blow that would fell him leaves him at 1 HP, and he regains 20% over 4 s");
			K(1204, 3103, "Hold the Pass", 18, "strikes every enemy within 2 for 120%; he and Barbarians within 2 take 35% less for 5 s",
				"The Three Hundred", "takes 3% less damage for each ally within 2, up to 15%");
			K(1205, 3103, "Wrath of Achilles", 16, "leaps on the enemy hero within 5 (else the strongest enemy): 300%; if it falls, half his rage comes back",
				"The Heel", "takes 25% less from blows, but 25% more from arrows and bolts");
			K(1206, 3106, "Break the Chains", 16, "his blow at 150%; he and allies within 2 lose stuns and slows and deal +20% for 5 s",
				"Gladiator", "+20% damage against heroes");
			K(1207, 3102, "Attack, Attack, Attack", 18, "leaps to the nearest enemy within 4 for 150%; soldiers of his troop within 4 move 30% faster and deal +15% for 5 s",
				"Old Blood and Guts", "+2% attack for each 10% of health lost (up to +18%)");
			K(1208, 3104, "Deep Battle", 16, "a hammer blow down a line: 200% to the target, stunned 1 s, and 120% to the two enemies behind it",
				"Hammer of the Red Army", "+15% damage to stunned or slowed enemies");
			K(1209, 3106, "Hug the Enemy", 16, "for 6 s he and Barbarians within 2 take 40% less from arrows, bolts and shots and heal 20% of the damage they deal",
				"Street Fighter", "+15% damage with 2 or more enemies beside him");
			K(1210, 3105, "Blitzkrieg", 18, "riders of his troop move 30% faster and deal +15% for 6 s",
				"Overreach", "his troop deals +10% for its first 15 s, then 5% less");
			// Ranged.
			K(1301, 3305, "Dingjun Mountain", 12, "one great arrow at the enemy hero, or the strongest enemy within his reach + 2: 350%; if it falls, enemy soldiers within 3 of it swing 20% slower for 4 s",
				"Old Yet Strong", "+1 reach");
			K(1302, 3302, "Bow Princess's Volley", 10, "5 quick bolts at up to 5 enemies within reach, 70% each",
				"Light Feet", "+15 speed and 10% dodge");
			K(1303, 3304, "Duel at Shenting", 11, "marks the enemy hero (else the strongest): it takes +25% from everyone for 8 s, and his arrow hits it for 200%",
				"Honour of the Duel", "+25% damage to heroes");
			K(1304, 3305, "Apple Shot", 11, "one perfect bolt: 300%, always a crit, never misses, stun 1 s",
				"Steady Hand", "the target's dodge and cover don't count against him");
			K(1305, 3304, "Split the Arrow", 10, "arrows at the target and the 2 enemies nearest it, 120% each; the most hurt ally within 3 heals half the damage they deal",
				"Sherwood", "+15% damage and 10% dodge while next to a tree or rock");
			K(1306, 3306, "Trick Shot", 11, "4 fast shots in 1 s at up to 4 enemies, 90% each, each burning 15% a second for 3 s",
				"Little Sure Shot", "20% chance a shot crits for 175%");
			K(1307, 3303, "Pots of Serpents", 12, "on the most crowded enemy within reach: every enemy within 1 is poisoned 30% a second for 5 s and deals 15% less",
				"Cannae", "+15% damage to enemies that are slowed or poisoned");
			K(1308, 3306, "Overlord Bombardment", 13, "6 shells over 2 s on random enemies within his reach + 2: 100% each, burning 10% a second for 3 s",
				"Logistics", "soldiers of his troop within 3 regain 0.5% of their health a second");
			K(1309, 3302, "Katyusha Salvo", 12, "8 rockets over 2 s on random enemies within 2 of the target, 60% each",
				"Bagration", "+10% damage to enemies that are moving");
			// Mages.
			K(1401, 3406, "East Wind at Red Cliffs", 12, "a wall of fire along 5 cells through the target: 150% to every enemy in it, burning 25% a second for 4 s",
				"Eight Trigrams", "enemies within 3 move 15% slower");
			K(1402, 3405, "Patient Frost", 12, "enemies within 2 of the target take 100%, freeze 1.5 s, then are slowed 40% for 4 s",
				"Patience", "each hit taken gives +2 rage, not 1");
			K(1403, 3403, "Chain Stratagem", 12, "charms the strongest enemy soldier within reach for 4 s: it fights its own side (heroes are not charmed)",
				"Beguile Dance", "15% of blows and arrows at her miss; her bolts slow 15%");
			K(1404, 3404, "E = mc²", 15, "a blinding light: every enemy within 2 of the target takes 100% and misses 30% more often for 3 s",
				"Relativity", "enemies within 2 swing 15% slower");
			K(1405, 3402, "Socratic Questions", 10, "the target and enemies within 1 doubt: they deal 30% less and swing 20% slower for 5 s",
				"Gadfly", "each of his bolts takes 1 rage from its target");
			K(1406, 3402, "Leonardo's Engine", 12, "a war machine hurls a stone: 250% to the target, 100% to the enemies beside it; machines of his troop deal +25% for 6 s",
				"Engineer's Eye", "+1 reach; his blows on gates and walls count double");
			K(1407, 3404, "Gravity", 13, "pulls every enemy within 2 of the target one cell towards it: 150% and stun 1 s",
				"Third Law", "20% of melee damage taken is dealt back");
			K(1408, 3405, "Operation Uranus", 13, "every enemy within 3 of the target is slowed 50% and takes +20% from everyone for 4 s",
				"General Staff", "job soldiers of his troop need 10% less rage");
			// Static field initialisers, including NewHeroes and Sigs, run before this body, so
			// both are ready here. AddSigs runs last, and its call order fixes every signature id.
			AddNewKits();
			AddSigs();
		}

		private static void AddNewKits()
		{
			// Each entry's troop becomes the kit's job, and its rage goes to the active skill.
			foreach (var hk in NewHeroes)
				K(hk.portrait, hk.troop, hk.skill, hk.rage, hk.text, hk.passive, hk.ptext);
		}

		/// <summary>
		/// Appends a signature whose id is FirstNewSig plus the number already added: the first
		/// call gets 638 and the next gets 639.
		/// </summary>
		private static void S(int portrait, string name, string text,
			params (SigWho who, int where, SigWhat what, int amount)[] effects)
		{
			// Count is read before Add, so the ids run without gaps and SigById can index the list
			// directly.
			Sigs.Add(new Sig { Id = FirstNewSig + Sigs.Count, Portrait = portrait, Name = name,
				Text = text, Effects = effects });
		}

		/// <summary>The new heroes' signatures.</summary>
		private static void AddSigs()
		{
			S(1111, "Yue Family Army", "Knights in the troop take 10% less damage and deal +5%.",
				(SigWho.Line, 2, SigWhat.Taken, 100),
				(SigWho.Line, 2, SigWhat.Damage, 50));
			S(1112, "Edo Peace", "The whole troop takes 8% less damage.",
				(SigWho.All, 0, SigWhat.Taken, 80));
			S(1113, "Tizona", "Riders in the troop deal +12% damage.",
				(SigWho.Mounted, 0, SigWhat.Damage, 120));
			S(1114, "Turtle Shell", "The troop takes 15% less from arrows, bolts and shots.",
				(SigWho.All, 0, SigWhat.RangedTaken, 150));
			S(1115, "Lanes of Zama", "Hoplites in the troop get +12% HP; the troop moves 5% faster.",
				(SigWho.Job, 3203, SigWhat.Hp, 120),
				(SigWho.All, 0, SigWhat.Speed, 50));
			S(1116, "Twelve Peers", "Crusaders in the troop deal +10% damage; its Knights get +5% HP.",
				(SigWho.Job, 3204, SigWhat.Damage, 100),
				(SigWho.Line, 2, SigWhat.Hp, 50));
			// Regen 3 is the 0.3% a second in the text, the smallest amount in this list.
			S(1117, "Field Hospital", "The troop's soldiers regain 0.3% of their health a second.",
				(SigWho.All, 0, SigWhat.Regen, 3));
			S(1118, "Xiliang Cavalry", "Riders in the troop move 12% faster and deal +6% damage.",
				(SigWho.Mounted, 0, SigWhat.Speed, 120),
				(SigWho.Mounted, 0, SigWhat.Damage, 60));
			S(1211, "Mongol Horde", "Riders in the troop move 10% faster and deal +8% damage.",
				(SigWho.Mounted, 0, SigWhat.Speed, 100),
				(SigWho.Mounted, 0, SigWhat.Damage, 80));
			// EarlyDamage carries only an amount; the 10 s window appears only in the text, since
			// an effect tuple has no duration field.
			S(1212, "Scourge", "Barbarians in the troop deal +10% for their first 10 s and get +5% HP.",
				(SigWho.Line, 1, SigWhat.EarlyDamage, 100),
				(SigWho.Line, 1, SigWhat.Hp, 50));
			S(1213, "Longships", "The troop deals +15% damage for its first 10 s on the field.",
				(SigWho.All, 0, SigWhat.EarlyDamage, 150));
			S(1214, "Red Hare", "Berserkers in the troop deal +12% damage; the troop moves 5% faster.",
				(SigWho.Job, 3102, SigWhat.Damage, 120),
				(SigWho.All, 0, SigWhat.Speed, 50));
			S(1215, "Changban Roar", "Barbarians in the troop take 8% less damage.",
				(SigWho.Line, 1, SigWhat.Taken, 80));
			S(1216, "Thousand Swords", "Skullcrushers in the troop get +15% HP.",
				(SigWho.Job, 3104, SigWhat.Hp, 150));
			S(1217, "Matchlock Volleys", "Rangers in the troop deal +12% damage.",
				(SigWho.Line, 3, SigWhat.Damage, 120));
			S(1218, "Overlord of Chu", "Barbarians in the troop deal +8% damage; Bloodreavers get +8% HP.",
				(SigWho.Line, 1, SigWhat.Damage, 80),
				(SigWho.Job, 3106, SigWhat.Hp, 80));
			S(1310, "Goguryeo Bows", "Rangers in the troop deal +10% damage.",
				(SigWho.Line, 3, SigWhat.Damage, 100));
			S(1311, "Steady Breath", "Rangers in the troop shoot 8% faster.",
				(SigWho.Line, 3, SigWhat.Swing, 80));
			S(1312, "Frontiersmen", "The troop moves 10% faster; its Rangers get +5% HP.",
				(SigWho.All, 0, SigWhat.Speed, 100),
				(SigWho.Line, 3, SigWhat.Hp, 50));
			S(1313, "Iga Ninja", "Crossbow Rangers in the troop deal +12% damage; the troop moves 5% faster.",
				(SigWho.Job, 3302, SigWhat.Damage, 120),
				(SigWho.All, 0, SigWhat.Speed, 50));
			S(1314, "Fūma Raiders", "Toxic Rangers in the troop deal +10% damage; its Rangers move 8% faster.",
				(SigWho.Job, 3303, SigWhat.Damage, 100),
				(SigWho.Line, 3, SigWhat.Speed, 80));
			S(1315, "Borgia Court", "Toxic Rangers in the troop deal +15% damage.",
				(SigWho.Job, 3303, SigWhat.Damage, 150));
			S(1316, "Rough Riders", "Riders in the troop deal +10% damage; Hunters get +8% HP.",
				(SigWho.Mounted, 0, SigWhat.Damage, 100),
				(SigWho.Job, 3304, SigWhat.Hp, 80));
			S(1317, "Hundred Paces", "Snipers in the troop deal +12% damage.",
				(SigWho.Job, 3305, SigWhat.Damage, 120));
			S(1318, "Qi Family Army", "The troop takes 6% less damage; Fire Rangers deal +8%.",
				(SigWho.All, 0, SigWhat.Taken, 60),
				(SigWho.Job, 3306, SigWhat.Damage, 80));
			S(1409, "Radium", "Mages in the troop deal +10% damage.",
				(SigWho.Line, 4, SigWhat.Damage, 100));
			S(1410, "Wireless Power", "Mages in the troop cast 10% faster.",
				(SigWho.Line, 4, SigWhat.Swing, 100));
			S(1411, "Hall of Worthies", "Mages in the troop get +8% HP; the troop deals +4% damage.",
				(SigWho.Line, 4, SigWhat.Hp, 80),
				(SigWho.All, 0, SigWhat.Damage, 40));
			S(1412, "Think Different", "Wizards in the troop deal +12% damage.",
				(SigWho.Job, 3402, SigWhat.Damage, 120));
			S(1413, "Onmyō Wards", "Mages in the troop take 12% less from arrows, bolts and shots.",
				(SigWho.Line, 4, SigWhat.RangedTaken, 120));
			S(1414, "Analytical Engine", "Sorcerers in the troop deal +10% damage; its machines +10%.",
				(SigWho.Job, 3403, SigWhat.Damage, 100),
				(SigWho.Line, 5, SigWhat.Damage, 100));
			S(1415, "Menlo Park", "Archmages in the troop deal +12% damage.",
				(SigWho.Job, 3404, SigWhat.Damage, 120));
			S(1416, "Polar Endurance", "The troop's soldiers get +6% HP.",
				(SigWho.All, 0, SigWhat.Hp, 60));
			S(1417, "Red Cliffs", "Pyromancers in the troop deal +12% damage.",
				(SigWho.Job, 3406, SigWhat.Damage, 120));
			// This is the 35th and last call, so portrait 1418 gets id 638 + 34 = 672.
			S(1418, "Dynamite", "The troop's machines deal +20% damage.",
				(SigWho.Line, 5, SigWhat.Damage, 200));
		}

		/// <summary>
		/// Indexes Sigs directly at id − FirstNewSig, so 672 maps to index 34; ids below 638 or
		/// past the last one give null.
		/// </summary>
		public static Sig SigById(int id) { return id >= FirstNewSig && id < FirstNewSig + Sigs.Count ? Sigs[id - FirstNewSig] : null; }
		/// <summary>
		/// A linear search for the first signature of a portrait, giving null if none exists, as
		/// happens for every portrait outside NewHeroes here.
		/// </summary>
		public static Sig SigOf(int portrait) { return Sigs.Find(s => s.Portrait == portrait); }
	}
}
