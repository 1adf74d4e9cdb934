/*
 * Builds the lobby's portrait page, the player profile card and the end-of-match result card from
 * profile data, and sends the player's choices through Net. PortraitPage draws one portrait into
 * portraitBody and calls FillPortraits again whenever the keepExpertise set changes; that set is
 * shared by the Expertise toggles and the reroll and repair buttons. ShowProfile sets profileUid,
 * asks the client for that profile and calls FillProfile, which shows a loading line until
 * net.Viewed matches profileUid; RefreshProfile redraws the card while it is open, unless the name
 * field has focus. Avatar stacks layers whose sprites come from PictureSprite and SpriteOf, and
 * ShowResult lists the standings and, through Gains, the fragments won.
 */
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using Mathf = UnityEngine.Mathf;
using UnityEngine.UI;

namespace Ixtera.View
{
    public sealed partial class Lobby : MonoBehaviour
    {
        // One portrait's page: its stage, its tier and the next one, its
        // Expertise, the repair, the exchange and wearing it as a picture.
        void PortraitPage(PlayerProfile mine, int id)
        {
            // KeepCost is the price in Ingots of each Expertise kept, charged by a reroll and by a
            // redraw but not by a first repair. RerollCost is the Coin price of every reroll. For
            // example, keeping 2 Expertise on a reroll costs 100 Coins and 10 Ingots.
            const int KeepCost = 5;
            const int RerollCost = 100;

            HeroKit.Portrait portrait = HeroKit.GetPortrait(id);
            PortraitRecord rec = RecordOf(mine, id);

            RectTransform head = Ui.Rect(portraitBody, "Head");
            Ui.Size(head, -1f, 200f);

            // Once repaired, the outer panel takes the tier colour and the inner panel, inset by
            // 5, leaves a coloured rim. A damaged portrait uses SandDark for both panels, so it
            // shows no rim.
            RectTransform stage = Ui.Panel(head, rec.Tier > 0 ? TierColour(rec.Tier) : GuiPro.SandDark, 24f, "Stage").rectTransform;
            Gui.TopLeft(stage, 10f, 0f, 180f, 200f);

            RectTransform inner = Ui.Panel(stage, GuiPro.SandDark, 20f, "Inner").rectTransform;
            Ui.Fill(inner, 5f);
            HeroStageIn(inner, id, GuiPro.SandDark);

            Gui.TopLeft(Gui.Text(head, portrait.Name, 52f, GuiPro.Ink, TextAlignmentOptions.Left).rectTransform,
                        210f, 4f, 700f, 60f);

            // ClassNames is indexed with Class - 1, so portrait classes are expected to start at
            // 1.
            Gui.TopLeft(Gui.Text(head,
                                 "A " + ClassNames[portrait.Class - 1] + " portrait  ·  " + TierWord(rec.Tier) + "\n"
                                 + $"Signature Expertise: <b>{portrait.SignatureName}</b>{(rec.Tier > 0 ? "" : " (once repaired)")}\n{rec.Fragments} fragments",
                                 26f, GuiPro.InkWarm, TextAlignmentOptions.Left).rectTransform, 210f, 66f, 760f, 110f);

            // What it gives now, and what the next tier would give.
            int next = Mathf.Min(Portraits.MaxTier, Mathf.Max(1, rec.Tier + 1));

            string now = rec.Tier > 0
                             ? $"<b>Now</b>: HP and attack +{Portraits.StatBonus(rec.Tier)}%, {Portraits.ExpertiseSlots(rec.Tier)} Expertise"
                             : "<b>Damaged</b>: repair it to lead armies with it";

            // next is the tier above the current one, kept between 1 and MaxTier. At tier 0 it is
            // Max(1, 1) = 1, so a damaged portrait's second line describes Tier 1. At MaxTier this
            // line shows "The highest tier." instead.
            string then = rec.Tier >= Portraits.MaxTier
                              ? "The highest tier."
                              : $"<b>{Portraits.TierName[next]}</b>: HP and attack +{Portraits.StatBonus(next)}%, {Portraits.ExpertiseSlots(next)} Expertise";

            Ui.Size(Gui.Text(portraitBody, now + "\n" + then, 26f, GuiPro.Ink, TextAlignmentOptions.Left));

            // The Expertise and reroll rows only exist for a repaired portrait.
            if (rec.Tier > 0)
            {
                // Only what the portrait still has can be kept.
                keepExpertise.RemoveWhere(e => System.Array.IndexOf(rec.Expertise ?? new int[0], e) < 0);

                // kept is counted after the pruning above, so the price covers only Expertise the
                // portrait still holds.
                int kept = keepExpertise.Count;

                Ui.Size(Gui.Text(portraitBody,
                                 $"Expertise  <size=22><color={UiTheme.Html(GuiPro.InkSoft)}>tap to keep one ({KeepCost} Ingots each); the signature always stays</color></size>",
                                 30f, GuiPro.InkWarm, TextAlignmentOptions.Left), -1f, 44f);

                RectTransform expertiseRow = Ui.Rect(portraitBody, "Expertise");
                Ui.HStack(expertiseRow, 12f, anchor: TextAnchor.MiddleLeft);
                Ui.Size(expertiseRow, -1f, 70f);

                // A null Expertise array is treated as empty, so no buttons are made.
                foreach (int expertise in rec.Expertise ?? new int[0])
                {
                    // The handler captures this per-iteration copy of the id.
                    int keepId = expertise;
                    bool signature = expertise == portrait.Signature;
                    bool keeping = keepExpertise.Contains(expertise);

                    TextMeshProUGUI label = Gui.Button(expertiseRow, (keeping ? "Keep: " : "") + HeroKit.ExpertiseName(expertise),
                                                       signature ? ButtonStyle.Gold : keeping ? ButtonStyle.Primary : ButtonStyle.Secondary,
                                                       () =>
                                                       {
                                                           // Tapping the signature does nothing, so the
                                                           // signature is never added to keepExpertise here and
                                                           // never priced.
                                                           if (signature)
                                                           {
                                                               return;
                                                           }

                                                           // Remove returns false when the id is absent, so one
                                                           // tap toggles it: a kept id is dropped and any other
                                                           // id is added. FillPortraits then rebuilds the page,
                                                           // which refreshes the labels, styles and prices.
                                                           if (!keepExpertise.Remove(keepId))
                                                           {
                                                               keepExpertise.Add(keepId);
                                                           }

                                                           FillPortraits();
                                                       }, 64f, 228f).GetComponentInChildren<TextMeshProUGUI>();

                    // Auto-sizing from 14 to 24 lets long Expertise names fit the 228-wide button.
                    // The null check covers a button that has no TextMeshProUGUI child.
                    if (label != null)
                    {
                        label.enableAutoSizing = true;
                        label.fontSizeMin = 14f;
                        label.fontSizeMax = 24f;
                    }
                }

                RectTransform reroll = Ui.Rect(portraitBody, "Reroll");
                Ui.HStack(reroll, 16f, anchor: TextAnchor.MiddleLeft);
                Ui.Size(reroll, -1f, 84f);

                // With 3 kept, this reads "100 Coins + 15 Ingots". With none kept, only the Coins
                // are named.
                string price = $"{RerollCost} Coins" + (kept > 0 ? $" + {kept * KeepCost} Ingots" : "");

                // A new list is built from keepExpertise when the button is pressed, so later
                // toggles don't change the list sent. Nothing is sent when Net is null.
                UiButton rerollButton = Gui.Button(reroll, "Reroll (" + price + ")", ButtonStyle.Primary,
                                                   () => Net?.RerollExpertise(id, new List<int>(keepExpertise)), 80f, 420f);

                // The button needs both currencies. Why names the Coins first when both are short,
                // and otherwise the Ingots.
                rerollButton.Interactable = mine.Coins >= RerollCost && mine.Ingots >= kept * KeepCost;
                rerollButton.Why = mine.Coins < RerollCost ? $"needs {RerollCost} Coins" : $"needs {kept * KeepCost} Ingots";

                TextMeshProUGUI purse = Gui.Text(reroll,
                                                 $"You have {mine.Coins:N0} Coins and {mine.Ingots:N0} Ingots. A redraw rerolls them too, keeping the same ones.",
                                                 22f, GuiPro.InkSoft, TextAlignmentOptions.Left);
                Ui.Size(purse, 520f, 80f);
                purse.alignment = TextAlignmentOptions.MidlineLeft;
            }

            RectTransform actions = Ui.Rect(portraitBody, "Actions");
            Ui.HStack(actions, 16f, anchor: TextAnchor.MiddleLeft);
            Ui.Size(actions, -1f, 100f);

            // Repair or redraw is offered below MaxTier. Cost is indexed by the current tier, so
            // Cost[0] is the price of the first repair.
            if (rec.Tier < Portraits.MaxTier)
            {
                int cost = Portraits.Cost[rec.Tier];

                UiButton repair = Gui.Button(actions,
                                             rec.Tier == 0 ? $"Repair ({cost} fragments)" : $"Redraw ({cost} fragments)",
                                             ButtonStyle.Go,
                                             () => Net?.RepairPortrait(id, new List<int>(keepExpertise)), 92f, 380f);

                // A first repair (tier 0) charges no Ingots for keeping. Every later redraw
                // charges KeepCost for each id in keepExpertise.
                int ingots = rec.Tier == 0 ? 0 : keepExpertise.Count * KeepCost;

                repair.Interactable = rec.Fragments >= cost && mine.Ingots >= ingots;
                // When both are short, the missing fragments are named before the Ingots.
                repair.Why = rec.Fragments < cost ? $"needs {cost} fragments" : $"keeping needs {ingots} Ingots";

                int sure = Portraits.GuaranteedIn(rec);

                // UpChance is shown divided by 1000 as a percent with up to three decimals, so
                // 2500 reads "2.5%". "redraw" takes an "s" unless sure is 1.
                string odds = rec.Tier == 0
                                  ? "A repair always gives a tier: most likely Tier 7."
                                  : $"Chance to rise: {Portraits.UpChance(rec.Tier) / 1000f:0.###}%  ·  sure in {sure} redraw{(sure == 1 ? "" : "s")}";

                TextMeshProUGUI oddsText = Gui.Text(actions, odds, 24f, GuiPro.InkSoft, TextAlignmentOptions.Left);
                Ui.Size(oddsText, 560f, 92f);
                oddsText.alignment = TextAlignmentOptions.MidlineLeft;
            }
            else
            {
                // At MaxTier this line stands in place of the repair button.
                Ui.Size(Gui.Text(actions, "Chosen: the highest tier.", 28f, GuiPro.Orange, TextAlignmentOptions.Left), -1f, 92f);
            }

            // The exchange counts the fragments of the OTHER portraits of this
            // one's class, the most plentiful first.
            List<int> spares = new List<int>();

            // spares holds one entry per fragment, repeating the portrait id. For example,
            // portrait 4 with 2 fragments and portrait 7 with 3 give [4, 4, 7, 7, 7].
            foreach (HeroKit.Portrait other in HeroKit.Portraits)
            {
                if (other.Class == portrait.Class && other.Id != id)
                {
                    // count is read once at the start, so the loop adds exactly that many copies
                    // of the id.
                    for (int count = RecordOf(mine, other.Id).Fragments, k = 0; k < count; k++)
                    {
                        spares.Add(other.Id);
                    }
                }
            }

            // Comparing b's count to a's sorts by fragment count in descending order. The example
            // [4, 4, 7, 7, 7] becomes [7, 7, 7, 4, 4], so the exchange takes all three fragments
            // from portrait 7.
            spares.Sort((a, b) => RecordOf(mine, b).Fragments.CompareTo(RecordOf(mine, a).Fragments));

            RectTransform exchange = Ui.Rect(portraitBody, "Exchange");
            Ui.HStack(exchange, 16f, anchor: TextAnchor.MiddleLeft);
            Ui.Size(exchange, -1f, 96f);

            UiButton exchangeButton = Gui.Button(exchange, "Exchange 3 for 1", ButtonStyle.Primary,
                                                 () =>
                                                 {
                                                     // The handler checks the count again before using
                                                     // the first three spares, alongside the disabled
                                                     // state set below.
                                                     if (spares.Count >= 3)
                                                     {
                                                         Net?.ExchangePortrait(spares[0], spares[1], spares[2], id);
                                                     }
                                                 }, 88f, 300f);

            // Why names the class with a plain "s" appended to make the plural.
            exchangeButton.Interactable = spares.Count >= 3;
            exchangeButton.Why = "needs 3 fragments of other " + ClassNames[portrait.Class - 1] + "s";

            TextMeshProUGUI exchangeText = Gui.Text(exchange,
                                                    $"3 fragments of other {ClassNames[portrait.Class - 1]}s ({spares.Count} spare) become 1 of {portrait.Name}.",
                                                    24f, GuiPro.InkSoft, TextAlignmentOptions.Left);
            Ui.Size(exchangeText, 640f, 88f);
            exchangeText.alignment = TextAlignmentOptions.MidlineLeft;

            RectTransform bottom = Ui.Rect(portraitBody, "Bottom");
            Ui.HStack(bottom, 16f, anchor: TextAnchor.MiddleCenter);
            Ui.Size(bottom, -1f, 100f);

            // The button sets portraitPage to 0 and then rebuilds with FillPortraits.
            Gui.Button(bottom, "All portraits", ButtonStyle.Secondary,
                       () => { portraitPage = 0; FillPortraits(); }, 90f, 280f);

            // This "portrait:<id>" string is the avatar format that PictureSprite reads back
            // through Avatars.PortraitOf. It is also compared with mine.Avatar to tell whether the
            // portrait is already worn.
            string picture = "portrait:" + id;

            if (rec.Tier > 0)
            {
                bool worn = mine.Avatar == picture;

                // SetProfile is sent with the current name, so only the avatar changes.
                UiButton wear = Gui.Button(bottom, worn ? "Your picture" : "Wear as picture", ButtonStyle.Gold,
                                           () => Net?.SetProfile(mine.Name, picture), 90f, 300f);

                // The button is disabled while this portrait is the current picture.
                wear.Interactable = !worn;
                wear.Why = "you wear it already";
            }
        }

