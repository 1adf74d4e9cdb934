// Stand-in for the Unity engine (not Unity's code), written from the project's calls:
// the frame loop the Player drives (lifecycle messages, coroutines, Invoke, Destroy, scenes),
// Time, Application, Debug and the attributes the scripts carry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>The stand-in's player loop. The Player registers a builder per scene, loads the
    /// first scene and calls Run (or RunFrame/RunFrames) until Application.Quit.</summary>
    public static partial class Engine
    {
        /// <summary>
        /// Every frame counts as exactly this long, whatever real time it took; Unity instead
        /// measures each frame's actual duration for Time.deltaTime and the clocks.
        /// </summary>
        public const float FrameTime = 1f / 60f;

        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(MonoBehaviour owner, string method, float due)> invokes = new List<(MonoBehaviour, string, float)>();
        static readonly List<(Object target, float due)> doomed = new List<(Object, float)>();
        static readonly List<AsyncOperation> operations = new List<AsyncOperation>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        static readonly Dictionary<int, string> sceneNames = new Dictionary<int, string>();
        static string pendingScene;
        static bool firstSceneLoaded;
        internal static int SceneHandle;

        /// <summary>True once Application.Quit was called: Run returns after that frame.</summary>
        public static bool QuitRequested { get; private set; }

        /// <summary>Whether Run keeps each frame to 1/60 s of real time (network replies and
        /// typed commands then meet the game at a human pace). Tests may turn it off.</summary>
        public static bool Paced { get; set; } = true;

        /// <summary>Registers what builds a scene's root objects, as the scene file would.</summary>
        public static void RegisterScene(string name, Action build)
        {
            builders[name] = build;
        }

        internal static bool HasScene(string name) => builders.ContainsKey(name);
        internal static string SceneName(int handle) => sceneNames.TryGetValue(handle, out var n) ? n : null;
        internal static void RequestScene(string name) => pendingScene = name;
        internal static void RequestQuit() => QuitRequested = true;

        /// <summary>Runs frames until Application.Quit, reading commands from standard input
        /// between frames (one a frame; `wait` holds them back while its frames run).</summary>
        public static void Run(bool readStandardInput = true)
        {
            if (readStandardInput) ReadStandardInput();
            while (!QuitRequested)
            {
                if (TakeCommand(out var line))
                {
                    var output = Execute(line);
                    if (!string.IsNullOrEmpty(output)) Console.Out.Write(output.EndsWith("\n") ? output : output + "\n");
                    if (QuitRequested) break;
                }
                RunFrame();
                Pace();
            }
            Shutdown();
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count && !QuitRequested; i++) { RunFrame(); Pace(); }
        }

        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        static double due;

        // Waits out the rest of the frame's 1/60 s; a loop that fell behind starts afresh.
        static void Pace()
        {
            if (!Paced) return;
            double now = clock.Elapsed.TotalSeconds;
            if (due < now - 0.25) due = now;
            due += FrameTime;
            if (due > now) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(due - now));
        }

        /// <summary>One frame: scene swap, input, Start, Update, Invoke and coroutines,
        /// LateUpdate, layout, OnGUI, end-of-frame coroutines, Destroy; then Time moves on.</summary>
        public static void RunFrame()
        {
            if (pendingScene != null) SwapScene();
            Input.BeginFrame();

            for (int pass = 0; pass < 4; pass++)
            {
                bool any = false;
                foreach (var mb in behaviours.ToArray())
                {
                    if (mb.started || !mb.awoken || !mb.isActiveAndEnabled) continue;
                    mb.started = true;
                    any = true;
                    if (Message(mb, "Start") is IEnumerator routine) Engine.StartCoroutine(mb, routine);
                }
                if (!any) break;
            }
            Each("Update");

            foreach (var inv in invokes.ToArray())
            {
                if (inv.due > Time.time) continue;
                invokes.Remove(inv);
                if (inv.owner != null) Message(inv.owner, inv.method);
            }
            ResumeCoroutines(false);
            foreach (var op in operations.ToArray()) if (op.isDone) { operations.Remove(op); op.Complete(); }

            Each("LateUpdate");
            UI.Layout.RebuildAll();
            ImGui.Begin();
            Each("OnGUI");
            ImGui.End();
            ResumeCoroutines(true);

            foreach (var d in doomed.ToArray())
            {
                if (d.due > Time.time) continue;
                doomed.Remove(d);
                if (d.target is GameObject g) DestroyNow(g);
                else if (d.target is Component c) DestroyNow(c);
            }
            Time.Advance();
        }

        static void Each(string message)
        {
            foreach (var mb in behaviours.ToArray())
                if (mb.started && mb.isActiveAndEnabled) Message(mb, message);
        }

        static void Shutdown()
        {
            foreach (var mb in behaviours.ToArray()) if (mb.awoken && !mb.destroyed) Message(mb, "OnApplicationQuit");
        }

        static void SwapScene()
        {
            var name = pendingScene;
            pendingScene = null;
            if (!firstSceneLoaded) RunInitializers(true);
            foreach (var go in objects.ToArray())
                if (go.transform.parent == null && !go.keep && !go.destroyed) DestroyNow(go);
            SceneHandle++;
            sceneNames[SceneHandle] = name;
            try { builders[name](); }
            catch (Exception e) { Debug.LogException(e); }
            SceneManager.Loaded(new Scene(SceneHandle));
            if (!firstSceneLoaded)
            {
                firstSceneLoaded = true;
                RunInitializers(false);
            }
        }

        // [RuntimeInitializeOnLoadMethod] methods of every loaded assembly that uses the engine.
        static void RunInitializers(bool beforeScene)
        {
            var mine = typeof(Engine).Assembly.GetName().Name;
            // The program's own references too, which may not be loaded before their first use.
            var entry = Assembly.GetEntryAssembly();
            if (entry != null)
                foreach (var name in entry.GetReferencedAssemblies())
                    try { Assembly.Load(name); } catch (Exception e) when (e is IOException || e is BadImageFormatException) { }
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm != typeof(Engine).Assembly && Array.TrueForAll(asm.GetReferencedAssemblies(), r => r.Name != mine)) continue;
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (var type in types)
                    foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (a == null || (a.loadType == RuntimeInitializeLoadType.AfterSceneLoad) == beforeScene) continue;
                        try { m.Invoke(null, null); }
                        catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                    }
            }
        }

        // ---- objects and their lives ----

        internal static void Register(GameObject go) => objects.Add(go);
        internal static int RootIndex(Transform t) { int i = 0; foreach (var o in objects) { if (o.transform == t) return i; if (o.transform.parent == null) i++; } return -1; }

        // Every component of type T on an active object.
        internal static IEnumerable<T> Live<T>() where T : Object
        {
            foreach (var go in objects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                foreach (var c in go.components.ToArray()) if (c is T t && !c.destroyed) yield return t;
            }
        }

        internal static void Added(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            behaviours.Add(mb);
            if (!c.gameObject.activeInHierarchy) return;
            Wake(mb);
            if (mb.enabled && !mb.destroyed && mb.gameObject.activeInHierarchy && !mb.enabledCalled) Enable(mb);
        }

        // A copied behaviour joins the loop; it wakes when its tree does.
        internal static void Adopt(MonoBehaviour mb) => behaviours.Add(mb);

        // An instantiated tree comes alive as a whole.
        internal static void Activate(GameObject go)
        {
            if (go.activeInHierarchy) Walk(go, true, true);
        }

        static void Wake(MonoBehaviour mb)
        {
            if (mb.awoken) return;
            mb.awoken = true;
            Message(mb, "Awake");
        }
        static void Enable(MonoBehaviour mb) { mb.enabledCalled = true; Message(mb, "OnEnable"); }
        static void Disable(MonoBehaviour mb) { mb.enabledCalled = false; Message(mb, "OnDisable"); }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || !b.gameObject.activeInHierarchy) return;
            if (b.enabled && !mb.enabledCalled) { Wake(mb); if (mb.enabled) Enable(mb); }
            else if (!b.enabled && mb.enabledCalled) Disable(mb);
        }

        // An object came alive or went dark in the hierarchy: its subtree hears of it.
        internal static void HierarchyChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now != wasActive) Walk(go, now, true);
        }

        static void Walk(GameObject go, bool active, bool top)
        {
            if (!top && !go.m_active) return;
            foreach (var c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                if (active)
                {
                    if (!go.activeInHierarchy) return;
                    Wake(mb);
                    if (mb.enabled && !mb.enabledCalled && !mb.destroyed && go.activeInHierarchy) Enable(mb);
                }
                else
                {
                    if (mb.enabledCalled) Disable(mb);
                    StopCoroutines(mb);
                }
            }
            foreach (var child in go.transform.children.ToArray()) Walk(child.gameObject, active, false);
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            foreach (var d in doomed) if (ReferenceEquals(d.target, obj)) return;
            doomed.Add((obj, Time.time + delay));
        }

        internal static void DestroyNow(GameObject go)
        {
            if (go.destroyed) return;
            if (go.activeInHierarchy) Walk(go, false, true);
            go.transform.SetParentRaw(null);
            Tear(go);
        }

        static void Tear(GameObject go)
        {
            foreach (var child in go.transform.children.ToArray()) Tear(child.gameObject);
            foreach (var c in go.components.ToArray())
            {
                if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed) Message(mb, "OnDestroy");
                Forget(c);
            }
            go.transform.children.Clear();
            go.destroyed = true;
            objects.Remove(go);
        }

        internal static void DestroyNow(Component c)
        {
            // Asking to destroy a Transform does nothing here and logs nothing, whereas Unity logs
            // an error saying the Transform can't be destroyed and the game object should be
            // destroyed instead.
            if (c.destroyed || c is Transform) return;
            if (c is MonoBehaviour mb)
            {
                if (mb.enabledCalled) Disable(mb);
                if (mb.awoken) Message(mb, "OnDestroy");
            }
            Forget(c);
            c.gameObject.components.Remove(c);
        }

        static void Forget(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                StopCoroutines(mb);
                CancelInvoke(mb, null);
                behaviours.Remove(mb);
            }
            c.destroyed = true;
        }

        // ---- messages ----

        // A script's message by name: one taking no argument, else (for SendMessage) one taking one.
        internal static MethodInfo Method(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            MethodInfo one = null;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                foreach (var candidate in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (candidate.Name != name) continue;
                    int n = candidate.GetParameters().Length;
                    if (n == 0) { m = candidate; break; }
                    if (n == 1) one ??= candidate;
                }
            return methods[(type, name)] = m ?? one;
        }

        // Calls a message if the script has it; what it throws is logged, as the engine does.
        internal static object Message(Object target, string name)
        {
            var m = Method(target.GetType(), name);
            if (m == null || m.GetParameters().Length != 0) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }

        // ---- Invoke ----

        internal static void Invoke(MonoBehaviour owner, string method, float delay) => invokes.Add((owner, method, Time.time + delay));
        internal static void CancelInvoke(MonoBehaviour owner, string method) => invokes.RemoveAll(i => ReferenceEquals(i.owner, owner) && (method == null || i.method == method));

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutine(Coroutine co) { co.Finish(); coroutines.Remove(co); }
        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var co in coroutines.ToArray()) if (ReferenceEquals(co.owner, owner)) StopCoroutine(co);
        }

        static void Step(Coroutine co)
        {
            bool more;
            try { more = co.routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); more = false; }
            if (!more || co.done) { StopCoroutine(co); return; }
            var y = co.routine.Current;
            if (y is IEnumerator nested) y = StartCoroutine(co.owner, nested);
            co.Wait(y);
        }

        static void ResumeCoroutines(bool endOfFrame)
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner == null || !co.owner.gameObject.activeInHierarchy) { StopCoroutine(co); continue; }
                if (co.Ready(endOfFrame)) Step(co);
            }
        }

        internal static void Track(AsyncOperation op) => operations.Add(op);
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal bool done;
        object waitOn;
        int frame;
        float until;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }
        internal void Finish() => done = true;

        internal void Wait(object y)
        {
            waitOn = y;
            frame = Time.frameCount;
            if (y is WaitForSeconds s) until = Time.time + s.seconds;
            else if (y is WaitForSecondsRealtime r) until = Time.unscaledTime + r.waitTime;
        }

        // Whether what it waits on has come, no sooner than the next frame (end of frame: this one).
        internal bool Ready(bool endOfFrame)
        {
            if (waitOn is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame || Time.frameCount <= frame) return false;
            switch (waitOn)
            {
                case WaitForSeconds _: return Time.time >= until;
                case WaitForSecondsRealtime _: return Time.unscaledTime >= until;
                case Coroutine c: return c.done;
                case AsyncOperation op: return op.isDone;
                case CustomYieldInstruction custom: return !custom.keepWaiting;
                default: return true;
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        readonly float start;
        public WaitForSecondsRealtime(float time) { waitTime = time; start = Time.unscaledTime; }
        public override bool keepWaiting => Time.unscaledTime < start + waitTime;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        internal volatile bool finished;
        internal float progressValue;
        Action<AsyncOperation> onCompleted;
        bool told;

        public bool isDone => finished;
        public float progress => finished ? 1f : progressValue;
        // Raised on the main loop's frame once the operation is done (at once if it already is).
        public event Action<AsyncOperation> completed
        {
            add { if (told) value(this); else onCompleted += value; }
            remove { onCompleted -= value; }
        }
        internal void Complete() { told = true; onCompleted?.Invoke(this); onCompleted = null; }
    }

    public static class Time
    {
        static float scale = 1f;
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        /// <summary>
        /// Here this is the frame-stepped unscaled clock, 1/60 s per frame, not the wall-clock time
        /// Unity reports; a frame that Pace could not keep to 1/60 s still adds only 1/60 s.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount { get; private set; }
        public static float timeScale { get => scale; set => scale = Math.Max(0f, value); }
        /// <summary>
        /// Always 1/60 s times timeScale here, so a slow frame never yields a larger step as it
        /// would in Unity.
        /// </summary>
        public static float deltaTime => Engine.FrameTime * scale;
        public static float unscaledDeltaTime => Engine.FrameTime;
        /// <summary>
        /// The clocks advance by a fixed step once per frame: after 60 frames at timeScale 0.5,
        /// time is 0.5 s and unscaledTime is 1 s, however long those frames really took.
        /// </summary>
        internal static void Advance()
        {
            frameCount++;
            unscaledTime += Engine.FrameTime;
            time += Engine.FrameTime * scale;
        }
    }

    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, Android = 11, LinuxPlayer = 13, WebGLPlayer = 17 }

    public static class Application
    {
        static string persistent;

        /// <summary>Where the game keeps its files. The Player sets it; by default a folder
        /// beside the program.</summary>
        public static string persistentDataPath
        {
            get
            {
                if (persistent == null) persistentDataPath = Path.Combine(AppContext.BaseDirectory, "persistent");
                return persistent;
            }
            // Unity's persistentDataPath is read-only and chosen by the platform per user and
            // product; here the Player can set it, and setting it creates the folder.
            set { persistent = value; Directory.CreateDirectory(value); }
        }
        /// <summary>
        /// Unity's player reports its data folder here, for a desktop build a folder named after
        /// the executable; this gives the program's own base directory with any trailing separator
        /// removed.
        /// </summary>
        public static string dataPath => Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        public static bool isEditor => false;
        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        /// <summary>
        /// The value is only stored: pacing stays at the fixed 60 frames a second that Engine.Pace
        /// keeps, while Unity would use it to limit the frame rate.
        /// </summary>
        public static int targetFrameRate { get; set; } = -1;
        public static void Quit() => Engine.RequestQuit();
        public static bool CanStreamedLevelBeLoaded(string levelName) => Engine.HasScene(levelName);
        // No browser here: the address is written out for whoever watches.
        public static void OpenURL(string url) => Console.Out.WriteLine("[OpenURL] " + url);
    }

    public static class Debug
    {
        static readonly object gate = new object();
        static void Write(string line) { lock (gate) Console.Out.WriteLine(line); }
        public static void Log(object message) => Write(message?.ToString() ?? "Null");
        public static void LogWarning(object message) => Write("[warning] " + message);
        public static void LogError(object message) => Write("[error] " + message);
        /// <summary>
        /// All four log calls only write a line to standard output, tagged by level; no Unity log
        /// file or console receives them.
        /// </summary>
        public static void LogException(Exception exception) => Write("[exception] " + exception);
    }

    /// <summary>
    /// Only two of the load types Unity defines are here, so initializers can run only just before
    /// or just after the first scene is built.
    /// </summary>
    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; set; }
        public RuntimeInitializeOnLoadMethodAttribute() { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    /// <summary>
    /// Unity's HeaderAttribute is a PropertyAttribute that draws a heading in the Inspector; this
    /// one derives from Attribute directly and only holds the text.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        public readonly string header;
        public HeaderAttribute(string header) { this.header = header; }
    }

    /// <summary>
    /// Unity's attribute also carries fileName and order properties; this one has only menuName.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        readonly int handle;
        internal Scene(int handle) { this.handle = handle; }
        public string name => Engine.SceneName(handle);
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene o) => handle == o.handle;
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => new Scene(Engine.SceneHandle);

        // The swap happens at the start of the next frame.
        public static void LoadScene(string sceneName)
        {
            if (!Engine.HasScene(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            Engine.RequestScene(sceneName);
        }

        /// <summary>
        /// Every load reports Single mode here, because SceneManager.LoadScene has no mode argument
        /// and additive loading does not exist in this stub.
        /// </summary>
        internal static void Loaded(Scene scene) => sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
    }
}
