/*
 * Builds the lobby's exclusive-weapon screens inside weaponBody. There are two views: a grid of
 * every troop line's weapons, and a detail page for one weapon. FillWeapons clears weaponBody and
 * picks the view from weaponPage: 0 means the grid, and any other value is the id of the weapon to
 * show. Both the tiles and the page's "All weapons" button change weaponPage and then call
 * FillWeapons again, so each switch rebuilds the whole body. The file also holds the lobby's mode
 * list, class and line names, wardrobe tables and two screenshot helpers.
 */
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View
{
    public sealed partial class Lobby : MonoBehaviour
    {
        /// <summary>A weapon's record on your account, made on the spot if it is new.</summary>
        static ExclusiveRecord WeaponOf(PlayerProfile p, int id)
        {
            // Looks the record up by id. If there is no profile or no match, it returns a new
            // record with Id set, which is not added to p.Exclusives. This lets the grid and page
            // show weapons the account has never touched.
            var r = p?.Exclusives.Find(x => x.Id == id);
            if (r == null) { r = new ExclusiveRecord(); r.Id = id; }
            return r;
        }

        void FillWeapons()
        {
            Clear(weaponBody);
            // With no profile from the network yet, the body stays empty after the clear.
            var mine = Net?.Mine; if (mine == null) return;
            // A nonzero weaponPage is a weapon id, and the detail page is drawn instead of the
            // grid.
            if (weaponPage != 0) { WeaponPage(mine, weaponPage); return; }
            Ui.Size(Gui.Text(weaponBody, "Exclusive weapons", 44, GuiPro.Ink, TextAlignmentOptions.Center), -1, 56);
            Ui.Size(Gui.Text(weaponBody,
                "Each soldier type has its own. Repair it from fragments, redraw it for a higher tier; "
                + "put it on a troop in a match.", 22, GuiPro.InkSoft, TextAlignmentOptions.Center), -1, -1);
            string[] lines = { "Barbarians", "Knights", "Rangers", "Mages" };
            for (int line = 0; line < 4; line++)
            {
                var row = Ui.Rect(weaponBody, lines[line]);
                Ui.HStack(row, 8, 0, TextAnchor.MiddleLeft);
                Ui.Size(row, -1, 160);
                var label = Gui.Text(row, lines[line], 24, GuiPro.Orange, TextAlignmentOptions.Left);
                Ui.Size(label, 112, 160);
                label.alignment = TextAlignmentOptions.MidlineLeft;
                for (int k = 0; k < 6; k++)
                    WeaponTile(row, Rewards.Weapons[line * 6 + k], mine);
            }
        }

        void WeaponTile(RectTransform row, int id, PlayerProfile mine)
        {
            var rec = WeaponOf(mine, id);
            // The frame is picked by tier. A tier-0 weapon, which still needs a repair, gets its
            // picture faded to 45% alpha.
            var cell = Gui.Spawn(WeaponFrame(rec.Tier), row);
            Ui.Size(cell, 162, 156);
            var pic = WeaponStage.Picture(cell, id, 70);
            Gui.TopLeft(pic.rectTransform, 46, 6, 70, 70);
            if (rec.Tier == 0) pic.color = new Color(1, 1, 1, 0.45f);
            // With no table entry for the id, the tile shows the bare id number.
            var name = Gui.Text(cell, PawnTable.Get(id, 1)?.Name ?? id.ToString(), 20, Color.white, TextAlignmentOptions.Center, false, true);
            Gui.TopLeft(name.rectTransform, 4, 76, 154, 28);
            name.enableAutoSizing = true; name.fontSizeMin = 12; name.fontSizeMax = 20;
            // need is the fragment cost of the next step, Cost[Tier]; at MaxTier it is 0 and the
            // "/need" part is dropped. For example, 12 fragments toward a cost of 30 show "12/30
            // frag.", while a max-tier weapon shows "12 frag.".
            int need = rec.Tier >= Exclusives.MaxTier ? 0 : Exclusives.Cost[rec.Tier];
            var tier = Gui.Text(cell, Exclusives.TierName[rec.Tier] + "\n" + rec.Fragments + (need > 0 ? "/" + need : "") + " frag.",
                17, Color.white, TextAlignmentOptions.Center, false, true);
            Gui.TopLeft(tier.rectTransform, 4, 104, 154, 48);
            // Pressing a tile stores its id in weaponPage and rebuilds, which sends FillWeapons on
            // to WeaponPage.
            Gui.Pressable(cell, () => { weaponPage = id; FillWeapons(); });
        }

        void WeaponPage(PlayerProfile mine, int id)
        {
            var rec = WeaponOf(mine, id);
            var head = Ui.Rect(weaponBody, "Head"); Ui.Size(head, -1, 150);
            // The stage frame takes the tier's colour. Tier 0 has no tier colour here and uses the
            // sand shade instead.
            var box = Ui.Panel(head, rec.Tier > 0 ? Hex(Exclusives.TierColour[rec.Tier]) : GuiPro.SandDark, 24, "Stage");
            Gui.TopLeft(box.rectTransform, 10, 0, 150, 150);
            var inner = Ui.Panel(box.rectTransform, GuiPro.SandDark, 20, "Inner");
            Ui.Fill(inner.rectTransform, 5);
            WeaponStageIn(inner.rectTransform, id, GuiPro.SandDark);
            Gui.TopLeft(Gui.Text(head, Exclusives.Name(id), 46, GuiPro.Ink, TextAlignmentOptions.Left).rectTransform, 176, 6, 900, 56);
            Gui.TopLeft(Gui.Text(head,
                WeaponTierWord(rec.Tier) + "  ·  " + rec.Fragments + " fragments  ·  works on the troop's " + PawnTable.Get(id, 1)?.Name + "s",
                26, GuiPro.InkWarm, TextAlignmentOptions.Left).rectTransform, 176, 66, 900, 40);
            if (rec.Tier > 0)
            {
                // Effects are stored as flat pairs of (effect, value) and read two at a time. A
                // trailing odd entry is skipped, and a null array gives an empty effect list.
                var effects = rec.Effects ?? new int[0];
                var effectTexts = new List<string>();
                for (int b = 0; b + 1 < effects.Length; b += 2) effectTexts.Add(Exclusives.EffectText(effects[b], effects[b + 1]));
                Gui.TopLeft(Gui.Text(head, "Attack and HP +" + Exclusives.StatBonus[rec.Tier] + "%  ·  " + string.Join("  ·  ", effectTexts),
                    22, GuiPro.InkSoft, TextAlignmentOptions.Left).rectTransform, 176, 108, 900, 36);
            }
            Ui.Size(Gui.Text(weaponBody, "The tiers", 30, GuiPro.Orange, TextAlignmentOptions.Left), -1, 40);
            // Lists every tier from 1 to MaxTier, drawing the weapon's current tier in dark bold
            // ink. A tier with no special text of its own falls back to the rolled-effects
            // description.
            for (int t = 1; t <= Exclusives.MaxTier; t++)
            {
                string special = Exclusives.SpecialText(id, t) ?? "two rolled effects (recast with iron, smelted from another weapon); no special";
                var line = Gui.Text(weaponBody,
                    WeaponTierWord(t) + "  +" + Exclusives.StatBonus[t] + "% attack and HP: " + special,
                    22, t == rec.Tier ? GuiPro.Ink : GuiPro.InkSoft, TextAlignmentOptions.Left);
                Ui.Size(line, -1, -1);
                if (t == rec.Tier) line.fontStyle = FontStyles.Bold;
            }
            var row = Ui.Rect(weaponBody, "Actions"); Ui.HStack(row, 16, 0, TextAnchor.MiddleLeft); Ui.Size(row, -1, 96);
            // There is an action only below MaxTier. Tier 0 repairs and higher tiers redraw; both
            // cost Cost[Tier] and go through Net.RepairExclusive.
            if (rec.Tier < Exclusives.MaxTier)
            {
                int need = Exclusives.Cost[rec.Tier];
                string what = rec.Tier == 0
                    ? "Repair (" + need + " fragments)" : "Redraw (" + need + " fragments)";
                var act = Gui.Button(row, what, ButtonStyle.Go, () => Net?.RepairExclusive(id), 90, 380);
                // Without enough fragments the button stays visible but inert, and Why holds the
                // reason.
                act.Interactable = rec.Fragments >= need;
                act.Why = "needs " + need + " fragments";
                // UpChance is indexed from tier 1 and divided by 1000 with integer division, so a
                // stored 25500 reads "25%". The guaranteed count says "redraw" for 1 and "redraws"
                // for any other number.
                string note = rec.Tier == 0
                    ? "A repair makes it Tier 3."
                    : "Chance to rise: " + (Exclusives.UpChance[rec.Tier - 1] / 1000) + "%  ·  sure in "
                        + Exclusives.GuaranteedIn(rec) + " redraw" + (Exclusives.GuaranteedIn(rec) == 1 ? "" : "s");
                var side = Gui.Text(row, note, 24, GuiPro.InkSoft, TextAlignmentOptions.Left);
                Ui.Size(side, 620, 90);
                side.alignment = TextAlignmentOptions.MidlineLeft;
            }
            else Ui.Size(Gui.Text(row, "Chosen: the highest tier.", 28, GuiPro.Orange, TextAlignmentOptions.Left), -1, 90);
            var bottom = Ui.Rect(weaponBody, "Bottom"); Ui.HStack(bottom, 16, 0, TextAnchor.MiddleCenter); Ui.Size(bottom, -1, 96);
            // Goes back to the grid: weaponPage 0 makes FillWeapons draw the overview.
            Gui.Button(bottom, "All weapons", ButtonStyle.Secondary, () => { weaponPage = 0; FillWeapons(); }, 90, 280);
            Gui.Button(bottom, "Muster", ButtonStyle.Gold, ShowMuster, 90, 220);
        }

        bool paged = true;

        int shownChanged = -1;
        readonly List<(TextMeshProUGUI text, LobbyState.Room room)> clocks = new List<(TextMeshProUGUI, LobbyState.Room)>();
        readonly HashSet<int> keepExpertise = new HashSet<int>();

        /// <summary>
        /// One entry in the lobby's list of match modes.
        /// </summary>
        sealed class Mode
        {
            public byte id;
            public string name, icon, length, players, blurb, more;
            /// <summary>
            /// ready is set on four of the six Modes (Story, Classic, Quick, Mini) and servers on
            /// three (Classic, Quick, Mini). Brawl and Adventure leave both false.
            /// </summary>
            public bool ready, servers;
        }

        // ---- modes ---------------------------------------------------------
        static readonly Mode[] Modes = new Mode[]
        {
            new Mode { id = MatchModes.Normal, name = "Story Mode", icon = "UI_Common_Home_01_Blue", ready = true,
                length = "Permanent", players = "Shared world",
                blurb = "Build your realm, grow through the eras and face the wilds with everyone else. Begin again any time.",
                more = "The shared world: a lasting realm that keeps going while you are away. Raise your town, train troops, take land and push back raiders and monsters together with the other players (PvE)." },
            new Mode { id = MatchModes.Classic, name = "Classic Match", icon = "UI_Rewards_Trophy_01_Gold", ready = true, servers = true,
                length = "3 days", players = "Up to 50 players",
                blurb = "Start from nothing and fight for the land against other lords.",
                more = "A match of three days. Everyone starts from zero, builds up, then fights the other players for the land. Start a server and bring your friends, or join an open one. Its own rules are still to come: for now it is the shared world's game with players fighting players." },
            new Mode { id = MatchModes.Brawl, name = "Brawl Match", icon = "Misc_Fire_01_Red",
                length = "1 day", players = "10-50 players",
                blurb = "A faster Classic Match, over in a day.",
                more = "A match of one day: the Classic Match at a faster pace, with rules of its own. 10 to 50 players a match." },
            new Mode { id = MatchModes.Quick, name = "Quick Match", icon = "Item_Hourglass_01_Gold", ready = true, servers = true,
                length = "1.5 hours", players = "Up to 20 players",
                blurb = "Race for the win in an hour and a half.",
                more = "A match of an hour and a half. Start a server and bring your friends, or join an open one. Later its buildings and troops will come ready-built, with a fast pace and other ways to win; for now it is the shared world's game with players fighting players." },
            new Mode { id = MatchModes.Mini, name = "Mini Match", icon = "Gear_Weapons_Sword_02", ready = true, servers = true,
                length = "45 min", players = "Up to 10 players",
                blurb = "Small, quick fights between friends.",
                more = "A match of 45 minutes. Start a server and bring your friends, or join an open one. Later it will be about tactics, not building: farm to level your units and change their weapons; for now it is the shared world's game with players fighting players." },
            new Mode { id = MatchModes.Adventure, name = "Adventure", icon = "Item_Compass_01_Gold",
                length = "Solo", players = "1 player",
                blurb = "Be the hero: walk the land yourself with your troops behind you.",
                more = "A map for solo play, seen in third or first person. You are the hero: move around the land yourself, and your troops follow you. An adventure RPG." },
        };

        /// <summary>
        /// Ordered Knight, Barbarian, Ranger, Mage, unlike LineNames, which starts with Barbarians.
        /// An index into one array is not the same line in the other.
        /// </summary>
        static readonly string[] ClassNames = { "Knight", "Barbarian", "Ranger", "Mage" };

        public static readonly Color Selected = new Color(0.12f, 0.48f, 0.95f);

        static readonly int[] WardrobeTints =
        {
            0xFFFFFF, 0x59BF66, 0x267340, 0xD94D4D, 0x8C2626, 0x668CF2, 0x334080,
            0x9966CC, 0xF2CC59, 0x996B47, 0x59595F, 0x26262B, 0xFFEBD9,
        };

        // The wardrobe's hands: which kind of weapon each hand means to wield.
        readonly int[] wardrobeHand = { 8, 0 };

        sealed class WardrobeTarget
        {
            public string Target;
            public string Label;
            public SoldierLooks.LookSpec Spec;
            public int Kind = -1;
        }

        /// <summary>
        /// Same order as the rows of the weapon grid in FillWeapons.
        /// </summary>
        static readonly string[] LineNames = { "Barbarians", "Knights", "Rangers", "Mages" };

        /// <summary>
        /// Appends name with no separator, so Shot("-modes") saves shot-lobby-modes.png and logs
        /// the same suffix.
        /// </summary>
        internal static void Shot(string name)
        {
            ScreenCapture.CaptureScreenshot("shot-lobby" + name + ".png");
            Debug.Log("[Ixtera] lobby shot" + name);
        }

        public enum FriendsTab { Friends, Requests, Add }
    }

    /// <summary>
    /// Test helper that captures the lobby twenty seconds after it starts. It then logs the room,
    /// player and connection state and quits the application.
    /// </summary>
    internal sealed class EnteredShot : MonoBehaviour
    {
        System.Collections.IEnumerator Start()
        {
            yield return new WaitForSeconds(20);
            ScreenCapture.CaptureScreenshot("shot-lobby-entered.png");
            Debug.Log($"[Ixtera] lobby test entered: room {NetClient.Instance?.RoomId} {NetClient.Instance?.RoomName}, player {WorldSession.Me}, online {WorldSession.Online}, status {NetClient.Instance?.Status}");
            // CaptureScreenshot writes at the end of a frame; the extra second lets that finish
            // before Quit.
            yield return new WaitForSeconds(1);
            Application.Quit();
        }
    }
}
