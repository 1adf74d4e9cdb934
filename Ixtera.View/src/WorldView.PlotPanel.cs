/*
 * Builds and runs the plot card: a bottom-anchored panel on its own canvas that OpenPlotPanel
 * creates once and ClosePlotPanel slides away and destroys. sheetBody is switched between
 * plotPanel and sheet, and the Pack property reads that switch so the row and button helpers pick
 * the card's styling or the plain one. plotFresh is set when a different cell is opened; the
 * helpers then animate their rows in, and AnimatePlotRows clears the flag. UpdateHoverLabel shows
 * PlotLabel's text above the hovered cell after a delay. PlotCardShots is a two-stage coroutine
 * that prepares the realm, opens cards, calls Shot at each step and ends in LookInside.
 */
using System.Collections;
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View
{
    public sealed partial class WorldView : MonoBehaviour
    {
        /// <summary>
        /// Runs in two stages keyed on plotCardStage. With the stage at 0 it grants land, builds,
        /// queues orders and opens each card in turn, then sets the stage to 1 before LookInside.
        /// With the stage already at 1 it only waits, calls Shot once, logs the open sheet and
        /// quits the application.
        /// </summary>
        private IEnumerator PlotCardShots()
        {
            yield return new WaitForSeconds(2f);
            if (plotCardStage == 1)
            {
                // back on the map after the card
                yield return new WaitForSeconds(1.5f);
                Shot("plotcard-back");
                Debug.Log($"[Ixtera] plot card test: back on the map, card open {sheetKind}, cell {sheetCell}"
                    + $" (barracks {plotCardBarracks})");
                Application.Quit();
                yield break;
            }
            var me = world.RealmOf(Me);
            var cap = world.Players[Me].Capital;
            // Every resource is set to 500000 so that the cost checks in CanBuild, Recruit, Breed
            // and Hire do not refuse for want of stock.
            for (var r = 0; r < Res.Count; r++) me.Stock[r] = 500000;
            var near = new List<int>();
            // near collects the cells within 3 of the capital. It is reused later for the barn and
            // altar plots, so it must stay unchanged.
            map.Around(cap, 3, near);
            // Only unowned, holdable cells at distance 2 or less are granted. Cells at distance 3
            // stay in near but are never granted.
            foreach (var c in near)
                if (world.Owner[c] < 0 && map.Holdable(c) && map.Distance(c, cap) <= 2) world.Grant(Me, c);
            // This picks the first owned, unprotected, empty cell where CanBuild returns null,
            // which the code treats as allowed. The break keeps the Barracks to that one cell.
            foreach (var c in near)
                if (world.Owner[c] == Me && !world.Protected(c)
                    && world.Buildings[c].Type == 0 && world.CanBuild(Me, c, World.Barracks) == null)
                {
                    world.Build(Me, c, World.Barracks);
                    // The building is read, given ReadyMs equal to the current sim time so it
                    // counts as finished, and written back into Buildings. Dirty then updates the
                    // cell.
                    var fin = world.Buildings[c]; fin.ReadyMs = world.TimeMs; world.Buildings[c] = fin; Dirty(c, true, true);
                    plotCardBarracks = c;
                    break;
                }
            // This relies on plotCardBarracks being negative before the loop. If no cell
            // qualified, the run logs the reason and quits rather than opening a card for a
            // missing Barracks.
            if (plotCardBarracks < 0) { Debug.Log("[Ixtera] plot card test: no Barracks plot"); Application.Quit(); yield break; }
            yield return new WaitForSeconds(1f);
            rig.focus = Pos(plotCardBarracks); rig.distance = 8f; rig.Place();
            // Population is raised to at least 30 before the job and recruit orders are issued.
            me.Population = Mathf.Max(me.Population, 30);

            // a posted job and a recruit order
            var j = world.NextJobSlot(Me);
            // NextJobSlot may return a negative index, and a slot may offer nothing. Both cases
            // skip the order; otherwise the slot's first offer is posted.
            if (j >= 0 && j < me.JobSlots.Count && me.JobSlots[j].Offer.Length > 0)
                WorldSession.Do(new Command { Kind = CommandKind.JobSlot, A = j, B = me.JobSlots[j].Offer[0] });
            // A null result from WorldSession.Do is logged as "ok". Any other result is logged as
            // the returned text.
            Debug.Log("[Ixtera] plot card test: recruit 5 ("
                + (WorldSession.Do(new Command { Kind = CommandKind.Recruit, A = world.FirstRecruit(Me), B = 5 }) ?? "ok") + ")");

            // the Barracks card
            OpenTile(plotCardBarracks);
            yield return new WaitForSeconds(FogLiftSeconds);
            Debug.Log($"[Ixtera] plot card test: a tap on the Barracks opens {sheetKind}");
            Shot("plotcard-building");
            yield return null;

            // the Barracks cell as a plot
            OpenTile(plotCardBarracks, plot: true);
            yield return new WaitForSeconds(FogLiftSeconds);
            Shot("plotcard-plot");
            yield return null;
            CloseSheet();
            yield return new WaitForSeconds(1.5f);

            // right bar
            Shot("plotcard-rightbar");
            yield return null;

            // alert lines: threat, raid, a finished building
            Say("Robbers (3) are coming for your Forest at (316, 286)! An army there will stop them.", UiTheme.Bad, () => { });
            Say("Robbers raided (316, 286): 2 villagers, 22 food and 7 gold taken. Beat their robbers' camp to free them.", UiTheme.Bad, () => { });
            Say("Farm Lv.2 is ready.");
            yield return new WaitForSeconds(FogLiftSeconds);
            Shot("plotcard-news");
            yield return null;

            // a story line over the alerts
            var story = new StoryUi(transform, 50);
            story.Say("Aldric", null, "Robbers again! Send a troop to their camp before they come back.");
            Say("Barracks Lv.3 is ready.");

            yield return new WaitForSeconds(1.5f);
            Shot("plotcard-news-dialog");
            yield return null;
            story.Destroy();

            // a barn with horses ordered, an altar with heroes hired; each one's card
            foreach (var (type, level, name) in new[] { (World.Barn, 3, "barn"), (World.Altar, 20, "altar") })
            {
                // The Barracks cell no longer has Type 0, so this search skips it. The barn's cell
                // is likewise skipped on the altar pass.
                var found = near.FindIndex(c => world.Owner[c] == Me && !world.Protected(c)
                    && world.Buildings[c].Type == 0
                    && world.CanBuild(Me, c, World.House) == null);
                var at = found < 0 ? -1 : near[found];
                if (at < 0) { Debug.Log("[Ixtera] plot card test: no plot for the " + name); continue; }
                world.Build(Me, at, World.House);
                var fin = world.Buildings[at]; fin.Type = type; fin.Level = level; fin.ReadyMs = world.TimeMs;
                world.Buildings[at] = fin; Dirty(at, true, true);
                yield return new WaitForSeconds(1.5f);
                // Stock is refilled because Build has spent from it since the first fill.
                for (var r = 0; r < Res.Count; r++) me.Stock[r] = 500000;
                // Because ?? binds tighter than ?:, the altar branch tries Heroes.All[0] first.
                // Only if that returns a refusal string does it try Heroes.All[1]. The barn branch
                // issues one Breed order for 5.
                var queued = type == World.Barn
                    ? WorldSession.Do(new Command { Kind = CommandKind.Breed, A = 5 })
                    : WorldSession.Do(new Command { Kind = CommandKind.Hire, A = Heroes.All[0] })
                      ?? WorldSession.Do(new Command { Kind = CommandKind.Hire, A = Heroes.All[1] });
                Debug.Log($"[Ixtera] plot card test: {name} queue: {queued ?? "ok"}"
                    + $" (horses ordered {me.BreedOrders}, heroes on the way {me.HireQueue.Count})");
                rig.focus = Pos(at); rig.distance = 8f; rig.Place();
                OpenTile(at);
                yield return new WaitForSeconds(FogLiftSeconds);
                Shot("plotcard-" + name);
                yield return null;
                CloseSheet();
            }

            // land not yet scouted
            var unseen = new List<int>();
            map.Around(cap, 6, unseen);
            // The search takes the first unowned, holdable cell that SeesCell reports, that has no
            // scouting record and no camp, and that lies at least 3 from the capital. If no cell
            // fits, the card is skipped.
            var unseenAt = unseen.FindIndex(c => world.Owner[c] < 0 && map.Holdable(c) && SeesCell(c)
                && world.ScoutedAt(Me, c) == null && world.CampAt(c) == null && map.Distance(c, cap) >= 3);
            var uc = unseenAt < 0 ? -1 : unseen[unseenAt];
            if (uc >= 0)
            {
                OpenTile(uc);
                yield return new WaitForSeconds(FogLiftSeconds);
                Shot("plotcard-unscouted");
                yield return null;
                CloseSheet();
            }

            // the hover label over a held cell
            testHoverCell = plotCardBarracks;
            yield return new WaitForSeconds(3.6f);
            Shot("plotcard-hover");
            Debug.Log($"[Ixtera] plot card test: hover label shown {hoverLabel != null && hoverLabel.gameObject.activeSelf}"
                + $" '{hoverLabelText?.text}'");
            // Resetting to -1 hands hovering back to the real pointer cell.
            testHoverCell = -1;
            yield return null;
            // The first army that is not marching is placed on the Barracks cell. If none exists,
            // LookInside runs without one.
            var av = world.Armies.Find(a => a.Owner == Me && !a.Marching);
            if (av != null) av.Cell = plotCardBarracks;
            plotCardStage = 1;
            LookInside(plotCardBarracks);
        }

        /// <summary>
        /// hoverLabelCell remembers which cell the delay timer belongs to. A change of cell hides
        /// the label and restarts the timer on unscaled time. After that, the method returns early
        /// until HoverLabelDelay has passed, the hud exists and SeenCell accepts the cell.
        /// </summary>
        private void UpdateHoverLabel()
        {
            if (testHoverCell >= 0) hoverCell = testHoverCell;
            if (hoverCell != hoverLabelCell)
            {
                hoverLabelCell = hoverCell;
                hoverSince = Time.unscaledTime;
                if (hoverLabel != null) hoverLabel.gameObject.SetActive(false);
            }
            if (hoverCell < 0 || hud == null || Time.unscaledTime - hoverSince < HoverLabelDelay
                || !SeenCell(hoverCell)) return;
            // The label is built once on the hud and then reused. Both the background and the text
            // have raycastTarget set to false, so the label never catches pointer events.
            if (hoverLabel == null)
            {
                hoverLabel = Ui.Rect(hud.transform, "Plot label");
                hoverLabel.anchorMin = hoverLabel.anchorMax = Vector2.zero;
                hoverLabel.pivot = new Vector2(0.5f, 0f);
                var bg = hoverLabel.gameObject.AddComponent<Image>();
                bg.sprite = Ui.Rounded;
                bg.type = Image.Type.Sliced;
                bg.color = new Color(0.08f, 0.07f, 0.06f, 0.9f);
                bg.raycastTarget = false;
                hoverLabelText = Gui.Text(hoverLabel, "", 26f, Color.white, TextAlignmentOptions.Center, false, false);
                hoverLabelText.textWrappingMode = TextWrappingModes.NoWrap;
                hoverLabelText.raycastTarget = false;
                Ui.Fill(hoverLabelText.rectTransform);
            }
            var label = PlotLabel(hoverCell);
            // Text and size are only rewritten when the label text changes. The width is the
            // text's preferred width plus 28, and the height stays 42.
            if (hoverLabelText.text != label)
            {
                hoverLabelText.text = label;
                hoverLabel.sizeDelta = new Vector2(
                    hoverLabelText.GetPreferredValues(label).x + 28f, 42f);
            }
            var cam = Camera.main;
            if (cam == null) return;
            // The anchor point sits 0.9 units above the cell's top height, so the label clears any
            // building there.
            var screen = cam.WorldToScreenPoint(Pos(hoverCell) + Vector3.up * (TopHeight(hoverCell) + 0.9f));
            // A z of zero or less means the point is at or behind the camera. The label is hidden
            // then, because the projected x and y would be meaningless.
            if (screen.z <= 0f) { hoverLabel.gameObject.SetActive(false); return; }
            // This converts screen pixels to hud canvas units. For example, a 1080-wide hud on a
            // 2160-pixel screen gives a scale of 0.5, so a point at screen x 1000 lands at 500.
            // The zero anchors make this an offset from the bottom-left corner.
            var scale = ((RectTransform)hud.transform).rect.width / Mathf.Max(1f, Screen.width);
            hoverLabel.anchoredPosition = new Vector2(screen.x * scale, screen.y * scale);
            if (!hoverLabel.gameObject.activeSelf) hoverLabel.gameObject.SetActive(true);
        }

        /// <summary>
        /// Cases are checked in priority order: capital, then camp, then building, then bare land.
        /// A camp is named only when SeesCell is true. For example, a holdable cell at map level 0
        /// with no building shows just the land name, without "Lv.".
        /// </summary>
        private string PlotLabel(int c)
        {
            var capped = world.CapitalOwner(c);
            if (capped >= 0) return "Capital of " + world.Players[capped].Name;
            var camp = SeesCell(c) ? world.CampAt(c) : null;
            if (camp != null)
                return (camp.Kind == ThreatCamp.Pirates ? "Pirate landing"
                    : camp.Kind == ThreatCamp.Lair ? "Monster lair" : "Robbers' camp")
                    + $"  Lv.{camp.Level}";
            // Buildings are read only for owned cells. Unowned cells fall to default, whose Type
            // of 0 skips the building case.
            var b = world.Buildings != null && world.Owner[c] >= 0 ? world.Buildings[c] : default;
            if (b.Type != 0)
            {
                var def = World.DefOf(b.Type);
                // A type with no definition falls through to the land name. A building that is not
                // yet ready gets "(building)" appended.
                if (def != null)
                    return $"{def.Name}  Lv.{b.Level}" + (world.Ready(c) ? "" : "  (building)");
            }
            return Land.Name(map.Type[c]) + (map.Level[c] > 0 ? $"  Lv.{map.Level[c]}" : "");
        }

        /// <summary>
        /// This is true only while the plot canvas exists and rows are being added to plotPanel.
        /// </summary>
        private bool Pack
            => plotCanvas != null && sheetBody == plotPanel;
        /// <summary>
        /// The canvas, panel, frame and slide-in are created only when no card is open. Opening
        /// another cell while the card is up just retargets it. plotFresh is true only for a
        /// different cell, so reopening the same cell does not replay the row animations.
        /// </summary>
        private void OpenPlotPanel(int cell)
        {
            if (plotCanvas == null)
            {
                plotCanvas = Ui.Canvas("Plot card", 20);
                var canvasRt = (RectTransform)plotCanvas.transform;
                plotPanel = Ui.At(Ui.Rect(canvasRt, "Plot card"),
                    new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 20f), new Vector2(PlotPanelW, 0f));
                // The frame is marked ignoreLayout, so it covers the whole panel instead of taking
                // a place in the vertical stack. The transparent Image on it is added after Fill.
                Ui.VStack(plotPanel, 14f).padding = new RectOffset(44, 44, 34, 34);
                Ui.FitContent(plotPanel, false);
                var frame = Gui.Spawn("Popup_Box_02_DecoLine_Basic", plotPanel);
                frame.name = PlotFrame;
                frame.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                Ui.Fill(frame);
                frame.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0f);
                // This subscription is removed in ClosePlotPanel. The immediate call sizes the
                // panel for the current screen before it slides in.
                ScreenFit.Changed += FitPlotPanel;
                FitPlotPanel(ScreenFit.Portrait);
                Tween.SlideIn(plotPanel, new Vector2(0f, -500f), 0.32f);
                OverflowScroll.On(plotPanel);
            }
            plotFresh = plotShownCell != cell;
            plotShownCell = cell;
            sheetBody = plotPanel;
        }

        /// <summary>
        /// sheetBody and plotShownCell are reset even when no card is open. That ensures the next
        /// OpenPlotPanel counts any cell as fresh.
        /// </summary>
        private void ClosePlotPanel()
        {
            sheetBody = sheet;
            plotShownCell = -1;
            if (plotCanvas == null) return;
            ScreenFit.Changed -= FitPlotPanel;
            // The fields are cleared at once, while locals keep the old canvas and panel for the
            // exit tween. A card opened during the 0.18 s slide then builds a new canvas instead
            // of reusing the one being destroyed.
            var doomedCanvas = plotCanvas;
            var panel = plotPanel;
            plotCanvas = null;
            plotPanel = null;
            var scroll = panel.GetComponent<OverflowScroll>();
            if (scroll != null) Destroy(scroll);
            var home = panel.anchoredPosition;
            // Any running tween on the panel, such as the slide-in, is stopped first. The exit
            // then slides the panel down by its own height from wherever it stands, and the canvas
            // is destroyed when the tween completes.
            Tween.Kill(panel);
            Tween.To(panel, 0.18f, k => panel.anchoredPosition = home + new Vector2(0f, -panel.rect.height * k),
                Ease.InCubic, 0f, () => { if (doomedCanvas != null) Destroy(doomedCanvas.gameObject); });
        }

        private void FitPlotPanel(bool portrait)
        {
            // After a close, this handler has been unsubscribed and the panel field is null, so
            // the guard covers a call that arrives in between.
            if (plotPanel == null) return;
            // The panel shrinks to fit the canvas less 16 units a side, and never grows past full
            // size: a 500 unit wide canvas with PlotPanelW of 936 gives a scale of about 0.5.
            var fit = Mathf.Min(1f, (ScreenFit.CanvasWidth - 32f) / PlotPanelW);
            plotPanel.localScale = new Vector3(fit, fit, 1f);
        }

        /// <summary>
        /// This runs once per fresh card. Clearing plotFresh also stops later helper calls from
        /// bouncing their tiles and buttons. Only faded rows advance i, so the third faded row
        /// starts after 0.08 + 2 × 0.05 = 0.18 s.
        /// </summary>
        private void AnimatePlotRows()
        {
            if (!plotFresh) return;
            plotFresh = false;
            var i = 0;
            for (var k = 0; k < plotPanel.childCount; k++)
            {
                var row = plotPanel.GetChild(k);
                if (row.name == PlotFrame) continue;
                // Rows carrying both a CanvasGroup and a UiButton are left unfaded.
                if (row.GetComponent<CanvasGroup>() != null && row.GetComponent<UiButton>() != null) continue;
                Tween.Fade(row, 1f, 0.28f, 0.08f + i++ * 0.05f);
            }
        }

        /// <summary>The packed header: an icon, the title, a subtitle, the close button on the right.</summary>
        private void PackHeader(string icon, string title, string subtitle)
        {
            var row = Row(18f);
            Ui.Icon(row, icon, RightIcon);
            var titles = Ui.Rect(row, "Titles");
            Ui.VStack(titles);
            Ui.Size(titles, flex: 1f);
            var heading = Gui.Text(titles, title, 48f, GuiPro.Ink, TextAlignmentOptions.Left, false, false);
            heading.textWrappingMode = TextWrappingModes.NoWrap;
            // Long titles stay on one line and end in an ellipsis, rather than pushing the close
            // button off the row.
            heading.overflowMode = TextOverflowModes.Ellipsis;
            if (!string.IsNullOrEmpty(subtitle))
                Gui.Text(titles, subtitle, 26f, GuiPro.InkSoft, TextAlignmentOptions.Left, false, false);
            var close = Gui.Spawn("Button_Close_Circle_01", row);
            Ui.Size(close, 84f, 86f);
            Gui.Pressable(close, CloseSheet);
        }

        /// <summary>The pack frame's text palette for a Ui colour.</summary>
        private static Color PackInk(Color c)
        {
            // Colours are matched by exact equality against the UiTheme constants. Any other
            // colour, including a tinted variant, passes through unchanged.
            if (c == UiTheme.InkSoft) return GuiPro.InkSoft;
            if (c == UiTheme.Ink) return GuiPro.Ink;
            if (c == UiTheme.Good) return UiTheme.Hex("2E9E52");
            if (c == UiTheme.Bad) return UiTheme.Hex("D04040");
            if (c == UiTheme.Warn) return UiTheme.Hex("B07A1E");
            if (c == UiTheme.You) return UiTheme.Hex("2F6FE0");
            return c;
        }

        /// <summary>A packed text row.</summary>
        private void PackNote(string text, Color colour)
        {
            Gui.Text(sheetBody, text, 27f, PackInk(colour), TextAlignmentOptions.Left, false, false);
        }

        /// <summary>A packed force pool line: the title column beside the grid of unit tiles.</summary>
        private void PackForces(List<(PawnDef Def, int Count, string What)> groups, string label)
        {
            // With 8 columns, 10 groups need (10 + 7) / 8 = 2 rows, so the grid height is 2 × (118
            // + 6) − 6 = 242. The fixed height lets the row reserve space before the grid lays out
            // its tiles.
            const int GridWithin = 8;
            const float TileSide = 84f;
            const float TileGap = 10f;
            var row = Row(14f);
            row.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.UpperLeft;
            Ui.Size(Gui.Text(row, label, 28f, GuiPro.InkWarm, TextAlignmentOptions.Left, false, false), 190f, 50f);
            var grid = Ui.Rect(row, "Forces");
            var l = grid.gameObject.AddComponent<GridLayoutGroup>();
            l.cellSize = new Vector2(112f, 118f);
            l.spacing = new Vector2(TileGap, 6f);
            l.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            l.constraintCount = GridWithin;
            var rows = (groups.Count + GridWithin - 1) / GridWithin;
            Ui.Size(grid, height: rows * ((int)l.cellSize.y + (int)l.spacing.y) - (int)l.spacing.y, flex: 1f);
            var ordinal = 0;
            foreach (var (def, count, what) in groups)
            {
                var tile = Ui.Rect(grid, what);
                // Frames cycle through TroopFrames by tile order. ordinal has already been
                // incremented when the bounce delay is computed, so the first tile bounces after
                // 0.19 s.
                var plate = Gui.TopLeft(Gui.Spawn(TroopFrames[ordinal++ % TroopFrames.Length], tile), 14f, 0f, TileSide, TileSide);
                Ui.At(Gui.Picture(plate, TroopIcon(def.Type), 64f).rectTransform,
                    new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 3f), new Vector2(64f, 64f));
                Ui.At(Gui.Text(plate, count.ToString(), 30f, Color.white, TextAlignmentOptions.BottomRight, true, true).rectTransform,
                    new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-4f, 0f), new Vector2(70f, 36f));
                var name = Gui.Text(tile, what, 21f, GuiPro.InkSoft, TextAlignmentOptions.Center, false, false);
                Gui.TopLeft(name.rectTransform, 0f, TileSide + 4f, 112f, 28f);
                name.enableAutoSizing = true;
                name.fontSizeMin = 14f;
                name.fontSizeMax = 21f;
                name.textWrappingMode = TextWrappingModes.NoWrap;
                if (plotFresh) Tween.Bounce(plate, 0.4f, 0.15f + ordinal * 0.04f);
            }
        }

        /// <summary>A fight row packed: a traffic-light bar that fills, the word, the news.</summary>
        private void PackWinBar(Prediction p, int secs)
        {
            var row = Row(18f);
            // 80 or more is green, 40 to 79 is yellow, and less is red. The word and colour below
            // use the same cut-offs, so 65 reads "Risky" in amber.
            var bar = Gui.Spawn(p.WinPercent >= 80 ? "Slider_01_Green"
                : p.WinPercent >= 40 ? "Slider_01_Yellow" : "Slider_01_Red", row);
            Ui.Size(bar, 360f, 49f);
            var slider = bar.GetComponent<Slider>();
            if (slider != null)
            {
                slider.interactable = false;
                slider.minValue = 0f;
                slider.maxValue = 100f;
                // On a fresh card the bar starts empty and tweens up to the percentage. Otherwise
                // it is set straight to its value.
                slider.value = plotFresh ? 0 : p.WinPercent;
                if (plotFresh) Tween.Fill(slider, p.WinPercent, 0.7f, 0.2f);
            }
            var axis = bar.GetComponentInChildren<TextMeshProUGUI>(true);
            if (axis != null) axis.text = p.WinPercent + "%";
            var word = p.WinPercent >= 80 ? "Likely win" : p.WinPercent >= 40 ? "Risky" : "Likely loss";
            var colour = p.WinPercent >= 80 ? UiTheme.Hex("2E9E52") : p.WinPercent >= 40 ? UiTheme.Hex("B07A1E") : UiTheme.Hex("D04040");
            Ui.Size(Gui.Text(row, word, 34f, colour, TextAlignmentOptions.Left, false, false), 200f, 49f);
            // When Wins is positive, the row reports expected survivors out of the army size.
            // Otherwise it gives the defender count.
            var news = p.Wins > 0 ? $"you keep ~{p.Survivors} of {p.Size}" : $"{p.Enemies} defenders";
            Ui.Size(Gui.Text(row, $"{news}  ·  {secs} s march", 26f,
                GuiPro.InkSoft, TextAlignmentOptions.Left, false, false), height: 49f, flex: 1f);
        }

        /// <summary>The cost icon for a resource, or null.</summary>
        public static string CostIconOf(int res)
            => res < 0 || res >= CostIcons.Length ? null : CostIcons[res];

        /// <summary>A packed cost row: icon, amount (red when short), with air between.</summary>
        private void PackCostRow(Transform parent, int[] cost)
        {
            // cost is indexed by resource up to Res.Count, so it must hold at least that many
            // entries. packs counts the positive entries, which picks the layout.
            var me = world.RealmOf(Me);
            var row = Ui.Rect(parent, "Cost");
            Ui.HStack(row, 6f, align: TextAnchor.MiddleCenter);
            var any = false;
            var packs = 0;
            foreach (var v in cost) if (v > 0) packs++;
            // Six or more positive costs use the four-column grid. Four or five use 22-unit icons
            // and 19-point amounts. Fewer use 30 and 24. A cost that is positive for three
            // resources therefore stays at full size.
            var dense = packs >= 4;
            if (packs >= 6)
            {
                PackCostGrid(row, cost, me);
                return;
            }
            for (var r = 0; r < Res.Count; r++)
            {
                if (cost[r] <= 0) continue;
                any = true;
                Ui.Size(Gui.Picture(row, CostIcons[r], dense ? 22 : 30), dense ? 22 : 30, dense ? 22 : 30);
                // An amount is drawn red only when a realm exists and holds less than the cost.
                // With no realm, every amount is drawn in ink.
                var isShort = me != null && me.Amount(r) < cost[r];
                var amount = Gui.Text(row, cost[r].ToString("N0"), dense ? 19 : 24, isShort ? UiTheme.Hex("D04040") : GuiPro.Ink,
                    TextAlignmentOptions.Left, true, false);
                amount.textWrappingMode = TextWrappingModes.NoWrap;
                Ui.Size(amount, amount.preferredWidth + 6f, 32f);
            }
            // If no entry was positive, the row shows "free" instead of being empty.
            if (!any) Ui.Size(Gui.Text(row, "free", 24f, GuiPro.InkSoft, TextAlignmentOptions.Left, false, false), 60f, 32f);
        }

        /// <summary>Six or more costs as a grid, four to a row, each with its icon.</summary>
        private void PackCostGrid(RectTransform row, int[] cost, Realm r)
        {
            // Unity allows only one layout group per GameObject. The horizontal group is therefore
            // removed immediately, not at frame end, so AddComponent can succeed. With four
            // columns, six costs fill one row and half of a second.
            DestroyImmediate(row.GetComponent<HorizontalLayoutGroup>());
            var grid = row.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(88f, 26f);
            grid.spacing = new Vector2(2f, 2f);
            grid.childAlignment = TextAnchor.MiddleCenter;
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 4;
            for (var i = 0; i < Res.Count; i++)
            {
                if (cost[i] <= 0) continue;
                var pair = Ui.Rect(row, "Cost " + Res.Names[i]);
                Ui.HStack(pair, 2f, align: TextAnchor.MiddleLeft);
                Ui.Size(Gui.Picture(pair, CostIcons[i], 20f), 20, 20);
                // Amounts go through Short and fit 64-unit cells. They turn red when the realm
                // holds less than the cost.
                var amount = Gui.Text(pair, Short(cost[i]), 18, r != null && r.Amount(i) < cost[i] ? UiTheme.Hex("D04040") : GuiPro.Ink,
                    TextAlignmentOptions.Left, true, false);
                amount.textWrappingMode = TextWrappingModes.NoWrap;
                Ui.Size(amount, 64, 24);
            }
        }

        // A sheet button: the pack's button when the plot card is open,
        // otherwise the plain button of the bare pages.
        private UiButton SheetButton(Transform parent, string label, string icon,
            ButtonStyle style, System.Action onClick, float height = 104f)
        {
            // On the bare pages the Go style is passed to Ui.Button as Primary. On the plot card
            // the button bounces in only while the card is fresh.
            if (!Pack) return Ui.Button(parent, label, icon, style == ButtonStyle.Go ? ButtonStyle.Primary : style, onClick, height);
            var btn = Gui.Button(parent, label, style, onClick, height);
            if (plotFresh) Tween.Bounce((RectTransform)btn.transform, 0.35f, 0.2f);
            return btn;
        }

        // One of a plot card's buttons made of its pack frame: words along the
        // bottom, the picture at the top.
        private UiButton IconSheetButton(Transform parent, string picture, string caption,
            ButtonStyle style, System.Action onClick, float width = 190f)
        {
            // Off the card, this falls back to SheetButton with the caption as the label. The
            // width argument is then unused.
            if (!Pack) return SheetButton(parent, caption, picture, style, onClick);
            var btn = Gui.Button(parent, caption, style, onClick, 96f, width);
            var words = btn.TmpText;
            if (words != null)
            {
                // The caption is pinned to a strip 8 to 36 units above the button's bottom edge
                // and auto-sized between 12 and 20 points. That leaves the top for the 46-unit
                // picture, placed 8 units below the top edge.
                var rt = words.rectTransform;
                rt.anchorMin = new Vector2(0f, 0f);
                rt.anchorMax = new Vector2(1f, 0f);
                rt.pivot = new Vector2(0.5f, 0f);
                rt.offsetMin = new Vector2(8f, 8f);
                rt.offsetMax = new Vector2(-8f, 36f);
                words.alignment = TextAlignmentOptions.Center;
                words.textWrappingMode = TextWrappingModes.NoWrap;
                words.enableAutoSizing = true;
                words.fontSizeMin = 12f;
                words.fontSizeMax = 20f;
            }
            var img = Gui.Picture(btn.transform, picture, 46f);
            Ui.At(img.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -8f), new Vector2(46f, 46f));
            // Secondary and Ghost buttons tint the picture with the warm ink. All other styles
            // leave it white.
            img.color = style == ButtonStyle.Secondary || style == ButtonStyle.Ghost
                ? GuiPro.InkWarm : Color.white;
            if (plotFresh) Tween.Bounce((RectTransform)btn.transform, 0.35f, 0.2f);
            return btn;
        }

        /// <summary>
        /// Both branches let the label take the row's spare width. On the card the colour is first
        /// mapped through PackInk.
        /// </summary>
        private void SheetLabel(Transform parent, string text, float size, Color colour)
        {
            if (Pack) Ui.Size(Gui.Text(parent, text, size, PackInk(colour), TextAlignmentOptions.Left, false, false), flex: 1f);
            else Ui.Size(Ui.Label(parent, text, size, colour, TextAnchor.MiddleLeft, false, false), flex: 1f);
        }
    }
}
