// Stand-in for UnityEngine.JsonUtility: public and [SerializeField] fields, nested [Serializable] types, arrays and lists, enums as numbers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public partial class JsonUtility
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly HashSet<Type> EngineBases = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject) };

        // The fields the engine would serialize, base class first, in declaration order.
        internal static List<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && !EngineBases.Contains(t); t = t.BaseType) chain.Insert(0, t);
            var list = new List<FieldInfo>();
            foreach (var t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && Serializable(f.FieldType))
                        list.Add(f);
            return list;
        }

        internal static Type ElementType(Type t) =>
            t.IsArray && t.GetArrayRank() == 1 ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;

        internal static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum || typeof(Object).IsAssignableFrom(t)) return true;
            var e = ElementType(t);
            if (e != null) return ElementType(e) == null && Serializable(e);
            if (t.IsAbstract || t.IsInterface || t.IsPointer || typeof(Delegate).IsAssignableFrom(t)) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) || (t.IsValueType && t.Namespace != null && t.Namespace.StartsWith("UnityEngine"));
        }

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            if (obj.GetType().IsPrimitive || obj is string || ElementType(obj.GetType()) != null) return "{}";
            WriteObject(sb, obj, obj.GetType(), 0, prettyPrint);
            return sb.ToString();
        }

        static void Newline(StringBuilder sb, int indent, bool pretty) { if (pretty) sb.Append('\n').Append(' ', indent * 4); }

        static void WriteObject(StringBuilder sb, object obj, Type type, int indent, bool pretty)
        {
            if (obj == null) obj = New(type);
            (obj as ISerializationCallbackReceiver)?.OnBeforeSerialize();
            var fields = Fields(type);
            sb.Append('{');
            for (int i = 0; i < fields.Count; i++)
            {
                if (i > 0) sb.Append(',');
                Newline(sb, indent + 1, pretty);
                sb.Append(JsonSerializer.Serialize(fields[i].Name)).Append(pretty ? ": " : ":");
                WriteValue(sb, fields[i].GetValue(obj), fields[i].FieldType, indent + 1, pretty);
            }
            if (fields.Count > 0) Newline(sb, indent, pretty);
            sb.Append('}');
        }

        static void WriteValue(StringBuilder sb, object v, Type t, int indent, bool pretty)
        {
            if (t == typeof(string)) sb.Append(JsonSerializer.Serialize((string)v ?? ""));
            else if (t == typeof(bool)) sb.Append((bool)v ? "true" : "false");
            else if (t == typeof(float)) sb.Append(((float)v).ToString("R", Inv));
            else if (t == typeof(double)) sb.Append(((double)v).ToString("R", Inv));
            else if (t == typeof(char)) sb.Append((int)(char)v);
            else if (t.IsEnum) sb.Append(Convert.ToInt64(v, Inv).ToString(Inv));
            else if (t.IsPrimitive) sb.Append(Convert.ToString(v, Inv));
            else if (typeof(Object).IsAssignableFrom(t)) sb.Append("{\"instanceID\":").Append(v is Object o && o != null ? o.GetInstanceID() : 0).Append('}');
            else if (ElementType(t) is Type e)
            {
                var items = v == null ? new object[0] : ((IEnumerable)v).Cast<object>().ToArray();
                sb.Append('[');
                for (int i = 0; i < items.Length; i++)
                {
                    if (i > 0) sb.Append(',');
                    Newline(sb, indent + 1, pretty);
                    WriteValue(sb, items[i], e, indent + 1, pretty);
                }
                if (items.Length > 0) Newline(sb, indent, pretty);
                sb.Append(']');
            }
            else WriteObject(sb, v, t, indent, pretty);
        }

        static object New(Type t) => t.IsValueType ? Activator.CreateInstance(t) : Activator.CreateInstance(t, true);

        static JsonDocument Parse(string json)
        {
            try { return JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (typeof(MonoBehaviour).IsAssignableFrom(type) || typeof(ScriptableObject).IsAssignableFrom(type))
                throw new ArgumentException($"Cannot deserialize JSON to new instances of type '{type.Name}.'");
            if (string.IsNullOrWhiteSpace(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            using var doc = Parse(json);
            var obj = New(type);
            if (doc.RootElement.ValueKind == JsonValueKind.Object) obj = ReadObject(doc.RootElement, type, obj);
            return obj;
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrWhiteSpace(json)) return;
            using var doc = Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object) ReadObject(doc.RootElement, objectToOverwrite.GetType(), objectToOverwrite);
        }

        static object ReadObject(JsonElement e, Type type, object target)
        {
            target ??= New(type);
            foreach (var f in Fields(type))
                if (e.TryGetProperty(f.Name, out var v) || TryFormerName(e, f, out v))
                    f.SetValue(target, ReadValue(v, f.FieldType, f.GetValue(target)));
            (target as ISerializationCallbackReceiver)?.OnAfterDeserialize();
            return target;
        }

        static bool TryFormerName(JsonElement e, FieldInfo f, out JsonElement v)
        {
            foreach (var a in f.GetCustomAttributes<Serialization.FormerlySerializedAsAttribute>())
                if (e.TryGetProperty(a.oldName, out v)) return true;
            v = default;
            return false;
        }

        static object ReadValue(JsonElement v, Type t, object existing)
        {
            try
            {
                if (t == typeof(string)) return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Null ? existing : v.GetRawText();
                if (t == typeof(bool)) return v.ValueKind == JsonValueKind.True || (v.ValueKind != JsonValueKind.False && existing is bool b && b);
                if (t.IsEnum)
                    return v.ValueKind == JsonValueKind.String ? Enum.Parse(t, v.GetString(), true) : Enum.ToObject(t, v.GetInt64());
                if (t == typeof(char)) return (char)v.GetInt32();
                if (v.ValueKind != JsonValueKind.Number && t.IsPrimitive) return existing;
                if (t == typeof(float)) return (float)v.GetDouble();
                if (t == typeof(double)) return v.GetDouble();
                if (t.IsPrimitive) return Convert.ChangeType(v.GetDecimal(), t, Inv);
                if (typeof(Object).IsAssignableFrom(t)) return existing;
                if (ElementType(t) is Type et)
                {
                    if (v.ValueKind != JsonValueKind.Array) return existing;
                    var items = v.EnumerateArray().Select(x => ReadValue(x, et, et.IsValueType ? Activator.CreateInstance(et) : null)).ToList();
                    if (t.IsArray) { var arr = Array.CreateInstance(et, items.Count); for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i); return arr; }
                    var list = (IList)Activator.CreateInstance(t);
                    foreach (var x in items) list.Add(x);
                    return list;
                }
                if (v.ValueKind != JsonValueKind.Object) return existing;
                return ReadObject(v, t, existing);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidOperationException || ex is OverflowException || ex is ArgumentException)
            {
                return existing;
            }
        }
    }
}
