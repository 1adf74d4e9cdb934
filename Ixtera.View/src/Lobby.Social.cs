/*
 * Builds the lobby's social layer: the fragment choice popup, the chat, friends and leaderboard
 * buttons with their count badges, timed toasts, party invitation cards, match result popups and
 * the friends drawer. UpdateSocial runs each frame and moves what Net has queued (notices,
 * invites, results and room-ended text) into the UI one at a time. RefreshSocial recounts the
 * badges and rebuilds whichever drawer is open. The shared drawerKind is 0 for none, 1 for friends
 * and 2 for chat; OpenDrawer builds each drawer fresh, and CloseDrawer tears it down and drops the
 * references that FriendsBody and Search check before use.
 */
using System;
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ixtera.View
{
    public sealed partial class Lobby : MonoBehaviour
    {
        // ---- pick your fragment ----
        void ShowChoice()
        {
            // Lists every portrait under Heroes and every reward weapon under Exclusive weapons. A
            // press claims that item and closes the page.
            var card = Popup(980);
            Ui.Size(Gui.Text(card, "Pick your fragment", 44, GuiPro.Ink,
                TextAlignmentOptions.Center), -1, 60, -1);
            // With no net client or no player state, the count shown is 0.
            int need = Net?.Mine?.Choices ?? 0;
            Ui.Size(Gui.Text(card, need + " to pick. A hero's fragments repair their portrait; a weapon's, that soldier's exclusive weapon.",
                24, GuiPro.InkSoft, TextAlignmentOptions.Center), -1, -1, -1);

            Ui.Size(Gui.Text(card, "Heroes", 30, GuiPro.Orange, TextAlignmentOptions.Left), -1, 42, -1);
            var heroes = ChoiceGrid(card, 4);
            // Kind 0 marks a hero portrait and kind 1 below marks a weapon; ClaimChoice receives
            // that kind together with the id.
            foreach (var p in HeroKit.Portraits) ChoiceButton(heroes, p.Name, 0, p.Id);

            Ui.Size(Gui.Text(card, "Exclusive weapons", 30, GuiPro.Orange, TextAlignmentOptions.Left), -1, 42, -1);
            var weapons = ChoiceGrid(card, 6);
            foreach (int id in Rewards.Weapons)
                ChoiceButton(weapons, PawnTable.Get(id)?.Name ?? id.ToString(), 1, id);

        }

        /// <summary>
        /// Fits the columns into a fixed 870-wide row with 10 between cells. The integer cell width
        /// is (870 - 30) / 4 = 210 for four columns and 820 / 6 = 136 for six.
        /// </summary>
        static RectTransform ChoiceGrid(RectTransform card, int columns)
        {
            var grid = Ui.Rect(card, "Choices");
            const int w = 870;
            var g = grid.gameObject.AddComponent<GridLayoutGroup>();
            g.cellSize = new Vector2((w - (columns - 1) * 10) / columns, 62);
            g.spacing = new Vector2(10, 10);
            g.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            g.constraintCount = columns;
            g.childAlignment = TextAnchor.UpperCenter;
            return grid;
        }

        void ChoiceButton(RectTransform grid, string label, byte kind, int id)
        {
            // Heroes get the primary style and weapons the secondary one.
            var b = Gui.Button(grid, label, kind == 0 ? ButtonStyle.Primary : ButtonStyle.Secondary,
                () =>
                {
                    Net?.ClaimChoice(kind, id);
                    CloseDetail();
                }, 62);
            // Long names shrink to between 14 and 24 points so they fit the cell.
            var tx = b.GetComponentInChildren<TextMeshProUGUI>();
            if (tx != null)
            {
                tx.enableAutoSizing = true;
                tx.fontSizeMin = 14;
                tx.fontSizeMax = 24;
            }
        }

        /// <summary>
        /// True while a drawer or an invitation card is up.
        /// </summary>
        bool SocialOpen => drawerKind != 0 || inviteCard != null;

        void SocialButtons()
        {
            // Chat at the bottom left; friends and the leaderboard at the bottom right.
            var chat = Gui.Spawn("Button_02_OffWhite", page);
            Gui.SetText(chat, "");
            Ui.At(chat, new Vector2(0, 0), new Vector2(0, 0), new Vector2(32, 32), new Vector2(120, 110));
            var chatIcon = Gui.Picture(chat, "chat", 64);
            Ui.At(chatIcon.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0, 4), new Vector2(64, 64));
            chatIcon.color = GuiPro.InkWarm;
            // Pressing chat while the chat drawer is open closes it; otherwise it opens chat on
            // chatWith.
            Gui.Pressable(chat, () =>
            {
                if (drawerKind == 2) CloseDrawer(); else OpenChat(chatWith);
            });
            chatBadge = Badge(chat);

            var friends = IconButton("Button_02_Blue", "friend", "Friends", new Vector2(-32, 32));
            // Friends toggles the same way with drawer kind 1, always opening on the Friends tab.
            Gui.Pressable(friends, () =>
            {
                if (drawerKind == 1) CloseDrawer(); else OpenFriends(FriendsTab.Friends);
            });
            friendsBadge = Badge(friends);

            // The leaderboard sits beside the friends button and has no badge.
            Gui.Pressable(IconButton("Button_02_Yellow", "trophy_1", "Leaderboard", new Vector2(-178, 32)),
                ShowLeaderboard);
        }

        /// <summary>
        /// Each chip is anchored to the bottom-right corner at the given offset, with the icon
        /// raised above a caption that shrinks from 18 down to 12 points.
        /// </summary>
        RectTransform IconButton(string prefab, string icon, string caption, Vector2 at)
        {
            var chip = Gui.Spawn(prefab, page);
            Gui.SetText(chip, "");
            Ui.At(chip, new Vector2(1, 0), new Vector2(1, 0), at, new Vector2(130, 120));
            var img = Gui.Picture(chip, icon, 62);
            Ui.At(img.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, 14), new Vector2(62, 62));
            img.color = Color.white;
            var label = Gui.Text(chip, caption, 18, Color.white, TextAlignmentOptions.Center, false, true);
            Ui.At(label.rectTransform, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 24),
                new Vector2(126, 26));
            label.enableAutoSizing = true; label.fontSizeMin = 12; label.fontSizeMax = 18;
            return chip;
        }

        /// <summary>
        /// A red plate straddling the button's top-right corner, hidden until SetBadge gives it a
        /// count.
        /// </summary>
        static RectTransform Badge(RectTransform on)
        {
            var plate = Ui.Panel(on, new Color(0.9f, 0.2f, 0.2f), 20, "Badge").rectTransform;
            Ui.At(plate, new Vector2(1, 1), new Vector2(0.5f, 0.5f), new Vector2(-10, -10),
                new Vector2(44, 44));
            Ui.Fill(Gui.Text(plate, "", 26, Color.white, TextAlignmentOptions.Center, true, true).rectTransform);
            plate.gameObject.SetActive(false);
            return plate;
        }

        static void SetBadge(RectTransform badge, int n)
        {
            if (badge == null) return;
            // Zero or less hides the badge. Counts above nine read 9+, so 12 shows as 9+.
            badge.gameObject.SetActive(n > 0);
            var t = badge.GetComponentInChildren<TextMeshProUGUI>();
            if (t != null) t.text = n > 9 ? "9+" : n.ToString();
        }

        void UpdateSocial()
        {
            var net = Net; if (net == null) return;
            // Notices queue up, so two arriving back to back are both seen rather
            // than the second one overwriting the first.
            if (net.LobbyNotices.Count > 0 && Time.unscaledTime >= toastUntil - 2.2f)
                Toast(net.LobbyNotices.Dequeue());
            // Expired toasts are removed here. Each toast lives 3.2 seconds, and the 2.2-second
            // margin above lets the next notice replace it after one second: a toast at 10.0 sets
            // toastUntil to 13.2, and the next can show at 11.0.
            if (toast != null && Time.unscaledTime >= toastUntil)
            { Destroy(toast.gameObject); toast = null; }

            // Only one invitation card shows at a time, always the first in Invites; another can
            // appear only once this card is gone.
            if (inviteCard == null && net.Invites.Count > 0) ShowInvite(net.Invites[0]);

            // A waiting match result, or word that the room ended, is shown once no page is up.
            if (NetClient.Results.Count > 0 && detail == null)
            { var r = NetClient.Results[0]; NetClient.Results.RemoveAt(0); NetClient.RoomEndedText = null; ShowResult(r); }
            else if (!string.IsNullOrEmpty(NetClient.RoomEndedText) && detail == null)
            {
                // The text is cleared as it is shown, so this popup appears once. A waiting match
                // result takes precedence and clears this text along with it.
                string reason = NetClient.RoomEndedText;
                NetClient.RoomEndedText = null;
                var card = Popup(860);
                Ui.Size(Gui.Text(card, "The match is over", 44, GuiPro.Ink, TextAlignmentOptions.Center), -1, 60, -1);
                Ui.Size(Gui.Text(card, reason, 30, GuiPro.InkWarm, TextAlignmentOptions.Center), -1, -1, -1);
                Gui.Button(card, "OK", ButtonStyle.Go, CloseDetail, 96, 240);
            }

            // The chat field is focused again on the frame after refocusChat is set.
            if (refocusChat && chatField != null) { refocusChat = false; chatField.ActivateInputField(); }
            // Escape closes a drawer only when no detail page sits over it.
            if (drawerKind != 0 && detail == null && Input.GetKeyDown(KeyCode.Escape)) CloseDrawer();
        }

        void Toast(string text)
        {
            // A new toast replaces any toast still showing.
            if (toast != null) Destroy(toast.gameObject);
            toast = Ui.Panel(root, new Color(0.08f, 0.12f, 0.2f, 0.9f), 24, "Toast").rectTransform;
            Ui.At(toast, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -276), new Vector2(980, 76));
            var label = Gui.Text(toast, text, 28, Color.white, TextAlignmentOptions.Center);
            Ui.Fill(label.rectTransform, 12);
            label.enableAutoSizing = true; label.fontSizeMin = 18; label.fontSizeMax = 28;
            Tween.PopIn(toast, 0.38f, 0f, 0.82f);
            // Unscaled time keeps the toast timer running even when the game's time scale changes.
            toastUntil = Time.unscaledTime + 3.2f;
        }

        // A party invitation does not put a page up behind it (there may be several
        // at a time) but it waits in a corner until it is answered.
        void ShowInvite((int uid, string name) invite)
        {
            // The card is anchored to the top-right corner of root, not to a popup page, and
            // slides in from 300 to its right.
            inviteCard = Gui.Card(root, 620, "Popup_Box_02_DecoLine_Basic", 40, 32);
            Ui.At(inviteCard, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-30, -150), new Vector2(620, 0));
            Ui.Size(Gui.Text(inviteCard, "Party invitation", 34, GuiPro.Ink, TextAlignmentOptions.Center), -1, 46, -1);
            Ui.Size(Gui.Text(inviteCard, invite.name + " asks you into their party. You will go into their match servers with them, as one team.",
                26, GuiPro.InkWarm, TextAlignmentOptions.Center), -1, -1, -1);
            var row = Ui.Rect(inviteCard, "Row"); Ui.HStack(row, 16, alignment: TextAnchor.MiddleCenter);
            Ui.Size(row, -1, 90, -1);
            // Both buttons answer with the inviter's uid.
            Gui.Button(row, "Join", ButtonStyle.Go, () => AnswerInvite(invite.uid, true), 84, 200);
            Gui.Button(row, "No thanks", ButtonStyle.Secondary, () => AnswerInvite(invite.uid, false), 84, 220);
            Tween.SlideIn(inviteCard, new Vector2(300, 0), 0.35f, 0f);
        }

        /// <summary>
        /// Sends the answer and drops the card. UpdateSocial then shows the next invitation if
        /// Invites still holds one.
        /// </summary>
        void AnswerInvite(int leader, bool yes)
        {
            Net?.AnswerParty(leader, yes);
            if (inviteCard != null) Destroy(inviteCard.gameObject);
            inviteCard = null;
        }

        void RefreshSocial()
        {
            var net = Net;
            // Friend requests and party invitations both count toward the friends badge.
            int n = (net?.Lobby?.Requests.Count ?? 0) + (net != null ? net.Invites.Count : 0);
            SetBadge(friendsBadge, n);
            // While chat is open, every message counts as seen, so its badge stays at 0. Math.Max
            // keeps the count from going negative if Chats drops below seenChats.
            if (drawerKind == 2 && net != null) seenChats = net.Chats.Count;
            SetBadge(chatBadge, net != null ? Math.Max(0, net.Chats.Count - seenChats) : 0);
            // The open drawer is rebuilt with the latest data.
            if (drawerKind == 1) FriendsBody();
            if (drawerKind == 2) ChatBody();
        }

        // The panel skin, over the dim.
        RectTransform OpenDrawer(int kind, bool right, string title)
        {
            // Any drawer already open is closed first, so at most one exists.
            CloseDrawer();
            drawerKind = kind;
            // A full-screen dim at 35% black catches presses outside the panel and closes the
            // drawer.
            drawer = Ui.Rect(root, "Drawer"); Ui.Fill(drawer);
            drawer.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.35f);
            Gui.Pressable(drawer, CloseDrawer);
            const int w = 720;
            float width = kind == 2 ? 820 : w;   // chat wants room for its two columns
            var panel = Ui.Rect(drawer, "Panel");
            // The panel sits 24 in from the left or right edge and is 1020 tall.
            Ui.At(panel, new Vector2(right ? 1 : 0, 0.5f), new Vector2(right ? 1 : 0, 0.5f),
                new Vector2(right ? -24 : 24, 0), new Vector2(width, 1020));
            panel.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0); // the frame owns the card
            Ui.Fill(Gui.Spawn("Popup_Box_02_DecoLine_Basic", panel));
            var head = Gui.Spawn("Title_01_NoDeco_LightBrown", panel);
            Ui.At(head, new Vector2(0.5f, 1), new Vector2(0.5f, 0.5f), new Vector2(0, -8),
                new Vector2(460 * 1f, 92));
            // The outline font is used when the theme provides one; the heading is white at 42
            // points either way.
            var heading = Gui.SetText(head, title);
            if (heading != null && Gui.Pro != null && Gui.Pro.wordsOutline != null)
                heading.font = Gui.Pro.wordsOutline;
            if (heading != null) { heading.color = Color.white; heading.fontSize = 42; }
            CloseButton(panel, CloseDrawer);
            // Slides in 260 from the side it is anchored to.
            Tween.SlideIn(panel, new Vector2(right ? 260 : -260, 0), 0.28f, 0f);
            return panel;
        }

        void CloseDrawer()
        {
            // Destroying the dim takes the panel and all its children with it. The fields are then
            // cleared, so later calls see no drawer.
            if (drawer != null) Destroy(drawer.gameObject);
            drawer = drawerBody = chatList = chatChannels = null;
            uidField = chatField = null;
            drawerKind = 0;
        }

        // A scroll viewport whose content grows to fit.
        static RectTransform Scroller(RectTransform area, float spacing = 12)
        {
            var view = Ui.Rect(area, "View"); Ui.Fill(view);
            // The mask clips the content to the viewport, and the clear Image gives the viewport a
            // raycast target, so drags on it scroll the list.
            view.gameObject.AddComponent<RectMask2D>();
            view.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0);
            var content = Ui.Rect(view, "Content");
            // Content is pinned to the top and stretched across. Its height grows with the
            // vertical stack, and clamped movement stops scrolling at either end.
            content.anchorMin = new Vector2(0, 1); content.anchorMax = new Vector2(1, 1);
            content.pivot = new Vector2(0.5f, 1); content.anchoredPosition = Vector2.zero;
            content.sizeDelta = Vector2.zero;
            Ui.VStack(content, spacing);
            Ui.FitContent(content, false, true);
            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.content = content; scroll.viewport = view;
            scroll.horizontal = false; scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 50;
            return content;
        }

        // ---- friends drawer ----
        void OpenFriends(FriendsTab tab)
        {
            // Every tab switch reopens the whole drawer through this method, so the tab buttons
            // below rebuild everything.
            var panel = OpenDrawer(1, right: true, "Friends");
            friendsTab = tab;
            var net = Net;

            var uid = Gui.Text(panel, net != null && net.Uid > 0
                ? "Your UID: <color=" + UiTheme.Html(GuiPro.Orange) + ">" + net.Uid + "</color>  ·  give it to a friend to be found"
                : "Log in to find friends", 26, GuiPro.InkSoft, TextAlignmentOptions.Center);
            Gui.TopLeft(uid.rectTransform, 30, 70, 540, 40);
            uid.enableAutoSizing = true; uid.fontSizeMin = 16; uid.fontSizeMax = 26;
            // Copy without needing to read digits: the tap that matters is giving it out.
            if (net != null && net.Uid > 0) CopyUid(panel, net.Uid, 580, 70);

            // Three tabs across the top.
            var tabs = Ui.Rect(panel, "Tabs"); Gui.TopLeft(tabs, 30, 116, 660, 80);
            Ui.HStack(tabs, 12, alignment: TextAnchor.MiddleCenter);
            int asking = net?.Lobby != null ? net.Lobby.Requests.Count : 0;
            foreach (var (label, t) in new[] { ("Friends", FriendsTab.Friends),
                ("Requests" + (asking > 0 ? " (" + asking + ")" : ""), FriendsTab.Requests),
                ("Add", FriendsTab.Add) })
            {
                // A copy is taken on each pass so that each button's lambda keeps its own tab.
                var which = t;
                Gui.Button(tabs, label, which == tab ? ButtonStyle.Primary : ButtonStyle.Secondary,
                    () => OpenFriends(which), 72, 210);
            }

            // A body rect under the tabs, which FriendsBody fills and can rebuild on its own.
            drawerBody = Ui.Rect(panel, "Body"); Gui.TopLeft(drawerBody, 30, 210, 660, 780);
            if (tab == FriendsTab.Add)
            {
                var heading = Gui.Text(drawerBody, "Find a friend by their UID", 30, GuiPro.Ink,
                    TextAlignmentOptions.Left);
                Gui.TopLeft(heading.rectTransform, 0, 0, 660, 44);
                var search = Ui.Rect(drawerBody, "Search"); Gui.TopLeft(search, 0, 52, 660, 84);
                Ui.HStack(search, 12, alignment: TextAnchor.MiddleLeft);
                // IntegerNumber content limits the field to digits, and submitting runs the same
                // search as the button.
                uidField = Gui.Field(search, "UID (7 digits)");
                uidField.onSubmit.AddListener(_ => Search());
                uidField.contentType = InputField.ContentType.IntegerNumber;
                Ui.Size(uidField, 440, 78, -1);
                Gui.Button(search, "Search", ButtonStyle.Primary, Search, 78, 200);
                // An empty Result rect that FriendsBody finds by name and fills with the search
                // outcome.
                Gui.TopLeft(Ui.Rect(drawerBody, "Result"), 0, 160, 660, 600);
            }
            FriendsBody();
        }

        void Search()
        {
            if (uidField == null || Net == null) return;
            // Only a positive whole number is sent; anything else gets a toast instead.
            if (int.TryParse(uidField.text.Trim(), out int uid) && uid > 0) Net.FindFriend(uid);
            else Toast("Type a UID: seven digits");
        }

        void FriendsBody()
        {
            if (drawerBody == null) return;
            var net = Net; var lobby = net?.Lobby;

            // The Add tab rebuilds only its Result rect, so the search field and its text survive
            // refreshes.
            if (friendsTab == FriendsTab.Add)
            {
                var result = drawerBody.Find("Result") as RectTransform;
                if (result == null) return;
                Clear(result);
                // A negative FoundUid means there is no search answer yet, 0 means no one has that
                // UID, and any other value is the person found.
                if (net == null || net.FoundUid < 0) return;
                if (net.FoundUid == 0)
                { Gui.TopLeft(Gui.Text(result, "Nobody has that UID.", 28, GuiPro.InkSoft, TextAlignmentOptions.Left).rectTransform, 0, 0, 660, 44); return; }
                var row = PersonRow(result, net.FoundName, "UID " + net.FoundUid + "  ·  " +
                    (net.FoundOnline ? "online" : "offline"), net.FoundOnline);
                Gui.TopLeft(row, 0, 0, 660, 120);
                bool already = lobby != null && lobby.Friends.Exists(f => f.Uid == net.FoundUid);
                int uid = net.FoundUid;
                // Your own UID shows a note, an existing friend shows another note, and only
                // someone else gets the add button.
                if (uid == net.Uid) RowNote(row, "That's you");
                else if (already) RowNote(row, "Your friend");
                else RowButton(row, "Add friend", ButtonStyle.Go, () => net.AskFriend(uid), 14, 200);
                return;
            }

            // The other tabs rebuild the whole body as a fresh scroller.
            Clear(drawerBody);
            var list = Scroller(drawerBody);
            if (lobby == null)
            { Ui.Size(Gui.Text(list, "Log in to see your friends.", 28, GuiPro.InkSoft, TextAlignmentOptions.Left), -1, 50, -1); return; }

            if (friendsTab == FriendsTab.Requests)
            {
                if (lobby.Requests.Count == 0)
                    Ui.Size(Gui.Text(list, "Nobody is asking to be your friend just now.", 28, GuiPro.InkSoft, TextAlignmentOptions.Left), -1, 60, -1);
                foreach (var p in lobby.Requests)
                {
                    int uid = p.Uid;
                    var row = PersonRow(list, NameWithLevel(p.Name, p.Level), "UID " + p.Uid + "  ·  wants to be your friend", p.Online,
                        p.Avatar, p.BestTier, () => ShowProfile(uid));
                    Ui.Size(row, -1, 120, -1);
                    RowButton(row, "Accept", ButtonStyle.Go, () => net.AnswerFriend(uid, true), 144, 120);
                    RowButton(row, "Reject", ButtonStyle.Danger, () => net.AnswerFriend(uid, false), 14, 120);
                }
                return;
            }

            // My party, above the list.
            if (lobby.Party.Count > 0)
            {
                var bar = Ui.Panel(list, new Color(0.95f, 0.9f, 0.75f), 18, "Party").rectTransform;
                Ui.Size(bar, -1, 96, -1);
                var names = new List<string>();
                // The party leader is marked in the list of names.
                foreach (var m in lobby.Party) names.Add(m.Uid == lobby.PartyLeader ? m.Name + " (leader)" : m.Name);
                Gui.TopLeft(Gui.Text(bar, "Your party (" + lobby.Party.Count + "/5): " + string.Join(", ", names),
                    24, GuiPro.Ink, TextAlignmentOptions.Left).rectTransform, 18, 10, 440, 76);
                Gui.TopLeft((RectTransform)Gui.Button(bar, "Leave", ButtonStyle.Danger, () => net.LeaveParty(), 70, 140).transform,
                    486, 13, 140, 70);
            }

            if (lobby.Friends.Count == 0)
                Ui.Size(Gui.Text(list, "No friends yet. Share your UID, or add a friend by theirs (the Add tab).",
                    28, GuiPro.InkSoft, TextAlignmentOptions.Left), -1, 90, -1);
            var friends = new List<LobbyState.Person>(lobby.Friends);
            // List.Sort is not stable, so only online-before-offline is guaranteed, not the order
            // within each group.
            friends.Sort((a, b) => b.Online.CompareTo(a.Online));   // online first
            // Invitations may come from someone with no party or from the party's leader.
            bool leads = lobby.Party.Count == 0 || lobby.PartyLeader == net.Uid;
            foreach (var p in friends)
            {
                int uid = p.Uid;
                // Room below 0 means the lobby, 0 means the shared world, and above 0 means a
                // match named by its mode.
                string where = !p.Online ? "offline"
                    : p.Room < 0 ? "in the Lobby"
                    : p.Room == 0 ? "in the shared world"
                    : "in a " + MatchModes.Name(p.RoomMode);
                var row = PersonRow(list, NameWithLevel(p.Name, p.Level), "UID " + p.Uid + "  ·  " + where, p.Online,
                    p.Avatar, p.BestTier, () => ShowProfile(uid));
                Ui.Size(row, -1, 120, -1);
                RowButton(row, "Chat", ButtonStyle.Primary, () => OpenChat(uid), 196, 100);
                bool inParty = lobby.Party.Exists(m => m.Uid == uid);
                var inviteBtn = RowButton(row, inParty ? "In party" : "Invite", ButtonStyle.Go,
                    () => net.InviteToParty(uid), 78, 110);
                // The invite button works only for an online friend outside the party, and only
                // when leads holds. Why is picked in this order: in party, then offline, then not
                // leader.
                inviteBtn.Interactable = p.Online && !inParty && leads;
                inviteBtn.Why = inParty ? "in your party already" : !p.Online ? "offline" : "only the party's leader invites";
                RowButton(row, "X", ButtonStyle.Secondary, () => net.RemoveFriend(uid), 14, 56);
            }
        }
    }
}
