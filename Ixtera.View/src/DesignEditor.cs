/*
 * Runs an in-game editor for tile designs, where the user places prop models on either a world
 * tile or its battlefield, paints battlefield cells as blocked or slow, and saves the design
 * through DesignStore. Each frame, Update runs in a fixed order. It moves the orbit camera, turns
 * mouse and keyboard input into edits of the current design, redraws everything, and renders a few
 * catalogue thumbnails. Every edit that can be undone first pushes a JSON copy of the whole design
 * onto a capped undo list. The UI is rebuilt from the current state instead of being patched:
 * RefreshUi rebuilds every panel, and the smaller Build* methods rebuild only the part that
 * changed. Which placement list is edited, which tools apply and how the camera is framed all
 * depend on the shared view field, so switching views clears the selection and any model armed for
 * placing.
 */
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Ixtera.View
{
    /// <summary>
    /// Tile editor: places models on a world tile or on its battlefield,
    /// paints the battlefield's cells and saves the result as a TileDesign.
    /// </summary>
    public sealed class DesignEditor : MonoBehaviour
    {
        /// <summary>
        /// Model names in placements are looked up here for meshes, materials and bounds. A name
        /// with no entry is skipped when drawing and picking, and is treated as a building when
        /// choosing a default scale.
        /// </summary>
        public PropLibrary catalog;
        public Material groundMaterial;
        public Material overlayMaterial;
        public UiTheme theme;

        /// <summary>When set, the editor opens this design on its
        /// battlefield view.</summary>
        public static TileDesign Testing;

        /// <summary>
        /// The design being edited. Open and Undo replace the whole object, so anything that held
        /// the old reference is refreshed by the rebuild that follows.
        /// </summary>
        private TileDesign design;
        private enum View { World, Field }
        /// <summary>
        /// Selects which of the design's two placement lists the Placements property returns, and
        /// also switches the ground size, the camera framing and the tools on offer.
        /// </summary>
        private View view = View.World;
        private enum Tool { Select, Blocked, Slow, Clear }
        /// <summary>
        /// Any tool other than Select paints battlefield cells. SetView resets it to Select when
        /// entering the world view, so painting only happens on the battlefield.
        /// </summary>
        private Tool tool = Tool.Select;
        /// <summary>
        /// Index into Placements for the current view, or -1 for nothing selected. It is reset
        /// whenever that list changes identity or shrinks under it: on a view switch, Open, Undo
        /// and Remove.
        /// </summary>
        private int selected = -1;
        /// <summary>
        /// Model name armed for placing. While it is set and the Select tool is active, a left
        /// click on the ground adds that model instead of picking one.
        /// </summary>
        private string placing;
        private bool snap = true;
        /// <summary>
        /// Marks unsaved changes. The title and the Save button show a star while it is set, and
        /// only Save clears it.
        /// </summary>
        private bool dirty;
        /// <summary>
        /// JSON copies of the design taken before each change, oldest first. Undo pops from the
        /// end.
        /// </summary>
        private readonly List<string> undo = new List<string>();

        /// <summary>
        /// Radius used for the world-tile ground mesh, its white outline and the area Scatter uses
        /// in the world view.
        /// </summary>
        private const float WorldHex = 1.1547f;

        // Both views open at the same angle. Yaw is shared between the two, so
        // looking at the tile from the south is also looking at its
        // battlefield from the south.
        private Camera cam;
        private Vector3 focus;
        private float yaw;
        /// <summary>
        /// The pitch is kept between 10 and 89 degrees while dragging. The distance is rescaled by
        /// the wheel and reset by FrameCamera.
        /// </summary>
        private float pitch = 50f, distance = 6f;
        private Vector2 lastMouse;
        /// <summary>
        /// While set, holding the left button moves the selected placement. The offset keeps the
        /// point where the model was grabbed under the cursor instead of jumping the model's origin
        /// to it.
        /// </summary>
        private bool dragging;
        private Vector3 dragOffset;

        // Rebuilt from this editor's own placements every frame.
        private readonly Dictionary<long, (Material material, Mesh mesh, int submesh, List<Matrix4x4> matrices)> batches
            = new Dictionary<long, (Material, Mesh, int, List<Matrix4x4>)>();
        /// <summary>
        /// Gathers overlay geometry each frame: the hover ring, the hex outlines, the cell fills
        /// and the selection ring. Draw turns it into one mesh.
        /// </summary>
        private readonly LineBuilder lines = new LineBuilder();
        private Mesh lineMesh, groundMesh;
        /// <summary>
        /// The -1 values cannot match any real view or radius, so the first Draw always builds the
        /// ground mesh.
        /// </summary>
        private View groundFor = (View)(-1);
        private int groundRadius = -1;
        private bool showGrid = true;

        // Catalogue preview pictures: each model drawn once into a tile of one
        // shared render texture by a camera nobody sees, then read back.
        private Camera thumbCam;
        private RenderTexture thumbRt;
        private readonly Dictionary<string, Texture2D> thumbs = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Catalogue images still waiting for a thumbnail, as pairs of model name and target image.
        /// It is cleared whenever the catalogue grid is rebuilt, because those images are destroyed
        /// then.
        /// </summary>
        private readonly List<(string, RawImage)> thumbQueue = new List<(string, RawImage)>();
        /// <summary>
        /// Thumbnails are rendered on their own layer, which BuildThumbCamera removes from the main
        /// camera's culling mask, so the temporary models never show in the editor view.
        /// </summary>
        private const int ThumbSize = 96, ThumbLayer = 31;
        private const int PerPage = 16;

        // ----- surfaces ----------------------------------------------------
        private RectTransform left, right, top, grid, designList;
        private TextMeshProUGUI sayText, hintText, pageText, selText, titleText;
        private RectTransform sayBox;
        private InputField search, nameField;
        private float sayUntil;
        private int page;
        /// <summary>
        /// Pack whose models fill the catalogue grid while the search box is empty.
        /// </summary>
        private string pack = "Medieval Hexagon";
        private static readonly float Sqrt3 = Mathf.Sqrt(3f);
        /// <summary>
        /// The order in which the Land button cycles. A land missing from this array gives IndexOf
        /// -1, so the next click lands on the first entry.
        /// </summary>
        private static readonly int[] Lands = { Land.Crop, Land.Wood, Land.Stone, Land.Mountain, Land.Cliff, Land.Lake, Land.Sea, Land.Beach, Land.Pass };
        private bool showDefenders;
        private RectTransform defendersPanel;
        private RectTransform observePanel;

        /// <summary>
        /// Runs after the first scene loads. When the game starts in the World scene with -editor
        /// on the command line, it switches straight to the Editor scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void OpenFromCommandLine()
        {
            if (SceneManager.GetActiveScene().name != "World") { return; }
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-editor") >= 0)
            {
                SceneManager.LoadScene("Editor");
            }
        }

        /// <summary>
        /// Every placement edit goes through this property, so the same code edits the field list
        /// on the battlefield view and the world list otherwise.
        /// </summary>
        private List<Placement> Placements => view != View.World ? design.field : design.world;

        private void Start()
        {
            // Open runs before BuildUi, so its RefreshUi call returns at once because top is still
            // null. The panels are built first by BuildUi's own RefreshUi.
            Application.targetFrameRate = 60;
            Ui.Theme = theme;
            EditorGate.Require();
            ZoomReadout.Suppressed = true;
            cam = Camera.main;

            List<TileDesign> all = DesignStore.All();
            // A design handed over through Testing takes priority; otherwise the first stored
            // design opens, or a new one if the store is empty.
            Open(Testing ?? (all.Count > 0 ? all[0] : NewDesign()));
            if (Testing != null)
            {
                // Open framed the camera for the world view, so framing is done again after
                // switching to the battlefield.
                view = View.Field;
                FrameCamera();
            }
            // Cleared so that loading the Editor scene later opens normally instead of reopening
            // the same design.
            Testing = null;

            BuildUi();
            // This must come after cam is assigned, because it removes the thumbnail layer from
            // cam's culling mask.
            BuildThumbCamera();
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-autoshot") >= 0)
            {
                StartCoroutine(AutoShot());
            }
        }

        /// <summary>
        /// A fresh design with no id of its own yet, which is why Step cannot find it and falls
        /// back to index 0.
        /// </summary>
        private static TileDesign NewDesign() => new TileDesign { name = "New design", land = Land.Crop, level = 1 };

        /// <summary>
        /// Resets all per-design state: selection, armed model, dirty flag, undo history and the
        /// defenders panel. It also frames the camera, because the field distance depends on the
        /// new design's fieldRadius.
        /// </summary>
        private void Open(TileDesign d)
        {
            design = d;
            selected = -1;
            placing = null;
            dirty = false;
            undo.Clear();
            showDefenders = false;
            BuildDefenders();
            FrameCamera();
            RefreshUi();
        }

        /// <summary>
        /// Called before a change, so the top of the list holds the state to return to. Past 60
        /// entries the oldest is dropped, so at most 60 steps can be undone.
        /// </summary>
        private void Snapshot()
        {
            undo.Add(JsonUtility.ToJson(design));
            if (undo.Count > 60) { undo.RemoveAt(0); }
            dirty = true;
        }

        /// <summary>
        /// Replaces the design with a deserialized copy, so every edit after this point works on a
        /// new object. The selection is cleared because the restored list may be shorter.
        /// </summary>
        private void Undo()
        {
            if (undo.Count == 0) { return; }
            string id = design.id;
            design = JsonUtility.FromJson<TileDesign>(undo[undo.Count - 1]);
            design.id = id;            // the same design, just changed back
            undo.RemoveAt(undo.Count - 1);
            selected = -1;
            RefreshUi();
        }

        private void FrameCamera()
        {
            focus = Vector3.zero;
            // On the battlefield the distance grows with the field. For radius 6 it is (6 + 1) ×
            // 0.5 × √3 × 1.6 ≈ 9.70, compared with 4.5 for a world tile.
            distance = view == View.World ? 4.5f : (design.fieldRadius + 1) * 0.5f * Sqrt3 * 1.6f;
            pitch = 50f;                 // `yaw` is shared between the two views
        }

        // ----- camera ------------------------------------------------------
        private void MoveCamera()
        {
            Vector2 mouse = Input.mousePosition;
            bool overUi = Ui.OverUi(mouse);

            // The press frame is skipped because lastMouse may be stale from before the button
            // went down, which would give a jump.
            if (Input.GetMouseButton(1) && !Input.GetMouseButtonDown(1))
            {
                Vector2 d = mouse - lastMouse;
                yaw += d.x * 0.25f;
                // Dragging up lowers the pitch. The clamp keeps the camera between a shallow 10°
                // and just short of straight down.
                pitch = Mathf.Clamp(pitch - d.y * 0.2f, 10f, 89f);
            }
            if (Input.GetMouseButton(2) && !Input.GetMouseButtonDown(2))
            {
                Vector2 d = mouse - lastMouse;
                Vector3 right = Quaternion.Euler(0f, yaw, 0f) * Vector3.right;
                Vector3 fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                // Panning moves the focus on the ground plane, along the camera's yaw, and scales
                // with distance so a drag feels the same at any zoom.
                focus -= (right * d.x + fwd * d.y) * distance * 0.0018f;
            }
            // Updated every frame, even with no button held, so the delta on the first dragging
            // frame is measured from the previous frame.
            lastMouse = mouse;
            if (!overUi && Mathf.Abs(Input.mouseScrollDelta.y) > 0.01f)
            {
                // Each wheel notch multiplies the distance by 0.9. For example, 6 becomes 5.4
                // after one notch in and about 6.67 after one notch out, kept within 0.6 to 80.
                distance = Mathf.Clamp(distance * Mathf.Pow(0.9f, Input.mouseScrollDelta.y), 0.6f, 80f);
            }
            // WASD moves the focus relative to the camera's yaw, faster when zoomed out. It is
            // skipped while an input field has focus, so typing a name does not fly the camera.
            if (!Typing)
            {
                Vector3 move = new Vector3((Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0),
                    0f, (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0));
                focus += Quaternion.Euler(0f, yaw, 0f) * move * distance * Time.deltaTime * 0.8f;
            }

            Quaternion rot = Quaternion.Euler(pitch, yaw, 0f);
            // The camera sits distance units behind the focus along its own rotation, orbiting the
            // focus.
            cam.transform.SetPositionAndRotation(focus + rot * new Vector3(0f, 0f, -distance), rot);
            // The near plane scales with distance, with a floor of 0.02, to keep depth precision
            // at both close and far zoom.
            cam.nearClipPlane = Mathf.Max(0.02f, distance * 0.01f);
        }

        /// <summary>
        /// True while an InputField holds the UI selection. Used to mute camera keys and editor
        /// shortcuts.
        /// </summary>
        private bool Typing =>
            EventSystem.current != null &&
            EventSystem.current.currentSelectedGameObject != null &&
            EventSystem.current.currentSelectedGameObject.GetComponent<InputField>() != null;

        /// <summary>Where the mouse meets the ground.</summary>
        private bool GroundPoint(out Vector3 p)
        {
            // Intersects the mouse ray with the ground plane y = 0 and returns false when no hit
            // lies in front of the camera.
            Ray ray = cam.ScreenPointToRay(Input.mousePosition);
            p = default;
            // A ray nearly parallel to the ground never meets it, and dividing by its tiny y would
            // blow up.
            if (Mathf.Abs(ray.direction.y) < 0.0001f) { return false; }
            // t is how far along the ray y reaches 0. For example, an origin at y = 4 with
            // direction y = -0.5 gives t = 8.
            float t = -ray.origin.y / ray.direction.y;
            if (t < 0f) { return false; }
            p = ray.origin + ray.direction * t;
            return true;
        }

        /// <summary>
        /// With snap off the point is returned unchanged. This function is used both for new
        /// placements and for dragging.
        /// </summary>
        private Vector3 Snapped(Vector3 p)
        {
            if (!snap) { return p; }
            // On the battlefield a snapped model lands dead on a cell centre.
            if (view == View.Field) { return HexPos(PointToHex(p, HexSize), HexSize); }
            // In the world view, positions snap to a 0.1 grid on x and z, so 0.237 becomes 0.2.
            // The y value is kept.
            float step = 0.1f;
            return new Vector3(Mathf.Round(p.x / step) * step, p.y, Mathf.Round(p.z / step) * step);
        }

        /// <summary>
        /// Returns the index of the nearest placement whose prop bounds the mouse ray hits, or -1
        /// if none.
        /// </summary>
        private int Pick()
        {
            Ray ray = cam.ScreenPointToRay(Input.mousePosition);
            int best = -1;
            float bestDist = float.MaxValue;
            List<Placement> all = Placements;
            for (int i = 0; i < all.Count; i++)
            {
                PropLibrary.Prop prop = catalog.Get(all[i].model);
                if (prop == null) { continue; }
                Matrix4x4 inverse = all[i].Matrix.inverse;
                // The ray is moved into each placement's local space, so the prop's unrotated,
                // unscaled bounds can be tested directly.
                Ray local = new Ray(inverse.MultiplyPoint3x4(ray.origin), inverse.MultiplyVector(ray.direction));
                // The hit distance t is measured in each placement's local units and is compared
                // across placements to keep the smallest.
                if (prop.bounds.IntersectRay(local, out float t) && t < bestDist)
                {
                    bestDist = t;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Handles left-click placing, picking, dragging and painting, then the keyboard shortcuts.
        /// Clicks over the UI are ignored, so buttons do not also edit the scene.
        /// </summary>
        private void Edit()
        {
            bool overUi = Ui.OverUi(Input.mousePosition);

            if (Input.GetMouseButtonDown(0) && !overUi && GroundPoint(out Vector3 p))
            {
                // Placing only happens with the Select tool. The new model becomes the selection,
                // so it can be turned or sized at once.
                if (placing != null && tool == Tool.Select)
                {
                    Snapshot();
                    Vector3 at = Snapped(p);
                    Placements.Add(new Placement
                    {
                        model = placing, x = at.x, z = at.z,
                        yaw = snap ? 0f : Random.Range(0f, 360f),
                        scale = DefaultScale(placing),
                    });
                    selected = Placements.Count - 1;
                    RefreshSelection();
                }
                else if (tool == Tool.Select)
                {
                    // Picking replaces the selection, including with -1 when nothing is hit. The
                    // snapshot is taken at press time, so a whole drag undoes in one step.
                    selected = Pick();
                    if (selected >= 0)
                    {
                        Snapshot();
                        Placement q = Placements[selected];
                        dragOffset = new Vector3(q.x, 0f, q.z) - p;
                        dragging = true;
                    }
                    RefreshSelection();
                }
                else if (view == View.Field)
                {
                    // One snapshot per paint stroke. Brush itself never snapshots, so undo reverts
                    // the whole stroke.
                    Snapshot();
                    Brush(p);
                }
            }

            if (Input.GetMouseButton(0) && !overUi && GroundPoint(out Vector3 point))
            {
                if (dragging && selected >= 0)
                {
                    Vector3 at = Snapped(point + dragOffset);
                    // Only x and z follow the drag. The placement's height from Raise is kept.
                    Placements[selected].x = at.x;
                    Placements[selected].z = at.z;
                }
                else if (tool != Tool.Select && view == View.Field && !Input.GetMouseButtonDown(0))
                {
                    Brush(point);
                }
            }
            if (Input.GetMouseButtonUp(0)) { dragging = false; }

            // Editor keys are ignored while typing, so letters like Q, E or Delete in the name
            // field do not edit models.
            if (Typing) { return; }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                placing = null;
                selected = -1;
                RefreshUi();
            }

            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (ctrl && Input.GetKeyDown(KeyCode.Z)) { Undo(); }
            if (ctrl && Input.GetKeyDown(KeyCode.S)) { Save(); }
            // The keys below all act on the selected placement and do nothing without one.
            if (selected < 0) { return; }
            if (Input.GetKeyDown(KeyCode.Q)) { Turn(-15f); }
            if (Input.GetKeyDown(KeyCode.E)) { Turn(15f); }
            // 1 / 1.1 exactly undoes one step of 1.1, so Smaller then Bigger returns to the same
            // size, apart from the clamp.
            if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus)) { Size(1f / 1.1f); }
            if (Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus)) { Size(1.1f); }
            if (Input.GetKeyDown(KeyCode.PageUp)) { Raise(1f); }
            if (Input.GetKeyDown(KeyCode.PageDown)) { Raise(-1f); }
            if (ctrl && Input.GetKeyDown(KeyCode.D)) { Duplicate(); }
            if (Input.GetKeyDown(KeyCode.Delete) || Input.GetKeyDown(KeyCode.Backspace)) { Remove(); }
        }

        /// <summary>
        /// Sets the cell under p to the flag of the current tool, with Clear writing Open.
        /// </summary>
        private void Brush(Vector3 p)
        {
            Hex h = PointToHex(p, HexSize);
            // Cells outside the hex of fieldRadius around the centre cell are ignored, so painting
            // cannot reach past the battlefield.
            if (Hex.Distance(h, new Hex(0, 0)) > design.fieldRadius) { return; }
            // 1 blocked, 2 slow, 0 open
            byte flag = tool == Tool.Blocked ? TileDesign.Blocked : tool == Tool.Slow ? TileDesign.Slow : TileDesign.Open;
            // Writing only when the flag changes keeps the dirty flag from being set while
            // dragging over cells that already have this paint.
            if (design.FlagAt(h.Q, h.R) != flag)
            {
                design.SetFlag(h.Q, h.R, flag);
                dirty = true;
            }
        }

        /// <summary>A sensible size for a new model, by its pack and by the
        /// view it is placed in.</summary>
        private float DefaultScale(string model)
        {
            // The scale depends on both the model's pack and the current view. A missing catalogue
            // entry counts as a building.
            PropLibrary.Prop p = catalog.Get(model);
            if (p != null && p.pack == "Wildlife")
            {
                return view == View.World ? 0.12f : 0.25f;
            }
            bool building = p == null || p.pack == "Medieval Hexagon";
            if (view == View.World) { return building ? 1f : 0.15f; }
            return building ? 0.4330129f : 0.325f;
        }

        private void Turn(float deg)
        {
            if (selected < 0) { return; }
            Snapshot();
            // Repeat keeps yaw within [0, 360), so 350 + 15 gives 5.
            Placements[selected].yaw = Mathf.Repeat(Placements[selected].yaw + deg, 360f);
            RefreshSelection();
        }

        private void Size(float k)
        {
            if (selected < 0) { return; }
            Snapshot();
            // Each step multiplies the scale, and the result is kept between 0.01 and 50.
            Placements[selected].scale = Mathf.Clamp(Placements[selected].scale * k, 0.01f, 50f);
            RefreshSelection();
        }

        /// <summary>Up or down, so something can stand on another thing.</summary>
        private void Raise(float dir)
        {
            if (selected < 0) { return; }
            Snapshot();
            // The battlefield uses a smaller step than the world tile.
            Placements[selected].y += dir * (view == View.World ? 0.05f : 0.02f);
            RefreshSelection();
        }

        private void Duplicate()
        {
            if (selected < 0) { return; }
            Snapshot();
            // The copy becomes the new selection, so repeated Ctrl+D lays out a row.
            Placement p = Placements[selected].Copy();
            // On the battlefield the copy moves one cell to the right: HexSize × √3 ≈ 0.866, the x
            // distance between the centres of Hex(0,0) and Hex(1,0). On a world tile it moves
            // 0.25.
            float nudge = view == View.World ? 0.25f : HexSize * Sqrt3;
            p.x += nudge;
            Placements.Add(p);
            selected = Placements.Count - 1;
            RefreshSelection();
        }

        private void Remove()
        {
            if (selected < 0) { return; }
            Snapshot();
            // Removing shifts the indices after it, so the selection is cleared rather than
            // pointing at the wrong model.
            Placements.RemoveAt(selected);
            selected = -1;
            RefreshSelection();
        }

        /// <summary>Ten more of whatever is selected or placing: the quick
        /// way to fill out the small models, which travel in twos and threes.</summary>
        private void Scatter()
        {
            // The selected model takes priority over the armed one. Its current scale becomes the
            // base, varied by ±20% for each copy.
            string model = selected >= 0 ? Placements[selected].model : placing;
            if (model == null) { Say("Pick a model first, then Scatter spreads ten of it."); return; }
            Snapshot();
            float scale = selected >= 0 ? Placements[selected].scale : DefaultScale(model);
            // On a world tile things spread across most of the hex; on the
            // battlefield they stay within its field radius.
            float reach = view == View.World ? WorldHex * 0.85f : design.fieldRadius * 0.5f * Sqrt3;
            // This is rejection sampling. Points are drawn in a square and any outside the hex are
            // thrown away with n--, so exactly ten are kept.
            for (int n = 0; n < 10; n++)
            {
                Vector3 p = new Vector3(Random.Range(-reach, reach), 0f, Random.Range(-reach, reach));
                // The world view tests against a slightly larger hex than its sampling reach, and
                // the battlefield tests against reach itself.
                if (!InsideHex(p, view == View.World ? WorldHex * 0.9f : reach)) { n--; continue; }
                Placements.Add(new Placement
                {
                    model = model, x = p.x, z = p.z,
                    yaw = Random.Range(0f, 360f),
                    scale = scale * Random.Range(0.8f, 1.2f),
                });
            }
            // The whole UI is rebuilt here, not just the selection panel, because the model count
            // in the status line changes.
            RefreshUi();
        }

        /// <summary>
        /// A hex with corners on the z axis. |x| is bounded by half the width, and |z| shrinks
        /// along the slanted edges. For r = 1, (0, 0.9) is inside, while (0.8, 0.6) fails because
        /// 0.6 &gt; 1 − 0.8/√3 ≈ 0.54.
        /// </summary>
        private static bool InsideHex(Vector3 p, float r)
        {
            float ax = Mathf.Abs(p.x), az = Mathf.Abs(p.z);
            return ax <= r * Sqrt3 * 0.5f && az <= r - ax / Sqrt3;
        }

        private void Save()
        {
            // A special design is given a default name when it has none.
            if (design.special && string.IsNullOrEmpty(design.name)) { design.name = "Special"; }
            DesignStore.Save(design);
            dirty = false;
            Say("Saved \"" + design.name + "\" to " + DesignStore.Folder);
            RefreshUi();
        }

        // ----- drawing -----------------------------------------------------
        private void Update()
        {
            // The camera moves before Edit, so picking and ground rays use this frame's view. Edit
            // runs before Draw, so changes appear in the same frame.
            MoveCamera();
            Edit();
            Draw();
            ServeThumbs();
            // A sayUntil of 0 means no message is timed. Otherwise the box hides four seconds
            // after the last Say.
            if (sayUntil > 0f && Time.time > sayUntil)
            {
                sayText.text = "";
                sayBox.gameObject.SetActive(false);
                sayUntil = 0f;
            }
        }

        /// <summary>
        /// Rebuilds all per-frame draw data from the design and submits it: the ground, instanced
        /// props, the hover preview, outlines, cell paint and the selection ring.
        /// </summary>
        private void Draw()
        {
            // Only the matrix lists are emptied. The batch entries and their lists are kept and
            // reused from frame to frame.
            foreach ((Material material, Mesh mesh, int submesh, List<Matrix4x4> matrices) b in batches.Values) { b.matrices.Clear(); }
            lines.Clear();

            // The ground mesh is rebuilt only when the view or the field radius changes.
            if (groundFor != view || groundRadius != design.fieldRadius)
            {
                groundMesh = HexMesh(view == View.World
                    ? WorldHex : (design.fieldRadius + 1f) * 0.5f * 2f);
                groundFor = view;
                groundRadius = design.fieldRadius;
            }
            RenderParams rp = new RenderParams(groundMaterial) { shadowCastingMode = ShadowCastingMode.Off };
            Graphics.RenderMesh(in rp, groundMesh, 0, Matrix4x4.identity);

            List<Placement> all = Placements;
            // Every placement is added to the batches through the catalogue, so models with no
            // catalogue entry are not drawn.
            for (int i = 0; i < all.Count; i++) { Queue(all[i].model, all[i].Matrix); }

            // The ghost of the armed model follows the cursor at its snapped spot, and is hidden
            // over the UI and during a drag.
            if (placing != null && tool == Tool.Select && !Ui.OverUi(Input.mousePosition) &&
                GroundPoint(out Vector3 hover) && !dragging)
            {
                Vector3 at = Snapped(hover);
                Queue(placing, Matrix4x4.TRS(at, Quaternion.identity, Vector3.one * DefaultScale(placing)));
                lines.Ring(Lift(at), 0.12f, 0.01f, new Color(1f, 1f, 1f, 0.8f), 1f);
            }

            foreach ((Material material, Mesh mesh, int submesh, List<Matrix4x4> matrices) b in batches.Values)
            {
                // Each batch is drawn in chunks of at most 1023 instances, starting at index i of
                // its matrix list.
                for (int i = 0; i < b.matrices.Count; i += 1023)
                {
                    RenderParams p = new RenderParams(b.material) { shadowCastingMode = ShadowCastingMode.Off };
                    Graphics.RenderMeshInstanced(in p, b.mesh, b.submesh, b.matrices, Mathf.Min(1023, b.matrices.Count - i), i);
                }
            }

            if (view == View.World)
            {
                // The tile's own outline.
                for (int i = 0; i < 6; i++)
                {
                    lines.Line(LineBuilder.Corner(Lift(Vector3.zero), WorldHex, i),
                        LineBuilder.Corner(Lift(Vector3.zero), WorldHex, (i + 1) % 6),
                        0.02f, new Color(1f, 1f, 1f, 0.6f));
                }
            }
            else
            {
                HexGrid grid = new HexGrid(design.fieldRadius);
                foreach (Hex h in grid.Cells)
                {
                    Vector3 p = Lift(HexPos(h, HexSize));
                    byte flag = design.FlagAt(h.Q, h.R);
                    if (flag == TileDesign.Blocked) { lines.Fill(p, HexSize * 0.95f, new Color(0.85f, 0.10f, 0.10f, 0.75f), 0.85f); }
                    else if (flag == TileDesign.Slow) { lines.Fill(p, HexSize * 0.95f, new Color(0.2f, 0.55f, 1f, 0.7f), 0.85f); }
                    // The cell grid is drawn when the Grid toggle is on, and always while a paint
                    // tool is active, so painting can be aimed.
                    if (showGrid || tool != Tool.Select)
                    {
                        for (int i = 0; i < 6; i++)
                        {
                            lines.Line(LineBuilder.Corner(p, HexSize, i), LineBuilder.Corner(p, HexSize, (i + 1) % 6),
                                0.008f, new Color(1f, 1f, 1f, 0.18f));
                        }
                    }
                }
                // The pale fill marks the centre cell, which the hint text calls the castle.
                lines.Fill(Lift(Vector3.zero), HexSize * 0.9f, new Color(1f, 1f, 1f, 0.35f), 0.4f);
            }

            // The bounds check covers a selection left over from a list that changed size.
            if (selected >= 0 && selected < all.Count)
            {
                Placement s = all[selected];
                PropLibrary.Prop prop = catalog.Get(s.model);
                // The ring's radius follows the prop's larger horizontal extent times its scale,
                // with 0.2 for a missing prop and at least 0.05.
                float r = prop != null ? Mathf.Max(prop.bounds.extents.x, prop.bounds.extents.z) * s.scale : 0.2f;
                lines.Ring(Lift(new Vector3(s.x, 0f, s.z)), Mathf.Max(0.05f, r), 0.015f,
                    new Color(1f, 0.85f, 0.2f, 0.95f), 1f);
            }

            // Nothing is drawn without an overlay material, and the line mesh is not rebuilt on a
            // frame with no line geometry.
            if (overlayMaterial != null && lines.V.Count > 0)
            {
                lines.Build(ref lineMesh, "Editor lines");
                RenderParams op = new RenderParams(overlayMaterial) { shadowCastingMode = ShadowCastingMode.Off };
                Graphics.RenderMesh(in op, lineMesh, 0, Matrix4x4.identity);
            }
        }

        /// <summary>
        /// Raises a point to y = 0.01, so overlay lines sit just above the ground mesh at y = 0.
        /// </summary>
        private static Vector3 Lift(Vector3 p) => new Vector3(p.x, 0.01f, p.z);

        /// <summary>
        /// Adds one instance matrix per mesh of the prop to the batch for its material, mesh and
        /// submesh. Meshes without a material are skipped.
        /// </summary>
        private void Queue(string model, Matrix4x4 world)
        {
            PropLibrary.Prop prop = catalog.Get(model);
            if (prop == null) { return; }
            for (int i = 0; i < prop.meshes.Length; i++)
            {
                Material m = prop.materials != null && i < prop.materials.Length ? prop.materials[i] : null;
                if (m == null) { continue; }
                // The key combines the material id, the mesh id and the submesh, so the same mesh
                // drawn with two materials goes into separate batches.
                long key = ((long)m.GetInstanceID() << 32 ^ (uint)prop.meshes[i].GetInstanceID()) * 31 + prop.submeshes[i];
                if (!batches.TryGetValue(key, out var b))
                {
                    b = (m, prop.meshes[i], prop.submeshes[i], new List<Matrix4x4>());
                    batches[key] = b;
                }
                // Each part's local matrix is applied after the placement's world matrix, which
                // places the part inside the model.
                b.matrices.Add(world * prop.local[i]);
            }
        }

        /// <summary>
        /// A flat six-triangle fan, with a centre vertex and six corners from LineBuilder.Corner.
        /// </summary>
        private static Mesh HexMesh(float radius)
        {
            Mesh m = new Mesh { name = "Editor ground" };
            List<Vector3> verts = new List<Vector3> { Vector3.zero };
            List<int> tris = new List<int>();
            for (int i = 0; i < 6; i++) { verts.Add(LineBuilder.Corner(Vector3.zero, radius, i)); }
            for (int i = 0; i < 6; i++)
            {
                // Triangle i joins the centre to corner i and corner i + 1. The modulo closes the
                // fan from the last corner back to the first.
                tris.Add(0); tris.Add(1 + (i + 1) % 6); tris.Add(1 + i);
            }
            m.SetVertices(verts);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        // ----- the battlefield's hex grid, flat --------------------------
        private const float HexSize = 0.5f;

        /// <summary>
        /// Axial cell to ground position. With a size of 0.5, Hex(1,0) maps to (0.866, 0, 0) and
        /// Hex(0,1) maps to (0.433, 0, −0.75). Positive r goes toward −z.
        /// </summary>
        private static Vector3 HexPos(Hex h, float size)
        {
            return new Vector3(size * Sqrt3 * (h.Q + h.R * 0.5f), 0f, -size * 3f / 2f * h.R);
        }

        private static Hex PointToHex(Vector3 p, float size)
        {
            // This inverts HexPos. The point (0.433, 0, −0.75) gives r = 1 and q = 0.5 − 0.5 = 0,
            // which is Hex(0,1) again.
            float r = -p.z / (size * 1.5f);
            float q = p.x / (size * Sqrt3) - r * 0.5f;
            float s = -q - r;
            int rq = Mathf.RoundToInt(q), rr = Mathf.RoundToInt(r), rs = Mathf.RoundToInt(s);
            float dq = Mathf.Abs(rq - q), dr = Mathf.Abs(rr - r), ds = Mathf.Abs(rs - s);
            // Cube rounding. The coordinate that moved furthest when rounded is rebuilt from the
            // other two, so q + r + s stays 0 and the nearest cell is chosen.
            if (dq > dr && dq > ds) { rq = -rr - rs; } else if (dr > ds) { rr = -rq - rs; }
            return new Hex(rq, rr);
        }

        // ----- catalogue thumbnails ---------------------------------------
        private void BuildThumbCamera()
        {
            // The camera stays disabled, so it renders only when RenderThumb asks. Its culling
            // mask and target texture are the thumbnail layer and one shared texture.
            GameObject o = new GameObject("Thumbnail camera");
            thumbCam = o.AddComponent<Camera>();
            thumbCam.enabled = false;
            thumbCam.clearFlags = CameraClearFlags.SolidColor;
            thumbCam.backgroundColor = new Color(0.86f, 0.82f, 0.74f, 1f);
            thumbCam.cullingMask = 1 << ThumbLayer;
            thumbCam.orthographic = true;
            thumbRt = new RenderTexture(ThumbSize, ThumbSize, 16);
            thumbCam.targetTexture = thumbRt;
            // This hides the thumbnail layer from the main camera.
            cam.cullingMask &= ~(1 << ThumbLayer);
        }

        /// <summary>
        /// Cached thumbnails are assigned at once. Others wait in the queue for ServeThumbs.
        /// </summary>
        private void Thumb(string model, RawImage img)
        {
            if (thumbs.TryGetValue(model, out Texture2D t)) { img.texture = t; return; }
            thumbQueue.Add((model, img));
        }

        private void ServeThumbs()
        {
            // Rendering is spread over frames at up to six per frame, oldest request first, so
            // opening a full page does not stall.
            for (int n = 0; n < 6 && thumbQueue.Count > 0; n++)   // a few a frame
            {
                (string model, RawImage img) = thumbQueue[0];
                thumbQueue.RemoveAt(0);
                // An image destroyed by a catalogue rebuild since it was queued compares equal to
                // null and is skipped.
                if (img == null) { continue; }
                // Several requests for the same model render once. Later requests take the cached
                // texture.
                if (!thumbs.TryGetValue(model, out Texture2D t))
                {
                    t = RenderThumb(model);
                    thumbs[model] = t;
                }
                img.texture = t;
            }
        }

        /// <summary>
        /// Builds the prop on the thumbnail layer far below the scene, frames it with the
        /// orthographic camera, renders into the shared texture and copies the pixels into a new
        /// Texture2D that belongs to the cache.
        /// </summary>
        private Texture2D RenderThumb(string model)
        {
            PropLibrary.Prop prop = catalog.Get(model);
            Texture2D tex = new Texture2D(ThumbSize, ThumbSize, TextureFormat.RGB24, false);
            // With no catalogue entry, an unrendered texture is returned, and ServeThumbs caches
            // it like any other.
            if (prop == null) { return tex; }
            GameObject root = new GameObject("thumb");
            Vector3 where = new Vector3(0f, -1000f, 0f);
            PropLibrary.Build(prop, root.transform, ThumbLayer);
            root.transform.position = where;
            Vector3 target = where + prop.bounds.center;
            // The largest bounds dimension sets the ortho size, the camera's back-off and its far
            // plane, so props of any size fill the frame the same way.
            float size = Mathf.Max(prop.bounds.size.x, prop.bounds.size.y, prop.bounds.size.z);
            thumbCam.orthographicSize = size * 0.62f;
            Quaternion q = Quaternion.Euler(28f, -35f, 0f);
            thumbCam.transform.SetPositionAndRotation(target - q * Vector3.forward * size * 3f, q);
            thumbCam.nearClipPlane = 0.01f;
            thumbCam.farClipPlane = size * 8f;

            // A render request where the pipeline supports one, else Render().
            UnityEngine.Rendering.Universal.UniversalRenderPipeline.SingleCameraRequest request =
                new UnityEngine.Rendering.Universal.UniversalRenderPipeline.SingleCameraRequest
                {
                    destination = thumbRt,
                };
            if (UnityEngine.Rendering.RenderPipeline.SupportsRenderRequest(thumbCam, request))
            {
                UnityEngine.Rendering.RenderPipeline.SubmitRenderRequest(thumbCam, request);
            }
            else
            {
                thumbCam.Render();
            }
            // ReadPixels reads from the active render texture, so the thumbnail texture is made
            // active for the copy and the previous one is then restored.
            RenderTexture was = RenderTexture.active;
            RenderTexture.active = thumbRt;
            tex.ReadPixels(new Rect(0, 0, ThumbSize, ThumbSize), 0, 0);
            tex.Apply();
            RenderTexture.active = was;
            // DestroyImmediate is used because another thumbnail may render at the same spot later
            // in this frame, and a deferred Destroy would leave this model in that picture.
            DestroyImmediate(root);
            return tex;
        }

        // ----- interface ---------------------------------------------------
        private void BuildUi()
        {
            // Creates the canvas and the fixed panels once: the top bar, the catalogue on the
            // left, the design panel on the right and the hidden message box. Their contents are
            // filled by RefreshUi.
            Canvas canvas = Ui.Canvas("Editor UI", 10);
            RectTransform root = (RectTransform)canvas.transform;

            top = Ed.Panel(root, Ed.Paper, "Top bar").rectTransform;
            Ui.At(top, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(12f, -10f), new Vector2(0f, 82f));
            Ui.FitContent(top, width: true, height: false);
            Ui.HStack(top, 8f, 0, TextAnchor.MiddleLeft).padding = new RectOffset(12, 12, 10, 10);

            left = Ed.Panel(root, Ed.Paper, "Catalogue").rectTransform;
            Ui.At(left, new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(12f, 12f), new Vector2(500f, 960f));
            Ui.VStack(left, 8f, 14, TextAnchor.UpperLeft);

            right = Ed.Panel(root, Ed.Paper, "Design").rectTransform;
            Ui.At(right, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-12f, 12f), new Vector2(560f, 960f));
            Ui.VStack(right, 4f, 14, TextAnchor.UpperLeft);

            sayBox = Ed.Panel(root, new Color(0.15f, 0.11f, 0.09f, 0.88f), "Say", false).rectTransform;
            Ui.At(sayBox, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 24f), new Vector2(820f, 64f));
            sayText = Ed.Label(sayBox, "", 26f, Color.white, TextAlignmentOptions.Center, true);
            Ui.Fill(sayText.rectTransform, 8f);
            sayBox.gameObject.SetActive(false);

            RefreshUi();
        }

        private void Say(string text)
        {
            // Messages before BuildUi has run are dropped.
            if (sayText == null) { return; }
            sayText.text = text;
            sayBox.gameObject.SetActive(!string.IsNullOrEmpty(text));
            // Each message restarts the four-second timer that Update checks.
            sayUntil = Time.time + 4f;
        }

        /// <summary>
        /// Destroys the panel's children except those named Border, which belong to the panel
        /// itself, not to its contents.
        /// </summary>
        private void Clear(RectTransform rt)
        {
            foreach (Transform t in rt)
            {
                if (t.name != "Border") { Destroy(t.gameObject); }
            }
        }

        private void RefreshUi()
        {
            // The UI is not built yet, so nothing is rebuilt. Start relies on this when Open runs
            // before BuildUi.
            if (top == null) { return; }
            BuildDefenders();
            BuildTop();
            BuildCatalogue();
            BuildDesignPanel();
        }

        /// <summary>New selection: only the design panel needs rebuilding.</summary>
        private void RefreshSelection()
        {
            BuildDesignPanel();
        }

        /// <summary>
        /// A thin vertical divider between groups of buttons in the top bar.
        /// </summary>
        private void Gap(Transform parent)
        {
            Ui.Size(Gui.Block(parent, Ed.Line, "Gap"), 3f, 40f);
        }

        private void BuildTop()
        {
            Clear(top);
            // The current tab's click does nothing. The other two set which gallery page opens and
            // then leave for the Gallery scene.
            Ed.Tab(top, "Tiles", true, () => { }, 60f);
            Ed.Tab(top, "Animations", false, () =>
            {
                Observe.Leave();
                GalleryView.OpenOn = "Animations";
                SceneManager.LoadScene("Gallery");
            }, 60f);
            Ed.Tab(top, "Looks", false, () =>
            {
                Observe.Leave();
                GalleryView.OpenOn = "Looks";
                SceneManager.LoadScene("Gallery");
            }, 60f);
            Gap(top);
            Ed.Button(top, "<", ButtonStyle.Secondary, () => Step(-1), 60f, 46f);
            // The title gets a star while there are unsaved changes. The name field's listener
            // updates it directly while typing.
            titleText = Ed.Label(top, design.name + (dirty ? " *" : ""), 28f, Ed.Ink, TextAlignmentOptions.Center, true);
            titleText.enableAutoSizing = true;
            titleText.fontSizeMin = 18f;
            titleText.fontSizeMax = 28f;
            Ui.Size(titleText, 260f, 60f);
            Ed.Button(top, ">", ButtonStyle.Secondary, () => Step(1), 60f, 46f);
            Ed.Button(top, "New", ButtonStyle.Secondary, () =>
            {
                Open(NewDesign());
                Say("A new design: set its land and level on the right, then Save.");
            }, 60f);
            Ed.Button(top, "Copy", ButtonStyle.Secondary, () =>
            {
                TileDesign copy = design.Copy();
                copy.name = design.name + " copy";
                Open(copy);
                Say("A copy: change it and Save to keep it as a new design.");
            }, 60f);
            Ed.Button(top, dirty ? "Save *" : "Save", ButtonStyle.Gold, Save, 60f);
            Gap(top);
            // A design never saved may have no id, which is passed on as it is.
            Ed.Button(top, "Battle test", ButtonStyle.Go, () => { Observe.Leave(); BattleTest.Start(design?.id); }, 60f);
            Ed.Button(top, "Observe", ButtonStyle.Go, ToggleObserve, 60f);
            Gap(top);
            Ed.Button(top, "World map", ButtonStyle.Round, () => { Observe.Leave(); SceneManager.LoadScene("World"); }, 60f);
        }

        /// <summary>
        /// Switching views clears the selection and the armed model, because they refer to the
        /// other placement list.
        /// </summary>
        private void SetView(View v)
        {
            if (view == v) { return; }
            view = v;
            selected = -1;
            placing = null;
            // The world view has no cells to paint, so the tool returns to Select.
            if (view == View.World) { tool = Tool.Select; }
            FrameCamera();
            RefreshUi();
        }

        /// <summary>
        /// Steps through the stored designs in store order, wrapping at both ends.
        /// </summary>
        private void Step(int dir)
        {
            List<TileDesign> all = DesignStore.All();
            if (all.Count == 0) { return; }
            int at = all.FindIndex(d => d.id == design.id);
            // A design not found in the store, such as a new one or a copy, jumps to index 0.
            // Otherwise, with three designs, index 0 stepping by −1 goes to (0 − 1 + 3) % 3 = 2.
            at = at < 0 ? 0 : (at + dir + all.Count) % all.Count;
            Open(all[at]);
        }

        /// <summary>
        /// Distinct pack names in catalogue order. Props with no pack are left out.
        /// </summary>
        private List<string> Packs()
        {
            List<string> packs = new List<string>();
            foreach (PropLibrary.Prop p in catalog.props)
            {
                if (p.pack != null && !packs.Contains(p.pack)) { packs.Add(p.pack); }
            }
            return packs;
        }

        /// <summary>The models shown: a search looks across every pack, which is
        /// how a model is found without knowing which set it came from.</summary>
        private List<PropLibrary.Prop> Matching()
        {
            // With no search field yet, the text counts as empty and the grid shows the current
            // pack.
            string text = search != null ? search.text.Trim().ToLowerInvariant() : "";
            List<PropLibrary.Prop> list = new List<PropLibrary.Prop>();
            foreach (PropLibrary.Prop p in catalog.props)
            {
                // An empty search filters by pack. Any text drops the pack filter and matches
                // names case-insensitively as substrings.
                if (text.Length == 0 && p.pack != pack) { continue; }
                if (text.Length > 0 && !p.name.ToLowerInvariant().Contains(text)) { continue; }
                list.Add(p);
            }
            return list;
        }

        /// <summary>
        /// Rebuilds the whole catalogue panel, carrying the search text over to the new field.
        /// </summary>
        private void BuildCatalogue()
        {
            Clear(left);
            Ui.Size(Ed.Heading(left, "Models", 32f), height: 42f);

            List<string> packs = Packs();
            Ed.Stepper(Ed.Row(left, "Pack", 60f, 70f), pack, () =>
            {
                // The pack stepper wraps both ways and starts from page 0 again.
                pack = packs[(packs.IndexOf(pack) - 1 + packs.Count) % packs.Count];
                page = 0;
                BuildCatalogue();
            }, () =>
            {
                pack = packs[(packs.IndexOf(pack) + 1) % packs.Count];
                page = 0;
                BuildCatalogue();
            }, 250f);

            // The old field is destroyed by Clear, so its text is read here and passed into the
            // new one.
            string before = search != null ? search.text : "";
            search = Gui.Field(left, "Search every pack...", before);
            // Typing rebuilds only the grid, which leaves the search field itself in place while
            // the user types.
            search.onValueChanged.AddListener(_ => { page = 0; BuildCatalogueGrid(); });

            grid = Ui.Rect(left, "Grid");
            GridLayoutGroup cells = grid.gameObject.AddComponent<GridLayoutGroup>();
            cells.cellSize = new Vector2(105f, 124f);
            cells.spacing = new Vector2(6f, 6f);
            Ui.Size(grid, height: 524f);

            RectTransform pager = Ui.Rect(left, "Pager");
            Ui.HStack(pager, 6f, 0, TextAnchor.MiddleCenter);
            Ui.Size(pager, height: 60f);
            Ed.Button(pager, "< Page", ButtonStyle.Secondary, () => { page = Mathf.Max(0, page - 1); BuildCatalogueGrid(); });
            pageText = Ed.Label(pager, "", 24f, Ed.Soft, TextAlignmentOptions.Center, false);
            Ui.Size(pageText, 110f, 60f);
            Ed.Button(pager, "Page >", ButtonStyle.Secondary, () => { page += 1; BuildCatalogueGrid(); });

            BuildCatalogueGrid();
        }

        /// <summary>
        /// Shows one page of matches. Thumbnails requested for the old cells are dropped together
        /// with those cells.
        /// </summary>
        private void BuildCatalogueGrid()
        {
            Clear(grid);
            thumbQueue.Clear();
            List<PropLibrary.Prop> props = Matching();
            // The page count is rounded up with a minimum of 1. For example, 35 matches give (35 +
            // 15) / 16 = 3 pages, and "Page >" past the end is clamped back to the last page.
            int pages = Mathf.Max(1, (props.Count + PerPage - 1) / PerPage);
            page = Mathf.Clamp(page, 0, pages - 1);
            pageText.text = (page + 1) + " / " + pages;

            // Page p shows matches p × 16 up to, but not including, the smaller of the match count
            // and (p + 1) × 16. For 35 matches, page 2 shows 32 to 34.
            for (int i = page * PerPage; i < Mathf.Min(props.Count, (page + 1) * PerPage); i++)
            {
                PropLibrary.Prop prop = props[i];
                bool chosen = placing == prop.name;
                Image cell = Ed.Panel(grid, chosen ? Ed.Accent : Ed.PaperDeep, "Model");
                UiButton button = cell.gameObject.AddComponent<UiButton>();
                button.Background = cell;
                string id = prop.name;
                button.OnClick = () =>
                {
                    // Clicking the armed model again disarms it. Choosing a model also returns to
                    // the Select tool and clears the selection, so the next ground click places
                    // it.
                    placing = placing == id ? null : id;
                    tool = Tool.Select;
                    selected = -1;
                    if (placing != null) { Say("Click the ground to place " + Short(id) + ". Esc stops."); }
                    BuildCatalogueGrid();
                    BuildDesignPanel();
                };
                RawImage thumb = Ui.At(Ui.Rect(cell.rectTransform, "Thumb"), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0f, -4f), new Vector2(ThumbSize - 8, ThumbSize - 8)).gameObject.AddComponent<RawImage>();
                thumb.raycastTarget = false;
                Thumb(prop.name, thumb);
                TextMeshProUGUI label = Ed.Label(cell.rectTransform, Short(prop.name), 16f, chosen ? Color.white : Ed.Ink,
                    TextAlignmentOptions.Bottom, false);
                Ui.At(label.rectTransform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 2f), new Vector2(105f - 4f, 34f));
                label.enableAutoSizing = true;
                label.fontSizeMin = 12f;
                label.fontSizeMax = 16f;
            }
        }

        /// <summary>
        /// Display form of a model id: the part after the last slash with underscores turned into
        /// spaces, so "a/b_c" becomes "b c".
        /// </summary>
        private static string Short(string id)
        {
            int slash = id.LastIndexOf('/');
            return (slash >= 0 ? id.Substring(slash + 1) : id).Replace('_', ' ');
        }

        /// <summary>
        /// Rebuilds the right panel from the current view, design and selection. The field size and
        /// paint tools appear only on the battlefield.
        /// </summary>
        private void BuildDesignPanel()
        {
            if (right == null) { return; }
            Clear(right);
            Ui.Size(Ed.Heading(right, "Design", 32f), height: 40f);

            RectTransform views = Ed.Row(right, "View", 60f, 130f);
            Ed.Tab(views, "World tile", view == View.World, () => SetView(View.World));
            Ed.Tab(views, "Battlefield", view == View.Field, () => SetView(View.Field));

            nameField = Gui.Field(right, "Name", design.name);
            // The name is written into the design on every keystroke, and only the title label is
            // updated, not the whole panel.
            nameField.onValueChanged.AddListener(_ =>
            {
                design.name = nameField.text;
                dirty = true;
                if (titleText != null) { titleText.text = design.name + " *"; }
            });

            // Exact controls: each click steps to the next value.
            Row("Land", Land.Name(design.land) + (design.land == Land.Pass ? " (pass)" : ""), () =>
            {
                // Each click moves to the next land in the Lands array, wrapping to the first.
                int at = System.Array.IndexOf(Lands, design.land);
                design.land = Lands[(at + 1) % Lands.Length];
                dirty = true;
                BuildDesignPanel();
            });
            Row("Level", design.level == TileDesign.AnyLevel ? "Any" : "Lv." + design.level, () =>
            {
                // The level counts up from 1 to 5, and after 5 it becomes TileDesign.AnyLevel.
                design.level = design.level >= 5 ? TileDesign.AnyLevel : design.level + 1;
                dirty = true;
                BuildDesignPanel();
            });
            Row("Kind", design.special ? "Special (by hand)" : "Variant (per cell)", () =>
            {
                design.special = !design.special;
                dirty = true;
                BuildDesignPanel();
            });
            if (!design.special)
            {
                Row("Weight", "x" + design.weight, () =>
                {
                    // Variant weight cycles from 1 to 5 and back to 1. The row is hidden for
                    // special designs.
                    design.weight = design.weight >= 5 ? 1 : design.weight + 1;
                    dirty = true;
                    BuildDesignPanel();
                });
            }

            // The row shows the total number of monsters across all defender entries, or says the
            // land's own garrison is used when that total is 0.
            int monsters = 0;
            foreach (Defender d in design.defenders) { monsters += d.count; }
            Row("Defenders", monsters > 0
                ? monsters + " monsters" : "the land's own", () =>
                {
                    showDefenders = !showDefenders;
                    BuildDefenders();
                });

            if (view == View.Field)
            {
                Row("Field size", "radius " + design.fieldRadius, () =>
                {
                    // The radius steps by 2 and wraps after 16 back to 6, so from 6 it runs 6, 8,
                    // 10, 12, 14, 16, 6. The camera is reframed because the battlefield distance
                    // depends on the radius.
                    design.fieldRadius = design.fieldRadius >= 16 ? 6 : design.fieldRadius + 2;
                    dirty = true;
                    FrameCamera();
                    BuildDesignPanel();
                });
                Ui.Size(Ed.Heading(right, "Paint", 28f), height: 36f);
                RectTransform tools = Ui.Rect(right, "Tools");
                Ui.HStack(tools, 6f, 0, TextAnchor.MiddleLeft);
                Ui.Size(tools, height: 60f);
                ToolButton(tools, "Place", Tool.Select);
                ToolButton(tools, "Blocked", Tool.Blocked);
                ToolButton(tools, "Slow", Tool.Slow);
                ToolButton(tools, "Clear", Tool.Clear);
            }

            // The selected line shows the model's short name with its turn, size and height, or
            // says which model is armed, or gives a prompt.
            Ui.Size(Ed.Heading(right, selected >= 0 ? "Selected" : "Nothing selected", 28f), height: 36f);
            selText = Ed.Label(right, selected >= 0
                    ? Short(Placements[selected].model) + "\n<size=20>turn " + Placements[selected].yaw.ToString("F0") +
                      "°  size " + Placements[selected].scale.ToString("F2") + "  height " + Placements[selected].y.ToString("F2") + "</size>"
                    : placing != null ? "Placing " + Short(placing) : "Click a model on the ground, or pick one on the left.",
                22f, Ed.Soft, TextAlignmentOptions.TopLeft);
            Ui.Size(selText, height: 60f);

            RectTransform turn = Ui.Rect(right, "Turn");
            Ui.HStack(turn, 6f, 0, TextAnchor.MiddleLeft);
            Ui.Size(turn, height: 60f);
            Small(turn, "Turn <", () => Turn(-15f));
            Small(turn, "Turn >", () => Turn(15f));
            Small(turn, "Smaller", () => Size(1f / 1.1f));
            Small(turn, "Bigger", () => Size(1.1f));

            RectTransform edit = Ui.Rect(right, "Edit");
            Ui.HStack(edit, 6f, 0, TextAnchor.MiddleLeft);
            Ui.Size(edit, height: 60f);
            Small(edit, "Up", () => Raise(1f));
            Small(edit, "Down", () => Raise(-1f));
            Small(edit, "Copy", Duplicate);
            Ed.Button(edit, "Delete", ButtonStyle.Danger, Remove, 60f);

            RectTransform more = Ui.Rect(right, "More");
            Ui.HStack(more, 6f, 0, TextAnchor.MiddleLeft);
            Ui.Size(more, height: 60f);
            Small(more, "Scatter 10", Scatter);
            Ed.Tab(more, "Snap", snap, () => { snap = !snap; BuildDesignPanel(); }, 60f);
            if (view == View.Field)
            {
                Ed.Tab(more, "Grid", showGrid, () => { showGrid = !showGrid; BuildDesignPanel(); }, 60f);
            }
            Small(more, "Undo", Undo);

            hintText = Ed.Label(right,
                view == View.World
                    ? "<b>World tile</b>: what one hex of this kind shows on the world map. The white outline is the hex."
                    : "<b>Battlefield</b>: the plot a battle here opens on. Paint <color=#D02020>Blocked</color> (soldiers walk round) and <color=#3080F0>Slow</color> (twice as slow) cells; the pale centre cell is the castle.",
                18f, Ed.Soft);
            Ui.Size(hintText, height: 70f);
            // The status line counts models in the current view and stored designs, and lists the
            // keyboard shortcuts that Edit handles.
            Ui.Size(Ed.Label(right, Placements.Count + " models · " + DesignStore.All().Count +
                                     " designs  ·  Q/E turn · -/= size · PgUp/PgDn height · Ctrl+D copy · Del · Ctrl+Z undo · Ctrl+S save",
                15f, Ed.Soft), height: 44f);
        }

        /// <summary>The monsters that hold a plot of this design, in a panel
        /// of their own beside the design panel.</summary>
        private void BuildDefenders()
        {
            // The panel is rebuilt from scratch on every change. With showDefenders off, or before
            // the UI exists, it is only removed.
            if (defendersPanel != null) { Destroy(defendersPanel.gameObject); }
            defendersPanel = null;
            if (!showDefenders || right == null) { return; }

            Image panel = Ed.Panel(right.parent, Ed.Paper, "Defenders");
            defendersPanel = panel.rectTransform;
            // The panel sits to the left of the design panel: 12 for its margin, 560 for its width
            // and 12 for a gap, which gives −584.
            Ui.At(defendersPanel, new Vector2(1f, 0f), new Vector2(1f, 0f),
                new Vector2(-584f, 12f), new Vector2(780f, 0f));
            Ui.VStack(defendersPanel, 6f, 14, TextAnchor.UpperLeft);
            Ui.FitContent(defendersPanel);

            Ui.Size(Ed.Heading(defendersPanel, "Defenders", 32f), height: 40f);
            Ui.Size(Ed.Label(defendersPanel,
                "Monsters that hold a plot of this design (twice their hp, as every garrison). None: the land's own garrison.",
                20f, Ed.Soft), height: 54f);

            // Every monster, by name.
            List<string> names = new List<string>();
            foreach (PawnDef d in Monsters.All) { names.Add(d.Name); }

            for (int i = 0; i < design.defenders.Count; i++)
            {
                Defender d = design.defenders[i];
                RectTransform row = Ui.Rect(defendersPanel, "Defender");
                Ui.HStack(row, 5f, 0, TextAnchor.MiddleLeft);
                Ui.Size(row, height: 60f);

                // A monster name missing from the list is shown as itself, but the stepper counts
                // from index 0.
                int at = Mathf.Max(0, names.IndexOf(d.monster));
                Ed.Stepper(row, d.monster.Replace('_', ' '), () =>
                {
                    Snapshot();
                    // Each change takes a snapshot first, so defender edits can be undone like
                    // model edits.
                    d.monster = names[(at - 1 + names.Count) % names.Count];
                    BuildDefenders();
                    BuildDesignPanel();
                }, () =>
                {
                    Snapshot();
                    d.monster = names[(at + 1) % names.Count];
                    BuildDefenders();
                    BuildDesignPanel();
                }, 190f);

                Ed.Button(row, "Lv " + d.level, ButtonStyle.Secondary, () =>
                {
                    Snapshot();
                    // The level cycles from 1 to 5 and wraps, so 3 becomes 4 and 5 becomes 1.
                    d.level = d.level % 5 + 1;
                    BuildDefenders();
                }, 60f, 70f);
                Ed.Button(row, "-", ButtonStyle.Secondary, () =>
                {
                    Snapshot();
                    // The count stays between 1 and 60. An entry is removed only with the x
                    // button.
                    d.count = Mathf.Max(1, d.count - 1);
                    BuildDefenders();
                    BuildDesignPanel();
                }, 60f, 44f);
                Ui.Size(Ed.Label(row, "x" + d.count, 22f, Ed.Ink, TextAlignmentOptions.Center, true), 50f, 60f);
                Ed.Button(row, "+", ButtonStyle.Secondary, () =>
                {
                    Snapshot();
                    d.count = Mathf.Min(60, d.count + 1);
                    BuildDefenders();
                    BuildDesignPanel();
                }, 60f, 44f);
                // The index is copied so each row's delete button removes its own entry, not
                // whatever the loop variable holds later.
                int index = i;
                Ed.Button(row, "x", ButtonStyle.Danger, () =>
                {
                    Snapshot();
                    design.defenders.RemoveAt(index);
                    BuildDefenders();
                    BuildDesignPanel();
                }, 60f, 44f);
            }

            RectTransform buttons = Ui.Rect(defendersPanel, "Buttons");
            Ui.HStack(buttons, 8f, 0, TextAnchor.MiddleLeft);
            Ui.Size(buttons, height: 60f);
            Ed.Button(buttons, "Add monster", ButtonStyle.Primary, () =>
            {
                Snapshot();
                design.defenders.Add(new Defender());
                BuildDefenders();
                BuildDesignPanel();
            }, 60f);
            Ed.Button(buttons, "Close", ButtonStyle.Secondary, () =>
            {
                showDefenders = false;
                BuildDefenders();
            }, 60f);
        }

        /// <summary>
        /// A labelled row in the design panel whose value is a button. Clicking it runs the action,
        /// which usually steps the value and rebuilds the panel.
        /// </summary>
        private void Row(string label, string value, System.Action click)
        {
            RectTransform row = Ed.Row(right, label, 60f, 130f);
            Ed.Button(row, value, ButtonStyle.Secondary, click, 60f, 380f);
        }

        /// <summary>
        /// Choosing a tool disarms any model and clears the selection. The catalogue grid is
        /// rebuilt to drop the highlight on the model that was armed.
        /// </summary>
        private void ToolButton(Transform parent, string label, Tool t)
        {
            Ed.Tab(parent, label, tool == t, () =>
            {
                tool = t;
                placing = null;
                selected = -1;
                if (t != Tool.Select) { Say("Click or drag over the cells to paint " + label + "."); }
                BuildDesignPanel();
                BuildCatalogueGrid();
            });
        }

        private void Small(Transform parent, string label, System.Action click)
        {
            Ed.Button(parent, label, ButtonStyle.Secondary, click);
        }

        private void ToggleObserve()
        {
            // A second call closes the open panel. The next call builds it again from the current
            // state.
            if (observePanel != null) { Destroy(observePanel.gameObject); observePanel = null; return; }

            observePanel = Ed.Panel(top.parent, Ed.Paper, "Observe").rectTransform;
            Ui.At(observePanel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1180f, 0f));
            Ui.VStack(observePanel, 8f, 22, TextAnchor.UpperLeft);
            Ui.FitContent(observePanel);

            Ui.Size(Ed.Label(observePanel, "Observe and test", 36f, Ed.Ink, TextAlignmentOptions.TopLeft, true),
                height: 46f);
            Ui.Size(Ed.Label(observePanel,
                "See what changed lately, each on its own: a battle in the weather you pick, or a scene in an offline world.",
                22f, Ed.Soft, TextAlignmentOptions.TopLeft, false), height: 36f);

            Ui.Size(Ed.Heading(observePanel, "Weather in the battles", 28f), height: 36f);
            RectTransform weather = Ui.Rect(observePanel, "Weather");
            Ui.HStack(weather, 6f, 0, TextAnchor.MiddleLeft);
            Ui.Size(weather, height: 60f);
            foreach (WeatherLevel lv in new[] { WeatherLevel.None, WeatherLevel.Cloudy, WeatherLevel.LightRain,
                                                WeatherLevel.Raining, WeatherLevel.HeavyRain, WeatherLevel.Storm })
            {
                // Picking a weather closes the panel and reopens it, so the tabs are rebuilt with
                // the new one highlighted.
                Ed.Tab(weather, lv == WeatherLevel.None ? "Clear" : World.LevelName(lv), Observe.Weather == lv, () =>
                {
                    Observe.Weather = lv;
                    ToggleObserve();
                    ToggleObserve();   // bring it back open with the new weather shown
                });
            }

            Ui.Size(Ed.Heading(observePanel, "Battles", 28f), height: 36f);
            RectTransform battles = Grid("Battles");
            foreach ((string name, string label) in Observe.Battles)
            {
                string id = name;
                Ed.Button(battles, label, ButtonStyle.Secondary, () => Observe.StartBattle(id), 60f, 560f);
            }
            Ed.Button(battles, "This design's battlefield", ButtonStyle.Go, () =>
            {
                // Testing hands this design to the Battle scene. The same static is read by Start
                // here.
                Testing = design;
                SceneManager.LoadScene("Battle");
            }, 60f, 560f);

            Ui.Size(Ed.Heading(observePanel, "On the world map (an offline world)", 28f), height: 36f);
            RectTransform worlds = Grid("Worlds");
            foreach ((string name, string label) in Observe.Worlds)
            {
                string id = name;
                Ed.Button(worlds, label, ButtonStyle.Secondary, () => Observe.StartWorld(id), 60f, 560f);
            }

            RectTransform exit = Ui.Rect(observePanel, "Close");
            Ui.HStack(exit, 0f, 0, TextAnchor.MiddleRight);
            Ui.Size(exit, height: 68f);
            Ed.Button(exit, "Close", ButtonStyle.Primary, ToggleObserve, 60f, 200f);
        }

        /// <summary>
        /// Needs observePanel to be set already. It makes a two-column-wide grid of buttons that
        /// grows to fit its rows.
        /// </summary>
        private RectTransform Grid(string name)
        {
            RectTransform r = Ui.Rect(observePanel, name);
            r.gameObject.AddComponent<GridLayoutGroup>().cellSize = new Vector2(560f, 60f);
            r.GetComponent<GridLayoutGroup>().spacing = new Vector2(12f, 8f);
            Ui.FitContent(r, width: false, height: true);
            return r;
        }

        // ----- screenshot run from the command line -----------------------
        private System.Collections.IEnumerator AutoShot()
        {
            // The pause gives the scene and the first thumbnails time to appear before the first
            // capture.
            yield return new WaitForSeconds(1.5f);
            Shoot("editor-world-tile");

            // Search the catalogue, then show the battlefield view.
            yield return null;
            string[] args = System.Environment.GetCommandLineArgs();
            int at = System.Array.IndexOf(args, "-search");
            // Setting the text runs the search field's listener, which rebuilds the grid. Without
            // a -search argument, a fixed default query is used.
            search.text = at >= 0 && at + 1 < args.Length ? args[at + 1] : "Grass_1";
            yield return new WaitForSeconds(1f);
            Shoot("editor-catalogue");

            yield return null;
            // This switches the view directly instead of through SetView, so the tool and
            // selection are left as they are, and then reframes the camera and rebuilds the UI for
            // the battlefield.
            view = View.Field;
            FrameCamera();
            RefreshUi();
            yield return new WaitForSeconds(1f);
            Shoot("editor-battlefield");
            yield return null;
            // One more frame passes before quitting, so the last capture can be written.
            Application.Quit();
        }

        /// <summary>
        /// Saves a screenshot named shot-&lt;name&gt;.png and logs the same name.
        /// </summary>
        private static void Shoot(string name)
        {
            ScreenCapture.CaptureScreenshot("shot-" + name + ".png");
            Debug.Log("[Ixtera] autoshot shot-" + name + ".png");
        }
    }
}
