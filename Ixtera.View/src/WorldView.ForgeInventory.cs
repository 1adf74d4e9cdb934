using System;
using System.Collections.Generic;
using Ixtera.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View
{
    // The Forge panel's INVENTORY pane, and the UNIT OPERATION CARD: the card one battle line slot opens,
    // with the pieces in each of its two weapon hands.
    public sealed partial class WorldView
    {
        // INVENTORY: every blueprint piece the realm holds, and how many of each its own armies are carrying.
        // Read-only: a piece goes into a wear on that unit's card, so this pane has no controls.
        private void ForgeInventory(Realm r, float top)
        {
            // Pieces carried by the realm's own armies, by id.
            Dictionary<int, int> carried = new Dictionary<int, int>();
            foreach (WorldArmy a in world.Armies)
            {
                // Only the player's own armies count. An army with no gear list is skipped, not
                // treated as an error.
                if (a.Owner != Me || a.Gear == null) continue;
                foreach (int g in a.Gear)
                {
                    if (!Items.IsPiece(g)) continue;
                    // TryGetValue leaves n at 0 for a new id, so the first one counted becomes 1.
                    carried.TryGetValue(g, out int n); carried[g] = n + 1;
                }
            }
            List<int> rows = new List<int>();
            // Zero or negative counts and non-piece items get no row of their own.
            foreach (KeyValuePair<int, int> e in r.Armoury)
            { if (e.Value <= 0 || !Items.IsPiece(e.Key)) continue; rows.Add(e.Key); }
            // A carried piece gets a row even with nothing left in the armoury, so spare can show
            // 0.
            foreach (int g in carried.Keys) { if (!rows.Contains(g)) rows.Add(g); }
            // Sort by id so the grid order stays the same from one redraw to the next.
            rows.Sort();
            // The empty message shows only when there are no pieces and no blades either. Blades
            // alone still get their section.
            if (rows.Count == 0 && r.ExclusiveStore.Count == 0)
            {
                Gui.TopLeft(Gui.Text(forgeBody,
                    "The inventory is empty: forge pieces in the Forge tab.",
                    28, GuiPro.Ink, TMPro.TextAlignmentOptions.Center).rectTransform, 60, top + 60f, 1520, 60f);
                return;
            }
            float cw = 1520 / 3f;
            int i = 0;
            foreach (int g in rows)
            {
                float cx = 60 + (i % 3) * cw, cy = top + (i / 3) * 96f; i++;
                // Rows past this point would run off the pane, so the rest are not drawn. By then
                // i has already counted this row, and the section below starts under it.
                if (cy > 750) break;
                Items.Blueprint bp = Items.BlueprintOfPiece(g);
                RectTransform card = Gui.TopLeft(Gui.Block(forgeBody,
                    Items.GemOf(g) == 1 ? new Color(0.82f, 0.92f, 1f) : Items.GemOf(g) == 2 ? new Color(0.84f, 1f, 0.86f) : GuiPro.Cream, "Piece").rectTransform,
                    cx, cy, cw - 10, 88);
                Gui.TopLeft(Gui.Picture(card, BlueprintIcon(bp), 44).rectTransform, 8, 8, 44, 44);
                TMPro.TextMeshProUGUI t = Gui.Text(card, Items.Name(g) + "  " + Stars(Items.StudyOf(g)),
                    20, GuiPro.Ink, TMPro.TextAlignmentOptions.Left);
                Gui.TopLeft(t.rectTransform, 58, 2, cw - 76, 28);
                t.enableAutoSizing = true; t.fontSizeMin = 12; t.fontSizeMax = 20;
                carried.TryGetValue(g, out int inWear);
                TMPro.TextMeshProUGUI d = Gui.Text(card,
                    BlueprintStats(bp, Items.StudyOf(g), Items.GemOf(g), false) + "\n"
                    + "spare " + world.InStore(Me, g) + "  ·  carried " + inWear,
                    16, GuiPro.InkSoft, TMPro.TextAlignmentOptions.Left);
                Gui.TopLeft(d.rectTransform, 58, 30, cw - 76, 54);
                d.enableAutoSizing = true; d.fontSizeMin = 11; d.fontSizeMax = 16;
            }
            // Then the BLADES: finished exclusive weapons, one line each, under the rows above.
            float by = top + ((i + 2) / 3) * 96f + 10;
            if (r.ExclusiveStore.Count > 0)
            {
                Gui.TopLeft(Gui.Text(forgeBody, "Exclusive weapons forged here",
                    24, UiTheme.Warn, TMPro.TextAlignmentOptions.Left).rectTransform, 60, by, 1520, 32);
                by += 36f;
                // Stop at 860, so blades that would fall below the pane's height are not listed.
                for (int j = 0; j < r.ExclusiveStore.Count && by < 860f; j++, by += 40f)
                {
                    ExclusiveGear g = r.ExclusiveStore[j];
                    List<string> fx = new List<string>();
                    // Effects come in pairs, so a trailing odd entry is ignored.
                    for (int k = 0; k + 1 < g.Effects.Length; k += 2) fx.Add(Exclusives.EffectText(g.Effects[k], g.Effects[k + 1]));
                    // A smith's blade describes itself; any other shows its tier and effects.
                    string what = SmithExclusives.IsSmith(g) ? SmithExclusives.Words(g)
                        : Exclusives.TierName[g.Tier] + "  ·  " + (fx.Count == 0 ? "no effect" : string.Join(", ", fx));
                    TMPro.TextMeshProUGUI et = Gui.Text(forgeBody,
                        Exclusives.Name(g.Id) + "  ·  " + what, 21, GuiPro.Ink, TMPro.TextAlignmentOptions.Left);
                    Gui.TopLeft(et.rectTransform, 80, by, 1480, 34);
                    et.enableAutoSizing = true; et.fontSizeMin = 12; et.fontSizeMax = 21;
                }
            }
            Gui.TopLeft(Gui.Text(forgeBody,
                "Pieces go in a unit's Weapon 1 or Weapon 2 from its card, or many at once from Armies (Equip weapons).",
                20, GuiPro.InkSoft, TMPro.TextAlignmentOptions.Center).rectTransform, 60, 870, 1520, 30);
        }

        public static bool TroopTest { get { return Array.IndexOf(Environment.GetCommandLineArgs(), "-trooptest") >= 0; } }
        private static List<Hex> FieldPlacesOf(short[] places) { List<Hex> list = new List<Hex>(); if(places!=null) for(int k=0;k+1<places.Length;k+=2) list.Add(new Hex(places[k],places[k+1])); return list; }

        // ================= THE UNIT OPERATION CARD =================
        public bool UnitCardOpen { get { return unitCanvas != null; } }

        // Open the UNIT OPERATION CARD for UNIT of army A; a card already open is replaced.
        public void OpenUnitCard(WorldArmy a, int unit) {
            // An out-of-range unit index leaves any open card as it is.
            if (a == null || unit < 0 || unit >= a.Troops.Count) return;
            // Destroy the old card at once, with no tween, because its fields are about to be
            // overwritten.
            if (unitCanvas != null) UnityEngine.Object.Destroy(unitCanvas.gameObject);
            unitArmy = a; unitIndex = unit; unitSlot = 0;
            unitCanvas = Ui.Canvas("Unit card", 46);
            RectTransform root = unitCanvas.transform as RectTransform;
            unitCanvas.gameObject.AddComponent<UnitKeys>().View = this;
            RectTransform dim = Gui.Block(root, new Color(0.05f, 0.04f, 0.03f, 0.55f), "Dim").rectTransform;
            Ui.Fill(dim, 0);
            // The dim layer catches clicks, so the map behind cannot be used while the card is
            // open.
            dim.GetComponent<Image>().raycastTarget = true;
            RectTransform fit = Ui.At(Ui.Rect(root, "Fit"), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(1640f, 960f));
            // Scale the 1640-wide card down to fit the canvas less a 16-unit margin each side,
            // never above 1.0916667. For example, a 1200-wide canvas gives (1200 - 32) / 1640 ≈
            // 0.712.
            float s = Mathf.Min(1f, (ScreenFit.CanvasWidth - 32f) / 1640f, 1.0916667f);
            fit.localScale = new Vector3(s, s, 1);
            unitCardRoot = Gui.Spawn("Popup_Box_02_DecoLine_Basic", fit);
            Ui.Fill(unitCardRoot, 0);
            // A fully transparent Image gives the card root something to receive raycasts, so
            // clicks on it do not fall through to the dim layer.
            unitCardRoot.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0);
            unitBody = Ui.Rect(unitCardRoot, "Body");
            Ui.Fill(unitBody, 0);
            Tween.PopIn(unitCardRoot, .38f);
            unitKey = null;
            RefreshUnitCard();
        }
        public void CloseUnitCard() {
            if (unitCanvas == null) return;
            // Clear the field before the close tween runs, so UnitCardOpen reads false at once and
            // a new card can open while this one is still fading. The lambda holds the old canvas
            // for destruction.
            Canvas c = unitCanvas; unitCanvas = null;
            Tween.PopOut(unitCardRoot, () => { if (c != null) UnityEngine.Object.Destroy(c.gameObject); }, 0.16f);
            troopKey = null;
            // Rebuild the troop card behind, if it is open.
            if (TroopCardOpen) RefreshTroopCard();
        }
        // Issue a command and redraw the card; refusal surfaces its reason. One road for every control on the card.
        private void UnitDo(Command c, string done = null) {
            // A null result means the command went through. Any other string is the refusal
            // reason.
            string why = WorldSession.Do(c);
            if (why != null) Say("Can't: " + why, UiTheme.Bad);
            else if (done != null) Say(done, UiTheme.Good);
            // Clear unitKey so the refresh rebuilds the card instead of reusing it.
            unitKey = null;
            RefreshUnitCard();
        }
        // Slot 0..1 is weapon 1..2: the item that hand holds, and the command word for it.
        private static int SlotItem(WorldArmy a, int unit, int slot) { return World.GearOf(a, unit, slot == 0 ? 1 : 2); }
        private static string SlotCommand(int slot) { return slot == 0 ? "w1" : "w2"; }
    }
}
