// Stand-in for UnityEngine.SceneManagement (SceneManager, Scene, LoadSceneMode, LoadSceneParameters) and UnityEngine.AsyncOperation: scenes built from StandIn.Scenes.Table.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace UnityEngine
{
    public partial class AsyncOperation : YieldInstruction
    {
        internal bool done;
        internal Action onDone;
        Action<AsyncOperation> completedEvent;
        public bool isDone => done;
        /// <summary>
        /// Progress has no steps here: it is 0 until done (0.9 when allowSceneActivation is false),
        /// then 1. In Unity it rises while the load runs.
        /// </summary>
        public float progress => done ? 1f : allowSceneActivation ? 0f : 0.9f;
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed
        {
            add { if (done) value?.Invoke(this); else completedEvent += value; }
            remove { completedEvent -= value; }
        }
        internal void Finish()
        {
            if (done) return;
            onDone?.Invoke();
            done = true;
            completedEvent?.Invoke(this);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public partial struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode;
        public LoadSceneParameters(LoadSceneMode mode) { loadSceneMode = mode; }
    }

    /// <summary>A scene's handle: converts to and from its number.</summary>
    public partial struct SceneHandle : IEquatable<SceneHandle>
    {
        readonly int value;
        internal SceneHandle(int v) { value = v; }
        public static implicit operator int(SceneHandle h) => h.value;
        public static explicit operator SceneHandle(int v) => new SceneHandle(v);
        public static bool operator ==(SceneHandle a, SceneHandle b) => a.value == b.value;
        public static bool operator !=(SceneHandle a, SceneHandle b) => a.value != b.value;
        public bool Equals(SceneHandle o) => value == o.value;
        public override bool Equals(object o) => o is SceneHandle s && Equals(s);
        public override int GetHashCode() => value;
    }

    public partial struct Scene : IEquatable<Scene>
    {
        internal readonly int h;
        internal Scene(int handle) { h = handle; }
        internal SceneManager.Data data => SceneManager.Get(h);

        public SceneHandle handle => new SceneHandle(h);
        public string name => data?.name;
        public int buildIndex => data?.buildIndex ?? -1;
        public bool isLoaded => data?.loaded ?? false;
        public bool IsValid() => data != null;
        public GameObject[] GetRootGameObjects() { int me = h; return World.Objects.Where(g => !g.destroyed && !g.template && g.transform.parent == null && g.sceneHandle == me).ToArray(); }
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(GetRootGameObjects()); }

        public static bool operator ==(Scene a, Scene b) => a.h == b.h;
        public static bool operator !=(Scene a, Scene b) => a.h != b.h;
        public bool Equals(Scene other) => h == other.h;
        public override bool Equals(object o) => o is Scene s && s.h == h;
        public override int GetHashCode() => h;
        public override string ToString() => name ?? "";
    }

    public partial class SceneManager
    {
        internal class Data { public int handle; public string name; public int buildIndex = -1; public bool loaded; }
        static readonly List<Data> scenes = new List<Data>();   // loaded scenes, in load order
        static Data dontDestroy;
        static int nextHandle;
        static int active;

        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityEngine.Events.UnityAction<Scene> sceneUnloaded;
        public static event UnityEngine.Events.UnityAction<Scene, Scene> activeSceneChanged;

        internal static Data Get(int handle) => handle == 0 ? null : handle == dontDestroy?.handle ? dontDestroy : scenes.FirstOrDefault(s => s.handle == handle);
        internal static Scene DontDestroyScene()
        {
            dontDestroy ??= new Data { handle = ++nextHandle, name = "DontDestroyOnLoad", loaded = true };
            return new Scene(dontDestroy.handle);
        }

        public static int sceneCount => scenes.Count;
        public static Scene GetActiveScene()
        {
            if (active == 0) { var d = new Data { handle = ++nextHandle, name = "Untitled", loaded = true }; scenes.Add(d); active = d.handle; }
            return new Scene(active);
        }
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.IsValid() || !scene.isLoaded || scene.h == dontDestroy?.handle) return false;
            var old = new Scene(active);
            active = scene.h;
            if (old != scene) activeSceneChanged?.Invoke(old, scene);
            return true;
        }
        public static Scene GetSceneAt(int index) => new Scene(scenes[index].handle);
        public static Scene GetSceneByName(string name) => new Scene(scenes.FirstOrDefault(s => s.name == name)?.handle ?? 0);
        public static Scene GetSceneByBuildIndex(int buildIndex) => new Scene(scenes.FirstOrDefault(s => s.buildIndex == buildIndex)?.handle ?? 0);

        public static Scene CreateScene(string sceneName)
        {
            if (scenes.Any(s => s.name == sceneName)) throw new ArgumentException($"A scene with the name '{sceneName}' already exists.");
            var d = new Data { handle = ++nextHandle, name = sceneName, loaded = true };
            scenes.Add(d);
            return new Scene(d.handle);
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null || !scene.IsValid()) throw new ArgumentException("The scene or the object is not valid.");
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            go.sceneHandle = scene.h;
        }

        static string NameOf(string nameOrPath)
        {
            var n = nameOrPath ?? "";
            int slash = n.LastIndexOf('/');
            if (slash >= 0) n = n.Substring(slash + 1);
            return n.EndsWith(".unity") ? n.Substring(0, n.Length - 6) : n;
        }
        static bool Known(string name)
        {
            if (Scenes.IndexOf(name) >= 0) return true;
            Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.\nTo add a scene to the build settings use the menu File->Build Settings...");
            return false;
        }
        static string ByIndex(int index)
        {
            if (index >= 0 && index < Scenes.Table.Count) return Scenes.Table.Keys.ElementAt(index);
            Debug.LogError($"Scene with build index: {index} couldn't be loaded because it has not been added to the build settings.\nTo add a scene to the build settings use the menu File->Build Settings...");
            return null;
        }

        // LoadScene finishes at the start of the next frame, as the engine's does.
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) { var n = NameOf(sceneName); if (Known(n)) Loop.Later(new AsyncOperation(), () => Load(n, mode)); }
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) { var n = ByIndex(sceneBuildIndex); if (n != null) Loop.Later(new AsyncOperation(), () => Load(n, mode)); }
        /// <summary>
        /// This overload returns a default, invalid Scene here, whereas Unity returns the Scene
        /// being loaded.
        /// </summary>
        public static Scene LoadScene(string sceneName, LoadSceneParameters parameters) { LoadScene(sceneName, parameters.loadSceneMode); return default; }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var n = NameOf(sceneName);
            if (!Known(n)) return null;
            var op = new AsyncOperation();
            Loop.Later(op, () => Load(n, mode));
            return op;
        }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneParameters parameters) => LoadSceneAsync(sceneName, parameters.loadSceneMode);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var n = ByIndex(sceneBuildIndex);
            if (n == null) return null;
            var op = new AsyncOperation();
            Loop.Later(op, () => Load(n, mode));
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(NameOf(sceneName)));
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex));
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            if (!scene.IsValid() || scenes.Count <= 1 || scene.h == dontDestroy?.handle) return null;
            var op = new AsyncOperation();
            Loop.Later(op, () => Unload(scene.h));
            return op;
        }

        static void Unload(int handle)
        {
            var d = Get(handle);
            if (d == null || !d.loaded) return;
            foreach (var g in new Scene(handle).GetRootGameObjects()) World.DestroyNow(g);
            d.loaded = false;
            scenes.Remove(d);
            if (active == handle && scenes.Count > 0) SetActiveScene(new Scene(scenes[0].handle));
            sceneUnloaded?.Invoke(new Scene(handle));
        }

        // Builds a scene from the table now: Single mode first unloads every other scene.
        internal static Scene Load(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var old in scenes.ToArray()) { old.loaded = false; foreach (var g in new Scene(old.handle).GetRootGameObjects()) World.DestroyNow(g); }
            var d = new Data { handle = ++nextHandle, name = name, buildIndex = Scenes.IndexOf(name) };
            scenes.Add(d);
            World.BuildingScene = d.handle;
            World.Quiet++;
            try { Scenes.Table[name]?.Invoke(); }
            finally { World.Quiet--; World.BuildingScene = 0; }
            d.loaded = true;
            var scene = new Scene(d.handle);
            Scene oldActive = new Scene(active);
            if (mode == LoadSceneMode.Single)
            {
                foreach (var old in scenes.Where(s => s != d).ToArray()) { scenes.Remove(old); sceneUnloaded?.Invoke(new Scene(old.handle)); }
                active = d.handle;
                Time.levelLoadAt = Time.now;
            }
            foreach (var g in scene.GetRootGameObjects()) World.Activate(g);
            if (mode == LoadSceneMode.Single) activeSceneChanged?.Invoke(oldActive, scene);
            sceneLoaded?.Invoke(scene, mode);
            return scene;
        }

        internal static void Reset()
        {
            scenes.Clear(); dontDestroy = null; active = 0;
            sceneLoaded = null; sceneUnloaded = null; activeSceneChanged = null;
        }
    }
}
