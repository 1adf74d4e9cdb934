using System;
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Ixtera.View {
    /// <summary>Opening screen: the game modes, and the manual for them.</summary>
    public sealed partial class Lobby : MonoBehaviour {
        /// <summary>
        /// The lobby on screen. Show does nothing while it is set, and every way out clears it
        /// before the object goes.
        /// </summary>
        static Lobby open;
        public static bool IsOpen => open != null;
        /// <summary>
        /// Set once a mode is played from here (Go): the World scene then starts without the
        /// lobby. BackToLobby clears it.
        /// </summary>
        public static bool Passed;
        const string PageKey = "lobby-page";

        NetClient Net => NetClient.Instance;

        RectTransform root, page, detail, drawer, drawerBody, toast, purse, inviteCard, chip;
        RectTransform partyRow, actionRow, servers, dots;
        RectTransform profileBody, portraitBody, weaponBody, wardrobeBody, musterBody, shopBody, boardBody;
        RectTransform chatList, chatChannels, chatBadge, friendsBadge;
        InputField profileName, uidField, chatField;
        int pageIndex, drawerKind, chatWith, seenChats, profileUid, portraitPage, weaponPage, wardrobeAt, wardrobeTab;
        float toastUntil, popupInner;
        string purseShows;
        bool choosingPicture, showCollection, refocusChat;
        FriendsTab friendsTab;
        Leaderboard boardShown;
        SkinRecord wearing;
        static List<WardrobeTarget> wardrobeTargets;
        NetClient.State shownStatus;

        /// <summary>Puts the lobby over the scene that is up, the World scene, once.</summary>
        public static void Show(UiTheme theme) {
            if (open != null) return;
            Ui.Theme = theme;
            open = new GameObject("Lobby").AddComponent<Lobby>();
        }

        /// <summary>
        /// From a world or a match back to this screen: out of any room, then the World scene
        /// again, which opens the lobby now that it is no longer passed.
        /// </summary>
        public static void BackToLobby() {
            NetClient.Instance?.LeaveRoom();
            Passed = false;
            SceneManager.LoadScene("World");
        }

        void Awake() {
            var canvas = Ui.Canvas("Lobby", 50);
            canvas.transform.SetParent(transform, false);
            root = (RectTransform)canvas.transform;
        }

        void Start() {
            // The card tapped last opens again.
            pageIndex = Mathf.Clamp(PlayerPrefs.GetInt(PageKey, 0), 0, Modes.Length - 1);
            // The lobby wants no room: one is entered from here only, by Play, Continue, Watch
            // or a new server.
            if (WorldSession.WantOnline) {
                NetClient.WantRoom = -1;
                NetClient.Open();
            }
            // A greyed button's reason shows in the lobby's toast until the world's HUD takes it.
            UiButton.ShowWhy = Toast;
            Build(true);
            if (Profile.LobbyTest != null) StartCoroutine(Shots());
        }

        void Update() {
            NetClient net = Net;
            // The server has put this client in a room and sent its world: the world takes over.
            if (net != null && net.RoomId >= 0 && WorldSession.Online) {
                Go();
                return;
            }
            if (net != null && (net.Changed != shownChanged || net.Status != shownStatus)) {
                shownChanged = net.Changed;
                shownStatus = net.Status;
                if (paged) {
                    Chip();
                    if (partyRow != null) PartySlots(net.Lobby);
                    if (actionRow != null) ActionButton(Modes[pageIndex], net.Lobby);
                    if (servers != null) ServerList(Modes[pageIndex], net.Lobby);
                }
                // The grid's cards count the servers, so the grid is made again.
                else Build(false);
                RefreshPurse();
                RefreshSocial();
                RefreshProfile();
                RefreshLeaderboard();
                RefreshPortraits();
                RefreshWeapons();
                RefreshWardrobe();
            }
            foreach ((TextMeshProUGUI text, LobbyState.Room room) in clocks) {
                string now = Clock(net, room);
                if (text != null && text.text != now) text.text = now;
            }
            UpdateSocial();
        }

        void OnDestroy() {
            if (open == this) open = null;
        }

        /// <summary>
        /// The page under everything else: the modes (one to a page, or the grid), the wallet,
        /// the account, chat and friends. Popups, the drawer and the toast stay above it.
        /// </summary>
        void Build(bool animate) {
            if (page != null) Destroy(page.gameObject);
            clocks.Clear();
            purse = chip = null;
            page = Ui.Rect(root, "Page");
            Ui.Fill(page, 0);
            page.SetSiblingIndex(0);
            page.gameObject.AddComponent<Image>().color = new Color(0.12f, 0.15f, 0.2f, 1f);
            if (paged) Paged(animate);
            else Grid(animate);
            Purse();
            Chip();
            SocialButtons();
            Gui.Pressable(IconButton("Button_02_Blue", "helmet", "Wardrobe", new Vector2(-324, 32)), ShowWardrobe);
            RefreshSocial();
        }

        /// <summary>One mode to a page (true), or every mode's card at once.</summary>
        void SetView(bool paged) {
            this.paged = paged;
            Build(true);
        }

        /// <summary>The next or an earlier mode's page, round from the last to the first.</summary>
        void Turn(int step) {
            pageIndex = ((pageIndex + step) % Modes.Length + Modes.Length) % Modes.Length;
            Build(true);
        }

        /// <summary>Empties a holder: its children are hidden at once and destroyed at the frame's end.</summary>
        static void Clear(RectTransform holder) {
            foreach (Transform child in holder) {
                child.gameObject.SetActive(false);
                Destroy(child.gameObject);
            }
        }

        /// <summary>
        /// One mode's page: its island, what it is, the way to play it, its servers, the party
        /// that goes in with you, and a dot for each mode.
        /// </summary>
        void Paged(bool animate) {
            Mode m = Modes[pageIndex];
            LobbyState lobby = Net?.Lobby;
            // The page keeps clear of the wallet on the left and the servers on the right.
            float w = Mathf.Clamp(ScreenFit.CanvasWidth - 1000f, 480f, 900f);
            RectTransform card = Ui.Rect(page, m.name);
            Ui.At(card, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -40), new Vector2(w, 710));

            TextMeshProUGUI title = Gui.Text(card, m.name + "\n<size=30><color=" + UiTheme.Html(GuiPro.Cream) + ">"
                + m.length + "  ·  " + m.players + "</color></size>", 60, Color.white, TextAlignmentOptions.Center, false, true);
            Gui.TopLeft(title.rectTransform, 0, 0, w, 124);
            Gui.TopLeft((RectTransform)Gui.Button(card, "All modes", ButtonStyle.Secondary, () => SetView(false), 64, 160).transform, 0, 30, 160, 64);
            Gui.TopLeft((RectTransform)Gui.Button(card, "Rules", ButtonStyle.Secondary, () => OpenDetail(m), 64, 160).transform, w - 160, 30, 160, 64);

            RawImage island = Ui.Rect(card, "Island").gameObject.AddComponent<RawImage>();
            Gui.TopLeft(island.rectTransform, 0, 134, w, 400);
            ModeStage.Make(island, m.id);
            Gui.TopLeft((RectTransform)Gui.Button(card, "<", ButtonStyle.Round, () => Turn(-1), 120, 96).transform, -120, 274, 96, 120);
            Gui.TopLeft((RectTransform)Gui.Button(card, ">", ButtonStyle.Round, () => Turn(1), 120, 96).transform, w + 24, 274, 96, 120);

            TextMeshProUGUI blurb = Gui.Text(card, m.blurb, 28, m.ready ? Color.white : GuiPro.Cream, TextAlignmentOptions.Center);
            Gui.TopLeft(blurb.rectTransform, 0, 544, w, 64);

            actionRow = Ui.Rect(card, "Action");
            Gui.TopLeft(actionRow, 0, 614, w, 96);
            Ui.HStack(actionRow, 16, 0, TextAnchor.MiddleCenter);
            ActionButton(m, lobby);
            if (animate) Tween.PopIn(card, 0.38f);

            servers = null;
            if (m.servers) {
                servers = Ui.Rect(page, "Servers");
                Ui.At(servers, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-28, -136), new Vector2(440, 640));
                Ui.VStack(servers, 12, 0, TextAnchor.UpperLeft);
                ServerList(m, lobby);
            }

            dots = Ui.Rect(page, "Dots");
            Ui.At(dots, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 186), new Vector2(Modes.Length * 34, 24));
            Ui.HStack(dots, 14, 0, TextAnchor.MiddleCenter);
            for (int i = 0; i < Modes.Length; i++) {
                int to = i;
                RectTransform dot = Ui.Panel(dots, i == pageIndex ? Color.white : new Color(1, 1, 1, 0.35f), 10, Modes[i].name).rectTransform;
                Ui.Size(dot, 20, 20);
                Gui.Pressable(dot, () => { pageIndex = to; Build(true); });
            }

            partyRow = Ui.Rect(page, "Party");
            Ui.At(partyRow, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 40), new Vector2(5 * 120 + 4 * 12, 130));
            Ui.HStack(partyRow, 12, 0, TextAnchor.MiddleCenter);
            PartySlots(lobby);
        }

        /// <summary>
        /// The servers of a mode: each one's name, owner, seats and clock, with Continue for
        /// yours, Join for an open one, and Watch for its starter and for staff.
        /// </summary>
        void ServerList(Mode m, LobbyState lobby) {
            Clear(servers);
            clocks.Clear();
            if (lobby == null) {
                Ui.Size(Gui.Text(servers, "Servers: log in to see them", 28, GuiPro.Cream, TextAlignmentOptions.Left), -1, 50);
                return;
            }
            List<LobbyState.Room> rooms = lobby.Rooms.FindAll(r => r.Mode == m.id);
            Ui.Size(Gui.Text(servers, $"Servers  <size=24>{rooms.Count} of {MatchModes.MaxRunning} running</size>", 34,
                Color.white, TextAlignmentOptions.Left, false, true), -1, 50);
            if (rooms.Count == 0)
                Ui.Size(Gui.Text(servers, "None is running: start one and bring your friends.", 24, GuiPro.Cream,
                    TextAlignmentOptions.Left), -1, 70);
            foreach (LobbyState.Room r in rooms) {
                LobbyState.Room room = r;
                RectTransform row = Ui.Panel(servers, new Color(1f, 0.97f, 0.88f), 18, "Server " + r.Id).rectTransform;
                Ui.Size(row, 440, 170);
                TextMeshProUGUI name = Gui.Text(row, r.Name, 28, GuiPro.Ink, TextAlignmentOptions.Left, false, false);
                Gui.TopLeft(name.rectTransform, 16, 10, 408, 36);
                name.textWrappingMode = TextWrappingModes.NoWrap;
                name.enableAutoSizing = true; name.fontSizeMin = 16f; name.fontSizeMax = 28f;
                Gui.TopLeft(Gui.Text(row, $"by {r.Owner}  ·  {r.Seated}/{r.Seats} players, {r.Online} online{(r.Open ? "" : "  ·  invited only")}",
                    20, GuiPro.InkSoft, TextAlignmentOptions.Left).rectTransform, 16, 48, 408, 28);
                TextMeshProUGUI clock = Gui.Text(row, Clock(Net, r), 20, GuiPro.InkWarm, TextAlignmentOptions.Left, true);
                Gui.TopLeft(clock.rectTransform, 16, 76, 408, 28);
                clocks.Add((clock, r));
                if (r.Mine) {
                    Gui.TopLeft((RectTransform)Gui.Button(row, "Continue", ButtonStyle.Gold, () => EnterRoom(room), 54, 170).transform, 16, 108, 170, 54);
                }
                else {
                    UiButton join = Gui.Button(row, "Join", ButtonStyle.Go, () => EnterRoom(room), 54, 170);
                    Gui.TopLeft((RectTransform)join.transform, 16, 108, 170, 54);
                    join.Interactable = r.CanEnter;
                    join.Why = r.Seated >= r.Seats ? "full" : "invited only";
                }
                if (Net.Staff || r.OwnerUid == Net.Uid)
                    Gui.TopLeft((RectTransform)Gui.Button(row, "Watch", ButtonStyle.Secondary, () => WatchRoom(room), 54, 150).transform, 202, 108, 150, 54);
            }
        }

        /// <summary>How long a server has run and how long it has left, by the server's clock.</summary>
        static string Clock(NetClient net, LobbyState.Room r) {
            long now = net != null ? net.NowUnixMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return "running " + Span(now - r.StartUnixMs) + "  ·  ends in " + Span(r.EndUnixMs - now);
        }

        // Whole minutes, never below zero: 5,430,000 ms reads "1h 30m".
        static string Span(long ms) {
            long min = Math.Max(0, ms) / 60000;
            return min >= 60 ? (min / 60) + "h " + (min % 60).ToString("00") + "m" : min + " min";
        }

        /// <summary>
        /// Who is signed in, at the top right; a tap opens their profile. Logged out, the way to
        /// log in; offline or connecting, what the connection says.
        /// </summary>
        void Chip() {
            if (chip != null) Destroy(chip.gameObject);
            chip = Ui.Rect(page, "Account");
            Ui.At(chip, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-28, -28), new Vector2(440, 96));
            NetClient net = Net;
            PlayerProfile mine = net?.Mine;
            if (mine != null) {
                RectTransform pic = Ui.Rect(chip, "Picture");
                Gui.TopLeft(pic, 344, 0, 96, 96);
                Avatar(pic, mine.Avatar, mine.BestTier, 92);
                TextMeshProUGUI name = Gui.Text(chip, mine.Name + $"\n<size=22>Lv {Mathf.Max(1, mine.Level)}  ·  UID {mine.Uid}</size>",
                    30, Color.white, TextAlignmentOptions.Right, false, true);
                Gui.TopLeft(name.rectTransform, 0, 4, 330, 88);
                Gui.Pressable(chip, () => ShowProfile(0));
                return;
            }
            if (net != null && (net.Status == NetClient.State.NeedLogin || net.Status == NetClient.State.LoggingIn)) {
                Gui.TopLeft((RectTransform)Gui.Button(chip, "Log in", ButtonStyle.Go, ShowLogin, 84, 240).transform, 200, 6, 240, 84);
                // Why the last login failed, if it did.
                Gui.TopLeft(Gui.Text(chip, net.Message, 20, UiTheme.Hex("D04040"), TextAlignmentOptions.Right).rectTransform, 0, 4, 190, 88);
                return;
            }
            TextMeshProUGUI note = Gui.Text(chip, net == null ? "Playing offline" : net.Message, 24, GuiPro.Cream, TextAlignmentOptions.Right);
            Gui.TopLeft(note.rectTransform, 0, 4, 440, 88);
        }

        /// <summary>
        /// The party row: one slot per seat, the leader marked with a crown; an empty
        /// seat opens the friends list.
        /// </summary>
        void PartySlots(LobbyState lobby) {
            Clear(partyRow);

            // The real party; before there is one, the box still offers you alone.
            List<LobbyState.Person> party = lobby?.Party;
            var people = new List<(string name, bool leader, string avatar, int bestTier)>();
            if (party != null && party.Count > 0) {
                foreach (LobbyState.Person p in party) {
                    // The leader is found by uid, so two people sharing a name are still told
                    // apart.
                    people.Add((p.Name, p.Uid == lobby.PartyLeader, p.Avatar, p.BestTier));
                }
            }
            else {
                // With no party yet, the player fills the single seat as leader, named "You" when
                // there is no account name.
                people.Add((Net != null && !string.IsNullOrEmpty(Net.AccountName) ? Net.AccountName : "You",
                    true, Net?.Mine?.Avatar, Net?.Mine?.BestTier ?? 0));
            }

            // The row always shows 5 seats. A party of more than 5 shows only its first 5, and the
            // seats after the party are empty.
            for (int s = 0; s < 5; s++) {
                RectTransform slot = Ui.Rect(partyRow, "Slot");
                Ui.Size(slot, 120, 130);
                RectTransform card = Ui.Panel(slot,
                    s < people.Count ? new Color(1f, 0.97f, 0.88f) : new Color(0.10f, 0.25f, 0.45f, 0.35f),
                    16, "Box").rectTransform;
                Gui.TopLeft(card, 10, 0, 100, 100);

                if (s < people.Count) {
                    (string name, bool leader, string avatar, int bestTier) = people[s];
                    // Without an avatar, a plain icon stands in, and that icon is itself the crown
                    // for a leader.
                    if (avatar != null) {
                        // The chosen avatar, crowned if leading.
                        Avatar(card, avatar, bestTier, 92);
                        if (leader) {
                            Image crown = Gui.Picture(card, "crown_1", 40);
                            Gui.TopLeft(crown.rectTransform, 62, -10, 44, 44);
                            crown.color = new Color(0.95f, 0.7f, 0.15f);
                        }
                    }
                    else {
                        Image icon = Gui.Picture(card, leader ? "crown_1" : "user", 64);
                        Ui.At(icon.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                            Vector2.zero, new Vector2(64, 64));
                        icon.color = leader ? new Color(0.95f, 0.7f, 0.15f) : GuiPro.InkWarm;
                    }

                    TextMeshProUGUI nm = Gui.Text(slot, name, 22, new Color(1f, 0.92f, 0.50f),
                        TextAlignmentOptions.Center, false, true);
                    Gui.TopLeft(nm.rectTransform, 0, 104, 120, 28);
                    nm.textWrappingMode = TextWrappingModes.NoWrap;
                    // Auto-size lets long names shrink as far as 12 instead of wrapping out of the
                    // 120-wide slot.
                    nm.enableAutoSizing = true; nm.fontSizeMin = 12f; nm.fontSizeMax = 22f;
                }
                else {
                    // An empty seat: tapping it opens the friends list.
                    Image plus = Gui.Picture(card, "add", 50);
                    Ui.At(plus.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                        Vector2.zero, new Vector2(50, 50));
                    plus.color = new Color(1f, 1f, 1f, 0.7f);
                    // Only empty seats are pressable, so filled seats never open the friends list.
                    Gui.Pressable(card, () => OpenFriends(FriendsTab.Friends));
                }
            }
        }

        /// <summary>It either starts your server, plays a solo match, or joins/continues one.</summary>
        void ActionButton(Mode m, LobbyState lobby) {
            Clear(actionRow);

            // Not there yet: the mode is shown but cannot be started.
            if (!m.ready) {
                RectTransform held = Gui.Spawn("Label_Tapered_02_Red", actionRow);
                Ui.Size(held, 380, 80);
                TextMeshProUGUI label = Gui.SetText(held, "Coming soon");
                if (label != null) {
                    label.fontSize = 34;
                    label.color = Color.white;
                }
                return;
            }

            // Solo modes skip servers entirely and play directly.
            if (!m.servers) {
                Gui.Button(actionRow, "Play", ButtonStyle.Go, () => Play(m), 96, 380);
                return;
            }
            // Only the first room of this mode marked as this device's is used.
            LobbyState.Room mine = lobby?.Rooms.Find(r => r.Mode == m.id && r.Mine);
            // Based on the real party; if this device is a member rather than the
            // leader, the button reads the state and points at who picks.
            bool membersLead = lobby != null && lobby.Party.Count > 1 && lobby.PartyLeader != Net.Uid;
            // A room this device already holds takes precedence, so Continue replaces Start.
            if (mine != null) {
                Gui.Button(actionRow, "Continue", ButtonStyle.Gold, () => EnterRoom(mine), 96, 380);
            }
            else {
                UiButton b = Gui.Button(actionRow, "Start a server", ButtonStyle.Go, () => ShowCreate(m), 96, 380);
                // A mode allows at most 3 running servers. At 3, Start is disabled and the reason
                // text names that limit.
                bool full = (lobby?.Rooms.FindAll(r => r.Mode == m.id).Count ?? 0) >= MatchModes.MaxRunning;
                b.Interactable = lobby != null && !full && !membersLead;
                // The reason is chosen in priority order: logged out first, then not the leader,
                // then the mode being full.
                b.Why = lobby == null ? "log in first"
                      : membersLead ? "your party's leader picks the server"
                      : string.Format("{0} servers are running: join one, or wait for one to end", MatchModes.MaxRunning);
            }

            if (membersLead) {
                TextMeshProUGUI note = Gui.Text(actionRow, "Your party's leader picks the server", 24,
                    Color.white, TextAlignmentOptions.Left, false, false);
                Ui.Size(note, 320, 80);
            }
        }

        void Grid(bool animate) {
            // These fields point at objects from the previous layout, so they are dropped before
            // the grid is rebuilt in their place.
            dots = null;
            servers = partyRow = actionRow = null;

            // One page, three cards across; on a narrower window the cards shrink.
            float vw = ScreenFit.CanvasWidth;
            // Two 28-unit gaps between three columns make 56, the same as 7 * 8, so the holder
            // width below fits the grid exactly. For example, a 1600-wide canvas gives (1600 - 96
            // - 56) / 3 ≈ 482.7 per card, and 1920 or wider is capped at 560.
            float cardW = Mathf.Min(560f, (vw - 96f - 7 * 8f) / 3f);
            RectTransform holder = Ui.Rect(page, "Modes");
            Ui.At(holder, new Vector2(0.5f, 1), new Vector2(0.5f, 1),
                new Vector2(0, -170), new Vector2(cardW * 3f + 7 * 8f, 788));
            var grid = holder.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(cardW, 380f);
            grid.spacing = new Vector2(28, 28);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 3;
            grid.childAlignment = TextAnchor.UpperCenter;

            for (int i = 0; i < Modes.Length; i++) {
                RectTransform card = ModeCard(holder, i, cardW, 380);
                // The pop-in is staggered by 0.05 s per card, so the third card (i = 2) starts
                // 0.10 s after the first.
                if (animate) Tween.PopIn(card, 0.38f, 0.05f * i);
            }
        }

        RectTransform ModeCard(RectTransform parent, int index, float w, float h) {
            Mode m = Modes[index];
            RectTransform card = Ui.Rect(parent, m.name);
            Ui.Fill(Gui.Spawn(m.ready ? "ItemFrame_01_Normal_Blue" : "BasicFrame_Rectangle_04_Border_Ivory", card), 0);

            Image icon = Gui.Picture(card, m.icon, 120);
            Gui.TopLeft(icon.rectTransform, 26, 24, 120, 120);

            TextMeshProUGUI title = Gui.Text(card, m.name, 42, m.ready ? Color.white : GuiPro.Ink,
                TextAlignmentOptions.Left, false, m.ready);
            // The text starts at 164 to clear the 120-wide icon at 26, and the 190 subtracted
            // covers that offset plus a right margin.
            Gui.TopLeft(title.rectTransform, 164, 30, w - 190, 56);
            title.textWrappingMode = TextWrappingModes.NoWrap;
            title.enableAutoSizing = true;
            title.fontSizeMin = 26f;
            title.fontSizeMax = 42f;
            TextMeshProUGUI info = Gui.Text(card, $"{m.length}  ·  {m.players}", 26,
                m.ready ? GuiPro.Cream : GuiPro.InkSoft,
                TextAlignmentOptions.Left, false, false);
            Gui.TopLeft(info.rectTransform, 164, 90, w - 190, 40);
            info.textWrappingMode = TextWrappingModes.NoWrap;
            info.enableAutoSizing = true;
            info.fontSizeMin = 18f;
            info.fontSizeMax = 26f;

            TextMeshProUGUI blurb = Gui.Text(card, m.blurb, 27, m.ready ? Color.white : GuiPro.InkWarm,
                TextAlignmentOptions.TopLeft, false, false);
            Gui.TopLeft(blurb.rectTransform, 28, 160, w - 56, 110);

            // The button is at most 300 wide and is kept 28 in from each edge on narrow cards. A
            // 482-wide card gives 300, and a 300-wide card gives 244.
            float btnW = Mathf.Min(300, w - 56);
            if (m.servers) {
                LobbyState lb = Net?.Lobby;
                // The count is 0 when logged out, but the text then asks the player to log in
                // instead of showing it.
                int running = lb?.Rooms.FindAll(r => r.Mode == m.id).Count ?? 0;
                TextMeshProUGUI summary = Gui.Text(card,
                    lb != null ? $"{running} of {MatchModes.MaxRunning} servers running" : "Servers: log in to see",
                    24, GuiPro.Cream,
                    TextAlignmentOptions.Left, false, false);
                Gui.TopLeft(summary.rectTransform, 28, h - 160, w - 56, 34);
            }
            if (m.ready) {
                Gui.TopLeft((RectTransform)Gui.Button(card, m.servers ? "Servers" : "Play", ButtonStyle.Go, () => {
                    // The Servers button switches view without saving the page, whereas a tap on
                    // the card below also stores it.
                    if (m.servers) { pageIndex = index; SetView(true); }
                    else Play(m);
                }, 84, btnW).transform, (w - btnW) / 2, h - 112, btnW, 84);
            }
            else {
                RectTransform held = Gui.Spawn("Label_Tapered_02_Red", card);
                Gui.TopLeft(held, (w - btnW) / 2, h - 104, btnW, 68);
                TextMeshProUGUI label = Gui.SetText(held, "Coming soon");
                if (label != null) { label.fontSize = 30; label.color = Color.white; }
            }

            Gui.Pressable(card, () => {
                pageIndex = index;
                // The last card tapped is remembered in player prefs under PageKey.
                PlayerPrefs.SetInt(PageKey, index);
                SetView(true);
            });
            return card;
        }

        /// <summary>
        /// The manual for a card: what the mode is, who may play it, how many of its
        /// servers can run at once, and the way to play it or read its full rules.
        /// </summary>
        void OpenDetail(Mode m) {
            CloseDetail();
            detail = Ui.Rect(root, "Detail");
            Ui.Fill(detail, 0);
            detail.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.55f);
            Gui.Pressable(detail, CloseDetail);

            RectTransform card = Gui.Card(detail, 900, "Popup_Box_02_DecoLine_Basic", 56, 44, 18f);
            Ui.At(card, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(900, 0));

            RectTransform head = Ui.Rect(card, "Head");
            Ui.HStack(head, 24, align:TextAnchor.MiddleLeft);
            Ui.Size(head, h:130);
            Ui.Size(Gui.Picture(head, m.icon, 120), 120, 120);
            TextMeshProUGUI hd = Gui.Text(head,
                m.name + "\n<size=28><color=" + UiTheme.Html(GuiPro.InkSoft) + ">"
                       + m.length + "  ·  " + m.players + "</color></size>", 48, GuiPro.Ink,
                TextAlignmentOptions.Left);
            // The name and its grey second line share one text, using rich-text size and color
            // tags.
            Ui.Size(hd, -1, 130, 1);
            hd.alignment = TextAlignmentOptions.MidlineLeft;

            Ui.Size(Gui.Text(card, m.more, 30, GuiPro.InkWarm, TextAlignmentOptions.Left), -1);
            if (m.servers) Ui.Size(Gui.Text(card, MatchModes.CollectionRule(m.id), 26, GuiPro.InkSoft,
                TextAlignmentOptions.Left), -1);
            if (m.servers) Ui.Size(Gui.Text(card, $"At most {MatchModes.MaxRunning} servers of this mode run at once. Each shows how long it has run; it ends when its time is up.",
                26, GuiPro.InkSoft, TextAlignmentOptions.Left), -1);
            if (!m.ready) Ui.Size(Gui.Text(card, "Coming soon. Its rules will be set later.",
                30, UiTheme.Hex("C0392B"), TextAlignmentOptions.Center), -1, 50);

            RectTransform row = Ui.Rect(card, "Row");
            Ui.HStack(row, 16, align:TextAnchor.MiddleCenter);
            Ui.Size(row, h:100);
            if (m.ready && !m.servers) {
                Gui.Button(row, "Play", ButtonStyle.Go, () => Play(m), 96, -1);
            }
            if (m.id != MatchModes.Adventure) {
                Gui.Button(row, "Full rules & help", ButtonStyle.Primary, () => { CloseDetail(); HelpBook.Open(HelpBook.Tab.Rules, m.id); }, 96, -1);
            }
            Gui.Button(row, "Back", ButtonStyle.Secondary, CloseDetail, 96, -1);
            CloseButton(card, CloseDetail);
            Tween.PopIn(card, 0.38f);
        }

        // An x to close, sat just outside the card's corner and out of the layouts
        // (LayoutElement.ignoreLayout), so adding one never moved anything under it.
        static void CloseButton(RectTransform card, Action close) {
            RectTransform x = Gui.Spawn("Button_Close_Circle_01", card);
            // Ignoring layout keeps the x out of the card's stack, so it neither takes space nor
            // shifts the content.
            x.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            // The top-right anchor with a centered pivot, moved in by 18, places the button mostly
            // over the corner.
            Ui.At(x, new Vector2(1, 1), new Vector2(0.5f, 0.5f),
                new Vector2(-18, -18), new Vector2(84, 84));
            Gui.Pressable(x, close);
        }

        void CloseDetail() {
            // This is safe to call when nothing is open, and it always leaves detail null.
            if (detail != null) Destroy(detail.gameObject);
            detail = null;
        }

        /// <summary>
        /// One popup shape for every prompt on this screen: a shroud that drops in, a
        /// card the caller fills, and its own close button.
        /// </summary>
        RectTransform Popup(float width = 860) {
            width = Mathf.Min(width, ScreenFit.CanvasWidth - 40);
            // Every popup here shares these pads, so the field width can be fixed
            // before the card is even built.
            popupInner = width - 104f;
            // Every popup and the detail card share the one detail slot, so the old overlay is
            // destroyed first and only one shows at a time.
            CloseDetail();
            detail = Ui.Rect(root, "Detail");
            Ui.Fill(detail, 0);
            detail.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.55f);
            // Tapping the shroud outside the card closes the popup.
            Gui.Pressable(detail, CloseDetail);

            RectTransform card = Gui.Card(detail, width, "Popup_Box_02_DecoLine_Basic", 52, 40, 18f);
            Ui.At(card, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(width, 0));
            CloseButton(card, CloseDetail);
            Tween.PopIn(card, 0.38f);
            return card;
        }

        void ShowCreate(Mode m) {
            RectTransform card = Popup();
            Ui.Size(Gui.Text(card, "Start a " + m.name + " server", 44, GuiPro.Ink, TextAlignmentOptions.Center), -1, 60);
            Ui.Size(Gui.Text(card, $"It runs {m.length.ToLowerInvariant()} for up to {MatchModes.Seats(m.id)} players, then ends with the result. Your party comes in with you, as one team.",
                26, GuiPro.InkSoft, TextAlignmentOptions.Center), -1);
            // With no account name, the default reads "My 's …" style text built from "My".
            string first = Net != null && !string.IsNullOrEmpty(Net.AccountName) ? Net.AccountName : "My";
            InputField name = Gui.Field(card, "The server's name", first + "'s " + m.name, 32);

            bool openToAll = true;
            RectTransform row = Ui.Rect(card, "Who");
            Ui.HStack(row, 16, align:TextAnchor.MiddleCenter);
            Ui.Size(row, h:90);
            // The variable is declared as null first so the lambda can call itself when an option
            // is picked, which redraws the row with the new choice.
            Action rebuild = null;
            rebuild = () => {
                Clear(row);
                if (m.servers)
                    Gui.Option(row, "Anyone", openToAll, () => { openToAll = true; rebuild(); });
            };
            rebuild();

            RectTransform go = Ui.Rect(card, "Go");
            Ui.HStack(go, 16, align:TextAnchor.MiddleCenter);
            Ui.Size(go, h:100);
            Gui.Button(go, "Start", ButtonStyle.Go, () => {
                // Whitespace around the name is trimmed. An empty result falls back to the name
                // built from the mode and the account name.
                string t = name.text.Trim();
                if (Net != null)
                    Net.Create(m.id, openToAll,
                        string.IsNullOrEmpty(t) ? ServerRooms.Name(m.id, Net.AccountName) : t);
                // The popup closes whether or not a request was sent.
                CloseDetail();
            }, width:260);
            Gui.Button(go, "Cancel", ButtonStyle.Secondary, CloseDetail, width:220);
        }

        /// <summary>Watches a running match; a first-time watcher is told what that means.</summary>
        void WatchRoom(LobbyState.Room r) {
            if (Net == null) return;
            // The explanation is shown only to someone not already watching, so returning watchers
            // are not told again.
            if (!r.Watching)
                Toast("You are this match's admin until it ends: the whole map, nothing to change.");
            Net.Watch(r.Id);
        }

        /// <summary>Goes into the room this device already holds.</summary>
        void EnterRoom(LobbyState.Room r) {
            if (Net == null) return;
            // The chosen room is recorded before Net.Go is called with the same id.
            NetClient.WantRoom = r.Id;
            Net.Go(r.Id);
        }

        void Go() {
            // The flags are set before this object is destroyed and the scene changes, so the next
            // scene sees them already in place.
            ZoomReadout.Suppressed = false;
            Passed = true;
            open = null;
            Destroy(gameObject);
            // Load the world scene by name. It must be in the build for this to work.
            SceneManager.LoadScene("World");
        }

        /// <summary>
        /// The one way a mode is actually played: online, from the lobby, the server is
        /// asked for a match; otherwise this screen goes and the world scene loads.
        /// </summary>
        void Play(Mode m) {
            if (!m.ready) return;
            ZoomReadout.Suppressed = false;
            // This clears any room chosen by EnterRoom, so a plain play does not carry over an
            // earlier room choice.
            NetClient.WantRoom = 0;
            // Only an online client waiting in the lobby, with no story to run, asks the server.
            // Every other case loads the world scene locally.
            if (Net != null && Net.Status == NetClient.State.Lobby && !StoryRunner.ShouldRun && WorldSession.WantOnline) {
                // Return here so the local scene load below does not also run.
                Net.Go(0);
                return;
            }
            Go();
        }

        void ShowLogin() {
            RectTransform card = Popup();
            Ui.Size(Gui.Text(card, "Log in", 44, GuiPro.Ink, TextAlignmentOptions.Center), -1, 60);
            Ui.Size(Gui.Text(card, "With your Ixtera 3D email, or your learn.lorvilor.io username or email.",
                26, GuiPro.InkSoft, TextAlignmentOptions.Center), -1);
            InputField id = Gui.Field(card, "Username or email");
            InputField pass = Gui.Field(card, "Password", null, 120, true);

            RectTransform row = Ui.Rect(card, "Row");
            Ui.HStack(row, 16, align:TextAnchor.MiddleCenter);
            Ui.Size(row, h:100);
            // The password is sent untrimmed while the id is trimmed, and the popup closes without
            // waiting for the result.
            Gui.Button(row, "Log in", ButtonStyle.Go, () => { Net?.Login(id.text.Trim(), pass.text); CloseDetail(); }, width:260);
            Gui.Button(row, "Cancel", ButtonStyle.Secondary, CloseDetail, width:220);

            RectTransform more = Ui.Rect(card, "More");
            Ui.HStack(more, 16, align:TextAnchor.MiddleCenter);
            Ui.Size(more, h:90);
            // Sign-up fills a fresh popup and gets ShowLogin as the way back.
            Gui.Button(more, "Create account", ButtonStyle.Gold, () => AccountSignUp.Fill(Popup(), ShowLogin), 84, 300);
            Gui.Button(more, "Forgot password", ButtonStyle.Secondary, () => Application.OpenURL(AccountSignUp.ForgotPage), 84, 300);
        }
    }
}
