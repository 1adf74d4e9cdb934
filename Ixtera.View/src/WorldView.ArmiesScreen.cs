/*
 * Builds and refreshes the player's troop screens. BuildArmiesBox clears the window body and
 * redraws it from scratch, either as a scrolling list with one TroopRow per owned troop or, when
 * the bulk flag is set, as the bulk equipping room. Every toggle, selection and bulk action calls
 * BuildArmiesBox again, so flags such as armiesWeapons, armiesBulk and bulkPiece are the state
 * that survives between redraws. BulkFill and BulkTakeOff send one Equip command per slot through
 * WorldSession.Do, where a null result means success. The army card lives on its own canvas:
 * BuildArmyPanel lays out its fixed parts once per troop, and RefreshArmyPanel compares string
 * keys so each changing part is redrawn only when its contents differ.
 */
namespace Ixtera.View {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using Ixtera.Sim;
	using TMPro;
	using UnityEngine;
	using UnityEngine.UI;

/// <summary>The play-screen "Your troops" card, resting and in battle.</summary>
public sealed partial class WorldView {

	// ===== The armies window =====

	/// <summary>Your troops on their own page: the title and close on top, a row per troop below.</summary>
	private void BuildArmiesBox() {
		// With no canvas the window is not open, so nothing is built.
		if (armiesCanvas == null) return;
		// The key is stored before drawing, so it describes the state this rebuild shows.
		armiesKey = ArmiesKey();
		// every rebuild keeps where the list is scrolled to
		float keep = armiesList != null && armiesList.content != null ? armiesList.content.anchoredPosition.y : 0;
		// Object.Destroy takes effect at the end of the frame, so the old children stay in the
		// hierarchy while the new ones are spawned beside them.
		for (int i = armiesBody.childCount - 1; i >= 0; --i)
			UnityEngine.Object.Destroy(armiesBody.GetChild(i).gameObject);
		Gui.SetText(Gui.TopLeft(Gui.Spawn("Label_Tapered_01_Yellow", armiesBody),
			520f, 26f, 460f, 62f), "YOUR ARMIES");
		Gui.Pressable(Gui.TopLeft(Gui.Spawn("Button_Close_Circle_01", armiesBody),
			1364f, 26f, 103f, 105f), CloseArmiesBox);
		int armiesCount = 0;
		// This count feeds the header and decides whether the empty-list message appears.
		foreach (WorldArmy a in world.Armies) if (a.Owner == Me) armiesCount += 1;
		Gui.TopLeft(Gui.Text(armiesBody, string.Format("{0}/{1} troops  ·  tap a name to rename it",
			armiesCount, world.MaxArmiesOf(Me)), 26f, GuiPro.InkWarm, TextAlignmentOptions.Left, false, false).rectTransform, 60f, 96f, 700f, 40f);
		// Turning weapons on makes each unit card in the rows get WeaponMarks drawn over it.
		Gui.TopLeft((RectTransform)Gui.Button(armiesBody, armiesWeapons ? "Weapons: on" : "Weapons: off",
			armiesWeapons ? ButtonStyle.Highlight : ButtonStyle.Primary, () => {
				armiesWeapons = !armiesWeapons; BuildArmiesBox(); }, 64f, 260f).transform,
			1050f, 86f, 260f, 64f);
		Gui.TopLeft((RectTransform)Gui.Button(armiesBody, armiesBulk ? "Back to the list" : "Equip weapons",
			ButtonStyle.Go, () => {
				armiesBulk = !armiesBulk; BuildArmiesBox(); }, 64f, 280f).transform,
			750f, 86f, 280f, 64f);
		// The bulk room replaces the list entirely, so no ScrollRect is built on this pass.
		if (armiesBulk) { BulkEquip(); return; }
		float listW = 1400f; float listH = 740f;
		RectTransform listRoot = Gui.TopLeft(Ui.Rect(armiesBody, "List"), 50f, 150f, listW, listH);
		// RectMask2D clips the rows to the 1400×740 box, and the clear Image gives the ScrollRect
		// a raycast target so a drag anywhere in the box scrolls.
		listRoot.gameObject.AddComponent<RectMask2D>();
		listRoot.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0);
		RectTransform content = Ui.Rect(listRoot, "Rows");
		// The content is stretched across the width and pinned at the top with a top pivot, so
		// anchoredPosition.y of 0 shows the first row and larger values scroll down.
		content.anchorMin = new Vector2(0f, 1f); content.anchorMax = new Vector2(1f, 1f);
		content.pivot = new Vector2(0.5f, 1f); content.offsetMin = content.offsetMax = Vector2.zero;
		// The stack places rows 10 apart and the fitter grows the content's height to hold them,
		// which is what gives the ScrollRect a range.
		Ui.VStack(content, 10f, 0, TextAnchor.UpperLeft); Ui.FitContent(content, false, true);
		armiesList = listRoot.gameObject.AddComponent<ScrollRect>();
		armiesList.content = content;
		armiesList.viewport = listRoot;                 // the clip rect
		armiesList.horizontal = false; armiesList.vertical = true;
		// Clamped stops the list at either end instead of letting it overshoot and spring back.
		armiesList.movementType = ScrollRect.MovementType.Clamped;
		armiesList.scrollSensitivity = 60f;
		if (armiesCount == 0) {
			TextMeshProUGUI none = Gui.Text(content, "You have no troops. Recruit at the Barracks; with no troops " +
				"and no food, your capital musters a soldier every 5 minutes.", 28f, GuiPro.InkSoft, TextAlignmentOptions.Left, false, false);
			Ui.Size(none, listW, 90f, -1f);
		}
		foreach (WorldArmy a in world.Armies) if (a.Owner == Me) TroopRow(content, a, listW);
		// Restores the offset read before the rebuild, so renaming or toggling does not jump back
		// to the top.
		content.anchoredPosition = new Vector2(0, keep);
	}