        // An avatar's sprite: a fixed picture by its own name, a portrait by
        // its number ("portrait:15") and the plain head for anything else.
        public static string PictureSprite(string avatar) =>
            System.Array.IndexOf(Avatars.Pictures, avatar) >= 0
                ? avatar
                : Avatars.PortraitOf(avatar) switch
                {
                    0 => "Characters_01_Head",
                    int p => "portrait_" + p,
                };

        // A sprite by name, from the Pro set or else from the theme's icons.
        public static Sprite SpriteOf(string name) =>
              (Gui.Pro != null ? Gui.Pro.Sprite(name) : null)
            ?? (Ui.Theme != null ? Ui.Theme.Icon(name) : null);

        // One colour per tier, shared by the hero's ring and the portrait block.
        public static Color TierColour(int tier)
        {
            // The tier is clamped to 0..MaxTier before indexing, so a tier outside that range
            // takes the nearest end's colour. The return value of TryParseHtmlString is not
            // checked.
            ColorUtility.TryParseHtmlString(Portraits.TierColour[Mathf.Clamp(tier, 0, Portraits.MaxTier)], out Color colour);

            return colour;
        }

        // One avatar: a background, the picture and a ring, all centred on
        // the same point.
        public static RectTransform Avatar(Transform parent, string avatar, int tier, float size,
                                           Color? ring = null)
        {
            // rt is a size × size square. Every layer is centred on its middle, sized size ×
            // share. Later layers are later siblings, so they draw over earlier ones.
            RectTransform rt = Ui.Rect(parent, "Avatar");

            void Layer(string sprite, float share, Color colour)
            {
                // The sprite is looked for in three places in turn: Gui.Picture first, then
                // SpriteOf, then for portraits the stage bust below. The image is hidden whenever
                // a step leaves it without a sprite.
                UnityEngine.UI.Image image = Gui.Picture(rt, sprite, size * share);

                if (image.sprite == null)
                {
                    image.sprite = SpriteOf(sprite);
                    image.enabled = image.sprite != null;
                }

                // A portrait is a character above the waist, so where there is
                // no UI picture of it the sheet's own portrait is the picture.
                if (image.sprite == null && sprite.StartsWith("portrait_")
                    && int.TryParse(sprite.Substring(9), out int id))
                {
                    // Substring(9) skips the nine characters of "portrait_", so "portrait_15"
                    // gives id 15.
                    image.sprite = HeroStage.Bust(id);
                    image.enabled = image.sprite != null;
                }

                Ui.At(image.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                      Vector2.zero, new Vector2(size * share, size * share));

                // The colour tints the sprite. White keeps the picture's own colours.
                image.color = colour;
            }

            Ui.At(rt, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size, size));

