using System;
using System.Collections.Generic;

namespace Ixtera.Sim
{
	public sealed partial class Battle
	{
		// Is any hero anywhere wearing a promoted skill? Only then do the plain hits stop to look at
		// the field -- every other battle pays nothing for the new book.
		bool AnyNewSig()
		{
			// The cache is keyed on the army count alone, so it is rebuilt only when an army is
			// added or removed; a hero gaining expertise mid-battle with the same army count is
			// not seen until then.
			if (Armies.Count == sigArmies) return sigAny;
			sigArmies = Armies.Count; sigAny = false;
			foreach (var a in Armies)
				if (a.Hero?.Expertise != null)
					foreach (var e in a.Hero.Expertise)
						if (HeroSkills.SigById(e > HeroKit.FieldSig ? e - HeroKit.FieldSig : e) != null) sigAny = true;
			return sigAny;
		}

		// Mastered promoted skills change the plain hits: their own bonus into the fill, their sig
		// streams into the damage. Taking is handled beside the presence soaks, in NewCut.
		int SigSum(Fighter f, HeroSkills.SigWhat what)
		{
			// Heroes, doors, towers and fighters with no army get nothing from sigs; the AnyNewSig
			// check lets every battle with no sig skill skip the loop entirely.
			if (f == null || f.Hero != null || f.IsDoor || f.IsTower || f.Army == null || !AnyNewSig()) return 0;
			int n = 0;
			foreach (var s in HeroSkills.Sigs)
			{
				int rank = Ex(f, s.Id);
				if (rank == 0) continue;
				// One sig can carry several effects; each matching effect adds v scaled by rank,
				// so a rank-2 hero doubles every matching value before the division by HitRageMs.
				foreach (var (who, which, w, v) in s.Effects)
				{
					if (w != what) continue;
					// Line matches the troop type, Job matches the exact troop definition id,
					// Mounted matches any mounted troop, and All matches everyone.
					bool on = who == HeroSkills.SigWho.All
						|| (who == HeroSkills.SigWho.Line && f.Def.Type == which)
						|| (who == HeroSkills.SigWho.Job && f.Def.Id == which)
						|| (who == HeroSkills.SigWho.Mounted && f.Def.Mounted);
					if (on) n += v * rank / HitRageMs;
				}
			}
			return n;
		}
		/// <summary>
		/// The early-damage stream counts only during the fighter's first ten seconds on the field,
		/// measured from EnterMs.
		/// </summary>
		int SigDamage(Fighter f) =>
			SigSum(f, HeroSkills.SigWhat.Damage)
			+ (TimeMs - f.EnterMs < 10000 ? SigSum(f, HeroSkills.SigWhat.EarlyDamage) : 0);