	// One troop's row: the name (tap to rename), where it is and who leads it, its buttons, and its unit cards
	// six to a line (the hero first, thirteen at most).
	private void TroopRow(RectTransform content, WorldArmy a, float listW) {
		// The hero takes a card slot of its own, in front of the troops.
		int count = a.Troops.Count + (a.Hero != null ? 1 : 0);
		// Card rows are a ceiling division with at least one row: if UnitsPerRow is six, a hero
		// plus 12 troops is 13 cards and gives (13+5)/6 = 3 rows, and an empty troop still gets 1
		// row.
		int rows = Mathf.Max(1, (Mathf.Min(count, 13) + UnitsPerRow - 1) / UnitsPerRow);
		RectTransform row = Gui.Block(content, GuiPro.Sand, "Troop").rectTransform;
		// Height is the 112 header, 158 per card row and a 6 margin: 2 rows make 434.
		Ui.Size(row, listW, 112f + rows * 158f + 6f, -1f);
		InputField name = Gui.Field(row, "Troop " + a.Id, a.Title ?? "", 24, false);
		Gui.TopLeft((RectTransform)name.transform, 16f, 12f, 360f, 64f);
		name.textComponent.fontSize = 28;
		name.onEndEdit.AddListener(delegate(string text) {
			// The trimmed text is compared with the current title, so an edit that only adds
			// spaces sends nothing; the untrimmed text is what gets sent.
			if ((text ?? "").Trim() == (a.Title ?? "")) return;        // nothing changed
			string err = WorldSession.Do(new Command { Kind = CommandKind.RenameTroop, A = a.Id, S = text });
			if (err != null) Say("Can't: " + err, UiTheme.Bad);
		});
		// Coordinates come from the map's column and row of the cell.
		string place = a.Cell == world.Players[Me].Capital ? "at home" : string.Format("at ({0}, {1})", map.Col(a.Cell), map.Row(a.Cell));
		string status;
		// Battle is checked before marching, so a troop that is fighting shows "fighting" even if
		// it is also marching.
		if (a.BattleId != 0) status = Ui.Rich("fighting", UiTheme.Bad);
		else if (a.Marching) status = string.Format("marching to ({0}, {1})", map.Col(a.Target), map.Row(a.Target));
		else status = place;
		// the unit count and who leads (the hero, else the captain)
		int cap = World.CaptainOf(a);
		// Hero name first; else the captain's display name, falling back to its Name; else nothing
		// when CaptainOf gives a negative index.
		string leader = a.Hero != null ? "led by " + Heroes.Get(a.Hero.HeroId)?.Name
			: cap >= 0 ? "captain: " + (SoldierLooks.DisplayName(a.Troops[cap]) ?? a.Troops[cap].Name) : "";
		TextMeshProUGUI where = Gui.Text(row, string.Format("{0}/{1} units  ·  {2}  ·  {3}", a.Troops.Count, World.MaxUnits, leader, status),
			22f, GuiPro.InkSoft, TextAlignmentOptions.Left, false, false);
		// The text is kept 700 short of the row width so it does not run under the buttons, and
		// auto-sizing shrinks it from 22 down to 14 to fit.
		Gui.TopLeft(where.rectTransform, 16f, 78f, listW - 700f, 30f);
		where.enableAutoSizing = true; where.fontSizeMin = 14f; where.fontSizeMax = 22f;
		// the buttons, laid from the row's right edge leftwards
		float right = listW - 16f;
		// The window closes first, then the camera centres on the troop's cell before its card
		// opens.
		UiButton details = Gui.Button(row, "Details", ButtonStyle.Secondary, () => {
			CloseArmiesBox();
			rig.focus = Pos(a.Cell);
			OpenTroopCard(a);
		}, 66f, 170f);
		right -= 170f;
		Gui.TopLeft((RectTransform)details.transform, right, 14f, 170f, 66f);
		UiButton formation = Gui.Button(row, "Formation", ButtonStyle.Primary, () => {
			OpenFormation(a);
		}, 66f, 210f);
		right -= 220f;
		Gui.TopLeft((RectTransform)formation.transform, right, 14f, 210f, 66f);
		UiButton together = Gui.Button(row, a.Together ? "Arrive together" : "Keep formation",
			a.Together ? ButtonStyle.Highlight : ButtonStyle.Plain, () => {
				// B asks for the opposite of the current setting: 1 when Together is off, 0 when
				// on. The message below reads a.Together after Do has returned.
				string err = WorldSession.Do(new Command { Kind = CommandKind.TroopMoves, A = a.Id, B = a.Together ? 0 : 1 });
				if (err != null) Say("Can't: " + err, UiTheme.Bad);
				else Say(!a.Together ? "Keep formation: the troop walks into battle as one block until it meets the enemy"
					: "Arrive together: each unit goes from its place straight to the fight", UiTheme.You);
				armiesCheckAt = 0f;
			}, 66f, 250f);
		right -= 260f;
		Gui.TopLeft((RectTransform)together.transform, right, 14f, 250f, 66f);
		together.Why = "Keep formation: the troop walks in as one block until it meets the enemy. Arrive together: each unit goes straight to the fight.";
		// the unit cards: the hero first, then the troops
		int k = 0;
		if (a.Hero != null) {
			HeroUnitCard(row, a, 16f + k % UnitsPerRow * 180f, 112f + k / UnitsPerRow * 158f);
			k++;
		}
		// The k < 13 test caps the cards at thirteen counting the hero, so a hero leaves room for
		// twelve troop cards.
		for (int i = 0; i < a.Troops.Count && k < 13; i++, k++) {
			RectTransform card = AreaArmies.UnitCard(row, a, a.Troops[i], i, cap, false,
				16f + k % UnitsPerRow * 180f, 112f + k / UnitsPerRow * 158f, UnitCardW, UnitCardH);
			// The marks go on after the card is built, because WeaponMarks hides texts the card
			// already holds.
			if (armiesWeapons) WeaponMarks(card, a, i);
		}
	}

