using System;
using System.Collections.Generic;
using UnityEngine;
using Ixtera.Sim;

namespace Ixtera.View
{
	/// <summary>The skins each player in the room wears, and their application to character looks.</summary>
	public static class PlayerSkins
	{
		/// <summary>Skin records per player in the current room.</summary>
		static Dictionary<int, List<SkinRecord>> room = new Dictionary<int, List<SkinRecord>>();

		/// <summary>Increments whenever the room's skins are replaced.</summary>
		public static int Version { get; private set; }

		public static void SetRoom (Dictionary<int, List<SkinRecord>> skins)
		{
			// A null argument leaves an empty room. The version still increments so callers notice
			// the change.
			room = skins ?? new Dictionary<int, List<SkinRecord>>();
			Version++;
		}

		public static void Clear () { SetRoom(null); }

		/// <summary>The player's skin for the given target, or null if there is none.</summary>
		public static SkinRecord Of (int player, string target)
		{
			if (player < 0 || !room.TryGetValue(player, out List<SkinRecord> mine)) return null;
			return mine.Find(s => s.Target == target);
		}

		/// <summary>The skin laid over the admin look, slot by slot - outfits, tints and weapons
		/// where set - with its proportions multiplying the look's own.</summary>
		public static LookDesign Merge (LookDesign admin, SkinRecord s, string id)
		{
			if (s == null) return admin;
			// The admin look is copied so the stored design is never changed.
			LookDesign l = admin != null ? admin.Copy() : new LookDesign { id = id };
			for (int i = 0; i < Skins.SlotCount; i++)
			{
				OutfitSlot slot = (OutfitSlot)i;
				if (s.Slots[i] != null) l[slot] = s.Slots[i];
				// 0xFFFFFF (white) means no tint, so a skin cannot set pure white as a tint.
				if (s.Tints[i] != 0xFFFFFF) l.SetTint(slot, Colour(s.Tints[i]));
			}
			if (s.Right != null) l.Right = s.Right;
			if (s.Left != null) l.Left = s.Left;
			// Proportions are percentages multiplied into the look's own, e.g. Height 110 over a
			// height of 2 gives 2.2. A value of 0 collapses that part.
			l.height *= s.Height / 100f; l.width *= s.Width / 100f;
			l.head *= s.Head / 100f; l.body *= s.Body / 100f;
			l.arms *= s.Arms / 100f; l.hands *= s.Hands / 100f;
			l.legs *= s.Legs / 100f; l.feet *= s.Feet / 100f;
			l.rightSize *= s.RightSize / 100f; l.leftSize *= s.LeftSize / 100f;
			return l;
		}

		public static Color Colour (int rgb) => new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);
		public static int Rgb (Color c) => (Mathf.RoundToInt(c.r * 255f) << 16) | (Mathf.RoundToInt(c.g * 255f) << 8) | Mathf.RoundToInt(c.b * 255f);

		#region the soldier, worn

		static readonly Dictionary<string, CrowdLibrary.Look> baked = new Dictionary<string, CrowdLibrary.Look>();
		static readonly Dictionary<string, SoldierLooks.Kit> kits = new Dictionary<string, SoldierLooks.Kit>();
		static int bakeFrame = -1, bakesThisFrame;

		public static bool Testing;

		/// <summary>The soldier look baked from the player's skin for the kit's look, with the kit's
		/// weapons replaced by the skin's in <paramref name="drawn"/>. Returns <paramref name="own"/>
		/// when the player has no such skin, when the bake yields nothing, or while a bake has
		/// already run this frame.</summary>
		public static CrowdLibrary.Look Soldier (int player, SoldierLooks.Kit kit, CrowdLibrary.Look own, CrowdLibrary lib, out SoldierLooks.Kit drawn)
		{
			drawn = kit;
			SkinRecord s = Of(player, Skins.SoldierTarget(kit.Look));
			if (s == null) return own;
			// The key covers the look, the full serialised skin and the look store's version, so
			// editing either one leads to a new bake.
			string key = kit.Look + "|" + Key(s) + "|" + LookStore.Version;
			// The kit cache also keys on the kit's own weapons, because the same skin over
			// different default weapons yields different kits.
			if (!kits.TryGetValue(key + kit.Right + kit.Left, out SoldierLooks.Kit k))
			{
				k = new SoldierLooks.Kit { Look = kit.Look, Attack = kit.Attack, Mounted = kit.Mounted, Right = kit.Right, Left = kit.Left };
				// A null weapon keeps the kit's own, and an empty string removes it.
				if (s.Right != null) k.Right = s.Right == "" ? null : s.Right;
				if (s.Left != null) k.Left = s.Left == "" ? null : s.Left;
				kits[key + kit.Right + kit.Left] = k;
			}
			drawn = k;
			// A null entry records a bake that yielded nothing, so it is not retried and the
			// caller gets its own look.
			if (baked.TryGetValue(key, out CrowdLibrary.Look l)) return l ?? own;
			// This allows at most one bake per frame. The counter resets when the frame number
			// changes, and later requests fall back to the unskinned look until a following frame.
			if (bakeFrame != Time.frameCount) { bakeFrame = Time.frameCount; bakesThisFrame = 0; }
			if (bakesThisFrame >= 1) return own;
			bakesThisFrame++;
			SoldierLooks.LookSpec spec = Array.Find(SoldierLooks.Looks, x => x.Name == kit.Look);
			StoryAssets art = StoryAssets.Load();
			LookDesign design = Merge(LookStore.Get(LookDesign.SoldierId(kit.Look)), s, LookDesign.SoldierId(kit.Look));
			// The asset name carries a hash of the cache key so that each distinct skin bake gets
			// its own name.
			l = spec != null ? Ixtera.EditorTools.CrowdBaker.BakeInGame(spec, design, art?.characters, art?.outfits, own, kit.Look + " skin " + ((uint)key.GetHashCode()).ToString("X8")) : null;
			baked[key] = l;
			return l ?? own;
		}

		static string Key (SkinRecord s)
		{
			using (System.IO.MemoryStream m = new System.IO.MemoryStream())
			using (System.IO.BinaryWriter w = new System.IO.BinaryWriter(m))
			{ s.Write(w); return Convert.ToBase64String(m.ToArray()); }
		}
		#endregion
	}
}
