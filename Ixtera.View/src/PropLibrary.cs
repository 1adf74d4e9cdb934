using System.Collections.Generic;
using UnityEngine;

namespace Ixtera.View
{
	/// <summary>Named 3D props, each made of mesh pieces with their placements and materials.</summary>
	[CreateAssetMenu(menuName = "Ixtera/Prop Library")]
	public sealed class PropLibrary : ScriptableObject
	{
		[System.Serializable] public sealed class Prop
		{
			public string name;
			public Mesh[] meshes;
			/// <summary>The material slot per piece.</summary>
			public int[] submeshes;
			public Matrix4x4[] local;
			public Material[] materials;
			public string pack;
			public Bounds bounds;
		}

		public List<Prop> props = new List<Prop>();

		private Dictionary<string, Prop> byName;

		public Prop Get(string name)
		{
			// The lookup is built on first use and never rebuilt, so props added or renamed later
			// are not found; with a duplicate name the last one in the list wins.
			if (byName == null) { byName = new Dictionary<string, Prop>(); foreach (var p in props) byName[p.name] = p; }
			return byName.TryGetValue(name, out var v) ? v : null;
		}

		/// <summary>Spawns the prop's pieces into a host transform.</summary>
		public static void Build(Prop p, Transform parent, int layer = 0)
		{
			// Indices already folded into an earlier piece's object, so each mesh and placement
			// pair spawns only once.
			var slotted = new HashSet<int>();
			for (int i = 0; i < p.meshes.Length; i++)
			{
				if (p.meshes[i] == null || slotted.Contains(i)) continue;
				// One GameObject per mesh and placement gets the materials of every piece that
				// shares them; slots left empty take the first material found.
				var mats = new Material[p.meshes[i].subMeshCount];
				for (int j = i; j < p.meshes.Length; j++)
				{
					// A material slot outside the mesh's submesh count is dropped rather than
					// indexed past the array.
					if (p.meshes[j] == p.meshes[i] && p.local[j] == p.local[i] && p.submeshes[j] < mats.Length)
					{
						mats[p.submeshes[j]] = p.materials != null && j < p.materials.Length ? p.materials[j] : null;
						slotted.Add(j);
					}
				}
				// If no piece supplied a material, fallback is null and the slots stay empty.
				var fallback = System.Array.Find(mats, m => m != null);
				for (int k = 0; k < mats.Length; k++) if (mats[k] == null) mats[k] = fallback;
				var go = new GameObject("piece", typeof(MeshFilter), typeof(MeshRenderer)) { layer = layer };
				go.transform.SetParent(parent, false);
				var m = p.local[i];
				// Column 3 of the placement matrix holds the translation; rotation and scale are
				// read back out of the same matrix.
				go.transform.localPosition = m.GetColumn(3);
				go.transform.localRotation = m.rotation;
				go.transform.localScale = m.lossyScale;
				go.GetComponent<MeshFilter>().sharedMesh = p.meshes[i];
				var mr = go.GetComponent<MeshRenderer>();
				mr.sharedMaterials = mats;
				mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			}
		}
	}
}
