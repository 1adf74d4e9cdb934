/*
 * Builds two lobby screens, the chat drawer and the wardrobe popup, along with shared helpers for
 * person cards, row buttons, weapon icons and tier labels. OpenChat lays out the channel bar, the
 * line list and the composer, then hands off to ChatBody. ChatBody rebuilds the tabs and lines
 * from Net.Chats for the channel in chatWith, and SendChat posts to that same channel.
 * ShowWardrobe resets the working look and calls FillWardrobe. FillWardrobe rebuilds the whole
 * page from wardrobeAt, wardrobeTab and wearing; every stepper edits wearing and calls
 * FillWardrobe again, and only Wear or Take off pass wearing to Net.SaveSkin.
 */
using System.Collections.Generic;
using Ixtera.Sim;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Ixtera.View
{
    public sealed partial class Lobby : MonoBehaviour
    {
        /// <summary>One person's card: their picture (or a plain figure), an
        /// online dot, their name and a line under it.</summary>
        private static RectTransform PersonRow(RectTransform parent, string name, string line, bool online, string avatar = null, int tier = 0, System.Action open = null)
        {
            // The card is returned so the caller can place it and add buttons or notes on the same
            // 660-wide row geometry that RowButton and RowNote assume.
            var card = Gui.Spawn("BasicFrame_Rectangle_04_Border_Beige", parent);
            // A null avatar gets a generic figure in a circle frame of the same 90 by 90 size at
            // the same spot, so the name column lines up either way.
            if (avatar != null)
            {
                // The person's own character; a tap opens it where the caller asks.
                var portrait = Ui.Rect(card, "Picture");
                Gui.TopLeft(portrait, 14, 14, 90, 90);
                Avatar(portrait, avatar, tier, 90);
                // Without an open action the portrait is only a picture and is not made pressable.
                if (open != null) Gui.Pressable(portrait, open);
            }
            else
            {
                var circle = Gui.Spawn("BasicFrame_Circle_H96_Border", card);
                Gui.TopLeft(circle, 14, 14, 90, 90);
                var icon = Gui.Picture(circle, "user", 56);
                Ui.At(icon.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(56, 56));
                icon.color = GuiPro.InkWarm;
            }
            // The 24 by 24 dot at 80,80 sits over the lower right corner of the 14 to 104 picture
            // area: green when online, grey otherwise.
            Gui.TopLeft(Ui.Panel(card, online ? new Color(0.3f, 0.8f, 0.3f) : new Color(0.6f, 0.6f, 0.6f), 12, "Online").rectTransform, 80, 80, 24, 24);
            // The name is the card's one title: a long handle shrinks to fit
            // the reading column rather than running past it.
            var nameText = Gui.Text(card, name, 30, GuiPro.Ink, TextAlignmentOptions.Left, false, false);
            // The name column starts at x 120, which leaves a 16 px gap after the picture's right
            // edge at 104.
            Gui.TopLeft(nameText.rectTransform, 120, 14, 230, 44);
            nameText.textWrappingMode = TextWrappingModes.NoWrap;
            nameText.enableAutoSizing = true;
            nameText.fontSizeMin = 18;
            nameText.fontSizeMax = 30;
            // The second line has no NoWrap setting, so it can wrap inside its 230 by 50 box while
            // auto-sizing between 14 and 20.
            var lineText = Gui.Text(card, line, 20, GuiPro.InkSoft, TextAlignmentOptions.Left, false, false);
            Gui.TopLeft(lineText.rectTransform, 120, 60, 230, 50);
            lineText.enableAutoSizing = true;
            lineText.fontSizeMin = 14;
            lineText.fontSizeMax = 20;
            return card;
        }

        /// <summary>A button laid on the right of a row, <paramref name="right"/>
        /// in from its edge and <paramref name="width"/> wide.</summary>
        private static UiButton RowButton(RectTransform row, string label, ButtonStyle style, System.Action click, float right, float width = 120f)
        {
            var button = Gui.Button(row, label, style, click, 64, width);
            // The x position counts back from the row's right edge at 660. For example, with right
            // 0 and the default width 120, the button spans 540 to 660, and with right 130 it
            // spans 410 to 530.
            Gui.TopLeft(button.transform as RectTransform, 660f - right - width, 28, width, 64);
            return button;
        }

        /// <summary>A short right-aligned note in a row.</summary>
        private static void RowNote(RectTransform row, string text)
        {
            var label = Gui.Text(row, text, 26, GuiPro.InkSoft, TextAlignmentOptions.Right, false, false);
            // Right-aligned in a box from 400 to 640, so the note ends 20 px short of the 660
            // edge.
            Gui.TopLeft(label.rectTransform, 400, 38, 240, 44);
        }

        /// <summary>The chat: a tab per channel along the top (the party,
        /// then each friend), the lines of the one you are reading, and a
        /// field to send from.</summary>
        private void OpenChat(int with)
        {
            var body = OpenDrawer(2, false, "Chat");
            // Setting chatWith before ChatBody runs makes the requested channel the selected tab;
            // ChatBody moves it to the first channel if that channel does not exist.
            chatWith = with;
            if (Net != null)
            {
                // When the chat opens, seenChats is set to the number of lines held now; with no
                // connection it keeps its old value.
                seenChats = Net.Chats.Count;
            }
            chatChannels = Ui.Rect(body, "Channels");
            Gui.TopLeft(chatChannels, 30, 74, 760, 76);
            // The channel tabs stack left to right, and each one is 144 wide with a 10 gap, so
            // five tabs take 760.
            Ui.HStack(chatChannels, 10, 0, TextAnchor.MiddleLeft);
            chatList = Ui.Rect(body, "Lines");
            Gui.TopLeft(chatList, 30, 160, 760, 700);
            var composer = Ui.Rect(body, "Input");
            Gui.TopLeft(composer, 30, 880, 760, 90);
            Ui.HStack(composer, 12, 0, TextAnchor.MiddleLeft);
            // Sending reads this field, and SendChat returns early while it is still null.
            chatField = Gui.Field(composer, "Say something...", null, 200, false);
            Ui.Size(chatField, 560, 78);
            // Pressing Enter and the Send button both go through SendChat, so both follow the same
            // checks.
            chatField.onSubmit.AddListener(_ => SendChat());
            Gui.Button(composer, "Send", ButtonStyle.Primary, SendChat, 78, 180);
            // The body is drawn only after chatList, chatChannels and chatField all exist, because
            // ChatBody returns early when chatList is null.
            ChatBody();
            // The field gets focus so the player can type straight away.
            chatField.ActivateInputField();
        }

        private void SendChat()
        {
            // Nothing happens if the chat was never opened or there is no connection.
            if (chatField == null || Net == null)
            {
                return;
            }
            // Trimming makes a whitespace-only message count as empty; in that case the field is
            // left as it is.
            string text = chatField.text.Trim();
            if (text.Length == 0)
            {
                return;
            }
            var lobby = Net.Lobby;
            // The party channel needs a party to talk to.
            if (chatWith == 0 && (lobby == null || lobby.Party.Count == 0))
            {
                // The text stays in the field, so nothing typed is lost when the send is refused.
                Toast("Pick a friend to talk to, or form a party");
                return;
            }
            // chatWith is 0 for the party, otherwise a friend's uid, which matches how ChatBody
            // picks lines by their To and From fields.
            Net.Say(chatWith, text);
            chatField.text = "";
            // Only the flag is set here; the field is not focused again in this method.
            refocusChat = true;
        }

        /// <summary>The chat's channel tabs and the last lines of the one
        /// you are reading, scrolled to the newest.</summary>
        private void ChatBody()
        {
            if (chatList == null)
            {
                return;
            }
            var net = Net;
            var lobby = net?.Lobby;
            // The tabs are cleared and rebuilt on every call, so changes to the party or friends
            // list appear on the next redraw.
            Clear(chatChannels);
            // Channels come in a fixed order: the party first (only when it has members), then
            // friends in lobby order.
            var channels = new List<(int id, string person)>();
            if (lobby != null && lobby.Party.Count > 0)
            {
                channels.Add((0, "Party"));
            }
            if (lobby != null)
            {
                foreach (var friend in lobby.Friends)
                {
                    channels.Add((friend.Uid, friend.Name));
                }
            }
            // If the selected channel is gone, the first remaining one is chosen. For example,
            // chatWith 0 with no party and friends 7 and 9 becomes 7. With no channels at all,
            // chatWith is left unchanged.
            if (channels.Count > 0 && !channels.Exists(c => c.id == chatWith))
            {
                chatWith = channels[0].id;
            }
            // Only the first five channels get a tab, so a sixth friend can still be selected
            // through OpenChat but will have no tab.
            for (var i = 0; i < channels.Count && i < 5; i++)
            {
                var (id, person) = channels[i];
                // Each iteration deconstructs a fresh id, so each tab's click keeps its own
                // channel; a click redraws only the chat body, not the drawer.
                Gui.Button(chatChannels, person, id == chatWith ? ButtonStyle.Primary : ButtonStyle.Secondary,
                    () => { chatWith = id; ChatBody(); }, 64, 144);
            }
            Clear(chatList);
            // The scroller is rebuilt inside the cleared list, which also discards the old scroll
            // position.
            var body = Scroller(chatList, 14);
            if (net == null || lobby == null)
            {
                Ui.Size(Gui.Text(body, "Log in to chat with your friends.", 28, GuiPro.InkSoft, TextAlignmentOptions.Left, false, false), -1, 50);
                return;
            }
            if (channels.Count == 0)
            {
                Ui.Size(Gui.Text(body, "Add a friend first (Friends > Add), then talk to them here.", 28, GuiPro.InkSoft, TextAlignmentOptions.Left, false, false), -1, 90);
                return;
            }
            var lines = net.Chats.FindAll(l => chatWith == 0 ? l.To == 0 : l.To != 0 && (l.From == chatWith && l.To == net.Uid || l.From == net.Uid && l.To == chatWith));
            if (lines.Count == 0)
            {
                Ui.Size(Gui.Text(body, "No lines yet. Say hello!", 28, GuiPro.InkSoft, TextAlignmentOptions.Left, false, false), -1, 50);
            }
            // Only the newest 40 lines are drawn. With 55 lines, i runs from 15 to 54, and with 10
            // lines, from 0.
            for (int i = System.Math.Max(0, lines.Count - 40); i < lines.Count; i++)
            {
                var line = lines[i];
                // Your lines stand on the right, everyone else's on the left.
                bool me = line.From == net.Uid;
                var speech = Ui.Rect(body, "Line");
                Ui.VStack(speech, 2, 0, me ? TextAnchor.UpperRight : TextAnchor.UpperLeft);
                // The header puts the sender, or You, before a smaller faint age string from Ago.
                Ui.Size(Gui.Text(speech, (me ? "You" : line.FromName) + "  <size=20><color=" + UiTheme.Html(GuiPro.InkFaint) + ">" + Ago(net, line.AtUnixMs) + "</color></size>", 24, GuiPro.InkSoft, me ? TextAlignmentOptions.Right : TextAlignmentOptions.Left, false, false), 700, 30);
                var bubble = Ui.Panel(speech, me ? new Color(0.78f, 0.9f, 1f) : new Color(1f, 0.97f, 0.88f), 18, "Bubble").rectTransform;
                var liner = Gui.Text(bubble, line.Text, 28, GuiPro.Ink, TextAlignmentOptions.Left, false, false);
                Ui.Fill(liner.rectTransform, 14);
                // The bubble is as wide as its words, up to 660.
                var w = Mathf.Min(660f, liner.GetPreferredValues(line.Text, 640f, 0f).x + 34f);
                // The height is measured at the width the text really gets, w minus the 14 inset
                // on each side, plus 26. A 234 wide bubble wraps its text at 206.
                var h = liner.GetPreferredValues(line.Text, w - 28f, 0f).y + 26f;
                Ui.Size(bubble, w, h);
                // The line's container grows to the height of its header and bubble, so lines do
                // not overlap in the scroller.
                Ui.FitContent(speech, false, true);
            }
            // Layout is forced first so the scroller knows its new content height; otherwise the
            // position below would apply to the old size.
            Canvas.ForceUpdateCanvases();
            var pane = chatList.GetComponentInChildren<ScrollRect>();
            if (pane != null)
            {
                // The chat opens at its newest line.
                pane.verticalNormalizedPosition = 0;
            }
        }

        private static string Ago(NetClient net, long at)
        {
            // The age is clamped at 0 so lines stamped ahead of the client clock read as just now.
            // Integer division rounds down, so 119 s gives 1 min, 7200 s gives 2 h and 90000 s
            // gives 1 d.
            var secs = System.Math.Max(0, (net.NowUnixMs - at) / 1000L);
            const long minute = 60;
            const long hour = 3600;
            const long day = 86400;
            if (secs >= minute)
            {
                if (secs >= hour)
                {
                    if (secs >= day)
                    {
                        return string.Format("{0} d ago", secs / day);
                    }
                    return string.Format("{0} h ago", secs / hour);
                }
                return string.Format("{0} min ago", secs / minute);
            }
            return "just now";
        }

        /// <summary>The wardrobe's targets: each hero, then one soldier for
        /// each look the pawns wear, leaving out folk and skeletons.</summary>
        private static List<WardrobeTarget> WardrobeTargets()
        {
            // The list is built once and kept in a static field, so later calls return the same
            // list and the same indexes used by wardrobeAt.
            if (wardrobeTargets != null)
            {
                return wardrobeTargets;
            }
            wardrobeTargets = new List<WardrobeTarget>();
            // The label name is taken by position k, which is also stored as Kind; FillWardrobe
            // uses Kind to pick the matching hero prefab.
            string[] heroNames = { "Knight", "Barbarian", "Ranger", "Mage" };
            for (int k = 0; k < Heroes.All.Length; k++)
            {
                wardrobeTargets.Add(new WardrobeTarget { Target = Skins.HeroTarget(Heroes.All[k]), Label = "Hero: " + heroNames[k], Kind = k });
            }
            // Each look is added at most once, and the first non-monster pawn wearing it names the
            // row.
            var looks = new HashSet<string>();
            foreach (var pawn in PawnTable.All)
            {
                var kit = SoldierLooks.For(pawn);
                // Monster pawns never mark a look as seen. A look that fails the spec check below
                // is still marked, so it is not tried again for a later pawn.
                if (kit != null && pawn.Type != PawnType.Monster && looks.Add(kit.Look))
                {
                    var spec = System.Array.Find(SoldierLooks.Looks, x => x.Name == kit.Look);
                    if (spec != null && !spec.Folk && !spec.Name.StartsWith("Skel"))
                    {
                        // Only soldier targets carry a Spec; hero targets leave it null, and
                        // FillWardrobe uses that to choose between the hero and soldier stages.
                        wardrobeTargets.Add(new WardrobeTarget { Target = Skins.SoldierTarget(kit.Look), Label = "Soldiers: " + pawn.Name + (spec.Mounted ? " (riders)" : ""), Spec = spec });
                    }
                }
            }
            return wardrobeTargets;
        }

        private void ShowWardrobe()
        {
            // Without a logged-in profile the login screen is shown instead.
            var mine = Net?.Mine;
            if (mine == null)
            {
                ShowLogin();
                return;
            }
            // The wallet request is sent as the page opens; until a count arrives, a negative
            // Adcoins value changes the wallet text and the buy button rules.
            Net.AskWallet();
            var popup = this.Popup(1500f);
            wardrobeBody = Ui.Rect(popup, "Wardrobe");
            Ui.Size(wardrobeBody, -1, 820);
            // Clearing wearing makes FillWardrobe reload the saved look. wardrobeAt is kept, so
            // the wardrobe reopens on the target last viewed.
            wearing = null;
            FillWardrobe();
        }

        /// <summary>Redraws the wardrobe if it is still open.</summary>
        private void RefreshWardrobe()
        {
            // When the body or detail is gone, the body reference is dropped, so later refreshes
            // stop here until the wardrobe is opened again.
            if (wardrobeBody == null || detail == null)
            {
                wardrobeBody = null;
                return;
            }
            FillWardrobe();
        }

        /// <summary>
        /// wardrobeAt must stay within the list; WardrobeGo is where it is set, and it wraps the
        /// value into range.
        /// </summary>
        private WardrobeTarget WardrobeNow { get => WardrobeTargets()[wardrobeAt]; }

        /// <summary>Steps to another target, wrapping round either end.</summary>
        private void WardrobeGo(int i)
        {
            var targets = WardrobeTargets();
            // The second modulo handles negative values, since C# % keeps the sign of the
            // dividend. With 10 targets, -1 becomes 9 and 10 becomes 0.
            wardrobeAt = ((i % targets.Count) + targets.Count) % targets.Count;
            // Unsaved edits on the previous target are dropped, and the next one starts from its
            // saved look.
            wearing = null;
            FillWardrobe();
        }

        /// <summary>The wardrobe page: the target chooser, the stage with the
        /// look on it, the Parts / Weapons / Sizes tabs, and the buy or wear
        /// actions below.</summary>
        private void FillWardrobe()
        {
            // The whole page is redrawn on every change, so all the control state lives in fields,
            // not in the widgets.
            Clear(wardrobeBody);
            var mine = Net?.Mine;
            if (mine == null)
            {
                return;
            }
            var target = WardrobeNow;
            // Edits survive redraws while the target stays the same, and the look is reloaded only
            // when the target changes or wearing was cleared.
            if (wearing == null || wearing.Target != target.Target)
            {
                // Start from the look saved for this target, or a bare one.
                var saved = mine.Skins.Find(s => s.Target == target.Target);
                if (saved == null)
                {
                    saved = new SkinRecord();
                    saved.Target = target.Target;
                }
                // Edits go to the record returned by Copy, not to the one found in mine.Skins,
                // until Wear saves them.
                wearing = saved.Copy();
            }
            var assets = StoryAssets.Load();
            var outfits = assets != null ? assets.outfits : null;
            Gui.TopLeft(Gui.Text(wardrobeBody, "Wardrobe", 44, GuiPro.Ink, TextAlignmentOptions.Center, false, false).rectTransform, 0, 0, 1396, 56);
            // A balance of 0 or more shows the count, -1 means there is no wallet, and any other
            // negative value shows a pending text.
            string wallet = Net.Adcoins >= 0 ? string.Format("{0:N0} adcoins", Net.Adcoins) : Net.Adcoins == -1 ? "no adcoin wallet" : "adcoins...";
            // The wallet part appears only for Student players, who are the ones shown prices and
            // the buy button.
            Gui.TopLeft(Gui.Text(wardrobeBody, "Dress your heroes and soldiers part by part; everyone sees them." + (Net.Student ? "  ·  " + wallet : ""), 22, GuiPro.InkSoft, TextAlignmentOptions.Center, false, false).rectTransform, 0, 56, 1396, 34);

            var who = Ui.Rect(wardrobeBody, "Who");
            Gui.TopLeft(who, 0, 100, 560, 70);
            Ui.HStack(who, 8, 0, TextAnchor.MiddleCenter);
            // Both arrows go through WardrobeGo, so stepping past either end wraps around.
            Gui.Button(who, "<", ButtonStyle.Secondary, () => WardrobeGo(wardrobeAt - 1), 64, 70);
            var whoLabel = Gui.Text(who, target.Label, 24, GuiPro.Ink, TextAlignmentOptions.Center, false, false);
            Ui.Size(whoLabel, 390, 64);
            whoLabel.enableAutoSizing = true;
            whoLabel.fontSizeMin = 14;
            whoLabel.fontSizeMax = 24;
            Gui.Button(who, ">", ButtonStyle.Secondary, () => WardrobeGo(wardrobeAt + 1), 64, 70);

            var stage = Ui.Panel(wardrobeBody, GuiPro.SandDark, 30, "Stage").rectTransform;
            Gui.TopLeft(stage, 0, 180, 560, 560);
            var model = Ui.Rect(stage, "Model").gameObject.AddComponent<RawImage>();
            Ui.Fill(model.rectTransform, 8);
            if (target.Spec == null)
            {
                // The hero prefab is found by Kind, guarded by the array length; with no prefab
                // the stage stays empty.
                var prefab = assets != null && assets.heroPrefabs != null && target.Kind < assets.heroPrefabs.Length ? assets.heroPrefabs[target.Kind] : null;
                if (prefab != null)
                {
                    HeroStage.Make(model, prefab, target.Kind, GuiPro.SandDark, 0, wearing);
                }
            }
            else
            {
                // The stored soldier design and the working look are merged under the soldier's
                // look id, so the stage shows unsaved edits.
                var design = PlayerSkins.Merge(LookStore.Get(LookDesign.SoldierId(target.Spec.Name)), wearing, LookDesign.SoldierId(target.Spec.Name));
                SoldierLooks.Kit kit = null;
                // The first pawn whose kit wears this look supplies the kit; kit stays null if
                // none does.
                foreach (var pawn in PawnTable.All)
                {
                    var pawnKit = SoldierLooks.For(pawn);
                    if (pawnKit != null && pawnKit.Look == target.Spec.Name)
                    {
                        kit = pawnKit;
                        break;
                    }
                }
                HeroStage.MakeSoldier(model, target.Spec, design, kit, GuiPro.SandDark);
            }

            var tabs = Ui.Rect(wardrobeBody, "Tabs");
            Gui.TopLeft(tabs, 600, 100, 796, 70);
            Ui.HStack(tabs, 10, 0, TextAnchor.MiddleLeft);
            string[] tabNames = { "Parts", "Weapons", "Sizes" };
            for (int q = 0; q < 3; q++)
            {
                // Copying q into tab gives each button's closure its own index rather than the
                // final loop value.
                int tab = q;
                Gui.Button(tabs, tabNames[q], wardrobeTab == q ? ButtonStyle.Primary : ButtonStyle.Secondary, () => { wardrobeTab = tab; FillWardrobe(); }, 64, 200);
            }
            var choices = Ui.Rect(wardrobeBody, "Choices");
            Gui.TopLeft(choices, 600, 180, 796, 470);
            Ui.VStack(choices, 4, 0, TextAnchor.UpperLeft);
            // Tab 0 shows parts and tab 1 shows weapons; any other value falls through to sizes.
            if (wardrobeTab == 0)
            {
                WardrobeParts(choices, outfits, mine);
            }
            else if (wardrobeTab == 1)
            {
                WardrobeWeapons(choices, assets != null ? assets.catalog : null, mine);
            }
            else
            {
                WardrobeSizes(choices);
            }

            var missing = Missing(mine);
            var actions = Ui.Rect(wardrobeBody, "Actions");
            Gui.TopLeft(actions, 600, 660, 796, 90);
            Ui.HStack(actions, 14, 0, TextAnchor.MiddleLeft);
            // A non-Student look with paid parts gets neither Buy nor Wear, only this note.
            if (missing.Count > 0 && !Net.Student)
            {
                Ui.Size(Gui.Text(actions, "This look has parts that aren't yours. Pick free parts to wear it.", 22, GuiPro.InkSoft, TextAlignmentOptions.Left, false, false), 780, 84);
                return;
            }
            if (missing.Count > 0)
            {
                // One part to buy at a time, the first missing one.
                string item = missing[0];
                int price = Skins.Price(item);
                var buy = Gui.Button(actions, string.Format("Buy {0} ({1})", Skins.ItemName(item), price), ButtonStyle.Go, () => Net.Buy(item), 84, 420);
                // The button is enabled when the balance is unknown (negative) or covers the
                // price. For example, a price of 300 with 250 adcoins disables it, and Why
                // explains the reason.
                buy.Interactable = Net.Adcoins < 0 || Net.Adcoins >= price;
                buy.Why = string.Format("needs {0} adcoins", price);
                // The sum covers every missing part. For example, parts priced 100 and 250 read as
                // 2 parts to buy, 350 adcoins in all; a single part reads then Wear it.
                int total = 0;
                foreach (var part in missing)
                {
                    total += Skins.Price(part);
                }
                Ui.Size(Gui.Text(actions, missing.Count > 1 ? string.Format("{0} parts to buy, {1} adcoins in all", missing.Count, total) : "then Wear it", 20, GuiPro.InkSoft, TextAlignmentOptions.Left, false, false), 340, 84);
                return;
            }
            // Wear is reached only when no paid part is missing.
            Gui.Button(actions, "Wear", ButtonStyle.Gold, () =>
            {
                Net.SaveSkin(wearing);
                Toast("Worn: everyone sees it in your rooms.");
            }, 84, 240);
            Gui.Button(actions, "Take off", ButtonStyle.Secondary, () =>
            {
                // The working look becomes a bare record for this target, and that bare record is
                // what gets saved.
                wearing = new SkinRecord { Target = target.Target };
                Net.SaveSkin(wearing);
            }, 84, 220);
            // The note comes from the saved records in mine.Skins, not from the working look.
            var worn = mine.Skins.Find(s => s.Target == target.Target);
            Ui.Size(Gui.Text(actions, worn != null ? "You wear a skin here." : "The game's own look.", 20, GuiPro.InkSoft, TextAlignmentOptions.Left, false, false), 300, 84);
        }

        /// <summary>The paying items the look wears that you do not own yet,
        /// each once.</summary>
        private List<string> Missing(PlayerProfile mine)
        {
            var items = new List<string>();
            // Slots are checked before hands, so the first item Buy offers is a clothing part
            // ahead of any weapon.
            foreach (var slot in wearing.Slots)
            {
                var item = Skins.ItemOfSlot(slot);
                // Slot values with no item are skipped, as are free and owned items and items
                // already listed, so each item appears once.
                if (item != null && !Skins.Free(item) && !mine.Owned.Contains(item) && !items.Contains(item))
                {
                    items.Add(item);
                }
            }
            // Both hands are checked in the same way, so the same weapon held twice is listed
            // once.
            foreach (var weapon in new[] { wearing.Right, wearing.Left })
            {
                var item = Skins.ItemOfWeapon(weapon);
                if (item != null && !Skins.Free(item) && !mine.Owned.Contains(item) && !items.Contains(item))
                {
                    items.Add(item);
                }
            }
            return items;
        }

        /// <summary>Whether an item is offered to you: free, owned, or you can buy.</summary>
        private bool Offered(string item, PlayerProfile mine)
        {
            // An item is offered when it is null, when there is no connection, to Student players
            // who can buy, when it is free, or when it is owned; other players see only free or
            // owned items.
            return item == null || Net == null || Net.Student || Skins.Free(item) || mine.Owned.Contains(item);
        }

        private List<string> Offered(List<string> models, PlayerProfile mine)
        {
            // Weapon models are filtered by the item each model belongs to.
            return models.FindAll(m => Offered(Skins.ItemOfWeapon(m), mine));
        }

        /// <summary>The coloured note after an item's name: free, yours, its
        /// price, or not yours.</summary>
        private string PriceTag(string item, PlayerProfile mine)
        {
            // Own and None choices have no item, so they get no tag.
            if (item == null)
            {
                return "";
            }
            if (Skins.Free(item))
            {
                return "  <color=#2E9E52>free</color>";
            }
            if (mine.Owned.Contains(item))
            {
                return "  <color=#2E9E52>yours</color>";
            }
            // Only Student players see a price; others see not yours for items they cannot buy.
            if (Net.Student)
            {
                return string.Format("  <color=#B86A00>{0} adcoins</color>", Skins.Price(item));
            }
            return "  <color=#908575>not yours</color>";
        }

        /// <summary>A row per outfit slot: step through its offered parts
        /// (own, none where the slot allows it, then the catalogue), and a
        /// tint to step through with its swatch.</summary>
        private void WardrobeParts(RectTransform list, OutfitLibrary outfits, PlayerProfile mine)
        {
            for (int s = 0; s < Skins.SlotCount; s++)
            {
                var slot = s;
                // null stands for Own, the character's own look, and always comes first.
                var choices = new List<string> { null };
                if (!OutfitLibrary.Required((OutfitSlot)slot))
                {
                    // The empty string stands for None and is offered only in slots that are not
                    // required.
                    choices.Add("");
                }
                if (outfits != null)
                {
                    foreach (var group in outfits.InSlot((OutfitSlot)slot))
                    {
                        // Parts from the Custom pack are never listed, and neither are parts this
                        // player is not offered.
                        if (group.pack != "Custom" && Offered(Skins.ItemOfSlot(group.id), mine))
                        {
                            choices.Add(group.id);
                        }
                    }
                }
                // If the current part is not in the list, IndexOf gives -1, which is raised to 0,
                // so next then moves to index 1.
                var at = Mathf.Max(0, choices.IndexOf(wearing.Slots[slot]));
                var current = wearing.Slots[slot];
                var name = current == null ? "Own" : current == "" ? "None" : outfits?.Get(current)?.Label ?? "?";
                // Next and back wrap around. For example, with 4 choices and at 3, next picks
                // index 0, and with at 0, back picks index 3.
                var row = WardrobeRow(list, Skins.SlotNames[slot], name + PriceTag(Skins.ItemOfSlot(current), mine),
                    () => { wearing.Slots[slot] = choices[(at + 1) % choices.Count]; FillWardrobe(); },
                    () => { wearing.Slots[slot] = choices[(at - 1 + choices.Count) % choices.Count]; FillWardrobe(); });
                // An unknown tint counts as the first, and the Tint button only steps forward,
                // wrapping to the start.
                var tint = Mathf.Max(0, System.Array.IndexOf(WardrobeTints, wearing.Tints[slot]));
                Gui.Button(row, "Tint", ButtonStyle.Secondary, () => { wearing.Tints[slot] = WardrobeTints[(tint + 1) % WardrobeTints.Length]; FillWardrobe(); }, 44, 80);
                Ui.Size(Ui.Panel(row, PlayerSkins.Colour(wearing.Tints[slot]), 8, "Swatch").rectTransform, 40, 40);
            }
        }

        /// <summary>A labelled stepper row: back, the current value, next.</summary>
        private RectTransform WardrobeRow(RectTransform list, string label, string value, System.Action next, System.Action prev)
        {
            var row = Ui.Rect(list, label);
            Ui.HStack(row, 6, 0, TextAnchor.MiddleLeft);
            // The width is left at -1 and the height fixed at 48, so every stepper row has the
            // same height in the Choices stack.
            Ui.Size(row, -1, 48);
            Ui.Size(Gui.Text(row, label, 20, GuiPro.InkSoft, TextAlignmentOptions.Left, false, false), 140, 48);
            Gui.Button(row, "<", ButtonStyle.Secondary, prev, 44, 56);
            var valueText = Gui.Text(row, value, 20, GuiPro.Ink, TextAlignmentOptions.Center, false, false);
            // The value box auto-sizes from 20 down to 12, so long part names fit its 380 width.
            Ui.Size(valueText, 380, 48);
            valueText.enableAutoSizing = true;
            valueText.fontSizeMin = 12;
            valueText.fontSizeMax = 20;
            Gui.Button(row, ">", ButtonStyle.Secondary, next, 44, 56);
            return row;
        }

        /// <summary>Per hand: the kind of weapon it holds, the weapon (own, none,
        /// then the offered ones of that kind) and its size.</summary>
        private void WardrobeWeapons(RectTransform list, PropLibrary catalog, PlayerProfile mine)
        {
            for (int h = 0; h < 2; h++)
            {
                // hand is copied so the lambdas below keep this hand's index.
                var hand = h;
                var current = hand == 0 ? wearing.Right : wearing.Left;
                // A weapon in the hand sets the kind, so a saved look opens on its own kind.
                if (!string.IsNullOrEmpty(current))
                {
                    wardrobeHand[hand] = WeaponSort.IndexOf(current);
                }
                // The player's own sculpted weapons are nobody else's to wear, so they stay out.
                System.Func<int, List<string>> weapons = k =>
                {
                    // null (own) and empty (none) always take indexes 0 and 1, ahead of the
                    // offered weapons of kind k.
                    var all = new List<string> { null, "" };
                    all.AddRange(Offered(WeaponSort.Of(catalog, k, false), mine));
                    return all;
                };
                System.Action<string> hold = v =>
                {
                    if (hand == 0) wearing.Right = v; else wearing.Left = v;
                    FillWardrobe();
                };
                // Another kind puts its first weapon in the hand, or none when it has none.
                System.Action<int> kindStep = step =>
                {
                    wardrobeHand[hand] = (wardrobeHand[hand] + step + WeaponSort.Kinds.Length) % WeaponSort.Kinds.Length;
                    var next = weapons(wardrobeHand[hand]);
                    // Index 2 is the first real weapon of the new kind; a kind with none puts an
                    // empty hand.
                    hold(next.Count > 2 ? next[2] : "");
                };
                var choices = weapons(wardrobeHand[hand]);
                // A current weapon that is not listed counts as index 0, like the parts rows.
                var at = Mathf.Max(0, choices.IndexOf(current));
                WardrobeRow(list, hand == 0 ? "Right hand" : "Left hand", WeaponSort.Kinds[wardrobeHand[hand]].kind, () => kindStep(1), () => kindStep(-1));
                WardrobeRow(list, "Weapon", WeaponSort.Name(current) + PriceTag(Skins.ItemOfWeapon(current), mine),
                    () => hold(choices[(at + 1) % choices.Count]),
                    () => hold(choices[(at - 1 + choices.Count) % choices.Count]));
                if (hand == 0)
                {
                    // Each hand gets its own size row, stepped by WardrobeSize like the body
                    // sizes.
                    WardrobeSize(list, "Size", () => wearing.RightSize, v => wearing.RightSize = v);
                }
                else
                {
                    WardrobeSize(list, "Size", () => wearing.LeftSize, v => wearing.LeftSize = v);
                }
            }
        }

        /// <summary>The body's proportions.</summary>
        private void WardrobeSizes(RectTransform list)
        {
            // Each size row stores a getter and a setter, so one stepper serves all eight fields
            // of wearing.
            WardrobeSize(list, "Height", () => wearing.Height, v => wearing.Height = v);
            WardrobeSize(list, "Width", () => wearing.Width, v => wearing.Width = v);
            WardrobeSize(list, "Head", () => wearing.Head, v => wearing.Head = v);
            WardrobeSize(list, "Body", () => wearing.Body, v => wearing.Body = v);
            WardrobeSize(list, "Arms", () => wearing.Arms, v => wearing.Arms = v);
            WardrobeSize(list, "Hands", () => wearing.Hands, v => wearing.Hands = v);
            WardrobeSize(list, "Legs", () => wearing.Legs, v => wearing.Legs = v);
            WardrobeSize(list, "Feet", () => wearing.Feet, v => wearing.Feet = v);
        }

        /// <summary>One size in percent, stepped by 5 within what a skin may have.</summary>
        private void WardrobeSize(RectTransform list, string label, System.Func<int> get, System.Action<int> set)
        {
            // Values step by 5 and are clamped, so pressing next at MaxSize keeps MaxSize; a value
            // that is not a multiple of 5 moves off its grid only when it reaches a bound.
            WardrobeRow(list, label, get() + "%",
                () => { set(Mathf.Min(Skins.MaxSize, get() + 5)); FillWardrobe(); },
                () => { set(Mathf.Max(Skins.MinSize, get() - 5)); FillWardrobe(); });
        }

        /// <summary>The art for a weapon id: the named ones, bows for the
        /// 33xx ids, a staff for the rest.</summary>
        public static string WeaponIcon(int id)
        {
            switch (id)
            {
                case 3101:
                case 3105:
                case 3206:
                    return "FA_WP_Main_Axe_001_WoodGray";
                case 3102:
                    return "FA_WP_Main_Axe_002_WoodGray";
                case 3103:
                case 3203:
                    return "FA_WP_Main_Spear_004_WoodBlue";
                case 3104:
                    return "FA_WP_Main_Blunt_004_Gray";
                case 3204:
                    return "FA_WP_Main_Blunt_008_Gray";
                case 3106:
                    return "FA_WP_Main_Sword_004_BrownWhite";
                case 3201:
                    return "FA_WP_Main_Sword_001_Silver";
                case 3202:
                case 3205:
                    return "FA_WP_Main_Sword_002_GoldSilver";
                default:
                    // Integer division picks out the 33xx range: 3307 gives 33 and shows a bow,
                    // while an unlisted 3107 gives 31 and shows a staff.
                    return id / 100 == 33 ? "FA_WP_Main_Bow_001_WoodGreen" : "FA_WP_Main_Staff_001_Wood";
            }
        }

        /// <summary>A tier's name in bold, in its colour darkened to read on paper.</summary>
        public static string WeaponTierWord(int tier)
        {
            // The tier indexes both the colour and the name arrays. The colour is blended 40
            // percent toward black so it stays readable on the light background.
            return "<b><color=" + UiTheme.Html(Color.Lerp(Hex(Exclusives.TierColour[tier]), Color.black, 0.4f)) + ">" + Exclusives.TierName[tier] + "</color></b>";
        }

        private static Color Hex(string html)
        {
            Color colour;
            ColorUtility.TryParseHtmlString(html, out colour);
            return colour;
        }

        private void ShowWeapons(int page = 0)
        {
            var mine = Net?.Mine;
            if (mine == null)
            {
                ShowLogin();
                return;
            }
            // The page is stored before filling, so FillWeapons and RefreshWeapons use the
            // requested page.
            weaponPage = page;
            var popup = this.Popup(1180f);
            weaponBody = Ui.Rect(popup, "Weapons");
            Ui.VStack(weaponBody, 10, 0, TextAnchor.UpperLeft);
            FillWeapons();
        }

        private void RefreshWeapons()
        {
            // Same rule as RefreshWardrobe: if the body or detail is gone, the body reference is
            // dropped and nothing is redrawn.
            if (weaponBody == null || detail == null)
            {
                weaponBody = null;
                return;
            }
            FillWeapons();
        }
    }
}
