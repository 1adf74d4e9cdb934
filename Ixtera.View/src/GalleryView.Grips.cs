/*
 * Runs the grip page of the gallery, where a weapon kind and model are chosen, an animation clip
 * can pose the testers, and an on-screen gizmo moves and turns the weapon in the hand. The choices
 * go through ShowGripKind, ChooseGrip and ChooseGripClip, which set the shared grip fields (kind,
 * model, clip, dirty flag, note) and call Cast to redraw. Each frame LateUpdate sets the camera
 * mode, finds the hero's hand slot, builds a mesh of arrows and rings, and records their screen
 * points in gizmoScreen. GripGizmoInput hit-tests those points to start, carry on or end a drag. A
 * drag writes shift and turn on Trying and pushes them live through ApplyGripLive. Two coroutines
 * drive screenshot runs and quit the application when they finish.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Ixtera.View
{
    public sealed partial class GalleryView : MonoBehaviour
    {
        // which testers to borrow for each style of weapon being set in a hand - the
        // Necromancer has only a staff for his own hand, which is no help looking at a sword or
        // a gun, so his partner is borrowed from the matching troupe wherever there is one. ONLY
        // for looking: it has no say in what the hero or a soldier actually carries.
        private static (int Hero, string Partner, bool RightHand) Testers(string kind) => kind switch
        {
            "Shields" => (0, "Shield", false),
            "Bows" => (2, "Archer", false),
            "Guns" => (2, "Modern", true),
            "Staffs and wands" => (3, "Necromancer", true),
            "Spears and polearms" => (1, "Infantry", true),
            "Axes" => (1, "Raider", true),
            "Hammers and maces" => (1, "Brute", true),
            "Daggers" => (0, "Assassin", true),
            "Swords" => (0, "Shield", true), // the blades - swords of every size
            _ => (3, "Necromancer", true)
        };

        // changing which kind of weapon is in a hand.
        private void UseTesters(int kind)
        {
            // The index is looked up by its kind name, so a name that Testers does not list falls
            // to the Necromancer and his staff.
            var (hero, partner, rightHand) = Testers(WeaponSort.Kinds[kind].kind);
            gripHero = hero;
            gripRight = rightHand;
            // and to the soldier who carries that kind. ONLY when the kind changes.
            int i = GripSoldiers().FindIndex(x => x.Name == partner);
            // If the troupe has no soldier of that name, gripSoldier keeps whatever soldier was
            // chosen before.
            if (i >= 0) gripSoldier = i;
        }

        // a choice of kind - and choosing the same kind again must NOT throw away a
        // weapon that is already shown, or which has a grip waiting on this very machine.
        private void ShowGripKind(int kind, string model)
        {
            // The testers are swapped only on a real change of kind, or the first time, so picking
            // the same kind again keeps a tester chosen by hand.
            if (kind != gripKind || !gripTesters) { UseTesters(kind); gripTesters = true; }
            gripKind = kind;
            HideGripPanels();
            if (model != gripModel)
            {
                // The note is built before gripModel is overwritten, so it names the model being
                // left rather than the new one.
                gripNote = gripDirty ? $"The grip of {WeaponSort.Name(gripModel)} was not saved." : null;
                gripModel = model;
                // Clearing Trying means an edit in progress on the old model is not carried over
                // to the new one.
                WeaponGrips.Trying = null;
            }
            Cast();
        }

        private void GripChanged()
        {
            gripDirty = true;
            // A "Saved" note is out of date once the grip is edited again, but an unsaved warning
            // about another model stays.
            if (gripNote != null && gripNote.StartsWith("Saved")) gripNote = null;
            Cast();
        }

        // from the weapon list - choosing the model already shown does nothing.
        private void ChooseGrip(string model)
        {
            // Returning early keeps any unsaved edit. Otherwise this does the same steps as
            // ShowGripKind without touching the kind or the testers.
            if (model == gripModel) return;
            gripNote = gripDirty ? $"The grip of {WeaponSort.Name(gripModel)} was not saved." : null;
            gripModel = model;
            WeaponGrips.Trying = null;
            Cast();
        }

        // the list of weapons - reached by choosing a kind - down the left side.
        private void BuildGripList(RectTransform root)
        {
            gripLeft = Ed.Panel(root, Ed.Paper, "Weapons", true).rectTransform;
            gripLeft.anchorMin = new Vector2(0f, 0f);
            gripLeft.anchorMax = new Vector2(0f, 1f);
            gripLeft.pivot = new Vector2(0f, 1f);
            gripLeft.offsetMin = new Vector2(12f, 12f);
            // Anchored to the left edge and stretched over the full height: 530 wide (542 - 12),
            // 12 up from the bottom and 104 down from the top.
            gripLeft.offsetMax = new Vector2(542f, -104f);
            Ui.VStack(gripLeft, 6f, 12, TextAnchor.UpperLeft);

            // the weapons or their animations, both in this panel.
            var modes = Ui.Rect(gripLeft, "Modes");
            Ui.HStack(modes, 6f, 0, TextAnchor.MiddleLeft);
            Ui.Size(modes, -1f, 48f, -1f);
            // Both tabs act only when the mode really changes. RefreshGripMarks throws the panel
            // away so it is built again in the new mode.
            Ed.Tab(modes, "Weapons", !gripAnims, () => { if (gripAnims) { gripAnims = false; RefreshGripMarks(); Cast(); } }, 48f, 250f);
            Ed.Tab(modes, "Animations", gripAnims, () => { if (!gripAnims) { gripAnims = true; RefreshGripMarks(); Cast(); } }, 48f, 250f);
            // In animation mode the kind grid and weapon list are not built at all.
            if (gripAnims) { BuildGripClips(gripLeft); return; }

            // the kinds sit in a GRID.
            var kinds = Ui.Rect(gripLeft, "Kinds");
            var grid = kinds.gameObject.AddComponent<UnityEngine.UI.GridLayoutGroup>();
            grid.cellSize = new Vector2(164f, 48f);
            grid.spacing = new Vector2(5f, 5f);
            // Four rows high: 4 * 48 + 3 * 5 = 207.
            Ui.Size(kinds, -1f, 4 * 48f + 3 * 5f, -1f);
            for (int k = 0; k < WeaponSort.Kinds.Length; k++)
            {
                // A copy of the loop variable, so each tab's closure keeps its own kind.
                int kind = k;
                // " and " is shortened to fit the 164-wide cell. The click takes the first model
                // of the new kind, or keeps the current model if that kind has none.
                Ed.Tab(kinds, WeaponSort.Kinds[k].kind.Replace(" and ", " & "), k == gripKind,
                    () => { if (kind != gripKind) { var m = WeaponSort.Of(catalog, kind, true); ShowGripKind(kind, m.Count > 0 ? m[0] : gripModel); } },
                    48f, 164f);
            }
            var list = Ui.Rect(gripLeft, "Area");
            list.gameObject.AddComponent<UnityEngine.UI.LayoutElement>().flexibleHeight = 1f;
            // The cells go into gripCells, which RefreshGripMarks empties when the panel is thrown
            // away.
            ChoiceGrid(Ed.Scroll(list, 0f), WeaponSort.Of(catalog, gripKind, true),
                WeaponSort.Name, WeaponPicture, ChooseGrip, gripCells, WeaponGrips.Has, 4);
        }

        // switching the mode throws the panel away, so it is built again for the new one.
        private void RefreshGripMarks()
        {
            // Destroy only takes effect at the end of the frame, so gripLeft is nulled at once to
            // mark the panel as gone.
            if (gripLeft != null) Destroy(gripLeft.gameObject);
            gripLeft = null;
            gripCells.Clear();
        }

        // The screenshot run of the grip pages and the pickers.
        private System.Collections.IEnumerator GripsShots()
        {
            // The first wait gives the scene time to load before anything is shot.
            yield return new WaitForSeconds(2f);
            // Spin is stopped at a fixed yaw so every shot is taken from the same angle.
            spin = false; spinYaw = 150f;
            Shoot("grips-tpose");
            yield return null;
            gripAnims = true; RefreshGripMarks(); Cast();
            yield return new WaitForSeconds(1f);
            Shoot("grips-animations");
            yield return null;
            // View 1 is the front view, which is orthographic.
            gripAnims = false; RefreshGripMarks(); SetGripView(1);
            yield return new WaitForSeconds(1f);
            Shoot("grips-view-front");
            yield return null;
            SetGripView(2);
            yield return new WaitForSeconds(1f);
            Shoot("grips-view-side");
            yield return null;
            SetGripView(0);
            gripClip = null;
            // The kind is found from the model path, so ShowGripKind gets a kind and model that
            // agree.
            ShowGripKind(WeaponSort.IndexOf("Character Weapons/4GTN/4GTN_Katana"), "Character Weapons/4GTN/4GTN_Katana");
            yield return new WaitForSeconds(2f);
            Shoot("grips-katana");
            yield return null;
            ShowGripKind(WeaponSort.IndexOf("Fantasy Weapons/spear_B"), "Fantasy Weapons/spear_B");
            yield return new WaitForSeconds(2f);
            Shoot("grips-spear");
            yield return null;
            // a turned weapon - and nothing kept.
            Trying.turn = new Vector3(0, 0f, 90f); GripChanged();
            yield return new WaitForSeconds(1f);
            Shoot("grips-turned");
            yield return null;
            // Dropping the trial grip keeps the turned test from carrying into the pages that
            // follow.
            WeaponGrips.Trying = null;

            // the LOOKS page carries its own picker, so it is shot too.
            HideGripPanels();
            page = Page.Looks; lookTable = false; Cast(); RefreshUi();
            GoTo(LookTargets().FindIndex(t => t.Portrait == 1101));
            yield return new WaitForSeconds(1f);
            OpenPicker(nameof(OutfitSlot.Headwear));
            yield return new WaitForSeconds(3f);
            Shoot("grips-pick-headwear");
            yield return null;
            // Takes the fifth cell when there are more than four, otherwise nothing.
            Pick(pickCells.Count > 4 ? pickCells[4].id : null);
            yield return new WaitForSeconds(1f);
            Shoot("grips-pick-headwear-worn");
            yield return null;
            ClosePicker();
            looking.headwear = 1.6f; LookChanged();
            yield return new WaitForSeconds(1f);
            Shoot("grips-big-hat");
            yield return null;
            OpenPicker(PickRight);
            yield return new WaitForSeconds(3f);
            Shoot("grips-pick-weapon");
            yield return null;
            Debug.Log("[Ixtera] grips test done");
            Application.Quit();
        }

        // Every weapon of every kind in the hand, in the T-pose, one shot each.
        private System.Collections.IEnumerator GripSheet()
        {
            yield return new WaitForSeconds(2f);
            // Every weapon is shot in the T-pose, so the sheets can be compared.
            spin = false; spinYaw = 150f; gripClip = TPose;
            int n = 0;
            for (int k = 0; k < WeaponSort.Kinds.Length; k++)
                foreach (var model in WeaponSort.Of(catalog, k, true))
                {
                    ShowGripKind(k, model);
                    // Waits for the weapon to appear before the shot.
                    yield return new WaitForSeconds(0.6f);
                    Debug.Log("[Ixtera] grip sheet " + n + ": " + model + (WeaponGrips.Has(model) ? "" : " (no grip saved)"));
                    // Shots are numbered with three digits. n goes up after it is used, so the
                    // first is grip-000.
                    Shoot("grip-" + (n++).ToString("000"));
                    yield return null;
                }
            Debug.Log("[Ixtera] grip sheet done");
            Application.Quit();
        }

        // The clips of one file that have a medium rig.
        private List<CharacterLibrary.Clip> ClipsIn(string file)
        {
            // Returns an empty list when no character library is loaded.
            if (characters == null) return new List<CharacterLibrary.Clip>();
            // Only clips with a medium rig are listed, so GripClip's fallback to clip.medium
            // always has something for a listed clip.
            return characters.clips.FindAll(c => c.file == file && c.medium != null);
        }

        private string ClipFileOf(string clip)
        {
            var found = characters?.clips.Find(x => x.Name == clip);
            // An unknown clip, or no library, falls back to the first file in GripClipFiles.
            return found == null ? GripClipFiles[0].file : found.file;
        }

        // The clip being tried on the grip page, for the given rig - or the medium one.
        private AnimationClip GripClip(CharacterLibrary.Rig rig)
        {
            // Returns null off the grip page, so the testers on other pages are not posed by a
            // clip left over here.
            if (page != Page.Grips || gripClip == null || characters == null) return null;
            var clip = characters.clips.Find(x => x.Name == gripClip);
            // Uses the variant made for this rig if there is one, otherwise the medium one.
            return clip == null ? null : characters.For(clip, rig) ?? clip.medium;
        }

        private bool SampleGripClip(GameObject on, CharacterLibrary.Rig rig)
        {
            var clip = GripClip(rig);
            if (clip == null || on == null) return false;
            // Repeat loops the time over the clip. For example, a 2-long clip at now / HitCycleMs
            // = 5.5 is sampled at 1.5. The 0.05 floor keeps Repeat off a zero length.
            clip.SampleAnimation(on, Mathf.Repeat(now / HitCycleMs, Mathf.Max(0.05f, clip.length)));
            return true;
        }

        private void ChooseGripClip(string clip)
        {
            gripClip = clip;
            // Clearing the clip keeps the chosen file, so the list stays where it was.
            if (clip != null) gripClipFile = ClipFileOf(clip);
            Cast();
        }

        // the files in a grid, and the clips of the chosen file in two columns below.
        private void BuildGripClips(RectTransform into)
        {
            // The file shown is the current clip's file, or the first file when no clip is chosen.
            if (gripClipFile == null) gripClipFile = gripClip != null ? ClipFileOf(gripClip) : GripClipFiles[0].file;
            var files = Ui.Rect(into, "Files");
            var grid = files.gameObject.AddComponent<UnityEngine.UI.GridLayoutGroup>();
            grid.cellSize = new Vector2(164f, 48f);
            grid.spacing = new Vector2(5f, 5f);
            // Three rows: 3 * 48 + 2 * 5 = 154.
            Ui.Size(files, -1f, 154f, -1f);
            foreach (var (file, label) in GripClipFiles)
            {
                string f = file;
                // Choosing a file rebuilds the whole panel so the clip list below matches it.
                Ed.Tab(files, label, f == gripClipFile, () => { gripClipFile = f; RefreshGripMarks(); Cast(); }, 48f, 164f);
            }
            var area = Ui.Rect(into, "Area");
            area.gameObject.AddComponent<UnityEngine.UI.LayoutElement>().flexibleHeight = 1f;
            var list = Ui.Rect(Ed.Scroll(area, 0f), "Clips");
            var cells = list.gameObject.AddComponent<UnityEngine.UI.GridLayoutGroup>();
            cells.cellSize = new Vector2(250f, 46f);
            cells.spacing = new Vector2(5f, 5f);
            cells.constraint = UnityEngine.UI.GridLayoutGroup.Constraint.FixedColumnCount;
            cells.constraintCount = 2;
            var clips = ClipsIn(gripClipFile);
            // Rounds up for two columns: 5 clips give 3 rows, and each row is 46 plus a 5 gap, so
            // 3 * 51 = 153 high.
            int rows = (clips.Count + 1) / 2;
            Ui.Size(list, -1f, rows * 51, -1f);
            foreach (var clip in clips)
            {
                string name = clip.Name;
                // Both clicking the tab and dropping its drag choose the same clip.
                var drag = Ed.Tab(list, name.Replace('_', ' '), name == gripClip, () => ChooseGripClip(name), 46f, 250f)
                    .gameObject.AddComponent<DragOut>();
                drag.Label = name.Replace('_', ' ');
                drag.Dropped = () => ChooseGripClip(name);
            }
        }

        // The view buttons over the 3D view, and Focus.
        private void BuildGripViewBar(RectTransform root)
        {
            // Throws away the old bar so the views are built again with the current one lit.
            if (gripViewBar != null) Destroy(gripViewBar.gameObject);
            gripViewBar = Ui.Rect(root, "Views");
            // Sits at the top left, 552 across, just past the weapon list's right edge at 542.
            Ui.At(gripViewBar, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(552f, -104f), new Vector2(614f, 46f));
            Ui.HStack(gripViewBar, 4f, 0, TextAnchor.MiddleLeft);
            for (int v = 0; v < GripViews.Length; v++)
            {
                int view = v;
                // The first tab (the free view) is wider, at 130 against 96.
                Ed.Tab(gripViewBar, GripViews[v], v == gripCamView, () => SetGripView(view), 46f, v == 0 ? 130 : 96);
            }
            Ed.Button(gripViewBar, "Focus", ButtonStyle.Secondary, () =>
            {
                // Centres on the grip when the gizmo is shown and pulls in to a distance of 1 at
                // most.
                if (gizmoShown) rig.focus = gizmoCentre;
                rig.distance = Mathf.Min(rig.distance, 1f);
            }, 46f, 84f);
        }

        // 0 is the free view; then front, side (towards the hand), back and top.
        private void SetGripView(int v)
        {
            gripCamView = v;
            if (v > 0)
            {
                spin = false;
                spinYaw = 180f;
                // Back looks from 180, side looks from 90 or -90 towards the hand that holds the
                // weapon, and front and top use 0.
                rig.yaw = v == 3 ? 180f : v == 2 ? (gripRight ? 90f : -90f) : 0f;
                // The top view pitches to 89.9, just short of straight down.
                rig.pitch = v == 4 ? 89.9f : 0f;
                if (gizmoShown) rig.focus = gizmoCentre;
                // Fixed views pull in to a distance of 1.2 at most, but never push out.
                rig.distance = Mathf.Min(rig.distance, 1.2f);
            }
            else
            {
                // The free view goes back to a slight downward look from the front. Spin is left
                // as it was.
                rig.pitch = 10f;
                rig.yaw = 0f;
            }
            // Rebuilt so the view tabs show the new choice as lit.
            BuildGripPanels();
        }

        // The fixed views are orthographic, at the size the perspective view shows at that distance.
        private void GripCamera(Camera cam)
        {
            bool flat = page == Page.Grips && gripCamView > 0;
            // Assigned only when it changes.
            if (cam.orthographic != flat) cam.orthographic = flat;
            // Half the height the perspective view shows at that distance. For example, a
            // 60-degree field of view at a distance of 1 gives about 0.577.
            if (flat) cam.orthographicSize = rig.distance * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
        }

        private bool GripFrame(out Matrix4x4 frame, Actor on)
        {
            // Identity when the actor or its hand slot is missing, and the method then returns
            // false.
            frame = Matrix4x4.identity;
            if (on == null || on.Go == null) return false;
            var slot = Deep(on.Go.transform, gripRight ? "handslot.r" : "handslot.l");
            if (slot == null) return false;
            // A bow in the left hand gets BowTurn after the slot matrix, the same order
            // ApplyGripLive uses.
            frame = slot.localToWorldMatrix * (!gripRight && SoldierLooks.IsBow(gripModel) ? SoldierLooks.BowTurn : Matrix4x4.identity);
            return true;
        }

        /// <summary>
        /// Depth first: the first match wins, and t itself counts. Returns null if no transform has
        /// that name.
        /// </summary>
        private static Transform Deep(Transform t, string name)
        {
            if (t.name == name) return t;
            foreach (Transform child in t)
            {
                var found = Deep(child, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// The first actor wearing an outfit, not a look soldier, with a live game object.
        /// </summary>
        private Actor GripHero => actors.Find(a => a.Outfit && !a.LookSoldier && a.Go != null);

        // While dragging: the grip is set on the weapons in hand straight away, with no rebuild.
        private void ApplyGripLive()
        {
            var grip = WeaponGrips.Matrix(gripModel);
            // BowTurn goes before the grip, as in GripFrame, so the live weapon and the gizmo
            // agree.
            var m = (!gripRight && SoldierLooks.IsBow(gripModel) ? SoldierLooks.BowTurn : Matrix4x4.identity) * grip;
            foreach (var actor in actors)
            {
                if (actor.Go == null) continue;
                // Every actor holding the weapon in that hand is updated, not just the hero.
                var slot = Deep(actor.Go.transform, gripRight ? "handslot.r" : "handslot.l");
                if (slot == null) continue;
                foreach (Transform part in slot)
                {
                    // Only children named "Outfit part" are moved.
                    if (part.name != "Outfit part") continue;
                    // The combined matrix is split into position, rotation and scale for the local
                    // transform.
                    part.localPosition = m.GetColumn(3);
                    part.localRotation = m.rotation;
                    part.localScale = m.lossyScale;
                }
            }
        }

        // Handles 0-2 move along an axis, 3-5 turn about it.
        private void GripGizmoInput()
        {
            // Off the grip page, or with no gizmo or no trial grip, a drag ends without counting
            // as a change.
            if (page != Page.Grips || !gizmoShown || Trying == null)
            {
                gizmoHover = -1;
                EndGizmoDrag(false);
                return;
            }
            var cam = Camera.main;
            Vector2 mouse = Input.mousePosition;
            if (gizmoDrag < 0)
            {
                // Nothing is hovered while the mouse is over the UI.
                gizmoHover = Ui.OverUi(mouse) ? -1 : HitGizmo(mouse);
                if (Input.GetMouseButtonDown(0) && gizmoHover >= 0)
                {
                    // The starting frame, centre, shift and turn are kept, so the whole drag is
                    // measured from where it began and the gizmo does not move with an animating
                    // hand.
                    gizmoDrag = gizmoHover;
                    dragFrame = gizmoFrame;
                    dragCentre = gizmoCentre;
                    dragShift = Trying.shift;
                    dragTurn = Quaternion.Euler(Trying.turn);
                    dragLast = mouse;
                    dragAngle = 0f;
                    // Only the arrows need a starting point along their axis. The rings measure
                    // angle instead.
                    if (gizmoDrag < 3) dragT0 = AxisParam(cam.ScreenPointToRay(mouse), dragCentre, AxisDir(dragFrame, gizmoDrag));
                }
            }
            else if (!Input.GetMouseButton(0)) EndGizmoDrag(true);
            else DragGizmo(cam, mouse);
            // Tells the camera rig a drag is under way.
            if (rig != null) rig.held = gizmoDrag >= 0;
        }

        private void EndGizmoDrag(bool changed)
        {
            if (gizmoDrag < 0) return;
            gizmoDrag = -1;
            if (rig != null) rig.held = false;
            if (changed) GripChanged();
        }

        /// <summary>
        /// i % 3 maps the rings (3 to 5) onto the same axes as the arrows (0 to 2).
        /// </summary>
        private static Vector3 AxisDir(Matrix4x4 frame, int i) => frame.MultiplyVector(Axis[i % 3]).normalized;

        // Where along the line o + t d the ray passes closest.
        private static float AxisParam(Ray ray, Vector3 o, Vector3 d)
        {
            // This is the closest point between two lines, with d and the ray direction both unit
            // length. For example, an axis along x from the origin and a ray from (2,5,0) pointing
            // (0,-1,0) give w = (-2,-5,0), b = 0 and t = 2.
            var w = o - ray.origin;
            float b = Vector3.Dot(d, ray.direction);
            float den = 1f - b * b;
            // When the ray runs along the axis there is no single closest point, so 0 is returned.
            if (Mathf.Abs(den) < 0.0001f) return 0f;
            return (b * Vector3.Dot(ray.direction, w) - Vector3.Dot(d, w)) / den;
        }

        // Ctrl takes bigger steps: 5 cm instead of 5 mm, 15 degrees instead of 1.
        private void DragGizmo(Camera cam, Vector2 mouse)
        {
            bool coarse = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            int axis = gizmoDrag % 3;
            var grip = Trying;
            if (gizmoDrag < 3)
            {
                var dir = AxisDir(dragFrame, axis);
                // The world distance is divided by the frame's scale on that axis, so the shift is
                // stored in the slot's own units.
                float scale = dragFrame.MultiplyVector(Axis[axis]).magnitude;
                float t = AxisParam(cam.ScreenPointToRay(mouse), dragCentre, dir);
                float step = coarse ? 0.05f : 0.005f;
                var shift = dragShift;
                // Snaps to the step. For example, a start of 0.012 moved by 0.03 gives 0.042: 8.4
                // steps of 0.005 round to 8, giving 0.04. With Ctrl, 0.84 steps of 0.05 round to
                // 1, giving 0.05.
                shift[axis] = Mathf.Round((dragShift[axis] + (t - dragT0) / Mathf.Max(1e-05f, scale)) / step) * step;
                grip.shift = shift;
            }
            else
            {
                Vector2 centre = cam.WorldToScreenPoint(dragCentre);
                float was = Mathf.Atan2(dragLast.y - centre.y, dragLast.x - centre.x);
                float at = Mathf.Atan2(mouse.y - centre.y, mouse.x - centre.x);
                // The angle is summed frame by frame with DeltaAngle, so passing through ±180 does
                // not jump a whole turn.
                dragAngle += Mathf.DeltaAngle(was * Mathf.Rad2Deg, at * Mathf.Rad2Deg);
                dragLast = mouse;
                // The sign flips with the side of the ring the camera is on, so the weapon turns
                // the way the mouse circles on screen.
                float sign = Vector3.Dot(AxisDir(dragFrame, axis), cam.transform.position - dragCentre) >= 0f ? -1f : 1f;
                float step = coarse ? 15f : 1f;
                // Applies the snapped angle about the slot frame's axis, on top of the turn the
                // drag started from.
                var euler = (Quaternion.AngleAxis(Mathf.Round(dragAngle * sign / step) * step, Axis[axis]) * dragTurn).eulerAngles;
                grip.turn = new Vector3(Tidy(euler.x), Tidy(euler.y), Tidy(euler.z));
            }
            gripDirty = true;
            ApplyGripLive();
        }

        // An angle in -180..180, to a tenth of a degree.
        private static float Tidy(float deg) => Mathf.Round((Mathf.Repeat(deg + 180f, 360f) - 180f) * 10f) / 10f;

        // The handle nearest the mouse, within 14 pixels; the rings give way to the arrows.
        private int HitGizmo(Vector2 mouse)
        {
            int best = -1;
            float near = 14f;
            for (int h = 0; h < 6; h++)
            {
                var points = gizmoScreen[h];
                for (int i = 0; i + 1 < points.Count; i++)
                {
                    // Rings get 2 extra pixels, so an arrow wins when both are equally near. With
                    // equal distances the earlier handle wins because the test is strict.
                    float d = SegmentDistance(mouse, points[i], points[i + 1]) + (h >= 3 ? 2f : 0f);
                    if (d < near) { near = d; best = h; }
                }
            }
            return best;
        }

        private static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            // A zero-length segment measures to its start point.
            float t = ab.sqrMagnitude < 0.0001f ? 0f : Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + ab * t);
        }

        // The grip gizmo: three arrows and three rings at the grip, drawn over everything.
        private void LateUpdate()
        {
            // Reset every frame, so last frame's points are never hit.
            gizmoShown = false;
            foreach (var points in gizmoScreen) points.Clear();
            var cam = Camera.main;
            if (cam == null || rig == null) return;
            // The camera mode is set before the early returns, so leaving the page puts the
            // perspective view back.
            GripCamera(cam);
            if (page != Page.Grips || Trying == null || overlayMaterial == null) return;
            // During a drag the frozen frame is used, with the centre following the shift being
            // edited.
            if (gizmoDrag >= 0)
            {
                gizmoFrame = dragFrame;
                gizmoCentre = dragFrame.MultiplyPoint3x4(Trying.shift);
            }
            else
            {
                if (!GripFrame(out gizmoFrame, GripHero)) return;
                gizmoCentre = gizmoFrame.MultiplyPoint3x4(Trying.shift);
            }
            gizmoShown = true;
            // The size is 16% of the camera distance, so the gizmo stays about the same size on
            // screen.
            gizmoSize = (cam.orthographic ? rig.distance : Vector3.Distance(cam.transform.position, gizmoCentre)) * 0.16f;
            gizmoV.Clear();
            gizmoC.Clear();
            gizmoT.Clear();
            // An orthographic camera has no real eye point, so one is taken far back along its
            // view.
            var eye = cam.orthographic ? gizmoCentre - cam.transform.forward * 100f : cam.transform.position;
            float width = gizmoSize * 0.035f;
            for (int i = 0; i < 3; i++)
            {
                var dir = AxisDir(gizmoFrame, i);
                bool lit = gizmoDrag == i || gizmoDrag < 0 && gizmoHover == i;
                var colour = lit ? Color.Lerp(AxisColour[i], Color.white, 0.55f) : AxisColour[i];
                var tip = gizmoCentre + dir * gizmoSize;
                // The shaft starts 12% out, leaving the centre clear, and stops inside the cone,
                // which runs from 78% to the tip.
                GizmoLine(gizmoCentre + dir * gizmoSize * 0.12f, tip - dir * gizmoSize * 0.2f, lit ? width * 1.6f : width, colour, eye);
                GizmoCone(tip - dir * gizmoSize * 0.22f, tip, gizmoSize * 0.09f, colour, eye);
                // The arrow is hit-tested as one segment, from where the shaft starts to the tip.
                gizmoScreen[i].Add(cam.WorldToScreenPoint(gizmoCentre + dir * gizmoSize * 0.12f));
                gizmoScreen[i].Add(cam.WorldToScreenPoint(tip));

                int ring = i + 3;
                bool ringLit = gizmoDrag == ring || gizmoDrag < 0 && gizmoHover == ring;
                var ringColour = ringLit ? Color.Lerp(AxisColour[i], Color.white, 0.55f) : AxisColour[i];
                var u = AxisDir(gizmoFrame, (i + 1) % 3);
                // u and w span the plane at right angles to the axis, so the ring goes round that
                // axis.
                var w = Vector3.Cross(dir, u).normalized;
                float radius = gizmoSize * 0.72f;
                var last = gizmoCentre + u * radius;
                gizmoScreen[ring].Add(cam.WorldToScreenPoint(last));
                // 48 segments of 7.5 degrees each. The first point was added before the loop, so
                // the ring closes on itself.
                for (int s = 1; s <= 48; s++)
                {
                    float angle = s * Mathf.PI * 2f / 48f;
                    var next = gizmoCentre + (u * Mathf.Cos(angle) + w * Mathf.Sin(angle)) * radius;
                    GizmoLine(last, next, ringLit ? width * 1.5f : width * 0.85f, ringColour, eye);
                    gizmoScreen[ring].Add(cam.WorldToScreenPoint(next));
                    last = next;
                }
            }
            // A short white bar marks the centre.
            GizmoLine(gizmoCentre - cam.transform.right * width * 1.5f, gizmoCentre + cam.transform.right * width * 1.5f, width * 3f, Color.white, eye);
            foreach (var points in gizmoScreen)
                if (points.Exists(p => float.IsNaN(p.x))) points.Clear();

            if (gizmoMaterial == null)
            {
                gizmoMaterial = new Material(overlayMaterial) { name = "Grip gizmo", renderQueue = 4000 };
                // Render queue 4000 and ZTest 8 (Always) draw the gizmo over the model.
                gizmoMaterial.SetFloat("_ZTest", 8f);
            }
            if (gizmoMesh == null) gizmoMesh = new Mesh { name = "Grip gizmo" };
            // One mesh is kept and refilled each frame.
            gizmoMesh.Clear();
            gizmoMesh.SetVertices(gizmoV);
            gizmoMesh.SetColors(gizmoC);
            gizmoMesh.SetTriangles(gizmoT, 0);
            gizmoMesh.RecalculateBounds();
            var rp = new RenderParams(gizmoMaterial)
            {
                shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                receiveShadows = false
            };
            // The vertices are already in world space, hence the identity matrix.
            Graphics.RenderMesh(rp, gizmoMesh, 0, Matrix4x4.identity);
        }

        // A flat strip from a to b, turned to face the eye.
        private void GizmoLine(Vector3 a, Vector3 b, float width, Color c, Vector3 eye)
        {
            // side is at right angles to both the line and the way to the eye, so the strip faces
            // the eye. It reaches half the width each way.
            var side = Vector3.Cross(b - a, eye - a).normalized * (width * 0.5f);
            int at = gizmoV.Count;
            gizmoV.Add(a - side);
            gizmoV.Add(a + side);
            gizmoV.Add(b - side);
            gizmoV.Add(b + side);
            for (int i = 0; i < 4; i++) gizmoC.Add(c);
            // Two triangles over the four corners.
            gizmoT.Add(at);
            gizmoT.Add(at + 1);
            gizmoT.Add(at + 2);
            gizmoT.Add(at + 1);
            gizmoT.Add(at + 3);
            gizmoT.Add(at + 2);
        }

        // A flat arrowhead, turned to face the eye.
        private void GizmoCone(Vector3 bottom, Vector3 tip, float half, Color c, Vector3 eye)
        {
            // Like GizmoLine, but a triangle whose base is twice half wide.
            var side = Vector3.Cross(tip - bottom, eye - bottom).normalized * half;
            int at = gizmoV.Count;
            gizmoV.Add(bottom - side);
            gizmoV.Add(bottom + side);
            gizmoV.Add(tip);
            for (int i = 0; i < 3; i++) gizmoC.Add(c);
            gizmoT.Add(at);
            gizmoT.Add(at + 1);
            gizmoT.Add(at + 2);
        }
    }
}
