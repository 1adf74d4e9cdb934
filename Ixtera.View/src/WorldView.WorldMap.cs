/*
 * Builds the More sheet, turns keyboard presses into map actions, and shows a world map popup
 * drawn from the sim's current state. OpenWorldMap builds the popup, its viewport and a legend,
 * then calls RefreshWorldMap and FrameSeen in that order. FrameSeen needs the seenMin and seenMax
 * bounds that DrawMapTexture fills in. RefreshWorldMap redraws the terrain texture and the pins on
 * timers kept in mapTexAt and mapMarksAt, and setting either to zero forces a redraw on the next
 * refresh. CloseWorldMap clears mapCanvas at once, so WorldMapOpen turns false before the closing
 * animation ends.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Ixtera.Sim;

namespace Ixtera.View
{
    public sealed partial class WorldView
    {
        /// <summary>The More sheet: tools, account choices and the keys.</summary>
        private void MoreCard()
        {
            // The header shows the averaged frame rate, the sim time and the built piece count.
            // When online, it also shows the network client's tick, after-tick, ticks-per-frame
            // and hash timings.
            Header("hammer", "More", $"FPS {fpsAvg:F0}  ·  world {simMsAvg:F2} ms  ·  {built} map pieces loaded" +
                (WorldSession.Online ? $"  ·  tick {NetClient.Perf.TickMs:F1} + after {NetClient.Perf.AfterMs:F1} ms, {NetClient.Perf.TicksPerFrame:F1}/frame, hash {NetClient.Perf.HashMs:F0} ms" : ""));
            var languageRow = Row(14f);
            SheetLabel(languageRow, "Language", 26f, UiTheme.InkSoft);
            // The button for the current language is drawn as Primary. Pressing a button sets the
            // language and rebuilds the sheet, so every label is drawn again.
            SheetButton(languageRow, "English", null, Lang.Current == "en" ? ButtonStyle.Primary : ButtonStyle.Secondary, () =>
            {
                Lang.Set("en"); RebuildSheet();
            }, 60f);
            SheetButton(languageRow, "简体中文", null, Lang.Current == "zh" ? ButtonStyle.Primary : ButtonStyle.Secondary, () => { Lang.Set("zh"); RebuildSheet(); }, 60f);
            var row = Row(14f);
            // The label is read from showGrid when the sheet is built, so RebuildSheet is what
            // flips it after the toggle.
            SheetButton(row, showGrid ? "Hide hex grid" : "Show hex grid", "flag", ButtonStyle.Secondary, () =>
            {
                showGrid = !showGrid;
                RebuildSheet();
            }, 104f);
            // Pausing is offered only offline.
            if (!WorldSession.Online)
                SheetButton(row, WorldSession.Paused ? "Resume" : "Pause", null, ButtonStyle.Secondary, () => { WorldSession.Paused = !WorldSession.Paused; RebuildSheet(); }, 104f);
            // The editor buttons show to an admin, or inside the editor, and only in a build
            // that carries the editor.
            bool editorAccess = (Profile.Current.admin || Profile.Current.localAdmin || Application.isEditor) && GameBuild.HasEditor;
            var editorRow = Row(14f);
            if (editorAccess)
            {
                SheetButton(editorRow, "Battle sandbox", "sword", ButtonStyle.Secondary,
                    () => SceneManager.LoadScene("Battle"), 80f);
                SheetButton(editorRow, "Ixtera 3D Editor", "hammer", ButtonStyle.Secondary,
                    () => SceneManager.LoadScene("Editor"), 80f);
            }
            // The paint button goes into the first row, beside the grid and pause buttons, not
            // into editorRow.
            if (editorAccess && !WorldSession.Online)
                SheetButton(row, "Paint the map", "flag", ButtonStyle.Secondary, StartPainting, 104f);
            var toolsRow = Row(14f);
            if (editorAccess && !WorldSession.Online)
                SheetButton(toolsRow, "Weather test", "flag", ButtonStyle.Primary, () => OpenSheet(SheetKind.Weather), 104f);
            // A staff account online can switch the view of the whole world on and off.
            if (NetClient.Instance != null && NetClient.Instance.Staff && WorldSession.Online && !WorldSession.Observer)
                SheetButton(toolsRow, WorldSession.GodView ? "God view: on" : "God view: off", "flag", WorldSession.GodView ? ButtonStyle.Go : ButtonStyle.Secondary, () =>
                {
                    WorldSession.GodView = !WorldSession.GodView;
                    RebuildSheet();
                }, 104f);
            // Beginning again starts a new realm. Not offered to an observer, who owns no world to lose.
            if (WorldSession.Online && !WorldSession.Observer && NetClient.Instance != null && NetClient.Instance.RoomId == 0)
                SheetButton(toolsRow, "Begin again", "castle", ButtonStyle.Danger, () =>
                {
                    CloseSheet();
                    // The restart dialog passes back the chosen hero and a password. The message
                    // shown here is only a pending notice, because the outcome of Restart is not
                    // handled in this method.
                    HeroChoice.ShowRestart((hero, pw) =>
                    {
                        NetClient.Instance.Restart(pw, hero);
                        Say("Checking your password...", UiTheme.InkSoft);
                    });
                }, 104f);
            // The replay flag and the cleared world are both set before the World scene loads, so
            // they are in place when it starts.
            SheetButton(toolsRow, "Replay Chapter 1", "tent", ButtonStyle.Gold, () =>
            {
                StoryRunner.ReplayAsked = true;
                WorldSession.World = null;
                SceneManager.LoadScene("World");
            }, 104f);
            var sharedInfo = Row(14f);
            if (WorldSession.Online)
            {
                int named = 0;
                foreach (var p in world.Players) if (!p.Bot) named++;
                var nc = NetClient.Instance;
                if (nc != null && nc.RoomId > 0)
                {
                    // Remaining time is clamped at zero and then converted to whole minutes. For
                    // example, 5,430,000 ms left gives 90 minutes, shown as "1h 30m". Once the end
                    // has passed, it shows "0h 00m".
                    long left = Math.Max(0, nc.RoomEndUnixMs - nc.NowUnixMs) / 60000;
                    SheetLabel(sharedInfo, nc.RoomName + "  ·  " + MatchModes.Name(nc.RoomMode) + "  ·  " + named + " players  ·  ends in " + (left / 60) + "h " + (left % 60).ToString("00") + "m", 26f, UiTheme.InkSoft);
                }
                else SheetLabel(sharedInfo, "Shared world  ·  " + (nc != null ? nc.AccountName : "") + "  ·  " + named + " realms", 26f, UiTheme.InkSoft);
                // Play offline closes the connection, records the offline choice and clears the
                // world before reloading the World scene.
                SheetButton(sharedInfo, "Play offline", null, ButtonStyle.Secondary, () =>
                {
                    NetClient.Close(); WorldSession.OfflineChosen = true; WorldSession.World = null; SceneManager.LoadScene("World");
                }, 104f);
                // The stored session is emptied and saved before the connection closes, so the
                // account is not kept for the next start.
                SheetButton(sharedInfo, "Log out", null, ButtonStyle.Danger, () =>
                {
                    Profile.Current.session = ""; Profile.Current.Save(); NetClient.Close(); WorldSession.World = null; SceneManager.LoadScene("World");
                }, 104f);
            }
            else if (!StoryRunner.AnyTest)
                SheetButton(sharedInfo, "Join the shared world", "flag", ButtonStyle.Go, () =>
                {
                    WorldSession.OfflineChosen = false; WorldSession.World = null; SceneManager.LoadScene("World");
                }, 104f);
            SheetButton(sharedInfo, "Gallery", "book", ButtonStyle.Secondary, () =>
            {
                CloseSheet(); PlayerGallery.Show(theme, null);
            }, 104f);
            // Darkens bright colours so text in that colour stays readable on a light sheet.
            // Brightness is the weighted sum of r, g and b.
            Color Readable(Color lit)
            {
                float bright = 0.299f * lit.r + 0.587f * lit.g + 0.114f * lit.b;
                // A colour with brightness at or below 0.6 is returned unchanged.
                if (bright <= 0.6f) return lit;
                // Brighter colours are pulled toward black by (bright - 0.45) * 1.4. Pure white
                // has brightness 1, which gives 0.77, so it ends near 0.23 grey. A colour with
                // brightness 0.7 moves 35% toward black.
                return Color.Lerp(lit, Color.black, Mathf.Clamp01((bright - 0.45f) * 1.4f));
            }
            if (!StoryRunner.AnyTest)
                SheetButton(sharedInfo, "Lobby", "castle", ButtonStyle.Secondary, Lobby.BackToLobby, 104f);
            Note("Keys: WASD or arrows move the map (Shift faster) · Q / E zoom · Esc closes or goes back · 1-9 your armies · Tab next army" +
                " · H home · R realm · T armies · F find a target · G world map · M more · Space show me · Enter attack/march (or next in the story)" +
                " · F11 window · F1 this help", UiTheme.InkSoft);
            var holdings = new List<string>();
            // Every player who is not wild gets an entry: the name in their land colour made
            // readable, an "(ally)" tag when allied with Me, and their tile count.
            foreach (WorldPlayer p in world.Players)
                if (!world.IsWild(p.Id))
                    holdings.Add("<color=" + UiTheme.Html(Readable(LandOf(world, Me, p.Id))) + ">" + p.Name + "</color>" + (p.Id != Me && world.Allies(Me, p.Id) ? " (ally)" : "") + " " + p.Tiles);
            Note("Land held: " + string.Join("   ", holdings));
        }

        private void HandleKeys()
        {
            // Keys are for the map and for browsing it, not for typing a password or arranging
            // a portrait. While any of these is up, no key acts here.
            if (Keys.Typing || PlayerGallery.IsOpen || HeroCard.Current != null || RealmPanelOpen || ResearchOpen || WorldMapOpen || TroopCardOpen || ForgeCardOpen) return;
            if (Keys.Down(KeyCode.F1))
            {
                // F1 shows the same key list as the More sheet and returns, so no other key is
                // handled on that frame.
                Say("Keys: WASD or arrows move the map (Shift faster) · Q / E zoom · Esc closes or goes back · 1-9 your armies · Tab next army · H home · R realm · T armies · F find a target · G world map · M more · Space show me · Enter attack/march (or next in the story) · F11 window · F1 this help", UiTheme.InkSoft);
                return;
            }
            // Escape acts on one thing only, in this order: it stops painting, otherwise closes an
            // open sheet or the army or plot canvas, otherwise drops the army selection. It always
            // returns, so no other key is handled on that frame.
            if (Keys.Down(KeyCode.Escape))
            {
                if (painting) { StopPainting(); return; }
                if (sheet.gameObject.activeSelf || armyCanvas != null || plotCanvas != null) { CloseSheet(); return; }
                if (selectedArmy != null) selectedArmy = null;
                return;
            }
            // While painting, every key other than Escape is ignored.
            if (painting) return;
            // While the story waits for a confirm, Space and Confirm are left to the story.
            bool waiting = StoryRunner.WaitsForConfirm;
            if (!waiting && Keys.Down(KeyCode.Space)) ShowGoal();
            // Confirm runs the pending tile action only while a sheet or the plot card is open.
            if (!waiting && Keys.Confirm && tileGo != null)
            {
                bool cardOpen = sheet.gameObject.activeSelf || plotCanvas != null;
                if (cardOpen) tileGo();
            }
            if (Keys.Down(KeyCode.H)) { rig.focus = Pos(HomeCell); CloseSheet(); }
            if (Keys.Down(KeyCode.R)) OpenSheet(SheetKind.Realm);
            if (Keys.Down(KeyCode.T)) OpenArmiesBox();
            if (Keys.Down(KeyCode.F)) FindTarget(selectedArmy);
            if (Keys.Down(KeyCode.M)) OpenSheet(SheetKind.More);
            if (Keys.Down(KeyCode.G)) ToggleWorldMap();
            // The armies are gathered in world.Armies order every call, so digit keys and Tab
            // refer to that order.
            var mine = new List<WorldArmy>();
            foreach (WorldArmy a in world.Armies)
                if (a.Owner == Me) mine.Add(a);
            if (mine.Count == 0) return;
            int chosen = -1;
            // Keys 1 to 9, on the main row or the keypad, map to indexes 0 to 8. If several are
            // down at once, the highest index wins.
            for (int i = 0; i < 9; i++)
                if (Keys.Down(KeyCode.Alpha1 + i) || Keys.Down(KeyCode.Keypad1 + i))
                    chosen = i;
            // Tab overrides any digit. With 3 armies and nextArmy at 5, it picks index 2.
            if (Keys.Down(KeyCode.Tab)) chosen = nextArmy++ % mine.Count;
            // A digit beyond the number of armies does nothing.
            if (chosen < 0 || chosen >= mine.Count) return;
            // nextArmy is reset to the army after the one chosen, so the next Tab continues from
            // there. In the example, nextArmy becomes 3, and the next Tab gives 3 % 3 = 0.
            nextArmy = chosen + 1;
            WorldArmy army = mine[chosen];
            rig.focus = Pos(army.Cell);
            OpenArmy(army);
        }

        /// <summary>Whether the world map is up.</summary>
        public bool WorldMapOpen => mapCanvas != null;
        /// <summary>Put the world map up, or put it away. G and the More card both do this.</summary>
        public void ToggleWorldMap() { if (mapCanvas != null) CloseWorldMap(); else OpenWorldMap(); }
        void OpenWorldMap()
        {
            // Opening twice would build a second canvas, so an open map is left as it is.
            if (mapCanvas != null) return;
            // The other panels are closed first, so the map popup is the only one up.
            CloseSheet(); CloseRealm(); CloseResearch(); CloseDuty(); CloseDoor(); CloseMarket();
            mapCanvas = Ui.Canvas("World map", 45);
            var root = (RectTransform)mapCanvas.transform;
            mapCanvas.gameObject.AddComponent<MapKeys>().View = this;
            // The same curtain and the same popup as every other screen: one kind of thing to do.
            var dim = Gui.Block(root, new Color(0.05f, 0.04f, 0.03f, 0.55f), "Dim").rectTransform;
            Ui.Fill(dim);
            dim.GetComponent<Image>().raycastTarget = true;
            dim.gameObject.AddComponent<MapTapToClose>().View = this;
            Tween.Fade(dim, 1f, 0.25f);
            // The popup is fitted as a whole, no matter wide or narrow; the pieces below are
            // laid out in its own units and come along with it.
            var popup = Ui.At(Ui.Rect(root, "Fit"),
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 40f),
                new Vector2(1640f, 960f));
            // The popup is laid out in 1640 by 960 units and scaled down to fit the canvas width
            // less 32, with a fixed upper bound. For example, a canvas 1200 wide gives 1168 /
            // 1640, about 0.71.
            float shown = Mathf.Min(1f, (ScreenFit.CanvasWidth - 32f) / 1640f, 0.9270833f);
            popup.localScale = new Vector3(shown, shown, 1f);
            mapCard = Gui.Spawn("Popup_Box_02_DecoLine_Basic", popup);
            Ui.Fill(mapCard);
            // A fully transparent Image gives the card a raycast surface, so clicks on the card
            // stop there and do not reach the dim layer behind it.
            mapCard.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0);
            Tween.PopIn(mapCard, 0.38f, 0f, 0.82f);
            Gui.SetText(Gui.TopLeft(Gui.Spawn("Label_Tapered_01_Yellow", mapCard), 610f, 22f, 420f, 62f), "WORLD MAP");
            Gui.Pressable(Gui.TopLeft(Gui.Spawn("Button_Close_Circle_01", mapCard), 1504f, 26, 103f, 105f), CloseWorldMap);
            // On the left, as large as it can be without crowding what is beside it.
            float aspect = map.Width * Sqrt3 / (map.Height * 1.5f);
            // The height is fixed at 800 and the width follows the aspect, capped at 1040 to leave
            // room for the legend. The 100 by 100 map gets 924.
            mapSize = new Vector2(Mathf.Min(1040f, 800f * aspect), 800f);
            mapViewport = Gui.TopLeft(Ui.Rect(mapCard, "Viewport"), PageX, 112f, mapSize.x, mapSize.y);
            mapViewport.gameObject.AddComponent<RectMask2D>();
            mapViewport.gameObject.AddComponent<Image>().color = new Color(0.16f, 0.14f, 0.12f, 1f);
            mapViewport.gameObject.AddComponent<MapInput>().View = this;
            // The picture and its markers sit in one content, which moves and zooms as one.
            mapContent = Ui.At(Ui.Rect(mapViewport, "Content"), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(800f * aspect, 800f));
            mapImage = mapContent.gameObject.AddComponent<RawImage>();
            mapImage.raycastTarget = false;
            mapMarks = Ui.Rect(mapContent, "Marks");
            Ui.Fill(mapMarks);
            // Every opening starts unzoomed, before FrameSeen picks a zoom.
            mapZoom = 1f; mapContent.localScale = Vector3.one;
            // Legend and what to do, filling the other side from top to bottom.
            float legendLeft = PageX + mapSize.x + 36f;
            // The legend takes the width left after the viewport, with PageX kept as a margin on
            // both sides.
            float legendW = 1640f - legendLeft - PageX;
            Gui.TopLeft(Gui.Text(mapCard, "On the map", 34f, GuiPro.InkWarm, align: TextAlignmentOptions.Left).rectTransform,
                legendLeft, 116f, legendW, 44f);
            for (int i = 0; i < (int)Mark.Count; i++)
            {
                // The loop variable is copied because a for-loop variable is shared across
                // iterations. The click handler would otherwise read its final value.
                int kind = i;
                var cell = Gui.TopLeft(Gui.Block(mapCard, GuiPro.Cream, "Legend " + MarkNames[i]).rectTransform,
                    legendLeft, 168 + i * 58, legendW, 52f);
                var picture = MarkPicture(cell, (Mark)i, 42f);
                Gui.TopLeft(picture.rectTransform, 16f, 5f, 42f, 42f);
                var name = Gui.Text(cell, MarkNames[i], 24f, GuiPro.Ink, align: TextAlignmentOptions.Left);
                Gui.TopLeft(name.rectTransform, 74f, 10f, legendW - 150f, 44f);
                name.enableAutoSizing = true; name.fontSizeMin = 16f; name.fontSizeMax = 24f;
                mapLegendRows[i] = cell.gameObject.AddComponent<CanvasGroup>();
                mapCounts[i] = Gui.Text(cell, "", 26f, GuiPro.InkSoft, TextAlignmentOptions.Right, true);
                Gui.TopLeft(mapCounts[i].rectTransform, legendW - 80f, 10f, 66f, 44f);
                var choice = cell.gameObject.AddComponent<UiButton>();
                choice.Background = cell.GetComponent<Image>();
                // Toggling a kind only flips its flag. Zeroing mapMarksAt makes the next refresh
                // redraw the pins.
                choice.OnClick = () => { markShown[kind] = !markShown[kind]; mapMarksAt = 0f; };
                Tween.SlideIn(cell, new Vector2(40f, 0f), 0.3f, 0.1f + i * 0.04f);
            }
            Gui.TopLeft(Gui.Text(mapCard, "Drag to look around, wheel or pinch to zoom, tap a place to go there. G or Esc closes.", 22f, GuiPro.InkSoft,
                align: TextAlignmentOptions.Left).rectTransform, legendLeft, 814f, legendW, 80f);
            // Both timers are zeroed so RefreshWorldMap draws at once. This also fills seenMin and
            // seenMax before FrameSeen reads them.
            mapTexAt = mapMarksAt = 0f;
            RefreshWorldMap();
            FrameSeen();
        }

        void FrameSeen()
        {
            // When no cell is seen, DrawMapTexture leaves seenMin at one and seenMax at zero, so
            // there is nothing to frame.
            if (seenMax.x < seenMin.x) return;
            // The image is stretched over the uv rectangle by its own shape, so the same
            // fraction of it always lands on the same piece of land. The zoom content matches
            // that shape, so the frame here applies there unchanged.
            var size = mapContent.sizeDelta;
            // Converts the seen corners from 0..1 picture fractions into content units measured
            // from the content centre.
            Vector2 a = Vector2.Scale(seenMin - Vector2.one * 0.5f, size);
            Vector2 b = Vector2.Scale(seenMax - Vector2.one * 0.5f, size);
            // The span is kept at least one unit, so the divisions below never divide by zero.
            Vector2 span = Vector2.Max(b - a, Vector2.one);
            // Chooses the zoom that fits the seen span with an 80-unit margin on each side, within
            // 1 to 40. A 924 by 800 viewport and a span of 200 by 150 give min(3.82, 4.27), which
            // is 3.82.
            float target = Mathf.Clamp(Mathf.Min((mapSize.x - 160f) / span.x, (mapSize.y - 160f) / span.y), 1f, 40f);
            mapZoom = target; mapContent.localScale = Vector3.one * target;
            // The content is moved by the scaled midpoint of the frame, and ClampMap then limits
            // the result.
            mapContent.anchoredPosition = -(a + b) / 2f * target;
            ClampMap();
            mapMarksAt = 0f; DrawMapMarks();
        }

        void CloseWorldMap()
        {
            if (mapCanvas == null) return;
            var back = mapCanvas;
            // mapCanvas is cleared before the animation, so WorldMapOpen is false at once and a
            // repeated close returns early. The local copy is kept for the destroy.
            mapCanvas = null;
            // The map sheet leaves the same chunky way it arrived.
            Tween.PopOut(mapCard, () => { if (back != null) Destroy(back.gameObject); }, 0.16f);
            var dim = back.transform.Find("Dim");
            if (dim != null) Tween.Fade(dim, 0f, 0.18f);
        }

        // ==================================================== world map

        /// <summary>Keeps the terrain picture and the markers in step with the sim: the picture
        /// every three seconds, the markers every second.</summary>
        void RefreshWorldMap()
        {
            if (mapCanvas == null) return;
            // Unscaled time is used so the timers are not affected by Time.timeScale.
            if (Time.unscaledTime >= mapTexAt) { DrawMapTexture(); mapTexAt = Time.unscaledTime + 3f; }
            if (Time.unscaledTime >= mapMarksAt) { DrawMapMarks(); mapMarksAt = Time.unscaledTime + 1f; }
        }

        /// <summary>
        /// Picks one colour per terrain type. Cliff and mountain share a colour, and every other
        /// type falls to the default.
        /// </summary>
        static Color32 LandColour(int type, int level)
        {
            switch (type)
            {
                case Land.Wood: return new Color32(196, 200, 146, 255);
                case Land.Cliff: case Land.Mountain: return new Color32(166, 138, 104, 255);
                case Land.Sea: return new Color32(104, 152, 186, 255);
                case Land.Lake: return new Color32(128, 174, 204, 255);
                case Land.Beach: return new Color32(232, 216, 176, 255);
                default: return new Color32(222, 206, 164, 255);
            }
        }

        static bool IsHill(int type) { return type == Land.Mountain || type == Land.Cliff; }
        static bool IsMapWater(int type) { return type == Land.Sea || type == Land.Lake; }

        UnityEngine.UI.Image MarkPicture(Transform parent, Mark kind, float size)
        {
            // Hills have no icon of their own, so they are drawn here as a tiny mountain, the same
            // shape readers already know. Every other kind names an icon in the asset set.
            if (kind == Mark.Hills)
            {
                var img = Ui.Rect(parent, "Hills").gameObject.AddComponent<Image>();
                img.sprite = HillSprite();
                img.raycastTarget = false;
                img.rectTransform.sizeDelta = new Vector2(size, size);
                return img;
            }
            // Water takes its shape from the icon but is tinted blue.
            var picture = Gui.Picture(parent, MarkIcons[(int)kind], size);
            if (kind == Mark.Water) picture.color = new Color(0.20f, 0.42f, 0.75f);
            return picture;
        }

        /// <summary>
        /// The sprite is built once and cached in a static field, so every view shares it.
        /// </summary>
        static Sprite HillSprite()
        {
            if (hillSprite != null) return hillSprite;
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[64 * 64];
            Color32 brown = new Color32(112, 84, 56, 255), snow = new Color32(246, 238, 220, 255), edge = new Color32(70, 50, 32, 255);
            // Draws one triangular peak. Its base is row 4, its apex is row top, and its
            // half-width shrinks linearly from half to zero. Texture rows count upward, so a
            // larger y is higher up.
            void Peak(float cx, float top, float half)
            {
                for (int y = 4; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        // r is the fraction of the way from the base to the apex. Rows above the
                        // apex give r over 1 and are skipped.
                        float r = (y - 4) / (top - 4);
                        if (r > 1f) continue;
                        float w = half * (1f - r), dx = Mathf.Abs(x - cx);
                        if (dx > w) continue;
                        // Pixels within 2.5 of the slope, or in the two bottom rows, get the
                        // outline colour. Above 68% of the height is snow, and the rest is brown.
                        // Pixels never touched keep the default transparent value.
                        px[y * 64 + x] = dx > w - 2.5f || y < 6 ? edge : (r > 0.68f ? snow : brown);
                    }
                }
            }
            // The taller right peak is drawn second, so it covers the left one where they overlap.
            Peak(22, 46, 22); Peak(42, 58, 22);
            t.SetPixels32(px); t.Apply();
            return hillSprite = Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        }

        void DrawMapTexture()
        {
            int w = map.Width, h = map.Height;
            // The texture and the pixel buffer are made again only when the map size changes, with
            // one pixel per cell.
            if (mapTex == null || mapTex.width != w || mapTex.height != h)
            {
                mapTex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                mapPixels = new Color32[w * h];
            }
            // The bounds start inverted, so they only grow from seen cells and stay inverted if
            // none is seen.
            seenMin = Vector2.one; seenMax = Vector2.zero;
            for (int i = 0; i < map.Count; i++)
            {
                // Pixels follow cell index order, row by row.
                if (!SeenCell(i)) { mapPixels[i] = Unseen; continue; }
                Vector2 at = MapPoint(i);
                seenMin = Vector2.Min(seenMin, at); seenMax = Vector2.Max(seenMax, at);
                Color32 c = LandColour((int)map.Type[i], map.Level[i]);
                int o = world.Owner[i];
                // Land held by a non-wild owner is blended 70% toward that owner's land colour.
                if (o >= 0 && !world.IsWild(o)) { var l = (Color32)LandOf(world, Me, o); c = Color32.Lerp(c, l, 0.7f); }
                mapPixels[i] = c;
            }
            mapTex.SetPixels32(mapPixels);
            // Apply is called with false, so mipmaps are not updated.
            mapTex.Apply(false);
            mapImage.texture = mapTex;
        }

        /// <summary>Where a cell sits inside the picture, 0..1 each way; odd rows are shifted
        /// half a cell, as on the hex map.</summary>
        Vector2 MapPoint(int cell)
        {
            // For a map 10 wide, cell 13 is row 1, column 3, and odd-row shifted: x = (3 + 0.5 +
            // 0.5) / 10.5, about 0.381.
            int cy = cell / map.Width; int cx = cell % map.Width;
            return new Vector2((cx + 0.5f + 0.5f * (cy & 1)) / (map.Width + 0.5f), (cy + 0.5f) / map.Height);
        }

        /// <summary>
        /// Turns a 0..1 point back into a cell with the same odd-row shift as MapPoint. With the
        /// example above, 0.381 * 10.5 - 0.5 = 3.5, which floors to column 3.
        /// </summary>
        int MapCellAt(Vector2 uv)
        {
            // Clamping keeps points on or past the edge inside the map.
            int cy = Mathf.Clamp(Mathf.FloorToInt(uv.y * map.Height), 0, map.Height - 1);
            int cx = Mathf.Clamp(Mathf.FloorToInt(uv.x * (map.Width + 0.5f) - 0.5f * (cy & 1)), 0, map.Width - 1);
            return cy * map.Width + cx;
        }

        void DrawMapMarks()
        {
            // Every pin is destroyed and rebuilt on each draw, and the counts start again from
            // zero.
            for (int i = mapMarks.childCount - 1; i >= 0; i--) Destroy(mapMarks.GetChild(i).gameObject);
            var counts = new int[(int)Mark.Count];
            void Pin(Mark kind, int cell, string label = null)
            {
                // A hidden kind is still counted but gets no pin.
                if (!markShown[(int)kind]) { counts[(int)kind]++; return; }
                var dot = Gui.Picture(mapMarks, MarkIcons[(int)kind], 24f);
                // x is placed by the content width and y by mapSize.y. Both match the content
                // size, since its height is 800.
                Gui.TopLeft(dot.rectTransform, MapPoint(cell).x * mapContent.sizeDelta.x - 12f, MapPoint(cell).y * mapSize.y - 12f, 24f, 24f);
                if (label != null)
                {
                    var tag = Gui.Text(dot.transform, label, 16f, GuiPro.Ink, align: TextAlignmentOptions.Left);
                    Gui.TopLeft(tag.rectTransform, 22f, -10f, mapSize.x, 24f);
                }
                counts[(int)kind]++;
            }
            // Special places nobody holds yet and that are not yet cleared.
            var designs = world.Designs;
            // Painted maps each cell to an index into Entries. An index outside that list is
            // skipped.
            if (designs != null)
                foreach (var art in designs.Painted)
                {
                    if (art.Value < 0 || art.Value >= designs.Entries.Count) continue;
                    var entry = designs.Entries[art.Value];
                    // Only special places that are unowned and not cleared get a pin.
                    if (!entry.Special || world.Owner[art.Key] >= 0 || world.Cleared(art.Key)) continue;
                    TileDesign tile = DesignStore.Get(entry.Id);
                    Pin(Mark.Special, art.Key, tile != null && !string.IsNullOrEmpty(tile.name) ? tile.name : "Special place");
                }
            // Hills and water groups: one marker per 7x7 block that is mostly one or the other.
            for (int qy = 0; qy < map.Height; qy += 7)
                for (int qx = 0; qx < map.Width; qx += 7)
                {
                    // Each 7 by 7 block tracks the seen hill and water cells, and for each kind
                    // the cell nearest the block centre.
                    int hills = 0, water = 0, looked = 0, nearHill = -1, nearWater = -1;
                    int hillScore = int.MaxValue, waterScore = int.MaxValue;
                    for (int dy = qy; dy < Mathf.Min(map.Height, qy + 7); dy++)
                        for (int dx = qx; dx < Mathf.Min(map.Width, qx + 7); dx++)
                        {
                            int cell = dy * map.Width + dx;
                            if (!SeenCell(cell)) continue;
                            looked++;
                            // Manhattan distance from the block's centre cell at offset 3, 3.
                            int score = Mathf.Abs(dx - qx - 3) + Mathf.Abs(dy - qy - 3);
                            if (IsHill(map.Type[cell])) { hills++; if (score < hillScore) { hillScore = score; nearHill = cell; } }
                            else if (IsMapWater(map.Type[cell])) { water++; if (score < waterScore) { waterScore = score; nearWater = cell; } }
                        }
                    // Blocks with fewer than 6 seen cells get no pin. Blocks at the map edge are
                    // smaller than 7 by 7.
                    if (looked < 6) continue;
                    // A block needs at least 5 hills making up at least a quarter of its seen
                    // cells. With 49 seen cells, 12 hills give 48, which is not enough, while 13
                    // is. Hills win when both kinds qualify.
                    if (hills >= 5 && hills * 4 >= looked) Pin(Mark.Hills, nearHill);
                    else if (water >= 5 && water * 4 >= looked) Pin(Mark.Water, nearWater);
                }
            // Lairs show their level. Pirate camps use the outpost mark, and every other camp kind
            // uses the camp mark.
            foreach (var c in world.Camps)
                Pin(c.Kind == ThreatCamp.Lair ? Mark.Lair : c.Kind == ThreatCamp.Pirates ? Mark.Outpost : Mark.Camp,
                    c.Cell, c.Kind == ThreatCamp.Lair ? string.Format("Lair Lv.{0}", c.Level) : null);
            // Only capitals of other non-wild players are pinned, and bots get their own mark.
            foreach (var p in world.Players)
                if (p.Capital >= 0 && p.Id != Me && !world.IsWild(p.Id))
                    Pin(p.Bot ? Mark.BotCity : Mark.City, p.Capital, p.Name);
            foreach (var b in world.Battles) Pin(Mark.Battle, b.Cell);
            // Your own armies too.
            foreach (var a in world.Armies)
                if (a.Owner == Me) Pin(Mark.Army, a.Cell);
            // Home falls back to HomeCell when the player has no capital.
            Pin(Mark.Home, world.Players[Me].Capital >= 0 ? world.Players[Me].Capital : HomeCell, "Home");
            YouFrame();
            for (int i = 0; i < (int)Mark.Count; i++)
            {
                // The legend count includes hidden pins, so it does not change when a kind is
                // toggled.
                mapCounts[i].text = counts[i].ToString();
                // Pins are counted whether shown or hidden. Here a hidden kind also dims its
                // legend row to 40%.
                if (mapLegendRows[i] != null) mapLegendRows[i].alpha = markShown[i] ? 1f : 0.4f;
            }
        }
    }
}
