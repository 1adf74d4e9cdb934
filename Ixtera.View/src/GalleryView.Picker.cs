/*
 * Runs the gallery's picker for changing one part of a look, plus shared UI helpers, the top bar,
 * startup and scripted screenshot runs. OpenPicker saves what is worn now in pickBefore and builds
 * a panel through BuildPicker and ChoiceGrid. Each tap goes to Pick, which changes the look at
 * once. Cancel puts pickBefore back, Done keeps the change, and both go through ClosePicker, which
 * clears pickWhat, pickBefore, pickKind and pickCells together. Start chooses the page from
 * command-line switches, builds the scene and UI, and starts any screenshot coroutines, which set
 * page, move and camera state and call Shoot.
 */
using System;
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Ixtera.View
{
    public sealed partial class GalleryView : MonoBehaviour
    {
        /// <summary>
        /// Applies a tapped choice at once, using pickWhat to pick the target: a hand, a whole
        /// outfit, an attachment or an outfit slot named by pickWhat.
        /// </summary>
        private void Pick(string choice)
        {
            if (pickWhat == PickRight) looking.Right = choice;
            else if (pickWhat == PickLeft) looking.Left = choice;
            else if (pickWhat == PickWearAll) { WearAll(WearAllChars().FindIndex(c => CharId(c) == choice)); return; }
            else if (pickWhat == PickAttach) { SetAttachment(choice); return; }
            else looking[Slot(pickWhat)] = choice;
            LookChanged();
        }

        /// <summary>
        /// Starts a pick: what was worn is kept for Cancel (the whole look for a whole outfit).
        /// </summary>
        private void OpenPicker(string what)
        {
            // Closing first destroys any open panel and resets its state, so a second OpenPicker
            // never leaves two panels or a stale pickKind.
            ClosePicker();
            pickWhat = what;
            // A whole outfit is saved as a copy of the full look; every other pick saves only the
            // current id string, which Cancel casts back.
            pickBefore = what == PickWearAll ? looking.Copy() : (object)Current();
            ShowPicker();
        }

        /// <summary>
        /// Resets every piece of picker state so the next OpenPicker starts clean, and shows
        /// lookLeft again, which ShowPicker hid.
        /// </summary>
        private void ClosePicker()
        {
            if (lookPick != null) Destroy(lookPick.gameObject);
            lookPick = null;
            pickWhat = null;
            pickBefore = null;
            pickKind = -1;
            pickCells.Clear();
            // Drops any thumbnails still waiting for the closed panel's cells.
            thumbShooter?.Forget();
            if (lookLeft != null) lookLeft.gameObject.SetActive(true);
        }

        /// <summary>
        /// True for the right and left hand picks, which share the weapon-kind tabs and the weapon
        /// list.
        /// </summary>
        private bool PickHand => pickWhat == PickRight || pickWhat == PickLeft;

        /// <summary>What the thing being picked holds now, as the picker's cells name it.</summary>
        private string Current()
        {
            if (PickHand) return pickWhat == PickRight ? looking.Right : looking.Left;
            // An out-of-range lookBase, such as -1 after Cancel, gives null, so no cell is
            // highlighted.
            if (pickWhat == PickWearAll) { var all = WearAllChars(); return lookBase >= 0 && lookBase < all.Count ? CharId(all[lookBase]) : null; }
            // With no attachment this gives "", which matches the "None" cell, since that cell's
            // id is "".
            if (pickWhat == PickAttach) return AttachNow?.model ?? "";
            return looking[Slot(pickWhat)];
        }

        /// <summary>
        /// Turns a slot name such as pickWhat into an OutfitSlot, and throws if the name is not one
        /// of its members.
        /// </summary>
        private static OutfitSlot Slot(string name) => (OutfitSlot)Enum.Parse(typeof(OutfitSlot), name);

        /// <summary>The characters with an outfit of their own in the library, as WearAll counts them.</summary>
        private List<CharacterLibrary.Character> WearAllChars() => characters != null
            ? characters.characters.FindAll(c => outfits != null && outfits.groups.Exists(g => g.character == c.name && g.pack == c.pack))
            : new List<CharacterLibrary.Character>();

        /// <summary>
        /// Builds ids like "pack/name"; the WearAll title code splits them at the first '/'.
        /// </summary>
        private static string CharId(CharacterLibrary.Character c) => c.pack + "/" + c.name;

        /// <summary>
        /// Created on first use; 112 is also the side length of the thumbnail image in each
        /// ChoiceGrid cell.
        /// </summary>
        private ThumbShooter Thumbs => thumbShooter ??= new ThumbShooter(112, Ed.PaperDeep);

        private void ShowPicker()
        {
            // Does nothing when no pick is open.
            if (pickWhat == null) return;
            // Builds the panel only when it is missing, so later calls just refresh the highlight.
            if (lookPick == null) BuildPicker();
            // Moves the panel last among its siblings so it draws over the rest of the band.
            lookPick.SetAsLastSibling();
            if (lookLeft != null) lookLeft.gameObject.SetActive(false);
            string on = Current();
            // Highlights each cell whose id equals what is worn now; the rest get the plain cell
            // colours.
            foreach (var c in pickCells) { bool m = c.id == on; c.plate.color = m ? Ed.Accent : Ed.PaperDeep; c.label.color = m ? Color.white : Ed.Ink; }
        }

        private void BuildPicker()
        {
            // The panel hangs off the parent of labels.
            var bandRoot = (RectTransform)labels.parent;
            lookPick = Ed.Panel(bandRoot, Ed.Paper, "Picker").rectTransform;
            lookPick.anchorMin = new Vector2(0f, 0f); lookPick.anchorMax = new Vector2(0f, 1f);
            lookPick.pivot = new Vector2(0f, 1f);
            // With its anchors on the left edge, this makes the panel 800 wide, 12 in from the
            // left and bottom and 104 below the top.
            lookPick.offsetMin = new Vector2(12, 12); lookPick.offsetMax = new Vector2(812, -104);
            Ui.VStack(lookPick, 6, 12);
            var head = Ui.Rect(lookPick, "Top");
            Ui.HStack(head, 6, 0, TextAnchor.MiddleLeft);
            Ui.Size(head, height: 60);
            Ui.Size(Ed.Heading(head, "Pick: " + pickWhat, 28), width: 470, height: 60);
            Ed.Button(head, "Cancel", ButtonStyle.Secondary, () => {
                // Read before ClosePicker, which sets pickBefore and pickWhat to null.
                var before = pickBefore; var what = pickWhat;
                ClosePicker();
                if (what == PickRight) looking.Right = (string)before;
                else if (what == PickLeft) looking.Left = (string)before;
                else if (what == PickWearAll) { looking = ((LookDesign)before).Copy(); lookBase = -1; }
                else if (what == PickAttach) { SetAttachment((string)before); return; }
                else looking[Slot(what)] = (string)before;
                LookChanged();
            }, width: 130, height: 60);
            // The last tapped choice is already on the look, so Done only closes and rebuilds the
            // look panels.
            Ed.Button(head, "Done", ButtonStyle.Gold, () => { ClosePicker(); BuildLookPanels(); }, width: 130, height: 60);
            Ui.Size(Ed.Label(lookPick, "Tap a picture to wear it now: try as many as you like. Done keeps the last; Cancel puts back what was worn.",
                20, Ed.Soft, TextAlignmentOptions.MidlineLeft, false), height: 54);
            List<string> choices; Func<string, string> title;
            Func<string, (Func<GameObject>, Quaternion)?> item;
            if (PickHand)
            {
                // The kind is chosen once for each open pick: an empty hand starts on kind 8 for
                // the right hand or 0 for the left, otherwise the kind of the weapon held.
                if (pickKind < 0) { var curW = Current(); pickKind = string.IsNullOrEmpty(curW) ? (pickWhat == PickRight ? 8 : 0) : WeaponSort.IndexOf(curW); }
                var type = Ui.Rect(lookPick, "Kinds");
                var tgrid = type.gameObject.AddComponent<GridLayoutGroup>();
                tgrid.cellSize = new Vector2(150, 48); tgrid.spacing = new Vector2(5, 5);
                // Two rows of 48-high tabs with a 5 gap between them.
                Ui.Size(type, height: 2 * 48 + 5);
                for (int k = 0; k < WeaponSort.Kinds.Length; k++)
                {
                    int kind = k;
                    // Shortens " and " to " & " in the tab text.
                    Ed.Tab(type, WeaponSort.Kinds[k].kind.Replace(" and ", " & "), k == pickKind, () =>
                    {
                        pickKind = kind;
                        // Tearing down only the panel, not the pick, keeps pickWhat, pickBefore
                        // and the new pickKind, so ShowPicker rebuilds the panel for the chosen
                        // kind.
                        Destroy(lookPick.gameObject); lookPick = null; pickCells.Clear();
                        thumbShooter?.Forget();
                        ShowPicker();
                    }, height: 48, width: 150);
                }
                choices = LookWeapons(pickKind);
                title = WeaponSort.Name;
                item = WeaponPicture;
            }
            else if (pickWhat == PickAttach)
            {
                choices = AttachChoices();
                // The title is the weapon name with a small tag beneath: "weapon" for ids starting
                // "Custom Weapons/", "piece" for all others, and "None" for "".
                title = c => c == "" ? "None" : WeaponSort.Name(c) + "\n<size=13>" + (c.StartsWith("Custom Weapons/") ? "weapon" : "piece") + "</size>";
                item = WeaponPicture;
            }
            else if (pickWhat == PickWearAll)
            {
                // For example, "Skeletons/Skeleton_Warrior" gets the title "Skeleton Warrior" with
                // "Skeletons" in small type beneath it.
                choices = WearAllChars().ConvertAll(CharId);
                // The name goes first, with its pack beneath in small type.
                title = id => id.Substring(id.IndexOf('/') + 1).Replace('_', ' ') + "\n<size=13>" + id.Substring(0, id.IndexOf('/')) + "</size>";
                // Shows the whole character from the front; a null slot keeps every renderer on.
                item = id => (() => CharacterPicture(id, null), ThumbShooter.Front);
            }
            else
            {
                var slot = Slot(pickWhat);
                choices = Choices(slot);
                title = c => {
                    // A null choice is labelled "Own" and "" is labelled "None"; an id that
                    // outfits.Get cannot find shows "?".
                    if (c == null) return "Own";
                    if (c == "") return "None";
                    var p = outfits.Get(c);
                    return p == null ? "?" : p.Label + "\n<size=13>" + p.pack + "</size>";
                };
                item = c => {
                    // The picture is that character with only the chosen slot's renderers shown,
                    // and no picture for null, "" or an unknown id.
                    var g = string.IsNullOrEmpty(c) ? null : outfits.Get(c);
                    return g == null ? ((Func<GameObject>, Quaternion)?)null : (() => CharacterPicture(g.pack + "/" + g.character, g.slot), ThumbShooter.Front);
                };
            }
            var area = Ui.Rect(lookPick, "Area");
            // The grid area takes all the height left under the header, tabs and hint.
            area.gameObject.AddComponent<LayoutElement>().flexibleHeight = 1;
            // Taps go to Pick, and the cells are kept in pickCells for ShowPicker to highlight.
            ChoiceGrid(Ed.Scroll(area), choices, title, item, Pick, pickCells);
        }

        /// A 3D thumbnail for a weapon model; null for the nothing entry.
        private (Func<GameObject>, Quaternion)? WeaponPicture(string model)
        {
            // Null for an empty model or with no catalog, and also for a model the catalog does
            // not have.
            var prop = string.IsNullOrEmpty(model) || catalog == null ? null : catalog.Get(model);
            return prop == null ? ((Func<GameObject>, Quaternion)?)null
                : (() => { var go = new GameObject("thumb"); PropLibrary.Build(prop, go.transform); return go; }, ThumbShooter.Side);
        }

        /// A standing character with its own clothes and armour on, for a picture.
        private GameObject CharacterPicture(string id, OutfitSlot? only)
        {
            // Null when no character has this id or it has no prefab; ChoiceGrid passes on this
            // make function to Thumbs.
            var ch = characters?.characters.Find(x => CharId(x) == id);
            if (ch == null || ch.prefab == null) return null;
            var go = Instantiate(ch.prefab);
            var anim = go.GetComponent<Animator>();
            // With its Animator off, the copy is not animated.
            if (anim != null) anim.enabled = false;
            if (only != null)
                foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                    r.enabled = OutfitLibrary.SlotOf(r.gameObject.name) == only.Value;
            return go;
        }

        /// A grid of choices. The cell is the button and its background the button's graphic,
        /// so the whole cell answers a tap.
        private void ChoiceGrid(RectTransform into, List<string> choices, Func<string, string> name, Func<string, (Func<GameObject>, Quaternion)?> picture, Action<string> pick, List<(string id, Image plate, TextMeshProUGUI label)> cells, Func<string, bool> marked = null, int columns = 6)
        {
            // The list passed in is cleared, so after the loop it holds one entry for each choice,
            // in the same order.
            cells.Clear();
            var grid = Ui.Rect(into, "Grid");
            var layout = grid.gameObject.AddComponent<GridLayoutGroup>();
            layout.cellSize = new Vector2(122, 160); layout.spacing = new Vector2(6, 6);
            // The column count is fixed, so the number of choices sets the number of rows, and the
            // scroll view holds the overflow.
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            layout.constraintCount = columns;
            foreach (var choice in choices)
            {
                var plate = Ed.Panel(grid, Ed.PaperDeep, "Choice");
                var cell = plate.gameObject.AddComponent<UiButton>();
                cell.Background = plate;
                // Each pass of the loop gets its own choice, so each cell reports its own id.
                cell.OnClick = () => pick(choice);
                var art = picture(choice);
                TextMeshProUGUI label;
                if (art.HasValue)
                {
                    var image = Ui.At(Ui.Rect(plate.rectTransform, "Thumb"), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -5), new Vector2(112, 112)).gameObject.AddComponent<RawImage>();
                    // The thumbnail lets taps through to the cell's button.
                    image.raycastTarget = false;
                    var (make, view) = art.Value;
                    // Weapon pictures are keyed by model alone. Character pictures also carry
                    // pickWhat, because the same character is drawn with other renderers hidden
                    // for each slot.
                    var cacheKey = view == ThumbShooter.Side ? "w:" + choice : "c:" + choice + ":" + pickWhat;
                    Thumbs.Want(cacheKey, make, view, image);
                }
                // Without a picture the name sits centred in the cell rather than under it.
                label = Ed.Label(plate.rectTransform, name(choice), art == null ? 22 : 15, Ed.Ink,
                    art == null ? TextAlignmentOptions.Center : TextAlignmentOptions.Bottom, art == null);
                // A pack's name runs long, so it steps down rather than truncating.
                Ui.At(label.rectTransform, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 3), new Vector2(116, art == null ? 150 : 42));
                // Auto-sizing lets long names shrink to 11 points instead of being cut off.
                label.enableAutoSizing = true; label.fontSizeMin = 11; label.fontSizeMax = art == null ? 22 : 15;
                if (marked != null && marked(choice))
                {
                    // A small dot in the corner marks the choice.
                    var dot = Ed.Dot(plate.rectTransform, Ed.Good, 16);
                    Ui.At((RectTransform)dot.transform, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-6, -6), new Vector2(16, 16));
                }
                // Records the cell's id, plate and label.
                cells.Add((choice, plate, label));
            }
        }

        /// <summary>
        /// Passes parent, label, style and onClick on to Ed.Button.
        /// </summary>
        private UiButton EdButton(Transform parent, string label, string icon, ButtonStyle style, Action onClick, float height = 60)
            => Ed.Button(parent, label, style, onClick);

        private TextMeshProUGUI EdLabel(Transform parent, string text, float size = 22, Color? colour = null, TextAnchor align = TextAnchor.MiddleLeft,
            bool heading = false, bool bold = false)
        {
            // Theme ink colours are swapped for the editor's own ink and soft ink; other colours
            // pass unchanged.
            var c = colour ?? Ed.Ink;
            if (c == UiTheme.Ink) c = Ed.Ink; else if (c == UiTheme.InkSoft) c = Ed.Soft;
            // Size is scaled by 1.2 and kept within 20 to 36: 22 gives 26.4, 14 gives 20, 40 gives
            // 36.
            return Ed.Label(parent, text, Mathf.Clamp(size * 1.2f, 20, 36), c, Align(align), heading || bold);
        }

        /// <summary>
        /// Paper and PaperDark both become the editor's paper colour; other colours pass through,
        /// with the last argument false only for a panel named "Swatch".
        /// </summary>
        private Image EdPanel(Transform parent, Color colour, float radius = 22, string name = "Panel")
            => (colour == UiTheme.Paper || colour == UiTheme.PaperDark) ? Ed.Panel(parent, Ed.Paper, name)
                : Ed.Panel(parent, colour, name, name != "Swatch");

        /// <summary>
        /// Maps a uGUI text anchor to the matching TextMesh Pro alignment, using mid-left for any
        /// value outside the nine named here.
        /// </summary>
        private static TextAlignmentOptions Align(TextAnchor a) => a switch
        {
            TextAnchor.UpperLeft => TextAlignmentOptions.TopLeft,
            TextAnchor.UpperCenter => TextAlignmentOptions.Top,
            TextAnchor.UpperRight => TextAlignmentOptions.TopRight,
            TextAnchor.MiddleLeft => TextAlignmentOptions.MidlineLeft,
            TextAnchor.MiddleCenter => TextAlignmentOptions.Center,
            TextAnchor.MiddleRight => TextAlignmentOptions.MidlineRight,
            TextAnchor.LowerLeft => TextAlignmentOptions.BottomLeft,
            TextAnchor.LowerCenter => TextAlignmentOptions.Bottom,
            TextAnchor.LowerRight => TextAlignmentOptions.BottomRight,
            _ => TextAlignmentOptions.MidlineLeft,
        };

        private void BuildAppBar(RectTransform root)
        {
            // ZoomReadout.Suppressed is set each time the bar is built.
            ZoomReadout.Suppressed = true;
            // The bar panel is made once and reused; later calls only rebuild its contents.
            if (appBar == null)
            {
                appBar = Ed.Panel(root, Ed.Paper, "Top bar").rectTransform;
                Ui.At(appBar, new Vector2(0, 1), new Vector2(0, 1), new Vector2(12, -10), new Vector2(0, 82));
                Ui.FitContent(appBar, true, false);
                Ui.HStack(appBar, 8, 0, TextAnchor.MiddleLeft).padding = new RectOffset(12, 12, 10, 10);
            }
            // Every child except "Border" is removed before the tabs are added again. Unity's
            // Destroy waits until the end of the frame, so old and new children exist together
            // until then.
            foreach (Transform c in appBar) if (c.name != "Border") Destroy(c.gameObject);
            Ed.Tab(appBar, "Tiles", false, () => SceneManager.LoadScene("Editor"));
            // Animations is shown as selected on every page but Looks and Grips, and tapping it
            // from either of those returns to Heroes.
            Ed.Tab(appBar, "Animations", page != Page.Looks && page != Page.Grips, () => {
                if (page == Page.Looks || page == Page.Grips) { HideLookPanels(false); HideGripPanels(); page = Page.Heroes; Cast(); RefreshUi(); }
            });
            Ed.Tab(appBar, "Looks", page == Page.Looks, () => {
                if (page != Page.Looks) { StopClips(); HideGripPanels(); page = Page.Looks; Cast(); RefreshUi(); }
            });
            Ed.Tab(appBar, "Grips", page == Page.Grips, () => {
                if (page != Page.Grips) { StopClips(); HideLookPanels(false); page = Page.Grips; Cast(); RefreshUi(); }
            });
            // A thin divider between the page tabs and the World map button.
            Ui.Size(Gui.Block(appBar, Ed.Line, "Gap"), width: 3, height: 40);
            Ed.Button(appBar, "World map", ButtonStyle.Round, () => SceneManager.LoadScene("World"));
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void OpenFromCommandLine()
        {
            // Runs after the first scene loads, so starting with -gallery goes straight to the
            // Gallery scene.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-gallery") >= 0) SceneManager.LoadScene("Gallery");
        }

        /// <summary>
        /// Half the square root of three, about 0.866.
        /// </summary>
        private static float CellM => 0.5f * Mathf.Sqrt(3f);

        private void Start()
        {
            Application.targetFrameRate = 60;
            Ui.Theme = theme;
            EditorGate.Require();
            // The soldier kit and piece sink are set up only when props has "unit_red_full".
            if (props != null && props.Get("unit_red_full") != null)
            {
                kit = new SoldierKit(props);
                pieceSink = Piece;
            }
            var ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            sphere = ball.GetComponent<MeshFilter>().sharedMesh;
            // The mesh taken from the primitive's MeshFilter is kept in sphere after the primitive
            // object is destroyed.
            Destroy(ball);

            var ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
            // Scales Unity's plane, which is 10 units wide, to 40 by 40.
            ground.transform.localScale = new Vector3(4f, 1f, 4f);
            ground.GetComponent<Renderer>().sharedMaterial = groundMaterial;

            rig = FindFirstObjectByType<CameraRig>();
            bool autoshot = Array.IndexOf(Environment.GetCommandLineArgs(), "-autoshot") >= 0;
            // Any of these switches opens on Looks; the grips switches are checked after, so they
            // win when both are given.
            if (OpenOn == "Looks" || Array.IndexOf(Environment.GetCommandLineArgs(), "-lookstest") >= 0
                || Array.IndexOf(Environment.GetCommandLineArgs(), "-attachtest") >= 0
                || HasArg("-heroshots") || HasArg("-headsheet") || HasArg("-shieldtest")) page = Page.Looks;
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-gripstest") >= 0 || HasArg("-gripsheet")) page = Page.Grips;
            // Cleared so a later Start does not open on Looks again because of it.
            OpenOn = null;
            BuildUi();
            // Cast runs after BuildUi, and the coroutines start only after both.
            Cast();
            if (autoshot) StartCoroutine(AutoShot());
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-lookstest") >= 0) StartCoroutine(LooksShots());
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-gripstest") >= 0) StartCoroutine(GripsShots());
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-attachtest") >= 0) StartCoroutine(AttachShots());
            if (HasArg("-heroshots")) StartCoroutine(HeroShots());
            if (HasArg("-headsheet")) StartCoroutine(HeadSheet());
            if (HasArg("-shieldtest")) StartCoroutine(ShieldShots());
            if (HasArg("-gripsheet")) StartCoroutine(GripSheet());
        }

        private System.Collections.IEnumerator AutoShot()
        {
            // Sets auto to false before the scripted run starts.
            auto = false;
            foreach (var (p, m, name) in new[] {
                (Page.Heroes, 1, "walk"), (Page.Heroes, 2, "attack"), (Page.Heroes, 3, "skill"),
                (Page.Soldiers, 2, "attack") })
            {
                // Cast only on a page change; each step sets the move, restarts it and waits
                // before the shot.
                if (page != p) { page = p; Cast(); }
                move = m; Restart(); RefreshUi();
                yield return new WaitForSeconds(1.1f);
                Shoot("gallery-" + p.ToString().ToLowerInvariant() + "-" + name);
                yield return new WaitForSeconds(0.2f);
            }
            // Bow poses get their own framing, three frames each.
            facing = 1;
            foreach (var (p, focus, name) in new[] {
                (Page.Heroes, new Vector3(0.65f, 0.45f, 0f), "hero"),
                (Page.Soldiers, new Vector3(-2.5f, 0.2f, 1.65f), "ranger"),
                (Page.Soldiers, new Vector3(2.5f, 0.2f, 1.65f), "fireranger") })
            {
                if (page != p) { page = p; Cast(); }
                move = 2; Restart(); RefreshUi();
                // Hero bows are framed close and low (1.6, pitch 8); soldier bows closer and
                // steeper (1.4, pitch 50).
                rig.focus = focus; rig.distance = p == Page.Heroes ? 1.6f : 1.4f; rig.pitch = p == Page.Heroes ? 8 : 50;
                for (int k = 0; k < 3; k++)
                {
                    yield return new WaitForSeconds(0.45f);
                    Shoot("gallery-bow-" + name + "-" + k);
                    // A frame between shots; Unity's ScreenCapture writes the image at the end of
                    // a frame.
                    yield return null;
                }
            }
            facing = 0;
            // Each soldier row, idle and attack.
            for (int s = 0; s < SoldierTypes.Length; s++)
                foreach (var (m, name) in new[] { (0, "idle"), (2, "attack") })
                {
                    move = m; Restart(); RefreshUi();
                    // Steps the camera along z to each row: with four types, row 0 sits at 2.2 and
                    // row 3 at -1.1.
                    rig.focus = new Vector3(0f, 0.3f, (SoldierTypes.Length / 2f - s) * 1.1f);
                    rig.distance = 3.4f; rig.pitch = 18f;
                    // Attack shots wait 0.55 seconds and idle shots 0.6.
                    yield return new WaitForSeconds(m == 2 ? 0.55f : 0.6f);
                    Shoot("gallery-soldiers-row" + s + "-" + name);
                    yield return null;
                }

            foreach (var name in new[] { "Big", "Blob", "Flying" })
            {
                // Each monster family is cast on its own before its shot.
                page = Page.Monsters; monsterFamily = name; move = 2; Cast(); Restart();
                RefreshUi();
                yield return new WaitForSeconds(0.9f);
                Shoot("gallery-monsters-" + name.ToLowerInvariant());
                yield return null;
            }
            // Character shots are skipped when there is no library or it is empty.
            if (characters != null && characters.characters.Count > 0)
            {
                page = Page.Characters; packFilter = "All"; Cast();
                clipFile = "MovementBasic"; ShowCharClip(0);
                yield return new WaitForSeconds(0.8f);
                Shoot("gallery-characters-all");
                yield return null;
                // Changes filter and clip file, then casts again before the clip is shown.
                packFilter = "Skeletons"; clipFile = "CombatMelee"; Cast(); ShowCharClip(2);
                yield return new WaitForSeconds(0.6f);
                Shoot("gallery-characters-skeletons");
                yield return null;
            }
            // Clips are stopped again before the outfit shots.
            page = Page.Heroes; Cast(); mode = Mode.Clips; StartClips(); ShowClip(0);
            yield return new WaitForSeconds(0.6f);
            Shoot("gallery-clips");
            yield return new WaitForSeconds(0.3f);
            // A hero plain, then in a mixed outfit.
            if (outfits != null)
            {
                StopClips();
                // Outfit shots need the outfit library, and Cast is called on hero 0 before any
                // editing.
                mode = Mode.Moves; page = Page.Outfits; outfitHero = 0; Cast(); RefreshUi();
                yield return new WaitForSeconds(0.8f);
                Shoot("gallery-outfit-plain");
                yield return null;
                // These ids must exist in the loaded libraries for the mixed outfit to show them.
                editing[OutfitSlot.Headwear] = "Skeletons/Skeleton_Warrior/Headwear";
                editing[OutfitSlot.Cape] = "Mystery S4/Paladin/Cape";
                editing.right = "Fantasy Weapons/hammer_B";
                editing.look = 2;
                Changed();
                yield return new WaitForSeconds(0.8f);
                Shoot("gallery-outfit-mixed");
                yield return null;
            }
            // Ends the run after the last shot; Unity ignores Application.Quit inside the editor.
            Application.Quit();
        }

        private static void Shoot(string name)
        {
            // Writes shot-<name>.png and logs the file name so a scripted run can be followed.
            ScreenCapture.CaptureScreenshot("shot-" + name + ".png");
            Debug.Log("[Ixtera] autoshot shot-" + name + ".png");
        }
    }
}
