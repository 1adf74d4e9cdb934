/*
 * Fills the tapped plot's detail sheet with sections for houses, work buildings and shrines,
 * turning World and Realm figures into notes and icon rows through Note, Row, FixedLabel and
 * AmountRow. It also runs two overlays: the march list, built from Marches() and redrawn whole
 * whenever marchListAt comes due, and the march picker, where Pick toggles ready armies into
 * marchPicked within the room RoomAt allows and caches a World.Predict result per army in
 * marchGuess. Each overlay owns its canvas: opening destroys any earlier one first, and closing
 * destroys it and nulls the field that MarchListOpen and MarchPickerOpen read.
 */
using System;
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View {
  // The tapped plot's details, the March button's list, and the march picker.
  public sealed partial class WorldView : MonoBehaviour {
    void HouseSection(int c, Building b, BuildingDef d) {
      var realm = world.RealmOf(Me);
      if (realm == null) return;
      // Housing is indexed by level minus one, so the building's level must be at least 1 and
      // within the table's length.
      var capacity = d.Housing[b.Level - 1];
      // Beds fill in proportion to the realm's people (less the ruling
      // family) over the housing the realm has.
      var adults = Mathf.Max(0, realm.Population - World.Royals(realm.HallLevel));
      // Floored at 1, so the division below never divides by zero even when housing covers only
      // the ruling family.
      var spots = Mathf.Max(1, realm.Housing - World.Royals(realm.HallLevel));
      // With capacity 4, 30 adults and 40 spots, 4 × 0.75 rounds to 3 living; Min(1) means every
      // bed fills once people reach the housing, and the clamp keeps the figure within
      // 0..capacity.
      var living = Mathf.Clamp(Mathf.RoundToInt(capacity * Mathf.Min(1f, (float)adults / spots)), 0, capacity);
      Note($"<b>{living} / {capacity}</b> living here  ·  {b.Level} room{(b.Level == 1 ? "" : "s")}, 2 people a room  ·  a room opens each level", UiTheme.Ink);
      RectTransform row = null;
      // Draws 10 room slots, five to a row. Slots below the house level are open, and the
      // rest show the level that opens them.
      for (var spot = 0; spot < 10; spot++) {
        // A fresh row starts at slots 0 and 5, giving two rows of five.
        if (spot % 5 == 0) row = Row();
        var room = Ui.Rect(row, "Room");
        Ui.HStack(room, gap: 2, align: TextAnchor.MiddleCenter);
        bool open = spot < b.Level;
        Ui.Size(room, 190, 40);
        // Room k opens at level k, so a closed slot shows the level that opens it.
        var who = open ? $"Room {spot + 1}" : $"Lv.{spot + 1}";
        // Multiplying by this colour halves only the alpha.
        var faint = open ? UiTheme.InkSoft : UiTheme.InkSoft * new Color(1, 1, 1, .5f);
        FixedLabel(room, who, 18, faint, 100);
        for (var bed = 0; bed < 2; bed++) {
          var icon = Gui.Picture(room, "UI_Social_Friends_01", 30);
          Ui.Size(icon, 30, 30);
          // Beds are numbered across rooms: room spot holds beds spot×2 and spot×2+1. With 3
          // living, room 1 has both beds lit and room 2 has one.
          var filled = open && spot * 2 + bed < living;
          icon.color = filled ? Color.white : open ? new Color(1, 1, 1, .3f) : new Color(1, 1, 1, .12f);
        }
      }
      // Free people are the population less those in training and at work, floored at 0.
      Note($"In your realm: <b>{realm.Population}</b> people ({World.Royals(realm.HallLevel)} of the ruling family in the Capital)  ·  <b>{realm.Workers}</b> at work, {Mathf.Max(0, realm.Population - realm.Training.Count - realm.Workers)} free  ·  room for {realm.Housing}", UiTheme.InkSoft);
      LimitsTable(realm);
    }

    // What every realm settles for in housing and infrastructure, so the
    // Capital's level reads as what it buys.
    void LimitsTable(Realm r) {
      var hall = r.HallLevel;
      Note($"<b>Realm limits</b>, set by the Capital (Lv.{hall}); a conquered capital's houses and plots count on top", UiTheme.Ink);
      var bits = new List<string>();
      // The four limit groups appear in this fixed order, each paired with its label.
      foreach (var (group, label) in new[] { (World.House, "Houses"), (World.Farm, "Farms"), (World.LumberCamp, "Lumber Camps"), (World.Quarry, "Quarries") }) {
        var have = world.GroupCount(Me, group);
        var cap = World.LimitOf(group, hall);
        var conquered = 0;
        // Each group scans every owned cell again to count conquered buildings in that group, so
        // the cost grows with groups × owned cells.
        foreach (var cell in world.OwnedCells(Me))
          if (world.Buildings[cell].Conquered && World.LimitGroup(world.Buildings[cell].Type) == group) conquered++;
        var text = $"{have} / {cap}";
        // A count at or over its cap is drawn in red.
        bits.Add($"{label} <b>{(have >= cap ? $"<color=#D04040>{text}</color>" : text)}</b>" + (conquered > 0 ? $" (+{conquered} conquered)" : ""));
      }
      Note(string.Join("  ·  ", bits), UiTheme.Ink);
    }

    void WorkSection(int c, Building b, BuildingDef d) {
      var realm = world.RealmOf(Me);
      var o = world.OutputOf(c);
      // Nothing is drawn when the player has no realm or the plot has no output record.
      if (realm == null || o == null) return;

      // The shortage hint shows only while staff is below need.
      Note($"<b>Workers {o.Staff} / {o.Need}</b>  ·  villagers from your houses{(o.Staff < o.Need ? "  ·  <color=#D04040>short of villagers: build houses, keep them happy</color>" : "")}", UiTheme.Ink);
      // Each factor is listed only when it changes the output, apart from the level, which always
      // shows.
      var lines = new List<string> { $"level {b.Level}" };
      if (o.LandPct > 0) lines.Add($"land Lv.{map.Level[c]} +{o.LandPct}%");
      if (o.ShrinePct > 0) lines.Add($"Shrine Lv.{o.ShrineLevel} +{o.ShrinePct}%");
      if (o.ZonePct > 0) lines.Add($"zoned +{o.ZonePct}%");
      // EraPct is a percentage shown as a multiplier: 150 reads "x1.5", and the format drops
      // trailing zeros.
      if (o.EraPct != 100) lines.Add($"era x{o.EraPct / 100f:0.##}");
      if (o.RainPct > 0) lines.Add($"rain +{o.RainPct}%");
      // The season factor shows when it isn't 100%, and always for a farm whose Makes is 0, even
      // at 100%.
      if ((o.SeasonPct != 100) || (World.PathBase(b.Type) == World.Farm && d.Makes == 0))
        lines.Add($"{World.SeasonNames[world.Season].ToLowerInvariant()} {o.SeasonPct}%");
      // Share is divided by 10 with integer division, so 875 reads 87%.
      if (o.Need > 0) lines.Add($"workers {o.Share / 10}%");
      Note("<b>A minute</b>: " + string.Join("  ·  ", lines), UiTheme.InkSoft);

      if (o.Makes.Count > 0) AmountRow("Makes", o.Makes, UiTheme.Good);
      if (o.Burns.Count > 0) AmountRow("Burns", o.Burns, UiTheme.Warn);
      // The missing good is Uses when it is non-negative; otherwise it is the first AlsoUses
      // entry, so AlsoUses needs an entry in that case.
      if (o.Idle) Note($"Idle: it needs {Res.Names[d.Uses >= 0 ? d.Uses : d.AlsoUses[0].Good].ToLowerInvariant()} in store.", UiTheme.Bad);
      if (World.PathBase(b.Type) == World.Farm)
        Note($"{World.SeasonNames[world.Season]}: farms make {World.SeasonFood[world.Season]}% food · {World.SeasonNames[(world.Season + 1) % 4]} in {world.SeasonLeftMs / 60000 + 1} min", UiTheme.InkSoft);
      var group = World.LimitGroup(b.Type);
      var have = world.GroupCount(Me, group);
      var cap = World.LimitOf(group, realm.HallLevel);
      // Any group other than lumber camps and farms is described as quarries.
      var what = group switch { World.LumberCamp => "lumber camps (Saw Mills too)", World.Farm => "farms (Livestock Farms and Barns too)", _ => "quarries (Iron Quarries and Steel Works too)" };
      Note($"Your realm: {have} / {cap} {what}", have >= cap ? UiTheme.Warn : UiTheme.InkSoft);
    }

    /// <summary>
    /// Draws one labelled row of resource icons and amounts, ending with "a minute"; Pack picks
    /// between the two widget kits used throughout.
    /// </summary>
    void AmountRow(string word, List<(int Resource, int Amount)> amounts, Color colour) {
      var row = Row(8);
      FixedLabel(row, word, 22, colour, 90);
      foreach (var (resource, amount) in amounts) {
        if (Pack) {
          Ui.Size(Gui.Picture(row, CostIcons[resource], 30), 30, 30);
          var number = Gui.Text(row, amount.ToString("N0"), 24, GuiPro.Ink, TextAlignmentOptions.Left, true, false);
          number.textWrappingMode = TextWrappingModes.NoWrap;
          // The width follows the number's preferred width plus 6, so it neither wraps nor clips.
          Ui.Size(number, number.preferredWidth + 6, 32);
        } else {
          Ui.Icon(row, Res.Icons[resource], 34);
          Ui.Label(row, amount.ToString(), 24, UiTheme.Ink, TextAnchor.MiddleLeft, false, true).horizontalOverflow = HorizontalWrapMode.Overflow;
        }
      }
      FixedLabel(row, "a minute", 20, UiTheme.InkSoft, 120);
    }

    // A label of fixed width, so the rows line up in columns.
    void FixedLabel(UnityEngine.Transform row, string text, float size, Color colour, float width) {
      // The Pack kit takes the colour through PackInk rather than using it directly.
      if (Pack) {
        Ui.Size(Gui.Text(row, text, size, PackInk(colour), TextAlignmentOptions.Left, false), width, 36);
        return;
      }
      Ui.Size(Ui.Label(row, text, size, colour, TextAnchor.MiddleLeft, false), width, 36);
    }

    void ShrineSection(int c, Building b) {
      int houses = 0, works = 0, shrines = 0;
      var best = 0;
      var near = new List<int>();
      map.Around(c, World.ShrineReachAt(b.Level), near);
      foreach (var o in near) {
        // Keeps only cells other than the shrine's own that Me owns and that lie within reach by
        // map.Distance.
        if (o == c || world.Owner[o] != Me || map.Distance(o, c) > World.ShrineReachAt(b.Level)) continue;
        var t = world.Buildings[o].Type;
        // Empty plots (type 0), halls and shrines count as neither; every other type counts as a
        // house or a work building.
        if (t == 0 || t == World.Hall || t == World.Shrine) continue;
        if (t == World.House) houses++; else works++;
      }
      foreach (var cell in world.OwnedCells(Me))
        if (world.Buildings[cell].Type == World.Shrine) { shrines++; best = Mathf.Max(best, world.Buildings[cell].Level); }
      Note($"Reaches {World.ShrineReachAt(b.Level)} plots round it: houses +{World.ShrineHappiness(b.Level)} happiness, work buildings +{World.ShrineWork(b.Level)}% (the best shrine counts where they overlap).", UiTheme.InkSoft);
      Note($"<b>In reach</b>: {houses} house{(houses == 1 ? "" : "s")}  ·  {works} work building{(works == 1 ? "" : "s")}", UiTheme.Ink);
      // The next-level preview shows only below level 10.
      if (b.Level < 10) Note($"Level {b.Level + 1}: houses +{World.ShrineHappiness(b.Level + 1)} happiness, work buildings +{World.ShrineWork(b.Level + 1)}%", UiTheme.You);
      var cap = World.DefOf(World.Shrine).MaxCount;
      Note($"Your shrines: {shrines} / {cap}", shrines >= cap ? UiTheme.Warn : UiTheme.InkSoft);
    }

    public bool MarchListOpen => marchListCanvas != null;

    int MarchSecondsLeft(WorldArmy a) {
      if (!a.Marching) return 0;
      // Time left on the current step, floored at 0, plus one step per remaining path entry after
      // the first, using FixedStepMs when positive. Step started 2000 ms ago, StepMs 5000, path of
      // 3: 3000 + 2 × 5000 = 13000 ms, which truncates to 13 s.
      var left = Math.Max(0, a.StepStartMs + a.StepMs - world.TimeMs);
      for (var i = 1; i < a.Path.Count; i++) left += a.FixedStepMs > 0 ? a.FixedStepMs : a.StepMs;
      return (int)(left / 1000);
    }

    // Everyone on the map heading where they'd do something: your marching
    // armies, and others marching to your land, hostile or allied. Sorted
    // mine first, then the ones that'll land soonest.
    List<(WorldArmy A, MarchSide Side)> Marches() {
      var list = new List<(WorldArmy A, MarchSide Side)>();
      foreach (var a in world.Armies) {
        // Armies that are idle or have no target (negative) never appear.
        if (!a.Marching || a.Target < 0) continue;
        if (a.Owner == Me) { list.Add((a, MarchSide.Mine)); continue; }
        // Other players' armies are listed only when their target cell is owned by Me.
        if (world.Owner[a.Target] != Me) continue;
        list.Add((a, world.Allies(a.Owner, Me) ? MarchSide.Ally : MarchSide.Enemy));
      }
      // Side order follows MarchSide's underlying values, then fewest seconds left;
      // MarchSecondsLeft is recomputed on each comparison.
      list.Sort((x, y) => x.Side != y.Side ? x.Side.CompareTo(y.Side) : MarchSecondsLeft(x.A).CompareTo(MarchSecondsLeft(y.A)));
      return list;
    }

    // The button says what's coming: a count of enemies headed for your
    // land, tinted red, or else how many of your own troops are marching.
    void UpdateMarchesButton() {
      if (marchesButton == null) return;
      // The button is hidden during a story chapter.
      marchesButton.gameObject.SetActive(!WorldSession.Chapter.HasValue);
      int mine = 0, home = 0;
      foreach (var m in Marches()) {
        // Allied marches count toward neither figure.
        if (m.Side == MarchSide.Enemy) home++;
        else if (m.Side == MarchSide.Mine) mine++;
      }
      var shown = home > 0 ? $"Marches  {home}!" : mine > 0 ? $"Marches  {mine}" : "Marches";
      // The last label is cached, so the label and tint are reset only when the text changes.
      if (shown == marchesShown) return;
      marchesShown = shown;
      marchesButton.SetLabel(shown);
      if (marchesButton.Background != null) marchesButton.Background.color = home > 0 ? new Color(1, 0.55f, 0.5f) : Color.white;
    }

    void OpenMarchList() {
      CloseMarchList();
      marchListCanvas = Ui.Canvas("Marches", 47);
      var root = (RectTransform)marchListCanvas.transform;
      // Dimmed backing; tapping outside the box closes, like the picker.
      var dim = Gui.Block(root, new Color(0.05f, 0.04f, 0.03f, 0.5f), "Dim");
      var backing = dim.rectTransform;
      Ui.Fill(backing);
      Gui.Pressable(backing, CloseMarchList);
      var fit = Ui.At(Ui.Rect(root, "Fit"), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(MarchListW, MarchListH));
      // At most the phone size: the panel never runs edge to edge.
      var fitScale = Mathf.Min(1f, (ScreenFit.CanvasWidth - 32) / MarchListW, 1048f / MarchListH);
      fit.localScale = new Vector3(fitScale, fitScale, 1);
      var boxBack = Gui.Spawn("Popup_Box_02_DecoLine_Basic", fit); Ui.Fill(boxBack);
      // A transparent Image is still a raycast target, so taps on the box land on it and not on
      // the dim backing that closes the list.
      boxBack.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0);
      marchListBody = Ui.Rect(boxBack, "Body"); Ui.Fill(marchListBody);
      marchListCanvas.gameObject.AddComponent<MarchListKeys>().View = this;
      Tween.PopIn(boxBack);
      marchListAt = 0;
      BuildMarchList();
    }

    void CloseMarchList() {
      if (marchListCanvas != null) Destroy(marchListCanvas.gameObject);
      marchListCanvas = null;
    }

    // Redraws the list whole, keeping where it was scrolled to; the next
    // redraw is due a second later.
    void BuildMarchList() {
      if (marchListCanvas == null) return;
      // marchListAt holds the unscaled time when the next redraw is due.
      marchListAt = Time.unscaledTime + 1f;
      // The old scroll offset is read before the children are destroyed and is restored once the
      // new content exists.
      var oldRows = marchListBody.Find("List/Rows") as RectTransform;
      var oldY = oldRows != null ? oldRows.anchoredPosition.y : 0;
      for (var i = marchListBody.childCount - 1; i >= 0; i--) Destroy(marchListBody.GetChild(i).gameObject);
      Gui.SetText(Gui.TopLeft(Gui.Spawn("Label_Tapered_01_Yellow", marchListBody), 460, 26, 400, 62), "MARCHES");
      Gui.Pressable(Gui.TopLeft(Gui.Spawn("Button_Close_Circle_01", marchListBody), 1184, 26, 103, 105), CloseMarchList);
      Gui.TopLeft(Gui.Text(marchListBody, "Tap a place to see it.", 24, GuiPro.InkSoft, TextAlignmentOptions.Center, false).rectTransform, 0, 96, MarchListW, 34);

      var scrollBox = Gui.TopLeft(Ui.Rect(marchListBody, "List"), 50, 140, 1220, 710);
      // RectMask2D clips the rows to the box, and the transparent Image gives the scroll area a
      // surface that catches drags.
      scrollBox.gameObject.AddComponent<RectMask2D>();
      scrollBox.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0);
      var content = Ui.Rect(scrollBox, "Rows");
      content.anchorMin = new Vector2(0, 1); content.anchorMax = new Vector2(1, 1);
      content.pivot = new Vector2(.5f, 1); content.offsetMin = content.offsetMax = Vector2.zero;
      Ui.VStack(content, 8, 0, TextAnchor.UpperLeft);
      // The content's height follows its rows, which sets how far the ScrollRect can scroll;
      // Clamped stops it from scrolling past either end.
      Ui.FitContent(content, false, true);
      var scroll = scrollBox.gameObject.AddComponent<ScrollRect>();
      scroll.content = content; scroll.viewport = scrollBox;
      scroll.horizontal = false; scroll.vertical = true;
      scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 60;
      content.anchoredPosition = new Vector2(0, oldY);

      var marches = Marches();
      const float rowW = 1200;
      // Sections always appear in this order whatever the sort; FindAll keeps each group in
      // Marches' soonest-first order.
      foreach (var (side, heading, headColor) in new[] {
        (MarchSide.Enemy, "Enemies marching to your land", UiTheme.Bad),
        (MarchSide.Mine, "Your troops on the march", UiTheme.You),
        (MarchSide.Ally, "Allies marching to your land", UiTheme.Good)
      }) {
        var group = marches.FindAll(m => m.Side == side);
        Ui.Size(Gui.Text(content, $"<b>{heading}</b>  ({group.Count})", 28, headColor, TextAlignmentOptions.Left, false), rowW, 44);
        if (group.Count == 0) {
          Ui.Size(Gui.Text(content, side == MarchSide.Enemy ? "None coming." : "None.", 22, GuiPro.InkSoft, TextAlignmentOptions.Left, false), rowW, 34);
          continue;
        }
        foreach (var (a, fromSide) in group) MarchRow(content, a, fromSide, rowW);
      }
    }

    // One line per march: who from where to where, and how long is left.
    void MarchRow(RectTransform content, WorldArmy a, MarchSide side, float w) {
      var bg = side == MarchSide.Enemy ? new Color(1f, 0.9f, 0.86f) : GuiPro.Cream;
      var row = Gui.Block(content, bg, "March").rectTransform;
      Ui.Size(row, w, 76);
      var who = side == MarchSide.Mine ? World.TitleOf(a) : world.IsWild(a.Owner) ? "Raiders" : $"{world.Players[a.Owner].Name}'s troop";
      // Other players' sizes are rounded to the nearest 5 with a minimum of 1: 7 gives 9/5×5 = 5,
      // 8 gives 10, and 1 gives 0, raised to 1.
      var size = side == MarchSide.Mine ? $"{a.Troops.Count} units{(a.Hero != null ? " + hero" : "")}" : $"about {Mathf.Max(1, (a.Troops.Count + 2) / 5 * 5)} units";
      var name = Gui.Text(row, $"<b>{who}</b>  <size=20>{size}</size>", 24, GuiPro.Ink, TextAlignmentOptions.Left, false);
      Gui.TopLeft(name.rectTransform, 16, 6, w * .28f, 64);
      name.enableAutoSizing = true; name.fontSizeMin = 15; name.fontSizeMax = 24;
      var x = 16 + w * .28f;
      Gui.TopLeft(Gui.Text(row, "from", 20, GuiPro.InkSoft, TextAlignmentOptions.Left, false).rectTransform, x, 22, 60, 30);
      Coord(row, a.Cell, x + 60);
      Gui.TopLeft(Gui.Text(row, "to", 20, GuiPro.InkSoft, TextAlignmentOptions.Left, false).rectTransform, x + 260, 22, 40, 30);
      Coord(row, a.Target, x + 300);
      var left = MarchSecondsLeft(a);
      // 125 seconds reads "2:05 left", and 45 reads "45 s left".
      var time = left >= 60 ? $"{left / 60}:{left % 60:00} left" : $"{left} s left";
      // An army of yours on its way back reads "back in 2:05" instead.
      if (side == MarchSide.Mine && a.Returning) time = "back in " + time.Replace(" left", "");
      // Only your own outbound armies that aren't in a battle can be cancelled.
      var canCancel = side == MarchSide.Mine && !a.Returning && a.BattleId == 0;
      var clock = Gui.Text(row, time, 24, side == MarchSide.Enemy ? UiTheme.Bad : GuiPro.InkWarm, TextAlignmentOptions.Right, false);
      // With a Cancel button, the clock moves left and narrows to leave it room.
      Gui.TopLeft(clock.rectTransform, canCancel ? w - 345 : w - 200, 20, canCancel ? 165 : 184, 36);
      clock.enableAutoSizing = true; clock.fontSizeMin = 14; clock.fontSizeMax = 24;
      if (canCancel) {
        var capture = a;
        Gui.TopLeft((RectTransform)Gui.Button(row, "Cancel", ButtonStyle.Secondary, () => {
          // Elapsed marching time is taken before the command and used as the estimate for the
          // trip home.
          var walked = (int)((world.TimeMs - capture.MarchStartMs) / 1000);
          var err = WorldSession.Do(new Command { Kind = CommandKind.CancelMarch, A = capture.Id });
          Say(err == null ? $"{World.TitleOf(capture)} turns back: home in about {(walked >= 60 ? $"{walked / 60}:{walked % 60:00}" : walked + " s")}" : "Can't: " + err, err == null ? UiTheme.You : UiTheme.Bad);
          // The next redraw comes sooner: half a second later when online, at once when not.
          marchListAt = Time.unscaledTime + (WorldSession.Online ? .5f : 0f);
        }, 56, 160).transform, w - 172, 10, 160, 56);
      }
    }

    void Coord(RectTransform row, int cell, float x) {
      // The cell shows as (column, row); tapping it closes the list, centres the camera on the
      // cell, zooms in to a distance of at most 22 and opens the tile.
      Gui.TopLeft((RectTransform)Gui.Button(row, $"({map.Col(cell)}, {map.Row(cell)})", ButtonStyle.Primary, () => {
        CloseMarchList();
        rig.focus = Pos(cell);
        rig.distance = Mathf.Min(rig.distance, 22);
        OpenTile(cell);
      }, 56, 190).transform, x, 10, 190, 56);
    }

    public bool MarchPickerOpen => marchCanvas != null;

    void OpenMarchPicker(int cell) {
      // Any earlier picker and the detail sheet are closed first, then the selection and cached
      // predictions are cleared for the new target.
      CloseMarchPicker();
      CloseSheet();
      marchCell = cell;
      marchPicked.Clear();
      marchGuess.Clear();
      // The preset army is picked only if it still exists and is ready for this cell.
      if (sendArmy != null && world.Armies.Contains(sendArmy) && Ready(sendArmy, cell)) Pick(sendArmy);
      if (marchPicked.Count == 0 && WorldSession.Chapter.HasValue)
        foreach (var a in world.Armies)
          if (Ready(a, cell)) { Pick(a); break; } // in a story chapter the first ready troop comes picked
      marchCanvas = Ui.Canvas("March", 46);
      var root = (RectTransform)marchCanvas.transform;
      var dim = Gui.Block(root, new Color(0.05f, 0.04f, 0.03f, 0.55f), "Dim");
      var backing = dim.rectTransform;
      Ui.Fill(backing);
      // The dim layer blocks taps to the map behind it; it has no press handler, so tapping
      // outside the picker doesn't close it.
      dim.GetComponent<Image>().raycastTarget = true;
      var fit = Ui.At(Ui.Rect(root, "Fit"), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(MarchPickerW, MarchPickerH));
      // At most the phone size: the panel never runs edge to edge.
      var fitScale = Mathf.Min(1f, (ScreenFit.CanvasWidth - 32f) / MarchPickerW, 1048f / MarchPickerH);
      fit.localScale = new Vector3(fitScale, fitScale, 1);
      var boxBack = Gui.Spawn("Popup_Box_02_DecoLine_Basic", fit); Ui.Fill(boxBack);
      boxBack.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0);
      marchBody = Ui.Rect(boxBack, "Body"); Ui.Fill(marchBody);
      marchCanvas.gameObject.AddComponent<MarchKeys>().View = this;
      Tween.PopIn(boxBack);
      BuildMarchPicker();
    }

    void CloseMarchPicker() {
      if (marchCanvas != null) Destroy(marchCanvas.gameObject);
      marchCanvas = null;
    }

    /// <summary>
    /// Ready means owned by Me, not marching, not in a battle and not already standing on the
    /// target cell.
    /// </summary>
    bool Ready(WorldArmy a, int cell) => a.Owner == Me && !a.Marching && a.BattleId == 0 && a.Cell != cell;

    // How many more troops a plot of yours or an ally's takes: its per-side
    // cap less the friendly troops standing there or marching to it.
    // Anywhere else, or where a battle is on, there's no cap.
    int RoomAt(int cell) {
      var o = world.Owner[cell];
      // Unowned cells (negative owner) and cells of non-allied players have no cap.
      if (o < 0 || (o != Me && !world.Allies(o, Me))) return int.MaxValue;
      if (world.BattleAt(cell) != null) return int.MaxValue;
      var mine = 0;
      foreach (var a in world.Armies)
        if ((a.Cell == cell && !a.Marching && (a.Owner == Me || world.Allies(a.Owner, Me)))
          || (a.Owner == Me && a.Marching && a.Target == cell)) mine++;
      return Mathf.Max(0, world.TroopsPerSide(cell) - mine);
    }

    void Pick(WorldArmy a) {
      // Picking an army already picked deselects it, and its cached prediction stays.
      if (marchPicked.Contains(a.Id)) { marchPicked.Remove(a.Id); return; }
      // With room 2 and two already picked, a third is refused.
      if (marchPicked.Count >= RoomAt(marchCell)) {
        // The whole point of the cap: a plot isn't a mob. Say why it won't
        // take another.
        Say($"The plot has room for {RoomAt(marchCell)} more troop{(RoomAt(marchCell) == 1 ? "" : "s")}", UiTheme.Warn);
        return;
      }
      marchPicked.Add(a.Id);
      // Each army's prediction is computed once per picker session and reused if it is picked
      // again.
      if (!marchGuess.ContainsKey(a.Id)) marchGuess[a.Id] = world.Predict(a, marchCell);
    }
  }
}
