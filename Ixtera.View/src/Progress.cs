using System;
using System.Collections.Generic;
using System.Numerics;
using Ixtera.Sim;
using UnityEngine;

namespace Ixtera.View
{
    // A commander's hero, with the outfit they have built for it.
    [Serializable]
    public sealed class HeroOutfit
    {
        public int heroId;
        public int look;
        public string right, left;

        // One outfit per slot, by the part's name.
        public string[] slots = new string[Enum.GetValues(typeof(OutfitSlot)).Length];
        public string this[OutfitSlot s]
        {
            get => slots != null && (int)s < slots.Length ? slots[(int)s] : null;
            set
            {
                // Grows an array read from an older save with fewer slots before writing; reads
                // past its end return null.
                if (slots == null || slots.Length < Enum.GetValues(typeof(OutfitSlot)).Length)
                    Array.Resize(ref slots, Enum.GetValues(typeof(OutfitSlot)).Length);
                slots[(int)s] = value;
            }
        }

        public HeroOutfit Copy()
        {
            var c = (HeroOutfit)MemberwiseClone();
            // The slot array is cloned so the copy and the original never share one.
            c.slots = (string[])slots.Clone();
            return c;
        }
    }

    // Everything a commander brings between visits, kept to a file: the tallies, the
    // hero they started with, what each tutorial has shown, what was set up, and
    // where the learning got to.
    [Serializable]
    public sealed class Profile
    {
        public const int StartingTallies = 200;

        public int tallies = StartingTallies;
        public string commander = "";
        public int banner;
        public bool startHeroChosen;
        public int commanderHero = 9001;
        public int chapter1;

        public List<string> toursSeen = new List<string>();
        public List<string> remindersOff = new List<string>();
        public List<string> formations = new List<string>();
        // The outfit groups bought with tallies.
        public List<string> unlocked = new List<string>();
        public List<HeroOutfit> outfits = new List<HeroOutfit>();
        public int chapter;
        public int chapterStep;
        public string session = "";
        public bool admin;
        public bool localAdmin;
        public bool fullscreen;

        // Each test drive keeps its profile under its own name, so it never touches the
        // player's own file.
        static string PathOf => System.IO.Path.Combine(Application.persistentDataPath,
            GateTest != null ? "profile-gate-" + GateTest + ".json" :
            OnlineTest != null ? "profile-online-" + OnlineTest + ".json" :
            LobbyTest != null ? "profile-lobby-" + LobbyTest + ".json" :
            StoryTest || CampaignTest ? "profile-storytest.json" :
            System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-helptest") >= 0 ? "profile-helptest.json" :
            "profile.json");
        // -gatetest: a commander chosen locally, for the shared-world sign-in drive.
        public static string GateTest
        {
            get
            {
                var a = System.Environment.GetCommandLineArgs();
                int i = System.Array.IndexOf(a, "-gatetest");
                // The name must not start with "-", so the next flag is not taken as one.
                return i >= 0 && i + 1 < a.Length && !a[i + 1].StartsWith("-") ? a[i + 1] : null;
            }
        }
        // -lobbytest: a commander named for the lobby test.
        public static string LobbyTest
        {
            get
            {
                var a = System.Environment.GetCommandLineArgs();
                int i = System.Array.IndexOf(a, "-lobbytest");
                return i >= 0 && i + 1 < a.Length && !a[i + 1].StartsWith("-") ? a[i + 1] : null;
            }
        }

        // -onlinetest: a commander named for a dress rehearsal of the online flow.
        public static string OnlineTest
        {
            get
            {
                var a = System.Environment.GetCommandLineArgs();
                int i = System.Array.IndexOf(a, "-onlinetest");
                // Unlike the others, this takes the next word even if it begins with "-".
                return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
            }
        }
        public static bool StoryTest =>
            System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-storytest") >= 0;
        public static bool CampaignTest =>
            System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-campaigntest") >= 0;

        public static Profile Current
        {
            get
            {
                if (current != null) return current;
                // These test drives start from a fresh profile.
                if (StoryTest || CampaignTest || GateTest != null)
                    if (System.IO.File.Exists(PathOf)) System.IO.File.Delete(PathOf);
                if (CampaignTest)
                {
                    // A commander at a chosen chapter: -campaigntest N (defaults to 2).
                    var a = System.Environment.GetCommandLineArgs();
                    int i = System.Array.IndexOf(a, "-campaigntest");
                    // With no number or one that does not parse, the chapter is 2.
                    int at = i + 1 < a.Length && int.TryParse(a[i + 1], out int n) ? n : 2;
                    // Never read from or written to on load; the drive builds its commander afresh
                    // each run.
                    return current = new Profile { chapter1 = 1, chapter = at, commander = "Aldric", commanderHero = 9002, banner = 1 };
                }
                try
                {
                    current = System.IO.File.Exists(PathOf)
                        ? JsonUtility.FromJson<Profile>(System.IO.File.ReadAllText(PathOf))
                        : null;
                }
                catch (Exception e) { Debug.LogWarning("[Ixtera] profile would not read: " + e.Message); }
                if (current == null && LobbyTest != null)
                    current = new Profile { chapter1 = 1, chapter = 2, commander = LobbyTest, commanderHero = 9001, banner = 2 };
                // A commander named for the dress rehearsal of the online flow.
                if (current == null && OnlineTest != null)
                    current = new Profile { chapter1 = 1, chapter = 2, commander = OnlineTest, commanderHero = 9003, banner = OnlineTest.Length % 3 + 1 };
                return current ??= new Profile();
            }
        }

        public void Save()
        {
            try { System.IO.File.WriteAllText(PathOf, JsonUtility.ToJson(this, true)); }
            catch (Exception e) { Debug.LogWarning("[Ixtera] profile would not save: " + e.Message); }
        }

        static Profile current;

        public HeroOutfit OutfitOf(int heroId) => outfits.Find(o => o.heroId == heroId);
        public void Keep(HeroOutfit o)
        {
            // One outfit per hero: the old one is replaced and a copy is kept, so later edits to o
            // do not change the saved one.
            outfits.RemoveAll(x => x.heroId == o.heroId);
            outfits.Add(o.Copy());
            Save();
        }

        // Whether a group is free or already bought.
        public bool Owns(Ixtera.View.OutfitLibrary.Group g) => g == null || g.free || unlocked.Contains(g.id);
        // Pays for a group out of the tallies. Returns the reason it could not, or null.
        public string Unlock(Ixtera.View.OutfitLibrary.Group g)
        {
            if (Owns(g)) return null;
            // Leaves tallies and unlocks untouched when short.
            if (tallies < g.price) return $"needs {g.price} Bronze Tallies, you have {tallies}";
            tallies -= g.price;
            unlocked.Add(g.id);
            Save();
            return null;
        }
    }
}
