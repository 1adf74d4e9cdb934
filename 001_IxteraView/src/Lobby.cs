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
        /// The party row: one slot per seat, the leader marked with a crown; an empty
        /// seat opens the friends list.
        /// </summary>
        void PartySlots(LobbyState lobby) {
            Clear(partyRow);

            // The real party; before there is one, the box still offers you alone.
            List<LobbyState.Person> party = lobby?.Party;
            var people = new List<(string name, bool leader, string avatar, int won)>();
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
                    (string name, bool leader, string avatar, int won) = people[s];
                    // Without an avatar, a plain icon stands in, and that icon is itself the crown
                    // for a leader.
                    if (avatar != null) {
                        // The chosen avatar, crowned if leading.
                        Avatar(card, avatar, won, 92);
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
                TextMeshProUGUI t2 = Gui.SetText(held, "Coming soon");
                if (t2 != null) {
                    t2.fontSize = 34;
                    t2.color = Color.white;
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
                bool full = (lobby?.Rooms.FindAll(r => r.Mode == m.id).Count ?? 0) >= 3;
                b.Interactable = lobby != null && !full && !membersLead;
                // The reason is chosen in priority order: logged out first, then not the leader,
                // then the mode being full.
                b.Why = lobby == null ? "log in first"
                      : membersLead ? "your party's leader picks the server"
                      : string.Format("{0} servers are running: join one, or wait for one to end", 3);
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
                    lb != null ? $"{running} of {3} servers running" : "Servers: log in to see",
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
                TextMeshProUGUI t2 = Gui.SetText(held, "Coming soon");
                if (t2 != null) { t2.fontSize = 30; t2.color = Color.white; }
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
            if (m.servers) Ui.Size(Gui.Text(card, $"At most {3} servers of this mode run at once. Each shows how long it has run; it ends when its time is up.",
                26, GuiPro.InkSoft, TextAlignmentOptions.Left), -1);
            if (!m.ready) Ui.Size(Gui.Text(card, "Coming soon. Its rules will be set later.",
                30, UiTheme.Hex("C0392B"), TextAlignmentOptions.Center), -1, 50);

            RectTransform row = Ui.Rect(card, "Row");
            Ui.HStack(row, 16, align:TextAnchor.MiddleCenter);
            Ui.Size(row, h:100);
            if (m.ready && !m.servers) {
                Gui.Button(row, "Play", ButtonStyle.Go, () => Play(m), 96, -1);
            }
            if (m.id != 5) {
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

            bool open = true;
            RectTransform row = Ui.Rect(card, "Who");
            Ui.HStack(row, 16, align:TextAnchor.MiddleCenter);
            Ui.Size(row, h:90);
            // The variable is declared as null first so the lambda can call itself when an option
            // is picked, which redraws the row with the new choice.
            Action rebuild = null;
            rebuild = () => {
                Clear(row);
                if (m.servers)
                    Gui.Option(row, "Anyone", open, () => { open = true; rebuild(); });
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
                    Net.StartServer(m.id,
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
