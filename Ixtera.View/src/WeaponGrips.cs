using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Ixtera.View
{
    /// Where a gun sits in an arm's own hand. Without this every weapon gets dealt
    /// out the same way - out in front, barrel along the arm, the forend on top -
    /// and real guns do not hold still like that. A rifle clamps to its stock, an
    /// AK cradles under the magazine, a pistol is a fist in the grip with the sights
    /// up. So each model carries its own turn and shift, applied on top of where the
    /// arm has put things.
    ///
    /// The file is one JSON per model:
    ///
    /// { "grips": [ { "model": "AKM", "turn": [-76, -113, -49], "shift": [-0.133, -1.083, -1.083] } ] }
    ///
    /// It lives in Resources/Grips/grips.json - the shipped defaults - and the
    /// editor's Save writes the same file back, so a grip edited there goes out
    /// with the next build.
    public static class WeaponGrips
    {
        // ---- data ------------------------------------------------------------------
        //
        // A grip is two offsets. The turn is Euler angles, applied in local
        // space around the pivot, so nothing moves - the gun stays where your
        // fingers read it, it just sits differently in them. The shift is then
        // added on top: up the barrel, along it, or off to either side.
        [Serializable]
        public sealed class Grip
        {
            public string   model;
            public Vector3  turn;
            public Vector3  shift;

            // How big the gun looks in that hand, as a factor on the model's own
            // scale. Optional - missing means the size it comes ready sized as,
            // and 0 from an old file counts as the same thing rather than as 0.
            public float Size => size <= 0f ? 1f : size;
            public float size;

            public bool IsZero =>
                turn == Vector3.zero && shift == Vector3.zero && Mathf.Approximately(Size, 1f);
        }

        [Serializable]
        private sealed class GripsFile
        {
            public List<Grip> grips = new List<Grip>();
        }

        private static Dictionary<string, Grip> all;

        /// Work out once, and not in a field initialiser - Application.dataPath is
        /// an engine call, and a static initialiser runs at load time, before the
        /// engine will happily answer it.
        private static string folder;

        public static string Folder
        {
            get
            {
                if (folder != null)
                {
                    return folder;
                }
                string fromAssets = Application.isEditor
                    ? Path.Combine(Application.dataPath, "Resources", "Grips")
                    : Path.GetFullPath(Path.Combine(Application.dataPath, "..", "..", "..", "unity", "Assets", "Resources", "Grips"));
                // Falls back to the per-user data folder only when the parent of the chosen path
                // is missing. The result is cached, so later file moves are never seen.
                folder = Directory.Exists(Path.GetDirectoryName(fromAssets))
                    ? fromAssets
                    : Path.Combine(Application.persistentDataPath, "Grips");
                return folder;
            }
        }

        /// The one file - grips.json in Folder. It is read after the shipped copy,
        /// and it is what Save writes.
        private static string FilePath => Path.Combine(Folder, "grips.json");

        private static void Load()
        {
            if (all != null)
            {
                return;
            }
            all = new Dictionary<string, Grip>();

            // Shipped defaults go in first and the file on disk second, so a model in both takes
            // its grip from disk.
            TextAsset shipped = Resources.Load<TextAsset>("Grips/grips");
            if (shipped != null)
            {
                Add(shipped.text);
            }

            // Outside the editor FilePath may point at the same folder the shipped asset came
            // from, which reads the same grips twice. The later read wins, so that is harmless.
            if (System.IO.File.Exists(FilePath))
            {
                Add(System.IO.File.ReadAllText(FilePath));
            }
        }

        public static int Version { get; private set; }

        private static void Add(string json)
        {
            try
            {
                // JsonUtility throws on malformed text. The catch below only logs it, so a broken
                // file leaves whatever grips were already added.
                GripsFile file = JsonUtility.FromJson<GripsFile>(json);
                if (file?.grips == null)
                {
                    return;
                }
                foreach (Grip grip in file.grips)
                {
                    // A grip with no model name can never be looked up, so it is dropped. A
                    // repeated name keeps the last one read.
                    if (!string.IsNullOrEmpty(grip.model))
                    {
                        all[grip.model] = grip;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Ixtera] grips: " + e.Message);
            }
        }

        // The Grip the editor is showing on the weapon right now, if it is one -
        // otherwise null and Matrix reads the saved one.
        public static Grip Trying;

        // ---- query -----------------------------------------------------------------

        /// The worn grip for a model, in a fresh Grip so nothing handed out can write
        /// the table. An unknown model - a mod's weapon, say - gets a zero grip back.
        public static Grip Get(string model)
        {
            Load();
            if (model == null || !all.TryGetValue(model, out Grip grip))
            {
                // An unknown or null model gets turn and shift at zero and size 1, which is the
                // same grip IsZero reports.
                return new Grip { model = model, size = 1f };
            }
            // The copy stores Size rather than size, so an old 0 comes out as 1.
            return new Grip { model = grip.model, turn = grip.turn, shift = grip.shift, size = grip.Size };
        }

        public static bool Has(string model)
        {
            Load();
            return model != null && all.ContainsKey(model);
        }

        /// The grip on a model, as a matrix the weapon is glued through - size and
        /// angles about the pivot, then the shift added on top. Identity for a
        /// model with no grip.
        public static Matrix4x4 Matrix(string model)
        {
            Load();
            // The grip being tried under the editor, waiting on a Save, shows on the
            // gun in its own hand; everything else in the game reads the saved
            // table.
            Grip grip = Trying != null && Trying.model == model ? Trying : null;
            if (grip == null && (model == null || !all.TryGetValue(model, out grip)))
            {
                return Matrix4x4.identity;
            }
            // TRS scales first, then rotates, then translates. The shift is never turned or sized.
            // For example, shift (0, 0, 1) with size 2 moves the pivot by exactly one unit.
            return Matrix4x4.TRS(grip.shift, Quaternion.Euler(grip.turn), Vector3.one * grip.Size);
        }


        // ---- save ------------------------------------------------------------------

        /// Store one model's grip and write the table back to the project. Only used
        /// from the editor, but lives beside the reader so the two cannot disagree
        /// about where the file is.
        public static void Save(Grip grip)
        {
            Load();
            if (grip == null || string.IsNullOrEmpty(grip.model))
            {
                return;
            }
            // A grip that changes nothing is removed rather than stored, so the file holds only
            // real offsets.
            if (grip.IsZero)
            {
                all.Remove(grip.model);
            }
            else
            {
                // A copy is stored so the editor can keep changing its own Grip without touching
                // the table.
                all[grip.model] = new Grip { model = grip.model, turn = grip.turn, shift = grip.shift, size = grip.Size };
            }

            var file = new GripsFile();
            file.grips.AddRange(all.Values);
            // Ordinal order by model keeps the file stable from one save to the next, so diffs
            // show only the grips that changed.
            file.grips.Sort((a, b) => string.CompareOrdinal(a.model, b.model));

            Directory.CreateDirectory(Folder);
            System.IO.File.WriteAllText(FilePath, JsonUtility.ToJson(file, prettyPrint: true));
            // Version goes up only after a successful write. If the write throws, Version stays
            // the same, even though the table in memory has already changed.
            Version++;
        }
    }
}
