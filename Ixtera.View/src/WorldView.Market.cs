/*
 * Builds two modal screens: a picker for choosing which of your troops march to a target cell, and
 * a tabbed market card. Both screens are redrawn from scratch. BuildMarchPicker clears marchBody
 * and redraws from world state plus the marchPicked and marchGuess tables, and RefreshMarket
 * clears marketBody and draws the page chosen by marketTab. Every tap changes shared state
 * (marchPicked, buyPart, marketTab) and then calls the rebuild again. Actions reach the simulation
 * as Command objects through WorldSession.Do. RefreshMarket does nothing until OpenMarket has set
 * marketCanvas, and CloseMarket clears it so MarketOpen turns false at once.
 */
using System;
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View {
	public sealed partial class WorldView : MonoBehaviour {
		// The who-marches picker: every troop of yours that could still go, each with a preview
		// (steps, who it fights, odds if the defence is home). Nothing is sent until March is pressed:
		// then each picked troop gets its own order.
		private void BuildMarchPicker() {
			if (marchCanvas == null) {
				return;
			}
			float keep = marchList != null ? marchList.verticalNormalizedPosition : 1;
			// Every old row is removed before new ones are added, so each call draws the picker
			// from the current state alone.
			for (int i = marchBody.childCount - 1; i >= 0; i--) {
				Destroy(marchBody.GetChild(i).gameObject);
			}
			int cell = marchCell;
			var head = Gui.TopLeft(Gui.Spawn("Label_Tapered_01_Yellow", marchBody), 520, 26f, 460, 62);
			Gui.SetText(head, "WHO MARCHES?");
			Gui.TopLeft(Gui.Text(marchBody, "To " + PlotLabel(cell) + "  (" + map.Col(cell) + ", " + map.Row(cell) + ")",
				30f, GuiPro.InkWarm, TextAlignmentOptions.Center).rectTransform, 0, 92f, 1500, 44);
			Gui.Pressable(Gui.TopLeft(Gui.Spawn("Button_Close_Circle_01", marchBody), 1364, 26f, 103, 105), CloseMarchPicker);
			// Every troop of yours that could still go here, nearest first.
			var troops = new List<WorldArmy>();
			// Only armies that pass Ready for this cell are listed. Troops that are busy or
			// already there end up in the empty-list message below.
			foreach (var a in world.Armies) {
				if (Ready(a, cell)) {
					troops.Add(a);
				}
			}
			// Sorted by map distance to the target, ascending. List.Sort is not stable, so troops
			// at equal distance may come in any order.
			troops.Sort((x, y) => map.Distance(x.Cell, cell).CompareTo(map.Distance(y.Cell, cell)));
			float cardW = 1400f, rowH = 620f;
			var viewport = Gui.TopLeft(Ui.Rect(marchBody, "List"), 50, 150, cardW, rowH);
			// The RectMask2D clips rows to the viewport. The fully transparent Image gives the
			// ScrollRect a surface that receives drag events.
			viewport.gameObject.AddComponent<RectMask2D>();
			viewport.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0);
			var list = Ui.Rect(viewport, "Rows");
			// The content is anchored and pivoted at the top, so FitContent grows it downward and
			// scrolling starts at the first row.
			list.anchorMin = new Vector2(0, 1);
			list.anchorMax = new Vector2(1, 1);
			list.pivot = new Vector2(0.5f, 1);
			list.offsetMin = list.offsetMax = Vector2.zero;
			Ui.VStack(list, 10);
			Ui.FitContent(list, false);
			marchList = viewport.gameObject.AddComponent<ScrollRect>();
			marchList.content = list;
			marchList.viewport = viewport;
			marchList.horizontal = false;
			marchList.vertical = true;
			marchList.movementType = ScrollRect.MovementType.Clamped;
			marchList.scrollSensitivity = 60;
			if (troops.Count == 0) {
				Ui.Size(Gui.Text(list, "All your troops are busy or already there.", 30, GuiPro.InkSoft), cardW, 80);
			}
			foreach (var a in troops) {
				var pick = a;
				bool added = marchPicked.Contains(a.Id);
				// Six to a row, up to twelve: the card grows by a row of unit cards for each.
				int rowsHere = Mathf.Max(1, (Mathf.Min(a.Troops.Count, World.MaxUnits) + UnitsPerRow - 1) / UnitsPerRow);
				var card = Gui.Block(list, added ? new Color(1f, 0.93f, 0.62f) : GuiPro.Sand, "Troop").rectTransform;
				// Height is a 112 header, 158 per unit row and 6 padding: two rows give 112 + 316
				// + 6 = 434.
				Ui.Size(card, cardW, 112 + rowsHere * 158 + 6);
				// Makes the whole card a raycast target so the tap handler at the end of the loop
				// fires anywhere on it.
				card.GetComponent<Image>().raycastTarget = true;
				var frame = Gui.TopLeft(Gui.Spawn(
					added ? "ItemFrame_01_Normal_Yellow" : "ItemFrame_01_Normal_Gray", card), 14, 14, 84, 84);
				if (added) {
					Ui.Fill(Gui.Text(frame, "GO", 34, Color.white, TextAlignmentOptions.Center, false, true).rectTransform);
				}
				// Counts units per type. SortedDictionary orders the summary by ascending type id:
				// three of type 2 and one of type 5 read "3 …, 1 …".
				var have = new SortedDictionary<int, int>();
				foreach (var m in a.Troops) {
					have.TryGetValue(m.Type, out int n);
					have[m.Type] = n + 1;
				}
				var parts = new List<string>();
				foreach (var e in have) {
					parts.Add(e.Value + " " + PawnType.Name(e.Key));
				}

				// A negative captain index means no captain. The label then falls back to the
				// hero, or to an empty string when there is no hero.
				int lead = World.CaptainOf(a);
				string who = lead < 0
					? (a.Hero != null ? "led by " + Heroes.Get(a.Hero.HeroId)?.Name : "")
					: "captain " + (SoldierLooks.DisplayName(a.Troops[lead]) ?? a.Troops[lead].Name);
				string where = a.Cell == world.Players[Me].Capital ? "at home"
					: "at (" + map.Col(a.Cell) + ", " + map.Row(a.Cell) + ")";
				Gui.TopLeft(Gui.Text(card, "Troop " + a.Id + "  ·  " + who + "  ·  " + where,
					26f, GuiPro.Ink).rectTransform, 116, 10, cardW - 520, 36);
				Gui.TopLeft(Gui.Text(card, string.Join(", ", parts) + "  (" + a.Troops.Count + "/" + World.MaxUnits + ")",
					22, GuiPro.InkSoft).rectTransform, 116, 52, cardW - 520, 50);
				// The preview: who it faces and what to expect.
				string line = "tick to see how it would go";
				var tint = GuiPro.InkSoft;

				// Without a marchGuess entry for this army the prompt text stays. MarchMs is cut
				// to whole seconds: 12,900 ms shows as 12 s.
				if (marchGuess.TryGetValue(a.Id, out var g)) {
					int seconds = g.MarchMs / 1000;
					// Checks run in order: a refusal wins, then the two no-fight cases, then
					// Enemies < 0 for joining a battle already under way, and only then the odds.
					if (g.Refused != null) {
						line = "can't: " + g.Refused;
						tint = UiTheme.Bad;
					} else if (g.NoFight && world.CampAt(cell) != null) {
						line = "nobody home: the camp is broken  ·  " + seconds + " s";
						tint = UiTheme.Good;
					} else if (g.NoFight) {
						line = "no fight  ·  " + g.Steps + " steps, " + seconds + " s";
						tint = UiTheme.Good;
					} else if (g.Enemies < 0) {
						line = "joins the battle  ·  " + seconds + " s";
					} else {
						// 80 and up is a likely win, 40 to 79 risky, and under 40 a likely loss. A
						// 65 shows "risky 65%" in the warning colour.
						string verdict = g.WinPercent >= 80 ? "likely win" : g.WinPercent >= 40 ? "risky" : "likely loss";
						line = verdict + " " + g.WinPercent + "%  ·  keeps ~" + g.Survivors + "/" + g.Size
							+ "  ·  " + seconds + " s";
						tint = g.WinPercent >= 80 ? UiTheme.Good : g.WinPercent >= 40 ? UiTheme.Warn : UiTheme.Bad;
					}
				}
				var note = Gui.Text(card, line, 22, tint, TextAlignmentOptions.MidlineRight);
				note.textWrappingMode = TextWrappingModes.Normal;
				Gui.TopLeft(note.rectTransform, cardW - 400, 10, 380, 92f);
				// Its roster, one unit card each.
				int captainHere = World.CaptainOf(a);
				// At most MaxUnits cards are drawn even if the troop holds more. With six per row,
				// unit 7 sits at column 1, row 1: x = 296, y = 270.
				for (int i = 0; i < a.Troops.Count && i < World.MaxUnits; i++) {
					var slot = AreaArmies.UnitCard(card, a, a.Troops[i], i, captainHere, false,
						116 + (i % UnitsPerRow) * 180, 112 + (i / UnitsPerRow) * 158, UnitCardW, UnitCardH);
					foreach (var img in slot.GetComponentsInChildren<Image>()) {
						// Only each slot's own root image stays a raycast target. The images
						// inside it stop catching hits.
						img.raycastTarget = img.transform == slot;
					}
				}
				// Tap to pick.
				Gui.Pressable(card, () => { Pick(pick); BuildMarchPicker(); });
			}
			// Forces layout so the list's content height is current before the saved normalized
			// position is applied to it.
			Canvas.ForceUpdateCanvases();
			marchList.verticalNormalizedPosition = keep;

			// int.MaxValue from RoomAt shows the general battle rule instead of a count.
			int room = RoomAt(cell);
			string roomLine = room == int.MaxValue
				? "In a battle 8 troops a side fight (16 on a big tile); the rest wait their turn."
				: "Room here for " + room + " more troop" + (room == 1 ? "" : "s") + ".";
			Gui.TopLeft(Gui.Text(marchBody, roomLine, 22, GuiPro.InkSoft).rectTransform, 50, 780, 700, 40);

			var tickAll = Gui.Button(marchBody, "Tick all", ButtonStyle.Secondary,
				() => { foreach (var a in troops) { if (!marchPicked.Contains(a.Id) && marchPicked.Count < RoomAt(cell)) Pick(a); } BuildMarchPicker(); }, 90, 260);
			Gui.TopLeft(tickAll.transform as RectTransform, 50, 820, 260, 90);
			var play = Gui.Button(marchBody, marchPicked.Count == 0 ? "Tick troops to march"
				: "March " + marchPicked.Count + " troop" + (marchPicked.Count == 1 ? "" : "s"),
				ButtonStyle.Gold, MarchPicked, 90, 560);
			Gui.TopLeft(play.transform as RectTransform, 890, 820, 560, 90);
			// March stays disabled until at least one troop is ticked.
			play.Interactable = marchPicked.Count > 0;
		}

		// Send every troop the picker ticked, each one its own order toward the same place.
		private void MarchPicked() {
			int sent = 0;
			string refused = null;
			WorldArmy first = null;
			// Iterates a copy of the set, so changes to marchPicked during the loop cannot break
			// enumeration.
			foreach (int id in new List<int>(marchPicked)) {
				var army = world.Armies.Find(x => x.Id == id);
				// Ticked armies that no longer exist are skipped without a message.
				if (army == null) {
					continue;
				}
				// Each troop is its own command, so one refusal does not stop the rest. Only the
				// last refusal text is kept.
				string error = WorldSession.Do(new Command { Kind = CommandKind.March, A = army.Id, B = marchCell });
				if (error != null) {
					refused = error;
				} else {
					sent++;
					// Remembers the first troop that actually left, for the message's focus
					// action.
					first ??= army;
				}
			}
			CloseMarchPicker();
			if (sent > 0) {
				// Grammar follows the count: "1 troop sets off", "3 troops set off". The callback
				// centres the camera on the first sender and opens it.
				Say(sent + " troop" + (sent == 1 ? "" : "s") + " set" + (sent == 1 ? "s" : "") + " off"
					+ (refused != null ? " (one couldn't: " + refused + ")" : ""), UiTheme.You, () => {
					if (first != null) {
						rig.focus = Pos(first.Cell);
						OpenArmy(first);
					}
				}, "soldier");
			} else if (refused != null) {
				Say("Can't go: " + refused, UiTheme.Bad);
			}
		}

		public bool MarketOpen => marketCanvas != null;

		// Everything that can be listed: the resources of your era, good 50, and the gear pieces
		// your armoury holds.
		private int[] TradeGoods {
			get {
				var goods = new List<int>();
				int era = world.EraOf(Me);
				// Tradable resources whose era is at or below yours, in resource index order.
				for (int t = 0; t < Res.Count; t++) {
					if (World.Tradable(t) && Res.FromEra[t] <= era) {
						goods.Add(t);
					}
				}
				goods.Add(World.HorseGoods);
				var r = world.RealmOf(Me);
				if (r != null) {
					var pieces = new List<int>();
					foreach (var kv in r.Armoury) {
						if (Items.IsPiece(kv.Key) && kv.Value > 0) {
							pieces.Add(kv.Key);
						}
					}
					// Pieces are sorted so their order is the same on every refresh. NextGood
					// cycles through this array by position.
					pieces.Sort();
					foreach (int k in pieces) {
						goods.Add(World.PieceGoods(k));
					}
				}
				return goods.ToArray();
			}
		}

		// The market card: a dimmed screen, a popup scaled to fit, and a body the tabs rebuild.
		private void OpenMarket() {
			// Without a realm, or when the card is already open, nothing happens.
			if (world.RealmOf(Me) == null || marketCanvas != null) {
				return;
			}
			CloseRealm();
			marketCanvas = Ui.Canvas("Market card", 44);
			var root = (RectTransform)marketCanvas.transform;
			marketCanvas.gameObject.AddComponent<MarketKeys>().View = this;
			// The bottom bar is hidden while the card is up, and CloseMarket shows it again.
			bottomBar.gameObject.SetActive(false);
			var dim = Gui.Block(root, new Color(0.05f, 0.04f, 0.03f, 0.55f), "Dim").rectTransform;
			Ui.Fill(dim);
			dim.GetComponent<Image>().raycastTarget = true;
			// Tapping the dimmed background outside the card closes the market.
			Gui.Pressable(dim, CloseMarket);
			Tween.Fade(dim, 1, 0.25f, 0, null);
			var fit = Ui.At(Ui.Rect(root, "Fit"), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(MarketW, MarketH));
			// The card never grows past 1. It shrinks when the canvas is narrower than MarketW
			// plus 32, leaving 16 units on each side.
			float scale = Mathf.Min(1, (ScreenFit.CanvasWidth - 32) / MarketW, 1.1644444f);
			fit.localScale = new Vector3(scale, scale, 1);
			marketCard = Gui.Spawn("Popup_Box_02_DecoLine_Basic", fit);
			Ui.Fill(marketCard);
			// The transparent image makes blank areas of the card catch taps, so they do not fall
			// through to the dim and close the market.
			marketCard.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0);
			Tween.PopIn(marketCard, 0.38f, 0, 0.82f);
			Gui.SetText(Gui.TopLeft(Gui.Spawn("Label_Tapered_01_Yellow", marketCard), 490, 30, 420, 62), "MARKET");
			Gui.Pressable(Gui.TopLeft(Gui.Spawn("Button_Close_Circle_01", marketCard), 1264, 26f, 103, 105), CloseMarket);
			marketBody = Ui.Rect(marketCard, "Body");
			Gui.TopLeft(marketBody, 60, 110, 1280, 750);
			RefreshMarket();
		}

		private void CloseMarket() {
			if (marketCanvas == null) {
				return;
			}
			// The field is cleared first, so MarketOpen is false and RefreshMarket stops at once.
			// The canvas itself is destroyed only when the pop-out ends.
			var closing = marketCanvas;
			marketCanvas = null;
			bottomBar.gameObject.SetActive(true);
			Tween.PopOut(marketCard, () => {
				if (closing != null) {
					Destroy(closing.gameObject);
				}
			}, 0.16f);
		}

		private static string GoodName(int goods) {
			return World.GoodsName(goods);
		}

		// Rebuilds the card: the merchant summary, the tab row with listing counts, and the open page.
		private void RefreshMarket() {
			if (marketCanvas == null) {
				return;
			}
			// Stamps a time one second ahead on the unscaled clock at every rebuild.
			marketRefreshAt = Time.unscaledTime + 1;
			for (int i = marketBody.childCount - 1; i >= 0; i--) {
				Destroy(marketBody.GetChild(i).gameObject);
			}
			var body = marketBody;
			int idle = world.MerchantsIdle(Me);
			int merchants = world.MerchantsOf(Me);
			int level = world.MarketLevel(Me);
			var head = Gui.Text(body, merchants == 0
				? "Build a Market first: it keeps 5 merchants at level 1 to 20 at level 20."
				: "Market Lv." + level + "  ·  merchants: <b>" + idle + "</b> of " + merchants + " at home  ·  one carries "
					+ World.LoadAt(level) + " food, wood or stone (dearer goods weigh more)  ·  "
					+ (World.CellMsAt(level) / 1000f).ToString("0.#") + " s a cell",
				24, GuiPro.InkSoft);
			// Auto-sizing between 16 and 24 keeps the long summary inside its 1280-wide line.
			head.enableAutoSizing = true;
			head.fontSizeMin = 16;
			head.fontSizeMax = 24;
			Gui.TopLeft(head.rectTransform, 0, 0, 1280, 36);

			var tabs = Ui.Rect(body, "Tabs");
			Gui.TopLeft(tabs, 0, 44, 1280, 76);
			Ui.HStack(tabs, 12, 0, TextAnchor.MiddleLeft);
			string[] names = { "Union market", "World market", "My listings", "Gift", "Exchange", "My traders" };
			for (int i = 0; i < names.Length; i++) {
				// A copy of i is captured, because the for variable is shared: the closures would
				// otherwise all see 6.
				int tab = i;
				// Union counts ally listings in scope 1, World counts scope-0 listings by others,
				// and My listings counts your own in any scope. The other tabs show no count.
				int count = i == 0 ? world.Orders.FindAll(o => o.Scope == 1 && o.Seller != Me && world.Allies(o.Seller, Me)).Count
					: i == 1 ? world.Orders.FindAll(o => o.Scope == 0 && o.Seller != Me).Count
					: i == 2 ? world.Orders.FindAll(o => o.Seller == Me).Count
					: 0;
				Gui.Button(tabs, count > 0 ? names[i] + " (" + count + ")" : names[i],
					marketTab == i ? ButtonStyle.Gold : ButtonStyle.Secondary,
					() => { marketTab = tab; RefreshMarket(); }, 70, 200);
			}

			var page = Ui.Rect(body, "Page");
			Gui.TopLeft(page, 0, 132, 1280, 610);
			Ui.VStack(page, 6);
			// Tab 0 shows scope 1 (union) and tab 1 shows scope 0 (world). Any tab number past 4
			// falls through to the traders page.
			if (marketTab == 0 || marketTab == 1) {
				Listings(page, marketTab == 0 ? 1 : 0);
				return;
			}
			if (marketTab == 2) {
				MyListings(page);
				return;
			}
			if (marketTab == 3) {
				GiftPage(page);
				return;
			}
			if (marketTab == 4) {
				ExchangePage(page);
				return;
			}
			TradersPage(page);
		}

		private void MarketDo(Command c, string done) {
			// Stamps the acting player onto the command, then redraws even when it was refused so
			// the page shows the current state.
			c.Player = Me;
			string error = WorldSession.Do(c);
			Say(error == null ? done : "Can't: " + error, error == null ? UiTheme.Good : UiTheme.Bad, null, "market");
			RefreshMarket();
		}

		private TextMeshProUGUI MarketLine(RectTransform page, string text, float size = 24, float h = 40) {
			var line = Gui.Text(page, text, size, GuiPro.Ink, TextAlignmentOptions.Left);
			Ui.Size(line, -1, h);
			return line;
		}

		private RectTransform MarketRow(RectTransform page, float h = 64) {
			var row = Ui.Rect(page, "Row");
			Ui.HStack(row, 8, 0, TextAnchor.MiddleLeft);
			Ui.Size(row, -1, h);
			return row;
		}

		// A cycling picker: "<" value ">". The value shrinks to fit its box.
		private void MarketPicker(RectTransform row, string value, Action prev, Action next, float w = 200) {
			// Each arrow runs its action and then rebuilds the whole market card so the new value
			// appears.
			Gui.Button(row, "<", ButtonStyle.Secondary, () => { prev(); RefreshMarket(); }, 56, 60);
			var label = Gui.Text(row, value, 24, GuiPro.Ink, TextAlignmentOptions.Center);
			label.enableAutoSizing = true;
			label.fontSizeMin = 13;
			label.fontSizeMax = 24;
			Ui.Size(label, w, 56);
			Gui.Button(row, ">", ButtonStyle.Secondary, () => { next(); RefreshMarket(); }, 56, 60);
		}

		private static int NextGood(int[] list, int v, int dir) {
			int i = Array.IndexOf(list, v);
			// With list [3, 7, 9] and v = 9, dir 1 gives (2 + 1 + 3) % 3 = 0, which is 3. A value
			// not in the list counts as index 0, so dir -1 then gives the last entry.
			return list[((i < 0 ? 0 : i) + dir + list.Length) % list.Length];
		}

		// Gold amounts step by 10 up to 100, then 50 up to 1,000, then 100 (from 10 to 100,000).
		private static int StepAmount(int n, int dir) {
			// The step comes from the current value: 100 up gives 150, 100 down gives 50, and 1000
			// down gives 900. Results are clamped to 10–100,000.
			return Mathf.Clamp(n + dir * (n >= 1000 ? 100 : n >= 100 ? 50 : 10), 10, 100000);
		}

		// Most goods step like gold amounts; good 50 and weapons one at a time, up to 999.
		private static int StepGoods(int type, int n, int dir) {
			// For these goods, ±1 clamped to 1–999.
			return type != World.HorseGoods && !World.IsWeaponGoods(type) ? StepAmount(n, dir) : Mathf.Clamp(n + dir, 1, 999);
		}

		// How far off the seller's merchants are, in seconds.
		private string Away(int seller) {
			// Integer division, so 4,999 ms reads as "4 s away".
			return (world.TradeMs(seller, Me) / 1000) + " s away";
		}

		// Time left on a listing; very long ones never end.
		private static string Left(long ms) {
			// Anything over int.MaxValue / 2 ms is shown as never ending.
			if (ms > int.MaxValue / 2) {
				return "no end";
			}
			// Negative time counts as 0. 5,400,000 ms is 90 minutes, shown as "1 h 30 min left".
			long m = Math.Max(0, ms) / 60000;
			return m < 60 ? m + " min left" : (m / 60) + " h " + (m % 60) + " min left";
		}

		// One market's listings from other players, each with a part picker and a Buy button.
		private void Listings(RectTransform page, int scope) {
			// The world scope lists everyone else's orders, while the union scope keeps only
			// orders from allies. The result is sorted by Id.
			var orders = world.Orders.FindAll(o => o.Scope == scope && o.Seller != Me
				&& (scope == 0 || world.Allies(o.Seller, Me)));
			orders.Sort((a, b) => a.Id.CompareTo(b.Id));
			MarketLine(page, orders.Count == 0
				? (scope == 1 ? "Nothing on the Union market: your union's members list goods here for the union only." : "Nothing on the World market yet.")
				: orders.Count + " listings  ·  buy all or a part (the price shared, rounded up)  ·  the seller's merchants bring it, then walk home with the price",
				22, 36).color = GuiPro.InkSoft;
			int shown = 0;
			foreach (var o in orders) {
				// Rows stop at 10, and one more line tells how many listings were left out.
				if (shown++ >= 10) {
					MarketLine(page, "... and " + (orders.Count - 10) + " more", 20, 30).color = GuiPro.InkSoft;
					break;
				}
				string left = Left(o.ExpireMs - world.TimeMs);

				var row = MarketRow(page, 56);
				var line = Gui.Text(row, "<b>" + o.SellCount + " " + GoodName(o.SellType) + "</b> for <b>" + o.BuyCount + " "
						+ GoodName(o.BuyType) + "</b>  ·  " + world.Players[o.Seller].Name + "  ·  " + Away(o.Seller) + "  ·  " + left,
						21, GuiPro.Ink, TextAlignmentOptions.Left);
				line.enableAutoSizing = true;
				line.fontSizeMin = 14;
				line.fontSizeMax = 21;
				Ui.Size(line, 640, 56);
				// The picker: the whole listing by default, or any part of it down to one.
				buyPart.TryGetValue(o.Id, out int want);
				int take = want <= 0 || want >= o.SellCount ? o.SellCount : want;
				MarketPicker(row, take >= o.SellCount ? "all" : take.ToString(),
					() => buyPart[o.Id] = PartStep(take, o.SellCount, -1),
					() => buyPart[o.Id] = PartStep(take, o.SellCount, 1), 80);
				// The world check, the price and the command all use the same take. 0 means the
				// whole listing and any other value is the part size.
				string why = world.CanBuyOrder(Me, o.Id, take >= o.SellCount ? 0 : take);
				int price = World.PartPrice(o, take);
				Enable(Gui.Button(row, "Buy for " + price, ButtonStyle.Gold,
					() => { buyPart.Remove(o.Id);
						MarketDo(new Command { Kind = CommandKind.TradeBuy, A = o.Id, B = take >= o.SellCount ? 0 : take }, "Bought: the traders are on their way"); },
					52, 230), why == null, why);
			}
		}

		// A part's next size: steps of a tenth (at least one), wrapping to "all" (0) at the top.
		private static int PartStep(int n, int total, int dir) {
			// The step comes from the listing size divided by 10 and is never below one, so
			// small listings still move.
			int step = Mathf.Max(1, total / 10);
			int v = n + dir * step;
			return v >= total ? 0 : Mathf.Max(1, v);
		}
	}
}