	// The hero's card in the row: its portrait (a helmet when it has none), its level and its name.
	private void HeroUnitCard(RectTransform row, WorldArmy a, float x, float y) {
		// Heroes.Get may give nothing; the card then shows the helmet and a label of just "HERO
		// ".
		PawnDef hero = Heroes.Get(a.Hero.HeroId);
		RectTransform frame = Gui.TopLeft(Gui.Spawn("ItemFrame_01_Normal_Plum", row), x, y, UnitCardW, UnitCardH);
		// The portrait is used only when both the hero definition and its shot exist; either one
		// missing falls back to the helmet.
		Sprite shot = hero != null ? UnitShot.Of(hero) : null;
		if (shot != null) {
			Image portrait = Ui.Rect(frame, "Hero").gameObject.AddComponent<Image>();
			portrait.sprite = shot;
			portrait.preserveAspect = true;
			portrait.raycastTarget = false;
			Ui.At(portrait.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -4f), new Vector2(116f, 116f));
		} else {
			Ui.At(Gui.Picture(frame, "Gear_Helmet_04", 64f).rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
				new Vector2(0f, -24f), new Vector2(64f, 64f));
		}
		// The level shown is derived from the hero's experience, not stored on the army.
		Ui.At(Gui.Text(frame, "Lv" + HeroKit.LevelFor(a.Hero.Xp), 22f, Color.white, TextAlignmentOptions.TopLeft, true, true).rectTransform,
			new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(8f, -4f), new Vector2(70f, 28f));
		TextMeshProUGUI label = Gui.Text(frame, "HERO  " + (hero != null ? hero.Name : null), 15f, UiTheme.Hex("FFD24A"),
			TextAlignmentOptions.Center, false, true);
		label.enableAutoSizing = true; label.fontSizeMin = 10f; label.fontSizeMax = 15f;
		Ui.At(label.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 10f), new Vector2(164f, 24f));
	}

	// Every unit the bulk room may equip: troops on your own ground, minus the carrier and unit types 5 and 8.
	private IEnumerable<(WorldArmy, int)> BulkUnits() {
		// A yielding iterator: units are found lazily as the caller walks the sequence, so the
		// callers that send commands copy it into a list first.
		foreach (WorldArmy a in world.Armies)
			if (a.Owner == Me && OwnGround(a)) {
				// Only the carrier's own index is skipped; every other unit of the troop is still
				// checked by type.
				int carrier = World.CarrierOf(a);
				for (int i = 0; i < a.Troops.Count; i++)
					if (i != carrier)      // a carrier carries its ONE piece
						if (a.Troops[i].Type != PawnType.Machine && a.Troops[i].Type != PawnType.Hero) yield return (a, i);
			}
	}

	// The bulk room: the armoury's pieces as blocks (the chosen one yellow), the fill buttons beneath them.
	private void BulkEquip() {
		// Without a realm there is no armoury, so nothing below the header is drawn.
		Realm r = world.RealmOf(Me); if (r == null) return;
		List<int> pieces = new List<int>();
		// Only entries with a positive count that are pieces are offered.
		foreach (KeyValuePair<int, int> kv in r.Armoury) if (kv.Value > 0 && Items.IsPiece(kv.Key)) pieces.Add(kv.Key);
		// Sorted by id, highest first, so pieces[0] is the one picked when nothing valid is
		// chosen.
		pieces.Sort((p1, p2) => p2.CompareTo(p1));
		// The player's choice survives rebuilds while it stays in stock; with an empty armoury it
		// becomes 0, which disables the fill buttons further down.
		if (!pieces.Contains(bulkPiece)) bulkPiece = pieces.Count > 0 ? pieces[0] : 0;     // the best piece
		int units = 0, empty1 = 0, empty2 = 0;
		int slots = world.WeaponSlots(Me);
		foreach ((WorldArmy, int) s in BulkUnits()) {
			units += 1;
			if (World.GearOf(s.Item1, s.Item2, 1) == 0) empty1 += 1;
			// Weapon 2 gaps count only when the realm has two weapon slots, so with one slot
			// empty2 stays 0 and the header shows when the slot opens instead.
			if (slots >= 2 && World.GearOf(s.Item1, s.Item2, 2) == 0) empty2 += 1;
		}
		Gui.TopLeft(Gui.Text(armiesBody, string.Format("Equip weapons  ·  {0} units on your own land  ·  empty: {1} Weapon 1, {2}",
			units, empty1, slots >= 2 ? empty2 + " Weapon 2" : string.Format("Weapon 2 opens at Blacksmith Lv.{0}", 8)),
			26f, GuiPro.InkWarm, TextAlignmentOptions.Left, false, false).rectTransform, 60f, 150f, 1380f, 40f);
		if (pieces.Count == 0)
			Gui.TopLeft(Gui.Text(armiesBody, "No more weapons in warehouse. You have to forge more weapons (the Blacksmith's Forge tab).",
				28f, GuiPro.InkSoft, TextAlignmentOptions.Center, false, false).rectTransform, 60f, 300f, 1380f, 80f);
		float bw = 345f;
		// At most sixteen blocks, four to a line: block 5 sits at x = 60 + 1·345 = 405 and y = 200
		// + 1·96 = 296.
		for (int q = 0; q < pieces.Count && q < 16; q++) {
			int piece = pieces[q];
			Items.Blueprint b = Items.BlueprintOfPiece(piece);
			float x = 60f + q % 4 * bw;
			float y = 200 + q / 4 * 96;
			// The chosen piece is yellow; otherwise gem 1 tints it blue, gem 2 green, and any
			// other piece is cream.
			Color fill = piece == bulkPiece ? new Color(1f, 0.9f, 0.55f)
				: Items.GemOf(piece) == 1 ? new Color(0.82f, 0.92f, 1f)
				: Items.GemOf(piece) == 2 ? new Color(0.84f, 1f, 0.86f) : GuiPro.Cream;
			RectTransform block = Gui.TopLeft(Gui.Block(armiesBody, fill, "Piece").rectTransform, x, y, bw - 10f, 88f);
			Gui.TopLeft(Gui.Picture(block, BlueprintIcon(b), 44f).rectTransform, 8f, 8f, 44f, 44f);
			TextMeshProUGUI title = Gui.Text(block, string.Format("{0} ×{1}  {2}", Items.Name(piece), world.InStore(Me, piece),
				Stars(Items.StudyOf(piece))), 20f, GuiPro.Ink, TextAlignmentOptions.Left, false, false);
			Gui.TopLeft(title.rectTransform, 58f, 2f, bw - 76f, 28f);
			title.enableAutoSizing = true; title.fontSizeMin = 12f; title.fontSizeMax = 20f;
			TextMeshProUGUI stats = Gui.Text(block, BlueprintStats(b, Items.StudyOf(piece), Items.GemOf(piece), false),
				15f, GuiPro.InkSoft, TextAlignmentOptions.Left, false, false);
			Gui.TopLeft(stats.rectTransform, 58f, 32f, bw - 76f, 50f);
			stats.enableAutoSizing = true; stats.fontSizeMin = 10f; stats.fontSizeMax = 15f;
			// A tap stores the choice and rebuilds, which recolours the blocks.
			Gui.Pressable(block, () => { bulkPiece = piece; BuildArmiesBox(); });
		}
		// The buttons sit below the last block line: 6 pieces give (6+3)/4 = 2 lines, so 200 + 192
		// + 20 = 412; with no pieces the row is at 220.
		float rowTop = 200 + (Mathf.Min(pieces.Count, 16) + 4 - 1) / 4 * 96 + 20;
		UiButton fill1 = Gui.Button(armiesBody, "Fill empty Weapon 1", ButtonStyle.Go, () => BulkFill(1, slots), 70f, 330f);
		Gui.TopLeft((RectTransform)fill1.transform, 60f, rowTop, 330f, 70f);
		UiButton fill2 = Gui.Button(armiesBody, "Fill empty Weapon 2", ButtonStyle.Go, () => BulkFill(2, slots), 70f, 330f);
		Gui.TopLeft((RectTransform)fill2.transform, 410f, rowTop, 330f, 70f);
		// With one slot, Weapon 2 stays visible but disabled, with its reason set on Why.
		fill2.Interactable = slots >= 2;
		fill2.Why = string.Format("Weapon 2 opens at Blacksmith level {0}", 8);
		UiButton fillAll = Gui.Button(armiesBody, "Fill all empty", ButtonStyle.Gold, () => BulkFill(0, slots), 70f, 300f);
		Gui.TopLeft((RectTransform)fillAll.transform, 760f, rowTop, 300f, 70f);
		// With no piece chosen, all three fill buttons are disabled and this reason replaces the
		// one fill2 had.
		foreach (UiButton b in new UiButton[] { fill1, fill2, fillAll }) {
			if (bulkPiece == 0) {
				b.Interactable = false;
				b.Why = "No more weapons in warehouse. You have to forge more weapons";
			}
		}
		// Taking off does not depend on the chosen piece, so this button is never disabled here.
		Gui.TopLeft((RectTransform)Gui.Button(armiesBody, "Take all off", ButtonStyle.Danger, () => BulkTakeOff(), 70f, 260f).transform,
			1180f, rowTop, 260f, 70f);
		Gui.TopLeft(Gui.Text(armiesBody, "Units on your own land, out of battle, take pieces; the one carrying an exclusive weapon fights alone. " +
			"One unit at a time: its card (Details, then the unit).", 20f, GuiPro.InkSoft, TextAlignmentOptions.Left, false, false).rectTransform,
			60f, rowTop + 84f, 1380f, 60f);
	}

	// Put the chosen piece in the empty slots of the units on your own land: Weapon 1, Weapon 2, or both (0) where
	// a second slot is open. One command per slot, stopping at the first refusal or when the armoury runs out.
	private void BulkFill(int which, int slots) {
		int done = 0;
		string refused = null;
		// The units are copied into a list first, so the set is fixed before any command changes
		// the armies being walked.
		foreach ((WorldArmy a, int i) in new List<(WorldArmy, int)>(BulkUnits())) {
			for (int slot = 1; slot <= 2 && refused == null; slot++) {
				// A slot is skipped when it is not the one asked for, when it is slot 2 and that
				// slot is closed, or when it already holds a piece.
				if ((which != 0 && which != slot) || (slot == 2 && slots < 2) || World.GearOf(a, i, slot) != 0) continue;
				// The store is checked before every command: with 3 in store and 5 empty slots, 3
				// are filled and the message ends "(then: no more in the armoury)".
				if (world.InStore(Me, bulkPiece) <= 0) { refused = "no more in the armoury"; break; }
				// Slots are counted from 1 here, but SlotCommand takes them from 0.
				refused = WorldSession.Do(new Command { Kind = CommandKind.Equip, A = a.Id, B = i, C = bulkPiece, S = SlotCommand(slot - 1) });
				if (refused == null) done++;
			}
			if (refused != null) break;
		}
		if (done > 0) Say(string.Format("{0} × {1} put on", done, Items.Name(bulkPiece)) + (refused != null ? " (then: " + refused + ")" : ""), UiTheme.You);
		else Say("Can't: " + (refused ?? "no empty slot on your own land"), UiTheme.Bad);
		// Rebuilding refreshes the counts, the store figures and the piece choice.
		BuildArmiesBox();
	}

	// Every piece off the units on your own land, back to the armoury.
	private void BulkTakeOff() {
		int done = 0;
		string refused = null;
		// Unlike BulkFill there is no outer break, but once refused is set the slot loop's
		// condition fails for every later unit, so nothing more is sent.
		foreach ((WorldArmy a, int i) in new List<(WorldArmy, int)>(BulkUnits()))
			for (int slot = 1; slot <= 2 && refused == null; slot++) {
				if (World.GearOf(a, i, slot) == 0) continue;
				// C = 0 asks for the slot to be emptied.
				refused = WorldSession.Do(new Command { Kind = CommandKind.Equip, A = a.Id, B = i, C = 0, S = SlotCommand(slot - 1) });
				if (refused == null) done++;
			}
		// For example, 1 gives "1 piece back in the armoury" and 3 gives "3 pieces".
		if (done > 0) Say(string.Format("{0} piece{1} back in the armoury", done, done == 1 ? "" : "s"), UiTheme.You);
		else Say(refused != null ? "Can't: " + refused : "Nothing to take off", refused != null ? UiTheme.Bad : UiTheme.InkSoft);
		BuildArmiesBox();
	}

	// The weapons marks on a unit card: its own weapon, the pieces in its two slots, "needs gear" when a slot is
	// empty, and a star on the carrier.
	private static void WeaponMarks(RectTransform tile, WorldArmy a, int i) {
		PawnDef unit = a.Troops[i];
		// Texts anchored at the card's bottom edge are hidden, so the marks take their place along
		// the bottom.
		foreach (TextMeshProUGUI t in tile.GetComponentsInChildren<TextMeshProUGUI>())
			if (t.rectTransform.anchorMin.y == 0f) t.enabled = false;
		// A unit with its own weapon shows that weapon's icon in the bottom-left corner.
		if (Jobs.InLines(unit.Id)) {
			Image own = Gui.Picture(tile, Lobby.WeaponIcon(unit.Id), 46f);
			Ui.At(own.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(8f, 18f), new Vector2(46f, 46f));
			own.raycastTarget = false;
		}
		bool missing = false;
		for (int slot = 1; slot <= 2; slot++) {
			int gear = World.GearOf(a, i, slot);
			if (gear == 0) missing = true;
			else {
				Image mark = Gui.Picture(tile, BlueprintIcon(Items.BlueprintOfPiece(gear)), 34f);
				// Slot 1 is pinned to the top-left corner and slot 2 to the top-right, with the x
				// offset mirrored so both sit 6 in from their edge.
				float side = slot == 1 ? 0f : 1f;
				Ui.At(mark.rectTransform, new Vector2(side, 1f), new Vector2(side, 1f),
					new Vector2(slot == 1 ? 6f : -6f, -30f), new Vector2(34f, 34f));
				mark.raycastTarget = false;
			}
		}
		// The carrier and machines never show "needs gear", even with an empty slot.
		if (missing && World.CarrierOf(a) != i && unit.Type != PawnType.Machine) {
			TextMeshProUGUI needs = Gui.Text(tile, "needs gear", 14f, UiTheme.Hex("FF6B5E"), TextAlignmentOptions.Center, false, true);
			Ui.At(needs.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-34f, 22f), new Vector2(64f, 20f));
			needs.raycastTarget = false;
		}
		if (World.CarrierOf(a) == i)
			Ui.At(Gui.Text(tile, "*", 30f, UiTheme.Hex("FFD24A"), TextAlignmentOptions.Center, false, true).rectTransform,
				new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 22f), new Vector2(30f, 30f));
	}

	// Open the formation editor on this one troop: a scene change, and the camera goes back to its place.
	private void OpenFormation(WorldArmy a) {
		CloseArmiesBox();
		// The troop id is set before the scene loads, so the formation scene has it to hand.
		WorldSession.ShapingArmy = a.Id;
		returnFocus = rig.focus; returnDistance = rig.distance;		// where we left: come back to it
		// LoadScene in its default mode replaces the current scene, so this window and the world
		// view are unloaded.
		UnityEngine.SceneManagement.SceneManager.LoadScene("Battle");
	}

	/// <summary>True when this instance was started with "-armiestest": the window's formats, shot.</summary>
	public static bool ArmiesTest { get { return Array.IndexOf(Environment.GetCommandLineArgs(), "-armiestest") >= 0; } }

	// Shoot the window, then go to a troop's formation and shoot it there; back from it, shoot again and quit.
	private IEnumerator ArmiesShots() {
		yield return new WaitForSeconds(2f);
		// This pass runs after coming back from the formation scene; armiesTestBack was set just
		// before leaving.
		if (armiesTestBack) {
			yield return new WaitForSeconds(1f);
			Shot("armies-back");
			yield return null;
			WorldArmy kept = world.Armies.Find(a => a.Owner == Me);
			Debug.Log(string.Format("[Ixtera] armies test: back, box open {0}, troop '{1}' together {2}, own formation {3}",
				ArmiesBoxOpen, kept != null ? World.TitleOf(kept) : "-", kept?.Together, kept?.Places != null));
			Debug.Log("[Ixtera] armies test done");
			Application.Quit();
			yield break;
		}
		WorldArmy troop = world.Armies.Find(a => a.Owner == Me);
		if (troop == null) { Debug.Log("[Ixtera] armies test: no troop"); Application.Quit(); yield break; }
		// Do returns null on success, which is logged as "ok".
		Debug.Log("[Ixtera] armies test: rename " + (WorldSession.Do(new Command { Kind = CommandKind.RenameTroop, A = troop.Id, S = "Iron Wall" }) ?? "ok"));
		OpenArmiesBox();
		yield return new WaitForSeconds(FogLiftSeconds);
		Shot("armies-box");
		yield return null;       // and again: the first write holds the earlier frame
		// The weapons view is shot as well, with the flag set directly and the list rebuilt.
		armiesWeapons = true; BuildArmiesBox();
		yield return new WaitForSeconds(0.8f);
		Shot("armies-weapons");
		yield return null;
		// The flag is set before the scene change, so the next pass takes the branch above.
		armiesTestBack = true; OpenFormation(troop);
	}

	/// <summary>True when this instance was started with "-armstest".</summary>
	public static bool ArmsTest { get { return Array.IndexOf(Environment.GetCommandLineArgs(), "-armstest") >= 0; } }

	// Open a troop's army card on its own canvas.
	private void OpenArmyPanel(WorldArmy a) {
		// The canvas and the screen-fit handler are set up only once; a later opening reuses the
		// canvas and destroys the previous troop's panel instead.
		bool first = armyCanvas == null;
		if (first) { armyCanvas = Ui.Canvas("Army card", 20); ScreenFit.Changed += FitArmyPanel; }
		else       { Destroy(armyPanel.gameObject); }
		armyShown = a;
		// After building, the card is fitted and filled at once, so it never shows empty.
		BuildArmyPanel(a, first);
		FitArmyPanel(ScreenFit.Portrait);
		RefreshArmyPanel();
	}

	// The army card along the bottom: the troop's name and strength, what it is doing, its hero and units, and
	// what it can do. The parts that change are filled in by RefreshArmyPanel; a first opening slides up.
	private void BuildArmyPanel(WorldArmy a, bool first) {
		armyPanel = Gui.Spawn("Popup_Box_02_DecoLine_Basic", armyCanvas.transform);
		// Anchored at the bottom centre with a bottom pivot, so the card grows upward from the
		// screen's bottom edge.
		Ui.At(armyPanel, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), Vector2.zero, new Vector2(ArmyPanelW, ArmyPanelH));
		armyPanel.pivot = new Vector2(0.5f, 0f);
		// A clear Image catches taps on the card, so they don't fall through to the map.
		armyPanel.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0);
		Gui.Pressable(Gui.TopLeft(Gui.Spawn("Button_Close_Circle_01", armyPanel), ArmyPanelW - 130f, 12f, 103f, 105f), CloseSheet);
		aStrength = Gui.Text(armyPanel, "", 30f, GuiPro.Ink, TextAlignmentOptions.Left, false, false);
		Gui.TopLeft(aStrength.rectTransform, 40f, 26f, ArmyPanelW - 200f, 44f);
		aStrength.enableAutoSizing = true; aStrength.fontSizeMin = 18f; aStrength.fontSizeMax = 30f;
		armyState = Gui.TopLeft(Ui.Rect(armyPanel, "State"), 40f, 72f, ArmyPanelW - 200f, 38f);
		Gui.TopLeft(Ui.Rect(armyPanel, "Hero"), 40f, 116f, UnitCardW, UnitCardH);
		armyTroops = Gui.TopLeft(Ui.Rect(armyPanel, "Troops"), 40f + UnitCardW + 10f, 116f, ArmyPanelW - 90f - UnitCardW, UnitCardH);
		float x = 40f;
		// Buttons go left to right on one line, each 16 past the last: Units at 40, Easy target at
		// 256, Its target at 532, Home at 788 and Watch at 1004.
		UiButton Act(string label, ButtonStyle style, Action go, float w) {
			UiButton b = Gui.Button(armyPanel, label, style, go, 76f, w);
			Gui.TopLeft((RectTransform)b.transform, x, 298f, w, 76f);
			x += w + 16f;
			return b;
		}
		// The actions read armyShown when tapped, not the troop the card was built for.
		aUnits = Act("Units", ButtonStyle.Primary, () => OpenTroopCard(armyShown), 200f);
		aEasy = Act("Easy target", ButtonStyle.Go, () => FindTarget(armyShown), 260f);
		// The target is copied first, so it is already in hand when the card closes.
		aTarget = Act("Its target", ButtonStyle.Secondary, () => { int t = armyShown.Target; CloseSheet(); rig.focus = Pos(t); OpenTile(t); }, 240f);
		aHome = Act("Home", ButtonStyle.Secondary, () => March(armyShown, world.Players[Me].Capital), 200f);
		aWatch = Act("Watch the battle", ButtonStyle.Danger, () => { WorldBattle b = WorldSession.FindBattle(armyShown.BattleId); if (b != null) Watch(b); }, 300f);
		// Clearing the keys makes the first refresh redraw every part.
		armyHeroKey = armyTroopKey = armyStateKey = null;
		if (first) {
			RectTransform panel = armyPanel;
			// Over 0.25 s the card rises from fully below the edge to its place; halfway through k
			// = 0.5, it is ArmyPanelH/2 below.
			Tween.To(panel, 0.25f, (k) => { panel.anchoredPosition = new Vector2(0f, -ArmyPanelH * (1f - k)); }, Ease.OutCubic);
		}
	}

	// The army card kept up with its troop, twice a second; each part is rebuilt only when what it shows changed.
	private void RefreshArmyPanel() {
		// The next refresh is due in half a second of unscaled time, so pausing the game does not
		// stall the card.
		armyRefreshAt = Time.unscaledTime + 0.5f;
		WorldArmy a = armyShown;
		// The card goes when its troop is gone.
		if (a == null || !world.Armies.Contains(a)) { CloseSheet(); return; }
		int capital = world.Players[Me].Capital;
		aStrength.text = string.Format("{0}  ·  {1}/{2} units  ·  strength {3:N0}", World.TitleOf(a), a.Troops.Count, World.MaxUnits, a.Power);
		int left = MarchSecondsLeft(a);
		// Seconds over a minute read as minutes and seconds: 125 gives "2:05 left", while 45 gives
		// "45 s left".
		string state = a.BattleId != 0 ? Ui.Rich("Fighting", UiTheme.Bad) + string.Format(" at ({0}, {1})", map.Col(a.Cell), map.Row(a.Cell))
			: a.Marching ? string.Format("{0} ({1}, {2}): {3}", a.Returning ? "Going home to" : "Marching to", map.Col(a.Target), map.Row(a.Target),
				left >= 60 ? string.Format("{0}:{1:00} left", left / 60, left % 60) : left + " s left")
			: a.Cell == capital ? "At home" : string.Format("Standing at ({0}, {1})", map.Col(a.Cell), map.Row(a.Cell));
		// The state line is rebuilt only when its text differs, so an unchanged line is not
		// recreated every half second.
		if (state != armyStateKey) {
			armyStateKey = state;
			for (int i = armyState.childCount - 1; i >= 0; i--) Destroy(armyState.GetChild(i).gameObject);
			Ui.Fill(Gui.Text(armyState, state, 24f, GuiPro.InkSoft, TextAlignmentOptions.Left, false, false).rectTransform);
		}
		// The hero card is redrawn only when the hero or its level changes.
		string hero = a.Hero != null ? a.Hero.HeroId + ":" + HeroKit.LevelFor(a.Hero.Xp) : "";
		if (hero != armyHeroKey) {
			armyHeroKey = hero;
			RectTransform box = (RectTransform)armyPanel.Find("Hero");
			for (int i = box.childCount - 1; i >= 0; i--) Destroy(box.GetChild(i).gameObject);
			if (a.Hero != null) HeroUnitCard(box, a, 0f, 0f);
		}
		// Each unit adds id:level, an "h" when mounted, and health divided by 100, so health 1250
		// and 1299 both give 12 and small losses do not redraw the cards.
		var troops = new System.Text.StringBuilder();
		for (int i = 0; i < a.Troops.Count; i++)
			troops.Append(a.Troops[i].Id).Append(':').Append(a.Troops[i].Level).Append(a.Troops[i].Mounted ? "h" : "").Append(':').Append(World.HealthOf(a, i) / 100).Append(',');
		if (troops.ToString() != armyTroopKey) {
			armyTroopKey = troops.ToString();
			for (int i = armyTroops.childCount - 1; i >= 0; i--) Destroy(armyTroops.GetChild(i).gameObject);
			int cap = World.CaptainOf(a);
			// Twelve cards share the row beside the hero's: 1238 wide, so each is about 95.
			float w = Mathf.Min(UnitCardW, (ArmyPanelW - 90f - UnitCardW + 8f) / Mathf.Max(1, a.Troops.Count) - 8f);
			for (int i = 0; i < a.Troops.Count; i++) {
				// The index is copied so each tap handler keeps its own unit rather than the
				// loop's final value.
				int unit = i;
				Gui.Pressable(AreaArmies.UnitCard(armyTroops, a, a.Troops[i], i, cap, false, i * (w + 8f), 0f, w, UnitCardH),
					() => OpenUnitCard(armyShown, unit));
			}
		}
		bool home = a.Cell == capital && !a.Marching;
		aTarget.Interactable = a.Marching && a.Target >= 0;
		aTarget.Why = "it is not on the march";
		// Home needs a capital, a troop that is away or marching, and no battle.
		aHome.Interactable = capital >= 0 && !home && a.BattleId == 0;
		// Why is set whatever the button's state, and its reason follows the same order as the
		// tests above.
		aHome.Why = capital < 0 ? "found your village first" : home ? "it is at home" : "it is fighting";
		aWatch.Interactable = a.BattleId != 0;
		aWatch.Why = "it is not fighting";
		aEasy.Interactable = !a.Marching && a.BattleId == 0;
		aEasy.Why = "it is busy";
	}

	private void CloseArmyPanel()
	{
		// An already closed card is left alone.
		if (armyCanvas == null) return;
		// The handler is removed, so a closed card is no longer refitted on screen changes.
		ScreenFit.Changed -= FitArmyPanel;
		Canvas c = armyCanvas;
		// The fields are cleared at once, so reopening during the slide-out builds a fresh canvas
		// while this one finishes and is destroyed through the captured reference.
		armyCanvas = null; armyShown = null;
		RectTransform panel = armyPanel;
		Vector2 home = panel.anchoredPosition;
		// Any running tween, such as the slide-up, is stopped before the 0.2 s slide down from
		// wherever the panel is now.
		Tween.Kill(panel);
		Tween.To(panel, 0.20f, (k) => { panel.anchoredPosition = home + new Vector2(0f, -ArmyPanelH * k); }, Ease.InCubic, 0f,
				() => { if (c != null) Destroy(c.gameObject); }, false);
	}

	// Size the whole card to the screen: it scales down to fit the canvas width, never up.
	private void FitArmyPanel(bool portrait) {
		if (armyPanel == null) return;
		// The scale is the smaller of UiScale and the width that fits with 32 to spare, so a
		// canvas exactly 32 wider than ArmyPanelW gives 1.
		float v = Mathf.Min(UiScale, (ScreenFit.CanvasWidth - 32f) / ArmyPanelW);
		armyPanel.localScale = new Vector3(v, v, 1f);
	}

}
}
