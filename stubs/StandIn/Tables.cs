// The stand-in's scene and prefab tables, filled by the start program or a test.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StandIn
{
    public static class Scenes
    {
        // Scene name -> the code that builds it; the order is the build index.
        public static readonly Dictionary<string, Action> Table = new Dictionary<string, Action>();
        public static int IndexOf(string name) => Table.Keys.ToList().IndexOf(name);
        // Loads a scene now (no waiting for the next frame).
        public static Scene Load(string name, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (IndexOf(name) < 0) { Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings."); return default; }
            return SceneManager.Load(name, mode);
        }
    }

    public static class Prefabs
    {
        // Resources path -> the code that builds the prefab.
        public static readonly Dictionary<string, Func<GameObject>> Table = new Dictionary<string, Func<GameObject>>();
        static readonly Dictionary<string, GameObject> templates = new Dictionary<string, GameObject>();

        // The prefab's template, built once, outside every scene, with no messages.
        public static GameObject Template(string path)
        {
            if (templates.TryGetValue(path, out var t) && t != null) return t;
            if (!Table.TryGetValue(path, out var build)) return null;
            World.Quiet++;
            World.BuildingPrefab = true;
            try { t = build(); }
            finally { World.Quiet--; World.BuildingPrefab = false; }
            if (t == null) return null;
            foreach (var g in t.SelfAndDescendants(true)) g.template = true;
            return templates[path] = t;
        }
        internal static void Reset() => templates.Clear();
    }
}
