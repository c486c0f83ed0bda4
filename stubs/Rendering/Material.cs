// Stand-ins for UnityEngine.Material, MaterialPropertyBlock and Shader: named properties kept by id, keywords,
// render queue and the shader globals; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    // Property values by id, shared by Material, MaterialPropertyBlock and the shader globals.
    class PropertyStore
    {
        internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();
        public void Set(int id, object value) => Values[id] = value;
        public T Get<T>(int id, T fallback) => Values.TryGetValue(id, out var v) && v is T t ? t : fallback;
        public bool Has(int id) => Values.ContainsKey(id);
        public float GetFloat(int id) => Values.TryGetValue(id, out var v) ? v is float f ? f : v is int i ? i : 0f : 0f;
        public Vector4 GetVector(int id) => Values.TryGetValue(id, out var v) ? v is Vector4 x ? x : v is Color c ? new Vector4(c.r, c.g, c.b, c.a) : default : default;
        public Color GetColor(int id) => Values.TryGetValue(id, out var v) ? v is Color c ? c : v is Vector4 x ? new Color(x.x, x.y, x.z, x.w) : default : default;
        public void CopyFrom(PropertyStore other) { foreach (var kv in other.Values) Values[kv.Key] = kv.Value is Array a ? a.Clone() : kv.Value; }
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal static readonly PropertyStore Globals = new PropertyStore();
        static readonly HashSet<string> globalKeywords = new HashSet<string>();

        public bool isSupported => true;
        public int renderQueue => 2000;
        public int maximumLOD { get; set; } = -1;

        // The main colour and texture go by two names (built-in and URP); both name one property.
        static string Canonical(string name) => name == "_BaseColor" ? "_Color" : name == "_BaseMap" ? "_MainTex" : name;

        public static int PropertyToID(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            name = Canonical(name);
            lock (ids) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; }
        }

        // Any named shader is there to be found: nothing is compiled or drawn.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!found.TryGetValue(name, out var s) || s == null) found[name] = s = new Shader { name = name };
            return s;
        }

        public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);
        public static void SetGlobalFloat(int id, float value) => Globals.Set(id, value);
        public static void SetGlobalInt(string name, int value) => Globals.Set(PropertyToID(name), (float)value);
        public static void SetGlobalInt(int id, int value) => Globals.Set(id, (float)value);
        public static void SetGlobalColor(string name, Color value) => Globals.Set(PropertyToID(name), value);
        public static void SetGlobalColor(int id, Color value) => Globals.Set(id, value);
        public static void SetGlobalVector(string name, Vector4 value) => Globals.Set(PropertyToID(name), value);
        public static void SetGlobalVector(int id, Vector4 value) => Globals.Set(id, value);
        public static void SetGlobalTexture(string name, Texture value) => Globals.Set(PropertyToID(name), value);
        public static void SetGlobalTexture(int id, Texture value) => Globals.Set(id, value);
        public static void SetGlobalMatrix(int id, Matrix4x4 value) => Globals.Set(id, value);
        public static void SetGlobalVectorArray(string name, Vector4[] values) => SetGlobalVectorArray(PropertyToID(name), values);
        public static void SetGlobalVectorArray(int id, Vector4[] values) => Globals.Set(id, (Vector4[])values.Clone());
        public static void SetGlobalVectorArray(int id, List<Vector4> values) => Globals.Set(id, values.ToArray());
        public static void SetGlobalFloatArray(int id, float[] values) => Globals.Set(id, (float[])values.Clone());
        public static float GetGlobalFloat(string name) => Globals.GetFloat(PropertyToID(name));
        public static float GetGlobalFloat(int id) => Globals.GetFloat(id);
        public static Color GetGlobalColor(string name) => Globals.GetColor(PropertyToID(name));
        public static Color GetGlobalColor(int id) => Globals.GetColor(id);
        public static Vector4 GetGlobalVector(string name) => Globals.GetVector(PropertyToID(name));
        public static Vector4 GetGlobalVector(int id) => Globals.GetVector(id);
        public static Texture GetGlobalTexture(string name) => Globals.Get<Texture>(PropertyToID(name), null);
        public static Texture GetGlobalTexture(int id) => Globals.Get<Texture>(id, null);
        public static Vector4[] GetGlobalVectorArray(int id) => Globals.Get<Vector4[]>(id, null);
        public static void EnableKeyword(string keyword) => globalKeywords.Add(keyword);
        public static void DisableKeyword(string keyword) => globalKeywords.Remove(keyword);
        public static bool IsKeywordEnabled(string keyword) => globalKeywords.Contains(keyword);

        internal static void ResetState() { Globals.Values.Clear(); globalKeywords.Clear(); found.Clear(); }
    }

    public partial class Material : Object
    {
        readonly PropertyStore props = new PropertyStore();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        int queue = -1;

        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            shader = source.shader; name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }
        public int renderQueue { get => queue >= 0 ? queue : shader != null ? shader.renderQueue : 2000; set => queue = value; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public string[] shaderKeywords { get => keywords.ToArray(); set { keywords.Clear(); if (value != null) keywords.UnionWith(value); } }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get { var v = props.Get(Shader.PropertyToID("_MainTex_ST"), new Vector4(1, 1, 0, 0)); return new Vector2(v.x, v.y); } set { var v = props.Get(Shader.PropertyToID("_MainTex_ST"), new Vector4(1, 1, 0, 0)); props.Set(Shader.PropertyToID("_MainTex_ST"), new Vector4(value.x, value.y, v.z, v.w)); } }

        // A property is there once it holds a value (nothing reads the shader's own list here).
        public bool HasProperty(string name) => props.Has(Shader.PropertyToID(name));
        public bool HasProperty(int id) => props.Has(id);

        public void SetFloat(string name, float value) => props.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => props.Set(id, value);
        public void SetInt(string name, int value) => props.Set(Shader.PropertyToID(name), (float)value);
        public void SetInt(int id, int value) => props.Set(id, (float)value);
        public void SetInteger(string name, int value) => props.Set(Shader.PropertyToID(name), (float)value);
        public void SetColor(string name, Color value) => props.Set(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => props.Set(id, value);
        public void SetVector(string name, Vector4 value) => props.Set(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => props.Set(id, value);
        public void SetTexture(string name, Texture value) => props.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => props.Set(id, value);
        public void SetMatrix(int id, Matrix4x4 value) => props.Set(id, value);
        public void SetVectorArray(int id, Vector4[] values) => props.Set(id, (Vector4[])values.Clone());
        public void SetFloatArray(int id, float[] values) => props.Set(id, (float[])values.Clone());

        public float GetFloat(string name) => props.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => props.GetFloat(id);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int id) => (int)props.GetFloat(id);
        public Color GetColor(string name) => props.GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => props.GetColor(id);
        public Vector4 GetVector(string name) => props.GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int id) => props.GetVector(id);
        public Texture GetTexture(string name) => props.Get<Texture>(Shader.PropertyToID(name), null);
        public Texture GetTexture(int id) => props.Get<Texture>(id, null);

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        public void SetOverrideTag(string tag, string value) { if (string.IsNullOrEmpty(value)) tags.Remove(tag); else tags[tag] = value; }
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => tags.TryGetValue(tag, out var v) ? v : defaultValue;
        public void SetShaderPassEnabled(string passName, bool enabled) { }

        public void CopyPropertiesFromMaterial(Material source)
        {
            props.CopyFrom(source.props);
            keywords.Clear(); keywords.UnionWith(source.keywords);
            foreach (var kv in source.tags) tags[kv.Key] = kv.Value;
            queue = source.queue; globalIlluminationFlags = source.globalIlluminationFlags; enableInstancing = source.enableInstancing;
        }
    }

    public sealed partial class MaterialPropertyBlock
    {
        internal readonly PropertyStore props = new PropertyStore();

        public bool isEmpty => props.Values.Count == 0;
        public void Clear() => props.Values.Clear();
        internal void CopyFrom(MaterialPropertyBlock other) => props.CopyFrom(other.props);
        public bool HasProperty(int id) => props.Has(id);
        public bool HasProperty(string name) => props.Has(Shader.PropertyToID(name));

        public void SetFloat(string name, float value) => props.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => props.Set(id, value);
        public void SetInt(int id, int value) => props.Set(id, (float)value);
        public void SetColor(string name, Color value) => props.Set(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => props.Set(id, value);
        public void SetVector(string name, Vector4 value) => props.Set(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => props.Set(id, value);
        public void SetTexture(string name, Texture value) => props.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => props.Set(id, value);
        public void SetMatrix(int id, Matrix4x4 value) => props.Set(id, value);
        public void SetVectorArray(int id, Vector4[] values) => props.Set(id, (Vector4[])values.Clone());
        public void SetVectorArray(int id, List<Vector4> values) => props.Set(id, values.ToArray());
        public void SetFloatArray(int id, float[] values) => props.Set(id, (float[])values.Clone());
        public void SetFloatArray(int id, List<float> values) => props.Set(id, values.ToArray());

        public float GetFloat(string name) => props.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => props.GetFloat(id);
        public Color GetColor(string name) => props.GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => props.GetColor(id);
        public Vector4 GetVector(string name) => props.GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int id) => props.GetVector(id);
        public Texture GetTexture(string name) => props.Get<Texture>(Shader.PropertyToID(name), null);
        public Texture GetTexture(int id) => props.Get<Texture>(id, null);
    }
}
