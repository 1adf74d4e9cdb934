/*
 * Builds the gallery's actors for the current page and animates them each frame. Cast destroys the
 * previous actors and their labels, fills `actors` through the branch or Cast* helper for the
 * page, and frames the camera rig. It then adds screen labels and calls Restart to reset the
 * clock. Update advances the shared clock `now` and steps through Moves on its own when allowed.
 * It hands each actor to one updater by its kind, renders the rings and crowd those updaters
 * queued, and moves each label over its actor. The clock pair `now`/`moveStart`, the `move` index,
 * the camera `rig` and the `rings`/`crowd` buffers are shared by every method here.
 */
using System;
using System.Collections.Generic;
using Ixtera.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View
{
    public sealed partial class GalleryView : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the whole page from scratch; the Outfits page buttons call it after every edit,
        /// so anything it creates must be destroyed here on the next call.
        /// </summary>
        private void Cast()
        {
            // Both the instantiated model and the label object are destroyed, so repeated casts
            // leave no stale objects in the scene or the label canvas.
            foreach (var a in actors)
            {
                if (a.Go != null)
                {
                    Destroy(a.Go);
                }
                if (a.Tag != null)
                {
                    Destroy(a.Tag.gameObject);
                }
            }
            actors.Clear();

            if (page == Page.Heroes)
            {
                // Stops at the shorter of Heroes.All and heroPrefabs; a null heroPrefabs casts no
                // heroes at all, and HeroNames is indexed by the same h.
                for (var h = 0; h < Heroes.All.Length && heroPrefabs != null && h < heroPrefabs.Length; h++)
                {
                    var kind = Heroes.All[h];
                    // Heroes stand 1.3 apart on x, centred on index 1.5: h = 0 gives x = -1.95 and
                    // h = 3 gives 1.95.
                    var a = new Actor
                    {
                        Label = HeroNames[h],
                        Def = Heroes.Get(kind),
                        Camp = Faction.Hero,
                        Kind = h,
                        Home = new Vector3((h - 1.5f) * 1.3f, 0f, 0f),
                    };
                    // Instantiated under this object at the scale that CastOutfit and
                    // CastCharacters also use.
                    a.Go = Instantiate(heroPrefabs[h], transform);
                    a.Go.transform.localScale = Vector3.one * 0.325f;
                    a.Anim = a.Go.GetComponent<Animator>();
                    // clipLength is filled only while it is empty, from the first hero's
                    // controller, and it keeps its entries across casts; Length falls back to 1
                    // second for any name missing from it.
                    if (clipLength.Count == 0)
                    {
                        foreach (var c in a.Anim.runtimeAnimatorController.animationClips)
                        {
                            clipLength[c.name] = c.length;
                        }
                    }
                    actors.Add(a);
                }
                // Close, low framing for the row of heroes.
                rig.focus = new Vector3(0f, 0.4f, 0f);
                rig.distance = 3.4f;
                rig.pitch = 22f;
            }
            else if (page == Page.Characters)
            {
                CastCharacters();
            }
            else if (page == Page.Outfits)
            {
                CastOutfit();
            }
            else if (page == Page.Looks)
            {
                CastLooks();
            }
            else if (page == Page.Grips)
            {
                CastGrips();
            }
            else if (page == Page.Monsters)
            {
                CastMonsters();
            }
            else
            {
                // This branch catches Page.Soldiers and any page not matched above: one row per
                // soldier type, with up to six level-one kinds in each row.
                for (var t = 0; t < SoldierTypes.Length; t++)
                {
                    var kinds = KindsOf(SoldierTypes[t]);
                    for (var k = 0; k < kinds.Count; k++)
                    {
                        // Soldiers get no GameObject, so Update routes them to UpdateSoldier,
                        // which draws them each frame. Camp alternates by type: even types are
                        // Hero, odd types are Enemy. x = (k - 2.5) spreads six kinds from -2.5 to
                        // 2.5, and z puts type 0 farthest back: with four types, t = 0 gives z =
                        // 2.2 and t = 3 gives -1.1.
                        var a = new Actor
                        {
                            Label = "<size=15>" + kinds[k].Name + "</size>",
                            Def = kinds[k],
                            Camp = t % 2 == 0 ? Faction.Hero : Faction.Enemy,
                            Home = new Vector3((k - 2.5f) * 1.0f, 0f,
                                               (SoldierTypes.Length / 2f - t) * 1.1f),
                        };
                        actors.Add(a);
                    }
                }
                // Higher and farther framing, so that every soldier row fits.
                rig.focus = new Vector3(0f, 0.2f, -0.6f);
                rig.distance = 7.5f;
                rig.pitch = 40f;
            }

            // Looks and Grips are orbital pages. Leaving Looks drops lookView, leaving Grips
            // clears gripView, and non-orbital pages reset yaw to face forward.
            var onLooks = page == Page.Looks;
            var orbital = onLooks || page == Page.Grips;
            if (!onLooks)
            {
                lookView = null;
            }
            if (page != Page.Grips)
            {
                gripView = false;
            }
            if (!orbital)
            {
                rig.yaw = 0f;
            }
            // Orbital pages let the camera come as close as 0.3 and pitch from -70 to 89.9; the
            // others keep it at 1.5 or more, pitched between 40 and 85.
            rig.minDist = orbital ? 0.3f : 1.5f;
            rig.minPitch = orbital ? -70f : 40f;
            rig.maxPitch = orbital ? 89.9f : 85f;

            // Actors with a null Label, such as the dressed outfit hero or characters when more
            // than 16 are shown, get no Tag, and Update skips them when placing labels.
            foreach (var a in actors)
            {
                if (a.Label == null)
                {
                    continue;
                }
                // Character labels use a smaller font, and soldier labels a narrower box (150
                // against 300), to fit the denser grids.
                a.Tag = Ui.Label(labels, a.Label, page == Page.Characters ? 20 : 26,
                    Color.white, TextAnchor.LowerCenter);
                a.Tag.rectTransform.sizeDelta = new Vector2(
                    page == Page.Soldiers ? 150f : 300f, 60f);
                a.Tag.gameObject.AddComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.7f);
            }

            // In Clips mode the hero animators are switched off, so that UpdateClip's direct
            // sampling is not overwritten by the Animator.
            if (mode == Mode.Clips && page == Page.Heroes)
            {
                StartClips();
            }
            // Runs after all actors exist, because it resets each actor's State and Cycle as well
            // as the clock.
            Restart();
        }

        /// <summary>
        /// Casts every monster whose name starts with monsterFamily plus a space. The label drops
        /// that prefix and turns underscores into spaces.
        /// </summary>
        private void CastMonsters()
        {
            var kinds = new List<PawnDef>();
            foreach (var d in Monsters.All)
            {
                if (d.Name.StartsWith(monsterFamily + " "))
                {
                    kinds.Add(d);
                }
            }

            const int Cols = 6;
            // Rows are rounded up and the grid is centred on both axes. With 8 kinds there are 2
            // rows, and k = 7 sits at column 1: x = (1 - 2.5) * 1.2 = -1.8 and z = (0.5 - 1) * 1.4
            // = -0.7.
            var rows = (kinds.Count + Cols - 1) / Cols;
            for (var k = 0; k < kinds.Count; k++)
            {
                actors.Add(new Actor
                {
                    Label = "<size=15>" + kinds[k].Name.Substring(monsterFamily.Length + 1).Replace('_', ' ') + "</size>",
                    Def = kinds[k],
                    Camp = Faction.Enemy,
                    Home = new Vector3((k % Cols - (Cols - 1) / 2f) * 1.2f, 0f,
                                       ((rows - 1) / 2f - k / Cols) * 1.4f),
                });
            }
            // Framing for a grid of up to six columns.
            rig.focus = new Vector3(0f, 0.3f, -0.5f);
            rig.distance = 6.5f;
            rig.pitch = 32f;
        }

        /// <summary>
        /// The Outfits page: one hero wearing the outfit being dressed, and the panel of its parts.
        /// The outfit being edited is kept across casts until the hero changes.
        /// </summary>
        private void CastOutfit()
        {
            // The panel from the previous cast is removed first, since this method builds a new
            // one on every call.
            HideOutfitPanel();
            // Wraps outfitHero in both directions, so the Hero row's back and forward buttons can
            // just decrement and increment it. With four heroes, -1 becomes ((-1 % 4) + 4) % 4 =
            // 3.
            outfitHero = (outfitHero % Heroes.All.Length + Heroes.All.Length) % Heroes.All.Length;
            var heroId = Heroes.All[outfitHero];
            // Editing state survives recasts while the hero stays the same. A new hero, or Revert
            // nulling editing, reloads it from the profile's outfit through Copy(), or starts a
            // blank outfit when the profile has none.
            if (editing == null || editing.heroId != heroId)
            {
                editing = Profile.Current.OutfitOf(heroId)?.Copy() ?? new HeroOutfit { heroId = heroId };
            }
            if (heroPrefabs != null && outfitHero < heroPrefabs.Length)
            {
                // Outfit = true sends this actor to UpdateOutfitActor. It has no Label, so it gets
                // no floating tag.
                var a = new Actor { Def = Heroes.Get(heroId), Kind = outfitHero, Home = Vector3.zero, Outfit = true };
                a.Go = Instantiate(heroPrefabs[outfitHero], transform);
                a.Go.transform.localScale = Vector3.one * 0.325f;
                a.Anim = a.Go.GetComponent<Animator>();
                Material[] skins = null;
                // Four skins per hero class, as the Looks page takes them.
                if (heroSkins != null && heroSkins.Length >= (outfitHero + 1) * 4)
                {
                    // Takes this hero's block of four: outfitHero 2 copies heroSkins[8..11]. skins
                    // stays null when the array is too short.
                    skins = new Material[4];
                    Array.Copy(heroSkins, outfitHero * 4, skins, 0, 4);
                }
                // Dresses the fresh instance in the current edit, so each Changed recast shows the
                // edit.
                OutfitDresser.Apply(a.Go, editing, outfits, catalog, skins);
                actors.Add(a);
            }
            // Framing is off-centre to the left, on a close view of the single hero.
            rig.focus = new Vector3(-0.8f, 0.45f, 0f);
            rig.distance = 2.6f;
            rig.pitch = 40f;

            // The panel goes under the labels' parent, as a vertical stack whose height fits its
            // rows.
            outfitPanel = Ed.Panel((RectTransform)labels.parent, Ed.Paper, "Outfit").rectTransform;
            Ui.At(outfitPanel, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(12f, -104f), new Vector2(800f, 0f));
            Ui.VStack(outfitPanel, 3f, 12, TextAnchor.UpperLeft);
            Ui.FitContent(outfitPanel, false, true);
            LookRow(outfitPanel, "Hero", HeroNames[outfitHero], () => { outfitHero++; Cast(); }, () => { outfitHero--; Cast(); });
            // look runs 0 to 3 and wraps; the back step adds 3, so 0 goes to 3 rather than -1.
            LookRow(outfitPanel, "Colours", "Look " + (editing.look + 1) + " of 4",
                () => { editing.look = (editing.look + 1) % 4; Changed(); }, () => { editing.look = (editing.look + 3) % 4; Changed(); });
            // Adds up the price of every worn part the profile does not own, for the info line
            // below.
            var price = 0;
            foreach (OutfitSlot s in Enum.GetValues(typeof(OutfitSlot)))
            {
                var slot = s;
                var choices = Choices(slot);
                // When the current part is not in the slot's choices, IndexOf returns -1 and the
                // stepping starts from index 0. The row buttons wrap around both ends of choices.
                var at = Mathf.Max(0, choices.IndexOf(editing[slot]));
                var g = outfits?.Get(editing[slot]);
                if (!Profile.Current.Owns(g)) price += g.price;
                // The suffix shows nothing when there is no part, then "free", then "yours" when
                // owned, otherwise the price in BT.
                var tag = g == null ? "" : g.free ? " <size=15>free</size>" : Profile.Current.Owns(g) ? " <size=15>yours</size>" : " <size=15>" + g.price + " BT</size>";
                LookRow(outfitPanel, slot.ToString(), PartName(editing[slot]) + tag,
                    () => { editing[slot] = choices[(at + 1) % choices.Count]; Changed(); },
                    () => { editing[slot] = choices[(at + choices.Count - 1) % choices.Count]; Changed(); });
            }
            // Two passes: the right hand uses handKind[0] and the left uses handKind[1].
            foreach (var right in new[] { true, false })
            {
                var h = right ? 0 : 1;
                var cur = right ? editing.right : editing.left;
                // handKind is rebuilt from the held weapon only when one is held; an empty hand
                // keeps the weapon kind last chosen with the kind buttons.
                if (!string.IsNullOrEmpty(cur)) handKind[h] = WeaponSort.IndexOf(cur);
                var weapons = LookWeapons(handKind[h]);
                var at = Mathf.Max(0, weapons.IndexOf(cur));
                // Writes the chosen weapon to the matching hand and recasts through Changed.
                Action<string> hold = v => { if (right) editing.right = v; else editing.left = v; Changed(); };
                // The first two callbacks step through the weapons of the current kind. The last
                // two step the kind with wraparound and then hold the new kind's third entry, or
                // an empty hand when that list has two entries or fewer.
                LookRow(outfitPanel, right ? PickRight : PickLeft, WeaponSort.Name(cur),
                    () => hold(weapons[(at + 1) % weapons.Count]),
                    () => hold(weapons[(at + weapons.Count - 1) % weapons.Count]),
                    () => { handKind[h] = (handKind[h] + 1) % WeaponSort.Kinds.Length; var kind = LookWeapons(handKind[h]); hold(kind.Count > 2 ? kind[2] : ""); },
                    () => { handKind[h] = (handKind[h] + WeaponSort.Kinds.Length - 1) % WeaponSort.Kinds.Length; var kind = LookWeapons(handKind[h]); hold(kind.Count > 2 ? kind[2] : ""); });
            }
            // outfitInfo is kept in a field so the Keep button can write its result into it.
            outfitInfo = Ui.Label(outfitPanel, price > 0
                ? $"Parts to unlock: {price} BT (you have {Profile.Current.tallies})."
                : "Everything worn is yours.", 22, Ed.Ink, TextAnchor.MiddleLeft);
            Ui.Size(outfitInfo.rectTransform, -1f, 52f, -1f);
            var buttons = Ui.Rect(outfitPanel, "Buttons");
            Ui.HStack(buttons, 6f, 0, TextAnchor.MiddleLeft);
            Ui.Size(buttons, -1f, 64f, -1f);
            EdButton(buttons, "Keep", null, ButtonStyle.Gold, () =>
            {
                // Each part not yet owned is paid for in turn; the first that cannot be stops the keep.
                string why = null;
                // With ??=, Unlock stops being called once one returns a reason, so the slots
                // after the first failure are not attempted.
                foreach (OutfitSlot s in Enum.GetValues(typeof(OutfitSlot)))
                    why ??= Profile.Current.Unlock(outfits?.Get(editing[s]));
                if (why != null) { outfitInfo.text = "Not kept: " + why + "."; return; }
                // Reached only when every Unlock returned null.
                Profile.Current.Keep(editing);
                Cast();
                // Set after Cast, because Cast replaces outfitPanel and outfitInfo; text written
                // before it would go to the destroyed label.
                outfitInfo.text = "Kept: your hero wears it in battle.";
            }, 64f);
            EdButton(buttons, "Revert", null, ButtonStyle.Secondary, () => { editing = null; Cast(); }, 64f);
            // outfitPose cycles 0, 1, 2 and indexes Poses in UpdateOutfitActor.
            EdButton(buttons, Pose(), null, ButtonStyle.Secondary, () => { outfitPose = (outfitPose + 1) % 3; Cast(); }, 64f);
            EdButton(buttons, spin ? "Spin" : "Still", null, ButtonStyle.Secondary, () => { spin = !spin; Cast(); }, 64f);
        }

        /// <summary>
        /// Clears both references even when no panel exists, so a later Keep or redraw never
        /// touches a destroyed label.
        /// </summary>
        private void HideOutfitPanel()
        {
            if (outfitPanel != null)
            {
                Destroy(outfitPanel.gameObject);
            }
            outfitPanel = null;
            outfitInfo = null;
        }

        /// <summary>The outfit was edited: the hero is dressed again in it.</summary>
        private void Changed()
        {
            // Recasting rebuilds both the dressed model and the panel from editing, so the prices,
            // ownership tags and row positions stay in step with the edit.
            Cast();
        }

        /// <summary>
        /// A dressed hero (Outfits, Looks, Grips) turning with the spin: it stands, attacks or walks
        /// as the pose says, or holds the grip page's clip sampled on it.
        /// </summary>
        private void UpdateOutfitActor(Actor a)
        {
            // spinYaw grows by 25 degrees per real second at speed 1, and it holds still while
            // paused.
            if (spin && !paused)
            {
                spinYaw += Time.deltaTime * 25f * speed;
            }
            // When the grip page has a Medium-rig clip, the Animator is switched off and the clip
            // is sampled directly each frame. State is nulled so that the next Play crossfades
            // again.
            if (GripClip(CharacterLibrary.Rig.Medium) != null)
            {
                if (a.Anim != null)
                {
                    a.Anim.enabled = false;
                    a.State = null;
                }
                SampleGripClip(a.Go, CharacterLibrary.Rig.Medium);
            }
            else if (a.Anim != null)
            {
                a.Anim.enabled = true;
                // Otherwise the Animator is turned back on and the chosen pose plays. A null pose
                // falls back to the hero's attack state from BattleView.HeroAttack.
                Play(a, Poses[outfitPose] ?? BattleView.HeroAttack[a.Kind], 1f);
            }
            // The position resets to Home every frame; only the yaw carries the spin.
            a.Go.transform.SetPositionAndRotation(a.Home, Quaternion.Euler(0f, spinYaw, 0f));
        }

        /// <summary>Up to six level-one kinds of a soldier type, in table order.</summary>
        private static List<PawnDef> KindsOf(int type)
        {
            var result = new List<PawnDef>();
            foreach (var d in PawnTable.All)
            {
                // The count check only skips later matches; the whole table is still scanned.
                if (d.Type == type && d.Level == 1 && result.Count < 6)
                {
                    result.Add(d);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the first level-one def of the given type in table order, or null when the table
        /// has none.
        /// </summary>
        private static PawnDef FirstOfType(int type)
        {
            foreach (var d in PawnTable.All)
            {
                if (d.Type == type && d.Level == 1)
                {
                    return d;
                }
            }
            return null;
        }

        private void Restart()
        {
            // Moving moveStart to now restarts the elapsed time at zero. A null State forces the
            // next Play to crossfade, and Cycle -1 makes the first computed beat count as new.
            moveStart = now;
            foreach (var a in actors)
            {
                a.State = null;
                a.Cycle = -1;
            }
        }

        private static float StepMs(PawnDef d)
        {
            // Milliseconds per cell from Velocity: a Velocity of 100 gives 100 * 70 / 100 = 70, so
            // 80000 / 70 ≈ 1143 ms. Results under 1 are raised to 1 to avoid dividing by zero.
            return 80000f / Mathf.Max(1, d.Velocity * 70 / 100);
        }

        private static float HitMs(PawnDef d)
        {
            return Battle.Paced(d.HitMs);
        }

        private static float FlightMs(PawnDef d)
        {
            if (!d.IsRanged)
            {
                return 0f;
            }
            // Melee pawns have no flight. Ranged flight time grows with Range and shrinks with
            // BulletSpeed.
            return d.Range * 80 * HitCycleMs / d.BulletSpeed;
        }

        /// <summary>
        /// One full attack loop in milliseconds. Melee uses the paced swing time, with at least 50,
        /// plus a paced 250 gap. Ranged uses the time to the blow, plus the projectile's flight,
        /// plus the same gap.
        /// </summary>
        private static float SwingCycleMs(PawnDef d)
        {
            if (!d.IsRanged)
            {
                return Mathf.Max(Battle.Paced(d.SwingMs), 50)
                       + Battle.Paced(250);
            }
            return HitMs(d) + FlightMs(d) + Battle.Paced(250);
        }

        private void Update()
        {
            if (!paused)
            {
                // now is gallery time in milliseconds scaled by HitCycleMs and speed, and it is
                // frozen while paused; every move timer reads it through moveStart.
                now += Time.deltaTime * HitCycleMs * speed;
            }
            GripGizmoInput();

            // Moves advance on their own only in Attacks mode or on the soldier page, and never on
            // the four pages that pose their actors themselves. Each move lasts Moves[move].Ms,
            // then the next one starts with a reset clock.
            var movesOnAView = mode == Mode.Attacks || page == Page.Soldiers;
            if (movesOnAView && page != Page.Characters && page != Page.Outfits && page != Page.Looks && page != Page.Grips && auto
                && now - moveStart > Moves[move].Ms)
            {
                move = NextMove(move, +1);
                Restart();
                RefreshUi();
            }
            thumbShooter?.Serve(4);
            AttachKeys();
            if (page == Page.Looks && !faceCam && rig != null)
            {
                // On Looks the focus height follows zoom: 0.72 when closer than 0.7 and 0.42
                // beyond 2.2. A distance of 1.45 is halfway, giving 0.57.
                rig.focus.y = Mathf.Lerp(0.72f, 0.42f, Mathf.InverseLerp(0.7f, 2.2f, rig.distance));
            }

            // Both buffers are refilled by the updaters each frame and rendered once after the
            // loop, so these clears must stay before it.
            rings.Clear();
            crowd.Clear();
            var elapsed = now - moveStart;
            // The checks run in a set order: look soldiers, then dressed outfit heroes, then
            // library characters, then instantiated heroes (clip sampling or moves), and soldiers
            // with no GameObject last.
            foreach (var a in actors)
            {
                if (a.LookSoldier)
                {
                    UpdateLookSoldier(a);
                }
                else if (a.Outfit)
                {
                    UpdateOutfitActor(a);
                }
                else if (a.Character != null)
                {
                    UpdateCharacter(a);
                }
                else if (a.Go != null)
                {
                    if (mode == Mode.Clips)
                    {
                        UpdateClip(a);
                    }
                    else
                    {
                        UpdateHero(a, elapsed);
                    }
                }
                else
                {
                    UpdateSoldier(a, elapsed);
                }
            }
            crowd.Render();
            // The ring mesh is rebuilt only when some ring was queued. Rings are queued in world
            // positions, so they render with the identity matrix.
            if (overlayMaterial != null && rings.V.Count > 0)
            {
                rings.Build(ref ringMesh, "Gallery rings");
                var rp = new RenderParams(overlayMaterial) { shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off };
                Graphics.RenderMesh(ref rp, ringMesh, 0, Matrix4x4.identity);
            }

            var camera = Camera.main;
            foreach (var a in actors)
            {
                if (a.Tag == null)
                {
                    continue;
                }
                // Label height above the feet: 1.2 for large-rig characters, 0.95 for other
                // instantiated models, 0.55 for drawn soldiers.
                var lift = a.Character != null
                    ? (a.Character.rig == CharacterLibrary.Rig.Large ? 1.2f : 0.95f)
                    : a.Go != null ? 0.95f : 0.55f;
                // Drawn soldiers have no GameObject, so their label stays over Home even while the
                // walk moves the body.
                var head = (a.Go != null ? a.Go.transform.position : a.Home) + Vector3.up * lift;
                var at = camera.WorldToScreenPoint(head);
                // Points behind the camera come back with z <= 0 and a mirrored screen position,
                // so those labels are hidden instead.
                a.Tag.enabled = at.z > 0f;
                a.Tag.rectTransform.position = at;
            }
            if (statusText != null)
            {
                statusText.text = Status();
            }
        }

        /// <summary>
        /// Steps through Moves with wraparound in either direction; from 0 with dir -1 the result
        /// is the last move. "Skill" is skipped on the soldier and monster pages.
        /// </summary>
        private int NextMove(int from, int dir)
        {
            var i = from;
            do
            {
                i = (i + dir + Moves.Length) % Moves.Length;
            } while ((page == Page.Soldiers || page == Page.Monsters) && Moves[i].Name == "Skill");
            return i;
        }

        /// <summary>
        /// Facing 0 looks down -z (180), facing 1 along +x (90), and any other value along +z (0);
        /// Forward is that direction as a vector.
        /// </summary>
        private float Yaw => facing == 0 ? 180f : facing == 1 ? 90f : 0f;
        private Vector3 Forward => Quaternion.Euler(0f, Yaw, 0f) * Vector3.forward;

        // Back, step out, forward again, both ways, the length of the strip.
        private void Walk(Actor a, float t, out Vector3 pos, out float yaw, out float k)
        {
            // cell counts whole steps since the move began, and k is the fraction of the current
            // step, from 0 to 1.
            var step = StepMs(a.Def);
            var cell = Mathf.FloorToInt(t / step);
            k = (t - cell * step) / step;
            // Cells repeat in fours: cell 0 goes 0 to 1, cell 1 goes 1 to 2, cell 2 goes 2 to 1,
            // cell 3 goes 1 to 0. The minus 1 centres that on Home, so the actor walks from one
            // cell behind to one ahead and back. On the way back (leg 1) it turns 180 degrees.
            var leg = (cell / 2) % 2;
            var ends = cell % 2;
            var from = leg == 0 ? ends : 2 - ends;
            var to = leg == 0 ? ends + 1 : 1 - ends;
            pos = a.Home + Forward * (Mathf.Lerp(from, to, k) - 1f) * CellM;
            yaw = Yaw + (leg == 0 ? 0f : 180f);
            // Marks the three cells the walk visits.
            for (var c = 0; c <= 2; c++)
            {
                rings.Ring(Lift(a.Home + Forward * (c - 1f) * CellM), 0.18f, 0.012f,
                    new Color(1f, 1f, 1f, 0.35f));
            }
        }

        /// <summary>
        /// Flattens a point to just above the ground, so rings lie on the floor whatever height the
        /// point had.
        /// </summary>
        private static Vector3 Lift(Vector3 p) => new Vector3(p.x, 0.02f, p.z);

        /// <summary>One ring growing out where a blow lands; sinceHit is negative before it.</summary>
        private void HitRing(Vector3 at, float sinceHit)
        {
            // A ring shows only during the 300 ms after the blow. At sinceHit 150, k = 0.5, so the
            // radius is 0.325 and the alpha 0.5.
            if (sinceHit < 0f || sinceHit > 300f)
            {
                return;
            }
            var k = sinceHit / 300f;
            rings.Ring(Lift(at), 0.2f + 0.25f * k, 0.04f, new Color(1f, 1f, 1f, 1f - k));
        }

        private void Shot(Actor a, Vector3 pos, float phase)
        {
            if (!a.Def.IsRanged)
            {
                return;
            }
            var flight = FlightMs(a.Def);
            // The projectile exists from the blow (HitMs into the cycle) until the flight time has
            // passed.
            var since = phase - HitMs(a.Def);
            if (since < 0f || since > flight)
            {
                return;
            }

            // It leaves at chest height and lands 1.2 cells ahead, low.
            var from = pos + Vector3.up * 0.6f;
            var to = pos + Forward * 1.2f * CellM + Vector3.up * 0.2f;
            var t = since / Mathf.Max(1f, flight);
            var bow = 0.25f * Vector3.Distance(from, to);
            // A sine bump lifts the straight path, peaking at a quarter of the distance halfway
            // through the flight.
            var at = Vector3.Lerp(from, to, t) + Vector3.up * (Mathf.Sin(t * Mathf.PI) * bow);
            // A sphere is drawn for MagicBolt bullets, or whenever no arrow prop is loaded; other
            // shots get the arrow model.
            if (a.Def.BulletId == MagicBolt || kit == null || kit.Arrow == null)
            {
                var rp = new RenderParams(projectileMaterial);
                Graphics.RenderMesh(ref rp, sphere, 0,
                    Matrix4x4.TRS(at, Quaternion.identity, Vector3.one * 0.14f));
            }
            else
            {
                // This is the derivative of the path at t, so the arrow points along its arc: nose
                // up going out and down coming in.
                var arc = (to - from) + Vector3.up * (Mathf.Cos(t * Mathf.PI) * Mathf.PI * bow);
                var world = Matrix4x4.TRS(at, Quaternion.LookRotation(arc), Vector3.one * 1.6887501f);
                Piece(kit.Arrow, in world, null);
            }
            // During the last 40 ms of flight a full-strength ring marks the landing point.
            if (since > flight - 40f)
            {
                HitRing(to, 0f);
            }
        }

        private float Length(string clip)
        {
            // Unknown clip names count as one second, so playback rates stay finite.
            return clipLength.TryGetValue(clip, out var len) ? len : 1f;
        }

        private void Play(Actor a, string state, float speed)
        {
            // A crossfade starts only when the state changes; callers null a.State to restart the
            // same state.
            if (a.State != state)
            {
                a.Anim.CrossFadeInFixedTime(state, 0.12f);
                a.State = state;
            }
            // Speed is written every call, so pausing or changing the gallery speed takes effect
            // even without a new state.
            a.Anim.speed = paused ? 0f : speed * this.speed;
        }

        /// <summary>
        /// Drives an instantiated hero through the current move by time t since the move began, and
        /// writes the clip and timing into its label.
        /// </summary>
        private void UpdateHero(Actor a, float t)
        {
            var pos = a.Home;
            var yaw = Yaw;
            var def = a.Def;
            string caption;
            switch (Moves[move].Name)
            {
                case "Walk":
                {
                    Walk(a, t, out pos, out yaw, out _);
                    var pace = StepMs(def) / HitCycleMs;
                    // pace is one cell's time in HitCycleMs units, and the rate fits one full clip
                    // play to two cells. A 1-second clip with pace 0.5 plays at x1.00.
                    var rate = Length("Walking_A") / Mathf.Max(0.1f, pace * 2f);
                    Play(a, "Walking_A", rate);
                    caption = $"Walking_A  x{rate:F2}\n{StepMs(def):F0} ms a cell";
                    break;
                }
                case "Attack":
                {
                    var state = BattleView.HeroAttack[a.Kind];
                    var cycle = SwingCycleMs(def);
                    var phase = t % cycle;
                    var beat = Mathf.FloorToInt(t / cycle);
                    // A new beat nulls State, so Play restarts the attack clip at the start of
                    // every cycle.
                    if (beat != a.Cycle)
                    {
                        a.Cycle = beat;
                        a.State = null;
                    }
                    // The clip is stretched to the swing time; ranged pawns use twice HitMs. A
                    // 1.2-second clip over a 0.6-second pace plays at x2.00.
                    var pace = Battle.Paced(def.IsRanged ? def.HitMs * 2 : def.SwingMs) / 1000f;
                    var rate = Length(state) / Mathf.Max(0.1f, pace);
                    Play(a, state, rate);
                    // Melee blows land 0.35 ahead of the hero, ranged ones at its feet; the ranged
                    // impact also comes from Shot.
                    if (!def.IsRanged)
                    {
                        HitRing(pos + Forward * 0.35f, phase - HitMs(def));
                    }
                    else
                    {
                        HitRing(pos, phase - HitMs(def));
                    }
                    Shot(a, pos, phase);
                    caption = $"{state}  x{rate:F2}\nblow at {HitMs(def):F0} of {cycle:F0} ms";
                    break;
                }
                case "Skill":
                {
                    var state = BattleView.HeroCast[a.Kind];
                    var cycle = Mathf.FloorToInt(t / CastCycleMs);
                    var phase = t % CastCycleMs;
                    const float WindupMs = HeroKit.CastMs;
                    // The cast clip is squeezed into the windup and restarted once per cast cycle;
                    // the hero idles for the rest of the cycle.
                    if (phase < WindupMs)
                    {
                        if (cycle != a.Cycle)
                        {
                            a.Cycle = cycle;
                            a.State = null;
                        }
                        var pace = Length(state) / (WindupMs / 1000f);
                        Play(a, state, pace);
                    }
                    else
                    {
                        Play(a, "Idle_A", 1f);
                    }
                    HitRing(pos, phase - HeroKit.CastHitMs);
                    caption = $"{state}  x{Length(state) / (WindupMs / 1000f):F2}\nlands at {HeroKit.CastHitMs} of {WindupMs} ms";
                    break;
                }
                case "Hit":
                    // Hit_A restarts at the start of each HitCycleMs interval. It keeps playing
                    // until its normalized time reaches 1, then the hero idles until the next
                    // interval.
                    if (a.Cycle != Mathf.FloorToInt(t / HitCycleMs))
                    {
                        a.Cycle = Mathf.FloorToInt(t / HitCycleMs);
                        a.State = null;
                        Play(a, "Hit_A", 1.2f);
                    }
                    else if (a.State == "Hit_A" && a.Anim.GetCurrentAnimatorStateInfo(0).normalizedTime < 1f)
                    {
                        Play(a, a.State, 1.2f);
                    }
                    else
                    {
                        Play(a, "Idle_A", 1f);
                    }
                    caption = "Hit_A  x1.20";
                    break;
                case "Death":
                    Play(a, "Death_A", 1f);
                    // The hero sinks 0.6 between 2 and 3.5 seconds of the move: at t = 2750 it has
                    // sunk 0.5 * 0.6 = 0.3.
                    pos.y -= Mathf.Clamp01((t - 2000f) / 1500f) * 0.6f;
                    caption = t > 3500f ? "Death_A (gone after 3.5 s)" : "Death_A  x1.00";
                    break;
                default:
                    Play(a, "Idle_A", 1f);
                    caption = "Idle_A  x1.00";
                    break;
            }
            // The hero is hidden once it has fully sunk, and shown again on any other move.
            a.Go.SetActive(!(Moves[move].Name == "Death" && t > 3500f));
            a.Go.transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, yaw, 0f));
            a.Tag.text = a.Label + "\n<size=17>" + caption + "</size>";
        }

        private void StartClips()
        {
            foreach (var a in actors)
            {
                // Disabling the Animator stops it overwriting the poses that UpdateClip samples.
                if (a.Anim != null)
                {
                    a.Anim.enabled = false;
                }
            }
        }

        private void StopClips()
        {
            foreach (var a in actors)
            {
                if (a.Anim != null && !a.Anim.enabled)
                {
                    // Only animators switched off by StartClips are touched. Rebind resets the
                    // pose, and a null State makes the next Play crossfade.
                    a.Anim.enabled = true;
                    a.Anim.Rebind();
                    a.State = null;
                }
            }
        }

        private void ShowClip(int i)
        {
            // Wraps in both directions. The stop-then-start pair resets every hero to its rest
            // pose before the new clip is sampled.
            clip = (i + clips.Length) % clips.Length;
            StopClips();
            StartClips();
            Restart();
            RefreshUi();
        }

        // Sample each asset's own clip: the args hold .anim objects, not controller states.
        private void UpdateClip(Actor a)
        {
            var asset = clips[clip];
            // span is the clip's length in gallery milliseconds; zero-length clips count as 0.05
            // s. The 500 ms pause holds the last frame before the loop repeats.
            var span = Mathf.Max(0.05f, asset.length) * HitCycleMs;
            var pause = 500f;
            var at = (now - moveStart) % (span + pause);
            a.Go.transform.SetPositionAndRotation(a.Home, Quaternion.Euler(0f, Yaw, 0f));
            // Min holds the sample at the clip's end during the pause, and dividing by HitCycleMs
            // turns gallery time back into clip seconds.
            asset.SampleAnimation(a.Go, Mathf.Min(at, span) / HitCycleMs);
            a.Tag.text = $"{a.Label}\n<size=17>{Mathf.Min(at, span) / HitCycleMs:F2} / {asset.length:F2} s</size>";
        }

        private static string UseOf(string name)
        {
            switch (name)
            {
                case "Idle_A": return "all heroes, standing";
                case "Walking_A": return "all heroes, moving cell to cell";
                case "Hit_A": return "all heroes, taking a blow";
                case "Death_A": return "all heroes, falling";
            }
            // Attack and skill clips are matched by their index in BattleView.HeroAttack or
            // HeroCast, and that index names the hero through HeroNames. Unmatched names return
            // null.
            var attack = Array.IndexOf(BattleView.HeroAttack, name);
            if (attack >= 0)
            {
                return HeroNames[attack] + "'s attack";
            }
            var skill = Array.IndexOf(BattleView.HeroCast, name);
            return skill >= 0 ? HeroNames[skill] + "'s skill" : null;
        }

        private void Piece(PropLibrary.Prop p, in Matrix4x4 world, Material over = null)
        {
            // One RenderParams serves every mesh of the prop, with the override material or
            // kaykitMaterial and no shadows.
            var rp = new RenderParams(over != null ? over : kaykitMaterial)
            {
                shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
            };
            for (var m = 0; m < p.meshes.Length; m++)
            {
                // Each mesh is placed by the prop's world matrix times its own local matrix.
                Graphics.RenderMesh(ref rp, p.meshes[m], p.submeshes[m], world * p.local[m]);
            }
        }

        private void CatalogPiece(PropLibrary.Prop p, in Matrix4x4 world, Material over = null)
        {
            for (var m = 0; m < p.meshes.Length; m++)
            {
                // Unlike Piece, each mesh keeps its own catalog material, and meshes with no
                // material and no override are skipped.
                var mat = over != null ? over
                    : p.materials != null && m < p.materials.Length ? p.materials[m] : null;
                if (mat == null)
                {
                    continue;
                }
                var rp = new RenderParams(mat)
                {
                    shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                };
                Graphics.RenderMesh(ref rp, p.meshes[m], p.submeshes[m], world * p.local[m]);
            }
        }

        private bool UpdateAnimatedSoldier(Actor a, float t)
        {
            // Returns false when the pawn has no crowd look or no kit is loaded, so UpdateSoldier
            // falls back to the kit's models. It returns true once it has drawn the soldier, and
            // also when a finished death should draw nothing.
            var look = crowdLibrary != null ? SoldierLooks.For(a.Def) : null;
            var crowdLook = look != null ? crowdLibrary.Get(look.Look) : null;
            if (crowdLook == null || kit == null)
            {
                return false;
            }

            var def = a.Def;
            var pos = a.Home;
            var yaw = Yaw;
            var flash = false;
            var dead = false;
            var since = 0f;

            float row;
            switch (Moves[move].Name)
            {
                case "Walk":
                {
                    Walk(a, t, out pos, out yaw, out _);
                    // Crowd rows index baked animation frames; the walk row advances with gallery
                    // time and the cell time, both in HitCycleMs units.
                    row = SoldierLooks.WalkRow(crowdLook, look, t / HitCycleMs, StepMs(def) / HitCycleMs, def.Id);
                    break;
                }
                case "Attack":
                {
                    var cycle = SwingCycleMs(def);
                    var phase = t % cycle;
                    var swingMs = def.IsRanged ? def.HitMs * 2 : def.SwingMs;
                    var pace = Battle.Paced(swingMs) / 1000f;
                    // The attack row is chosen from the phase within the swing cycle, stretched to
                    // the paced swing time; ranged pawns use twice HitMs, as UpdateHero does.
                    row = SoldierLooks.AttackRow(crowdLook, look, phase / 1000f, pace);
                    HitRing(def.IsRanged ? a.Home : a.Home + Forward * 0.35f, phase - HitMs(def));
                    Shot(a, a.Home, phase);
                    break;
                }
                case "Hit":
                {
                    // In the Hit move the soldier flashes for the first 100 ms of each second and
                    // otherwise idles.
                    flash = t % 1000f < 100f;
                    row = SoldierLooks.IdleRow(crowdLook, look, t / 1000f, def.Id);
                    break;
                }
                case "Death":
                    // The soldier idles for 600 ms before falling, then plays its death rows until
                    // DeadForMs has passed, after which nothing is drawn.
                    if (t > 600f)
                    {
                        dead = true;
                        since = t - 600f;
                        if (since > SoldierLooks.DeadForMs(crowdLook))
                        {
                            return true;
                        }
                        // The body sinks 0.3 over the last 1500 ms of DeadForMs. With DeadForMs at
                        // 4000, sinking starts at since = 2500 and ends at 4000.
                        pos.y -= Mathf.Clamp01((since - (SoldierLooks.DeadForMs(crowdLook) - 1500f)) / 1500f) * 0.3f;
                        row = SoldierLooks.DeathRow(crowdLook, since / 1000f);
                    }
                    else
                    {
                        row = SoldierLooks.IdleRow(crowdLook, look, t / 1000f, def.Id);
                    }
                    break;
                default:
                    row = SoldierLooks.IdleRow(crowdLook, look, t / 1000f, def.Id);
                    break;
            }

            var rot = Quaternion.Euler(0f, yaw, 0f);
            var over = flash ? flashMaterial : null;
            Matrix4x4 bodyMatrix;
            // A mounted soldier's horse is drawn first, falling over 900 ms in death, and the
            // rider's body matrix comes from the horse's saddle, so rider and horse move together.
            if (look.Mounted)
            {
                var p = pos;
                var q = rot;
                if (dead)
                {
                    SoldierKit.Fall(Mathf.Min(1f, since / 900f), ref p, ref q);
                }
                var h = kit.DrawHorse(a.Camp, Matrix4x4.TRS(p, q, Vector3.one * 1.2990386f), over, pieceSink);
                bodyMatrix = SoldierLooks.Saddle(crowdLook, in h);
            }
            else
            {
                bodyMatrix = Matrix4x4.TRS(pos, rot, Vector3.one * 0.25f);
            }

            // A flash tints the crowd body white at 0.6 alpha; Color.clear leaves it untinted. The
            // hands share the body matrix and row, so held items follow the animation.
            crowd.Add(crowdLook, in bodyMatrix, row, flash ? new Color(1f, 1f, 1f, 0.6f) : Color.clear);
            SoldierLooks.DrawHands(crowdLook, look, in bodyMatrix, row, catalog, over, CatalogPiece);
            return true;
        }

        private void UpdateSoldier(Actor a, float t)
        {
            // With no kit, neither the animated nor the fallback soldier can be drawn.
            if (kit == null)
            {
                return;
            }
            if (UpdateAnimatedSoldier(a, t))
            {
                return;
            }
            var pos = a.Home;
            var yaw = Yaw;
            var strike = 0f;
            var rot = Quaternion.identity;
            Material over = null;

            var def = a.Def;
            switch (Moves[move].Name)
            {
                case "Walk":
                    Walk(a, t, out pos, out yaw, out var hopK);
                    // Each cell's walk adds a hop shaped by its step fraction.
                    pos.y += SoldierKit.Hop(hopK);
                    break;
                case "Attack":
                    var cycle = SwingCycleMs(def);
                    var phase = t % cycle;
                    // The strike argument reaches 1 at the blow, since the phase is divided by
                    // HitMs; melee pawns lunge up to 0.22 forward with it.
                    strike = SoldierKit.Strike(phase / Mathf.Max(1f, HitMs(def)));
                    if (!def.IsRanged)
                    {
                        pos += Forward * 0.22f * strike;
                    }
                    HitRing(def.IsRanged ? a.Home : a.Home + Forward * 0.35f, phase - HitMs(def));
                    Shot(a, a.Home, phase);
                    break;
                case "Hit":
                    if (t % 1000f < 100f)
                    {
                        over = flashMaterial;
                    }
                    break;
                case "Death":
                    // The soldier stands for 600 ms, then falls over 900 ms, and is no longer
                    // drawn after 1500 ms.
                    if (t > 600f)
                    {
                        var k = (t - 600f) / 900f;
                        if (k > 1f)
                        {
                            return;
                        }
                        rot = Quaternion.Euler(0f, yaw, 0f);
                        SoldierKit.Fall(k, ref pos, ref rot);
                    }
                    else
                    {
                        rot = Quaternion.Euler(0f, yaw, 0f);
                    }
                    // The Death case draws here and returns, with no strike and no flash material.
                    kit.Draw(def.Type, a.Camp, def.Id, Matrix4x4.TRS(pos, rot, Vector3.one * 1.2990386f),
                        0f, null, pieceSink);
                    return;
            }

            // The yaw is applied last, so the walk's turn and facing changes reach the drawn
            // model.
            rot = Quaternion.Euler(0f, yaw, 0f);
            kit.Draw(def.Type, a.Camp, def.Id, Matrix4x4.TRS(pos, rot, Vector3.one * 1.2990386f), strike,
                over, pieceSink);
        }

        /// <summary>
        /// Gathers the library clips that come from clipFile, in library order; the list is empty
        /// when no character library is loaded.
        /// </summary>
        private List<CharacterLibrary.Clip> FileClips()
        {
            var result = new List<CharacterLibrary.Clip>();
            if (characters != null)
            {
                foreach (var c in characters.clips)
                {
                    if (c.file == clipFile)
                    {
                        result.Add(c);
                    }
                }
            }
            return result;
        }

        private CharacterLibrary.Clip CurrentCharClip()
        {
            var clips = FileClips();
            if (clips.Count == 0)
            {
                return null;
            }
            // Wraps charClip into range and stores it back, so stepping past either end of the
            // file's clips cycles around.
            charClip = ((charClip % clips.Count) + clips.Count) % clips.Count;
            return clips[charClip];
        }

        /// <summary>
        /// Distinct pack names, in the order first met in the character list.
        /// </summary>
        private IEnumerable<string> Packs()
        {
            var packs = new List<string>();
            if (characters != null)
            {
                foreach (var c in characters.characters)
                {
                    if (!packs.Contains(c.pack))
                    {
                        packs.Add(c.pack);
                    }
                }
            }
            return packs;
        }

        private void CastCharacters()
        {
            if (characters == null)
            {
                return;
            }
            // "All" shows every character; any other filter keeps only that pack.
            var shown = characters.characters.FindAll(c => packFilter == "All" || c.pack == packFilter);
            const int Cols = 8;
            // Up to 8 columns, but fewer when fewer characters are shown, so a short list stays
            // centred: 3 characters give cols 3 and rows 1, at x = -1.15, 0 and 1.15.
            var cols = Mathf.Min(Cols, Mathf.Max(1, shown.Count));
            var rows = (shown.Count + cols - 1) / cols;
            for (var i = 0; i < shown.Count; i++)
            {
                var c = shown[i];
                var col = i % cols;
                var row = i / cols;
                var a = new Actor
                {
                    Character = c,
                    Kind = i,
                    Label = shown.Count <= 16 ? c.name.Replace('_', ' ')
                        + (c.rig == CharacterLibrary.Rig.Large ? " <size=15>(Large rig)</size>" : "") : null,
                    Home = new Vector3((col - (cols - 1) / 2f) * 1.15f, 0f, ((rows - 1) / 2f - row) * 1.5f),
                };
                a.Go = Instantiate(c.prefab, transform);
                a.Go.transform.localScale = Vector3.one * 0.325f;
                a.Anim = a.Go.GetComponent<Animator>();
                if (a.Anim != null)
                {
                    // The Animator is switched off because character clips are sampled directly
                    // onto SampleOn.
                    a.Anim.enabled = false;
                }
                // SampleOn is the named sample root when the character has one and it is found,
                // otherwise the instance itself.
                var root = string.IsNullOrEmpty(c.sampleRoot) ? null : a.Go.transform.Find(c.sampleRoot);
                a.SampleOn = (root != null ? root : a.Go.transform).gameObject;
                actors.Add(a);
            }
            // Depth counts 1.6 times, so deep grids pull the camera back. With 20 shown: cols 8,
            // rows 3, span = max(9.2, 7.2) = 9.2, distance 8.28, focus z -0.75, pitch 40.
            var span = Mathf.Max(cols * 1.15f, rows * 1.5f * 1.6f);
            rig.focus = new Vector3(0f, 0.4f, -rows * 0.25f);
            rig.distance = Mathf.Max(3.4f, span * 0.9f);
            rig.pitch = rows > 1 ? 40f : 22f;
        }

    }
}
