// Stand-in for UnityEngine.Resources, ResourceRequest and TextAsset: files under Resources/ next to the program, ScriptableObjects from JSON, prefabs from StandIn.Prefabs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using StandIn;

namespace UnityEngine
{
    public partial class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes, string name) { data = bytes; objName = name; }
        public string text => Encoding.UTF8.GetString(data).TrimStart('\uFEFF');
        public byte[] bytes => data;
        public override string ToString() => text;
    }

    public partial class ResourceRequest : AsyncOperation
    {
        internal Object loaded;
        public Object asset => loaded;
    }

    public partial class Resources
    {
        static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();
        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        // The file for a path: <path>.<any extension> (or the path itself) under Resources/.
        static string FileFor(string path, string ext = null)
        {
            var full = Path.Combine(Root, path.Replace('\\', '/'));
            var dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir)) return null;
            if (ext != null) return File.Exists(full + ext) ? full + ext : null;
            if (File.Exists(full)) return full;
            return Directory.GetFiles(dir, Path.GetFileName(full) + ".*").OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
        }

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (path == null) return null;
            var type = systemTypeInstance ?? typeof(Object);
            if (loaded.TryGetValue((path, type), out var o) && o != null) return o;
            o = Find(path, type);
            if (o != null) loaded[(path, type)] = o;
            return o;
        }

        static Object Find(string path, Type type)
        {
            if (type.IsAssignableFrom(typeof(GameObject)) || typeof(Component).IsAssignableFrom(type))
            {
                var prefab = Prefabs.Template(path);
                if (prefab != null)
                {
                    if (type.IsInstanceOfType(prefab)) return prefab;
                    if (typeof(Component).IsAssignableFrom(type)) return prefab.GetComponent(type);
                }
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract)
            {
                var file = FileFor(path, ".json");
                if (file == null) return null;
                var so = ScriptableObject.CreateInstance(type);
                so.name = Path.GetFileName(path);
                JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so);
                return so;
            }
            if (type.IsAssignableFrom(typeof(TextAsset)))
            {
                var file = FileFor(path);
                if (file != null) return new TextAsset(File.ReadAllBytes(file), Path.GetFileName(path));
            }
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            var names = new List<string>();
            var dir = Path.Combine(Root, path ?? "");
            if (Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal))
                    names.Add(Path.Combine(path ?? "", Path.GetFileNameWithoutExtension(f)).Replace('\\', '/'));
            var prefix = string.IsNullOrEmpty(path) ? "" : path.TrimEnd('/') + "/";
            names.AddRange(Prefabs.Table.Keys.Where(k => k.StartsWith(prefix) && !k.Substring(prefix.Length).Contains('/')));
            return names.Distinct().Select(n => Load(n, systemTypeInstance)).Where(o => o != null).Distinct().ToArray();
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));
        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            // The asset is loaded in this call and asset returns it at once; only isDone and
            // completed wait for the loop. Unity does the load itself in the background.
            var r = new ResourceRequest { loaded = Load(path, type) };
            Loop.Later(r, null);
            return r;
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            // This only drops cache entries whose objects were destroyed and unloads nothing else,
            // whereas Unity unloads every asset that nothing references.
            foreach (var k in loaded.Where(p => p.Value == null).Select(p => p.Key).ToList()) loaded.Remove(k);
            var op = new AsyncOperation();
            Loop.Later(op, null);
            return op;
        }

        // The engine's built-in assets: a plain new one of that kind, named by the path.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            var key = (path, typeof(T));
            if (loaded.TryGetValue(key, out var o) && o != null) return (T)o;
            var made = (T)Activator.CreateInstance(typeof(T), true);
            made.name = Path.GetFileNameWithoutExtension(path);
            loaded[key] = made;
            return made;
        }

        internal static void Reset() => loaded.Clear();
    }
}
