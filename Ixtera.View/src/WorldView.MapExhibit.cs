/*
 * Draws and drives the overview map, runs the map-painting mode, and places the 3D marks for
 * threat camps. On the map, YouFrame draws the camera's view, and MapZoomAt, MapPan, ClampMap and
 * MapTap share mapZoom and mapContent's scale and position. Painting edits map.Type and map.Level
 * cell by cell, records each edit in DesignStore.Paint, and rebuilds the ground chunks near each
 * edit. The paint bar is torn down and rebuilt on every brush change. MapShots and PaintShots are
 * scripted coroutines that act out these features, capture screenshots, and quit the application.
 * The camp, lair, ship and prop placers add instance matrices to a chunk's batches, and
 * ThreatMarks draws pulsing rings and path lines each frame.
 */
using System;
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
        // Your view drawn on the overview map: a gold frame around what the camera sees,
        // and a figure with a caption on its top edge.
        private void YouFrame()
        {
            // A negative cell means the focus is off the map, and a zero-sized bounds would divide
            // by zero below, so both cases draw nothing.
            var c = CellAtPoint(rig.focus);
            if (c < 0 || rig.bounds.width <= 0f || rig.bounds.height <= 0f) return;
            var centre = MapPoint(c);
            // Half the view, in the map's 0..1 space: with distance 14 and bounds 100 by 80, half
            // is (11.2/100, 7/80) = (0.112, 0.0875).
            var half = new Vector2(rig.distance * 0.8f / rig.bounds.width, rig.distance * 0.5f / rig.bounds.height);
            var lo = centre - half;
            var hi = centre + half;
            // Since lo and hi sit evenly around centre, mid equals centre and size is twice half.
            var mid = (lo + hi) / 2f;
            var size = (hi - lo);
            var mc = mapContent.rect;
            // Converts the 0..1 size into content units, so 0.224 of a 2000-wide content gives
            // 448.
            var px = Vector2.Scale(size, mc.size);
            // mapContent is scaled by mapZoom, so at zoom 2 the 12-unit floor appears 24 units
            // wide.
            px = Vector2.Max(px, Vector2.one * 24f / mapZoom); // a tiny view stays visible at a glance
            var gold = UiTheme.Hex("FFD24A");
            // Divided by zoom for the same reason: the border shows 3 units thick at any zoom.
            var border = 3f / mapZoom;
            var rect = Ui.Rect(mapMarks, "You frame");
            // With both anchors on one point, sizeDelta is the frame's full size rather than a
            // margin.
            rect.anchorMin = rect.anchorMax = mid;
            rect.sizeDelta = px; rect.anchoredPosition = Vector2.zero;
            // Each tuple holds an edge's anchorMin, anchorMax, pivot and sizeDelta. The pivot lies
            // on the frame side, so each line grows inward. A zero length in sizeDelta makes the
            // line span the whole side between its anchors.
            foreach (var e in new[] {
                (new Vector2(0, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, border)),
                (new Vector2(0, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, border)),
                (new Vector2(0f, 0), new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(border, 0f)),
                (new Vector2(1f, 0), new Vector2(1f, 1f), new Vector2(1f, 0.5f), new Vector2(border, 0f)),
            })
            {
                var line = Gui.Block(rect, gold, "Edge").rectTransform;
                line.anchorMin = e.Item1;
                line.anchorMax = e.Item2;
                line.pivot = e.Item3;
                line.sizeDelta = e.Item4;
                line.anchoredPosition = Vector2.zero;
                // Keeps the edges from catching pointer events meant for the map.
                line.GetComponent<Image>().raycastTarget = false;
            }
            // You: a figure and its caption, standing on the frame's top edge.
            var pin = 34f / mapZoom;
            var figure = Gui.Picture(mapMarks, "user", pin);
            figure.color = gold;
            // The top edge's midpoint; hi.y is the frame's top in map space.
            var foot = new Vector2(mid.x, hi.y);
            figure.rectTransform.anchorMin = figure.rectTransform.anchorMax = foot;
            figure.rectTransform.pivot = new Vector2(0.5f, 0f); // its feet on the spot
            figure.rectTransform.anchoredPosition = Vector2.zero;
            figure.rectTransform.sizeDelta = new Vector2(pin, pin);
            var caption = Gui.Text(mapMarks, "You", 22f / mapZoom, gold, TextAlignmentOptions.Bottom, outline: true);
            caption.rectTransform.anchorMin = caption.rectTransform.anchorMax = foot;
            caption.rectTransform.pivot = new Vector2(0.5f, 0f);
            // The caption's bottom sits pin units up, which is the top of the figure, since both
            // share a bottom pivot on foot.
            caption.rectTransform.anchoredPosition = new Vector2(0, pin);
            caption.rectTransform.sizeDelta = new Vector2(120f / mapZoom, 30f / mapZoom);
            caption.raycastTarget = false;
        }

        // Zoom in or out around a screen point: the spot under the finger stays under it.
        private void MapZoomAt(float factor, Vector2 screenPoint)
        {
            // Zoom stays within 1..60. At a limit the clamped value equals the current one, so the
            // call returns without moving the map.
            var newZoom = Mathf.Clamp(mapZoom * factor, 1f, 60f);
            if (Mathf.Approximately(newZoom, mapZoom)) return;
            // The point in the content's own plane that the finger is over.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(mapViewport, screenPoint, mapCanvas.worldCamera, out var point);
            // under is the finger's content spot at zoom 1. Re-placing the content at point -
            // under * newZoom keeps that spot under the finger. Example: point (100,0), position
            // (0,0) and zoom 2 give under (50,0); at zoom 2.5 the position becomes (-25,0), and 50
            // * 2.5 - 25 = 100.
            var under = (point - mapContent.anchoredPosition) / mapZoom;
            mapZoom = newZoom;
            mapContent.localScale = Vector3.one * mapZoom;
            mapContent.anchoredPosition = point - under * mapZoom;
            // Near the edges the clamp can move the content, so the spot may slip from under the
            // finger there.
            ClampMap();
            mapMarksAt = 0f;
        }

        // Pan by a screen delta, clamped so the map never strands itself off-screen.
        private void MapPan(Vector2 delta)
        {
            // The delta is used unscaled, so the map follows the pointer one-to-one at every zoom.
            mapContent.anchoredPosition += delta;
            ClampMap();
        }

        /// <summary>
        /// Each axis may move by half of whatever the scaled content overhangs mapSize. Content
        /// 1000 wide at zoom 2 in an 800-wide map may move ±600. Content no larger than the map has
        /// a zero range and is held at position zero.
        /// </summary>
        private void ClampMap()
        {
            var scaled = mapContent.sizeDelta * mapZoom;
            var x = Mathf.Max(0f, (scaled.x - mapSize.x) / 2f);
            var y = Mathf.Max(0f, (scaled.y - mapSize.y) / 2f);
            var p = mapContent.anchoredPosition;
            mapContent.anchoredPosition = new Vector2(Mathf.Clamp(p.x, -x, x), Mathf.Clamp(p.y, -y, y));
        }

        // A tap on the open map: the camera goes to that point of the world; a tap on a
        // seen cell also opens that tile.
        private void MapTap(Vector2 screenPoint)
        {
            if (mapCanvas == null || mapContent == null) return;
            // p is in mapContent's own units, which the uv step below treats as centred on the
            // rect.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(mapContent, screenPoint, mapCanvas.worldCamera, out var p)) return;
            var rect = mapContent.rect;
            // A point at -250 on a 1000-wide content gives uv.x 0.25.
            var uv = new Vector2(p.x / rect.width + 0.5f, p.y / rect.height + 0.5f);
            // Taps outside the map image are ignored, so MapCellAt only sees 0..1.
            if (uv.x < 0 || uv.y < 0 || uv.x > 1 || uv.y > 1) return;
            var cell = MapCellAt(uv);
            rig.focus = Pos(cell);
            rig.Place();
            // The map closes before the tile opens, and only cells already seen open a tile.
            CloseWorldMap();
            if (SeenCell(cell)) OpenTile(cell);
        }

        /// <summary>
        /// Scripted sequence: it opens the map, zooms on the capital and taps it, sends a march,
        /// queues buildings, and shows the build list on both tabs. It captures a shot after each
        /// step and quits at the end.
        /// </summary>
        private IEnumerator MapShots()
        {
            yield return new WaitForSeconds(2.5f);
            // Schedules a threat on this player at the current sim time, so threat marks have
            // something to show.
            world.ScheduleThreat(Me, world.TimeMs);
            yield return new WaitForSeconds(1f);
            ToggleWorldMap();
            yield return new WaitForSeconds(FogLiftSeconds);
            Shot("map");
            // Zoom in on your own village and tap it: that tile opens.
            yield return null;
            var cap = world.Players[Me].Capital;
            var capPoint = MapPoint(cap);
            var zoomed = mapContent.rect;
            // This is the inverse of MapTap's uv step, (uv - 0.5) * size. It turns the capital's
            // map point into content units, then world space, then a screen point.
            var screen = RectTransformUtility.WorldToScreenPoint(mapCanvas.worldCamera,
                mapContent.TransformPoint(new Vector2((capPoint.x - 0.5f) * zoomed.width, (capPoint.y - 0.5f) * zoomed.height)));
            // Nine steps of 1.25 multiply the zoom by about 7.45, which stays under the cap of 60.
            // Because zooming keeps the spot under the point fixed, screen still lies over the
            // capital for the tap below.
            for (var i = 0; i < 9; i++) MapZoomAt(1.25f, screen);
            yield return new WaitForSeconds(1.5f);
            Shot("map-zoomed");
            yield return null;
            MapTap(screen);
            yield return new WaitForSeconds(FogLiftSeconds);
            Shot("map-went");
            // A march: send a landed army a few squares out and watch your own marks appear.
            yield return null;
            // The first army of this player that is neither marching nor in battle; the march is
            // skipped if there is none.
            var army = world.Armies.Find(a => a.Owner == Me && !a.Marching && a.BattleId == 0);
            var dest = -1;
            var near = new List<int>();
            map.Around(cap, 4, near);
            foreach (var cell in near)
                if (world.Owner[cell] < 0 && map.Holdable(cell) && map.Distance(cell, cap) == 3) { dest = cell; break; }
            if (army != null && dest >= 0)
                Debug.Log("[Ixtera] map test: march " + (WorldSession.Do(new Sim.Command { Kind = CommandKind.March, A = army.Id, B = dest }) ?? "ok"));
            yield return new WaitForSeconds(1f);
            UpdateMarchesButton();
            OpenMarchList();
            yield return new WaitForSeconds(1f);
            Shot("map-marches");
            yield return null;
            Debug.Log("[Ixtera] map test: marches button '" + marchesShown + "'");
            CloseMarchList();
            // Queue a few buildings, so the build button and list have a queue to show.
            for (var r = 0; r < Res.Count; r++) world.RealmOf(Me).Stock[r] = 500_000_000;
            var queued = 0;
            foreach (var cell in near)
            {
                if (queued >= world.Builders(Me) + 2) break; // one worksite's queue is all we need to see
                if (world.Owner[cell] != Me || world.Buildings[cell].Type != 0) continue;
                // CanBuild also returns null when the build is allowed; any other value skips the
                // cell.
                if (world.CanBuild(Me, cell, World.House) != null) continue;
                if (WorldSession.Do(new Sim.Command { Kind = CommandKind.Build, A = cell, B = World.House }) == null) queued++;
            }
            yield return new WaitForSeconds(FogLiftSeconds);
            UpdateBuildingButton();
            OpenBuildList();
            yield return new WaitForSeconds(1f);
            Shot("map-building");
            yield return null;
            Debug.Log($"[Ixtera] map test: building button '{buildingShown}', {world.RealmOf(Me).BuildQueue.Count} waiting");
            // The same list, on its other tab.
            buildTab = 1;
            BuildBuildList();
            yield return new WaitForSeconds(0.8f);
            Shot("map-all-buildings");
            yield return null;
            buildTab = 0;
            CloseBuildList();
            CloseSheet();
            rig.focus = Pos(cap);
            rig.distance = 14f;
            rig.Place();
            yield return new WaitForSeconds(1f);
            Shot("map-countdowns");
            yield return null;
            Debug.Log("[Ixtera] map test done");
            Application.Quit();
        }

        /// <summary>
        /// Three land kinds get a wider label for the paint bar; the rest use the sim's own name.
        /// </summary>
        private static string PaintName(int land) => land switch
        {
            Land.Cliff => "Cliff / hills",
            Land.Pass => "Mountain pass",
            Land.Lake => "Lake / river / pond",
            _ => Sim.Land.Name(land),
        };

        /// <summary>
        /// Only these kinds carry a level; PaintCell gives every other kind level 0.
        /// </summary>
        private static bool HasLevel(int land) => land is Land.Crop or Land.Wood or Land.Stone;

        private void StartPainting()
        {
            painting = true;
            // The unpainted map is loaded once and kept, and Erase copies type and level back from
            // it.
            if (original == null) original = WorldMap.FromBytes(Resources.Load<TextAsset>("World/" + mapName).bytes);
            CloseSheet();
            rig.painting = true;
            // Fog is recomputed after the painting flags change, here and in StopPainting.
            LiftFog();
            BuildPaintBar();
        }

        private void StopPainting()
        {
            painting = false;
            rig.painting = false;
            if (paintBar != null) Destroy(paintBar.gameObject);
            paintBar = null;
            LiftFog();
            // Paint stays in DesignStore.Paint, but only SavePaint writes it out.
            if (paintUnsaved) Say("The paint is not saved: it lasts until the game closes. More > Paint the map > Save keeps it.", UiTheme.Warn);
        }

        // Redoes the fog from scratch and marks every chunk's props and overlay for rebuilding.
        private void LiftFog()
        {
            // Every cell's fog value is rebuilt, and then every chunk is flagged to redo its props
            // and overlay.
            for (var c = 0; c < map.Count; c++) fogPixels[c] = FogValue(c);
            fogDirty = true;
            FlushFog(true);
            foreach (var ch in chunks) if (ch != null) { ch.PropsDirty = true; ch.OverlayDirty = true; }
            visibleDirty = true;
        }

        // Holding (or dragging) the pointer paints; the rig yields while painting is on.
        private void PaintPointer(bool overUi)
        {
            var pointerDown = Input.touchCount == 1 || Input.GetMouseButton(0);
            // On release lastPainted is cleared, so pressing the same cell again paints it again.
            if (!pointerDown) { lastPainted = -1; return; }
            // While the pointer stays on one cell it paints once, not every frame.
            if (overUi || hoverCellForPaint < 0 || hoverCellForPaint == lastPainted) return;
            lastPainted = hoverCellForPaint;
            PaintAround(hoverCellForPaint);
        }

        private void PaintAround(int centre)
        {
            var hex = map.HexOf(centre);
            var touched = new List<int>();
            // Scans a square of axial offsets and keeps those closer than brushSize, which gives a
            // hex of radius brushSize - 1. Size 1 is the centre alone; size 2 is the centre and
            // its six neighbours.
            for (var dq = -brushSize + 1; dq < brushSize; dq++)
                for (var dr = -brushSize + 1; dr < brushSize; dr++)
                {
                    var h = new Hex(hex.Q + dq, hex.R + dr);
                    if (Hex.Distance(h, hex) >= brushSize) continue;
                    var c = map.IndexOf(h);
                    // A negative index is off the map.
                    if (c < 0 || world.Owner[c] >= 0) continue; // owned land is not yours to repaint
                    if (brush == Brush.Special && c != centre) continue; // a special tile is one cell, not a blob
                    PaintCell(c);
                    touched.Add(c);
                }
            // Ground is rebuilt only after every cell of the stroke is painted.
            foreach (var c in touched) Repaint(c);
            // Only a stroke that changed at least one cell marks the paint unsaved.
            if (touched.Count > 0) { paintUnsaved = true; RefreshPaintInfo(); }
        }

        private void PaintCell(int c)
        {
            var paint = DesignStore.Paint;
            // The cell's existing record, if any, is reused, so a cell never gets a second one.
            var painted = paint.At(c);
            if (brush == Brush.Erase)
            {
                // Erase drops the record and restores the cell from the original map.
                if (painted != null) paint.cells.Remove(painted);
                map.Type[c] = original.Type[c];
                map.Level[c] = original.Level[c];
                return;
            }
            if (painted == null) { painted = new PaintedCell { cell = c }; paint.cells.Add(painted); }
            if (brush == Brush.Special)
            {
                var design = DesignStore.Get(brushDesign);
                if (design == null) return;
                painted.design = design.id;
                painted.land = design.land;
                // A design level of -1 keeps the cell's current level but at least 1: level 0
                // becomes 1, and level 3 stays 3.
                painted.level = design.level == -1 ? Mathf.Max(1, map.Level[c]) : design.level;
            }
            else
            {
                // Plain land clears any design an earlier special brush left on the record.
                painted.design = "";
                painted.land = brushLand;
                painted.level = HasLevel(brushLand) ? brushLevel : 0;
            }
            // The map stores land and level as bytes.
            map.Type[c] = (byte)painted.land;
            map.Level[c] = (byte)painted.level;
        }

        private void Repaint(int cell)
        {
            var x = cell % map.Width;
            var y = cell / map.Width;
            steps = null; // the step table reads the map, so it is redone lazily
            // The ramps are cleared and redone later in the same way.
            ramps = null;
            // Rebuilds every chunk within two cells of the edit, not just the cell's own chunk.
            for (var dy = -2; dy <= 2; dy++)
                for (var dx = -2; dx <= 2; dx++)
                {
                    var cx = (x + dx) / ChunkSize;
                    var cy = (y + dy) / ChunkSize;
                    // Integer division rounds toward zero, so -2 / ChunkSize gives 0; the explicit
                    // sign check stops a negative coordinate landing in chunk 0.
                    if (x + dx < 0 || y + dy < 0 || cx >= chunksX || cy >= chunksY) continue;
                    var ch = chunks[cy * chunksX + cx];
                    // Stamping the frame number rebuilds each chunk at most once per frame,
                    // although up to 25 offsets and many cells map to it.
                    if (ch == null || ch.Repainted == Time.frameCount) continue;
                    ch.Repainted = Time.frameCount;
                    Destroy(ch.Ground); // rebuilt with the painted land
                    BuildGround(ch);
                }
            Dirty(cell, true, true);
        }

        private void SavePaint()
        {
            DesignStore.SavePaint();
            paintUnsaved = false;
            // The message reports how many cells are painted and the folder from DesignStore.
            Say($"Map paint saved ({DesignStore.Paint.cells.Count} cells) to {DesignStore.Folder}", UiTheme.Good);
            RefreshPaintInfo();
        }

        /// <summary>
        /// Scripted sequence: it paints a river, a line of mountains and, if one exists, a special
        /// tile near the capital, then saves shot-paint.png and quits.
        /// </summary>
        private IEnumerator PaintShots()
        {
            yield return new WaitForSeconds(2f);
            // Paint near the village: a river, a short straight line of land, and a special tile.
            StartPainting();
            var home = map.HexOf(world.Players[Me].Capital);
            brush = Brush.Land;
            brushLand = Land.Lake;
            brushSize = 2;
            // Nine river cells run from R-4 to R+4. Q is +4 when i is a multiple of 3 and +5
            // otherwise, and each cell is painted at brush size 2.
            for (var i = 0; i < 9; i++) PaintAround(map.IndexOf(new Hex(home.Q + 4 + (i % 3 == 0 ? 0 : 1), home.R - 4 + i))); // a wobbly river
            brushLand = Land.Mountain;
            brushSize = 1;
            // At size 1 each call paints a single cell, giving a line of five from R-2 to R+2.
            for (var i = 0; i < 5; i++) PaintAround(map.IndexOf(new Hex(home.Q - 4, home.R - 2 + i)));
            var special = DesignStore.All().Find(d => d.special);
            if (special != null) { brush = Brush.Special; brushDesign = special.id; PaintAround(map.IndexOf(new Hex(home.Q + 1, home.R + 3))); }
            BuildPaintBar();
            rig.distance = 18f;
            yield return new WaitForSeconds(1.5f);
            ScreenCapture.CaptureScreenshot("shot-paint.png");
            Debug.Log("[Ixtera] shot shot-paint.png");
            yield return null;
            Application.Quit();
        }

        private void BuildPaintBar()
        {
            // The bar is always built from scratch; every control's click calls BuildPaintBar
            // again to show the new state.
            if (paintBar != null) Destroy(paintBar.gameObject);
            var panel = Ui.Panel((RectTransform)hud.transform, UiTheme.Paper, 24f, "Paint bar");
            paintBar = panel.rectTransform;
            // Pinned to the bottom centre, 16 units up, 1860 wide; its height follows its
            // contents.
            Ui.At(paintBar, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 16f), new Vector2(1860f, 0f));
            Ui.VStack(paintBar, 8f, 16);
            Ui.FitContent(paintBar, false, true);
            paintInfo = Ui.Label(paintBar, "", 24f, UiTheme.Ink, TextAnchor.MiddleLeft);
            Ui.Size(paintInfo, height: 34f);
            var row = Ui.Rect(paintBar, "Brush");
            Ui.HStack(row, 8f);
            Ui.Size(row, height: 70f);
            Tab(row, "Land", brush == Brush.Land, () => { brush = Brush.Land; BuildPaintBar(); });
            Tab(row, "Special tile", brush == Brush.Special, () =>
            {
                var all = DesignStore.All().FindAll(d => d.special);
                if (all.Count == 0)
                {
                    Say("No special designs yet: make one in the Design editor (Kind: Special) and Save it.", UiTheme.Warn);
                    return;
                }
                brush = Brush.Special;
                // Keeps the current design if it is still special; otherwise picks the first one.
                if (brushDesign == null || all.Find(d => d.id == brushDesign) == null) brushDesign = all[0].id;
                BuildPaintBar();
            });
            Tab(row, "Erase", brush == Brush.Erase, () => { brush = Brush.Erase; BuildPaintBar(); });
            Ui.Size(Ui.Rect(row, "Gap"), width: 20f, height: 10f);
            if (brush == Brush.Land)
            {
                Ui.Size(Ui.Button(row, "< " + PaintName(brushLand) + " >", null, ButtonStyle.Primary, () =>
                {
                    // Steps to the next land in PaintLands and wraps at the end. A land not in the
                    // list gives IndexOf -1, which steps to the first.
                    brushLand = PaintLands[(Array.IndexOf(PaintLands, brushLand) + 1) % PaintLands.Length];
                    BuildPaintBar();
                }, 70f), width: 380f, height: 70f);
                if (HasLevel(brushLand))
                    Ui.Button(row, "Level " + brushLevel, null, ButtonStyle.Secondary, () =>
                    {
                        // Cycles the level 1→2→3→4→5→1.
                        brushLevel = brushLevel % 5 + 1;
                        BuildPaintBar();
                    }, 70f);
            }
            else if (brush == Brush.Special)
            {
                // This list is captured by the button below, so the cycle uses the designs as they
                // were when the bar was built.
                var all = DesignStore.All().FindAll(d => d.special);
                var design = all.Find(d => d.id == brushDesign);
                Ui.Size(Ui.Button(row, "< " + (design != null ? design.name : "?") + " >", null, ButtonStyle.Primary, () =>
                {
                    var i = all.FindIndex(d => d.id == brushDesign);
                    // Wraps to the first design; if the current id is gone, FindIndex gives -1,
                    // which also steps to the first.
                    brushDesign = all[(i + 1) % all.Count].id;
                    BuildPaintBar();
                }, 70f), width: 380f, height: 70f);
            }
            if (brush != Brush.Special)
                Ui.Button(row, "Brush " + (brushSize * 2 - 1) + " wide", null, ButtonStyle.Secondary, () =>
                {
                    // Cycles the size 1→2→3→4→1.
                    brushSize = brushSize % 4 + 1;
                    BuildPaintBar();
                }, 70f);
            Ui.Size(Ui.Rect(row, "Gap"), width: 20f, height: 10f);
            Ui.Button(row, "Save", null, ButtonStyle.Gold, SavePaint, 70f);
            Ui.Button(row, "Done", null, ButtonStyle.Secondary, StopPainting, 70f);
            RefreshPaintInfo();
        }

        private void Tab(Transform parent, string label, bool on, Action click)
        {
            Ui.Button(parent, label, null, on ? ButtonStyle.Primary : ButtonStyle.Secondary, click, 70f);
        }

        private void RefreshPaintInfo()
        {
            // Does nothing until BuildPaintBar has created the label.
            if (paintInfo == null) return;
            var what = brush == Brush.Erase ? "back to the original map"
                : brush == Brush.Special ? "a special tile (one cell)"
                : PaintName(brushLand);
            paintInfo.text = "<b>Painting the map</b>: left-drag paints " + what + "; right-drag moves the map. "
                + $"{DesignStore.Paint.cells.Count} cells painted{(paintUnsaved ? " <color=#C07000>(not saved)</color>" : "")}. Land somebody holds is left alone.";
        }

        private void PlaceCamp(Chunk ch, ThreatCamp camp, int cell)
        {
            // Sits slightly below the cell's height so the props meet the ground.
            var root = Pos(cell) + Vector3.up * (Height(cell) - 0.02f);
            // The hash picks one of six headings: 30, 90, 150, 210, 270 or 330 degrees.
            var face = 30f + (Hash(cell, 11) % 6) * 60f;
            var turn = Quaternion.Euler(0, face, 0);
            // Turns each offset by the camp's heading, so the whole layout rotates together.
            void Put(string name, float x, float z, float yaw, float scale) =>
                Place(ch.Big, name, root + turn * new Vector3(x, 0, z), face + yaw, scale);
            if (camp.Kind == ThreatCamp.Lair)
            {
                // A lair: a crypt behind a gate, with a lit torch on each side.
                PlaceProp(ch, "Halloween/crypt", root, face, 0.62f);
                PlaceProp(ch, "Halloween/arch_gate", root + turn * new Vector3(0, 0, -0.42f), face, 0.45f);
                PlaceProp(ch, "Dungeon/torch_lit", root + turn * new Vector3(-0.30f, 0, -0.42f), face, 0.12f);
                PlaceProp(ch, "Dungeon/torch_lit", root + turn * new Vector3(0.30f, 0, -0.42f), face, 0.12f);
                // The lair returns here, so it never gets the woodland tree.
                return;
            }
            if (camp.Kind == ThreatCamp.Pirates)
            {
                Put("tent",          -0.2f, 0.25f, 0, 1.2f);
                Put("barrel",         0.35f, 0.15f, 20, 1.1f);
                Put("barrel",         0.45f, -0.08f, 70, 1.1f);
                Put("crate_open",     0.15f, -0.4f, 15, 1.1f);
                Put("cannon",        -0.35f, -0.35f, 200, 0.8f);
                Put("banner",         0.15f, 0.5f, 0, 1.2f);
            }
            else
            {
                // Any other camp: two tents, a crate, a sack, a weapon rack and a banner.
                Put("tent",          -0.25f, 0.15f, 0, 1.3f);
                Put("tent",           0.3f, 0.25f, 140, 1.1f);
                Put("crate_A_big",    0.3f, -0.25f, 10, 1.1f);
                Put("sack",           0.05f, -0.3f, 40, 1.2f);
                Put("weaponrack",    -0.3f, -0.25f, 200, 1.1f);
                Put("banner",         0f, 0.45f, 0, 1.2f);
            }
            // In woods, a small tree beside the camp.
            if (map.Type[cell] == Land.Wood) Place(ch.Small, SmallTrees[(int)Hash(cell, 5) & 1], root + turn * new Vector3(0.55f, 0, -0.45f), face, 0.9f);
        }

        // A Halloween edge on a cell: a dead tree, a grave, bones, maybe a skull post. Picked
        // by the cell's hash, so the same ground always wears the same set.
        private void PlaceLairEdge(Chunk ch, int cell)
        {
            var root = Pos(cell) + Vector3.up * (Height(cell) - 0.02f);
            // A different salt from PlaceCamp gives a separate hash. Headings are multiples of 60,
            // and separate bit ranges of h pick the tree (of 3), the stone (of 4), ribcage or
            // bone, and the skull post.
            var h = Hash(cell, 17);
            var face = (h % 6) * 60f;
            var turn = Quaternion.Euler(0, face, 0);
            string[] trees = { "Halloween/tree_dead_large", "Halloween/tree_dead_medium", "Halloween/tree_dead_small" };
            string[] stones = { "Halloween/grave_A", "Halloween/gravestone", "Halloween/grave_B", "Halloween/gravemarker_A" };
            PlaceProp(ch, trees[(h >> 3) % 3], root + turn * new Vector3(-0.25f, 0, 0.2f), face, 0.45f);
            PlaceProp(ch, stones[(h >> 5) % 4], root + turn * new Vector3(0.25f, 0, -0.05f), face + 20, 0.22f);
            PlaceProp(ch, (h & 1) == 0 ? "Halloween/ribcage" : "Halloween/bone_A", root + turn * new Vector3(0.05f, 0, -0.35f), face + 60, 0.14f);
            if ((h & 2) == 0) PlaceProp(ch, "Halloween/post_skull", root + turn * new Vector3(0.35f, 0, 0.35f), face, 0.18f);
        }

        // A library prop: its base set on `at`, centred, scaled to `fit` plot widths, and
        // batched with every other use of the same piece.
        private void PlaceProp(Chunk ch, string model, Vector3 at, float yaw, float fit)
        {
            var prop = catalog != null ? catalog.Get(model) : null;
            // A missing catalog, prop or materials list places nothing.
            if (prop == null || prop.materials == null) return;
            // The larger horizontal side, kept at 0.01 or more so the scale never divides by zero.
            var size = Mathf.Max(0.01f, Mathf.Max(prop.bounds.size.x, prop.bounds.size.z));
            // The right-hand translate runs first: it centres the model in x and z and puts its
            // lowest point at y 0. Then it is scaled, turned and moved to at. A 2-wide model with
            // fit 0.5 and a PlotWidth of 1 scales by 0.25 and ends 0.5 wide.
            var matrix = Matrix4x4.TRS(at, Quaternion.Euler(0, yaw, 0), Vector3.one * (fit * PlotWidth / size))
                         * Matrix4x4.Translate(new Vector3(-prop.bounds.center.x, -prop.bounds.min.y, -prop.bounds.center.z));
            for (var si = 0; si < prop.meshes.Length; si++)
            {
                // Each piece is keyed by mesh, submesh and material, so equal pieces in the chunk
                // share one matrix list.
                var sub = PieceOf(prop.meshes[si], prop.submeshes[si], WorldMat(prop.materials[si]));
                if (!ch.Big.TryGetValue(sub, out var bucket)) ch.Big[sub] = bucket = new List<Matrix4x4>();
                // The piece's own local transform applies before the prop's placement.
                bucket.Add(matrix * prop.local[si]);
            }
        }

        // A ship on the cell, turned by the direction to its camp.
        private void PlaceShip(Chunk ch, ThreatCamp camp, int cell)
        {
            var p = Pos(cell);
            var t = Pos(camp.Cell);
            // Atan2(dx, dz) is the heading from +z toward the camp, plus 90. A camp due east gives
            // 90, so the ship gets 180.
            var yaw = Mathf.Atan2(t.x - p.x, t.z - p.z) * Mathf.Rad2Deg + 90f;
            Place(ch.Big, "ship", p + Vector3.up * -0.12f, yaw, 0.7f);
        }

        // A pulsing red ring on each seen camp; for wild armies on the march, a red line along
        // their path and a ring on your square they are heading for.
        private void ThreatMarks()
        {
            // beat swings 0..1 at 3 radians per second, so the rings pulse about every 2.1
            // seconds; camp ring alpha runs 0.45..0.85.
            var beat = 0.5f + 0.5f * Mathf.Sin(Time.time * 3f);
            foreach (var camp in world.Camps)
            {
                // Only camps on seen cells are marked.
                if (!SeenCell(camp.Cell)) continue;
                cursor.Ring(Pos(camp.Cell) + Vector3.up * (TopHeight(camp.Cell) + 0.08f), 0.85f, 0.07f, new Color(0.75f, 0.12f, 0.10f, 0.45f + 0.4f * beat), 1f);
            }
            foreach (var wa in world.Armies)
            {
                // Only wild armies that are marching and on a cell that SeesCell accepts are
                // drawn.
                if (!world.IsWild(wa.Owner) || !wa.Marching || !SeesCell(wa.Cell)) continue;
                var prev = Pos(wa.Cell) + Vector3.up * 0.25f;
                // The line starts above the army and joins each path step in order.
                foreach (var s in wa.Path)
                {
                    var to = Pos(s) + Vector3.up * (TopHeight(s) + 0.08f);
                    cursor.Line(prev, to, 0.07f, new Color(0.9f, 0.15f, 0.1f, 0.8f));
                    prev = to;
                }
                // The target ring appears only when the target cell is this player's, and its
                // radius pulses 0.6..0.7.
                if (world.Owner[wa.Target] == Me) cursor.Ring(Pos(wa.Target) + Vector3.up * (TopHeight(wa.Target) + 0.08f), 0.6f + beat * 0.1f, 0.07f, new Color(0.95f, 0.2f, 0.15f, 0.95f), 1f);
            }
        }
    }
}
