using Ixtera.Sim;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ixtera.View
{
    ///<summary>A small lit island shown behind a game mode's card: the models of that mode, drawn by a camera of their own, into a render texture the card's image shows. Drag it (or wait) for it to turn.</summary>
    public sealed class ModeStage : MonoBehaviour, IDragHandler, IBeginDragHandler
    {
        /// <summary>
        /// Every island piece goes on this layer so the stage camera, whose culling mask is this
        /// layer alone, draws the pieces and nothing else.
        /// </summary>
        const int Layer = 29;
        /// <summary>
        /// Hex spacing factor used by Hex below; with it a step of one in q moves about 2 units
        /// along x.
        /// </summary>
        const float Corner = 1.1547f;
        static int slots;

        GameObject island;
        float yaw = 20f, lastDrag = -10f;
        Camera cam;
        RenderTexture rt;
        static Material lit;

        ///<summary>Build a stage for an image: place the model pieces, aim another camera at them, and paint the picture into the texture that feeds the image. Returns null (and hides the image) when the model library or its material is missing.</summary>
        public static ModeStage Make(RawImage img, byte mode)
        {
            Vector3 Hex(int q, int r) { return new Vector3(Mathf.Sqrt(3f) * Corner * (q + r * 0.5f), 0f, -1.7320501f * r); }
            var view = FindFirstObjectByType<WorldView>();
            var props = view != null ? view.props : null;
            var mat = Lit(view != null ? view.propMaterial : null);
            if (props == null || mat == null) { img.enabled = false; return null; }
            var stage = img.gameObject.AddComponent<ModeStage>();
            // Each stage gets its own spot far below the play area, 80 units apart, so islands
            // never appear in each other's cameras; the seventh stage reuses the first spot (slot
            // 6 maps to x = 0).
            Vector3 pos = new Vector3(80f * (slots++ % 6), -900f, -400f);
            stage.island = new GameObject("Mode island");
            stage.island.transform.position = pos;
            var cache = new Dictionary<string, PropLibrary.Prop>();
            void Put(string model, Vector3 p, float yaw, float size)
            {
                // The lookup result is cached per model, including a null for a missing model, so
                // repeated pieces such as hex tiles query the library only once.
                if (!cache.TryGetValue(model, out var prop)) cache[model] = prop = props.Get(model);
                if (prop == null) return;
                Matrix4x4 srt = Matrix4x4.TRS(p, Quaternion.Euler(0f, yaw, 0f), Vector3.one * size);
                // A mesh repeated within one prop is placed once; later copies are skipped even if
                // their local matrix differs.
                var shared = new HashSet<Mesh>();
                for (int i = 0; i < prop.meshes.Length; i++)
                {
                    Mesh m = prop.meshes[i];
                    if (m == null || !shared.Add(m)) continue;
                    // The piece's own placement is applied after the prop's part matrix, so each
                    // part keeps its offset within the model before being moved, turned and
                    // scaled.
                    Matrix4x4 placement = srt * prop.local[i];
                    var part = new GameObject(model, typeof(MeshFilter), typeof(MeshRenderer)); part.layer = Layer;
                    var t = part.transform; t.SetParent(stage.island.transform, false);
                    // Position, rotation and scale are read back out of the combined matrix
                    // because a Transform cannot take a matrix directly.
                    t.localPosition = placement.GetColumn(3); t.localRotation = placement.rotation; t.localScale = placement.lossyScale;
                    part.GetComponent<MeshFilter>().sharedMesh = m;
                    var mats = new Material[m.subMeshCount];
                    for (int j = 0; j < mats.Length; j++) mats[j] = mat;
                    var r = part.GetComponent<MeshRenderer>();
                    // Every submesh gets the same shared material, and no shadows are cast since
                    // the island has no ground outside itself.
                    r.sharedMaterials = mats; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            }
            for (int q = -3; q <= 3; q++)
                for (int r = -3; r <= 3; r++)
                {
                    // Cube-coordinate distance from the centre, for example q = 2, r = -3 gives
                    // max(2, 3, 1) = 3, so the tiles form a hexagon of radius 3: grass out to ring
                    // 2 and a ring of water at 3.
                    int len = Mathf.Max(Mathf.Abs(q), Mathf.Abs(r), Mathf.Abs(-q - r));
                    if (len > 3) continue;
                    Put(len <= 2 ? "hex_grass" : "hex_water", Hex(q, r), 0f, 1f);
                }
            foreach (var piece in Pieces(mode))
                Put(piece.Model, Hex(piece.Q, piece.R) + new Vector3(piece.Dx, 0f, piece.Dz), piece.Yaw, piece.Size);

            // The render texture, sized to the image (520 high, four times antialiased for the small card).
            Vector2 size = img.rectTransform.rect.size;
            // A zero-height rect, for example before layout has run, falls back to a 3:2 texture
            // instead of dividing by zero.
            float aspect = size.y > 1f ? size.x / size.y : 1.5f;
            // Height is fixed at 520 pixels and width follows the aspect, for example a 1.5 aspect
            // gives 780 by 520.
            stage.rt = new RenderTexture(Mathf.RoundToInt(520f * aspect), Mathf.RoundToInt(520f), 16) { antiAliasing = 4 };
            img.texture = stage.rt;

            // The camera draws only the island, into the texture; it never sees the overlay.
            var go = new GameObject("Mode island camera", typeof(Camera));
            stage.cam = go.GetComponent<Camera>();
            stage.cam.cullingMask = 1 << Layer;
            // Clearing to fully transparent black lets the card behind the image show around the
            // island.
            stage.cam.clearFlags = CameraClearFlags.SolidColor; stage.cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            // Above and to one side of the island's centre, looking down at it.
            stage.cam.fieldOfView = 30f; stage.cam.nearClipPlane = 0.1f; stage.cam.farClipPlane = 80f;
            // A low depth makes this camera render before the main cameras.
            stage.cam.targetTexture = stage.rt; stage.cam.depth = -6f;
            Vector3 aim = pos + Vector3.up * 0.6f;
            // The camera sits 9.5 up and 14.5 back from a point 0.6 above the island and looks
            // straight along the opposite offset, so the island stays centred.
            go.transform.SetPositionAndRotation(aim + new Vector3(0f, 9.5f, 14.5f), Quaternion.LookRotation(new Vector3(0f, -9.5f, -14.5f)));
            return stage;
        }

        ///<summary>A lit copy of a hero's material carrying the world's building texture, made once and shared by every stage; the world's own material when no hero material is found.</summary>
        static Material Lit(Material world)
        {
            // Once the shared copy exists it is returned for every later stage; without a world
            // material nothing is built and null is passed through.
            if (lit != null || world == null)
            {
                return lit != null ? lit : world;
            }
            var assets = StoryAssets.Load();
            Renderer found = assets != null && assets.heroPrefabs != null && assets.heroPrefabs.Length > 0 && assets.heroPrefabs[0] != null ? assets.heroPrefabs[0].GetComponentInChildren<Renderer>(true) : null;
            if (found == null || found.sharedMaterial == null)
            {
                return world;
            }
            // The copy is made only once and kept in a static, so every stage shares it and it
            // outlives any single stage.
            lit = new Material(found.sharedMaterial) { name = "Lobby island" };
            lit.SetTexture("_BaseMap", world.GetTexture("_BaseMap"));
            return lit;
        }

        struct Piece { public string Model; public int Q, R; public float Yaw, Size, Dx, Dz; public Piece(string model, int q, int r, float yaw = 0f, float size = 1f, float dx = 0f, float dz = 0f) { Model = model; Q = q; R = r; Yaw = yaw; Size = size; Dx = dx; Dz = dz; } }

        ///<summary>The mode's signature pieces. Pieces whose model is missing are skipped when placed.</summary>
        static IEnumerable<Piece> Pieces(byte mode)
        {
            if (mode == MatchModes.Normal) return new[] { // Story Mode: a village that has grown into a capital.
                new Piece("building_castle_blue", 0, 0, 30f, 1.1f),
                new Piece("building_home_A_blue", 1, -1), new Piece("building_home_B_blue", -1, 1, 60f),
                new Piece("building_windmill_blue", 2, -1), new Piece("building_lumbermill_blue", -2, 1, 120f),
                new Piece("building_market_blue", 1, 1, 30f), new Piece("building_well_blue", -1, 0),
                new Piece("trees_A_medium", 0, -2), new Piece("trees_B_small", -2, 2, 40f, 1f),
                new Piece("building_grain", 0, 2) };
            if (mode == MatchModes.Classic) return new[] { // Classic: two sides, same hall.
                new Piece("building_castle_blue", -1, 0, 30f), new Piece("building_castle_red", 1, 0, 210f),
                new Piece("building_tower_A_blue", -2, 1), new Piece("building_tower_A_red", 2, -1),
                new Piece("unit_blue_full", 0, -1, 90f), new Piece("unit_red_full", 0, 1, 270f),
                new Piece("flag_blue", -1, 2), new Piece("flag_red", 1, -2),
                new Piece("trees_A_small", -2, 0), new Piece("trees_B_small", 2, 0) };
            if (mode == MatchModes.Brawl) return new[] { // Brawl: walls, a catapult, a dead plot.
                new Piece("building_tower_catapult_red", 0, 0, 30f, 1.1f), new Piece("catapult_blue_full", -1, 1, 300f),
                new Piece("cannon_red_full", 1, -1, 120f), new Piece("unit_blue_full", -1, 0, 60f), new Piece("unit_red_full", 1, 0, 240f),
                new Piece("building_destroyed", 0, 2), new Piece("building_destroyed", 0, -2),
                new Piece("building_barracks_blue", -2, 1), new Piece("building_barracks_red", 2, -1, 180f) };
            if (mode == MatchModes.Quick) return new[] { // Quick Match: blue's things.
                new Piece("building_barracks_blue", 0, 0, 30f, 1.1f), new Piece("building_archeryrange_blue", 1, -1),
                new Piece("building_blacksmith_blue", -1, 1, 60f), new Piece("catapult_blue_full", 1, 0, 200f),
                new Piece("unit_blue_full", -1, 0), new Piece("horse_blue_full", 0, 1, 120f),
                new Piece("weaponrack", 0, -1), new Piece("crate_A_big", 2, -1), new Piece("building_market_blue", -2, 1) };
            if (mode == MatchModes.Mini) return new[] { // Mini Match: tents, a range, trees.
                new Piece("tent", -1, 0, 30f, 1.2f), new Piece("tent", 1, -1, 200f, 1.2f),
                new Piece("weaponrack", 0, 0), new Piece("target", 1, 1, 30f, 1f),
                new Piece("unit_blue_full", 0, -1), new Piece("unit_red_full", -1, 1, 180f),
                new Piece("barrel", 2, -1), new Piece("trees_A_small", -2, 2), new Piece("rock_single_C", 2, 0) };
            return new[] { // Any other mode: hills, a mountain, a tavern.
                new Piece("hills_A_trees", -1, -1), new Piece("mountain_B_grass_trees", 1, -2),
                new Piece("building_tavern_blue", 1, 0, 30f),
                new Piece("unit_blue_full", 0, 1), new Piece("trees_B_medium", -2, 1),
                new Piece("trees_A_large", 2, 0), new Piece("cart_merchant_blue_full", -1, 2, 60f),
                new Piece("building_well_blue", 1, 1) };
        }

        void Update()
        {
            if (island == null) return;
            // Automatic turning waits 1.5 seconds after the last drag, then runs at 8 degrees per
            // second. Unscaled time keeps it turning while the game is paused.
            if (Time.unscaledTime - lastDrag > 1.5f) yaw += Time.unscaledDeltaTime * 8f;
            island.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        }

        public void OnBeginDrag(PointerEventData e) { lastDrag = Time.unscaledTime; }

        /// <summary>
        /// Dragging right turns the island the opposite way at 0.4 degrees per pixel.
        /// </summary>
        public void OnDrag(PointerEventData e) { yaw -= e.delta.x * 0.4f; lastDrag = Time.unscaledTime; }

        /// <summary>
        /// The island and camera are separate objects and the texture is not owned by the image, so
        /// all three must be freed here.
        /// </summary>
        void OnDestroy()
        {
            if (island != null) Destroy(island);
            if (cam != null) Destroy(cam.gameObject);
            if (rt != null) rt.Release();
        }
    }
}
