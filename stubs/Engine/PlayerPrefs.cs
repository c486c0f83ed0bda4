// Stand-in for UnityEngine.PlayerPrefs: kept in PlayerPrefs.json under Application.persistentDataPath, read when first used.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public partial class PlayerPrefs
    {
        // Each value is kept as its kind and text: "i:5", "f:0.5", "s:text".
        static Dictionary<string, string> prefs;
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        static Dictionary<string, string> Prefs
        {
            get
            {
                if (prefs != null) return prefs;
                prefs = new Dictionary<string, string>();
                try { if (File.Exists(FilePath)) prefs = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? prefs; }
                catch (JsonException) { }
                return prefs;
            }
        }
        static string Get(string key, char kind) => Prefs.TryGetValue(key, out var v) && v.Length >= 2 && v[0] == kind ? v.Substring(2) : null;

        public static void SetInt(string key, int value) => Prefs[key] = "i:" + value.ToString(Inv);
        public static void SetFloat(string key, float value) => Prefs[key] = "f:" + value.ToString("R", Inv);
        public static void SetString(string key, string value) => Prefs[key] = "s:" + (value ?? "");
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => int.TryParse(Get(key, 'i'), NumberStyles.Integer, Inv, out var i) ? i : defaultValue;
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) => float.TryParse(Get(key, 'f'), NumberStyles.Float, Inv, out var f) ? f : defaultValue;
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => Get(key, 's') ?? defaultValue;
        public static bool HasKey(string key) => Prefs.ContainsKey(key);
        public static void DeleteKey(string key) => Prefs.Remove(key);
        public static void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(Prefs, new JsonSerializerOptions { WriteIndented = true }));

        // The engine writes the prefs when the application quits.
        internal static void SaveIfLoaded() { if (prefs != null) Save(); }
        internal static void Reset() => prefs = null;
    }
}