		// The new book, gathered at the hit: hero skills that change only the hit,
		// and hero presence (auras) that reads through the close hits below.
		int NewBonus(Fighter f, Fighter target)
		{
			int b = 0, n;
			if (f.Hero != null)
			{
				// The same skill id 1112 raises a hero's damage after twenty seconds on the field,
				// and in NewCut it softens damage taken before then, so the two halves never
				// overlap.
				if ((n = Own(f, 1112)) > 0 && TimeMs - f.EnterMs >= 20000) b += 200 * n / HitRageMs;
				if ((n = Own(f, 1118)) > 0 && target.Kills > 0) b += 250 * n / HitRageMs;
				if ((n = Own(f, 1214)) > 0) b += 300 * n / HitRageMs;
				// The kill bonus grows by 30 per kill and stops at 300, so kills past the tenth
				// add nothing.
				if ((n = Own(f, 1218)) > 0) b += Math.Min(300, 30 * f.Kills) * n / HitRageMs;
				// The long-range crit adds a flat 750 whatever the rank, and sets lastCrit so the
				// hit shows as a crit; rank raises only the chance.
				if ((n = Own(f, 1311)) > 0 && Grid.Distance(f.Cell, target.Cell) > 4 && Chance(200 * n / HitRageMs))
					{ b += 750; lastCrit = true; }
				if ((n = Own(f, 1312)) > 0 && WildFoe(target)) b += 150 * n / HitRageMs;
				if ((n = Own(f, 1314)) > 0 && (Afflicted(target) || HasBuff(target, BuffKind.MissMore))) b += 200 * n / HitRageMs;
				// Type 6 targets always qualify; any other target qualifies only above eight
				// tenths of its hit points. The long math keeps Hp times 10 from overflowing.
				if ((n = Own(f, 1316)) > 0 && (target.Def.Type == PawnType.Beast || target.Hp * 10L > target.MaxHp * 8L)) b += 250 * n / HitRageMs;
				if ((n = Own(f, 1318)) > 0 && WildFoe(target)) b += 200 * n / HitRageMs;
				// This grows by 20 for each whole ten seconds on the field and caps at 200; for
				// example, 35 seconds in gives 20 times 3, which is 60.
				if ((n = Own(f, 1415)) > 0) b += Math.Min(200, 20 * ((TimeMs - f.EnterMs) / 10000)) * n / HitRageMs;
			}
			else
			{
				if ((n = TroopHero(f, 1211)) > 0 && f.Def.Mounted)       b += 100 * n / HitRageMs;
				if ((n = TroopHero(f, 1310)) > 0 && f.Def.Type == PawnType.Archer)     b += 100 * n / HitRageMs;
				if ((n = TroopHero(f, 1411)) > 0 && (f.Def.Type == PawnType.Sowar || Jobs.IsJob(f.Def.Id))) b += 100 * n / HitRageMs;
				// The aura strengthens from 50 to 80 once the owning hero's army fields three or
				// more distinct troop kinds.
				if ((n = Aura(f.Cell, f.Camp, true, 1116, 3)) > 0)       b += (KindsInTroopOf(f.Camp, 1116) >= 3 ? 80 : 50) * n / HitRageMs;
				b += SigDamage(f);
			}
			// This aura is cast by the opposing camp, so it lowers the bonus of any fighter
			// standing within its reach, hero or troop.
			if ((n = Aura(f.Cell, f.Camp, false, 1217, 2)) > 0)          b -= 100 * n / HitRageMs;
			return b;
		}
		int KindsInTroopOf(int camp, int portrait)
		{
			// Only the first living hero in the camp who owns the portrait is counted; the
			// distinct troop definition ids of its army are what matter, not the number of troops.
			foreach (var h in heroes)
				if (!h.Dead && h.Camp == camp && Own(h, portrait) != 0)
				{
					var seen = new System.Collections.Generic.HashSet<int>();
					foreach (var u in Fighters)
						if (!u.Dead && u.Army == h.Army && u.Hero == null) seen.Add(u.Def.Id);
					return seen.Count;
				}
			return 0;
		}
		int NewCut(Fighter target, Fighter attacker, bool ranged)
		{
			int b = 0, n;
			if (target.Hero != null)
			{
				// This is the defensive half of 1112: heroes take less during their first twenty
				// seconds.
				if ((n = Own(target, 1112)) > 0 && TimeMs - target.EnterMs < 20000) b += 300 * n / HitRageMs;
				if ((n = Own(target, 1114)) > 0)
				{
					int enemies = 0, mine = 0;
					foreach (var x in Fighters) if (!x.Dead && !x.IsDoor && !x.IsTower)
						{ if (x.Camp != target.Camp) enemies++; else if (x.Army == target.Army) mine++; }
					// The soak grows by 30 for each enemy beyond the hero's own army's living
					// fighters, and stops at 300; being outnumbered by ten or more gives the full
					// amount.
					b += Math.Min(300, 30 * Math.Max(0, enemies - mine)) * n / HitRageMs;
				}
			}
			else
			{
				b += SigSum(target, HeroSkills.SigWhat.Taken) + (ranged ? SigSum(target, HeroSkills.SigWhat.RangedTaken) : 0);
				if (attacker?.Hero != null && (n = TroopHero(target, 1115)) > 0)     b += 150 * n / HitRageMs;
				// With 1214 present, the troop's taken value is lowered by 50 whatever the
				// rank.
				if ((n = TroopHero(target, 1214)) > 0)                               b -= 50;
				// Only type-1 troops with at least one fellow from their own army in an adjacent
				// cell gain this, and they gain it once however many neighbours there are.
				if (target.Def.Type == PawnType.Pikeman && (n = TroopHero(target, 1213)) > 0)
					foreach (var x in AlliesWithin(target.Cell, 1, target.Camp))
						if (x != target && x.Army == target.Army) { b += 100 * n / HitRageMs; break; }
			}
			// This soaks only hits struck by heroes, and only while an allied 1313 aura reaches
			// the target.
			if (attacker?.Hero != null && (n = Aura(target.Cell, target.Camp, true, 1313, 2)) > 0) b += 100 * n / HitRageMs;
			return b;
		}
		int NewDodge(Fighter target, Fighter attacker)
		{
			// An attacker with 1317 ignores the dodge aura entirely.
			if (attacker != null && Own(attacker, 1317) > 0) return 0;
			int d = Aura(target.Cell, target.Camp, true, 1412, 2);
			return d <= 0 ? 0 : 100 * d / HitRageMs;
		}
		int NewSwing(Fighter f)
		{
			int g = HitRageMs, n;
			// Each factor multiplies the attack interval, so the effects compound rather than add;
			// the cut applies only while the fighter is below half its hit points.
			if ((n = Own(f, 1215)) > 0 && f.Hp * 2 < f.MaxHp) g = g * (HitRageMs - 200 * n / HitRageMs) / HitRageMs;
			if ((n = Aura(f.Cell, f.Camp, true, 1412, 2)) > 0) g = g * (HitRageMs - 100 * n / HitRageMs) / HitRageMs;
			int s = SigSum(f, HeroSkills.SigWhat.Swing);
			// Sig swing only ever shortens the interval; a zero or negative sum leaves it alone.
			if (s > 0) g = g * (HitRageMs - s) / HitRageMs;
			return g;
		}
		int NewVelocity(Fighter f)
		{
			int v = HitRageMs + SigSum(f, HeroSkills.SigWhat.Speed);
			if (f.Hero == null && f.Def.Mounted && TroopHero(f, 1211) is int n && n > 0) v += 150 * n / HitRageMs;
			return v;
		}
		int NewHp(Fighter f) => SigSum(f, HeroSkills.SigWhat.Hp);
		/// <summary>
		/// The cheat-death buff has no end time, so it lasts until something consumes it.
		/// </summary>
		void NewSpawn(Fighter f) { if (Own(f, 1216) > 0) AddBuff(f, BuffKind.CheatDeath, 0, -1, f); }
		void NewAfterHit(Fighter attacker, Fighter target, int dealt, bool ranged)
		{
			if (attacker == null || target == null) return;
			int n;
			// Once only: a hero struck by a hero charms the striker.
			if (target.Hero != null && attacker.Hero != null && !attacker.Dead
				&& (n = Own(target, 1315)) > 0 && !Spent(target))
			{
				// The permanent RageCut with value HitRageMs also marks the once-only charm as
				// spent; Spent looks for exactly this value and end time, so changing either lets
				// the charm fire again.
				AddBuff(target, BuffKind.RageCut, HitRageMs, -1, target);
				AddBuff(attacker, BuffKind.Charm, 0, 2000 * n / HitRageMs, target);
			}
			// Everything below applies only to hero attackers whose target survived the hit.
			if (attacker.Hero == null || target.Dead) return;
			if ((n = Own(attacker, 1212)) > 0) AddBuff(target, BuffKind.HealCut, 500, 5000, attacker);
			if (ranged && (n = Own(attacker, 1318)) > 0)
				AddBuff(target, BuffKind.Burn, Math.Max(1, attacker.Def.Attack * 100 / HitRageMs * n / HitRageMs), 2000, attacker);
			// A third of the time, one beside the target takes six tenths of the hit.
			if (ranged && (n = Own(attacker, 1410)) > 0 && Chance(333))
			{
				// Splash picks the first living enemy next to the target that is not a door or
				// tower; if there is none, nothing is struck.
				var b = NextBeside(attacker, target);
				if (b != null) Strike(attacker.Id, attacker.Camp, b, Math.Max(1, dealt * 600 / HitRageMs), false, false);
			}
			// While looping, one beside the target takes seven tenths of the hit.
			if (ranged && Own(attacker, 1414) > 0 && Looping(attacker))
			{
				var b = NextBeside(attacker, target);
				if (b != null) Strike(attacker.Id, attacker.Camp, b, Math.Max(1, dealt * 700 / HitRageMs), false, false);
			}
		}
		// Has the once-only cut already been used?
		bool Spent(Fighter f)
		{
			if (f.Buffs != null)
				foreach (var b in f.Buffs)
					if (b.Kind == BuffKind.RageCut && b.Value == HitRageMs && b.UntilMs == int.MaxValue)
						return true;
			return false;
		}
		bool Looping(Fighter f)
		{
			if (f.Buffs != null)
				foreach (var b in f.Buffs)
					if (b.Kind == BuffKind.Lifesteal && b.Value == 1 && TimeMs < b.UntilMs)
						return true;
			return false;
		}
		Fighter NextBeside(Fighter f, Fighter target)
		{
			foreach (var b in EnemiesWithin(target.Cell, 1, f.Camp))
				if (b != target && !b.Dead && !b.IsDoor && !b.IsTower) return b;
			return null;
		}

