/*
 * Picks at most one idle-realm reminder at a time and shows it as a card that slides in at the
 * bottom right of the screen. Update polls on a throttle and checks a set of gates: nothing else
 * is open, a warm-up time has passed since start, and a gap has passed since the last card. It
 * then walks Due's lazily built list in its fixed order and shows the first entry that is neither
 * switched off in the profile nor shown within its repeat gap. The open canvas, the tick state and
 * the per-key show times are shared: Show sets them, Build draws from them, and Done reads them to
 * store a don't-remind-me answer before Close destroys the card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View
{
	/// <summary>The gentle reminders: the realm's idle lists, spoken when the player stops: hungry
	/// villagers, a wounded unit lying at home, a job or blueprint dealt but never picked, an empty duty
	/// slot, unused scrolls and books, weapons no soldier carries, an empty drill queue. Never when Busy,
	/// and the don't-remind-me answer is remembered per list.</summary>
	public sealed class Reminders : MonoBehaviour
	{
		public WorldView View;

		/// <summary>
		/// True when the player has turned this reminder key off; the set lives in the saved
		/// profile, so the answer lasts beyond this session.
		/// </summary>
		public static bool Off(string key) => Profile.Current.remindersOff.Contains(key);

		// An open game screen or a running step holds back every reminder.
		private static bool Busy =>
			ModeTour.Running != null ||
			WorldSession.Chapter != null || StoryRunner.Talking || HelpBook.IsOpen || ResourceGuide.IsOpen ||
			AreaArmies.IsOpen || HeroChoice.IsOpen || AskPopup.IsOpen || BattleResult.IsOpen ||
			(WorldSession.Online && (NetClient.Instance == null || NetClient.Instance.Status != NetClient.State.Ready || NetClient.Instance.Player < 0)) ||
			WorldSession.Observer;
		/// <summary>
		/// Seconds of unscaled time: FirstAfter is the warm-up after Start, Gap is the minimum time
		/// between any two cards, Again is how long one key waits before it can show again, and
		/// Every is the poll interval while no card is open.
		/// </summary>
		private const float FirstAfter = 90, Gap = 180, Again = 900, Every = 5;

		private float startedAt, nextCheck;
		/// <summary>
		/// Starts far in the past so the Gap check passes before anything has been shown.
		/// </summary>
		private float lastShown = -9999;
		/// <summary>
		/// Last show time per key; it feeds both the Again check and LastKey.
		/// </summary>
		private readonly Dictionary<string, float> shownAt = new Dictionary<string, float>();
		/// <summary>
		/// Non-null exactly while a card is open; Update also uses it to poll once a second instead
		/// of every five.
		/// </summary>
		private Canvas canvas;

		public static readonly (string Key, string Item)[] All =
		{
			("weapons", "Weapons nobody carries"), ("drill", "Free Drill Ground places"), ("clinic", "Wounded at the Clinic"),
			("scrolls", "Unspent EXP Scrolls"), ("books", "Books for the research"), ("job", "A job ready to unlock"),
			("duty", "An empty Admin Duty slot"), ("hungry", "Hungry villagers")
		};

		private void Start() => startedAt = Time.unscaledTime;

		private void Update()
		{
			// Unscaled time keeps the throttle and all gaps running while the game is paused or
			// time-scaled.
			if (Time.unscaledTime < nextCheck) return;
			nextCheck = Time.unscaledTime + (canvas != null ? 1 : Every);
			if (View == null || WorldSession.World == null) return;
			// A due mode tour closes the reminder and is played instead.
			if (ModeTour.Due) { Close(); ModeTour.Play(HelpBook.CurrentMode); return; }
			// Example: if startedAt is 10 and the last card was at 200, nothing shows before time
			// 380, since 380 - 200 reaches the 180-second Gap.
			if (canvas != null || Busy || (View != null && View.AnyCardOpen) || StoryRunner.AnyTest || Time.unscaledTime - startedAt < FirstAfter || Time.unscaledTime - lastShown < Gap) return;
			// Due is ordered, so hunger is checked first and a later entry shows only when every
			// earlier one is off or waiting.
			foreach (var r in Due())
			{
				if (Off(r.Key)) continue;
				// A list that was shown and is still due waits out its own longer gap.
				if (shownAt.TryGetValue(r.Key, out var at) && Time.unscaledTime - at < Again) continue;
				Show(r);
				break;
			}
		}

		/// <summary>Shows the first due reminder at once (test entry: no gates, no waiting).</summary>
		public bool ShowFirstDue()
		{
			Close();
			// Ignores Off, Busy and all gaps; it returns false when the realm has nothing due.
			foreach (var r in Due()) { Show(r); return true; }
			return false;
		}

		public void TickForTest()
		{
			// Turns the tick on and redraws the open card for the most recently shown key, but
			// only while that key is still due.
			tick = true;
			if (canvas != null && shownAt.Count > 0)
			{
				var key = LastKey();
				foreach (var r in Due()) if (r.Key == key) { Build((RectTransform)canvas.transform.GetChild(0), r); break; }
			}
		}

		private struct Reminder
		{
			public string Key, Title, Text;
			public Action ShowMe;
		}

		/// <summary>
		/// A lazy iterator: each condition is evaluated only as far as the caller pulls, and the
		/// ShowMe lambdas capture the realm and the view of this call.
		/// </summary>
		private IEnumerable<Reminder> Due()
		{
			var w = WorldSession.World;
			int me = WorldSession.Me;
			var r = w.RealmOf(me);
			// No realm, or a player with no capital, gets no reminders at all.
			if (r == null || w.Players[me].Capital < 0) yield break;
			if (r.Starving)
				yield return new Reminder { Key = "hungry", Title = "Hungry villagers", ShowMe = () => ResourceGuide.Show(r, Res.Food),
					Text = "Your food has run out: villagers go hungry and leave, and soldiers can't be fed. Build Farms, or buy food at the Market." };
			// Counts armoury stock that is neither a free weapon nor gear, and clamps negative
			// counts to zero.
			int weapons = r.Armoury.Sum(kv => !World.FreeWeapon(kv.Key) && !GearTable.IsGear(kv.Key) ? Math.Max(0, kv.Value) : 0);
			if (weapons > 0)
				yield return new Reminder { Key = "weapons", Title = $"Weapons in the armoury", ShowMe = () => View.OpenArmiesCard(),
					Text = $"{weapons} weapon{S(weapons)} wait{(weapons == 1 ? "s" : "")} in your armoury and no soldier carries {(weapons == 1 ? "it" : "them")}. A weapon only helps in a unit's hands: equip it on the unit's card." };
			int wounded = r.Wounded.Count, beds = w.HealPlaces(me);
			// Needs free heal places: for example, 3 wounded, 4 beds and 1 queued heal give 3 free
			// places and the text reads "3 heal places are free".
			if (wounded > 0 && beds > r.HealQueue.Count)
				yield return new Reminder { Key = "clinic", Title = "Wounded at the Clinic", ShowMe = () => View.ShowBuilding(World.Clinic),
					Text = $"{wounded} wounded unit{S(wounded)} wait{(wounded == 1 ? "s" : "")} at your Clinic and {beds - r.HealQueue.Count} heal place{S(beds - r.HealQueue.Count)} {(beds - r.HealQueue.Count == 1 ? "is" : "are")} free. Heal them to have them back in your troops." };
			if (w.DrillLevel(me) > 0 && r.DrillQueue.Count == 0 && r.Unlocked.Count > 0)
				yield return new Reminder { Key = "drill", Title = "Nobody at the Drill Ground", ShowMe = () => View.ShowBuilding(World.DrillGround),
					Text = $"Your Drill Ground's queue is empty. Units train there a level at a time, up to level {w.MaxUnitLevel(me)}: queue them from their troop's card." };
			if (w.NextJobSlot(me) >= 0)
				yield return new Reminder { Key = "job", Title = "A job slot to fill", ShowMe = () => View.ShowBuilding(29),
					Text = "A Barracks job slot has three jobs dealt: pick one. The Barracks recruits the jobs you picked; jobs give soldiers an active skill and a passive." };
			if (w.NextSmithSlot(me) >= 0)
				yield return new Reminder { Key = "blueprint", Title = "A blueprint to pick", ShowMe = () => View.ShowBuilding(World.Blacksmith),
					Text = "A Blacksmith slot has three blueprints dealt: pick one to forge." };
			int scrolls = r.Amount(Res.Scrolls);
			if (scrolls > 0)
				yield return new Reminder { Key = "scrolls", Title = $"EXP Scrolls to use", ShowMe = () => View.OpenArmiesCard(),
					Text = $"You have {scrolls} EXP Scroll{S(scrolls)}. Each raises a unit a level at once, at home: open the unit's card." };
			int books = r.Amount(Res.Books);
			if (books > 0 && r.Researching != 0)
				yield return new Reminder { Key = "books", Title = "Books for the research", ShowMe = () => View.StoryOpenResearch(),
					Text = $"You have {books} Book{S(books)}. Read them into the research under way: each saves a minute." };
			var p = w.PoliciesOf(me);
			if (p != null && p.Slots.Length > 0)
				for (int t = 0; t < p.Slots.Length; t++)
					if (w.SlotOpen(me, t) && p.Slots[t].Id == 0)
					{
						// Only the first open and empty slot produces a reminder; the break keeps
						// the list to one duty entry.
						yield return new Reminder { Key = "duty", Title = "An empty Admin Duty slot", ShowMe = () => View.OpenDutyCard(),
							Text = "An Admin Duty slot is open and holds no policy. Enact one for a lasting bonus to your realm." };
						break;
					}
		}

		// ---- the card
		private static string S(int n) => n == 1 ? "" : "s";

		/// <summary>
		/// The don't-remind-me state of the open card; Show resets it and each tap flips it.
		/// </summary>
		private bool tick;

		private void Show(Reminder r)
		{
			lastShown = Time.unscaledTime;
			// Both times are set before drawing, so LastKey names this card's key from now on.
			shownAt[r.Key] = Time.unscaledTime;
			tick = false;
			canvas = Ui.Canvas("Reminder", 45);
			var holder = Ui.At(Ui.Rect(canvas.transform as RectTransform, "Holder"), new Vector2(1, 0), new Vector2(1, 0), new Vector2(-24, ScreenFit.Portrait ? 290 : 160), new Vector2(640, 330));
			// Shrinks the 640-wide card on narrow canvases: a canvas 552 wide gives (552 - 32) /
			// 640 = 0.8125, and any canvas 672 or wider keeps scale 1.
			var s = Mathf.Min(1, (ScreenFit.CanvasWidth - 32) / 640);
			holder.localScale = new Vector3(s, s, 1);
			Build(holder, r);
			Tween.SlideIn(holder, new Vector2(640, 0), 0.35f, 0);
		}

		/// <summary>Draws or refreshes the card's root (called on open and when the tick is ticked).</summary>
		private void Build(RectTransform holder, Reminder r)
		{
			// Build is called again on every tap of the tick, so the old card is removed first and
			// the new one is drawn in its place.
			for (int i = holder.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(holder.GetChild(i).gameObject);
			var card = Gui.Spawn("BasicFrame_Rectangle_04_Border_Ivory", holder);
			Ui.Fill(card, 0);
			card.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0);
			Gui.TopLeft(Gui.Picture(card, "Item_Bell_01_Gold", 64).rectTransform, 22, 18, 64, 64);
			Gui.TopLeft(Gui.Text(card, $"<b>{r.Title}</b>", 32, GuiPro.Ink, TextAlignmentOptions.Left).rectTransform, 98, 24, 460, 50);
			Gui.Pressable(Gui.TopLeft(Gui.Spawn("Button_Close_Circle_01", card), 562, 12, 62, 64), Later);
			var body = Gui.Text(card, r.Text, 24, GuiPro.InkWarm, TextAlignmentOptions.TopLeft);
			body.textWrappingMode = TextWrappingModes.Normal;
			Gui.TopLeft(body.rectTransform, 26, 86, 588, 120);
			body.enableAutoSizing = true; body.fontSizeMin = 16; body.fontSizeMax = 24;
			// The don't-remind-me tick: when ticked, the key is remembered once 'Show me' or
			// 'Later' closes the card.
			var box = Gui.TopLeft(Gui.Spawn(tick ? "ItemFrame_01_Normal_Yellow" : "ItemFrame_01_Normal_Gray", card), 26, 224, 56, 56);
			if (tick) Ui.Fill(Gui.Text(box, "X", 34, Color.white, TextAlignmentOptions.Center, false, true).rectTransform, 0);
			// The whole row, tick and words, is the tap target.
			var label = Gui.Text(card, "Don't remind me again", 24, GuiPro.Ink, TextAlignmentOptions.Left);
			Gui.TopLeft(label.rectTransform, 92, 230, 300, 44);
			label.raycastTarget = true;
			Gui.Pressable(Gui.TopLeft(Ui.Rect(card, "Tick"), 20, 218, 360, 68), () => { tick = !tick; Build(holder, r); });
			// The action is read into a local before Done closes the card, and it runs only after
			// the don't-remind-me answer has been stored.
			Gui.TopLeft(Gui.Button(card, "Show me", ButtonStyle.Go, () => { var go = r.ShowMe; Done(r.Key); go?.Invoke(); }, 72, 200).transform as RectTransform, 414, 216, 200, 72);
		}

		private void Later() => Done(null);

		private void Done(string key)
		{
			// Later passes no key, so the card's own key is recovered as the most recently shown
			// one.
			if (tick && key == null) key = LastKey();
			// The key is added only when it is not already off, which keeps the list free of
			// duplicates and avoids an extra save.
			if (tick && key != null && !Off(key)) { Profile.Current.remindersOff.Add(key); Profile.Current.Save(); }
			Close();
		}

		private string LastKey()
		{
			string k = null; float latest = -1;
			// Picks the key with the greatest show time; it returns null when nothing has been
			// shown.
			foreach (var kv in shownAt) if (kv.Value > latest) { latest = kv.Value; k = kv.Key; }
			return k;
		}

		private void Close()
		{
			if (canvas != null) UnityEngine.Object.Destroy(canvas.gameObject);
			canvas = null;
		}

		/// <summary>
		/// Removes an open card together with this component.
		/// </summary>
		private void OnDestroy() => Close();
	}
}
