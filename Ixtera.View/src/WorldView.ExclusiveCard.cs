/*
 * Draws countdown chips over the player's buildings that are being built or are waiting in the
 * build queue, runs a modal card for a troop's exclusive weapon, and scripts two screenshot runs
 * for the hero and battle-result screens. UpdateWorkLabels rebuilds its list of cells at most
 * every half second, but moves its pooled chips on every call. The exclusive card counts as open
 * while exCanvas is set. OpenExclusiveCard builds the frame, and FillExclusiveCard clears and
 * redraws only the body. Each button sends its command through ExclusiveDo, which redraws the body
 * 0.6 s later, and CloseExclusiveCard clears exCanvas before the pop-out animation ends.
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
        /// <summary>
        /// Hides the countdowns for observers, for a world without buildings, and while any of
        /// seven panels is open. The state is worked out again on every call, so the chips come
        /// back once the panels close.
        /// </summary>
        void UpdateWorkLabels()
        {
            // Over the character: waiting to build, building and upgrading, turn by turn.
            if (WorldSession.Observer || world.Buildings == null)
            {
                // The canvas is only hidden, not destroyed, so the pooled chips survive until they
                // are needed again.
                if (workCanvas != null) workCanvas.gameObject.SetActive(false);
                return;
            }
            if (workCanvas == null) workCanvas = Ui.Canvas("Work countdowns", 4);
            bool hidden = MarchListOpen || BuildListOpen || WorldMapOpen || ArmiesBoxOpen || RealmPanelOpen || TroopCardOpen || MarchPickerOpen;
            workCanvas.gameObject.SetActive(!hidden);
            if (hidden) return;

            // workListAt is the next time the cell list may be rebuilt. A refresh at 10.0 s sets
            // it to 10.5 s, and calls in between reuse workCells with fresh positions.
            if (Time.unscaledTime >= workListAt)
            {
                workListAt = Time.unscaledTime + 0.5f;
                // Cells under construction come first, in cell order; queued jobs follow in queue
                // order. The Contains check stops a cell that is both building and queued from
                // getting two chips.
                workCells.Clear();
                Realm mine = world.RealmOf(Me);
                for (int i = 0; i < map.Count; i++)
                    if (world.Owner[i] == Me && world.Buildings[i].Type != 0 && !world.Ready(i)) workCells.Add(i);
                // Without a realm, only the cells under construction are listed.
                if (mine != null) foreach (BuildJob j in mine.BuildQueue) if (!workCells.Contains(j.Cell)) workCells.Add(j.Cell);
            }
            Camera cam = Camera.main;
            RectTransform root = (RectTransform)workCanvas.transform;
            // Convert from the point on screen to where it lands on the canvas. Mathf.Max: not 0, the divide below.
            float scale = root.rect.height / Mathf.Max(1, Screen.height);
            // queue is null when there is no realm; Find and IndexOf below are reached only
            // through the ?. and the job null check.
            List<BuildJob> queue = world.RealmOf(Me)?.BuildQueue;
            for (int k = 0; k < workCells.Count; k++)
            {
                // The pool grows on demand and never shrinks; the loop at the end hides the spare
                // chips.
                if (k >= workChips.Count) workChips.Add(MakeWorkChip(root));
                var (_, chip, progress) = workChips[k];
                int cell = workCells[k];
                // The tuple is a value, so the cell has to be written back into the list for the
                // change to stick.
                workChips[k] = (cell, chip, progress);
                // Over the building: X and Z along it, Y far enough to clear it.
                Vector3 sp = cam != null ? cam.WorldToScreenPoint(Pos(cell) + Vector3.up * (TopHeight(cell) + 0.9f)) : new Vector3(0, 0, -1);
                // The 50 and 30 pixel margins keep a chip that is partly on screen drawn near the
                // edges.
                bool shown = sp.z > 0 && sp.x > -50 && sp.x < Screen.width + 50 && sp.y > -30 && sp.y < Screen.height + 30;   // off screen nobody wants the count
                chip.gameObject.SetActive(shown);
                if (!shown) continue;
                // Chips are anchored at the canvas' bottom-left corner, so scaled screen
                // coordinates can be used directly as the anchored position.
                chip.anchoredPosition = new Vector2(sp.x * scale, sp.y * scale);
                Building b = world.Buildings[cell];
                BuildJob job = queue?.Find(j => j.Cell == cell);
                // Construction in progress beats the queue label when a cell is in both.
                if (b.Type != 0 && !world.Ready(cell))
                {
                    // Remaining seconds, floored at 0. 3 725 000 ms left gives 3725 s, shown as
                    // "1:02:05"; 125 s is shown as "2:05".
                    int s = (int)Math.Max(0, b.ReadyMs - world.TimeMs) / 1000;
                    progress.text = $"Lv.{b.Level}  {(s >= 3600 ? $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}" : $"{s / 60}:{s % 60:00}")}";
                }
                else if (job != null) progress.text = $"Waiting  #{queue.IndexOf(job) + 1}";
                else chip.gameObject.SetActive(false);
            }
            // Chips past the current count stay pooled but hidden.
            for (int k = workCells.Count; k < workChips.Count; k++) workChips[k].chip.gameObject.SetActive(false);
        }
        (int cell, RectTransform chip, TextMeshProUGUI text) MakeWorkChip(RectTransform root)
        {
            // Returns cell -1 as a placeholder; UpdateWorkLabels writes in the real cell when it
            // uses the chip.
            RectTransform chip = Ui.Rect(root, "Countdown");
            // Anchored at the canvas' corner, pivot at its own foot's middle.
            chip.anchorMin = chip.anchorMax = Vector2.zero;
            chip.pivot = new Vector2(0.5f, 0f);
            Image back = chip.gameObject.AddComponent<Image>();
            back.sprite = Gui.Pro != null ? Gui.Pro.Sprite("ResourceBar_Bg") : null;
            // Falls back to the rounded sprite when the Pro set is missing or lacks the named
            // sprite.
            if (back.sprite == null) back.sprite = Ui.Rounded;
            // None of the chip's graphics take raycasts, so the chips never block clicks on the
            // world under them.
            back.type = Image.Type.Sliced; back.color = new Color(0.10f, 0.09f, 0.08f, 0.82f); back.raycastTarget = false;
            HorizontalLayoutGroup row = Ui.HStack(chip, 6f, align: TextAnchor.MiddleCenter);
            row.padding = new RectOffset(8, 14, 2, 2);
            Ui.FitContent(chip);
            // Its own height; the width comes from the content.
            chip.sizeDelta = new Vector2(0f, 46f);
            var icon = Gui.Picture(chip, "Gear_Weapons_Hammer_01", 34f); Ui.Size(icon, 34f, 34f); icon.raycastTarget = false;
            var text = Gui.Text(chip, "", 24f, Color.white, TextAlignmentOptions.MidlineLeft, true, true);
            text.textWrappingMode = TextWrappingModes.NoWrap; text.raycastTarget = false;
            return (-1, chip, text);
        }

        // The exclusive-weapon card: its own canvas, over the troop card.
        public bool ExclusiveCardOpen => exCanvas != null;
        void OpenExclusiveCard(WorldArmy a)
        {
            // A second open while the card is up is ignored. smeltFrom 0 means no smelting source
            // is chosen.
            if (exCanvas != null) return;
            exArmy = a; smeltFrom = 0;
            exCanvas = Ui.Canvas("Exclusive card", 46);
            RectTransform root = (RectTransform)exCanvas.transform;
            RectTransform dim = Gui.Block(root, new Color(0.05f, 0.04f, 0.03f, 0.55f), "Dim").rectTransform;
            // The dim layer catches raycasts, so clicks behind the card do not reach the panels
            // under it.
            Ui.Fill(dim); dim.GetComponent<Image>().raycastTarget = true;
            // Fixed size, not the prefab's.
            RectTransform fit = Ui.At(Ui.Rect(root, "Fit"), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(ExclusiveW, ExclusiveH));
            // The card is only ever shrunk, never enlarged: it fits the canvas width less a 32
            // margin, and 1048 in height. On a 1032-wide canvas, k is at most 1000 / ExclusiveW.
            float k = Mathf.Min(new[] { 1f, (ScreenFit.CanvasWidth - 32f) / ExclusiveW, 1048f / ExclusiveH });
            fit.localScale = new Vector3(k, k, 1f);
            exCard = Gui.Spawn("Popup_Box_02_DecoLine_Basic", fit);
            Ui.Fill(exCard);
            // The Image is fully transparent, but with raycastTarget at its default it still
            // receives pointer hits over the card.
            exCard.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0f);
            // exBody is the only part FillExclusiveCard clears, so the frame and its pop-in
            // survive refills.
            exBody = Ui.Rect(exCard, "Body"); Ui.Fill(exBody);
            Tween.PopIn(exCard, 0.38f, 0f, 0.82f);
            FillExclusiveCard();
        }
        void CloseExclusiveCard()
        {
            if (exCanvas == null) return;
            // exCanvas is cleared at once, so ExclusiveCardOpen turns false and a pending
            // RefillExclusive skips the refill. The canvas is kept in c so it can be destroyed
            // once the pop-out ends.
            Canvas c = exCanvas; exCanvas = null;
            Tween.PopOut(exCard, () => { if (c != null) UnityEngine.Object.Destroy(c.gameObject); }, 0.16f);
            troopKey = null; RefreshTroopCard();
        }
        void ExclusiveDo(Command c)
        {
            // Do returns null on success or a problem text. The body is refilled in either case.
            string problem = WorldSession.Do(c);
            if (problem != null) Say("Can't: " + problem, UiTheme.Bad);
            StartCoroutine(RefillExclusive());   // after the server's answer lands
        }
        IEnumerator RefillExclusive()
        {
            // Real time, so a changed timeScale does not stretch the wait.
            yield return new WaitForSecondsRealtime(0.6f);
            // The card may have closed during the wait.
            if (exCanvas != null) FillExclusiveCard();
        }
        static string Effects(int[] fx)
        {
            var parts = new System.Collections.Generic.List<string>();
            // Reads fx as (effect, value) pairs; a trailing odd element is ignored and null gives
            // an empty string. {1,120,5,90} gives two effect texts joined by the dot separator.
            for (int i = 0; fx != null && i + 1 < fx.Length; i += 2) parts.Add(Exclusives.EffectText(fx[i], fx[i + 1]));
            return string.Join("  ·  ", parts);
        }
        void FillExclusiveCard()
        {
            // The same free rows as every other popup: one column, relative to the body's top-left.
            for (int i = exBody.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(exBody.GetChild(i).gameObject);
            // Looks the army up by Id so the card shows the current entry in world.Armies. If the
            // army is gone from the list, the card closes instead.
            WorldArmy a = world.Armies.Find(x => x.Id == exArmy.Id);
            if (a == null) { CloseExclusiveCard(); return; }
            exArmy = a;
            Gui.SetText(Gui.TopLeft(Gui.Spawn("Label_Tapered_01_Yellow", exBody), ExclusiveW / 2 - 230, 26f, 460, 62), "EXCLUSIVE WEAPON");
            // Button_Close_Circle_01: the circle-x at the corner.
            var close = Gui.TopLeft(Gui.Spawn("Button_Close_Circle_01", exBody), ExclusiveW - 136, 26f, 103, 105);
            Gui.Pressable(close, () => CloseExclusiveCard());
            PlayerProfile me = NetClient.Instance != null ? NetClient.Instance.Mine : null;
            // Every action on the card is enabled only when the army is idle on its own capital
            // cell.
            bool athome = !a.Marching && a.BattleId == 0 && a.Cell == world.Players[Me].Capital;
            // Iron counts as 0 without a realm.
            int iron = world.RealmOf(Me)?.Amount(Res.Iron) ?? 0;
            var gear = a.Exclusive;
            // y is the running top offset of the next row; each section moves it down.
            float y = 104f;
            // The equipped-weapon layout ends with the return further down, so the equip list
            // below is drawn only for a bare troop.
            if (gear != null)
            {
                var icon = Gui.TopLeft(Gui.Spawn("ItemFrame_01_Normal_Plum", exBody), 60, y, 130, 130);
                Gui.TopLeft(WeaponStage.Picture(icon, gear.Id, 96f).rectTransform, 17f, 17f, 96, 96);
                Gui.TopLeft(Gui.Text(exBody, Exclusives.Name(gear.Id) + "  ·  " + Lobby.WeaponTierWord(gear.Tier), 34f, GuiPro.Ink).rectTransform, 210, y, 1020, 44);
                // Counts the soldiers the weapon fits; the text below adds a plural s unless the
                // count is exactly 1.
                int matching = a.Troops.FindAll(d => Exclusives.Fits(gear.Id, d.Id)).Count;
                Gui.TopLeft(Gui.Text(exBody, $"For its {matching} {PawnTable.Get(gear.Id, 1)?.Name}{(matching == 1 ? "" : "s")}: attack and HP +{Exclusives.StatBonus[gear.Tier]}%  ·  {Effects(gear.Effects)}", 22f, GuiPro.InkWarm).rectTransform, 210, y + 46, 1020, 34);
                string special = Exclusives.SpecialText(gear.Id, gear.Tier);
                Gui.TopLeft(Gui.Text(exBody, special != null ? "Special: " + special : "No special until Tier 2 (redraw it in the Lobby).", 22f, GuiPro.InkSoft).rectTransform, 210, y + 80, 1020, 56);
                y += 150f;

                RectTransform recast = Gui.TopLeft(Gui.Spawn("Button_02_Green", exBody), 60, y, 360, 80);
                Gui.SetText(recast, $"Recast ({Exclusives.RecastIron} iron)");
                // The disabled reason names the first unmet condition: being at home is checked
                // before iron.
                Enable(Gui.Pressable(recast, () => ExclusiveDo(new Command { Kind = CommandKind.Recast, A = a.Id })), athome && iron >= Exclusives.RecastIron,
                    !athome ? "at home only" : $"needs {Exclusives.RecastIron} iron (you have {iron})");
                RectTransform take = Gui.TopLeft(Gui.Spawn("Button_02_Yellow", exBody), 440, y, 260, 80);
                Gui.SetText(take, "Take it off");
                // An Exclusive command with B 0 takes the weapon off; the equip buttons further
                // down send the weapon's Id instead.
                Enable(Gui.Pressable(take, () => ExclusiveDo(new Command { Kind = CommandKind.Exclusive, A = a.Id, B = 0 })), athome, "at home only");
                Gui.TopLeft(Gui.Text(exBody, $"Iron here: {iron}. A recast rolls its two effects again and keeps them on your account.", 20f, GuiPro.InkSoft).rectTransform, 720, y + 10, 510, 60);
                y += 100f;

                // Upgrade the weapon in place, per effect: pick another weapon, then smelt one of its effects into a place of this one.
                Gui.TopLeft(Gui.Text(exBody, $"Smelt  <size=20><color={UiTheme.Html(GuiPro.InkSoft)}>{Exclusives.SmeltIron} iron and {Exclusives.SmeltFragments} of the other weapon's fragments</color></size>", 30f, GuiPro.InkWarm).rectTransform, 60, y, 1180, 40);
                y += 46f;
                // Candidate sources are the account's weapons with Tier above 0, other than the
                // one equipped. Without a logged-in profile the list is empty.
                var sources = me != null ? me.Exclusives.FindAll(e => e.Tier > 0 && e.Id != gear.Id) : new System.Collections.Generic.List<ExclusiveRecord>();
                if (sources.Count == 0)
                {
                    Gui.TopLeft(Gui.Text(exBody, "Repair another weapon to smelt its effects in.", 22f, GuiPro.InkSoft).rectTransform, 60, y, 1180, 34);
                    y += 40f;
                }
                else
                {
                    float x = 60f;
                    foreach (ExclusiveRecord s in sources)
                    {
                        // Buttons start at x 60 and step 198, so at most six fit (the last at
                        // 1050); the seventh would start at 1248 and is left out.
                        if (x > 1080f) break;
                        int sid = s.Id;
                        RectTransform pick = Gui.TopLeft(Gui.Spawn(smeltFrom == sid ? "Button_02_Blue" : "Button_02_OffWhite", exBody), x, y, 190, 60);   // white = not chosen
                        Gui.SetText(pick, PawnTable.Get(sid, 1)?.Name ?? sid.ToString());
                        // Choosing a source is local only: it toggles smeltFrom and redraws at
                        // once, without a command.
                        Gui.Pressable(pick, () => { smeltFrom = smeltFrom == sid ? 0 : sid; FillExclusiveCard(); });
                        x += 198f;
                    }
                    y += 70f;
                    // src is null when nothing is chosen or the chosen weapon is no longer among
                    // the sources.
                    ExclusiveRecord src = sources.Find(o => o.Id == smeltFrom);
                    if (src != null)
                    {
                        // Only the source's first two effect pairs are offered.
                        for (int i = 0; i + 1 < src.Effects.Length && i < 4; i += 2)
                        {
                            int from = i / 2;   // field i/2 of the source weapon
                            Gui.TopLeft(Gui.Text(exBody, Exclusives.EffectText(src.Effects[i], src.Effects[i + 1]), 22f, GuiPro.Ink).rectTransform, 60, y + 14, 420, 34);
                            for (int f = 0; f < 2; f++)
                            {
                                int into = f;   // field of this weapon
                                // Each source effect gets one button per place on this weapon. A
                                // press sends Smelt and then clears smeltFrom, so the delayed
                                // refill shows no source chosen. The disabled reason checks home,
                                // then iron, then fragments.
                                RectTransform intoButton = Gui.TopLeft(Gui.Spawn("Button_02_Green", exBody), 500 + f * 330, y, 310, 60);
                                Gui.SetText(intoButton, $"Into place {f + 1}");
                                // The target is packed as source field times 10 plus this
                                // weapon's field; source effect 1 into place 2
                                // gives 11.
                                Enable(Gui.Pressable(intoButton, () => { ExclusiveDo(new Command { Kind = CommandKind.Smelt, A = a.Id, B = src.Id, C = from * 10 + into }); smeltFrom = 0; }), athome && iron >= Exclusives.SmeltIron && src.Fragments >= Exclusives.SmeltFragments,
                                    !athome ? "at home only" : iron < Exclusives.SmeltIron ? $"needs {Exclusives.SmeltIron} iron" : $"needs {Exclusives.SmeltFragments} of its fragments");
                            }
                            y += 68f;
                        }
                    }
                }
                return;
            }
            // From here on the troop carries nothing, and the card lists the weapons it could
            // carry.
            Gui.TopLeft(Gui.Text(exBody, "The troop carries no exclusive weapon. One works on all its soldiers of the weapon's type.", 24f, GuiPro.InkWarm).rectTransform, 60, y, 1180, 40);
            y += 54f;
            // The account's weapons come from the logged-in profile, so without one only this hint
            // is shown.
            if (me == null)
            {
                Gui.TopLeft(Gui.Text(exBody, "Log in to use the weapons you have repaired.", 24f, GuiPro.InkSoft).rectTransform, 60, y, 1180, 40);
                return;
            }
            var kinds = new System.Collections.Generic.HashSet<int>();
            foreach (PawnDef d in a.Troops) kinds.Add(d.Id);
            // A repaired record is offered when its Id equals the Id of one of the troop's
            // soldiers.
            var chosen = me.Exclusives.FindAll(e => e.Tier > 0 && kinds.Contains(e.Id));
            // The loop below still runs, but over an empty list.
            if (chosen.Count == 0)
                Gui.TopLeft(Gui.Text(exBody, "None of your repaired weapons fits these soldiers. Repair one in the Lobby (Weapons), from fragments won in matches or drawn at the Muster.", 22f, GuiPro.InkSoft).rectTransform, 60, y, 1180, 70);
            foreach (var rec in chosen)
            {
                if (y > ExclusiveH - 140f) break;   // what doesn't fit is left out, not drawn over the card's edge
                int rid = rec.Id;
                // Rows are 100 high and the step is 110, leaving a 10 gap between them.
                RectTransform row = Gui.TopLeft(Gui.Block(exBody, GuiPro.Cream, "Fits").rectTransform, 60, y, 1180, 150f - 50f);
                // The weapon's picture.
                Gui.TopLeft(WeaponStage.Picture(row, rid, 76f).rectTransform, 12f, 12f, 76, 76);
                Gui.TopLeft(Gui.Text(row, $"<b>{Exclusives.Name(rid)}</b>  ·  {Lobby.WeaponTierWord(rec.Tier)}\n<size=20>+{Exclusives.StatBonus[rec.Tier]}%  ·  {Effects(rec.Effects)}</size>", 26f, GuiPro.Ink).rectTransform, 104, 10, 780, 80);
                RectTransform use = Gui.TopLeft(Gui.Spawn("Button_02_Green", row), 900, 12f, 260, 76);
                Gui.SetText(use, "Carry it");
                Enable(Gui.Pressable(use, () => ExclusiveDo(new Command { Kind = CommandKind.Exclusive, A = a.Id, B = rid })), athome, "at home only");
                y += 150f - 40f;
            }
        }
        /// <summary>
        /// Screenshot script: after 2 s of scaled time it takes the first army owned by Me, or logs
        /// and quits the application if there is none.
        /// </summary>
        IEnumerator HeroShots()
        {
            yield return new WaitForSeconds(2f);
            WorldArmy army = null;
            foreach (WorldArmy a in world.Armies) if (a.Owner == Me) { army = a; break; }
            if (army == null) { Debug.Log("[Ixtera] hero test: no army"); Application.Quit(); yield break; }
            rig.focus = Pos(army.Cell); rig.distance = 9f; rig.Place();
            // Three heroes at different experience, the last two with another weapon and trinket.
            foreach ((int hero, int xp, int weapon, int trinket) in new[] { (9001, 2100, 0, 0), (9003, 7000, 4, 24), (9004, 21000, 3, 23) })
            {
                // Each pass starts from the hero's default loadout; a weapon or trinket of 0 keeps
                // the default.
                army.Hero = HeroLoadout.Default(hero);
                army.Hero.Xp = xp;
                if (weapon != 0) army.Hero.Weapon = weapon;
                if (trinket != 0) army.Hero.Trinket = trinket;
                // Only the first hero also opens the army box and takes the army shot.
                if (hero == 9001)
                {
                    OpenArmy(army);   // the army box first, behind the card
                    yield return new WaitForSeconds(1f);
                    Shot("hero-army");
                }
                HeroCard.Open(army);
                yield return new WaitForSeconds(0.2f);
                if (hero == 9001) Shot("hero-opening");       // the card still low, the army box behind it
                yield return new WaitForSeconds(2.3f);
                // The shot is named after the hero's name in lower case.
                Shot("hero-" + Heroes.Get(hero).Name.ToLowerInvariant());
                HeroCard.Close(false);
                yield return new WaitForSeconds(0.5f);
            }
            // The chooser two ways: with the account's portraits.
            var mine = new PlayerProfile();
            // A made-up profile with two portraits, handed to HeroCard through TestMine.
            mine.Portraits.Add(new PortraitRecord { Id = 1101, Tier = 8 });
            mine.Portraits.Add(new PortraitRecord { Id = 1103, Tier = 5 });
            HeroCard.TestMine = mine;
            army.Hero = HeroLoadout.Default(9001);
            army.Hero.PortraitId = 1101; army.Hero.Tier = 8; army.Hero.Xp = 2100;
            army.Hero.Expertise = new[] { 601, 502, 508, 506 };
            HeroCard.Open(army);
            yield return new WaitForSeconds(2.5f);
            Shot("hero-chosen");
            yield return null; yield return null;
            HeroCard.Current?.Chooser(army);
            yield return new WaitForSeconds(1f);
            Shot("hero-chooser");
            yield return null; yield return null;
            HeroCard.Close(true);
            // And with a few unlocks on the realm.
            army.Hero = HeroLoadout.Default(9001);
            // Adds unlocks to the army owner's realm; it does nothing when there is no world or
            // realm.
            foreach (int a in new[] { 3205, 3202, 3102, 3304, 3402, 3406 }) WorldSession.World?.RealmOf(army.Owner)?.Unlocked.Add(a);
            HeroCard.Open(army);
            yield return new WaitForSeconds(1.5f);
            HeroCard.Current?.Chooser(army);
            yield return new WaitForSeconds(1f);
            Shot("hero-chooser-plain");
            yield return null; yield return null;
            HeroCard.Close(true);
            // Troop card and the exclusive-weapon card on one troop.
            army.Troops.Clear();
            // Eight soldiers of one kind, and the gear below uses the same Id as they do.
            for (int i = 0; i < 8; i++) army.Troops.Add(PawnTable.Get(3306, 1));
            army.Exclusive = new ExclusiveGear { Id = 3306, Tier = 4, Effects = new[] { 1, 120, 5, 90 } };
            OpenTroopCard(army);
            // Waits FogLiftSeconds before the troop-card shot.
            yield return new WaitForSeconds(FogLiftSeconds);
            Shot("hero-troop-weapon");
            yield return null; yield return null;
            OpenExclusiveCard(army);
            yield return new WaitForSeconds(1f);
            Shot("hero-exclusive");
            yield return null; yield return null;
            // The run ends by quitting the application.
            Debug.Log("[Ixtera] hero test done"); Application.Quit();
        }
        /// <summary>
        /// Shows each outcome on the HUD and shoots it after 3 s. The victory also gets a shot 0.7
        /// s in, and each result is destroyed before the next one.
        /// </summary>
        IEnumerator ResultShots()
        {
            yield return new WaitForSeconds(2f);
            var tiles = new[]
            {
                new BattleResult.Tile("Gear_Helmet_04", "Standing", 23),
                new BattleResult.Tile("UI_Play_Skull_01", "Fallen", 7),
                new BattleResult.Tile("Gear_Weapons_Sword_01", "Foes beaten", 31),
                new BattleResult.Tile("Economy_Star_01_Yellow", "Hero Lv.4", 640),
            };
            (BattleResult.Outcome outcome, string lead)[] runs =
            {
                (BattleResult.Outcome.Victory, "The plot is yours."),
                (BattleResult.Outcome.Defeat, "The garrison held."),
                (BattleResult.Outcome.Over, "Robbers won and took the plot."),
            };
            foreach ((BattleResult.Outcome outcome, string lead) in runs)
            {
                // The Over outcome gets only the "Foes beaten" tile; the others get all four.
                BattleResult r = BattleResult.Show(HudRoot, outcome, "Battle at Forest Lv.3 (41, 27)", lead,
                    outcome == BattleResult.Outcome.Over ? new[] { tiles[2] } : tiles, () => { }, null);
                yield return new WaitForSeconds(0.7f);
                if (outcome == BattleResult.Outcome.Victory) Shot("result-victory-mid");
                yield return new WaitForSeconds(2.3f);
                Shot("result-" + outcome.ToString().ToLowerInvariant());
                yield return null;
                UnityEngine.Object.Destroy(r.gameObject);
                yield return new WaitForSeconds(0.3f);
            }
            Debug.Log("[Ixtera] result test done");
            Application.Quit();
        }
    }
}