            // Tier 8 gets a red glow behind it.
            if (tier >= Portraits.MaxTier)
            {
                // At share 1.5 the glow reaches past the avatar's square. It is added first, so it
                // sits behind every other layer.
                Layer("Glow_Circle_01_256", 1.5f, new Color(1f, 0.45f, 0.4f, 0.8f));
            }

            Layer("ProfileFrame_01_White_Bg", 1f, GuiPro.Sand);
            // At 0.78 of the size, the picture leaves a band for the border ring drawn on top.
            Layer(PictureSprite(avatar), 0.78f, Color.white);
            // The ring uses an explicit ring colour first, then the tier colour for a repaired
            // tier, and InkWarm for tier 0.
            Layer("ProfileFrame_01_White_Border_l", 1f, ring ?? (tier > 0 ? TierColour(tier) : GuiPro.InkWarm));

            return rt;
        }

        // A player's page: picture, name, their UID to hand out, and every mode.
        void ShowProfile(int uid)
        {
            // Net is read once, so the checks and calls below all use the same client.
            NetClient net = Net;

            // With no client, or a client that needs a login or has failed, the login screen opens
            // instead.
            if (net == null || net.Status is NetClient.State.NeedLogin or NetClient.State.Failed)
            {
                ShowLogin();

                return;
            }

            // A uid of 0 means the player's own profile.
            profileUid  = uid == 0 ? net.Uid : uid;
            choosingPicture  = false;

            // A cached profile of another player is dropped. Until the reply to AskProfile
            // arrives, FillProfile shows the loading line.
            if (net.Viewed == null || net.Viewed.Uid != profileUid)
            {
                net.Viewed = null;
            }

            // The request only asks for the profile, so the first FillProfile below may show just
            // "Loading the profile...".
            net.AskProfile(profileUid);

            RectTransform popup = Popup(1180);

            // The card is as tall as its content.
            profileBody = Ui.Rect(popup, "Profile");
            Ui.VStack(profileBody, 18f, 0, TextAnchor.UpperLeft);

            // FillProfile needs profileBody and profileUid, which are set just above.
            FillProfile();
        }

