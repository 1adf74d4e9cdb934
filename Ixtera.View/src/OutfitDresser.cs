using System;
using System.Collections.Generic;
using UnityEngine;

namespace Ixtera.View
{
    /// <summary>
    /// In-game wardrobe — a soldier's clothing as a LIST of parts. Every renderer of the
    /// hero is either its OWN (hidden while its slot has a part) or a part that was fitted
    /// onto the body. The hero's own renderers are painted with the soldier's look
    /// material, so the four skins still apply; fitted parts keep their own materials.
    /// Rigid parts attach to their bone, skinned ones rebind to the hero's skeleton.
    /// </summary>
    public static class OutfitDresser
    {
        /// <summary>Root name of a worn part — also how a fitting says what it replaces.</summary>
        public const string Added = "Outfit part";

        /// <summary>Dress a hero obeying the wardrobe. (hero, its outfit, the outfit
        /// library, the weapon catalog, its four skin materials — look n is skins[n]).</summary>
        public static void Apply(GameObject hero, HeroOutfit o, OutfitLibrary lib,
            PropLibrary catalog, Material[] skins = null)
        {
            if (hero == null || o == null || lib == null) return;
            // An offscreen hero keeps animating, so skinned wear meshes keep tracking the body.
            var animator = hero.GetComponent<Animator>();
            if (animator != null) animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            var bones = new Dictionary<string, Transform>();
            // Includes inactive children, so a hidden bone still resolves; on duplicate names the
            // earliest in the hierarchy walk is kept.
            foreach (var t in hero.GetComponentsInChildren<Transform>(true))
                if (!bones.ContainsKey(t.name)) bones[t.name] = t;        // first wins: never a part's own copy of the skeleton

            var have = new List<Transform>();
            foreach (var t in hero.GetComponentsInChildren<Transform>(true))
                if (t != null && t.name == Added) have.Add(t);             // fitted before: take our own off
            // Destroy is deferred to the end of the frame, so these parts still exist during the
            // renderer pass below; IsAdded is what keeps that pass from hiding or repainting them.
            foreach (var t in have)
                if (t != null) UnityEngine.Object.Destroy(t.gameObject);

            foreach (var r in hero.GetComponentsInChildren<Renderer>(true))
            {
                // Anything under a hand slot is left to SetWeapon, so a held item is never hidden
                // by a clothing slot or recoloured by a skin.
                if (IsAdded(r.transform) || InHand(r.transform)) continue;  // ours, or a weapon
                var slot = OutfitLibrary.SlotOf(r.gameObject.name);
                // A renderer whose slot holds a part is disabled rather than destroyed, so
                // clearing the slot on a later call brings the base garment back.
                r.enabled = o[slot] == null;                               // bare → the base garment
                // Repainting needs exactly four skins; with any other count the hero keeps
                // whatever materials it already has.
                if (r.enabled && skins != null && skins.Length == 4)
                {
                    var mats = r.sharedMaterials;
                    bool touched = false;
                    // Only materials that are one of the four skins get swapped, so other
                    // materials on the same renderer stay. A look of 7 is clamped to 3, so
                    // skins[3] is used.
                    for (int i = 0; i < mats.Length; i++)
                        if (System.Array.IndexOf(skins, mats[i]) >= 0
                            && mats[i] != skins[Mathf.Clamp(o.look, 0, 3)])
                        { mats[i] = skins[Mathf.Clamp(o.look, 0, 3)]; touched = true; }
                    // The array is assigned back only on a change, since reading sharedMaterials
                    // hands back a copy.
                    if (touched) r.sharedMaterials = mats;
                }
            }

            foreach (OutfitSlot slot in Enum.GetValues(typeof(OutfitSlot)))
            {
                var g = lib.Get(o[slot]);
                if (g == null) continue;
                foreach (var p in g.parts) AddPart(hero.transform, p, bones);
            }

            // Hand slots are filled only after every outfit part is fitted, since SetWeapon leaves
            // anything named Added in the hand alone; a part hung on a hand bone therefore
            // survives the weapon swap.
            SetWeapon(bones, "handslot.r", o.right, catalog);
            SetWeapon(bones, "handslot.l", o.left, catalog);
        }

        static bool IsAdded(Transform t)
        {
            while (t != null) { if (t.name == Added) return true; t = t.parent; }
            return false;
        }

        static bool InHand(Transform t)
        {
            while (t != null) { if (t.name.StartsWith("handslot")) return true; t = t.parent; }
            return false;
        }

