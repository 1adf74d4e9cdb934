// Stand-in for the Unity engine (not Unity's code), written from the project's calls:
// meshes, materials, textures, cameras, lights, renderers, particles and animation. They keep
// their data and draw nothing; a camera's projection is real, as map taps read it.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Objects keep what scripts set on them, and mesh and texture arrays are copied on the way in
    /// and out, so callers never share them. The Cloned overrides give a copied object dictionaries
    /// and arrays of its own. A camera works its viewport, screen and ray maths from its transform,
    /// its field of view or orthographic size, and an aspect that falls back to the target
    /// texture's size or the screen's. The particle modules write straight into fields on their
    /// system.
    /// </summary>
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, RGBAHalf = 17, R8 = 63 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightType { Directional = 1, Point = 2 }

    public class Shader : Object { }

    public class Material : Object
    {
        Dictionary<string, object> props = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; renderQueue = source.renderQueue; enableInstancing = source.enableInstancing;
            props = new Dictionary<string, object>(source.props);
            name = source.name;
        }
        internal override void Cloned(Object original) => props = new Dictionary<string, object>(props);

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public bool enableInstancing { get; set; }
        /// <summary>
        /// This always reads and writes the _Color entry; Unity uses the property a shader marks
        /// with [MainColor] and falls back to _Color only when none is marked.
        /// </summary>
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        /// <summary>
        /// This is always the _MainTex entry; Unity uses the property a shader marks with
        /// [MainTexture] and falls back to _MainTex only when none is marked.
        /// </summary>
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string name) => props.ContainsKey(name);
        public void SetColor(string name, Color value) => props[name] = value;
        public Color GetColor(string name) => props.TryGetValue(name, out var v) && v is Color c ? c : Color.clear;
        public void SetFloat(string name, float value) => props[name] = value;
        public void SetTexture(string name, Texture value) => props[name] = value;
        public Texture GetTexture(string name) => props.TryGetValue(name, out var v) ? v as Texture : null;
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public void Clear() => props.Clear();
        public void SetFloatArray(string name, float[] values) => props[name] = (float[])values.Clone();
        public void SetVectorArray(string name, Vector4[] values) => props[name] = (Vector4[])values.Clone();
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        public TextureFormat format { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; format = textureFormat;
            pixels = new Color[width * height];
        }
        internal override void Cloned(Object original) => pixels = (Color[])pixels.Clone();

        public bool isReadable => true;
        public Color[] GetPixels() => (Color[])pixels.Clone();
        /// <summary>
        /// A coordinate outside the texture is silently dropped here; Unity clamps or repeats it
        /// according to the texture's wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < pixels.Length && i < colors.Length; i++) pixels[i] = colors[i]; }

        // Raw pixel bytes in the texture's own format.
        public void SetPixelData<T>(T[] data, int mipLevel) where T : struct
        {
            // The mipLevel argument is ignored, and the data always fills the single pixel array;
            // Unity writes to the mip level it is given.
            var bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes<T>(data).ToArray();
            int size = format == TextureFormat.R8 ? 1 : format == TextureFormat.RGB24 ? 3 : format == TextureFormat.RGBAHalf ? 8 : 4;
            for (int i = 0; i < pixels.Length && (i + 1) * size <= bytes.Length; i++)
            {
                int o = i * size;
                if (format == TextureFormat.RGBAHalf)
                    pixels[i] = new Color((float)BitConverter.ToHalf(bytes, o), (float)BitConverter.ToHalf(bytes, o + 2), (float)BitConverter.ToHalf(bytes, o + 4), (float)BitConverter.ToHalf(bytes, o + 6));
                else if (size == 1) pixels[i] = new Color32(bytes[o], 0, 0, 255);
                else pixels[i] = new Color32(bytes[o], bytes[o + 1], bytes[o + 2], size == 4 ? bytes[o + 3] : (byte)255);
            }
        }

        // Copies from the active render texture (what its camera last cleared it to).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, rt != null ? rt.Pixel((int)source.x + x, (int)source.y + y) : Color.black);
        }

        // The pixels live here already; there is no GPU copy to update.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public sealed class RenderTexture : Texture
    {
        Color fill = Color.clear;
        public static RenderTexture active { get; set; }
        public int depth { get; }
        public int antiAliasing { get; set; } = 1;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
        /// <summary>
        /// Each call makes a new texture; Unity hands out textures from a pool and may return one
        /// released earlier.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) => temp?.Release();
        public void Release() { fill = Color.clear; }
        internal void Clear(Color c) => fill = c;
        /// <summary>
        /// Every pixel reads as the last clear colour; in Unity a render texture holds whatever was
        /// drawn into it.
        /// </summary>
        internal Color Pixel(int x, int y) => fill;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public Vector4 border { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
        /// <summary>
        /// pixelsPerUnit, extrude and meshType are dropped, and only the border is kept; Unity uses
        /// pixelsPerUnit to set the sprite's size in world units.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            var s = Create(texture, rect, pivot);
            s.border = border;
            return s;
        }
    }

    public sealed class Font : Object { }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0], m_normals = new Vector3[0];
        Vector2[] m_uv = new Vector2[0];
        Color[] m_colors = new Color[0];
        List<int[]> submeshes = new List<int[]> { new int[0] };
        Dictionary<int, Array> channels = new Dictionary<int, Array>();

        /// <summary>
        /// This stub takes any vertex count whatever the format; Unity's UInt16 index format allows
        /// at most 65535 vertices.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        public bool isReadable => true;
        public Bounds bounds { get; set; }
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set { m_vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => m_uv = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])m_colors.Clone(); set => m_colors = (Color[])value.Clone(); }
        public int[] triangles { get => GetTriangles(0); set => SetTriangles(value, 0); }
        public int subMeshCount
        {
            get => submeshes.Count;
            set { while (submeshes.Count < value) submeshes.Add(new int[0]); if (value >= 0 && value < submeshes.Count) submeshes.RemoveRange(value, submeshes.Count - value); }
        }

        internal override void Cloned(Object original)
        {
            submeshes = new List<int[]>(submeshes);
            channels = new Dictionary<int, Array>(channels);
        }

        public void Clear()
        {
            m_vertices = new Vector3[0]; m_normals = new Vector3[0]; m_uv = new Vector2[0]; m_colors = new Color[0];
            submeshes.Clear(); submeshes.Add(new int[0]); channels.Clear();
            bounds = default;
        }

        public void SetVertices(List<Vector3> v) { m_vertices = v.ToArray(); RecalculateBounds(); }
        public void SetVertices(Vector3[] v) { m_vertices = (Vector3[])v.Clone(); RecalculateBounds(); }
        public void SetNormals(List<Vector3> n) => m_normals = n.ToArray();
        public void SetNormals(Vector3[] n) => m_normals = (Vector3[])n.Clone();
        public void SetColors(List<Color> c) => m_colors = c.ToArray();
        public void SetColors(Color[] c) => m_colors = (Color[])c.Clone();
        public void SetColors(List<Color32> c) => m_colors = c.ConvertAll(k => (Color)k).ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { channels[channel] = uvs.ToArray(); if (channel == 0) m_uv = uvs.ToArray(); }
        public void SetUVs(int channel, List<Vector3> uvs) => channels[channel] = uvs.ToArray();
        public void SetUVs(int channel, List<Vector4> uvs) => channels[channel] = uvs.ToArray();
        public void SetUVs(int channel, Vector2[] uvs) { channels[channel] = (Vector2[])uvs.Clone(); if (channel == 0) m_uv = (Vector2[])uvs.Clone(); }
        public void SetUVs(int channel, Vector4[] uvs) => channels[channel] = (Vector4[])uvs.Clone();
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh >= submeshes.Count) subMeshCount = submesh + 1;
            submeshes[submesh] = (int[])triangles.Clone();
        }
        public int[] GetTriangles(int submesh) => (int[])submeshes[submesh].Clone();

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (var v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Each vertex's normal is the sum of its faces' normals, made unit length.
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (var tris in submeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    var face = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }

        // A unit cube for every primitive: it keeps the size a collider or bounds read.
        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
            m.SetVertices(v);
            m.SetTriangles(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
            m.RecalculateNormals();
            return m;
        }
    }

    public struct RenderParams
    {
        public Material material;
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
        public MaterialPropertyBlock matProps;
        public RenderParams(Material mat) { material = mat; shadowCastingMode = ShadowCastingMode.On; receiveShadows = true; matProps = null; }
    }

    // Nothing is drawn here: a draw call has nowhere to go.
    public static class Graphics
    {
        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld, Matrix4x4? prevObjectToWorld = null) { }
        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData, int instanceCount = -1, int startInstance = 0) where T : unmanaged { }
        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, List<T> instanceData, int instanceCount = -1, int startInstance = 0) where T : unmanaged { }
    }

    public static class RenderSettings
    {
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set { if (sharedMaterials.Length == 0) sharedMaterials = new Material[1]; sharedMaterials[0] = value; }
        }
        internal virtual Bounds LocalBounds => default;
        // The local bounds carried into the world by the object's matrix.
        public Bounds bounds
        {
            get
            {
                var local = LocalBounds;
                var m = transform.localToWorldMatrix;
                Vector3 lo = local.min, hi = local.max;
                var b = new Bounds(m.MultiplyPoint3x4(lo), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z)));
                return b;
            }
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds { get { var f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : default; } }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : default;
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                foreach (var c in Engine.Live<Camera>()) if (c.enabled && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }
        public static Camera[] allCameras => Array.FindAll(FindObjectsByType<Camera>(FindObjectsSortMode.None), c => c.enabled);

        float? m_aspect;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public float aspect { get => m_aspect ?? (float)PixelWidth / PixelHeight; set => m_aspect = value; }

        int PixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int PixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        // Nothing is drawn; the target is left as the camera clears it.
        public void Render()
        {
            if (targetTexture != null && clearFlags == CameraClearFlags.SolidColor) targetTexture.Clear(backgroundColor);
        }

        // Normalised device x, y in -1..1 and the depth along the view, for a world point.
        Vector3 ToView(Vector3 world)
        {
            var local = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            float half = orthographic ? orthographicSize : local.z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Math.Abs(half) < 1e-12f) half = 1e-12f;
            return new Vector3(local.x / (half * aspect), local.y / half, local.z);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var v = ToView(position);
            return new Vector3((v.x + 1f) * 0.5f, (v.y + 1f) * 0.5f, v.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * PixelWidth, v.y * PixelHeight, v.z);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            float nx = position.x / PixelWidth * 2f - 1f, ny = position.y / PixelHeight * 2f - 1f;
            var rot = transform.rotation;
            if (orthographic)
            {
                var origin = transform.position + rot * new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, nearClipPlane);
                return new Ray(origin, rot * Vector3.forward);
            }
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var dir = rot * new Vector3(nx * t * aspect, ny * t, 1f);
            return new Ray(transform.position + dir * nearClipPlane, dir);
        }
    }

    // ---- particles ----

    public enum ParticleSystemRenderMode { Billboard }
    public enum ParticleSystemScalingMode { Hierarchy, Local }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemSortMode { None, Distance }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // The settings are kept on the system; each module is a view onto them, as in Unity.
        internal bool loop = true, playOnAwake = true, emitting = true, shaped = true, sizeOn, colourOn;
        internal int maxParticles = 1000;
        internal float gravity;
        internal ParticleSystemScalingMode scaling = ParticleSystemScalingMode.Local;
        internal ParticleSystemSimulationSpace space;
        internal MinMaxCurve size;
        internal Gradient colour;
        readonly List<EmitParams> emitted = new List<EmitParams>();
        bool playing;

        public struct MinMaxCurve
        {
            readonly float multiplier;
            readonly AnimationCurve curve;
            public MinMaxCurve(float multiplier, AnimationCurve curve) { this.multiplier = multiplier; this.curve = curve; }
        }

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public float gravityModifier { get => s.gravity; set => s.gravity = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scaling; set => s.scaling = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.space; set => s.space = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.emitting; set => s.emitting = value; }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.shaped; set => s.shaped = value; }
        }
        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.sizeOn; set => s.sizeOn = value; }
            public MinMaxCurve size { get => s.size; set => s.size = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.colourOn; set => s.colourOn = value; }
            public Gradient color { get => s.colour; set => s.colour = value; }
        }
        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public void Play() => playing = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) emitted.Clear();
        }
        // Emitted particles are kept, up to the system's maximum.
        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count; i++) emitted.Add(emitParams);
            if (emitted.Count > maxParticles) emitted.RemoveRange(0, emitted.Count - maxParticles);
        }
    }

    // ---- animation ----

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public sealed class AnimationCurve
    {
        readonly Keyframe[] keys;
        AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }
    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }
    public sealed class Gradient
    {
        GradientColorKey[] colorKeys = new GradientColorKey[0];
        GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public enum AnimatorCullingMode { AlwaysAnimate }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; }
        public bool isLooping { get; set; }
        // No curves are kept, so sampling leaves the pose as it is.
        public void SampleAnimation(GameObject go, float time) { }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public struct AnimatorStateInfo
    {
        internal int hash;
        internal float time, length;
        public bool IsName(string name) => hash == Animator.StringToHash(name);
        public float normalizedTime => length > 0 ? time / length : 0f;
    }

    // Keeps which state plays and for how long; there are no curves to move the pose.
    public sealed class Animator : Behaviour
    {
        int state;
        float time;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public float speed { get; set; } = 1f;
        /// <summary>
        /// string.GetHashCode can differ from one run of a .NET process to the next, while Unity's
        /// hash for a name stays the same across runs, so a hash stored as a number need not match
        /// here.
        /// </summary>
        internal static int StringToHash(string name) => name == null ? 0 : name.GetHashCode();
        public void Play(string stateName) { state = StringToHash(stateName); time = 0f; }
        public void Play(string stateName, int layer, float normalizedTime) { state = StringToHash(stateName); time = normalizedTime * Length; }
        /// <summary>
        /// The transition duration and layer are ignored: the state switches at once and its time
        /// is set to the offset, where Unity blends from the old state over the given duration.
        /// </summary>
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) { Play(stateName); time = fixedTimeOffset; }
        public void Rebind() { state = 0; time = 0f; }
        public void Update(float deltaTime) => time += deltaTime * speed;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { hash = state, time = time, length = Length };
        /// <summary>
        /// The length of a state is taken from the controller clip whose name hashes to the state,
        /// or else 1 second; Unity takes it from the motion the state plays, whatever the state is
        /// named.
        /// </summary>
        float Length
        {
            get
            {
                if (runtimeAnimatorController != null)
                    foreach (var c in runtimeAnimatorController.animationClips) if (c != null && StringToHash(c.name) == state) return c.length;
                return 1f;
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On }

    public abstract class RenderPipeline
    {
        // The stand-in's pipeline takes single-camera requests: the camera renders to the destination.
        public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data) => data is Universal.UniversalRenderPipeline.SingleCameraRequest;
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data)
        {
            if (data is Universal.UniversalRenderPipeline.SingleCameraRequest r)
            {
                var was = camera.targetTexture;
                camera.targetTexture = r.destination;
                camera.Render();
                camera.targetTexture = was;
            }
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class UniversalRenderPipeline : RenderPipeline
    {
        public class SingleCameraRequest
        {
            public RenderTexture destination { get; set; }
        }
    }
}