        // Rebuilds the profile, if it is still open.
        void RefreshProfile()
        {
            // A missing body or detail means the card has closed. Clearing profileBody makes later
            // refreshes stop at the first check.
            if (profileBody == null || detail == null)
            {
                profileBody = null;

                return;
            }

            // Never while the name is being typed: a rename or a pick would
            // throw away what has been written for no reason.
            if (profileName != null && profileName.isFocused)
            {
                return;
            }

            FillProfile();
        }

        void FillProfile()
        {
            // profileName is reset because Clear removes the old field. MyEdits sets it again on
            // the player's own page, so the focus check in RefreshProfile only sees a live field.
            Clear(profileBody);
            profileName = null;

            NetClient net = Net;
            PlayerProfile p = net?.Viewed;

            // The loading line also covers a reply that belongs to a different uid.
            if (p == null || p.Uid != profileUid)
            {
                Ui.Size(Gui.Text(profileBody, "Loading the profile...", 32f, GuiPro.InkSoft, TextAlignmentOptions.Center),
                        -1f, 120f);

                return;
            }

            // mine decides whether the picture is pressable, the edit row appears, and the
            // fragment pick is offered.
            bool mine = p.Uid == net.Uid;

            // The frame, the name, the portrait, and the level beside them.
            RectTransform head = Ui.Rect(profileBody, "Head");
            Ui.Size(head, -1f, 170f);

            RectTransform pic = Ui.Rect(head, "Picture");
            Gui.TopLeft(pic, 0f, 5f, 160f, 160f);
            Avatar(pic, p.Avatar, p.BestTier, 160f);

            if (mine)
            {
                // Each tap flips the picker and rebuilds the card.
                Gui.Pressable(pic, () => { choosingPicture = !choosingPicture; FillProfile(); });
            }

            // The name up to the Level bar, and never over it.
            TextMeshProUGUI name = Gui.Text(head, p.Name, 46f, GuiPro.Ink, TextAlignmentOptions.Left);

            // The 620-wide box with no wrapping, auto-sized from 46 down to 24, keeps the name
            // left of the level badge, which starts at x 830.
            Gui.TopLeft(name.rectTransform, 190f, 12f, 620f, 60f);
            name.textWrappingMode = TextWrappingModes.NoWrap;
            name.enableAutoSizing = true;
            name.fontSizeMin = 24f;
            name.fontSizeMax = 46f;

            int best = p.BestTier;
            string bestStatus = best > 0 ? "Best portrait: " + TierWord(best) : "No portraits repaired yet";

            Gui.TopLeft(Gui.Text(head, $"UID {p.Uid}\n{bestStatus}", 26f, GuiPro.InkSoft,
                                 TextAlignmentOptions.Left).rectTransform, 190f, 78f, 620f, 80f);

            // The Copy button sits at x 340, on the UID line.
            CopyUid(head, p.Uid, 340f, 74f);

            LevelBadge(head, p.Level, p.Xp, 830f, 12f, 230f);

            if (mine)
            {
                MyEdits(p);
            }

            // Picking a picture is the whole card then: nothing below is
            // relevant, and the sheet is too small for both at once.
            if (choosingPicture)
            {
                return;
            }

            // Two tabs: the match records and the collection.
            RectTransform tabs = Ui.Rect(profileBody, "Tabs");
            Ui.HStack(tabs, 14f, anchor: TextAnchor.MiddleLeft);
            Ui.Size(tabs, -1f, 76f);

            Gui.Button(tabs, "Match records", showCollection ? ButtonStyle.Secondary : ButtonStyle.Primary,
                       () => { showCollection = false; FillProfile(); }, 70f, 280f);
            Gui.Button(tabs, "Collection", showCollection ? ButtonStyle.Primary : ButtonStyle.Secondary,
                       () => { showCollection = true; FillProfile(); }, 70f, 280f);

            // The pick button appears only on the player's own page, and only when a choice is
            // waiting. "fragment" takes an "s" unless exactly one choice is waiting.
            if (mine && p.Choices > 0)
            {
                Gui.Button(tabs, $"Pick {p.Choices} fragment{(p.Choices == 1 ? "" : "s")}", ButtonStyle.Gold,
                           ShowChoice, 70f, 300f);
            }

            if (showCollection)
            {
                // The rest of the sheet, with its own scroll.
                RectTransform gallery = Ui.Rect(profileBody, "Collection");
                // The gallery is shorter on the player's own page (470 against 560), which leaves
                // room for the name row that MyEdits adds above it.
                Ui.Size(gallery, -1f, mine ? 470 : 560);

                // Scroll returns the content column, so the collection fills that column.
                OwnedCollection(Scroll(gallery), p, mine);

                return;
            }

            // The player's own record in each of the three modes.
            foreach (byte mode in new byte[] { MatchModes.Classic, MatchModes.Quick, MatchModes.Mini })
            {
                // p.Modes is indexed by the mode byte.
                ModeRecord record = p.Modes[mode];
                // A Best of 0 means no placing yet, and it is shown as "-".
                string bestPlace = record.Best > 0 ? Place(record.Best) : "-";

                Ui.Size(Gui.Text(profileBody,
                                 $"<b>{MatchModes.Name(mode)}</b>   played {record.Played}  ·  wins {record.Wins}  ·  top 3: {record.Top3}  ·  best {bestPlace}",
                                 26f, GuiPro.InkWarm, TextAlignmentOptions.Left), -1f, 40f);
            }

            Ui.Size(Gui.Text(profileBody,
                             "Fragments, Bronze Tallies and Coins are won in Classic, Quick and Mini Matches: the higher you finish, the more you get.",
                             22f, GuiPro.InkFaint, TextAlignmentOptions.Left));
        }