        static void AddPart(Transform hero, OutfitLibrary.Part p,
            Dictionary<string, Transform> bones)
        {
            if (p.rigid)
            {
                // A rigid part whose bone is absent from the hero is skipped entirely instead of
                // being placed at the root.
                Transform host; if (!bones.TryGetValue(p.bone ?? "", out host)) return;
                var go = new GameObject(Added, typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(host, false);
                go.transform.localPosition = p.local.GetColumn(3);
                go.transform.localRotation = p.local.rotation;
                // lossyScale of the stored matrix is taken as local scale because the new object
                // sits directly under its bone with no further parent scaling.
                go.transform.localScale = p.local.lossyScale;
                go.GetComponent<MeshFilter>().sharedMesh = p.mesh;
                var mr = go.GetComponent<MeshRenderer>();
                mr.sharedMaterials = p.materials;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                return;
            }
            var host2 = new GameObject(Added);
            host2.transform.SetParent(hero, false);
            var smr = host2.AddComponent<SkinnedMeshRenderer>();
            var bs = new Transform[p.bones.Length];
            // A bone name missing from the hero leaves a null entry, keeping the array
            // index-aligned with the mesh's bone weights.
            for (int i = 0; i < bs.Length; i++) bones.TryGetValue(p.bones[i], out bs[i]);
            smr.bones = bs;
            Transform root; bones.TryGetValue(p.rootBone ?? "", out root); smr.rootBone = root;
            smr.sharedMesh = p.mesh;
            smr.sharedMaterials = p.materials;
            smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Bounds are recomputed every frame, since the root bone may be null and the mesh
            // would otherwise cull by stale bounds.
            smr.updateWhenOffscreen = true;
        }

        static void SetWeapon(Dictionary<string, Transform> bones, string slot, string model,
            PropLibrary catalog)
        {
            Transform hand; if (!bones.TryGetValue(slot, out hand)) return;
            // the base garment's own items in the hand stay only while no model is set;
            // parts we fitted are left alone
            foreach (Transform c in hand)
                if (c.name != Added) c.gameObject.SetActive(model == null);

            // With no catalog the built-in items are already hidden, so a named model leaves the
            // hand empty.
            if (model == null || catalog == null) return;
            var prop = catalog.Get(model);
            if (prop == null) return;
            var host = new GameObject(Added);
            host.transform.SetParent(hand, false);
            // The bow turn (BowTurn) is only for the LEFT hand's mirrored bone.
            Matrix4x4 grip = (slot == "handslot.l" && SoldierLooks.IsBow(model) ? SoldierLooks.BowTurn : Matrix4x4.identity)
                * WeaponGrips.Matrix(model);
            host.transform.localPosition = grip.GetColumn(3);
            host.transform.localRotation = grip.rotation;
            host.transform.localScale = grip.lossyScale;
            PropLibrary.Build(prop, host.transform, 0);
        }

        /// <summary>What the trial row / wardrobe can offer a hand — "" is an empty hand.</summary>
        public static string[] WeaponsFor(int heroId, bool right)
        {
            // Each list contains exactly the strings passed to SetWeapon as model; "" stands for
            // an empty hand. Any id other than 9001, 9002 or 9003 gets the staff and wand lists.
            switch (heroId)
            {
                case 9001:
                    return right
                        ? new[] { "Adventurer Props/sword_1handed", "Fantasy Weapons/sword_A",
                                  "Fantasy Weapons/sword_B", "Fantasy Weapons/sword_C",
                                  "Fantasy Weapons/sword_D", "Fantasy Weapons/axe_A",
                                  "Fantasy Weapons/hammer_A", "Fantasy Weapons/hammer_B",
                                  "Fantasy Weapons/dagger_A" }
                        : new[] { "Adventurer Props/shield_round_color", "Adventurer Props/shield_badge_color",
                                  "Adventurer Props/shield_square_color", "Adventurer Props/shield_spikes_color",
                                  "Fantasy Weapons/shield_A", "Fantasy Weapons/shield_B",
                                  "Fantasy Weapons/shield_C", "Fantasy Weapons/shield_D", "" };
                case 9002:
                    return right
                        ? new[] { "Adventurer Props/axe_2handed", "Adventurer Props/sword_2handed",
                                  "Adventurer Props/sword_2handed_color", "Fantasy Weapons/halberd",
                                  "Fantasy Weapons/hammer_C", "Fantasy Weapons/hammer_D",
                                  "Fantasy Weapons/axe_C", "Fantasy Weapons/axe_D",
                                  "Fantasy Weapons/scythe" }
                        : new[] { "", "Adventurer Props/shield_round_barbarian",
                                  "Adventurer Props/axe_1handed" };
                case 9003:
                    return right
                        ? new[] { "", "Adventurer Props/dagger", "Fantasy Weapons/dagger_B",
                                  "Fantasy Weapons/arrow_A" }
                        : new[] { "Adventurer Props/bow_withString", "Fantasy Weapons/bow_A_withString",
                                  "Fantasy Weapons/bow_B_withString", "Fantasy Weapons/bow_C_withString",
                                  "Adventurer Props/crossbow_1handed" };
                default:
                    return right
                        ? new[] { "Adventurer Props/staff", "Adventurer Props/druid_staff",
                                  "Fantasy Weapons/staff_A", "Fantasy Weapons/staff_B",
                                  "Fantasy Weapons/staff_C", "Fantasy Weapons/staff_D",
                                  "Adventurer Props/wand", "Fantasy Weapons/wand_A",
                                  "Fantasy Weapons/wand_B" }
                        : new[] { "", "Adventurer Props/spellbook_open", "Adventurer Props/spellbook_closed",
                                  "Adventurer Props/potion_large_blue" };
            }
        }
    }
}
