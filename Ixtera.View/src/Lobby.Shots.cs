/*
 * Takes a scripted screenshot walk through the lobby and builds the panels for what an account
 * owns. Shots is a coroutine that signs in from command-line flags and then, step by step, opens
 * each panel, waits, calls Shot and moves on, mostly through the instance fields and Net. The
 * static helpers build the turnable stages and rich-text summaries for owned hero portraits and
 * exclusive weapons. OwnedCollection lists those items as tiles, and each tile opens a card built
 * from OwnedBody and OwnedButtons. LevelBadge draws a level and its experience bar, and
 * ShowLeaderboard with RefreshLeaderboard opens the board and redraws it when a new one arrives.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Ixtera.Sim;

namespace Ixtera.View
{
    public sealed partial class Lobby
    {
        // A walk through the lobby's panels, with a picture taken of each so the
        // layout can be checked by eye. -password signs the test account in,
        // -watchtest only asks to watch, -lobbyfriend adds that player and chats
        // with them, and -lobbycreate ends in a room of its own.
        IEnumerator Shots()
        {
            var args = Environment.GetCommandLineArgs();
            int f = Array.IndexOf(args, "-lobbyfriend");
            // The friend uid is 0 when the flag is missing, is the last argument, or is not an
            // integer. The later friend steps test friend > 0, so zero or a negative value skips
            // them. For example "-lobbyfriend 42" gives 42.
            int friend = f >= 0 && f + 1 < args.Length && int.TryParse(args[f + 1], out var fi) ? fi : 0;
            // Sign in first, from the command line.
            yield return new WaitForSeconds(2f);
            int p = Array.IndexOf(args, "-password");
            // With no "-password" flag, or with the flag as the last argument, the password "test"
            // is used.
            string password = p >= 0 && p + 1 < args.Length ? args[p + 1] : "test";
            // Login is attempted only when the test account exists and the client is waiting for a
            // login. The fixed three-second wait replaces any polling, so the status logged next
            // can still be on its way.
            if (Profile.LobbyTest != null && Net != null && Net.Status == NetClient.State.NeedLogin)
            {
                Net.Login(Profile.LobbyTest, password);
                yield return new WaitForSeconds(3f);
            }
            Debug.Log($"[Ixtera] lobby test: {Net?.Status} uid {Net?.Uid}");

            // The watch test asks to watch and ends the coroutine at once. It takes no pictures
            // and does not quit the application.
            if (Array.IndexOf(args, "-watchtest") >= 0)
            {
                Debug.Log($"[Ixtera] watch test: teacher {Net?.Teacher}");
                Net?.Watch(0);
                yield break;
            }

            // The page is reset to the first one and rebuilt before the base picture. The two null
            // yields after each Shot let two frames pass before the screen changes again, so keep
            // them when adding a step.
            pageIndex = 0;
            Build(false);
            yield return new WaitForSeconds(1.5f);
            Shot("");
            yield return null;
            yield return null;
            Turn(1);
            yield return new WaitForSeconds(1.5f);
            Shot("-classic");
            yield return null;
            yield return null;
            // The view is switched off for the grid picture and switched back on afterwards, so
            // later pictures see the usual view.
            SetView(false);
            yield return new WaitForSeconds(1.2f);
            Shot("-grid");
            yield return null;
            yield return null;
            SetView(true);

            // The profile, wardrobe, collection and gallery steps run only once the client has
            // reached the lobby. If sign-in failed, the walk goes straight to the friend and
            // leaderboard steps.
            if (Net != null && Net.Status == NetClient.State.Lobby)
            {
                ShowProfile(0);
                yield return new WaitForSeconds(1.5f);
                Shot("-profile");
                yield return null;
                yield return null;

                // choosingPicture is set before FillProfile so the refill shows the picture
                // chooser. It is cleared again after SetProfile, before the next picture.
                choosingPicture = true;
                FillProfile();
                yield return new WaitForSeconds(0.8f);
                Shot("-pictures");
                yield return null;
                yield return null;

                Net.SetProfile(Net.AccountName, "Sample_Mon01_1");
                choosingPicture = false;
                yield return new WaitForSeconds(1.5f);
                Shot("-profile-changed");
                yield return null;
                yield return null;

                CloseDetail();
                yield return new WaitForSeconds(0.5f);
                Shot("-chip");
                yield return null;
                yield return null;

                ShowWardrobe();
                yield return new WaitForSeconds(1.5f);
                Shot("-wardrobe");
                yield return null;
                yield return null;

                // Slots 3 and 4, one tint and the head are changed on the local outfit.
                // FillWardrobe then redraws it, so the picture shows parts that still have to be
                // bought.
                wearing.Slots[3] = "Mystery S4/Ninja/Body";
                wearing.Slots[4] = "Mystery S4/Ninja/Arms";
                wearing.Tints[3] = 2519872;
                wearing.Head = 115;
                FillWardrobe();
                yield return new WaitForSeconds(1f);
                Shot("-wardrobe-tobuy");
                yield return null;
                yield return null;

                // At most two purchases are made. Each pass recomputes what is missing from
                // Net.Mine, so a buy that has already landed drops out of the list. When nothing
                // is missing, a pass does nothing and does not wait.
                for (int i = 0; i < 2; i++)
                {
                    var missing = Missing(Net.Mine);
                    if (missing.Count > 0) { Net.Buy(missing[0]); yield return new WaitForSeconds(2.5f); }
                }
                Debug.Log($"[Ixtera] lobby test wardrobe: owns {Net.Mine?.Owned.Count}, adcoins {Net.Adcoins}");
                // The outfit is saved only after the purchases have had time to land.
                Net.SaveSkin(wearing);
                yield return new WaitForSeconds(2f);
                Shot("-wardrobe-worn");
                yield return null;
                yield return null;

                Debug.Log($"[Ixtera] lobby test wardrobe: skins {Net.Mine?.Skins.Count}");
                // The tab is set before WardrobeGo so the jump opens inside the right tab.
                wardrobeTab = 2;
                WardrobeGo(4);
                yield return new WaitForSeconds(1.5f);
                Shot("-wardrobe-soldier");
                yield return null;
                yield return null;
                CloseDetail();

                Debug.Log($"[Ixtera] lobby test profile: {Net.Mine?.Name} wears {Net.Mine?.Avatar}");

                // This match result is built locally to lay out the result panel. The first two
                // rows share rank 1 and team 1, and the last row is not counted. The gains use the
                // ids 1101, 1302 and 3306, which the repair steps below use again.
                var result = new MatchResult { RoomName = "Zed's Quick Match", Mode = MatchModes.Quick, MyUid = Net.Uid };
                result.Rows.Add(new MatchResult.Row { Rank = 1, Uid = Net.Uid, Name = Net.AccountName, Tiles = 41, Team = 1, Hero = 6, Weapon = 6, Choice = 1, Counted = true });
                result.Rows.Add(new MatchResult.Row { Rank = 1, Uid = 1,        Name = "mira",             Tiles = 33, Team = 1, Hero = 6, Weapon = 6, Choice = 1, Counted = true });
                result.Rows.Add(new MatchResult.Row { Rank = 2, Uid = 2,        Name = "Alice the Bold",   Tiles = 52,           Hero = 5, Weapon = 5, Counted = true });
                result.Rows.Add(new MatchResult.Row { Rank = 3, Uid = 3,        Name = "Commander 4410023", Tiles = 12,          Hero = 4, Weapon = 4, Counted = true });
                result.Rows.Add(new MatchResult.Row { Rank = 4, Uid = 4,        Name = "late eve",          Tiles = 3,           Counted = false });
                result.Gains.Add((Rewards.HeroKind, 1101, 2));
                result.Gains.Add((Rewards.HeroKind, 1302, 1));
                result.Gains.Add((Rewards.HeroKind, 1401, 3));
                result.Gains.Add((Rewards.WeaponKind, 3306, 2));
                result.Gains.Add((Rewards.WeaponKind, 3104, 1));
                result.Gains.Add((Rewards.WeaponKind, 3405, 3));

                ShowResult(result);
                yield return new WaitForSeconds(1f);
                Shot("-result");
                yield return null;
                yield return null;

                ShowChoice();
                yield return new WaitForSeconds(1f);
                Shot("-choice");
                yield return null;
                yield return null;

                // Two portraits are repaired before the gallery opens, and the wait gives the
                // replies time to arrive before ShowPortraits draws it.
                Net.RepairPortrait(1101, null);
                Net.RepairPortrait(1302, null);
                yield return new WaitForSeconds(1.5f);
                ShowPortraits(0);
                yield return new WaitForSeconds(1f);
                Shot("-portraits");
                yield return null;
                yield return null;

                // Setting portraitPage before FillPortraits turns the gallery to portrait 1101's
                // own page.
                portraitPage = 1101;
                FillPortraits();
                yield return new WaitForSeconds(1f);
                Shot("-portrait");
                yield return null;
                yield return null;

                ShowMuster();
                // A draw of 10 is requested right after the muster opens, so the picture two
                // seconds later can include its outcome.
                Net.Draw(Muster.HeroBanner, 10);
                yield return new WaitForSeconds(2f);
                Shot("-muster");
                yield return null;
                yield return null;

                ShowShop();
                yield return new WaitForSeconds(2f);
                Shot("-shop");
                yield return null;
                yield return null;

                // Weapon 3306 is repaired first, so the weapon gallery and its page at 3306 have
                // an owned entry to show.
                Net.RepairExclusive(3306);
                yield return new WaitForSeconds(1.5f);
                ShowWeapons(0);
                yield return new WaitForSeconds(1f);
                Shot("-weapons");
                yield return null;
                yield return null;

                weaponPage = 3306;
                FillWeapons();
                yield return new WaitForSeconds(1f);
                Shot("-weapon");
                yield return null;
                yield return null;

                // showCollection makes ShowProfile open on the collection. It is cleared again
                // before the avatar change further down.
                showCollection = true;
                ShowProfile(0);
                yield return new WaitForSeconds(1.5f);
                Shot("-collection");
                yield return null;
                yield return null;

                // If the repair never reached the profile, Find returns null and no card opens,
                // but the picture is still taken.
                var portrait = Net.Mine?.Portraits.Find(r => r.Id == 1101);
                if (portrait != null) OwnedPortrait(Net.Mine, portrait, true);
                yield return new WaitForSeconds(1.5f);
                Shot("-owned-portrait");
                yield return null;
                yield return null;

                var weapon = Net.Mine?.Exclusives.Find(e => e.Id == 3306);
                if (weapon != null) OwnedWeapon(Net.Mine, weapon, true);
                yield return new WaitForSeconds(1.5f);
                Shot("-owned-weapon");
                yield return null;
                yield return null;

                showCollection = false;
                // The avatar is set with the same "portrait:" plus id string that Avatar receives
                // in OwnedCollection.
                Net.SetProfile(Net.AccountName, "portrait:1101");
                yield return new WaitForSeconds(1.5f);
                CloseDetail();
                yield return new WaitForSeconds(0.5f);
                Shot("-chip-portrait");
                yield return null;
                yield return null;
            }

            // The friend steps need a positive uid from "-lobbyfriend". They run whether or not
            // the profile block ran.
            if (friend > 0 && Net != null)
            {
                Net.AskFriend(friend);
                yield return new WaitForSeconds(2f);
                OpenFriends(FriendsTab.Friends);
                yield return new WaitForSeconds(1f);
                Shot("-friends");
                yield return null;
                yield return null;

                // The invite and the chat line go out before OpenChat, each followed by a
                // two-second wait, so the chat drawer can show them.
                Net.InviteToParty(friend);
                yield return new WaitForSeconds(2f);
                Net.Say(friend, "Shall we start a Quick Match?");
                yield return new WaitForSeconds(2f);
                OpenChat(friend);
                yield return new WaitForSeconds(1f);
                Shot("-chat");
                yield return null;
                yield return null;

                CloseDrawer();
                pageIndex = 3;
                Build(false);
                yield return new WaitForSeconds(1.5f);
                Shot("-quick");
                yield return null;
                yield return null;
            }

            // The leaderboard step runs in any state, because ShowLeaderboard itself opens the
            // login when there is no session.
            ShowLeaderboard();
            yield return new WaitForSeconds(2.5f);
            Shot("-leaderboard");
            yield return null;
            yield return null;
            CloseDetail();

            yield return new WaitForSeconds(0.5f);
            OpenFriends(FriendsTab.Add);
            // The uid is searched only when the add field exists and a friend was given. Otherwise
            // the empty add tab is taken.
            if (uidField != null && friend > 0) { uidField.text = friend.ToString(); Search(); }
            yield return new WaitForSeconds(1.5f);
            Shot("-add");
            yield return null;
            yield return null;
            CloseDrawer();

            // With "-lobbycreate", the walk ends by creating a room instead of quitting. The
            // EnteredShot object is kept through scene loads by DontDestroyOnLoad, and yield break
            // skips Application.Quit.
            if (Array.IndexOf(args, "-lobbycreate") >= 0 && Net != null)
            {
                pageIndex = 4;
                Build(false);
                yield return new WaitForSeconds(1f);
                ShowCreate(Modes[4]);
                yield return new WaitForSeconds(1f);
                Shot("-create");
                yield return null;
                yield return null;
                CloseDetail();
                DontDestroyOnLoad(new GameObject("Lobby test shot").AddComponent<EnteredShot>().gameObject);
                Net.Create(MatchModes.Mini, true, "Zed's test match");
                yield break;
            }

            // Every other path that reaches this point logs and quits. Only the watch and create
            // paths leave the application running.
            Debug.Log("[Ixtera] lobby test done");
            Application.Quit();
        }

        /// <summary>A hero portrait's turnable stage, or nothing if its model is missing.</summary>
        public static void HeroStageIn(RectTransform frame, int portrait, Color background)
        {
            // The RawImage is inset by 6 in the frame and is added before the model is looked for,
            // so it still has to be hidden when no prefab is found.
            var image = Ui.Rect(frame, "Hero").gameObject.AddComponent<RawImage>();
            Ui.Fill(image.rectTransform, 6f);
            var hero = HeroKit.GetPortrait(portrait);
            // The hero class counts from 1, while heroPrefabs is indexed from 0, so it is shifted
            // down and clamped to 0..3. Class 2 gives index 1, class 7 gives 3, and an unknown
            // portrait gives 0.
            int heroClass = hero != null ? Mathf.Clamp(hero.Class - 1, 0, 3) : 0;
            var assets = StoryAssets.Load();
            // The prefab is null when the story assets fail to load, have no hero prefabs, or have
            // fewer entries than the index needs.
            var prefab = assets != null && assets.heroPrefabs != null && heroClass < assets.heroPrefabs.Length
                ? assets.heroPrefabs[heroClass] : null;
            if (prefab != null)
            {
                HeroStage.Make(image, prefab, heroClass, background, portrait, null);
                return;
            }
            // Without a model the empty image is switched off, so the frame shows its own
            // background.
            image.enabled = false;
        }

        /// <summary>An exclusive weapon's turnable stage, or its flat picture if there is no model.</summary>
        public static void WeaponStageIn(RectTransform frame, int id, Color background)
        {
            var image = Ui.Rect(frame, "Weapon").gameObject.AddComponent<RawImage>();
            Ui.Fill(image.rectTransform, 6f);
            // Make reports whether a turnable model was set up. Only when it fails is the flat
            // picture added.
            if (WeaponStage.Make(image, id, background)) return;
            // The fallback picture is 75% of the frame's shorter side and centred. A 380 by 520
            // frame gives 285.
            var picture = WeaponStage.Picture(frame, id, Mathf.Min(frame.rect.width, frame.rect.height) * 0.75f);
            Ui.At(picture.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                  picture.rectTransform.sizeDelta);
        }

        /// <summary>What an owned portrait gives: its tier, bonus, slots, fragments and expertise.</summary>
        public static string PortraitNow(PortraitRecord rec)
        {
            var hero = HeroKit.GetPortrait(rec.Id);
            var sb = new StringBuilder();
            sb.Append("<b>Tier:</b> " + TierWord(rec.Tier) + "\n");
            sb.Append($"<b>Hero HP and attack:</b> +{Portraits.StatBonus(rec.Tier)}%\n");
            sb.Append($"<b>Expertise slots:</b> {Portraits.ExpertiseSlots(rec.Tier)}\n");
            sb.Append($"<b>Fragments:</b> {rec.Fragments}\n\n<b>Its Expertise</b>\n");
            // A null Expertise array counts as empty. An entry is marked signature only when the
            // hero is known and the entry equals its Signature.
            foreach (int expertise in rec.Expertise ?? new int[0])
            {
                bool signature = hero != null && expertise == hero.Signature;
                sb.Append("<b>" + HeroKit.ExpertiseName(expertise) + "</b>" + (signature ? " (signature)" : "")
                          + ": <size=22>" + HeroKit.ExpertiseText(expertise) + "</size>\n");
            }
            return sb.ToString();
        }

        /// <summary>What an owned exclusive weapon gives: its tier, bonus, fragments and rolled effects.</summary>
        public static string WeaponNow(ExclusiveRecord rec)
        {
            var sb = new StringBuilder();
            sb.Append("<b>Tier:</b> " + WeaponTierWord(rec.Tier) + "\n");
            // When PawnTable has no entry for the id, the name is empty and the line reads "the
            // troop's s".
            sb.Append("<b>Works on:</b> the troop's " + PawnTable.Get(rec.Id, 1)?.Name + "s\n");
            // StatBonus is indexed by tier, so rec.Tier must lie within that array.
            sb.Append($"<b>Their attack and HP:</b> +{Exclusives.StatBonus[rec.Tier]}%\n");
            sb.Append($"<b>Fragments:</b> {rec.Fragments}\n\n<b>Rolled effects</b> <size=20>(recast with iron in a match)</size>\n");
            var effects = rec.Effects ?? new int[0];
            // Effects hold id and tier pairs, so fewer than two entries means none. A lone
            // trailing entry is skipped by the loop condition: with 5 entries, pairs start at 0
            // and 2 and index 4 is left out.
            if (effects.Length < 2) sb.Append("none yet\n");
            // id, tier: pairs.
            for (int i = 0; i + 1 < effects.Length; i += 2)
                sb.Append("· " + Exclusives.EffectText(effects[i], effects[i + 1]) + "\n");
            var special = Exclusives.SpecialText(rec.Id, rec.Tier);
            // A null special text is replaced by the fixed Tier 3 sentence.
            sb.Append("\n<b>Special</b>\n" + (special ?? "none at Tier 3: Tier 2 brings one") + "\n");
            return sb.ToString();
        }

        /// <summary>
        /// Every repaired hero portrait and exclusive weapon the account owns, best
        /// tier first, each opening its own card, and the fragments kept.
        /// </summary>
        void OwnedCollection(RectTransform into, PlayerProfile p, bool mine)
        {
            // Portraits count when marked Repaired and weapons when their tier is above 0. Both
            // lists are sorted by tier, highest first, then by id. Tiers 2 for 1302, 3 for 1401
            // and 2 for 1101 give the order 1401, 1101, 1302.
            var owned = p.Portraits.FindAll(r => r.Repaired);
            owned.Sort((a, b) => b.Tier != a.Tier ? b.Tier.CompareTo(a.Tier) : a.Id.CompareTo(b.Id));
            var weapons = p.Exclusives.FindAll(e => e.Tier > 0);
            weapons.Sort((a, b) => b.Tier != a.Tier ? b.Tier.CompareTo(a.Tier) : a.Id.CompareTo(b.Id));

            // The heading shows the owned count against the full list, for example "2 of" the
            // length of HeroKit.Portraits.
            Heading(into, $"Hero portraits  <size=24><color={UiTheme.Html(GuiPro.InkSoft)}>{owned.Count} of {HeroKit.Portraits.Length}</color></size>");
            if (owned.Count == 0)
                Ui.Size(Gui.Text(into, mine
                    ? "None repaired yet: draw fragments at the Muster or win them in matches."
                    : "None repaired yet.", 24f, GuiPro.InkSoft), h: 36f);
            else
            {
                var grid = OwnedGrid(into);
                foreach (var r in owned)
                {
                    // The press handler captures rec, so each tile opens the card for its own
                    // record.
                    var rec = r;
                    var tile = Ui.Rect(grid, "Portrait " + r.Id);
                    var bust = Ui.Rect(tile, "Bust");
                    // Tile parts are placed inside the 112 by 144 grid cell: a 96 bust at x 8, the
                    // name at y 98 and the tier at y 120, ending at 142.
                    Gui.TopLeft(bust, 8f, 0f, 96f, 96f);
                    Avatar(bust, "portrait:" + r.Id, r.Tier, 96f);
                    var name = Gui.Text(tile, HeroKit.GetPortrait(r.Id)?.Name ?? "",
                        18f, GuiPro.Ink, TextAlignmentOptions.Center);
                    Gui.TopLeft(name.rectTransform, 0f, 98f, 112f, 24f);
                    // Auto-sizing lets long names shrink from 18 down to 12 so they fit the
                    // 112-wide tile.
                    name.enableAutoSizing = true; name.fontSizeMin = 12f; name.fontSizeMax = 18f;
                    Gui.TopLeft(Gui.Text(tile, TierWord(r.Tier), 17f, GuiPro.Ink, TextAlignmentOptions.Center).rectTransform,
                                0f, 120f, 112f, 22f);
                    Gui.Pressable(tile, () => OwnedPortrait(p, rec, mine));
                }
            }

            Heading(into, $"Exclusive weapons  <size=24><color={UiTheme.Html(GuiPro.InkSoft)}>{weapons.Count} of {Rewards.Weapons.Length}</color></size>");
            if (weapons.Count == 0)
                Ui.Size(Gui.Text(into, mine
                    ? "None repaired yet: draw fragments at the Muster or win them in matches."
                    : "None repaired yet.", 24f, GuiPro.InkSoft), h: 36f);
            else
            {
                var weaponGrid = OwnedGrid(into);
                foreach (var e in weapons)
                {
                    var rec = e;
                    var tile = Ui.Rect(weaponGrid, "Weapon " + e.Id);
                    // The frame prefab depends on the tier, through WeaponFrame, and the 76
                    // picture sits 10 in from its corner.
                    var frame = Gui.Spawn(WeaponFrame(e.Tier), tile);
                    Gui.TopLeft(frame, 8f, 0f, 96f, 96f);
                    Gui.TopLeft(WeaponStage.Picture(frame, e.Id, 76f).rectTransform, 10f, 10f, 76f, 76f);
                    var name = Gui.Text(tile, PawnTable.Get(e.Id, 1)?.Name ?? "",
                        18f, GuiPro.Ink, TextAlignmentOptions.Center);
                    Gui.TopLeft(name.rectTransform, 0f, 98f, 112f, 24f);
                    name.enableAutoSizing = true; name.fontSizeMin = 12f; name.fontSizeMax = 18f;
                    Gui.TopLeft(Gui.Text(tile, WeaponTierWord(e.Tier), 17f, GuiPro.Ink, TextAlignmentOptions.Center).rectTransform,
                                0f, 120f, 112f, 22f);
                    Gui.Pressable(tile, () => OwnedWeapon(p, rec, mine));
                }
            }

            // Fragments are summed over every record, including portraits not yet repaired and
            // weapons at tier 0.
            int heroFragments = 0, weaponFragments = 0;
            foreach (var r in p.Portraits) heroFragments += r.Fragments;
            foreach (var e in p.Exclusives) weaponFragments += e.Fragments;
            Ui.Size(Gui.Text(into, $"Fragments kept: {heroFragments} hero, {weaponFragments} weapon. Everything here is yours for good and comes with you into every match. The Gallery shows all there is.",
                21f, GuiPro.InkFaint));

            // The buttons that manage the collection are added only on the player's own profile.
            if (!mine) return;
            var buttons = Ui.Rect(into, "Collection buttons");
            Ui.HStack(buttons, 14f, align: TextAnchor.MiddleCenter);
            Ui.Size(buttons, h: 84f);
            Gui.Button(buttons, "Portraits", ButtonStyle.Primary, () => ShowPortraits(0), height: 80f, width: 230f);
            Gui.Button(buttons, "Weapons", ButtonStyle.Primary, () => ShowWeapons(0), height: 80f, width: 230f);
            Gui.Button(buttons, "Muster", ButtonStyle.Gold, ShowMuster, height: 80f, width: 200f);
        }

        /// <summary>The frame a weapon's icon sits in at each rank.</summary>
        public static string WeaponFrame(int tier) => tier >= 4 ? "ItemFrame_01_Normal_Yellow"
            : tier >= 2 ? "ItemFrame_01_Normal_Plum"
            : tier == 1 ? "ItemFrame_01_Normal_Blue"
            : "ItemFrame_01_Normal_Gray";

        /// <summary>
        /// A nine-column grid of 112 by 144 cells with 8 spacing, sized for the tiles
        /// OwnedCollection lays out.
        /// </summary>
        RectTransform OwnedGrid(RectTransform into)
        {
            var grid = Ui.Rect(into, "Owned");
            var layout = grid.gameObject.AddComponent<GridLayoutGroup>();
            layout.cellSize = new Vector2(112f, 144f);
            layout.spacing = new Vector2(8f, 8f);
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            layout.constraintCount = 9;
            layout.childAlignment = TextAnchor.UpperLeft;
            return grid;
        }

        void OwnedPortrait(PlayerProfile owner, PortraitRecord rec, bool mine)
        {
            var hero = HeroKit.GetPortrait(rec.Id);
            var card = this.Popup(1180f);
            // The class name indexes ClassNames by Class minus one without the clamp HeroStageIn
            // applies, so a known hero's class must fall within ClassNames.
            OwnedBody(card, hero?.Name ?? "", (hero != null ? ClassNames[hero.Class - 1] : "") + " portrait  ·  " + owner.Name + "'s",
                out var stage, out var right);
            HeroStageIn(stage, rec.Id, GuiPro.SandDark);
            Ui.Size(Gui.Text(right, PortraitNow(rec), 25f, GuiPro.Ink));
            // The manage button reopens the portrait gallery at this portrait's id.
            OwnedButtons(card, owner, mine, "Redraw and Expertise", () => ShowPortraits(rec.Id));
        }

        void OwnedWeapon(PlayerProfile owner, ExclusiveRecord rec, bool mine)
        {
            var card = this.Popup(1180f);
            OwnedBody(card, Exclusives.Name(rec.Id), "exclusive weapon  ·  " + owner.Name + "'s",
                out var stage, out var right);
            WeaponStageIn(stage, rec.Id, GuiPro.SandDark);
            Ui.Size(Gui.Text(right, WeaponNow(rec), 25f, GuiPro.Ink));
            OwnedButtons(card, owner, mine, "Redraw", () => ShowWeapons(rec.Id));
        }

        /// <summary>The stage and the writing that open a troop's own page.</summary>
        RectTransform OwnedBody(RectTransform card, string name, string sub,
                                out RectTransform stage, out RectTransform right)
        {
            // The body is a 560-high row. On the left is a 380-wide column holding a 520-high
            // stage with the drag hint under it at 526. On the right is a flexible column that
            // starts with the name and subtitle, and callers append the details to it.
            var body = Ui.Rect(card, "Body");
            Ui.HStack(body, 30f, align: TextAnchor.UpperLeft);
            Ui.Size(body, h: 560f);
            var left = Ui.Rect(body, "Left");
            Ui.Size(left, w: 380f, h: 560f);
            stage = Ui.Panel(left, GuiPro.SandDark, 26f, "Stage").rectTransform;
            Gui.TopLeft(stage, 0f, 0f, 380f, 520f);
            Gui.TopLeft(Gui.Text(left, "Drag to turn", 20f, GuiPro.InkSoft, TextAlignmentOptions.Center).rectTransform,
                        0f, 526f, 380f, 30f);
            right = Ui.Rect(body, "Right");
            Ui.VStack(right, 8f, align: TextAnchor.UpperLeft);
            Ui.Size(right, h: 560f, flexible: 1f);
            Ui.Size(Gui.Text(right, name + "\n<size=26><color=" + UiTheme.Html(GuiPro.InkSoft) + ">" + sub + "</color></size>", 44f, GuiPro.Ink), h: 100f);
            return body;
        }

        void OwnedButtons(RectTransform card, PlayerProfile owner, bool mine, string manage, Action open)
        {
            var buttons = Ui.Rect(card, "Row");
            Ui.HStack(buttons, 16f, align: TextAnchor.MiddleCenter);
            Ui.Size(buttons, h: 92f);
            // The uid is taken from the owner, so Back reopens that player's profile, not
            // necessarily one's own.
            int uid = owner.Uid;
            Gui.Button(buttons, "Back to the profile", ButtonStyle.Secondary, () => ShowProfile(uid), height: 86f, width: 340f);
            // The manage button appears only for the player's own items.
            if (mine) Gui.Button(buttons, manage, ButtonStyle.Primary, open, height: 86f, width: 340f);
        }

        static string NameWithLevel(string name, int level) =>
            $"{name}  <color=#8B5C45><size=75%>Lv {Mathf.Max(1, level)}</size></color>";

        /// <summary>A player's level, with a bar of the experience toward the next one.</summary>
        static void LevelBadge(RectTransform parent, int level, int xp, float x, float y, float w)
        {
            // The level is clamped to 1..PlayerLevels.Max before both the label and the experience
            // lookup.
            level = Mathf.Clamp(level, 1, PlayerLevels.Max);
            Gui.TopLeft(Gui.Text(parent, $"Lv {level}", 44f, GuiPro.Orange, TextAlignmentOptions.Right, true).rectTransform,
                        x, y, w, 56f);
            int toNext = PlayerLevels.ToNext(level);
            // When ToNext gives 0 the bar is full and the text reads "Top level". Otherwise the
            // fill is xp over toNext, clamped to 0..1.
            float filled = toNext > 0 ? Mathf.Clamp01((float)xp / toNext) : 1f;
            var bar = Ui.Panel(parent, GuiPro.SandDark, 10f, "Xp bar").rectTransform;
            Gui.TopLeft(bar, x, y + 66f, w, 22f);
            // An empty bar gets no fill. Any progress is drawn at least 20 wide: w 300 with 30 of
            // 400 gives 0.075 and 22.5.
            if (filled > 0f)
                Gui.TopLeft(Ui.Panel(bar, GuiPro.Orange, 10f, "Xp").rectTransform, 0f, 0f, Mathf.Max(20f, w * filled), 22f);
            Gui.TopLeft(Gui.Text(parent, toNext > 0 ? $"{xp} / {toNext} XP" : "Top level", 22f, GuiPro.InkSoft,
                                 TextAlignmentOptions.Right, true).rectTransform,
                        x, y + 94f, w, 32f);
        }

        void ShowLeaderboard()
        {
            var net = Net;
            // Without a session, or after a failure, the login opens instead of the board.
            if (net == null || net.Status == NetClient.State.NeedLogin || net.Status == NetClient.State.Failed)
            {
                ShowLogin();
                return;
            }
            // Board is cleared before the request, so the reply that arrives differs from
            // boardShown and RefreshLeaderboard redraws.
            net.Board = null;
            net.AskLeaderboard();

            var card = this.Popup(1000f);
            Ui.Size(Gui.Text(card, "Leaderboard", 44f, GuiPro.Ink, TextAlignmentOptions.Center), h: 60f);
            Ui.Size(Gui.Text(card,
                "The top 50 commanders by level, then experience. Experience comes from battles, plots conquered, capitals taken and the story's chapters; "
                + "it gives no power in battle.",
                22f, GuiPro.InkSoft, TextAlignmentOptions.Center));
            boardBody = Ui.Rect(card, "Board");
            Ui.Size(boardBody, h: 640f);
            // boardShown is reset so this first fill is not taken as already showing the current
            // board.
            boardShown = null;
            FillLeaderboard();
        }

        /// <summary>
        /// Fills the board again once a new one has come in. If the panel was left
        /// meanwhile, the body belongs to one that is gone.
        /// </summary>
        void RefreshLeaderboard()
        {
            // A missing detail means the panel was closed. The stale body is then dropped so later
            // refreshes stop at this check.
            if (boardBody == null || detail == null) { boardBody = null; return; }
            // The boards are compared by reference, so only a new board object triggers a redraw.
            if (Net != null && Net.Board != boardShown) FillLeaderboard();
        }
    }
}