        // The gallery's own scroller: a masked viewport and a content column
        // growing down.
        static RectTransform Scroll(RectTransform area)
        {
            // The view fills the area and RectMask2D clips the content to it. The fully
            // transparent Image gives the ScrollRect a graphic to catch drags, including drags on
            // empty space.
            RectTransform view = Ui.Rect(area, "View");
            Ui.Fill(view);
            view.gameObject.AddComponent<RectMask2D>();
            view.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0f);

            RectTransform content = Ui.Rect(view, "Content");

            // The content is anchored to the top and stretched across, with its pivot at the top.
            // FitContent grows only its height, so it extends downward from the top edge.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = Vector2.zero;

            // The 20 units of bottom padding leave space below the last item when scrolled to the
            // end.
            Ui.VStack(content, 12f).padding = new RectOffset(0, 0, 0, 20);
            Ui.FitContent(content, false, true);

            ScrollRect scroll = view.gameObject.AddComponent<ScrollRect>();

            scroll.content = content;
            scroll.viewport = view;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped stops the content at its edges without bouncing.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 60f;

            return content;
        }

        // The UID beside the player's own name, with a Copy button that says so.
        static void CopyUid(RectTransform parent, int uid, float x, float y)
        {
            // button is declared before the call so the handler can reach the finished button
            // through the variable.
            UiButton button = null;

            button = Gui.Button(parent, "Copy", ButtonStyle.Secondary,
                                () =>
                                {
                                    // The UID is copied to the system clipboard as plain digits.
                                    GUIUtility.systemCopyBuffer = uid.ToString();

                                    TMP_Text text = button != null ? button.GetComponentInChildren<TMP_Text>() : null;

                                    if (text != null)
                                    {
                                        // The label stays "Copied" until the card is rebuilt.
                                        text.text = "Copied";
                                    }
                                }, 40f, 110f);

            // The button is placed at the given coordinates, with the same 110 × 40 size it was
            // created with.
            Gui.TopLeft(button.transform as RectTransform, x, y, 110f, 40f);
        }

        /// <summary>
        /// Shorthand that writes the heading into profileBody.
        /// </summary>
        void Heading(string text)
        {
            Heading(profileBody, text);
        }

        void Heading(RectTransform into, string text)
        {
            Ui.Size(Gui.Text(into, text, 32f, GuiPro.Orange, TextAlignmentOptions.Left), -1f, 48f);
        }

        // 1st, 2nd, 3rd, 4th ... 11th, 12th, 13th ... 21st.
        static string Place(int n)
        {
            // Remainders 11 to 13 of n % 100 always take "th", so 11 gives 11th and 112 gives
            // 112th. Otherwise the last digit decides: 21 gives 21st, 22 gives 22nd, 103 gives
            // 103rd and 0 gives 0th.
            string suffix = n % 100 is 11 or 12 or 13
                                ? "th"
                                : (n % 10) switch
                                   {
                                       1 => "st",
                                       2 => "nd",
                                       3 => "rd",
                                       _ => "th"
                                   };

            return n + suffix;
        }

        // Your own page: change your name any time, and choose a picture
        // from the pictures shipped with the game or from the repaired
        // portraits.
        void MyEdits(PlayerProfile p)
        {
            RectTransform row = Ui.Rect(profileBody, "Name");
            Ui.HStack(row, 16f, anchor: TextAnchor.MiddleLeft);
            Ui.Size(row, -1f, 96f);

            // The field is kept in profileName so RefreshProfile can hold off while the player
            // types in it.
            profileName = Gui.Field(row, "Your name", p.Name, 18, false);
            profileName.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

            // The handler captures this local, so it reads the field it was built with, even after
            // profileName is cleared by a rebuild.
            InputField field = profileName;

            Gui.Button(row, "Rename", ButtonStyle.Primary,
                       () =>
                       {
                           // The typed name is passed through Net.Clean with the field's limit of
                           // 18. An empty result is refused with a toast.
                           string clean = Ixtera.Sim.Net.Clean(field.text, 18);

                           if (clean.Length == 0)
                           {
                               Toast("A name, please");

                               return;
                           }

                           // The current avatar is sent back unchanged, so only the name changes.
                           Net?.SetProfile(clean, p.Avatar);

                           // A holding note, not a result: the profile itself
                           // arrives a moment later.
                           Toast("Saved");
                       }, 84f, 190f);

            Gui.Button(row, choosingPicture ? "Done" : "Picture", ButtonStyle.Secondary,
                       () => { choosingPicture = !choosingPicture; FillProfile(); }, 84f, 190f);

            // The picture grid is built only while the picker is open.
            if (!choosingPicture)
            {
                return;
            }

            RectTransform grid = Ui.Rect(profileBody, "Pictures");
            UnityEngine.UI.GridLayoutGroup layout = grid.gameObject.AddComponent<UnityEngine.UI.GridLayoutGroup>();

            layout.cellSize        = new Vector2(96f, 96f);
            layout.spacing         = new Vector2(10f, 12f);
            layout.constraint      = UnityEngine.UI.GridLayoutGroup.Constraint.FixedColumnCount;
            // The grid has 8 fixed columns of 96 × 96 cells.
            layout.constraintCount = 8;
            layout.childAlignment  = TextAnchor.UpperCenter;

            // The choices are the shipped pictures followed by one "portrait:<id>" entry for each
            // repaired portrait.
            List<string> choices = new List<string>(Avatars.Pictures);

            foreach (PortraitRecord record in p.Portraits)
            {
                if (record.Repaired)
                {
                    choices.Add("portrait:" + record.Id);
                }
            }

            foreach (string avatar in choices)
            {
                string chosen = avatar;

                RectTransform tile = Ui.Rect(grid, "Pick " + avatar);

                int id = Avatars.PortraitOf(avatar);
                // A portrait's ring uses the tier found in p.Portraits. Shipped pictures count as
                // tier 0.
                int tier = id != 0 ? p.Portraits.Find(x => x.Id == id).Tier : 0;

                // The current picture is ringed in Selected. Every other choice uses Avatar's
                // default ring.
                Avatar(tile, avatar, tier, 92f, avatar == p.Avatar ? Selected : (Color?)null);

                Gui.Pressable(tile,
                              () =>
                              {
                                  // Picking the picture already worn sends nothing.
                                  if (chosen == p.Avatar)
                                  {
                                      return;
                                  }

                                  // The new picture goes out with the unchanged name. Clearing
                                  // choosingPicture takes effect the next time FillProfile runs.
                                  Net?.SetProfile(p.Name, chosen);
                                  choosingPicture = false;
                              });
            }
        }

        void ShowResult(MatchResult res)
        {
            // me is the player's own row and may be null.
            RectTransform popup = Popup(960);
            MatchResult.Row me = res.Mine;

            Ui.Size(Gui.Text(popup, MatchModes.Name(res.Mode) + " over", 46f, GuiPro.Ink, TextAlignmentOptions.Center), -1f, 60f);
            Ui.Size(Gui.Text(popup, res.RoomName, 28f, GuiPro.InkSoft, TextAlignmentOptions.Center), -1f, 40f);

            // entrants is the highest rank in the rows, not the number of rows. For example, ranks
            // 1, 2, 2 and 4 give "of 4".
            int entrants = 0;

            foreach (MatchResult.Row x in res.Rows)
            {
                entrants = Mathf.Max(entrants, x.Rank);
            }

            // Without a row of the player's own, the card skips the headline and the rewards.
            if (me != null)
            {
                string headline = "You finished " + Place(me.Rank) + " of " + entrants;

                // A non-zero Team means the player finished with a party.
                if (me.Team != 0)
                {
                    headline += " (with your party)";
                }

                Ui.Size(Gui.Text(popup, headline, 40f, me.Rank == 1 ? GuiPro.Orange : GuiPro.InkWarm,
                                 TextAlignmentOptions.Center), -1f, 56f);

                // An uncounted row gets no rewards. Zero tiles explains it as holding no land, and
                // anything else as joining too late.
                if (!me.Counted)
                {
                    Ui.Size(Gui.Text(popup,
                                     me.Tiles == 0 ? "No rewards: you held no land at the end."
                                                   : "No rewards: you joined too late (a quarter of the match is needed).",
                                     26f, GuiPro.InkSoft, TextAlignmentOptions.Center), -1f, 44f);
                }
                else
                {
                    Gains(popup, res, me);
                }
            }

            // The standings.
            Ui.Size(Gui.Text(popup, "Standings", 32f, GuiPro.Orange, TextAlignmentOptions.Left), -1f, 46f);

            // At most Shown rows are listed.
            const int Shown = 10;
            int shown = 0;

            foreach (MatchResult.Row row in res.Rows)
            {
                // On the eleventh row, the post-increment compares 10 with Shown and writes the
                // rest as a count. For example, 14 rows show the first 10 and "... and 4 more".
                if (shown++ == Shown)
                {
                    Ui.Size(Gui.Text(popup, $"... and {res.Rows.Count - Shown} more", 24f, GuiPro.InkFaint,
                                     TextAlignmentOptions.Left), -1f, 36f);

                    break;
                }

                string counted = row.Counted
                                     ? $"{row.Hero} hero · {row.Weapon} weapon{(row.Choice > 0 ? " · 1 of choice" : "")}"
                                     : "not counted";

                // The player's own name is bold.
                string who = row.Uid == res.MyUid ? $"<b>{row.Name}</b>" : row.Name;

                Ui.Size(Gui.Text(popup,
                                 $"{Place(row.Rank)}   {who}   <color={UiTheme.Html(GuiPro.InkSoft)}>{row.Tiles} plots  ·  {counted}</color>",
                                 26f, GuiPro.InkWarm, TextAlignmentOptions.Left), -1f, 38f);
            }

            // The bottom row: a choice waiting appears NOW, next to OK,
            // instead of the player having to reopen their profile.
            RectTransform buttons = Ui.Rect(popup, "Buttons");
            Ui.HStack(buttons, 16f, anchor: TextAnchor.MiddleCenter);
            Ui.Size(buttons, -1f, 100f);

            // When Net or Net.Mine is missing, ?? 1 makes the check pass, so the pick button shows
            // whenever the row earned a choice. Otherwise it needs Choices above 0.
            if (me != null && me.Choice > 0 && (Net?.Mine?.Choices ?? 1) > 0)
            {
                Gui.Button(buttons, "Pick your fragment", ButtonStyle.Gold, ShowChoice, 96f, 320f);
            }

            // OK closes the card through CloseDetail.
            Gui.Button(buttons, "OK", ButtonStyle.Go, CloseDetail, 96f, 220f);
        }

        // What the player won: hero and weapon fragments, and the extra
        // fragment's choice.
        void Gains(RectTransform card, MatchResult res, MatchResult.Row me)
        {
            // Line writes nothing when n is 0, so an empty category leaves no line.
            void Line(string what, int n, List<string> names)
            {
                if (n == 0)
                {
                    return;
                }

                Ui.Size(Gui.Text(card, $"<b>{n} {what} fragment{(n == 1 ? "" : "s")}</b>: " + string.Join(", ", names),
                                 26f, GuiPro.Ink, TextAlignmentOptions.Left));
            }

            List<string> heroes = new List<string>();
            List<string> weapons = new List<string>();

            foreach ((byte kind, int id, int count) in res.Gains)
            {
                // Kind 0 entries are heroes, named with Rewards.Name. Any other kind is treated as
                // a weapon and named after the pawn in PawnTable, falling back to the id number
                // when Get gives nothing.
                string name = kind != 0 ? PawnTable.Get(id, 1)?.Name ?? id.ToString() : Rewards.Name(kind, id);

                (kind == 0 ? heroes : weapons).Add(count > 1 ? $"{name} x{count}" : name);
            }

            // The counts in the headings come from the row, while the names come from res.Gains. A
            // name with count 3 reads "Name x3".
            Line("hero", me.Hero, heroes);
            Line("exclusive weapon", me.Weapon, weapons);

            // The extra choice is only announced here. It is made through the pick button below
            // the standings.
            if (me.Choice > 0)
            {
                Ui.Size(Gui.Text(card, "<b>+1 fragment of your choice</b>: any hero or any soldier's exclusive weapon.",
                                 26f, GuiPro.Orange, TextAlignmentOptions.Left));
            }
        }
    }
}