		// A named skill's amount, per thousand, at the strength its rank gives.
		int Scale(int sc, int x) => x * sc / HitRageMs;

		// A skill blow of pct per thousand of the striker's attack; the dead are passed over.
		void Hit(Fighter f, Fighter e, int pct, bool ranged)
		{
			if (e != null && !e.Dead) SkillHit(f, e, AttackerDamage(f, e, pct), ranged);
		}

		// The leap of a charge: onto the free cell beside the mark, chosen when the skill was aimed.
		void Crash(Fighter f)
		{
			if (f.TargetCell >= 0 && f.TargetCell != f.Cell && occupant[f.TargetCell] == -1) MoveTo(f, f.TargetCell);
		}

		bool LandNamed(Fighter f, int skill, int rank, ref int centre, ref int radius)
		{
			var sc = HeroKit.GetSkill(skill).At(rank);
			// NewSkillLanded runs before the branch on the kind, so both the new and the classic
			// books count as landed, even when the classic skill then returns false for lacking a
			// target.
			NewSkillLanded(f);
			// The skill id carries its rank in the last digit; dividing by ten gives the kind the
			// switch uses.
			int kind = skill / 10;
			if (HeroSkills.IsNew(kind)) return LandNew(f, kind, sc, ref centre, ref radius);
			var target  = f.TargetId >= 0 ? Get(f.TargetId) : null;
			bool hasTarget = target != null && !target.Dead;

			switch (kind)
			{
				// === Cavalry ===
				case 1101: // CavalryHit: big hit, stun, splash
					if (!hasTarget) return false;
					radius = 1; centre = target.Cell;
					Hit(f, target, Scale(sc, 2500), false);
					lastCrit = true;
					if (!target.Dead) AddBuff(target, BuffKind.Stun, 0, 1500, f);
					foreach (var e in EnemiesWithin(target.Cell, 1, f.Camp))
						if (e != target) Hit(f, e, Scale(sc, 800), false);
					break;
				case 1102: // CavalryCharge — charge skill, buff
					if (!hasTarget) return false;
					Crash(f); Hit(f, target, Scale(sc, 2000), false);
					if (!target.Dead) AddBuff(target, BuffKind.Stun, 0, HitRageMs, f);
					foreach (var u in Fighters)
						if (!u.Dead && u.Army == f.Army)
						    AddBuff(u, BuffKind.Velocity, HitRageMs + Scale(sc, 200), 5000, f);
					centre = target.Cell;
					break;
				case 1103: // Pierce: charge line
					if (!hasTarget) return false;
					centre = target.Cell;
					DashThrough(f, target.Cell, 4, Scale(sc, 1500));
					break;
				// === Archery ===
				case 1104: // Volley — ranged aura
					radius = 3; centre = f.Cell;
					foreach (var a in AlliesWithin(f.Cell, 3, f.Camp))
						if (a.Army == f.Army && (a.Def.Type == PawnType.Peltast || a == f))
						    AddBuff(a, BuffKind.Attack, HitRageMs + Scale(sc, 250), 6000, f);
					foreach (var e in EnemiesWithin(f.Cell, 2, f.Camp))
					    AddBuff(e, BuffKind.Velocity, 800, 3000, f);
					break;
				case 1105: // Rejuvenate — heal aura
					radius = 3; centre = f.Cell;
					foreach (var a in AlliesWithin(f.Cell, 3, f.Camp))
					{
						Heal(a, Math.Max(1, a.MaxHp * Scale(sc, 150) / HitRageMs));
						AddBuff(a, BuffKind.DamageTaken, 800, 5000, f);
					}
					break;
				case 1106: // Eruption — shells on the three nearest in the open within six
				{
					var ground = new List<Fighter>();
					var there = EnemiesWithin(f.Cell, 6, f.Camp);
					// Fighters on walls are dropped so that the shells fall only in the open.
					there.RemoveAll(e => e.OnWall);   // it bursts in the open; a door is not ground
					there.Sort((p, q) => Grid.Distance(f.Cell, p.Cell).CompareTo(Grid.Distance(f.Cell, q.Cell)));
					// At most three targets are taken, nearest first; with none in reach no shell
					// flies and the centre is left as it was.
					for (int i = 0; i < there.Count && ground.Count < 3; i++) ground.Add(there[i]);
					Shells(f, ground, 600, Scale(sc, 1500), 500, 0);
					if (ground.Count > 0) centre = ground[0].Cell;
					break;
				}
				case 1107: // Cleave — big blow, splash, mounted attack up
					if (!hasTarget) return false;
					Crash(f); Hit(f, target, Scale(sc, 1800), false);
					foreach (var e in EnemiesWithin(target.Cell, 1, f.Camp))
						if (e != target) Hit(f, e, Scale(sc, HitRageMs), false);
					foreach (var a in Fighters)
						if (!a.Dead && a.Army == f.Army && a.Def.Mounted)
						    AddBuff(a, BuffKind.Attack, HitRageMs + Scale(sc, 200), 5000, f);
					radius = 1; centre = target.Cell;
					break;
					// Protect: allies near take less, from range most of all.
				case 1108:
					radius = 2; centre = f.Cell;
					foreach (var a in AlliesWithin(f.Cell, 2, f.Camp))
					{
						AddBuff(a, BuffKind.RangedTaken, HitRageMs - Scale(sc, 375), 6000, f);
					    AddBuff(a, BuffKind.DamageTaken, HitRageMs - Scale(sc, 200), 6000, f);
					}
					break;
					// Patrol: the troop near runs faster and strikes quicker.
				case 1109:
					radius = 3; centre = f.Cell;
					foreach (var a in AlliesWithin(f.Cell, 3, f.Camp))
					{
						AddBuff(a, BuffKind.Velocity, HitRageMs + Scale(sc, 300), 5000, f);
						AddBuff(a, BuffKind.AttackTime, HitRageMs - Scale(sc, 200), 5000, f);
					}
					break;
					// Convalesce: the troop heals; the hero takes a little more in.
				case 1110:
					radius = 3; centre = f.Cell;
					foreach (var a in AlliesWithin(f.Cell, 3, f.Camp))
						AddBuff(a, BuffKind.Regen, Scale(sc, 40), 5000, f);
					AddBuff(f, BuffKind.DamageTaken, 700, 5000, f);
					break;
				// === Assassin ===
				case 1201: // Backstab: burst, stun
				case 1208: // Backstab: shatter — along the line, and hits those behind
					if (!hasTarget) return false;
					centre = target.Cell;
				    if (kind == 1201)
					{
						radius = 1;
					    Hit(f, target, Scale(sc, 2500), false);
					    if (!target.Dead) AddBuff(target, BuffKind.Stun, 0, 2000, f);
					    foreach (var e in EnemiesWithin(target.Cell, 1, f.Camp))
						    if (e != target) Hit(f, e, Scale(sc, 800), false);
					}
					else // enfilade — along the line the blade took to get here: every foe behind the mark is struck too
					{
						int dist = Grid.Distance(f.Cell, target.Cell);
						// The line runs two cells past the mark; starting the loop at dist strikes
						// only the cells from the mark onward, and the target itself is skipped
						// inside.
						var file = LineFrom(f.Cell, target.Cell, dist + 2);
						Hit(f, target, Scale(sc, 2000), false);
						if (!target.Dead) AddBuff(target, BuffKind.Stun, 0, HitRageMs, f);
						for (int i = dist; i < file.Count; i++)
						{
							var behind = occupant[file[i]];
							var e = behind >= 0 ? Get(behind) : null;
							if (e != null && e != target && e.Camp != f.Camp && !e.IsDoor && !e.IsTower)
							    Hit(f, e, Scale(sc, 1200), false);
						}
					}
					break;
				case 1202: // Flurry: 2 hits
					radius = 1; centre = f.Cell;
					for (int i = 0; i < 2; i++)
					    foreach (var e in EnemiesWithin(f.Cell, 1, f.Camp))
						    Hit(f, e, Scale(sc, HitRageMs), false);
					break;
				case 1203: // Vanish — infantry aura, self-heal
					radius = 3; centre = f.Cell;
					foreach (var a in AlliesWithin(f.Cell, 3, f.Camp))
					    if (a.Def.Type == PawnType.Pikeman || a == f)
					    {
						    AddBuff(a, BuffKind.Attack, HitRageMs + Scale(sc, 200), 6000, f);
						    AddBuff(a, BuffKind.Velocity, 1200, 6000, f);
					    }
					Heal(f, f.MaxHp / 10);
					break;
				case 1204: // Caltrops — rout aura + damage
					radius = 2; centre = f.Cell;
					foreach (var e in EnemiesWithin(f.Cell, 2, f.Camp))
					    Hit(f, e, Scale(sc, 1200), false);
					foreach (var a in AlliesWithin(f.Cell, 2, f.Camp))
					    if (a.Def.Type == PawnType.Pikeman || a == f)
					    	AddBuff(a, BuffKind.DamageTaken, HitRageMs - Scale(sc, 350), 5000, f);
					break;
				case 1205: // Shadow Step — teleport + soft strike
					if (!hasTarget) return false;
					Crash(f); Hit(f, target, Scale(sc, 3000), false);
					// A kill refunds half the hero's rage.
					if (target.Dead) f.Rage = HeroRage(f) / 2;
					centre = target.Cell;
					break;
				case 1206: // Smoke Bomb — cleanse nearby + attack buff
					if (hasTarget) Hit(f, target, Scale(sc, 1500), false);
					radius = 2; centre = f.Cell;
					foreach (var a in AlliesWithin(f.Cell, 2, f.Camp))
					{
						Cleanse(a);
					    AddBuff(a, BuffKind.Attack, HitRageMs + Scale(sc, 200), 5000, f);
					}
					break;
				case 1207: // Ambush — charge in, the troop speeds up and strikes harder
					if (!hasTarget) return false;
					Crash(f); Hit(f, target, Scale(sc, 1500), false);
					radius = 4; centre = f.Cell;
					foreach (var a in AlliesWithin(f.Cell, 4, f.Camp))
					    if (a.Army == f.Army && a.Hero == null)
					    {
						    AddBuff(a, BuffKind.Velocity, HitRageMs + 300, 5000, f);
						    AddBuff(a, BuffKind.Attack, HitRageMs + Scale(sc, 150), 5000, f);
					    }
					break;
				case 1209: // Arrows In the Face — ranged aura
					radius = 2; centre = f.Cell;
					foreach (var a in AlliesWithin(f.Cell, 2, f.Camp))
					    if (a.Def.Type == PawnType.Pikeman || a == f)
					    {
						    AddBuff(a, BuffKind.RangedTaken, HitRageMs - Scale(sc, 400), 6000, f);
						    AddBuff(a, BuffKind.Lifesteal, Scale(sc, 200), 6000, f);
					    }
					break;
				case 1210: // Hit the Lathe — mounted aura
				    radius = 3; centre = f.Cell;
					foreach (var a in Fighters)
					    if (!a.Dead && a.Army == f.Army && a.Def.Mounted)
					    {
						    AddBuff(a, BuffKind.Velocity, HitRageMs + 300, 6000, f);
						    AddBuff(a, BuffKind.Attack, HitRageMs + Scale(sc, 150), 6000, f);
					    }
					break;
				// === Gunner ===
				case 1301: // Chip: a heavy round; a kill slows the troops around it
				{
				    if (!hasTarget) return false;
					Hit(f, target, Scale(sc, 3500), true);
					if (target.Dead)
						foreach (var e in EnemiesWithin(target.Cell, 3, f.Camp))
							if (e.Hero == null) AddBuff(e, BuffKind.AttackTime, 1250, 4000, f);
					centre = target.Cell;
					break;
				}
				case 1302: // Chip rack: five shrapnel bits
				{
					var ground = EnemiesWithin(f.Cell, f.Def.Range, f.Camp);
				    ground.RemoveAll(e => e.OnWall);
				    // Targets are ordered by how much the firer's hits count against each
				    // target's kind (CounterFactor), highest first.
				    ground.Sort((a, b) => CounterFactor(f, b).CompareTo(CounterFactor(f, a)));
				    var shells = new List<Fighter>();
				    for (int i = 0; i < 5 && ground.Count > 0; i++)
				        shells.Add(ground[i % ground.Count]);
				    Shells(f, shells, 400, Scale(sc, 700), 0, 0);
				    if (hasTarget) centre = target.Cell;
					break;
				}
				case 1303: // Crippling shot: take-more and a round
					if (!hasTarget) return false;
					AddBuff(target, BuffKind.DamageTaken, HitRageMs + Scale(sc, 250), 8000, f);
				    Hit(f, target, Scale(sc, 2000), true);
				    centre = target.Cell;
				    break;
				case 1304: // Cluster round: crit + mini-stun
					if (!hasTarget) return false;
				    Hit(f, target, Scale(sc, 3000), true);
					lastCrit = true;
				    if (!target.Dead) AddBuff(target, BuffKind.Stun, 0, HitRageMs, f);
				    centre = target.Cell;
				    break;
				case 1305: // Cull round: the mark and up to 2 more nearby, heals from what it deals
				{
				    if (!hasTarget) return false;
				    var targets = new List<Fighter> { target };
					var others = EnemiesWithin(target.Cell, f.Def.Range, f.Camp);
					others.RemoveAll(e => e == target || e.OnWall);
					others.Sort((p, q) => Grid.Distance(target.Cell, p.Cell).CompareTo(Grid.Distance(target.Cell, q.Cell)));
					// The extra targets are the two nearest to the mark within the firer's range,
					// with wall fighters left out.
					for (int i = 0; i < 2 && i < others.Count; i++) targets.Add(others[i]);
					int soaked = 0;
					foreach (var t in targets)
					{
						int before = t.Hp;
					    Hit(f, t, Scale(sc, 1200), true);
					    soaked += Math.Max(0, before - t.Hp);
					}
					// Half of the hit points actually removed is shared out as healing among up to
					// three of the most hurt.
					HealMostHurt(f, 3, soaked / 2);
				    centre = target.Cell;
					break;
				}
				case 1306: // Rapid: four shells
				{
					var ground = EnemiesWithin(f.Cell, f.Def.Range, f.Camp);
					ground.RemoveAll(e => e.OnWall);
					ground.Sort((a, b) => CounterFactor(f, b).CompareTo(CounterFactor(f, a)));
					var shells = new List<Fighter>();
					for (int i = 0; i < 4 && ground.Count > 0; i++)
						shells.Add(ground[i % ground.Count]);
					Shells(f, shells, HitRageMs, Scale(sc, 900), 0, 150);
				    if (hasTarget) centre = target.Cell;
				    break;
				}
				case 1307: // Incendiary: burn and weaken around the mark
					if (!hasTarget) return false;
					radius = 1; centre = target.Cell;
				    int dps = Math.Max(1, f.Def.Attack * Scale(sc, 300) / HitRageMs);
				    foreach (var e in EnemiesWithin(target.Cell, 1, f.Camp))
				    {
					    AddBuff(e, BuffKind.Burn, dps, 5000, f);
					    AddBuff(e, BuffKind.Attack, 850, 5000, f);
					    HitRage(e);
				    }
					break;
				case 1308: // Bullseye: shells on six at random within reach
					Shells(f, RandomEnemiesWithin(f.Cell, f.Def.Range + 2, f.Camp, 6), 2000, Scale(sc, HitRageMs), 0, 100);
					radius = f.Def.Range + 2; centre = f.Cell;
					break;
				case 1309: // Blitz: 8 shells, 2-radius, ground-burst
				{
				    if (!hasTarget) return false;
					Shells(f, RandomEnemiesWithin(target.Cell, 2, f.Camp, 8), 2000, Scale(sc, 600), 0, 0);
					radius = 2; centre = target.Cell;
					break;
				}
				// === Snare / hand-grenade ===
				case 1401: // Drag Line: strike along the line to the mark, burn each hit
				case 1404: // Crush Leg: hit around the mark, and they miss more
				case 1406: // Flame Trap: a shell on the mark, and one kind of troop strikes harder
				case 1407: // Grapple: pull them together at the mark, stun each hit
				case 1408: // Snag: slow, take-more
					if (!hasTarget) return false;
					centre = target.Cell;
					if (kind == 1401)
					{
						int dist = Grid.Distance(f.Cell, target.Cell);
						var line = LineFrom(f.Cell, target.Cell, dist + 2);
						int burn = Math.Max(1, f.Def.Attack * Scale(sc, 250) / HitRageMs);
						// The drag line hits from three cells short of the mark to two cells past
						// it, skipping empty cells, allies, doors and towers.
						for (int i = Math.Max(0, dist - 3); i < line.Count; i++)
						{
							int o = occupant[line[i]];
							var e = o >= 0 ? Get(o) : null;
							if (e == null || e.Dead || e.Camp == f.Camp || e.IsDoor || e.IsTower) continue;
						    Hit(f, e, Scale(sc, 1500), true);
							if (e.Dead) continue;
						    AddBuff(e, BuffKind.Burn, burn, 4000, f);
						}
						centre = target.Cell;
						break;
					}
					if (kind == 1404)
					{
						radius = 2;
						foreach (var e in EnemiesWithin(target.Cell, 2, f.Camp))
						{
							Hit(f, e, Scale(sc, HitRageMs), true);
							if (e.Dead) continue;
							AddBuff(e, BuffKind.MissMore, 300, 3000, f);
						}
						centre = target.Cell;
						break;
					}
					if (kind == 1406)
					{
						radius = 1;
					    var shells = new List<Fighter> { target };
						Shells(f, shells, 0, Scale(sc, 2500), 400, 0);
						foreach (var a in Fighters)
						    if (!a.Dead && a.Army == f.Army && a.Def.Type == PawnType.Machine)
						    	AddBuff(a, BuffKind.Attack, HitRageMs + Scale(sc, 250), 6000, f);
						break;
					}
					if (kind == 1407)
					{
						radius = 2;
						// Pull happens first, so the struck ring is counted after the gathered
						// foes have moved.
						Pull(target.Cell, 2, f.Camp);
						foreach (var e in EnemiesWithin(target.Cell, 2, f.Camp))
						{
							Hit(f, e, Scale(sc, 1500), true);
							if (e.Dead) continue;
							AddBuff(e, BuffKind.Stun, 0, HitRageMs, f);
						}
						break;
					}
					if (kind == 1408)
					{
						radius = 3;
						foreach (var e in EnemiesWithin(target.Cell, 3, f.Camp))
						{
							AddBuff(e, BuffKind.Velocity, 500, 4000, f);
							AddBuff(e, BuffKind.DamageTaken, HitRageMs + Scale(sc, 200), 4000, f);
							HitRage(e);
						}
						break;
					}
					break;
				case 1402: // Piledriver — hit, stun and slow around the mark
					if (!hasTarget) return false;
					radius = 2; centre = target.Cell;
					foreach (var e in EnemiesWithin(target.Cell, 2, f.Camp))
					{
						Hit(f, e, Scale(sc, HitRageMs), true);
					    if (e.Dead) continue;
					    AddBuff(e, BuffKind.Stun, 0, 1500, f);
					    AddBuff(e, BuffKind.Velocity, 600, 5500, f);
					}
					break;
				case 1403: // Charm
					if (!hasTarget) return false;
					AddBuff(target, BuffKind.Charm, 0, Scale(sc, 4000), f);
					centre = target.Cell;
					break;
				case 1405: // Demoralise — battlecry
					if (!hasTarget) return false;
					radius = 1; centre = target.Cell;
					foreach (var e in EnemiesWithin(target.Cell, 1, f.Camp))
					{
						AddBuff(e, BuffKind.Attack, HitRageMs - Scale(sc, 300), 5000, f);
						AddBuff(e, BuffKind.AttackTime, 1200, 5000, f);
						HitRage(e);
					}
					break;
			}
			// Every handled kind, and any kind the switch does not list, reports success; false
			// means only that a target was needed and none was alive.
			return true;
		}
	}
}
