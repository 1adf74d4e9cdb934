/*
 * Holds the per-chunk, per-character and batching records that WorldView keeps for drawing. Chunk
 * keeps its ground and overlay meshes, keyed lists of prop matrices and dirty flags. Batch and
 * ToolBatch gather instance matrices, and Folk holds the mutable movement and animation state of
 * one character.
 */
using System;
using System.Collections.Generic;
using Ixtera.Sim;
using static Ixtera.View.CrowdLibrary;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Ixtera.View
{
    public sealed partial class WorldView : MonoBehaviour
    {
        private sealed partial class MapTapToClose : MonoBehaviour, IPointerClickHandler
        {
        }

        private sealed class Chunk
        {
            public int Cx, Cy;
            public Mesh Ground, Overlay;
            public readonly Dictionary<int, List<Matrix4x4>> Big = new Dictionary<int, List<Matrix4x4>>();
            public readonly Dictionary<int, List<Matrix4x4>> Small = new Dictionary<int, List<Matrix4x4>>();
            /// <summary>
            /// Both flags start true, so a newly created chunk is marked as needing its props and
            /// overlay built.
            /// </summary>
            public bool PropsDirty = true, OverlayDirty = true;
            public int Repainted = -1;
            public int UsedFrame;
        }

        private sealed class Batch
        {
            public int Count;
            /// <summary>
            /// The array starts with room for 256 matrices, and Count records how many leading
            /// entries are in use.
            /// </summary>
            public Matrix4x4[] Data = new Matrix4x4[256];
        }

        private sealed class Folk
        {
            public Look Look;
            public int Id, Owner;
            public int Key = -1, Home = -1;
            public FolkState State, Then;
            public string Clip, Tool;
            public Vector3 Pos, To, Face;
            public float Yaw, Timer, Speed, Phase;
            public bool Running;
            public string Carry;
            public Vector3 Back;
            public bool Delivering;
            public float WaveUntil, NextWave;
            public Vector3 WaveAt;
        }

        private sealed class ToolBatch
        {
            private readonly List<Matrix4x4> list = new List<Matrix4x4>();
            public void Add(in Matrix4x4 m) { list.Add(m); }
            /// <summary>
            /// Draws every queued matrix in one instanced call, taking the material, mesh and
            /// submesh index from k.
            /// </summary>
            public void Render((Material mat, Mesh mesh, int sub) k)
            {
                // An empty list returns early, so no draw call is made with zero instances.
                if (list.Count == 0) return;
                var p = new RenderParams(k.mat) { shadowCastingMode = ShadowCastingMode.Off };
                Graphics.RenderMeshInstanced(in p, k.mesh, k.sub, list);
                // Clearing after the draw lets the next round of Add calls start from an empty
                // list.
                list.Clear();
            }
        }
    }
}
