/*
 * Builds three popups that share one canvas field: a list of goods with their hourly change, a
 * guide page for a single resource, and a page listing what an action is short of. Each page calls
 * Close before building, so only one of these pages is up at a time, and IsOpen reads the same
 * field. On every page the dimmed backdrop and the close button call Close. Rows on the goods and
 * shortage pages open Show for their resource, and Show replaces the page that opened it. The
 * guide text for each resource comes from the Text table, looked up by resource index.
 */
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View {
	/// <summary>A page that explains one resource, what it is for and how to get it.</summary>
	public static class ResourceGuide {
		/// <summary>
		/// The canvas of whichever page is open, or null when none is; all three pages write it and
		/// Close clears it.
		/// </summary>
		private static Canvas canvas;

		// what each resource is, what it is for, and how to get more
		private static readonly (string what, string uses, string gets)[] Text = {
			("Bread and grain from your fields.",
			 "Villagers eat it, soldiers eat it, and recruiting and training cost it. If it runs out, villagers go hungry and leave.",
			 "Build Farms on farmland plots and raise their level. Hold more farmland. Trade for it at the Market. Taking plots brings plunder."),
			("Timber from the forests.",
			 "Most buildings, their upgrades and the Village Hall need it; so do wall rings.",
			 "Build Lumber Camps on forest plots and raise their level. Hold more forest plots, the higher their level the better."),
			("Cut stone from quarries.",
			 "Bigger buildings, the Village Hall's levels, wall rings and the castle door.",
			 "Build Quarries on quarry plots and raise their level. Hold more quarry plots."),
			("Coin, the realm's money.",
			 "Recruiting soldiers and heroes, training, research, upgrades and soldiers' pay.",
			 "Villagers pay taxes (raise them on the Realm card, but happiness drops). Build Markets and a Harbour; later, Gold Mines on quarry plots. More villagers pay more tax."),
			("Ore for weapons and tools, from the Kingdom Age.",
			 "Weapons forged at the Blacksmith, the Kingdom Age's soldiers and buildings, recasting exclusive weapons.",
			 "Build an Iron Mine on a quarry plot; in the Industrial Age a Steel Mill makes far more (it burns oil)."),
			("What your scholars learn, from the Kingdom Age.",
			 "Research: each new idea opens buildings, soldiers or the next age.",
			 "Build a School, then a University, and later a Laboratory. The great works make a lot of it."),
			("Oil from the ground, from the Industrial Age.",
			 "Factories and Steel Mills burn it; armoured soldiers run on it.",
			 "Build Oil Wells on your plots."),
			("The glowing crystal of the Space Age.",
			 "The Space Age's buildings, soldiers and the colony ship.",
			 "Build Crystal Drills on quarry plots."),
			("Wood burnt slowly into charcoal, from the Kingdom Age.",
			 "The fuel that melts iron into steel at a Smelter.",
			 "Build a Charcoal Kiln on a forest plot (after Iron Working). It burns wood, so keep your Lumber Camps busy."),
			("Iron melted with charcoal, from the Kingdom Age.",
			 "The Kingdom Age's weapons and later ones are forged with it; the Factory makes nails from it.",
			 "Build a Smelter (after Iron Working). It needs iron from an Iron Mine and charcoal from a Charcoal Kiln."),
			("Hides from your cattle.",
			 "Books are bound in it at a Scriptorium.",
			 "Turn a Farm at level 3 into a Livestock Farm, from its card."),
			("Fleece from your sheep.",
			 "Villagers wear it: while you have wool, they are happier (+5). They wear out a little each minute.",
			 "Turn a Farm at level 3 into a Livestock Farm, from its card."),
			("Steel worked into nails, from the Industrial Age.",
			 "The Industrial and Space Ages' buildings are built with them.",
			 "Build a Factory (after Mass Production). It needs steel and oil."),
			("Knowledge bound in leather, from the Kingdom Age.",
			 "Read them into the research under way: each one saves a minute (the Research card). The War Academy writes scrolls from them.",
			 "Build a Scriptorium. It needs knowledge from your schools and leather from a Livestock Farm."),
			("The lessons of war, written down, from the Kingdom Age.",
			 "One raises a unit a level at once, at home, with no wait at the Drill Ground (the unit's card).",
			 "Build a War Academy. It needs books and gold.")
		};

		/// <summary>
		/// True from the moment any page is built until Close runs.
		/// </summary>
		public static bool IsOpen => canvas != null;

		/// <summary>The crafted goods the realm holds, with how much it gained or lost an hour.
		/// Tap one to read its guide.</summary>
		public static void ShowGoods(Realm r) {
			// Closing first lets the new list replace any open page; a null realm then leaves
			// nothing on screen.
			Close();
			if (r == null) return;
			canvas = Ui.Canvas("Goods", 60);
			var root = (RectTransform)canvas.transform;
			// A half-transparent full-screen backdrop; tapping it, outside the window, closes the
			// page.
			var dim = Gui.Block(root, new Color(0.05f, 0.04f, 0.03f, 0.5f), "Dim").rectTransform; Ui.Fill(dim);
			Gui.Pressable(dim, Close);
			var win = Ui.At(Ui.Rect(root, "Fit"), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(900, 760));
			// Scales the 900 by 760 window down, never up, to the canvas width less a 32-unit
			// margin; 1048/760 is above 1, so width decides, e.g. a 720-wide canvas gives
			// (720-32)/900, about 0.76.
			float fit = Mathf.Min(1f, (ScreenFit.CanvasWidth - 32) / 900f, 1048f / 760f);
			win.localScale = new Vector3(fit, fit, 1);
			var box = Gui.Spawn("Popup_Box_02_DecoLine_Basic", win); Ui.Fill(box);
			Gui.SetText(Gui.TopLeft(Gui.Spawn("Label_Tapered_01_Yellow", box), 250, 26, 400, 62), "GOODS");
			Gui.Pressable(Gui.TopLeft(Gui.Spawn("Button_Close_Circle_01", box), 780, 20, 90, 92), Close);

			float y = 120;
			// Only resource indices from 8 up to Res.Count get a row, each 78 tall, with rows
			// stepped 86 apart from y = 120.
			for (int res = 8; res < Res.Count; res++) {
				// Copies the loop index so each row's tap handler captures its own resource, not
				// the shared loop variable.
				int keep = res;
				// A resource shows figures only once the realm's era has reached the era it comes
				// from; before that the row names that era instead.
				bool has = Res.FromEra[res] <= r.Era;
				var line = Gui.TopLeft(Gui.Spawn("BasicFrame_Rectangle_04_Border_Ivory", box), 60, y, 780, 78);
				Gui.TopLeft(Gui.Picture(line, WorldView.CostIconOf(res), 56).rectTransform, 14, 11, 56, 56);
				// The net figure is scaled by 60 to give the "an hour" value; income 5 and upkeep
				// 2 show as +180.
				int perHour = (r.Income[res] - r.Upkeep[res]) * 60;
				// Green covers zero and gains, red covers losses; the plus sign is added only
				// above zero, since N0 already prints the minus.
				string how = has
					? "<b>" + Res.Names[res] + "</b>   " + r.Amount(res).ToString("N0")
						+ "   <color=" + (perHour >= 0 ? "#3FA34D" : "#D9483B") + ">"
						+ (perHour > 0 ? "+" : "") + perHour.ToString("N0") + " an hour</color>"
					: "<b>" + Res.Names[res] + "</b>   <color=#9A8B76>comes with the "
						+ World.EraNames[Res.FromEra[res]] + "</color>";
				var title = Gui.Text(line, how, 28f, GuiPro.Ink, TextAlignmentOptions.Left);
				Gui.TopLeft(title.rectTransform, 86, 14, 660, 50);
				title.enableAutoSizing = true; title.fontSizeMin = 18; title.fontSizeMax = 28;
				Gui.Pressable(line, () => Show(r, keep));
				y += 86;
			}
			Tween.PopIn(box);
		}

		/// <summary>The page for one resource. <paramref name="r"/> only for what the
		/// realm has and how much it is making.</summary>
		public static void Show(Realm r, int res) {
			Close();
			// Close runs before the checks, so a null realm or an out-of-range index still removes
			// any open page and shows nothing.
			if (r == null || res < 0 || res >= Res.Count) return;
			canvas = Ui.Canvas("Resource guide", 60);
			var root = (RectTransform)canvas.transform;
			var dim = Gui.Block(root, new Color(0.05f, 0.04f, 0.03f, 0.5f), "Dim").rectTransform; Ui.Fill(dim);
			Gui.Pressable(dim, Close);
			var win = Ui.At(Ui.Rect(root, "Fit"), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(980, 700));
			// Same fitting as the goods list but for a 980 by 700 window; 1048/700 is above 1, so
			// width limits the scale.
			float fit = Mathf.Min(1f, (ScreenFit.CanvasWidth - 32) / 980f, 1048f / 700f);
			win.localScale = new Vector3(fit, fit, 1);
			var box = Gui.Spawn("Popup_Box_02_DecoLine_Basic", win); Ui.Fill(box);
			Gui.SetText(Gui.TopLeft(Gui.Spawn("Label_Tapered_01_Yellow", box), 250, 26, 480, 62), Res.Names[res].ToUpperInvariant());
			Gui.Pressable(Gui.TopLeft(Gui.Spawn("Button_Close_Circle_01", box), 860, 20, 90, 92), Close);
			Gui.TopLeft(Gui.Picture(box, WorldView.CostIconOf(res), 110).rectTransform, 70, 110, 110, 110);

			// the figures today
			int got = r.Income[res] * 60, used = r.Upkeep[res] * 60, net = got - used;
			string sign = net > 0 ? "+" : "", col = net >= 0 ? "#3FA34D" : "#D9483B";
			var have = Gui.Text(box, "<b>" + r.Amount(res).ToString("N0") + "</b> in store"
				+ "\n<color=" + col + "><b>" + sign + net.ToString("N0") + "</b> an hour</color>"
				+ "  <size=24>(" + got.ToString("N0") + " made, " + used.ToString("N0") + " used)</size>", 34, GuiPro.Ink, TextAlignmentOptions.Left);
			Gui.TopLeft(have.rectTransform, 200, 112, 710, 110);
			have.enableAutoSizing = true; have.fontSizeMin = 20; have.fontSizeMax = 34;

			// A resource with no entry in Text gets its name with a full stop and empty use and
			// source sections.
			var (what, uses, gets) = res < Text.Length ? Text[res] : (Res.Names[res] + ".", "", "");
			var body = Gui.Text(box, what + "\n\n<b>What it is for</b>\n" + uses + "\n\n<b>How to get more</b>\n" + gets, 26, GuiPro.Ink, TextAlignmentOptions.TopLeft);
			body.textWrappingMode = TextWrappingModes.Normal;
			Gui.TopLeft(body.rectTransform, 70, 240, 840, 410);
			body.enableAutoSizing = true; body.fontSizeMin = 17; body.fontSizeMax = 26;
			Tween.PopIn(box);
		}

		/// <summary>A short page naming what a build or a recruit is <i>not</i> getting,
		/// with a way into each one's page.
		/// <para><paramref name="cost"/> is what the action needs (a build's level cost,
		/// a recruit's); <paramref name="why"/> is the message, read once more for the
		/// needed-versus-have detail a flat cost array does not carry. Neither giving a
		/// name to show returns false and changes nothing.</para></summary>
		public static bool ShowShortage(Realm r, int[] cost, string why) {
			// A null realm returns false without closing whatever page is open.
			if (r == null) return false;
			var lacks = new List<(int res, int needed)>();
			// Only the indices covered by both Res.Count and the cost array are checked; the
			// recorded need is the full cost, not the shortfall.
			if (cost != null)
				for (int k = 0; k < Res.Count && k < cost.Length; k++)
					if (cost[k] > 0 && r.Amount(k) < cost[k]) lacks.Add((k, cost[k]));

			// a bare message, "Not enough: needs 4 more wood", still names its resource
			if (lacks.Count == 0 && why != null) {
				// The number and a lowercase name are taken from the message, and the trimmed name
				// is compared with each lowercased resource name. The need is rebuilt as stock
				// plus the missing amount, so "needs 4 more wood" with 10 held reads need 14, have
				// 10, short 4.
				var match = System.Text.RegularExpressions.Regex.Match(why, @"needs (\d+) more ([a-z ]+)");
				if (match.Success) for (int k = 0; k < Res.Count; k++)
					if (Res.Names[k].ToLowerInvariant() == match.Groups[2].Value.Trim())
						lacks.Add((k, r.Amount(k) + int.Parse(match.Groups[1].Value)));
			}
			// With nothing found short, false comes back before Close, so any open page stays as
			// it was.
			if (lacks.Count == 0) return false;

			// The old page is closed only now that there is something to show.
			Close();
			canvas = Ui.Canvas("Short of", 60);
			var root = (RectTransform)canvas.transform;
			var dim = Gui.Block(root, new Color(0.05f, 0.04f, 0.03f, 0.5f), "Dim").rectTransform; Ui.Fill(dim);
			Gui.Pressable(dim, Close);

			// 190 for the header, 208 per row and 40 at the bottom; two rows give 646.
			float height = 190f + lacks.Count * 208f + 40f;
			var win = Ui.At(Ui.Rect(root, "Fit"), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1100, height));
			// Tall lists shrink to fit: five rows make the height 1270, so the scale is at most
			// 1048/1270, about 0.83.
			float fit = Mathf.Min(1f, (ScreenFit.CanvasWidth - 32) / 1100f, 1048f / height);  // fits the phone's height
			win.localScale = new Vector3(fit, fit, 1);
			var box = Gui.Spawn("Popup_Box_02_DecoLine_Basic", win);
			Ui.Fill(box);
			Gui.SetText(Gui.TopLeft(Gui.Spawn("Label_Tapered_01_Yellow", box), 310, 26, 480, 62), "NOT ENOUGH");
			Gui.Pressable(Gui.TopLeft(Gui.Spawn("Button_Close_Circle_01", box), 980, 20, 90, 92), Close);
			var said = Gui.Text(box, "You are short of these. Tap one to see its full guide.", 26, GuiPro.InkSoft, TextAlignmentOptions.Center);
			Gui.TopLeft(said.rectTransform, 60, 104, 980, 40);

			float y = 160f;
			// Rows start at y = 160 and step 208 for frames 196 tall, which leaves a 12-unit gap
			// between them.
			foreach (var (resource, needed) in lacks) {
				int keep = resource;
				var line = Gui.TopLeft(Gui.Spawn("BasicFrame_Rectangle_04_Border_Ivory", box), 50, y, 1000, 196);
				Gui.TopLeft(Gui.Picture(line, WorldView.CostIconOf(resource), 76).rectTransform, 20, 18, 76, 76);
				// Stock is read again when drawing, and the red shortfall is needed minus that
				// stock.
				int have = r.Amount(resource);
				var head = Gui.Text(line, "<b>" + Res.Names[resource] + "</b>   need <b>" + needed.ToString("N0")
					+ "</b>, have " + have.ToString("N0") + "   <color=#D9483B>short " + (needed - have).ToString("N0") + "</color>",
					28, GuiPro.Ink, TextAlignmentOptions.Left);
				Gui.TopLeft(head.rectTransform, 112, 16, 840, 40);
				head.enableAutoSizing = true; head.fontSizeMin = 18; head.fontSizeMax = 28;
				// The shortage row repeats only the "how to get more" text from the same table
				// entry the guide page uses.
				var how = Gui.Text(line, "<b>How to get more:</b> " + Text[resource].gets, 22, GuiPro.InkWarm, TextAlignmentOptions.TopLeft);
				how.textWrappingMode = TextWrappingModes.Normal;
				Gui.TopLeft(how.rectTransform, 112, 60, 860, 126);
				how.enableAutoSizing = true; how.fontSizeMin = 15; how.fontSizeMax = 22;
				// Tapping a row opens that resource's full guide, which closes this page first.
				Gui.Pressable(line, () => Show(r, keep));
				y += 208f;
			}
			Tween.PopIn(box);
			// True tells the caller the page is now showing.
			return true;
		}

		/// <summary>
		/// With no page open this only clears the field. Otherwise Unity destroys the canvas object
		/// later in the frame, while the field is cleared at once, so IsOpen turns false straight
		/// away.
		/// </summary>
		public static void Close() {
			if (canvas != null) Object.Destroy(canvas.gameObject);
			canvas = null;
		}
	}
}
