/*
 * Renders the weapons a pawn carries on their own: the models are built far below the scene on
 * layer 28, and cameras that see only that layer draw them. Make puts a live, slowly turning
 * preview into a RawImage that the player can drag to spin, and the component it leaves on the
 * image owns the model, camera and texture until it is destroyed. Icon renders a still once into a
 * cached sprite, and Picture puts that sprite on an Image. Both go through Build, which assembles
 * the right- and left-hand props from Pieces, and Measure, which sizes them by their renderers.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Ixtera.Sim;

namespace Ixtera.View
{
    public sealed class WeaponStage : MonoBehaviour, IDragHandler, IBeginDragHandler
    {
        /// <summary>
        /// The only layer the staging cameras draw; every built mesh goes on it.
        /// </summary>
        private const int Layer = 28;
        /// <summary>
        /// Counts the stages made in the run; Make uses it to pick one of eight spots.
        /// </summary>
        private static int slots;

        private GameObject model;
        private Camera cam;
        private RenderTexture rt;
        /// <summary>
        /// Degrees about Y; starts at 25 so the preview isn't seen flat on.
        /// </summary>
        private float yaw = 25f;
        /// <summary>
        /// Time of the last drag; the start value lies far enough back that the model spins from
        /// the first frame.
        /// </summary>
        private float lastDrag = -10f;
        /// <summary>
        /// Icons are square, this many pixels a side.
        /// </summary>
        private const int IconSize = 160;

        /// <summary>
        /// Looks up the def with PawnTable.Get(id, 1), takes the Right and Left codes of its
        /// SoldierLooks kit and returns the catalog props that have meshes; a missing catalog, def
        /// or kit gives an empty list, and an empty hand is skipped.
        /// </summary>
        private static List<PropLibrary.Prop> Pieces(int id)
        {
            var list = new List<PropLibrary.Prop>();
            PropLibrary catalog = StoryAssets.Load()?.catalog;
            PawnDef def = PawnTable.Get(id, 1);
            SoldierLooks.Kit kit = def != null ? SoldierLooks.For(def) : null;
            if (catalog == null || kit == null) return list;
            foreach (string code in new[] { kit.Right, kit.Left })
            {
                PropLibrary.Prop p = code != null ? catalog.Get(code) : null;
                if (p == null || p.meshes == null || p.meshes.Length == 0) continue;
                list.Add(p);
            }
            return list;
        }

        // Builds the model somewhere the lobby isn't: rebuilt per stage so the rifles sitting in
        // the room preview can't end up in the picture of the pistol. Returns null if this
        // weapon has no parts in the pack (then the icon stays hidden).
        private static GameObject Build(int id, Vector3 at, out Bounds bounds)
        {
            // Set before any return, so callers get a one-unit box at the spot even when nothing
            // is built.
            bounds = new Bounds(at, Vector3.one);
            List<PropLibrary.Prop> parts = Pieces(id);
            if (parts.Count == 0) return null;
            GameObject root = new GameObject("Weapon " + id);
            root.transform.position = at;
            float x = 0f;
            foreach (var prop in parts)
            {
                GameObject obj = new GameObject(prop.name);
                obj.transform.SetParent(root.transform, false);
                for (int i = 0; i < prop.meshes.Length; i++)
                {
                    Mesh mesh = prop.meshes[i];
                    if (mesh == null) continue;
                    // Each mesh takes its position, rotation and scale from the prop's matrix at
                    // the same index, relative to the piece.
                    Matrix4x4 m = prop.local[i];
                    GameObject child = new GameObject(prop.name, typeof(MeshFilter), typeof(MeshRenderer)) { layer = Layer };
                    child.transform.SetParent(obj.transform, false);
                    child.transform.localPosition = m.GetColumn(3);
                    child.transform.localRotation = m.rotation;
                    child.transform.localScale = m.lossyScale;
                    child.GetComponent<MeshFilter>().sharedMesh = mesh;
                    MeshRenderer r = child.GetComponent<MeshRenderer>();
                    // One material per mesh, shared by all its submeshes; a mesh past the end of
                    // the list gets null.
                    Material mat = prop.materials != null && i < prop.materials.Length ? prop.materials[i] : null;
                    var mats = new Material[mesh.subMeshCount];
                    for (int s = 0; s < mats.Length; s++) mats[s] = mat;
                    r.sharedMaterials = mats;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                // Stand the long axis upright with the broad side toward the camera, then set
                // the pieces side by side.
                obj.transform.localRotation = Upright(Measure(obj).size);
                // Measured again after the turn, since the world bounds change with it.
                Bounds b = Measure(obj);
                float width = Mathf.Max(b.size.x, b.size.z);
                // Puts the piece's centre at world x + width / 2, its bottom on at.y and its depth
                // centred on at.z; with widths 0.3 and 0.2 the centres land at 0.15 and 0.55, a
                // 0.15 gap apart.
                obj.transform.position += new Vector3(x + width * 0.5f - b.center.x, at.y - b.min.y, at.z - b.center.z);
                x += width + 0.15f;
            }
            Bounds all = Measure(root);
            // The row was laid out from world x 0, so it is shifted as a whole to centre on at.x.
            foreach (Transform child in root.transform)
                child.position += new Vector3(at.x - all.center.x, 0f, 0f);
            // Measured last, so the caller gets where the pieces ended up.
            bounds = Measure(root);
            return root;
        }

        // Rotation taking the long axis of the model to Y and its shortest axis to Z.
        private static Quaternion Upright(Vector3 size)
        {
            var axes = new[] { Vector3.right, Vector3.up, Vector3.forward };
            float[] lengths = { size.x, size.y, size.z };
            int longest = 0, shortest = 0;
            for (int i = 1; i < 3; i++)
            {
                if (lengths[i] > lengths[longest]) longest = i;
                if (lengths[i] < lengths[shortest]) shortest = i;
            }
            // Happens only when all three sizes are equal, where no axis is longer than another.
            if (longest == shortest) return Quaternion.identity;
            // LookRotation takes Z to the shortest axis and Y to the longest, and its inverse does
            // the reverse, e.g. size (0.1, 0.05, 0.8) turns Z onto Y and Y onto Z.
            return Quaternion.Inverse(Quaternion.LookRotation(axes[shortest], axes[longest]));
        }

        private static Bounds Measure(GameObject go)
        {
            Renderer[] rs = go.GetComponentsInChildren<Renderer>();
            // A group without renderers gets a half-unit box at its position, so the layout math
            // still has a size.
            if (rs.Length == 0) return new Bounds(go.transform.position, Vector3.one * 0.5f);
            Bounds b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            return b;
        }

        private static Camera MakeCamera(string name, RenderTexture target, Color background)
        {
            var cam = new GameObject(name, typeof(Camera)).GetComponent<Camera>();
            // Sees nothing but layer 28, where Build puts the meshes.
            cam.cullingMask = 1 << Layer;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = background;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 60f;
            cam.targetTexture = target;
            cam.depth = -6f;
            return cam;
        }

        // The stage render texture shows in the RawImage, in the image's proportions; the camera
        // stands back far enough for the whole model to fit.
        public static bool Make(RawImage img, int id, Color background)
        {
            // Stages sit 60 units apart on eight spots along x at y -1100; the ninth stage of the
            // run shares the first one's spot.
            Vector3 at = new Vector3((slots++ % 8) * 60f, -1100f, 600f);
            Bounds b;
            var model = Build(id, at, out b);
            if (model == null)
            {
                // Hidden so the image shows nothing rather than an empty texture.
                img.enabled = false;
                return false;
            }
            WeaponStage stage = img.gameObject.AddComponent<WeaponStage>();
            stage.model = model;
            Vector2 size = img.rectTransform.rect.size;
            // Falls back to square while the image has no height yet.
            float aspect = size.y > 1f ? size.x / size.y : 1f;
            // A fixed height of 420 pixels with the width set by the aspect: a 300 × 200 image
            // gets 630 × 420.
            stage.rt = new RenderTexture(Mathf.RoundToInt(420f * aspect), 420, 16) { antiAliasing = 4 };
            img.texture = stage.rt;
            stage.cam = MakeCamera("Weapon stage camera", stage.rt, background);
            stage.cam.fieldOfView = 26f;
            // The larger of the model's height and its width divided by the aspect (taken as at
            // least 0.6), so a wide model in a narrow image is still framed whole.
            float span = Mathf.Max(b.size.y, Mathf.Max(b.size.x, b.size.z) / Mathf.Max(0.6f, aspect));
            // With a 26° field of view, tan 13° ≈ 0.231, so the camera stands about 2.7 spans
            // back; 0.62 rather than 0.5 leaves a margin around the model.
            float distance = span * 0.62f / Mathf.Tan(0.5f * 26f * Mathf.Deg2Rad);
            Vector3 center = new Vector3(at.x, b.center.y, at.z);
            // Raised by 0.15 span and looking back down at the centre, so the model is seen a
            // little from above.
            stage.cam.transform.SetPositionAndRotation(center + new Vector3(0f, span * 0.15f, distance),
                Quaternion.LookRotation(new Vector3(0f, -span * 0.15f, -distance)));
            return true;
        }

        private void Update()
        {
            if (model == null) return;
            // Turns 30° a second only once 1.5 s have passed since the last drag; unscaled time
            // keeps it turning while the game is paused.
            if (Time.unscaledTime - lastDrag > 1.5f) yaw += Time.unscaledDeltaTime * 30f;
            model.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        }

        /// <summary>
        /// Dragging 100 pixels to the right turns the model back 40°.
        /// </summary>
        public void OnDrag(PointerEventData e) { yaw -= e.delta.x * 0.4f; lastDrag = Time.unscaledTime; }
        public void OnBeginDrag(PointerEventData e) { lastDrag = Time.unscaledTime; }

        private void OnDestroy()
        {
            // Everything Make created belongs to this component, so it goes with the image.
            if (model != null) Destroy(model);
            if (cam != null) Destroy(cam.gameObject);
            if (rt != null) rt.Release();
        }

        /// <summary>
        /// Kept for the whole run, null included for weapons without parts, so those aren't built
        /// again.
        /// </summary>
        private static readonly Dictionary<int, Sprite> icons = new Dictionary<int, Sprite>();

        public static Sprite Icon(int id)
        {
            if (icons.TryGetValue(id, out Sprite cached)) return cached;
            Bounds b;
            // Away from the stages' row at y -1100, so no open preview gets into the icon.
            var model = Build(id, new Vector3(-400f, -1300f, 600f), out b);
            if (model == null)
            {
                icons[id] = null;
                return null;
            }
            // Dress the gun so it reads as an item: turned and leaning a little, filling the
            // frame from corner to corner.
            model.transform.rotation = Quaternion.Euler(0f, 30f, -35f);
            // Measured after the lean, so the frame fits the turned model.
            b = Measure(model);
            var rt = RenderTexture.GetTemporary(IconSize, IconSize, 16, RenderTextureFormat.ARGB32);
            rt.antiAliasing = 1;
            var cam = MakeCamera("Weapon icon camera", rt, new Color(0, 0, 0, 0));
            cam.orthographic = true;
            // Half the frame's height is the larger extent plus 8%, e.g. extents 0.4 and 0.2 give
            // 0.432.
            cam.orthographicSize = Mathf.Max(b.extents.x, b.extents.y) * 1.08f;
            // Ten units out on +Z, facing back toward the model.
            cam.transform.SetPositionAndRotation(b.center + new Vector3(0f, 0f, 10f), Quaternion.LookRotation(Vector3.back));
            cam.Render();
            // ReadPixels reads the active render texture, so it is made active here and the
            // previous one is put back after.
            RenderTexture saved = RenderTexture.active;
            RenderTexture.active = rt;
            var tex = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, false);
            tex.ReadPixels(new Rect(0, 0, IconSize, IconSize), 0, 0);
            tex.Apply();
            RenderTexture.active = saved;
            RenderTexture.ReleaseTemporary(rt);
            Destroy(cam.gameObject);
            // Removed at once rather than at the end of the frame, so another icon built at the
            // same spot in the same frame is drawn alone.
            DestroyImmediate(model);
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, IconSize, IconSize), new Vector2(0.5f, 0.5f));
            sprite.name = "weapon_" + id;
            icons[id] = sprite;
            return sprite;
        }

        // An Image with the weapon's rendered icon (the flat pack sprite as the fallback).
        public static Image Picture(Transform parent, int id, float size)
        {
            // Starts with the lobby's sprite, which stays when no rendered icon exists.
            Image image = Gui.Picture(parent, Lobby.WeaponIcon(id), size);
            Sprite icon = Icon(id);
            if (icon != null) { image.sprite = icon; image.enabled = true; }
            return image;
        }
    }
}
