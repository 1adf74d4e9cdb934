using System.Collections.Generic;
using UnityEngine;

namespace Ixtera.View
{
    // Baked crowd looks: a mesh and its materials per look, with every clip
    // stored as a run of rows in the look's atlas.
    public sealed class CrowdLibrary : ScriptableObject
    {
        [System.Serializable]
        public sealed class Look
        {
            public string name;
            public Mesh mesh;
            public Material[] materials;
            public List<Clip> clips = new();
            // Hand poses, one per atlas row.
            public Matrix4x4[] handR, handL;
            public float height, seatHeight;
            public Bounds bounds;
            public float facing;
            Dictionary<string, Clip> byName;
            public Clip Get(string clip)
            {
                // The index is built on first use, so clips added later are not seen; duplicate
                // names keep the last one.
                if (byName == null)
                {
                    byName = new Dictionary<string, Clip>();
                    foreach (var c in clips) byName[c.name] = c;
                }
                // A null or unknown clip name returns null.
                return clip != null && byName.TryGetValue(clip, out var got) ? got : null;
            }
            // Looping clips wrap; the rest hold just short of their last frame.
            public float Row(Clip clip, float seconds)
            {
                if (clip == null) return 0;
                // Spreads the clip's length across frames-1 steps; the floor of 0.01 s keeps a
                // zero length from dividing by zero. A 1 s clip of 31 frames at 0.5 s gives row
                // offset 15.
                var f = seconds / Mathf.Max(0.01f, clip.length) * (clip.frames - 1);
                f = clip.loop ? Mathf.Repeat(f, clip.frames - 1)
                    : Mathf.Clamp(f, 0f, clip.frames - 1.001f);
                return clip.start + f;
            }
            /// <summary>
            /// Rounds to the nearest row and clamps into the table, so a row past the end takes the
            /// last pose.
            /// </summary>
            public Matrix4x4 HandR(float row) =>
                handR[Mathf.Clamp(Mathf.RoundToInt(row), 0, handR.Length - 1)];
            public Matrix4x4 HandL(float row) =>
                handL[Mathf.Clamp(Mathf.RoundToInt(row), 0, handL.Length - 1)];
        }

        [System.Serializable]
        public sealed class Clip
        {
            public string name;
            // First atlas row, frame count, and length in seconds.
            public int start, frames;
            public float length;
            public bool loop;
        }

        public Look Get(string name)
        {
            // Built once on first lookup; looks added afterwards are not indexed.
            if (byName == null)
            {
                byName = new Dictionary<string, Look>();
                foreach (var l in looks) byName[l.name] = l;
            }
            // A null or unknown name returns null.
            return name != null && byName.TryGetValue(name, out var got) ? got : null;
        }
        Dictionary<string, Look> byName;

        public List<Look> looks = new();
    }
}
