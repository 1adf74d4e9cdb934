using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Ixtera.View
{
    /// Props sorted into what a player would call them. The asset packs
    /// group by where they shipped, not by what things are: a dagger and
    /// a shield both live under "Fantasy Weapons", four packs hold bows,
    /// and the character packs tuck many weapons in with their bodies.
    public static class WeaponSort
    {
        /// A prop's own name is the only thing that always says what it
        /// is, so that is all this looks at. The first kind with a word in
        /// the name wins, so the order matters; the last kind takes
        /// whatever is left.
        public static readonly (string kind, string[] words)[] Kinds =
        {
            ("Shields",           new[] { "shield" }),
            ("Bows",              new[] { "crossbow", "bow", "arrow", "quiver" }),
            ("Guns",              new[] { "rifle", "gun", "shotgun", "minigun", "pistol", "grenade", "bomb" }),
            ("Staffs and wands",  new[] { "staff", "wand", "broom", "pestle" }),
            ("Spears and polearms", new[] { "spear", "halberd", "pitchfork", "scythe", "trident", "lance",
                                    "banner", "guandao", "glaive", "polearm" }),
            ("Axes",              new[] { "axe" }),
            ("Hammers and maces", new[] { "hammer", "mace", "club", "wrench", "flail" }),
            ("Daggers",           new[] { "dagger", "knife", "shuriken" }),
            ("Swords",            new[] { "sword", "katana", "blade", "sabre", "scimitar" }),
            ("Books and other",   new string[0]),   // whatever is left
        };

        /// Where a player's own sculpted weapons live in the prop catalog.
        public const string Custom = "Custom Weapons/";

        /// Where a player's own sculpted attachments live in the prop catalog.
        public const string Attachments = "Custom Attachments/";

        /// Props carried on the back — quivers, arrow bundles, backpacks,
        /// war drums — and the Lorekeeper's tome stay out of the weapon
        /// lists.
        public static bool WornOnBack(string model)
        {
            // The name after the last slash, lower case. A name with no slash is used whole.
            string text = model.Substring(model.LastIndexOf('/') + 1).ToLowerInvariant();
            return text.Contains("quiver")
                || (text.Contains("arrow") && text.EndsWith("_bundle"))   // carried arrows, not lines
                || text.Contains("backpack") || text.EndsWith("_wardrum")
                || text == "lorekeeper_tome";
        }

        /// A prop's kind: the first kind whose word its own name contains.
        public static string KindOf(string model)
        {
            string text = model.Substring(model.LastIndexOf('/') + 1).ToLowerInvariant();
            foreach (var (kind, words) in Kinds)
                foreach (var w in words)
                    if (text.Contains(w)) return kind;
            // No word matched, so the last kind is used: "Books and other".
            return Kinds[Kinds.Length - 1].kind;
        }

        /// <summary>
        /// Index into Kinds; never -1, since KindOf always returns one of them.
        /// </summary>
        public static int IndexOf(string model) => System.Array.FindIndex(Kinds, k => k.kind == KindOf(model));

        /// "Medieval_Sword_62" -> "Medieval Sword 62". An empty model
        /// means nothing at all.
        public static string Name(string model)
        {
            // Null reads as "Own" and empty as "None", both before any slicing.
            if (model == null) return "Own";
            return model == "" ? "None" : model.Substring(model.LastIndexOf('/') + 1).Replace('_', ' ');
        }

        /// Built once, so a kind's list is the same List instance on
        /// every call.
        static Dictionary<string, List<string>> byKind;
        static readonly string[] Packs =
        {
            "Adventurer Props/", "Fantasy Weapons/", "Skeleton Props/",
            "Character Weapons/", Custom,
        };
        // The props of one kind; without the player's own weapons when
        // `custom` is false.
        public static List<string> Of(PropLibrary catalog, int kind, bool custom = true)
        {
            var all = All(catalog, kind);
            // FindAll builds a new list, so only the custom case returns the shared instance.
            return custom ? all : all.FindAll(m => !m.StartsWith(Custom));
        }
        static List<string> All(PropLibrary catalog, int kind)
        {
            // Filled on first call with a catalog. Later catalog changes are not seen, and a call
            // with no catalog gets a fresh empty list.
            if (byKind == null && catalog != null)
            {
                byKind = new Dictionary<string, List<string>>();
                foreach (var (k, _) in Kinds) byKind[k] = new List<string>();
                foreach (var p in catalog.props)
                    foreach (var pack in Packs)         // not worn-on-back bags themselves
                        if (p.name.StartsWith(pack))
                        {
                            if (!WornOnBack(p.name)) byKind[KindOf(p.name)].Add(p.name);
                            // One pack per prop, so the same name is never added twice.
                            break;
                        }
                // Sorted by display name with ordinal compare, so upper case comes before lower
                // case.
                foreach (var list in byKind.Values) list.Sort((a, b) => string.CompareOrdinal(Name(a), Name(b)));
            }
            return byKind != null ? byKind[Kinds[kind].kind] : new List<string>();
        }

        // The model step places after current, round the ends; from outside the list, the
        // first one forward or the last one back.
        public static string Cycle(List<string> list, string current, int step = 1)
        {
            if (list.Count == 0) return current;
            int i = list.IndexOf(current);
            if (i < 0) i = step > 0 ? -1 : 0;
            return list[((i + step) % list.Count + list.Count) % list.Count];
        }
    }
}
