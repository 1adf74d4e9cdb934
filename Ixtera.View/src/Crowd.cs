/*
 * Gathers one frame of crowd figures into buckets keyed by look, then draws each bucket with
 * instanced calls. Callers Clear, then Add each figure, then Render. Clear empties the lists but
 * keeps each bucket, so a look once seen stays in the dictionary.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Ixtera.View
{
    // Every figure of the crowd drawn through GPU instancing: one batch per
    // look and material, each instance carrying its own atlas row and tint.
    public sealed class Crowd
    {
        /// <summary>
        /// Chunk size for each draw call, and the length of the scratch arrays.
        /// </summary>
        const int MaxBatch = 1023;
        readonly Dictionary<CrowdLibrary.Look, Bucket> buckets = new();
        MaterialPropertyBlock block;

        sealed class Bucket
        {
            public readonly List<Matrix4x4> Matrices = new();
            public readonly List<float> Rows = new();
            public readonly List<Vector4> Tints = new();
        }

        public void Clear()
        {
            foreach (var b in buckets.Values)
            { b.Matrices.Clear(); b.Rows.Clear(); b.Tints.Clear(); }
        }

        public void Add(CrowdLibrary.Look look, in Matrix4x4 world, float row, Color tint)
        {
            if (!buckets.TryGetValue(look, out var b))
                buckets[look] = b = new Bucket();
            b.Matrices.Add(world);
            b.Rows.Add(row);
            b.Tints.Add(tint);
        }

        public int Count
        {
            get { var n = 0; foreach (var b in buckets.Values) n += b.Matrices.Count; return n; }
        }

        /// <summary>
        /// Shared scratch reused by every chunk. In a short final chunk, the slots past n keep
        /// stale values, but only n instances are drawn.
        /// </summary>
        readonly Matrix4x4[] matrices = new Matrix4x4[MaxBatch];
        readonly float[] rows = new float[MaxBatch];
        readonly Vector4[] tints = new Vector4[MaxBatch];

        public void Render()
        {
            foreach (var (look, b) in buckets)
                for (int from = 0; from < b.Matrices.Count; from += MaxBatch)
                {
                    // For example, 2500 figures give chunks of 1023, 1023 and 454.
                    var n = Mathf.Min(MaxBatch, b.Matrices.Count - from);
                    b.Matrices.CopyTo(from, matrices, 0, n);
                    b.Rows.CopyTo(from, rows, 0, n);
                    b.Tints.CopyTo(from, tints, 0, n);
                    // One block is created once and cleared before each chunk, so no values carry
                    // over between chunks.
                    block ??= new MaterialPropertyBlock();
                    block.Clear();
                    block.SetFloatArray("_Frame", rows);
                    block.SetVectorArray("_Tint", tints);
                    // Extra materials beyond the submesh count are skipped, and submeshes without
                    // a material are not drawn.
                    for (var material = 0; material < look.materials.Length &&
                        material < look.mesh.subMeshCount; material++)
                    {
                        var p = new RenderParams(look.materials[material])
                        {
                            shadowCastingMode = ShadowCastingMode.Off,
                            matProps = block,
                        };
                        Graphics.RenderMeshInstanced(p, look.mesh, material, matrices, n);
                    }
                }
        }
    }
}
