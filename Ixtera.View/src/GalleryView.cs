/*
 * Edits two kinds of placement on the characters a Unity gallery shows: extra models attached to a
 * look's bones, and the grip with which a weapon sits in a hand. Both editors follow the same
 * loop. A change mutates the current record, which is the selected LookAttachment of looking or
 * the static WeaponGrips.Trying, marks it dirty, and rebuilds the actors and the right-hand panel
 * from that record rather than updating the panel in place. Attachments move by held keys or by
 * panel rows, and grips by panel rows. A coroutine scripts a run of screenshots across both
 * editors and then quits the application.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View
{
    public sealed partial class GalleryView : MonoBehaviour
    {
        const string PickAttach = "Attachment";
        const int MaxAttachments = 4;
        /// <summary>
        /// True while the Looks page shows the attachment editor instead of the sizes panel;
        /// AttachKeys does nothing unless it is set.
        /// </summary>
        bool lookAttach;
        /// <summary>
        /// Index of the selected slot in looking.attachments; a value equal to the count selects
        /// the empty slot, where a chosen model is appended.
        /// </summary>
        int attachAt;
        bool faceCam;
        /// <summary>
        /// Key-repeat timing shared by every attachment key: keyHeld is when the last key went down
        /// (float.MaxValue once none is held), and keyNext is the earliest time of the next repeat.
        /// </summary>
        float keyHeld, keyNext;

        string gripModel;
        /// <summary>
        /// Set when Trying differs from the saved grip of gripModel; it adds a star after the
        /// weapon's name and is cleared on save or when another model's grip is loaded.
        /// </summary>
        bool gripDirty;
        /// <summary>
        /// Set once the camera has been framed for the grip page, so later casts leave the user's
        /// orbit alone.
        /// </summary>
        bool gripView;
        bool gripTesters;
        /// <summary>
        /// Index into Heroes.All for the hero who holds the weapon; gripSoldier indexes the list
        /// from GripSoldiers.
        /// </summary>
        int gripHero;
        int gripSoldier;
        string gripNote;
        RectTransform gripLeft;
        RectTransform gripRightPanel;
        const string TPose = "T-Pose";
        bool gripAnims;
        string gripClipFile;
        int gripCamView;
        RectTransform gripViewBar;

        bool gizmoShown;
        Matrix4x4 gizmoFrame, dragFrame;
        Vector3 gizmoCentre, dragCentre, dragShift;
        Quaternion dragTurn;
        float gizmoSize;
        float dragT0;
        float dragAngle;
        Vector2 dragLast;
        Mesh gizmoMesh;
        Material gizmoMaterial;

        List<LookTarget> lookTargets;
        int lookAt;
        LookDesign looking;
        bool lookDirty;
        string lookNote;
        RectTransform lookLeft, lookRight;
        Dictionary<string, AnimationClip> clipByName;
        List<string> lookWeapons;
        bool? lookView;
        const float RowH = 52f;
        LookFilter lookFilter;

        public OutfitLibrary outfits;
        public Material[] heroSkins;
        int outfitHero;
        HeroOutfit editing;
        int outfitPose;
        RectTransform outfitPanel;
        Text outfitInfo;

        const string PickRight = "Right hand";
        const string PickLeft = "Left hand";
        const string PickWearAll = "Wear all of";
        string pickWhat;
        object pickBefore;
        RectTransform lookPick;
        ThumbShooter thumbShooter;
        RectTransform appBar;

        public PropLibrary props;
        public Material kaykitMaterial;
        public Material flashMaterial;
        public Material groundMaterial;
        public Material overlayMaterial;
        public Material projectileMaterial;
        public GameObject[] heroPrefabs;
        public AnimationClip[] clips;
        public string[] clipFiles;
        public UiTheme theme;
        public CharacterLibrary characters;
        public CrowdLibrary crowdLibrary;
        public PropLibrary catalog;
        public static string OpenOn;

        const int MagicBolt = 5101;

        enum Page { Heroes, Soldiers, Monsters, Characters, Outfits, Looks, Grips }
        enum Mode { Off, Moves, Clips, Attacks }
        enum LookFilter { All, Heroes, Soldiers }

        Page page;
        Mode mode;
        int move;
        int clip;
        bool paused;
        int facing = 0;
        float now, moveStart;

        SoldierKit kit;
        SoldierKit.Sink pieceSink;
        Mesh sphere, ringMesh;
        CameraRig rig;

        const float CastCycleMs = 1500, HitCycleMs = 1000;

        int charClip;

        RectTransform labels;
        RectTransform buttonBar, filterBar, clipFileBar;
        TextMeshProUGUI statusText;
        RectTransform controls;

        #region Look attachments

        /// <summary>
        /// The selected attachment, or null when there are none or attachAt points at the empty
        /// slot past the last one.
        /// </summary>
        LookAttachment AttachNow
        {
            get
            {
                if (looking.attachments == null || attachAt >= looking.attachments.Count) return null;
                return looking.attachments[attachAt];
            }
        }

        /* The empty choice first, then the custom attachments, the custom weapons, and whatever else
           is worn on the back. */
        List<string> AttachChoices()
        {
            // The empty string stands for taking the attachment off; BuildAttachPanel maps any
            // model it can't find to this entry at index zero.
            var choices = new List<string> { "" };
            if (catalog == null) return choices;
            foreach (var prop in catalog.props)
                if (prop.name.StartsWith("Custom Attachments/")) choices.Add(prop.name);
            foreach (var prop in catalog.props)
                if (prop.name.StartsWith("Custom Weapons/")) choices.Add(prop.name);
            foreach (var prop in catalog.props)
                if (WeaponSort.WornOnBack(prop.name) && !prop.name.StartsWith("Medieval Hexagon/")) choices.Add(prop.name);
            return choices;
        }

        /// <summary>
        /// Applies a choice to the selected slot. An empty model removes that slot's attachment. A
        /// model on a filled slot swaps only the model and keeps its placement. A model on the
        /// empty slot appends a new attachment, placed as another look placed it, and selects it.
        /// The MaxAttachments limit is kept by the panel, whose slot cycle never reaches the empty
        /// slot once that many are worn.
        /// </summary>
        void SetAttachment(string model)
        {
            if (looking.attachments == null) looking.attachments = new List<LookAttachment>();
            LookAttachment now = AttachNow;
            if (string.IsNullOrEmpty(model))
            {
                if (now != null) looking.attachments.RemoveAt(attachAt);
                // After a removal, the next attachment slides into this index. For example,
                // removing the second of two (attachAt 1) leaves a count of 1, so attachAt 1 is
                // now the empty slot.
                attachAt = Mathf.Min(attachAt, looking.attachments.Count);
            }
            else if (now != null)
            {
                now.model = model;
            }
            else
            {
                looking.attachments.Add(PlacedAsBefore(model));
                attachAt = looking.attachments.Count - 1;
            }
            AttachMoved();
        }

        /* A model another look already wears starts where that look put it. */
        LookAttachment PlacedAsBefore(string model)
        {
            foreach (var target in LookTargets())
            {
                // The look being edited is skipped, so only stored designs of other targets are
                // searched, in LookTargets order, and the first match wins.
                LookDesign other = target.Id == looking.id ? null : LookStore.Get(target.Id);
                LookAttachment same = other?.attachments?.Find(x => x.model == model);
                // Hands back what Copy gives rather than the other look's own attachment instance.
                if (same != null) return same.Copy();
            }
            // No other look wears this model, so Attachments.Fit supplies the starting placement.
            return Attachments.Fit(model);
        }

        void AttachMoved()
        {
            lookDirty = true;
            // Any move makes the look differ from what was saved, so a note starting with "Saved"
            // is dropped and the panel's help text returns.
            if (lookNote != null && lookNote.StartsWith("Saved")) lookNote = null;
            GameObject go = actors.Count > 0 ? actors[0].Go : null;
            // With no actor on stage, the whole look is rebuilt through LookChanged. Otherwise
            // only the attachments are re-dressed on the live actor, and the panels are rebuilt so
            // their values follow.
            if (go == null)
            {
                LookChanged();
                return;
            }
            LookDresser.Attach(go, looking, catalog);
            BuildLookPanels();
        }

        /* Close-up on the face, or back to the usual view of the looks. */
        void FaceCam(bool on)
        {
            // Does nothing without a rig or when already in the requested state, so repeated calls
            // don't reset the camera.
            if (rig == null || on == faceCam) return;
            faceCam = on;
            if (on)
            {
                // Stops the turntable at a fixed yaw of 180 so the head stays where the camera is
                // aimed.
                spin = false;
                spinYaw = 180f;
                Transform head = null;
                GameObject go = actors.Count > 0 ? actors[0].Go : null;
                if (go != null)
                {
                    // Searches the whole hierarchy, inactive children included, for the first
                    // transform named exactly "head". Without one, the camera aims at a fixed
                    // height of 0.75.
                    foreach (var t in go.GetComponentsInChildren<Transform>(true))
                    {
                        if (t.name == "head") { head = t; break; }
                    }
                }
                rig.focus = head != null ? head.position + Vector3.up * 0.12f : new Vector3(0f, 0.75f, 0f);
                rig.yaw = 0f;
                rig.pitch = 4f;
                rig.distance = 0.95f;
                rig.minPitch = -75f;
                rig.maxPitch = 85f;
                rig.minDist = 0.3f;
                // Keyboard orbiting is switched off while framed, which leaves the letter keys to
                // AttachKeys.
                rig.keyboard = false;
                return;
            }
            // Leaving the close-up restores the looks view, whose focus depends on lookTable, and
            // records in lookView which layout the camera now frames.
            rig.minPitch = -70f;
            rig.maxPitch = 85f;
            rig.minDist = 0.3f;
            rig.keyboard = true;
            rig.yaw = 0f;
            rig.focus = lookTable ? new Vector3(-0.95f, 0.42f, 0f) : new Vector3(0f, 0.42f, 0f);
            rig.distance = 2.2f;
            rig.pitch = 12f;
            lookView = lookTable;
        }

        /* W/S, A/D, Q/E move the attachment, Z/C, T/G, V/B turn it, R/F size it; Shift takes bigger
           steps, and a held key repeats after a short pause. */
        void AttachKeys()
        {
            // Acts only on the Looks page, with the attachment editor open and a filled slot
            // selected.
            if (page != Page.Looks || !lookAttach || looking == null) return;
            LookAttachment a = AttachNow;
            if (a == null) return;
            // Holding Shift picks the larger step of each pair: 1 or 5 cm a shift, 5 or 45 degrees
            // a turn, and 0.05 or 0.25 of size.
            bool big = Keys.Shift;
            float move = big ? 0.05f : 0.01f;
            float turn = big ? 45f : 5f;
            float grow = big ? 0.25f : 0.05f;
            // Each key is paired with the change it makes; the lambdas capture a and this frame's
            // step sizes.
            var keys = new (KeyCode, Action)[]
            {
                (KeyCode.W, () => a.shift.z += move),
                (KeyCode.S, () => a.shift.z -= move),
                (KeyCode.D, () => a.shift.x += move),
                (KeyCode.A, () => a.shift.x -= move),
                (KeyCode.Q, () => a.shift.y += move),
                (KeyCode.E, () => a.shift.y -= move),
                (KeyCode.C, () => a.turn.y += turn),
                (KeyCode.Z, () => a.turn.y -= turn),
                (KeyCode.T, () => a.turn.x += turn),
                (KeyCode.G, () => a.turn.x -= turn),
                (KeyCode.B, () => a.turn.z += turn),
                (KeyCode.V, () => a.turn.z -= turn),
                (KeyCode.R, () => a.size = Mathf.Min(10f, a.size + grow)),
                (KeyCode.F, () => a.size = Mathf.Max(0.05f, a.size - grow)),
            };
            bool any = false;
            foreach (var (key, act) in keys)
            {
                if (!Input.GetKey(key)) continue;
                any = true;
                // A key fires on the frame it goes down. Once it has been held more than 0.35 s
                // since the last press, it fires again every 0.06 s. For example, a press at t =
                // 1.0 fires at once, then just after 1.35, then about every 0.06 s after that.
                bool fire = Input.GetKeyDown(key) || Time.unscaledTime - keyHeld > 0.35f && Time.unscaledTime >= keyNext;
                if (Input.GetKeyDown(key)) keyHeld = Time.unscaledTime;
                if (!fire) continue;
                keyNext = Time.unscaledTime + 0.06f;
                act();
                // Snaps after each step so repeated float additions don't drift: shifts to whole
                // millimetres, and turns wrapped into -180..180 (175 + 45 = 220 becomes -140).
                a.shift = new Vector3(Mathf.Round(a.shift.x * 1000f) / 1000f, Mathf.Round(a.shift.y * 1000f) / 1000f, Mathf.Round(a.shift.z * 1000f) / 1000f);
                a.turn = new Vector3(Mathf.Repeat(a.turn.x + 180f, 360f) - 180f, Mathf.Repeat(a.turn.y + 180f, 360f) - 180f, Mathf.Repeat(a.turn.z + 180f, 360f) - 180f);
                // Size is rounded to hundredths, matching the whole-percent display on the panel.
                a.size = Mathf.Round(a.size * 100f) / 100f;
                AttachMoved();
            }
            // With no attachment key down, keyHeld goes to float.MaxValue, so the held-time test
            // fails until the next press sets it again.
            if (!any) keyHeld = float.MaxValue;
        }

        void BuildAttachPanel(RectTransform root)
        {
            lookRight = EdPanel(root, UiTheme.Paper, 22f, "Look attachments").rectTransform;
            Ui.At(lookRight, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-12, -104), new Vector2(740, 0));
            Ui.VStack(lookRight, 3f, 12);
            Ui.FitContent(lookRight);
            int count = looking.attachments?.Count ?? 0;
            // Keeps attachAt from 0 up to the empty slot, and below MaxAttachments. With 2
            // attachments it is at most 2 (the empty slot); with 4 it is at most 3.
            attachAt = Mathf.Clamp(attachAt, 0, Mathf.Min(count, MaxAttachments - 1));
            LookAttachment attachment = AttachNow;
            Ui.Size(Ed.Heading(lookRight, string.Format("Attachments ({0} of {1})", count, MaxAttachments), 30f), -1f, 50f);
            // Slots the Piece row cycles through: every attachment plus one empty slot while under
            // the limit. With 2 attachments, places is 3, and stepping on from index 2 wraps to
            // index 0.
            int places = Mathf.Min(MaxAttachments, count + 1);
            LookRow(lookRight, "Piece", string.Format("{0}: {1}", attachAt + 1, attachment != null ? WeaponSort.Name(attachment.model) : "(empty)"),
                () => { attachAt = (attachAt + 1) % places; BuildLookPanels(); },
                () => { attachAt = (attachAt + places - 1) % places; BuildLookPanels(); },
                null, null, null);
            List<string> choices = AttachChoices();
            // A model missing from the choices gives IndexOf -1, clamped to 0, so stepping forward
            // from it lands on the first real choice.
            int at = Mathf.Max(0, choices.IndexOf(attachment?.model ?? ""));
            LookRow(lookRight, "Model", attachment != null ? WeaponSort.Name(attachment.model) : "None",
                () => SetAttachment(choices[(at + 1) % choices.Count]),
                () => SetAttachment(choices[(at + choices.Count - 1) % choices.Count]),
                null, null, () => OpenPicker(PickAttach));
            if (attachment != null)
            {
                // An unknown bone name maps to index 0 of AttachBones, so the first forward step
                // goes to the second bone.
                int bone = Mathf.Max(0, Array.IndexOf(AttachBones, attachment.bone));
                LookRow(lookRight, "On bone", attachment.bone,
                    () => { attachment.bone = AttachBones[(bone + 1) % AttachBones.Length]; AttachMoved(); },
                    () => { attachment.bone = AttachBones[(bone + AttachBones.Length - 1) % AttachBones.Length]; AttachMoved(); },
                    null, null, null);
                AttachTurnRow("Turn X", () => attachment.turn.x, v => attachment.turn.x = v);
                AttachTurnRow("Turn Y", () => attachment.turn.y, v => attachment.turn.y = v);
                AttachTurnRow("Turn Z", () => attachment.turn.z, v => attachment.turn.z = v);
                AttachShiftRow("Shift X", () => attachment.shift.x, v => attachment.shift.x = v);
                AttachShiftRow("Shift Y", () => attachment.shift.y, v => attachment.shift.y = v);
                AttachShiftRow("Shift Z", () => attachment.shift.z, v => attachment.shift.z = v);
                // The size rows keep the same 0.05 to 10 range that the R and F keys keep.
                LookRow(lookRight, "Size", string.Format("{0}%", Mathf.RoundToInt(attachment.size * 100f)),
                    () => { attachment.size = Mathf.Min(10f, attachment.size + 0.05f); AttachMoved(); },
                    () => { attachment.size = Mathf.Max(0.05f, attachment.size - 0.05f); AttachMoved(); },
                    () => { attachment.size = Mathf.Min(10f, attachment.size + 0.25f); AttachMoved(); },
                    () => { attachment.size = Mathf.Max(0.05f, attachment.size - 0.25f); AttachMoved(); },
                    null);
            }
            // A pending note, such as the one left after a save, replaces the help text. Otherwise
            // the help text depends on whether any model besides the empty choice was found.
            string note = lookNote ?? (choices.Count > 1
                ? "Hair, beards, crowns: the models in unity/Assets/Custom/Attachments (and the custom weapons, to wear on the back). Tap the blue name for pictures."
                : "No custom models yet: put FBX or OBJ files in unity/Assets/Custom/Attachments, then Set Up.");
            Ui.Size(EdLabel(lookRight, note, 19, UiTheme.InkSoft, TextAnchor.MiddleLeft), -1f, 66f);
            Ui.Size(EdLabel(lookRight, "Keys: W/S forward/back · A/D left/right · Q/E up/down · Z/C turn · T/G tip · V/B tilt · R/F size · Shift bigger. Drag: round the face.", 19, UiTheme.InkSoft, TextAnchor.MiddleLeft), -1f, RowH);
            var buttons = Ui.Rect(lookRight, "Buttons");
            Ui.HStack(buttons, 6f, 0, TextAnchor.MiddleLeft);
            Ui.Size(buttons, -1f, 64f);
            EdButton(buttons, "Save", null, ButtonStyle.Gold, () => SaveLook(), 64f);
            // Leaves the attachment editor and goes back to the sizes panel of the same look.
            EdButton(buttons, "< Sizes", null, ButtonStyle.Secondary, () => { lookAttach = false; BuildLookPanels(); }, 64f);
            if (attachment != null) EdButton(buttons, "Take off", null, ButtonStyle.Secondary, () => SetAttachment(""), 64f);
            EdButton(buttons, Pose(), null, ButtonStyle.Secondary, () => NextPose(), 64f);
            EdButton(buttons, spin ? "Spin" : "Still", null, ButtonStyle.Secondary, () => { spin = !spin; BuildLookPanels(); }, 64f);
        }

        /* The keys' steps on the panel: 5 and 45 degrees a turn, 1 and 5 cm a shift. */
        void AttachTurnRow(string label, Func<float> get, Action<float> set)
        {
            // Wraps the sum into -180..180 before storing it, so 170 + 45 = 215 is stored as -145.
            void Step(float by) { set(Mathf.Repeat(get() + by + 180f, 360f) - 180f); AttachMoved(); }
            LookRow(lookRight, label, string.Format("{0:0}°", get()), () => Step(5f), () => Step(-5f), () => Step(45f), () => Step(-45f), null);
        }

        void AttachShiftRow(string label, Func<float> get, Action<float> set)
        {
            // Snaps to millimetres so repeated 0.01 steps don't build up float error.
            void Step(float by) { set(Mathf.Round((get() + by) * 1000f) / 1000f); AttachMoved(); }
            LookRow(lookRight, label, string.Format("{0:0.00}", get()), () => Step(0.01f), () => Step(-0.01f), () => Step(0.05f), () => Step(-0.05f), null);
        }

        /* Logs where each head piece and attachment sits in the head bone's space. */
        static void LogHead(GameObject go, string what)
        {
            // Returns quietly when there is no object or no transform named "head".
            if (go == null) return;
            Transform head = null;
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "head") { head = t; break; }
            }
            if (head == null) return;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Only enabled renderers are logged, and only those in the head or extra outfit
                // slots or whose parent's name starts with "Look attachment".
                if (!r.enabled) continue;
                OutfitSlot slot = OutfitLibrary.SlotOf(LookDresser.PartName(r.transform));
                if (slot != OutfitSlot.Head && slot != OutfitSlot.Extra && !r.transform.parent.name.StartsWith("Look attachment")) continue;
                Bounds world = r.bounds;
                // The local box starts as a point at the head-space centre and grows to take in
                // all eight corners of the world box.
                var local = new Bounds(head.InverseTransformPoint(world.center), Vector3.zero);
                for (int j = 0; j < 8; j++)
                {
                    // Each bit of j picks a sign per axis. For j = 5 (binary 101), the corner is
                    // (+1, -1, +1) times the extents.
                    var corner = new Vector3((j & 1) * 2 - 1, (j & 2) - 1, (j & 4) / 2 - 1);
                    local.Encapsulate(head.InverseTransformPoint(world.center + Vector3.Scale(world.extents, corner)));
                }
                // Sizes are in the head bone's space, so the bone's lossy scale and axes are
                // logged with them to make the numbers readable.
                Debug.Log(string.Format("[Ixtera] attach test {0}: {1} ({2}) in head space centre {3:F2} size {4:F2}; bone lossy {5:F3}, bone up {6:F2} forward {7:F2}",
                    what, LookDresser.PartName(r.transform), slot, local.center, local.size, head.lossyScale, head.up, head.forward));
            }
        }

        /// <summary>
        /// Scripted capture run. It waits for the scene to settle, then shoots four dressed looks,
        /// a soldier wearing a beard, the attachment panel and its picker, a look holding a custom
        /// weapon, and the grip page for that weapon, and then quits.
        /// </summary>
        IEnumerator AttachShots()
        {
            yield return new WaitForSeconds(1.5f);
            lookTable = false;
            spin = false;
            // Nested coroutines are stepped by hand with MoveNext, so their waits pass through
            // this one in order.
            var guanYu = ShootLook(1101, "attach-guanyu", SkinPaint.Colours[1].Colour, new[] { "Long_beard_black" });
            while (guanYu.MoveNext()) yield return guanYu.Current;
            var einstein = ShootLook(1404, "attach-einstein", Color.clear, new[] { "Einstein_hair", "Einstein_moustache" });
            while (einstein.MoveNext()) yield return einstein.Current;
            var sidePart = ShootLook(1104, "attach-sidepart", Color.clear, new[] { "Side_part_hair", "Toothbrush_moustache" });
            while (sidePart.MoveNext()) yield return sidePart.Current;
            var newton = ShootLook(1405, "attach-newton", SkinPaint.Colours[3].Colour, new[] { "Newton_wig" });
            while (newton.MoveNext()) yield return newton.Current;

            GoTo(LookTargets().FindIndex(t => t.Spec != null && t.Spec.Name == "Infantry"));
            looking.skin = SkinPaint.Colours[7].Colour;
            looking.attachments = new List<LookAttachment> { Attachments.Fit("Custom Attachments/Long_beard_black") };
            // Looking was edited directly, so LookChanged has to run before the shot for the actor
            // to show the new skin and attachment.
            LookChanged();
            yield return new WaitForSeconds(1f);
            spinYaw = 180f;
            // spinYaw is fixed and the scene cast again, so the shot is taken from a set angle.
            Cast();
            yield return new WaitForSeconds(0.5f);
            Shoot("attach-soldier");
            // One frame passes after each Shoot before the scene changes again.
            yield return null;

            GoTo(LookTargets().FindIndex(t => t.Portrait == 1101));
            looking.attachments = new List<LookAttachment> { Attachments.Fit("Custom Attachments/Long_beard_black") };
            lookAttach = true;
            LookChanged();
            yield return new WaitForSeconds(1f);
            Shoot("attach-panel");
            yield return null;
            OpenPicker(PickAttach);
            yield return new WaitForSeconds(3f);
            Shoot("attach-picker");
            yield return null;
            ClosePicker();

            lookAttach = false;
            looking.Right = "Custom Weapons/Green_Dragon_guandao";
            LookChanged();
            yield return new WaitForSeconds(1f);
            spinYaw = 150f;
            Cast();
            yield return new WaitForSeconds(0.5f);
            Shoot("attach-guanyu-blade");
            yield return null;

            // Leaves the Looks page for the grip editor, cast with the same custom weapon held.
            HideLookPanels(false);
            page = Page.Grips;
            Cast();
            RefreshUi();
            ShowGripKind(WeaponSort.IndexOf("Custom Weapons/Green_Dragon_guandao"), "Custom Weapons/Green_Dragon_guandao");
            yield return new WaitForSeconds(2.5f);
            Shoot("attach-grips-blade");
            yield return null;
            Debug.Log("[Ixtera] attach test done");
            Application.Quit();
        }

        #endregion

        #region Weapon grips

        /// <summary>
        /// Every soldier look that is not mounted; the list is rebuilt on each call, and
        /// gripSoldier indexes into it.
        /// </summary>
        static List<SoldierLooks.LookSpec> GripSoldiers()
        {
            return new List<SoldierLooks.LookSpec>(Array.FindAll(SoldierLooks.Looks, s => !s.Mounted));
        }

        /// <summary>
        /// Shorthand for the grip being edited, which lives in a static on WeaponGrips rather than
        /// in this view.
        /// </summary>
        WeaponGrips.Grip Trying => WeaponGrips.Trying;

        void CastGrips()
        {
            // With no weapon chosen, the first of the current kind is taken; an empty kind leaves
            // nothing to cast.
            if (gripModel == null)
            {
                var list = WeaponSort.Of(catalog, gripKind, true);
                gripModel = list.Count > 0 ? list[0] : null;
            }
            if (gripModel == null) return;
            // UseTesters runs only once, until gripTesters is cleared.
            if (!gripTesters) { UseTesters(gripKind); gripTesters = true; }
            // gripDirty is per model: a fresh weapon's grip is the saved one (or zero) by definition.
            if (Trying == null || Trying.model != gripModel) { WeaponGrips.Trying = WeaponGrips.Get(gripModel); gripDirty = false; }
            // A throwaway look that holds the weapon in the chosen hand only. Both actors wear it,
            // so one grip is seen on a hero at x = -0.3 and a soldier at x = 0.3.
            var temp = new LookDesign { Right = gripRight ? gripModel : "", Left = gripRight ? "" : gripModel };
            var hero = MakeLookActor(new LookTarget { Id = LookDesign.ClassId(Ixtera.Sim.Heroes.All[gripHero]), Kind = gripHero }, temp);
            if (hero != null) { hero.Home = new Vector3(-0.3f, 0, 0); actors.Add(hero); }
            var soldiers = GripSoldiers();
            // The kept index may be past the end of a shorter list, so it is clamped. With no
            // soldiers it becomes 0 and no soldier is cast.
            gripSoldier = Mathf.Clamp(gripSoldier, 0, Mathf.Max(0, soldiers.Count - 1));
            if (soldiers.Count > 0)
            {
                var shown = MakeLookActor(new LookTarget { Id = LookDesign.SoldierId(soldiers[gripSoldier].Name), Spec = soldiers[gripSoldier] }, temp);
                if (shown != null) { shown.Home = new Vector3(0.3f, 0, 0); actors.Add(shown); }
            }
            if (!gripView) { gripView = true; rig.focus = new Vector3(0.12f, 0.42f, 0f); rig.distance = 2.5f; rig.pitch = 10f; rig.yaw = 0f; }
            BuildGripPanels();
        }

        void HideGripPanels() { HideGripPanels(false); }

        void HideGripPanels(bool keepLeft)
        {
            // Each reference is nulled after Destroy, because Destroy takes effect at the end of
            // the frame while the null checks here and in BuildGripPanels read the fields at once.
            if (gripRightPanel != null) Destroy(gripRightPanel.gameObject);
            gripRightPanel = null;
            if (gripViewBar != null) Destroy(gripViewBar.gameObject);
            gripViewBar = null;
            // keepLeft spares the weapon list on the left, which BuildGripPanels keeps across
            // rebuilds and only recolours.
            if (keepLeft) return;
            if (gripLeft != null) Destroy(gripLeft.gameObject);
            gripLeft = null;
            gripCells.Clear();
            thumbShooter?.Forget();
            // Leaving the Grips page also drops the edited grip, so coming back loads the saved
            // one.
            if (page != Page.Grips) WeaponGrips.Trying = null;
        }

        void BuildGripPanels()
        {
            HideGripPanels(true);
            var parent = (RectTransform)labels.parent;
            if (gripLeft == null) BuildGripList(parent);
            foreach (var cell in gripCells)
            {
                // The selected weapon's cell gets the accent colour with white text; every other
                // cell gets the plain colours.
                bool on = cell.model == gripModel;
                cell.plate.color = on ? Ed.Accent : Ed.PaperDeep;
                cell.label.color = on ? new Color(1, 1, 1) : Ed.Ink;
            }
            BuildGripViewBar(parent);
            gripRightPanel = EdPanel(parent, UiTheme.Paper, 22f, "Grip").rectTransform;
            Ui.At(gripRightPanel, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-12, -104), new Vector2(740, 0));
            Ui.VStack(gripRightPanel, 3f, 12);
            Ui.FitContent(gripRightPanel);
            var g = Trying;
            Ui.Size(Ed.Heading(gripRightPanel, WeaponSort.Name(gripModel) + (gripDirty ? " *" : ""), 30f), -1f, 50f);
            var soldiers = GripSoldiers();
            LookRow(gripRightPanel, "Hero", HeroNames[gripHero], () => StepGripHero(1), () => StepGripHero(-1));
            if (soldiers.Count > 0) LookRow(gripRightPanel, "Soldier", soldiers[gripSoldier].Name, () => { gripSoldier = (gripSoldier + 1) % soldiers.Count; BuildGripPanels(); }, () => { gripSoldier = (gripSoldier + soldiers.Count - 1) % soldiers.Count; BuildGripPanels(); });
            // Switching hands re-casts with the weapon in the other hand; the grip itself stays
            // the one record for the weapon.
            LookRow(gripRightPanel, "Held in", gripRight ? PickRight : PickLeft, () => { gripRight = !gripRight; gripDirty = false; CastGrips(); }, () => { gripRight = !gripRight; gripDirty = false; CastGrips(); });
            var list = WeaponSort.Of(catalog, gripKind, true);
            // at is -1 when gripModel is not in this kind's list, which displays as "0 of N".
            int at = list.IndexOf(gripModel);
            LookRow(gripRightPanel, "Weapon", $"{at + 1} of {list.Count}", () => { gripModel = WeaponSort.Cycle(list, gripModel); CastGrips(); }, () => { gripModel = WeaponSort.Cycle(list, gripModel, -1); CastGrips(); });
            GripClipRows(gripRightPanel);
            GripTurnRow("Turn X", () => g.turn.x, v => g.turn.x = v);
            GripTurnRow("Turn Y", () => g.turn.y, v => g.turn.y = v);
            GripTurnRow("Turn Z", () => g.turn.z, v => g.turn.z = v);
            GripShiftRow("Shift X", () => g.shift.x, v => g.shift.x = v);
            GripShiftRow("Shift Y", () => g.shift.y, v => g.shift.y = v);
            GripShiftRow("Shift Z", () => g.shift.z, v => g.shift.z = v);
            LookRow(gripRightPanel, "Size", $"{Mathf.RoundToInt(g.Size * 100f)}%", () => StepGripSize(0.01f), () => StepGripSize(-0.01f), () => StepGripSize(0.1f), () => StepGripSize(-0.1f), null);
            string note = gripNote ?? "Drag the arrows to move the weapon, the rings to turn it (Ctrl: bigger steps); the panel's rows still work. One grip per weapon, for every hand that holds it. A green dot marks a saved grip.";
            Ui.Size(EdLabel(gripRightPanel, note, 19, UiTheme.InkSoft, TextAnchor.MiddleLeft), -1f, 92f);
            var buttons = Ui.Rect(gripRightPanel, "Buttons");
            Ui.HStack(buttons, 6f, 0, TextAnchor.MiddleLeft);
            Ui.Size(buttons, -1f, 60f);
            Ed.Button(buttons, "Save", ButtonStyle.Gold, () => SaveGrip(), 60);
            Ed.Button(buttons, "Revert", ButtonStyle.Secondary, () => RevertGrip(), 60);
            Ed.Button(buttons, "Zero", ButtonStyle.Secondary, () => ZeroGrip(), 60);
            Ed.Button(buttons, "T-pose", gripClip == TPose ? ButtonStyle.Primary : ButtonStyle.Secondary, () => { gripClip = TPose; CastGrips(); }, 60);
            Ed.Button(buttons, Pose(), gripClip == null ? ButtonStyle.Primary : ButtonStyle.Secondary, () => NextGripClip(), 60);
            Ed.Button(buttons, spin ? "Spin" : "Still", ButtonStyle.Secondary, () => { spin = !spin; }, 60);
            // The copy button shows only when the grip being edited is not zero and some weapon of
            // this kind still has a zero saved grip.
            int without = list.FindAll(id => WeaponGrips.Get(id).IsZero).Count;
            if (without > 0 && !g.IsZero) Ed.Button(gripRightPanel, $"Same grip for {without} other {WeaponSort.Kinds[gripKind].kind.ToLowerInvariant()}", ButtonStyle.Primary, () => CopyGrip(list), 60);
        }

        /* The drag's steps on the panel: 1 and 15 degrees a turn, 5 mm and 5 cm a shift. */
        void GripTurnRow(string label, Func<float> get, Action<float> set)
        {
            void Step(float by) { set(Tidy(get() + by)); GripChanged(); }
            LookRow(gripRightPanel, label, string.Format("{0:0.#}°", get()), () => Step(1f), () => Step(-1f), () => Step(15f), () => Step(-15f), null);
        }

        void GripShiftRow(string label, Func<float> get, Action<float> set)
        {
            void Step(float by) { set(Mathf.Round((get() + by) * 1000f) / 1000f); GripChanged(); }
            LookRow(gripRightPanel, label, string.Format("{0:0.000}", get()), () => Step(0.005f), () => Step(-0.005f), () => Step(0.05f), () => Step(-0.05f), null);
        }

        void StepGripSize(float by)
        {
            // Reads Size and writes size, rounded to hundredths with a floor of 0.05 and no upper
            // bound; for example, 1.00 + 0.1 gives 1.1.
            Trying.size = Mathf.Max(0.05f, Mathf.Round((Trying.Size + by) * 100f) / 100f);
            GripChanged();
        }

        /* The grip page's animation: the file and the clip tried in the hands. */
        void GripClipRows(RectTransform panel)
        {
            // Shows the explicitly chosen file if there is one, else the file of the current clip,
            // and if neither matches, the first file.
            int file = Mathf.Max(0, Array.FindIndex(GripClipFiles, f => f.file == (gripClipFile ?? ClipFileOf(gripClip))));
            LookRow(panel, "Clips of", GripClipFiles[file].label,
                () => { gripClipFile = GripClipFiles[(file + 1) % GripClipFiles.Length].file; RefreshGripMarks(); Cast(); },
                () => { gripClipFile = GripClipFiles[(file + GripClipFiles.Length - 1) % GripClipFiles.Length].file; RefreshGripMarks(); Cast(); });
            var clips = ClipsIn(GripClipFiles[file].file);
            // at is -1 when the current clip isn't in this file. Forward then gives index 0, and
            // backward gives the last clip.
            int at = clips.FindIndex(c => c.Name == gripClip);
            LookRow(panel, "Animation", gripClip == null ? Pose() : gripClip.Replace('_', ' '),
                () => { if (clips.Count > 0) ChooseGripClip(clips[(at + 1) % clips.Count].Name); },
                () => { if (clips.Count > 0) ChooseGripClip(clips[at < 0 ? clips.Count - 1 : (at + clips.Count - 1) % clips.Count].Name); });
        }

        /* Off a clip onto the pose, or on to the next pose. */
        void NextGripClip()
        {
            // The first press leaves the clip for the current pose; later presses cycle the three
            // poses 0, 1, 2 and back to 0.
            if (gripClip != null) gripClip = null;
            else outfitPose = (outfitPose + 1) % 3;
            Cast();
        }

        void StepGripHero(int step)
        {
            // Adding the length before the modulo keeps a step back from 0 in range. With 5
            // heroes, for example, (0 - 1 + 5) % 5 = 4.
            gripHero = (gripHero + step + Ixtera.Sim.Heroes.All.Length) % Ixtera.Sim.Heroes.All.Length;
            Cast();
        }

        void SaveGrip()
        {
            WeaponGrips.Save(Trying);
            gripDirty = false;
            // The note replaces the panel's help text from the next rebuild on.
            gripNote = "Saved the grip of " + WeaponSort.Name(gripModel) + ".";
            // The list is built again so the saved weapon wears its green dot.
            RefreshGripMarks();
            Cast();
        }

        void RevertGrip()
        {
            // With Trying cleared, the next grip cast loads the saved grip again, discarding
            // unsaved edits.
            WeaponGrips.Trying = null;
            gripNote = null;
            Cast();
        }

        void ZeroGrip()
        {
            // The identity grip: no turn, no shift, full size. It is marked as a change and only
            // lasts once saved.
            Trying.turn = Vector3.zero;
            Trying.shift = Vector3.zero;
            Trying.size = 1f;
            GripChanged();
        }

        /* This grip, saved for every weapon of the list that has none yet. */
        void CopyGrip(List<string> list)
        {
            var g = Trying;
            int done = 0;
            // The current weapon and any weapon whose saved grip is not zero are filtered out, so
            // hand-made grips are never overwritten.
            foreach (var id in list.FindAll(id => id != gripModel && WeaponGrips.Get(id).IsZero))
            {
                // Each copy is a new Grip under the other weapon's id. Vector3 is a value type, so
                // the copies hold their own turn and shift values, not Trying's.
                WeaponGrips.Save(new WeaponGrips.Grip { model = id, turn = g.turn, shift = g.shift, size = g.Size });
                done++;
            }
            // Reports how many weapons received the grip, which may be fewer than the panel's
            // count if some were skipped.
            gripNote = "Saved the same grip for " + done + " other " + WeaponSort.Kinds[gripKind].kind.ToLowerInvariant() + ".";
            RefreshGripMarks();
            Cast();
        }

        #endregion
    }
}
