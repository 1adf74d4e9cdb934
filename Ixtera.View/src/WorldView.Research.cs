/*
 * Drives two panels of the world view: the research panel's live text and per-subject buttons, and
 * a modal troop card showing the troop's shape, formation buttons, attack order and a side panel
 * for one unit or the whole troop. Both refresh methods stamp a time half a second ahead. The
 * troop card rebuilds its body only when a text key built from the troop and realm differs from
 * the stored troopKey, so most refreshes end after one string comparison. Player choices go out as
 * commands through WorldSession.Do and are followed by a refresh that sees the new key and
 * rebuilds. The card's state is shared in fields: troopCanvas marks it open, troopShown is the
 * troop, troopPick is the selected unit index or -1, and a null troopKey forces a rebuild.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View
{
    // Research: the colony's knowledge, the subject its scholars study and the
    // books that help it along. Then the troop card: the troop's shape on the
    // left, its formation, attack order and units on the right.
    public sealed partial class WorldView
    {
        private void RefreshResearch()
        {
            if (researchCanvas == null) return;
            // Uses the unscaled clock, so the stamp keeps moving while game time is paused or
            // slowed.
            researchRefreshAt = Time.unscaledTime + 0.5f;
            var realm = world.RealmOf(Me);
            // With no realm for the player there is nothing to show, so the panel closes instead
            // of reading from a null realm.
            if (realm == null) { CloseResearch(); return; }
            // tEra is the era the panel was built for; the shown subject rows (tShown) belong to
            // that era, so a change needs a full rebuild rather than an in-place update.
            if (realm.Era != tEra)
            {
                // The era changed: reopen over the new picture.
                CloseResearch(); OpenResearch(); return;
            }
            // Net knowledge per minute is income minus upkeep: income 12 and upkeep 4 show
            // "+8/min".
            int knowledge = realm.Income[Res.Knowledge] - realm.Upkeep[Res.Knowledge];
            tKnowledge.text = $"Knowledge <b>{realm.Amount(Res.Knowledge):N0}</b>  <color=#2E9E52>+{knowledge}/min</color>";
            // The school hint appears only when knowledge is not growing and no subject is in
            // study, so it stays hidden while the scholars are working.
            if (knowledge <= 0 && realm.Researching == 0) tKnowledge.text += "  <size=24><color=#D04040>build a school</color></size>";
            if (realm.Researching != 0)
            {
                // Adding 999 before the integer division rounds the remaining time up to whole
                // seconds: 1500 ms left gives 2, exactly 1000 ms gives 1, and Math.Max holds it at
                // 0 once the ready time has passed.
                int secs = (int)Math.Max(0, (realm.ResearchReadyMs - world.TimeMs + 999) / 1000);
                tStudying.text = "Studying " + World.TechOf(realm.Researching).Name + ": " + Clock(secs) + " left";
            }
            else tStudying.text = "Your scholars wait for a subject";

            // The books button shows while there are books or a subject in
            // study, and can be used only when both are there.
            if (tBooks != null)
            {
                int have = realm.Amount(Res.Books);
                tBooks.gameObject.SetActive(have > 0 || realm.Researching != 0);
                tBooks.Interactable = have > 0 && realm.Researching != 0;
                // The reason is picked by books first: with none on hand it asks for a
                // Scriptorium, otherwise it blames the missing subject. When both are present the
                // text is still set but the button is usable.
                tBooks.Why = have == 0 ? "no books: build a Scriptorium" : "nothing is being researched";
                var bl = tBooks.GetComponentInChildren<TMP_Text>();
                if (bl != null) bl.text = $"Read books ({have})";
            }
            // Each shown subject row shows either its study button or its state label, never both:
            // known or in study shows the label, anything else shows the button.
            for (int i = 0; i < tShown.Length; i++)
            {
                var t = tShown[i];
                bool known = world.HasTech(Me, t.Id);
                bool studying = realm.Researching == t.Id;
                tStudy[i].gameObject.SetActive(!known && !studying);
                tState[i].gameObject.SetActive(known || studying);
                tState[i].text = known ? "<color=#2E9E52>Known</color>"
                    : studying ? "Studying\n" + Clock((int)Math.Max(0, (realm.ResearchReadyMs - world.TimeMs + 999) / 1000))
                    : "";
                if (!known && !studying)
                {
                    // CanResearch returns null when study is allowed and a reason otherwise;
                    // Enable gets both the flag and that reason.
                    var why = world.CanResearch(Me, t.Id);
                    Enable(tStudy[i], why == null, why);
                }
            }
        }

        private void AdvanceEra()
        {
            // The era is read before the command runs, so the message can name the era that
            // follows it.
            int era = world.RealmOf(Me).Era;
            var err = WorldSession.Do(new Command { Kind = CommandKind.Advance });
            if (err != null) { Say("Not yet: " + err, UiTheme.Bad); return; }
            // Eras below 5 announce EraNames[era + 1]; from era 5 on the lift-off message is
            // shown. The realm panel closes only on success, because a failed command returns
            // earlier.
            if (era < 5) Say("The " + World.EraNames[era + 1] + " begins! New buildings, research and soldiers.", UiTheme.Good, icon: "castle");
            else Say("The colony ship lifts off for a new world!", UiTheme.Good, icon: "castle");
            CloseRealm();
        }

        public bool TroopCardOpen => troopCanvas != null;

        /// <summary>
        /// Any open sheet and any earlier troop card are closed first, so at most one card exists,
        /// and the pick is cleared so a new troop opens without a unit selected.
        /// </summary>
        private void OpenTroopCard(WorldArmy a)
        {
            if (a == null) return;
            CloseSheet();
            CloseTroopCard();
            troopShown = a;
            troopPick = -1;
            troopCanvas = Ui.Canvas("Troop card", 44);
            var root = (RectTransform)troopCanvas.transform;
            troopCanvas.gameObject.AddComponent<TroopKeys>().View = this;
            // The bottom bar is hidden while the card is open; CloseTroopCard shows it again.
            bottomBar.gameObject.SetActive(false);
            var dim = Gui.Block(root, new Color(0.05f, 0.04f, 0.03f, 0.55f), "Dim");
            var dimRt = dim.rectTransform;
            Ui.Fill(dimRt);
            // A raycast target on the full-screen dim layer keeps taps from reaching whatever lies
            // behind the card.
            dim.GetComponent<Image>().raycastTarget = true;
            dim.gameObject.AddComponent<TroopTapToClose>().View = this;

            // The card keeps its 1640x960 proportions exactly (no squish).
            // Capped at 1:1, shrinking on a screen narrower than that.
            var holder = Ui.At(Ui.Rect(root, "Fit"), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(TroopCardW, TroopCardH));
            // The scale is the smallest of 1, the canvas width less 32 over the card width, and
            // 1048 over the card height. If TroopCardW is 1640, a 1400-wide canvas gives (1400 -
            // 32) / 1640, about 0.83.
            float scale = Mathf.Min(1f, (ScreenFit.CanvasWidth - 32f) / TroopCardW, (1188f - 140f) / TroopCardH);
            holder.localScale = new Vector3(scale, scale, 1f);

            troopCard = Gui.Spawn("Popup_Box_02_DecoLine_Basic", holder);
            Ui.Fill(troopCard);
            // A fully transparent Image still takes raycasts by default, so taps on the card land
            // on it rather than on the dim layer behind it.
            troopCard.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0);
            troopBody = Ui.Rect(troopCard, "Body");
            Ui.Fill(troopBody);
            Tween.PopIn(troopCard, 0.38f);
            // Clearing the key makes the next refresh build the body, and a null key also marks
            // that build as an opening, so the tiles animate.
            troopKey = null;
            RefreshTroopCard();
        }

        /// <summary>
        /// Does nothing when no card is open, so calling it twice is harmless.
        /// </summary>
        private void CloseTroopCard()
        {
            if (troopCanvas == null) return;
            var c = troopCanvas;
            // The fields are cleared at once, so TroopCardOpen turns false and refreshes stop
            // during the pop-out; the canvas is kept in a local so it can be destroyed when the
            // animation ends.
            troopCanvas = null;
            troopShown = null;
            bottomBar.gameObject.SetActive(true);
            Tween.PopOut(troopCard, () => { if (c != null) Destroy(c.gameObject); }, 0.16f);
        }

        // Rebuild only when the troop itself changed (jobs, formation, slots,
        // orders, gear / arms) - never on the 0.5 s data tick.
        private string TroopKeyOf(WorldArmy a)
        {
            var b = new StringBuilder();
            // troopPick is part of the key, so selecting a different unit also counts as a change
            // and redraws the card.
            b.Append(a.Formation).Append('|').Append(troopPick).Append('|').Append(a.Cell)
                .Append(a.Marching).Append(a.BattleId != 0);
            // Each unit adds its id, level and an "h" when mounted, so a change of level or mount
            // changes the key.
            foreach (var p in a.Troops) b.Append(',').Append(p.Id).Append(':').Append(p.Level).Append(p.Mounted ? "h" : "");
            b.Append("|horses").Append(world.RealmOf(Me)?.Horses ?? 0); // horses on hand
            var slots = World.SlotsOf(a);
            if (slots != null) foreach (var s in slots) b.Append('.').Append(s);
            if (a.Places != null) foreach (var p in a.Places) b.Append('f').Append(p);
            if (a.Priority != null) foreach (var x in a.Priority) b.Append('p').Append(x);
            var r = world.RealmOf(Me);
            if (r != null)
            {
                // Drill marks and the armoury belong on the card: keyed, or the
                // teaching chosen in the drilling room never shows on it.
                foreach (var e in r.Armoury) b.Append('a').Append(e.Key).Append('=').Append(e.Value);
                foreach (var d in r.DrillQueue) if (d.Army == a.Id) b.Append('d').Append(d.Unit).Append(d.Job);
                // While the drill queue is non-empty, the whole seconds until it is ready are in
                // the key, so the key changes each time another second passes.
                if (r.DrillQueue.Count > 0) b.Append('q').Append(r.DrillQueue.Count).Append(':').Append((r.DrillReadyMs - world.TimeMs) / 1000);
                foreach (var j in r.Unlocked) b.Append('j').Append(j);
                // Books, scrolls, drill level and the chosen job (jobPick) are keyed as well, so
                // any change in them rebuilds the card.
                b.Append('b').Append(r.Amount(Res.Books)).Append('s').Append(r.Amount(Res.Scrolls)).Append('n').Append(world.DrillLevel(Me)).Append('k').Append(jobPick);
                for (int i = 0; i < a.Troops.Count; i++) b.Append('x').Append(World.XpOf(a, i));
                for (int i = 0; i < a.Troops.Count; i++) b.Append('w').Append(World.SecondOf(a, i));
            }
            return b.ToString();
        }

        /// <summary>
        /// Stamps the next refresh half a second ahead on the unscaled clock, like the research
        /// panel.
        /// </summary>
        private void RefreshTroopCard()
        {
            if (troopCanvas == null) return;
            troopRefreshAt = Time.unscaledTime + 0.5f;
            var a = troopShown;
            // A troop that is no longer in world.Armies (for example one that was disbanded or
            // destroyed) closes the card instead of drawing stale data.
            if (a == null || !world.Armies.Contains(a)) { CloseTroopCard(); return; }
            // When the troop lost units and the picked index is now past the end, the pick is
            // cleared before it is used as an index.
            if (troopPick >= a.Troops.Count) troopPick = -1;
            string key = TroopKeyOf(a);
            if (key == troopKey) return;
            // opening is true on the first build after OpenTroopCard and after TapField clears the
            // key, so those builds animate their tiles.
            bool opening = troopKey == null;
            troopKey = key;
            // Clears everything under the body before building the new content, so the old layout
            // is removed.
            for (int i = troopBody.childCount - 1; i >= 0; i--) Destroy(troopBody.GetChild(i).gameObject);
            BuildTroopCard(a, opening);
        }

        private void BuildTroopCard(WorldArmy a, bool animate)
        {
            int owned = 0;
            // Counts every army owned by the player for the "owned / allowed" header.
            foreach (var o in world.Armies) if (o.Owner == Me) owned++;
            // The title and the close button on the header bar: the troop, and
            // how many troops the player owns of the most allowed.
            Gui.SetText(Gui.TopLeft(Gui.Spawn("Label_Tapered_01_Yellow", troopBody), 590, 26, 460, 62),
                $"TROOP {a.Id}  ·  {owned}/{world.MaxArmiesOf(Me)} TROOPS");
            Gui.TopLeft(Gui.Text(troopBody, $"{a.Troops.Count}/12 units"
                + (a.Hero != null ? "  ·  led by a " + Heroes.Get(a.Hero.HeroId).Name : ""),
                44, GuiPro.Ink).rectTransform, 0, 92, 1640, 56);
            Gui.Pressable(Gui.TopLeft(Gui.Spawn("Button_Close_Circle_01", troopBody), TroopCardW - 136, 26, 103, 105), CloseTroopCard);

            // Left: the troop's shape.
            Gui.TopLeft(Gui.Text(troopBody, "THE ENEMY  ·  the troop comes in from the bottom edge",
                22, GuiPro.InkSoft).rectTransform, 60, 166, 660, 30);
            // ShapePreview returns the height it used, and the button and hint below are placed
            // from that height.
            var fieldH = ShapePreview(a, 60, 200, 660, animate);
            Gui.TopLeft((RectTransform)Gui.Button(troopBody, "Set the formation", ButtonStyle.Primary, () => OpenFormation(a), 70, 320).transform, 230, 200 + fieldH + 8, 320, 70);
            // Formation 0 means none; otherwise the Together flag chooses between arriving unit by
            // unit and marching as one block.
            Gui.TopLeft(Gui.Text(troopBody, a.Formation == 0 ? "No formation: they come in as they can and attack on their own."
                : a.Together ? "Arrive together: each unit goes from its place straight to the fight."
                : "Keep formation: the troop walks in as one block until it meets the enemy.",
                21, GuiPro.InkSoft).rectTransform, 60, 200 + fieldH + 84, 660, 50);

            // Right: formation, who fights first, then each unit and its spot.
            float xs = 770, cw = TroopCardW - xs - 60;
            Gui.TopLeft(Gui.Text(troopBody, "Formation", 30, GuiPro.InkWarm, TextAlignmentOptions.Left).rectTransform, xs, 160, cw, 40);
            troopModes = Gui.TopLeft(Ui.Rect(troopBody, "Modes"), xs, 200, cw, 80);
            for (int i = 0; i < World.FormNames.Length; i++)
            {
                // The loop variable of a for loop is one variable shared by every closure, so each
                // button copies its own mode; without the copy every button would send the final
                // value of i.
                int mode = i;
                // Buttons are one fifth of the column wide with an 8-unit gap; the current
                // formation is drawn blue and the others yellow.
                var m = Gui.TopLeft(Gui.Spawn(a.Formation == i ? "Button_02_Blue" : "Button_02_Yellow", troopModes), i * (cw / 5), 0, cw / 5 - 8, 76);
                var ml = Gui.SetText(m, World.FormNames[i]);
                if (ml != null) { ml.enableAutoSizing = true; ml.fontSizeMin = 14; ml.fontSizeMax = 22; }
                Gui.Pressable(m, () =>
                {
                    TroopDo(new Command { Kind = CommandKind.Formation, A = a.Id, B = mode });
                });
            }
            Gui.TopLeft(Gui.Text(troopBody, "Attack first", 30, GuiPro.InkWarm, TextAlignmentOptions.Left).rectTransform, xs, 296, cw, 40);
            troopOrder = Gui.TopLeft(Ui.Rect(troopBody, "Order"), xs, 340, cw, 76);
            var kinds = new[] { PawnType.Pikeman, PawnType.Peltast, PawnType.Archer, PawnType.Sowar, PawnType.Machine, PawnType.Hero };
            for (int i = 0; i < kinds.Length; i++)
            {
                int kind = kinds[i];
                // The kind's index in Priority is its rank, shown 1-based; kinds not in the list
                // show no number and are drawn yellow.
                int rank = a.Priority != null ? Array.IndexOf(a.Priority, kind) : -1;
                var o = Gui.TopLeft(Gui.Spawn(rank >= 0 ? "Button_02_Green" : "Button_02_Yellow", troopOrder), i * (cw / 6), 0, cw / 6 - 8, 72);
                var ol = Gui.SetText(o, (rank >= 0 ? (rank + 1) + ". " : "") + PawnType.Name(kind));
                if (ol != null) { ol.enableAutoSizing = true; ol.fontSizeMin = 13; ol.fontSizeMax = 22; }
                Gui.Pressable(o, () =>
                {
                    // OrderText reads the troop's Priority at tap time, so each tap toggles
                    // against the order as it stands then.
                    TroopDo(new Command { Kind = CommandKind.Priority, A = a.Id, S = OrderText(a, kind) });
                });
            }
            Gui.TopLeft(Gui.Text(troopBody, a.Priority == null ? "None set: the nearest enemy first, as the original."
                : "Tap a kind to add it to the order or take it out.", 20, GuiPro.InkSoft, TextAlignmentOptions.Left).rectTransform, xs, 418, cw, 30);

            troopSide = Gui.TopLeft(Gui.Block(troopBody, GuiPro.Cream, "Unit").rectTransform, xs, 458, cw, 452);
            // With a unit picked, the side area shows that unit; otherwise it shows actions for
            // the whole troop.
            if (troopPick >= 0) UnitPanel(a, troopPick);
            else TroopActions(a);
        }

        private void TroopDo(Command c)
        {
            // An error is announced, but the card refreshes either way, so it always ends up
            // matching the simulation's state.
            var err = WorldSession.Do(c);
            if (err != null) Say("Can't: " + err, UiTheme.Bad);
            RefreshTroopCard();
        }

        // The attack order with a kind tapped: taken out when it is in, put last when it is not.
        private static string OrderText(WorldArmy a, int kind)
        {
            // With Priority [3, 1], tapping kind 1 gives "3" and tapping kind 5 gives "3,1,5"; a
            // null Priority starts from an empty list.
            var order = new List<int>(a.Priority ?? new int[0]);
            if (!order.Remove(kind)) order.Add(kind);
            return string.Join(",", order);
        }

        // --- the field ---

        // One solid white hex, tinted per tile.
        private static Sprite HexSprite()
        {
            // The sprite is built once and kept in a static field, so every tile on every card
            // shares one texture.
            if (hexSprite != null) return hexSprite;
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color32[64 * 64];
            float c = 31.5f, radius = 31f;
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float dx = Mathf.Abs(x - c), dy = Mathf.Abs(y - c);
                    // Pointy-top hex, 62 px point to point, softened 1 px.
                    float d = Mathf.Max(dx / 0.8660254f, dy + dx * 0.5773503f);
                    // Alpha fades over one pixel at the edge: at the centre column y = 62 has d =
                    // 30.5 and alpha 1, while y = 63 has d = 31.5 and alpha 0.
                    float a = Mathf.Clamp01(radius - d + 0.5f);
                    px[y * 64 + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            t.SetPixels32(px);
            t.Apply();
            hexSprite = Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            return hexSprite;
        }

        // Every unit at its place: the formation's stored places, or else each
        // unit's slot moved to the nearest free green hex.
        private List<Hex> FieldPlaces(WorldArmy a)
        {
            var places = new List<Hex>();
            // Stored places are flat q,r pairs; they are used only when there is exactly one pair
            // per unit, otherwise places are worked out from the slots.
            if (a.Places != null && a.Places.Length == a.Troops.Count * 2)
            {
                for (int i = 0; i < a.Troops.Count; i++) places.Add(new Hex(a.Places[i * 2], a.Places[i * 2 + 1]));
                return places;
            }
            var slots = World.SlotsOf(a);
            var taken = new HashSet<long>();
            for (int i = 0; i < a.Troops.Count; i++)
            {
                // Without slots, units take slots i % 15 in order; the 15 slots are 3 rows of 5
                // lanes.
                int s = slots != null ? slots[i] : i % 15;
                int g = s / 5, lane = s % 5;
                int r = g - 3;
                // Subtracting floor(r / 2) keeps the lanes centred on each row. For slot 7: group
                // 1, lane 2, r = -2, q = 2 - 2 + 1 = 1, so x = q + r/2 = 0, the middle.
                var want = new Hex(lane - 2 - Mathf.FloorToInt(r / 2f), r);
                var at = NearestGreen(want, taken);
                // Marking each chosen hex keeps two units from landing on the same tile.
                taken.Add(ZoneTable.Key(at.Q, at.R));
                places.Add(at);
            }
            return places;
        }

        /// <summary>
        /// Searches rows 0 down to -10. With the strict comparison, a tie goes to the first hex
        /// scanned, nearest row 0 first. If no free green hex exists, the wanted hex itself comes
        /// back.
        /// </summary>
        private Hex NearestGreen(Hex want, HashSet<long> taken)
        {
            var best = want;
            int bd = int.MaxValue;
            for (int r = 0; r >= -10; r--)
                for (int q = -12 - r; q <= 12; q++)
                {
                    // q + r/2 is the horizontal offset in hex widths; hexes beyond FieldHalf fall
                    // outside the width TroopField uses.
                    if (Mathf.Abs(q + r * 0.5f) > FieldHalf) continue;
                    if (taken.Contains(ZoneTable.Key(q, r))) continue;
                    if (!world.CardGreen(q, r)) continue;
                    int d = Hex.Distance(new Hex(q, r), want);
                    if (d < bd) { best = new Hex(q, r); bd = d; }
                }
            return best;
        }

        private static string PlacesText(List<Hex> places)
        {
            var parts = new List<string>();
            foreach (var p in places) parts.Add(p.Q + "," + p.R);
            // Places (1,-2) and (0,-3) become "f:1,-2;0,-3", the text sent with a formation
            // command.
            return "f:" + string.Join(";", parts);
        }

        // The field: rows of hexes, green where a unit may stand and red where
        // not, every unit drawn at its place.
        private float TroopField(WorldArmy a, float gx, float gy, float fw, bool animate)
        {
            // The width is split into 2·FieldHalf + 1 hex columns. A pointy-top hex is √3·R wide,
            // so R = w/√3, rows step 1.5·R, and the height adds one full hex for the top and
            // bottom points.
            float w = fw / (FieldHalf * 2f + 1f);
            float hexR = w / Mathf.Sqrt(3f);
            float rowH = hexR * 1.5f;
            float ch = rowH * FieldRows + hexR * 2f;
            var field = Gui.TopLeft(Ui.Rect(troopBody, "Field"), gx, gy, fw, ch);
            var center = fw / 2f;
            var places = FieldPlaces(a);
            var unitAt = new Dictionary<long, int>();
            for (int i = 0; i < places.Count; i++) unitAt[ZoneTable.Key(places[i].Q, places[i].R)] = i;

            var greenC = new Color(0.18f, 0.72f, 0.26f, 0.85f);
            var wallC = new Color(0.86f, 0.2f, 0.16f, 0.6f);

            int n = 0;
            for (int r = -FieldRows; r <= 0; r++)
                for (int q = -12 - r; q <= 12; q++)
                {
                    if (Mathf.Abs(q + r * 0.5f) > FieldHalf) continue;
                    // Loop variables are copied so that each tile's tap closure keeps its own
                    // coordinates.
                    int fq = q, fr = r; // the locals a closure must not share
                    bool green = world.CardGreen(q, r);
                    // Each row moves half a hex sideways per step of r, which turns axial q,r into
                    // the staggered layout.
                    float px = center + (q + r * 0.5f) * w;
                    float py = (r + FieldRows) * rowH + hexR;
                    var tile = Gui.TopLeft(Ui.Rect(field, "Tile"), px - w / 2f, py - hexR, w, hexR * 2f);
                    var img = tile.gameObject.AddComponent<Image>();
                    img.sprite = HexSprite();
                    img.color = green ? greenC : wallC;
                    bool has = unitAt.TryGetValue(ZoneTable.Key(q, r), out int unit);
                    // The picked unit's tile is gold instead of green or red, so the selection
                    // shows on the field.
                    if (has && unit == troopPick) img.color = UiTheme.Hex("FFD24A");
                    if (has)
                    {
                        var p = a.Troops[unit];
                        var pic = Gui.Picture(tile, TroopIcon(p.Type), hexR * 1.3f);
                        Ui.At(pic.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                            Vector2.zero, new Vector2(hexR * 1.3f, hexR * 1.3f));
                        if (p.Mounted)
                        {
                            // A small horseshoe in the corner marks a mounted unit.
                            var shoe = Gui.Picture(tile, "Item_Horseshoe_01_Silver", hexR * 0.6f);
                            Ui.At(shoe.rectTransform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-2, -2), new Vector2(hexR * 0.6f, hexR * 0.6f));
                        }
                    }
                    // -1 marks an empty tile for TapField.
                    int at = has ? unit : -1;
                    Gui.Pressable(tile, () => TapField(a, fq, fr, at, green));
                    // The delay steps 0.008 s per tile and wraps every 40, so no tile waits more
                    // than about 0.36 s.
                    if (animate) Tween.Bounce(tile, 0.25f, 0.05f + (n++ % 40) * 0.008f);
                }
            return ch;
        }

        // The shape preview: every hex of the real shape on a cream board,
        // with ground and what fits it picked out - the old tool's board.
        private float ShapePreview(WorldArmy a, float gx, float gy, float fw, bool animate)
        {
            int rings = World.ShapeRadius; // 3 rings
            // Hex width is capped at 84. With ShapeRadius 3 and fw 660: 660/7 ≈ 94 is capped to
            // 84, R ≈ 48.5, rows step ≈ 72.7, and the height is ≈ 72.7·6 + 97 ≈ 533.
            float hexW = Mathf.Min(fw / (rings * 2 + 1), 84f);
            float hexR = hexW / Mathf.Sqrt(3f);
            float rowH = hexR * 1.5f;
            float ch = rowH * (rings * 2) + hexR * 2f;
            var field = Gui.TopLeft(Ui.Rect(troopBody, "Shape"), gx, gy, fw, ch);
            // ShapeOf gives one hex per unit index, and mover through the out parameter; unit i is
            // looked up by its hex below.
            var shape = World.ShapeOf(a, out var mover);
            var cell = new Dictionary<long, int>();
            for (int i = 0; i < shape.Count; i++) cell[ZoneTable.Key(shape[i].Q, shape[i].R)] = i;
            float center = fw / 2f;
            int n = 0;
            for (int r = -rings; r <= rings; r++)
                for (int q = -rings; q <= rings; q++)
                {
                    // The loops cover a square of axial coordinates, and InShape keeps only the
                    // hexes that belong to the shape.
                    if (!World.InShape(new Hex(q, r))) continue;
                    float px = center + (q + r * 0.5f) * hexW;
                    float py = (r + rings) * rowH + hexR;
                    var tile = Gui.TopLeft(Ui.Rect(field, "Tile"), px - hexW / 2f, py - hexR, hexW, hexR * 2f);
                    var img = tile.gameObject.AddComponent<Image>();
                    img.sprite = HexSprite();
                    bool hero = a.Hero != null && mover.Q == q && mover.R == r;
                    bool taken = cell.TryGetValue(ZoneTable.Key(q, r), out int unit);
                    // The hero's hex wins over a unit's, and free hexes are a paler green.
                    img.color = hero ? UiTheme.Hex("B57BD8")
                        : taken ? new Color(0.35f, 0.72f, 1f, 0.85f)
                        : new Color(0.18f, 0.72f, 0.26f, 0.55f);
                    if (taken)
                    {
                        var pic = Gui.Picture(tile, TroopIcon(a.Troops[unit].Type), hexR * 1.3f);
                        Ui.At(pic.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(hexR * 1.3f, hexR * 1.3f));
                    }
                    if (hero)
                    {
                        var helmet = Gui.Picture(tile, "Gear_Helmet_04", hexR * 1.3f);
                        Ui.At(helmet.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(hexR * 1.3f, hexR * 1.3f));
                    }
                    // The stagger wraps every 37 tiles at 0.01 s a step, so the longest delay is
                    // 0.41 s.
                    if (animate) Tween.Bounce(tile, 0.25f, 0.05f + (n++ % 37) * 0.01f);
                }
            return ch;
        }

        // Tap a hex: pick a unit to place, or put the picked unit there.
        private void TapField(WorldArmy a, int q, int r, int unit, bool green)
        {
            // Placing happens only with a unit picked, formation 1, and a tap on a hex other than
            // the picked unit's own; every other tap changes the selection.
            if (troopPick >= 0 && a.Formation == 1 && unit != troopPick)
            {
                // Red tiles are refused before anything changes, so the pick survives.
                if (!green) { Say("Units go on green tiles only", UiTheme.Bad); return; }
                var places = FieldPlaces(a);
                var was = places[troopPick];
                // Tapping another unit swaps them: with unit 2 picked at (0,-2) and unit 5 tapped
                // at (1,-3), unit 5 moves to (0,-2) and unit 2 to (1,-3).
                if (unit >= 0) places[unit] = was; // they take the old spot
                places[troopPick] = new Hex(q, r);
                troopPick = -1;
                // The full list of places is sent with formation 1, so the stored places match the
                // troop's size on the next FieldPlaces call.
                TroopDo(new Command { Kind = CommandKind.Formation, A = a.Id, B = 1, S = PlacesText(places) });
                return;
            }
            // Tapping another unit picks it; tapping the picked unit or an empty hex clears the
            // pick.
            troopPick = unit >= 0 && unit != troopPick ? unit : -1;
            troopKey = null; // picking one redraws the whole card, on purpose
            RefreshTroopCard();
        }

    }
}
