/*
 * Draws the Altar building's popup: a filterable catalogue of heroes to recruit, the player's hero
 * places, and the Altar's queue of recruits and bring-backs. Draw rebuilds everything from the
 * World on each call and keeps the player's choices in popup state under the keys "line" (class
 * tab), "job" (job tab), "pick" (selected hero) and one scroll offset per tab pair. Entries builds
 * the catalogue, and Rank orders it and drives the tab counts. WhyHire gates the Recruit button;
 * Confirm then sends the Hire command. Card shows one hero's skills and can open Confirm, and the
 * places row sends Revive and CancelHire commands.
 */
using System;
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View
{
    // Altar: recruit a named or class hero, see who holds the Altar's places, and bring fallen
    // heroes back through the Altar's queue.
    public static class AltarPopup
    {
        /// <summary>
        /// Layout width of the popup content. The bowl is W - 80 wide, and the gap between hero
        /// places is derived from it.
        /// </summary>
        private const float W = 1560f;
        /// <summary>
        /// Cap on HireQueue length. WhyHire and the Bring back button both refuse at this count,
        /// and the queue strip always draws exactly this many frames.
        /// </summary>
        private const int QueueMax = 3;

        /// <summary>
        /// Hooks Draw in as the drawer for the Altar building type; Draw then receives the popup
        /// and the building's cell.
        /// </summary>
        public static void Register()
        {
            BuildingPopups.Register(World.Altar, Draw);
        }

        /// <summary>
        /// Order of the class tabs; 0 means every class. Each value indexes ClassName, so the tabs
        /// read All, Barbarian, Knight, Ranger, Mage.
        /// </summary>
        static readonly int[] TabClass = { 0, 2, 1, 3, 4 };
        /// <summary>
        /// Indexed by class number (Entry.Cls); index 0 is empty, so a class of 0 gives an empty
        /// label.
        /// </summary>
        static readonly string[] ClassName = { "", "Knight", "Barbarian", "Ranger", "Mage" };

        // what this hero's line is: a job's name, or "class hero" when there is none
        static string JobName(int job)
        {
            // Job 0 means no job. Otherwise the name comes from PawnTable's entry for the job,
            // falling back to "job" when the entry or its name is null.
            return job != 0 ? PawnTable.Get(job, 1)?.Name ?? "job" : "class hero";
        }

        // A catalogue entry: one of the named heroes, or one of the class heroes
        sealed class Entry
        {
            /// <summary>
            /// Id is the portrait id for a named hero and the hero id for a class hero. Job is the
            /// kit's job (left 0 for class heroes), and Tier comes from the repaired portrait
            /// record.
            /// </summary>
            public int Id, Cls, Job, Tier;
            /// <summary>
            /// Owned and JobOpen are always true for class heroes, while Have and Named stay false
            /// for them. Fresh comes from HeroSkills.IsNew.
            /// </summary>
            public bool Named, Owned, Have, JobOpen, Fresh;
            /// <summary>
            /// Ex is the record's expertise joined with commas, or null when the portrait isn't
            /// repaired; Confirm sends it as the Hire command's string.
            /// </summary>
            public string Name, Ex;
        }

        // The named heroes and the class heroes this player can pick. A named hero counts as
        // owned once her portrait is repaired; her job must be basic or unlocked to be open.
        static List<Entry> Entries(World w, int me)
        {
            var list = new List<Entry>();
            // Uses the network profile when there is one. The ??= also falls back to
            // HeroCard.TestMine when NetClient exists but its Mine is null.
            var profile = NetClient.Instance != null ? NetClient.Instance.Mine : null;
            profile ??= HeroCard.TestMine;
            var repaired = new Dictionary<int, PortraitRecord>();
            // Keyed by portrait id; if a profile lists the same id twice, the later repaired
            // record wins.
            if (profile?.Portraits != null) foreach (var r in profile.Portraits) if (r.Repaired) repaired[r.Id] = r;
            foreach (var p in HeroKit.Portraits)
            {
                var kit = HeroSkills.KitOf(p.Id);
                // Portraits without a skill kit never enter the catalogue.
                if (kit == null) continue;
                // owned stays null when the portrait isn't repaired, which gives Owned false, Tier
                // 0 and Ex null.
                repaired.TryGetValue(p.Id, out var owned);
                list.Add(new Entry
                {
                    Id = p.Id, Cls = p.Class, Job = kit.Value.Job, Named = true, Name = p.Name, Owned = owned != null,
                    Tier = owned?.Tier ?? 0, Ex = owned != null ? string.Join(",", owned.Expertise ?? new int[0]) : null,
                    Have = IsMine(w, me, p.Id),
                    JobOpen = Jobs.IsBasic(kit.Value.Job) || w.JobUnlocked(me, kit.Value.Job),
                    Fresh = HeroSkills.IsNew(p.Id),
                });
            }
            // One entry per class hero. Since Have is never set for these, they always rank 1 and
            // can be picked again and again.
            foreach (int cls in Heroes.All)
                list.Add(new Entry { Id = cls, Cls = HeroKit.ClassOf(cls), Name = Heroes.Get(cls)?.Name ?? "Hero", Owned = true, JobOpen = true });
            return list;
        }

        // do I already have this hero: leading a troop, fallen, queued back, or coming back?
        static bool IsMine(World w, int me, int portrait)
        {
            // Returns true at the first match, checking troops' heroes, then fallen heroes, queued
            // revivals, then heroes being revived. HireRevived may hold null slots, hence the null
            // check there.
            foreach (var a in w.Armies) if (a.Owner == me && a.Hero != null && a.Hero.PortraitId == portrait) return true;
            var realm = w.RealmOf(me);
            // Without a realm, only troops are checked.
            if (realm == null) return false;
            foreach (var h in realm.FallenHeroes) if (h.PortraitId == portrait) return true;
            foreach (var h in realm.HireRevived) if (h != null && h.PortraitId == portrait) return true;
            foreach (var pair in realm.Reviving) if (pair.Hero.PortraitId == portrait) return true;
            return false;
        }

        // recruitable first (named before class heroes), then the ones I have, then locked jobs, then not owned
        static int Rank(Entry e)
        {
            // Example: an owned, open named hero not yet had ranks 0 and a class hero ranks 1. A
            // named hero already had ranks 2, an owned one with a locked job 3, and an unrepaired
            // one 4. The class tab counts include only ranks 0 and 1.
            if (e.Owned && e.JobOpen && !e.Have) return e.Named ? 0 : 1;
            if (e.Owned && e.JobOpen) return 2;
            if (e.Owned) return 3;
            return 4;
        }

        // Why this hero can't be recruited right now (null when she can)
        static string WhyHire(World w, int me, Entry e)
        {
            // The first failing check wins: a selection, ownership, already had, the World's
            // named-hero rule, queue space, and finally World.CanHire. A null result enables
            // Recruit.
            var realm = w.RealmOf(me);
            if (e == null) return "No hero selected";
            if (!e.Owned) return $"{e.Name}: repair the portrait in the Lobby first";
            if (e.Have) return $"{e.Name} is yours already";
            // NamedHeroWhy returns a reason string or null; only a string stops the hire here.
            if (e.Named && w.NamedHeroWhy(me, e.Id, null) is string why) return why;
            // With QueueMax 3, a queue already holding 3 entries blocks a recruit, the same test
            // the Bring back button makes.
            if (realm != null && realm.HireQueue.Count >= QueueMax) return $"The Altar's queue is full ({QueueMax})";
            return w.CanHire(me);
        }

        // A class hero shows her class's bust; a named hero her own bust, else the portrait
        // sprite, else the battler of her job
        static void HeroPic(Transform parent, int portrait, int heroId, float x, float y, float s, bool dim = false)
        {
            // Portrait 0 marks a class hero, whose bust is looked up by the hero's position in
            // Heroes.All. A named hero tries her bust, then the "portrait_" sprite, then her kit
            // job's battler.
            Graphic pic = null;
            if (portrait == 0)
            {
                var art = HeroStage.ClassBust(Array.IndexOf(Heroes.All, heroId));
                if (art != null)
                {
                    var img = Pk.Img(parent, "", x, y, s, s);
                    img.sprite = art;
                    img.preserveAspect = true;
                    img.enabled = true;
                    pic = img;
                }
            }
            if (portrait != 0)
            {
                var img = Pk.Img(parent, "", x, y, s, s);
                img.sprite = HeroStage.Bust(portrait);
                img.preserveAspect = true;
                img.enabled = img.sprite != null;
                if (!img.enabled)
                {
                    var art = Gui.Pro != null ? Gui.Pro.Sprite("portrait_" + portrait) : null;
                    if (art != null)
                    {
                        img.sprite = art;
                        img.enabled = true;
                    }
                }
                if (img.enabled) pic = img;
                else
                {
                    // When neither sprite was found, the empty Image is removed before the battler
                    // is drawn in the same spot.
                    UnityEngine.Object.Destroy(img.gameObject);
                    var kit = HeroSkills.KitOf(portrait);
                    pic = Pk.Unit(parent, kit.HasValue ? PawnTable.Get(kit.Value.Job, 1) : null, x, y, s, s);
                }
            }
            else if (pic == null) pic = Pk.Unit(parent, Heroes.Get(heroId), x, y, s, s);
            // Greyed and semi-transparent. The bowl uses this for heroes already had or locked,
            // and the places row for every hero not leading a troop.
            if (dim && pic != null) pic.color = new Color(0.62f, 0.62f, 0.62f, 0.6f);
        }

        // who this hero is: a named hero is her own name from the catalogue, a class hero is Heroes.All's
        static string HeroName(HeroLoadout h)
        {
            // Gives "Hero" for a null loadout and when the looked-up name is null.
            return h != null ? (h.PortraitId == 0 ? Heroes.Get(h.HeroId)?.Name : HeroKit.GetPortrait(h.PortraitId)?.Name) ?? "Hero" : "Hero";
        }

        // what job she really is at - a named hero's kit job, else her loadout's, else her class's own job
        static int HeroJob(HeroLoadout h)
        {
            if (h == null) return 0;
            // A named hero's kit job takes precedence over whatever Job her loadout holds.
            if (h.PortraitId != 0 && HeroSkills.KitOf(h.PortraitId) is HeroSkills.Kit kit) return kit.Job;
            // A loadout job of 0 means the default job of the hero's class.
            return h.Job == 0 ? HeroSkills.DefaultJob(HeroKit.ClassOf(h.HeroId)) : h.Job;
        }

        // How many hero places the Altar keeps at this level
        static int Slots(World w, int me, int level)
        {
            // Counts the thresholds in AltarForHeroes that the level has reached, plus one for a
            // start hero. Example with thresholds {1, 8, 14, 20} and a start hero: level 10 gives
            // 2 + 1 = 3.
            var n = 0;
            foreach (var l in World.AltarForHeroes) if (level >= l) n++;
            return n + (w.Players[me].StartHero ? 1 : 0);
        }

        /// <summary>
        /// Builds the whole popup from scratch, reading the filter and pick state each time.
        /// </summary>
        static void Draw(Popup p, int cell)
        {
            var w = Pk.W;
            var root = p.Box;
            var me = Pk.Me;
            var realm = w.RealmOf(me);
            // With no realm, nothing is drawn.
            if (realm == null) return;
            // Treated as at least level 1, so the header's time discount never uses level 0.
            var level = Mathf.Max(1, w.Buildings[cell].Level);
            var heroCap = w.MaxHeroes(me);
            var heroes = w.HeroesOf(me);
            // Highest Altar level allowed by the capital. Upgrade levels above it get a red "needs
            // Capital" note.
            var top = World.AltarLevelCap(realm.HallLevel);
            BuildingPopups.Header(p, cell,
                $"recruits and brings back heroes  ·  keeps {Pk.B(Pk.C("#341B19", heroCap.ToString()))}  ·  time {Pk.B(Pk.C("#2E8B2E", $"-{World.DrillDiscount(level)}%"))}  ·  max Lv.{top} (Capital + 5)",
                new[] { 0, 3 }, "Recruiting and bringing back in its queue are called off and paid back.",
                "Your heroes stay yours (recruited for good).");
            // A higher level keeps more heroes and speeds recruiting up
            BuildingPopups.UpgradeStrip(p, cell, n =>
            {
                // Text for upgrade level n: places kept, the next level that adds a place, and the
                // time discount.
                var slots = Slots(w, me, n);
                // Array.Find returns 0 when no threshold lies above n, so next == 0 means no
                // further place exists.
                var next = Array.Find(World.AltarForHeroes, l => l > n);
                // Example with thresholds {1, 8, 14, 20}, no start hero and n = 5: slots is 1 and
                // next is 8, so it reads "keeps 1 · the next hero place at Lv.8". At n = 8 only
                // the count is shown.
                var text = Array.IndexOf(World.AltarForHeroes, n) >= 0 || next == 0 ? $"keeps {slots} heroes" : $"keeps {slots}  ·  the next hero place at Lv.{next}";
                return text + $"  ·  time {Pk.C("#2E8B2E", $"-{World.DrillDiscount(n)}%")}"
                    + (n > top ? $"  ·  {Pk.C("#C83A3A", $"needs Capital Lv.{n - 5}")}" : "");
            }, 130f, 92f);

            Pk.Text(root, "Recruit a hero " + Pk.C("#8B5C45", "·  named heroes need their job unlocked at your Barracks and their portrait repaired in the Lobby"),
                44f, 228f, 1400f, 40f, 28f);

            var entries = Entries(w, me);
            // Both default to 0, meaning every class and every job.
            var line = p.Get("line", 0);
            var jobTab = p.Get("job", 0);
            // the class tabs, then the job tabs for the chosen line (every named hero's job)
            for (int t = 0; t < TabClass.Length; t++)
            {
                var cls = TabClass[t];
                // The count on a tab covers only heroes recruitable right now (rank 0 or 1),
                // including that class's class heroes.
                var count = entries.FindAll(e => (cls == 0 || e.Cls == cls) && Rank(e) <= 1).Count;
                var label = (cls == 0 ? "All" : ClassName[cls]) + (count > 0 ? $" ({count})" : "");
                Pk.Button(root, line == cls ? "Button_02_Orange" : "Button_02_Brown", label, 40 + t * 148, 270f, 142f, 40f,
                    () => { p.State["job"] = 0; p.Set("line", cls); }, size: 18f);
            }
            if (line != 0)
            {
                // Starts with 0 ("Every job") and adds each distinct job held by a named hero of
                // this class.
                var jobs = new List<int> { 0 };
                foreach (var e in entries) if (e.Named && e.Cls == line && !jobs.Contains(e.Job)) jobs.Add(e.Job);
                // The comparator pins 0 to the front and orders the remaining jobs by number.
                jobs.Sort((a, b) => a == 0 ? -1 : b == 0 ? 1 : a.CompareTo(b));
                // Splits 730 units among the tabs with a 6-unit gap; example: 4 tabs give
                // floor(182.5) - 6 = 176 each.
                var wid = Mathf.Floor(730f / jobs.Count) - 6f;
                for (int t = 0; t < jobs.Count; t++)
                {
                    var job = jobs[t];
                    // Locked only changes the tab's look and tooltip; tapping it still filters by
                    // that job.
                    var locked = job != 0 && !Jobs.IsBasic(job) && !w.JobUnlocked(me, job);
                    var x = 790f + t * (wid + 6f);
                    Pk.Button(root, jobTab == job ? "Button_02_Blue" : locked ? "Button_02_Gray" : "Button_02_Green",
                        job == 0 ? "Every job" : JobName(job), x, 272f, wid, 36f, () => p.Set("job", job), false, null,
                        job == 0 ? $"Every {ClassName[line]} job" : locked ? $"{JobName(job)}: locked, unlock it at the Barracks" : $"{JobName(job)}: unlocked", 15f);
                    if (locked) Pk.Img(root, "lock", x + 2f, 276f, 24f, 24f);
                }
            }

            // Any specific job tab matches named heroes only, so class heroes show only under
            // "Every job".
            var shown = entries.FindAll(e => (line == 0 || e.Cls == line) && (jobTab == 0 || (e.Named && e.Job == jobTab)));
            // Sorted by rank, with ties ordered by ascending Id.
            shown.Sort((a, b) => Rank(a) == Rank(b) ? a.Id.CompareTo(b.Id) : Rank(a).CompareTo(Rank(b)));
            var pick = p.Get("pick", 0);
            // Looked up in the full catalogue, not the filtered one, so a pick stays valid while
            // switching tabs.
            var picked = entries.Find(e => e.Id == pick);

            // ---- the bowl: a scrolling row of heroes ----
            var bowl = HScroll(p, root, "rscroll" + line + "_" + jobTab, 40f, 316f, W - 80f, 168f, shown.Count * 142f + 12f);
            if (shown.Count == 0) Pk.Text(bowl, "No hero of this job", 10f, 40f, 600f, 50f, 24f, Pk.Soft, TextAlignmentOptions.Left);
            for (int i = 0; i < shown.Count; i++)
            {
                var e = shown[i];
                var x = i * 142f + 6f;
                var y = 8f;
                var cur = pick == e.Id;
                // Not owned, or owned with a locked job: drawn grey with a lock and not
                // selectable.
                var lockedEntry = !e.Owned || !e.JobOpen;
                if (cur) Gui.TopLeft(Gui.Block(bowl, UiTheme.Hex("E8A33A"), "Ring").rectTransform, x + 8f, y - 6f, 112f, 112f);
                var frame = Pk.Piece(bowl, lockedEntry ? "ItemFrame_01_Normal_Gray" : e.Named ? "ItemFrame_01_Normal_Yellow" : "ItemFrame_01_Normal_Gray", x + 14f, y, 100f, 100f);
                // Dimmed when the hero is already had or locked.
                HeroPic(bowl, e.Named ? e.Id : 0, e.Id, x + 18f, y + 4f, 92f, e.Have | lockedEntry);
                if (lockedEntry) Pk.Img(bowl, "lock", x + 44f, y + 30f, 40f, 40f);
                if (e.Fresh) Pk.Text(bowl, "NEW", x + 14f, y + 2f, 44f, 20f, 13f, Color.white, TextAlignmentOptions.Left, bold: true);
                var info = e;
                Pk.IconButton(bowl, "Button_01_Blue", "info", x + 98f, y - 4f, 30f, 30f, () => Card(p, info), e.Name + ": its card");
                // Names longer than 16 characters get the smaller font so they fit the 148-unit
                // label.
                Pk.Text(bowl, e.Name, x - 10f, y + 102f, 148f, 24f, e.Name.Length > 16 ? 14 : 17, lockedEntry ? Pk.Soft : cur ? Pk.Orange : Pk.Ink, TextAlignmentOptions.Center);
                // The first matching case names the tag: not owned, then locked job, then yours,
                // then the job, then class hero.
                var tag = !e.Owned ? "not yours yet" : !e.JobOpen ? "needs " + JobName(e.Job) : e.Have ? "yours" : e.Named ? JobName(e.Job) : "class hero";
                Pk.Text(bowl, Pk.B(tag), x - 10f, y + 126f, 148f, 20f, 15f, !e.Owned || !e.JobOpen ? Pk.Red : e.Have ? Pk.Green : Pk.Soft, TextAlignmentOptions.Center);
                // not yours yet or locked: say so and why, instead of selecting
                Pk.Tap(frame, () =>
                {
                    // Locked or already-had heroes show a toast instead of being selected. Tapping
                    // the selected hero again clears the pick to 0, since cur is fixed at draw
                    // time.
                    if (!info.Owned) p.Toast(info.Name + ": repair the portrait in the Lobby first", true);
                    else if (!info.JobOpen) p.Toast(info.Name + " is a " + JobName(info.Job) + ": unlock the " + JobName(info.Job) + " job at the Barracks first", true);
                    else if (info.Have) p.Toast(info.Name + " is yours already", true);
                    else p.Set("pick", cur ? 0 : info.Id);
                });
                // Only named heroes with a kit show their active skill in the tooltip.
                var skillLine = e.Named && HeroSkills.KitOf(e.Id) is HeroSkills.Kit k ? "  ·  " + HeroKit.GetSkill(k.Active)?.Name + ": " + HeroSkills.Text(k.Active) : "";
                Pk.Tip(frame, $"{e.Name}  ·  {(e.Named ? JobName(e.Job) : "class hero")} ({ClassName[e.Cls]} line){skillLine}"
                    + (!e.Owned ? "  ·  not yours: repair it in the Lobby" : !e.JobOpen ? $"  ·  locked: unlock {JobName(e.Job)} at the Barracks" : e.Have ? "  ·  yours already" : ""));
            }

            // ---- below the bowl: the hero you've picked, and the queue at the Altar ----
            var why = WhyHire(w, me, picked);
            // Hire time adjusted by the Altar, in seconds; Pk.Cost takes it as milliseconds.
            var seconds = w.AltarSeconds(me, World.HireSeconds);
            // Four amounts with HeroFood first and HeroGold last; the refund text later reads food
            // and gold from it via Res indexes.
            var heroPrice = Res.Of(new[] { World.HeroFood, 0, 0, World.HeroGold });
            if (picked != null)
            {
                // Words returns the x just after the text, so the cost line continues on the same
                // row.
                var nx = Words(root, $"<b>{picked.Name}</b> {Pk.C("#8B5C45", "(" + (picked.Named ? JobName(picked.Job) : "class hero") + ")")}  ·  "
                    + $"{Pk.C("#8B5C45", "leads " + LeadsWhat(w, me))}  ·", 44f, 494f, 44f, 24f);
                Pk.Cost(root, heroPrice, nx, 494f, 44f, 24f, realm, seconds * 1000L);
            }
            else
            {
                // nothing chosen: how many heroes there are, and what each recruit costs
                var nx = Words(root, Pk.C("#8B5C45", $"Heroes {heroes} / {heroCap} (fallen ones count)  ·  each recruit"), 44f, 494f, 44f, 24f);
                Pk.Cost(root, heroPrice, nx, 494f, 44f, 24f, realm, seconds * 1000L);
            }
            // Disabled whenever why is non-null, with why as its tooltip; Confirm returns at once
            // when picked is null.
            Pk.Button(root, why != null ? "Button_02_Gray" : "Button_02_Green", "Recruit", 1270f, 488f, 250f, 60f,
                () => Confirm(p, picked), why != null, why, why ?? "Call " + picked?.Name, 30f);

            Pk.Text(root, "Your heroes " + Pk.C("#8B5C45", $"·  {heroes} / {heroCap}  ·  places open at Altar Lv.1, 8, 14 and 20"),
                44f, 556f, 1100f, 40f, 28f);
            // One row per hero: leading a troop, fallen, coming back, or on the way from the queue
            var rows = new List<(HeroLoadout h, int heroId, int kind, WorldArmy a, int index)>();
            foreach (var a in w.Armies) if (a.Owner == me && a.Hero != null) rows.Add((a.Hero, a.Hero.HeroId, 0, a, -1));
            for (int i = 0; i < realm.FallenHeroes.Count; i++) rows.Add((realm.FallenHeroes[i], realm.FallenHeroes[i].HeroId, 1, null, i));
            foreach (var pair in realm.Reviving) { var h = pair.Hero; rows.Add((h, h.HeroId, 2, null, -1)); }
            // HireRevived and HireWhat are read by queue position and may be shorter. A missing
            // kind counts as a bring-back only when a revived hero is present, and a row is kind 2
            // only when it is a bring-back with a hero.
            for (int i = 0; i < realm.HireQueue.Count; i++)
            {
                var h = i < realm.HireRevived.Count ? realm.HireRevived[i] : null;
                var what = i < realm.HireWhat.Count ? realm.HireWhat[i] : (h != null ? 2 : 0);
                rows.Add((h, realm.HireQueue[i], what == 2 && h != null ? 2 : 3, null, i));
            }
            // four or five places, whichever the heroes and the cap need
            var places = Mathf.Clamp(Mathf.Max(4, Mathf.Max(heroCap, rows.Count)), 4, 5);
            // Example: 4 places of 362 leave (1480 - 1448) / 3 ≈ 10.7 between them, and 5 places
            // of 288 leave (1480 - 1440) / 4 = 10.
            var per = places == 4 ? 362f : 288f;
            var gap = (W - 80f - places * per) / (places - 1);
            var hasStart = w.Players[me].StartHero;
            for (int i = 0; i < places; i++)
            {
                var x = 40f + i * (per + gap);
                var y = 596f;
                Pk.Piece(root, "BasicFrame_Rectangle_04_Border_Beige", x, y, per, 180f);
                // Beyond both the heroes shown and the cap: a place the Altar hasn't opened yet.
                if (i >= rows.Count && i >= heroCap)
                {
                    // a place not open yet: the Altar level that opens it
                    var lvl = i - (hasStart ? 1 : 0);
                    Pk.Img(root, "lock", x + 24f, y + 56f, 70f, 70f);
                    Pk.Text(root, lvl >= 0 && lvl < World.AltarForHeroes.Length ? $"Opens at Altar Lv.{World.AltarForHeroes[lvl]}" : "No more places",
                        x + 110f, y + 60f, per - 130f, 60f, 26f, Pk.Soft, TextAlignmentOptions.Left, true);
                }
                else if (i >= rows.Count)
                {
                    // an open place with nobody in it
                    Pk.Text(root, "An empty place: recruit a hero", x + 20f, y + 60f, per - 40f, 60f, 24f, Pk.Soft, TextAlignmentOptions.Center);
                }
                else
                {
                    var (h, heroId, rowKind, a, index) = rows[i];
                    var portrait = h?.PortraitId ?? 0;
                    var name = h != null ? HeroName(h) : Heroes.Get(heroId)?.Name ?? "Hero";
                    // A queued class recruit has no loadout, so her job comes from the hero id's
                    // default loadout.
                    var job = HeroJob(h ?? HeroLoadout.Default(heroId));
                    HeroPic(root, portrait, heroId, x + 14f, y + 14f, 120f, rowKind != 0);
                    // Named heroes match the catalogue by portrait id, class heroes by hero id;
                    // without a match, no info button is drawn.
                    var entry = entries.Find(e => portrait != 0 ? e.Id == portrait : e.Id == heroId);
                    if (entry != null)
                        Pk.IconButton(root, "Button_01_Blue", "info", x + per - 44f, y + 10f, 34f, 34f, () => Card(p, entry, h), name + ": its card");
                    Pk.Text(root, name, x + 146f, y + 12f, per - 196f, 34f, name.Length > 14 ? 22 : 26);
                    // Only kind 3 can lack a loadout, so every other branch can read h.Xp safely.
                    if (rowKind == 3)
                    {
                        Pk.Text(root, Pk.C("#2F6FD0", "On the way") + "  ·  " + JobName(job), x + 146f, y + 48f, per - 156f, 30f, 21f);
                    }
                    else
                    {
                        // level, and where she is
                        var lv = HeroKit.LevelFor(h.Xp);
                        Pk.Text(root, $"Lv.{lv}  ·  {JobName(job)}", x + 146f, y + 46f, per - 156f, 30f, 22f, Pk.Soft, TextAlignmentOptions.Left);
                        if (rowKind == 2)
                        {
                            Pk.Text(root, Pk.C("#2F6FD0", "Coming back..."), x + 146f, y + 76f, per - 156f, 30f, 22f);
                        }
                        else if (rowKind == 1)
                        {
                            Pk.Text(root, Pk.C("#C83A3A", "Fallen") + "  ·  waits here", x + 146f, y + 76f, per - 156f, 30f, 22f);
                            // bringing back has its own cost and time, and goes through the Altar's queue
                            var bring = World.ReviveCost(h);
                            // Both cost and time of a bring-back depend on the hero, and the time
                            // also goes through the Altar's adjustment.
                            var bringSec = w.AltarSeconds(me, World.ReviveSeconds(h));
                            Pk.Cost(root, bring, x + 14f, y + 140f, 36f, 18f, realm, bringSec * 1000L);
                            var full = realm.HireQueue.Count >= QueueMax ? $"The Altar's queue is full ({QueueMax})" : null;
                            // Position in FallenHeroes, sent as the Revive command's argument.
                            var at = index;
                            Pk.Button(root, full != null ? "Button_02_Gray" : "Button_02_Blue", "Bring back", x + per - 140f, y + 132f, 128f, 48f,
                                () => p.Do(new Command { Kind = CommandKind.Revive, A = at }, "Bringing back " + name + "  ·  in the Altar's queue"), full != null, full, size: 18f);
                        }
                        else
                        {
                            // a is set only for kind 0 rows, which are the only ones reaching
                            // here.
                            var home = w.AtHome(a);
                            Pk.Text(root, "Leads " + BuildingPopups.TroopName(a) + "  ·  " + Pk.C(home ? "#2E8B2E" : "#8B5C45", home ? "at home" : "away"),
                                x + 146f, y + 76f, per - 156f, 30f, 21f);
                            Pk.Text(root, lv >= HeroKit.MaxLevel ? Pk.C("#2E8B2E", "Top level") : Pk.C("#8B5C45", "Trains at the Drill Ground"),
                                x + 146f, y + 106f, per - 156f, 28f, 19f);
                        }
                    }
                }
            }

            Pk.Text(root, "At the Altar " + Pk.C("#8B5C45",
                $"·  {realm.HireQueue.Count}/{QueueMax}  ·  recruits and bring-backs, one at a time  ·  the red X calls one off (all paid back)"),
                44f, 780f, 1400f, 36f, 24f);
            // Milliseconds until the queue's head is done; zero or less means the head is waiting.
            var busyLeft = realm.HireReadyMs - w.TimeMs;
            var total = 0L;
            for (int i = 0; i < QueueMax; i++)
            {
                var x = 40f + i * 96f;
                var y = 834f;
                if (i >= realm.HireQueue.Count)
                {
                    Pk.Piece(root, "ItemFrame_01_Normal_Gray", x, y, 80f, 80f).gameObject.AddComponent<CanvasGroup>().alpha = 0.35f;
                }
                else
                {
                    var h = i < realm.HireRevived.Count ? realm.HireRevived[i] : null;
                    // Same defaults as the places rows: a missing kind counts as a bring-back only
                    // when a revived hero is there.
                    var what = i < realm.HireWhat.Count ? realm.HireWhat[i] : (h != null ? 2 : 0);
                    var portrait = h?.PortraitId ?? 0;
                    var heroId = realm.HireQueue[i];
                    var name = h != null ? HeroName(h) : Heroes.Get(heroId)?.Name ?? "Hero";
                    var frame = Pk.Piece(root, portrait != 0 ? "ItemFrame_01_Normal_Yellow" : "ItemFrame_01_Normal_Gray", x, y, 80f, 80f);
                    HeroPic(root, portrait, heroId, x + 4f, y + 4f, 72f);
                    Pk.Text(root, what == 2 ? "Back" : "Recruit", x, y + 80f - 24f, 80f, 22f, 15f, Color.white, TextAlignmentOptions.Center, bold: true);
                    // Time in milliseconds for the job at this queue position, not a price.
                    var cost = w.AltarJobSeconds(me, i) * 1000L;
                    Pk.Tip(frame, (what == 2 ? "Bring back" : "Recruit") + " " + name + ", " + Pk.Clock(cost));
                    var which = i;
                    // The refund shown is the revive cost for a bring-back with a hero, otherwise
                    // the recruit price.
                    var paid = what == 2 && h != null ? World.ReviveCost(h) : heroPrice;
                    Pk.Button(root, "Button_Close_Circle_01", "", x + 80f - 26f, y - 8f, 32f, 32f,
                        () => p.Do(new Command { Kind = CommandKind.CancelHire, A = which }, $"Called off  ·  {paid[Res.Food]} food, {paid[Res.Gold]} gold back"),
                        tip: $"Call off: {paid[Res.Food]} food, {paid[Res.Gold]} gold back");
                    // The head shows progress, and later entries show their full time. Example:
                    // head 30 s left of 60 s fills half the bar, and a second entry of 60 s makes
                    // total 90 s.
                    if (i == 0)
                    {
                        if (busyLeft > 0)
                            Pk.Bar(root, "Slider_01_Green", x, y + 80f + 3f, 80f, 22f, 1f - Mathf.Clamp01(busyLeft / Mathf.Max(1f, cost)), Pk.Clock(busyLeft));
                        else
                            Pk.Text(root, "waits", x, y + 80f + 2f, 80f, 26f, 18f, Pk.Orange, TextAlignmentOptions.Center);
                        total += Math.Max(0L, busyLeft);
                    }
                    else
                    {
                        Pk.Text(root, Pk.Clock(cost), x, y + 80f + 2f, 80f, 26f, 18f, Pk.Soft, TextAlignmentOptions.Center);
                        total += cost;
                    }
                }
            }
            if (realm.HireQueue.Count > 0)
            {
                // A non-empty queue with no time left means the head is stalled, waiting for a
                // troop or room.
                if (busyLeft <= 0)
                    Pk.Text(root, Pk.C("#C25A1C", "The first waits for a troop at home without a hero, or room for a new troop"), 360f, 846f, 1100f, 40f, 24f);
                else
                    Pk.Text(root, "All done in " + Pk.C("#2F6FD0", Pk.Clock(total)), 360f, 846f, 480f, 40f, 28f);
            }
            else
                Pk.Text(root, "Nothing at the Altar", 360f, 846f, 480f, 40f, 28f, Pk.Soft, TextAlignmentOptions.Left);
        }

        // what the hire will go to: the biggest troop at home without a hero, or else a new one
        static string LeadsWhat(World w, int me)
        {
            WorldArmy empty = null;
            var n = 0;
            // Keeps the largest troop at home without a hero; on equal sizes the first one found
            // stays, as the test is strictly greater.
            foreach (var a in w.Armies) if (a.Owner == me) { n++; if (a.Hero == null && w.AtHome(a) && (empty == null || a.Size > empty.Size)) empty = a; }
            if (empty != null) return BuildingPopups.TroopName(empty) + " (at home, no hero)";
            // With no such troop, the text depends on whether the player already has the maximum
            // number of troops.
            return n >= w.MaxArmiesOf(me) ? "a troop that comes home without a hero" : "a new troop";
        }

        // A line of text that is only as wide as its words. Returns the x just after it, so the
        // rest of the line lays from there
        static float Words(Transform parent, string rich, float x, float y, float h, float size)
        {
            // Laid out 1100 wide, then measured; the measured width is capped at 1100 and 10 units
            // of spacing are added.
            var t = Pk.Text(parent, rich, x, y, 1100f, h, size, null, TextAlignmentOptions.Left);
            var w = Mathf.Min(1100f, t.GetPreferredValues(rich, 1100f, h).x);
            return x + w + 10f;
        }

        static void Confirm(Popup p, Entry e)
        {
            // With nothing picked, no dialog opens.
            if (e == null) return;
            p.Modal(940f, 520f, 280f, "Recruit for good?", box =>
            {
                var w = Pk.W;
                var me = Pk.Me;
                var realm = w.RealmOf(me);
                // the hero herself, and what recruiting her means: she is yours for good
                Pk.Piece(box, e.Fresh ? "ItemFrame_01_Normal_Blue" : e.Named ? "ItemFrame_01_Normal_Yellow" : "ItemFrame_01_Normal_Gray", 40f, 70f, 180f, 180f);
                HeroPic(box, e.Named ? e.Id : 0, e.Id, 44f, 74f, 172f);
                // Holds the active skill's name for a named hero with a kit, else null.
                var job = e.Named && HeroSkills.KitOf(e.Id) is HeroSkills.Kit kit ? HeroKit.GetSkill(kit.Active)?.Name : null;
                Pk.Text(box, $"<b>{e.Name}</b> {Pk.C("#8B5C45", "·  " + (e.Named ? JobName(e.Job) : "class hero") + (job != null ? "  ·  " + job : ""))}",
                    250f, 70f, 650f, 44f, 28f);
                Pk.Text(box, "Once recruited, <b>" + e.Name + "</b> is yours <b>" + Pk.C("#C83A3A", "for good") + "</b>: you can't dismiss or swap this hero for another.\n\nIt only changes if your capital falls and your realm starts again on another plot, or the match is reset.",
                    250f, 120f, 650f, 200f, 23f, Pk.Ink, TextAlignmentOptions.TopLeft, true);
                // the cost, and how many heroes there will be after this one
                var nx = Words(box, $"Heroes after this: <b>{w.HeroesOf(me) + 1} / {w.MaxHeroes(me)}</b>  ·", 40f, 330f, 44f, 24f);
                Pk.Cost(box, Res.Of(new[] { World.HeroFood, 0, 0, World.HeroGold }), nx, 330f, 44f, 24f, realm, w.AltarSeconds(me, World.HireSeconds) * 1000L);
                Pk.Button(box, "Button_02_Brown", "Cancel", 40f, 400f, 260f, 76f, p.CloseModal, size: 30f);
                Pk.Button(box, "Button_02_Green", e.Name.Length > 14 ? "Recruit" : "Recruit " + e.Name, 520f, 400f, 380f, 76f, () =>
                {
                    // The dialog closes before the command goes out. A named hire carries tier and
                    // expertise, while a class hire carries only the hero id.
                    p.CloseModal();
                    var cmd = e.Named
                        ? new Command { Kind = CommandKind.Hire, A = e.Id, C = e.Tier, S = e.Ex ?? "" }
                        : new Command { Kind = CommandKind.Hire, A = e.Id };
                    // The pick is cleared only when p.Do returns null.
                    if (p.Do(cmd, $"{e.Name} is called  ·  comes in {w.AltarSeconds(me, World.HireSeconds)} s") == null)
                        p.Set("pick", 0);
                }, size: e.Name.Length > 10 ? 26 : 30);
            });
        }

        // One hero's card: her job and line, whether she can be recruited, and her two skills
        static void Card(Popup p, Entry e, HeroLoadout mine = null)
        {
            // mine is the loadout passed from a places row; it marks the hero as had and supplies
            // her skills when there's no kit.
            p.Modal(1100f, 640f, 230f, e.Name, box =>
            {
                var w = Pk.W;
                var me = Pk.Me;
                Pk.Button(box, "Button_Close_Circle_01", "", 1018f, -28f, 100f, 100f, p.CloseModal);
                Pk.Piece(box, e.Fresh ? "ItemFrame_01_Normal_Blue" : e.Named ? "ItemFrame_01_Normal_Yellow" : "ItemFrame_01_Normal_Gray", 40f, 70f, 240f, 240f);
                HeroPic(box, e.Named ? e.Id : 0, e.Id, 46f, 76f, 228f);
                Pk.Text(box, "<b>" + (e.Named ? JobName(e.Job) : "Class hero") + "</b> " + Pk.C("#8B5C45", "·  " + ClassName[e.Cls] + " line"),
                    40f, 318f, 240f, 34f, 22f, Pk.Ink, TextAlignmentOptions.Center);
                // Counted as had when the catalogue says so or when a loadout was passed in.
                var has = e.Have || mine != null;
                var why = !e.Owned ? Pk.C("#C83A3A", "Not yours: repair its portrait in the Lobby")
                    : !e.JobOpen ? Pk.C("#C83A3A", "Locked: unlock " + JobName(e.Job) + " at the Barracks")
                    : has ? Pk.C("#2E8B2E", "Yours")
                    : Pk.C("#2E8B2E", "Can be recruited");
                Pk.Text(box, why, 30f, 352f, 260f, 60f, 19f, Pk.Ink, TextAlignmentOptions.Top, true);
                if (e.Fresh)
                    Pk.Text(box, "New hero: portrait still to be made", 30f, 410f, 260f, 50f, 17f, Pk.Soft, TextAlignmentOptions.Top, true);
                // active + passive: a named hero's kit, else her own loadout or the default one
                int a;
                int b;
                string descA;
                string descB;
                if (e.Named && HeroSkills.KitOf(e.Id) is HeroSkills.Kit kit)
                {
                    a = kit.Active;
                    b = kit.Passive;
                    descA = HeroSkills.Text(a);
                    descB = HeroSkills.Text(b);
                }
                else
                {
                    var l = mine ?? HeroLoadout.Default(e.Id);
                    a = l.Active;
                    // The passive is the loadout's first passive, or 0 when it has none.
                    b = l.Passives != null && l.Passives.Length > 0 ? l.Passives[0] : 0;
                    descA = HeroCard.Describe(HeroKit.GetSkill(a));
                    descB = HeroCard.Describe(HeroKit.GetSkill(b));
                }
                Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Beige", 310f, 70f, 750f, 230f);
                Pk.Text(box, Pk.C("#C25A1C", "Active skill") + "  ·  <b>" + HeroKit.GetSkill(a)?.Name + "</b>", 334f, 80f, 580f, 40f, 26f);
                Pk.Text(box, Pk.C("#C83A3A", $"{HeroSkills.RageOf(a)} rage"), 900f, 80f, 150f, 40f, 22f, Pk.Ink, TextAlignmentOptions.Right);
                Pk.Text(box, Sentence(descA), 334f, 126f, 710f, 160f, 24f, Pk.Ink, TextAlignmentOptions.TopLeft, true);
                Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Beige", 310f, 316f, 750f, 190f);
                Pk.Text(box, Pk.C("#2F6FD0", "Passive") + "  ·  <b>" + HeroKit.GetSkill(b)?.Name + "</b>", 334f, 326f, 710f, 40f, 26f);
                Pk.Text(box, Sentence(descB), 334f, 372f, 710f, 120f, 24f, Pk.Ink, TextAlignmentOptions.TopLeft, true);
                // Recruit appears only when the hero is owned, open and not had. It re-checks
                // WhyHire when tapped, and stores the pick so the bowl shows her selected before
                // Confirm opens.
                if (e.Owned && e.JobOpen && !has)
                    Pk.Button(box, "Button_02_Green", "Recruit", 800f, 530f, 260f, 70f, () =>
                    {
                        // the same check Confirm's button makes, so a full altar says why
                        var reason = WhyHire(w, me, e);
                        if (reason != null) p.Toast(reason, true);
                        else { p.State["pick"] = e.Id; Confirm(p, e); }
                    }, size: 30f);
                else if (!e.Owned || !e.JobOpen)
                    // locked: not yours yet, or the job not unlocked - a dim button that says why
                    Pk.Button(box, "Button_02_Gray", "Locked", 800f, 530f, 260f, 70f, () => { }, true,
                        !e.Owned ? "Repair its portrait in the Lobby" : "Unlock " + JobName(e.Job) + " at the Barracks", size: 30f);
            });
        }

        // the index's skill lines are fragments; the skill box reads as a sentence
        static string Sentence(string s)
        {
            // Example: "deals 20 damage" becomes "Deals 20 damage."; null or empty text becomes
            // "".
            return string.IsNullOrEmpty(s) ? "" : char.ToUpperInvariant(s[0]) + s.Substring(1) + (s.EndsWith(".") ? "" : ".");
        }

        // A horizontally-draggable strip. It remembers its offset in popup state across rebuilds
        static RectTransform HScroll(Popup p, Transform parent, string key, float x, float y, float w, float h, float contentW)
        {
            var holder = Gui.TopLeft(Ui.Rect(parent, "Scroll"), x, y, w, h);
            holder.gameObject.AddComponent<RectMask2D>();
            // A fully transparent Image gives the strip a hit area, so drags between pictures
            // still reach the ScrollRect.
            holder.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0f);  // clickable area
            // Content is at least as wide as the viewport, so the clamp range below never goes
            // negative.
            contentW = Mathf.Max(w, contentW);
            var content = Gui.TopLeft(Ui.Rect(holder, "Row"), 0f, 0f, contentW, h);
            var sr = holder.gameObject.AddComponent<ScrollRect>();
            sr.content = content;
            sr.viewport = holder;
            sr.horizontal = true;
            sr.vertical = false;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.inertia = false;
            sr.scrollSensitivity = 60f;
            // The saved offset is clamped to the current row width, which can shrink when the
            // filter changes.
            var at = Mathf.Clamp(p.Get(key, 0), 0f, contentW - w);
            // Offset 0 puts the row at x = contentW / 2, and each unit of offset moves it one unit
            // left; example: contentW 2000 and offset 300 give x 700.
            content.anchoredPosition = new Vector2(contentW / 2f - at, content.anchoredPosition.y);
            // keep it across rebuilds
            sr.onValueChanged.AddListener(_ => p.State[key] = Mathf.RoundToInt(contentW / 2f - content.anchoredPosition.x));
            return content;
        }
    }
}
