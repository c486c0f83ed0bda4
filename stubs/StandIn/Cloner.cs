// The stand-in's Instantiate: copies an object tree (or a ScriptableObject) with its fields, pointing references inside the tree at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace StandIn
{
    internal static class Cloner
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, List<FieldInfo>> fieldCache = new Dictionary<Type, List<FieldInfo>>();
        static readonly HashSet<Type> EngineBases = new HashSet<Type> { typeof(UnityEngine.Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject), typeof(Transform), typeof(GameObject) };

        // The fields copied: the game's serialized fields; every field of the stand-ins' own component types.
        static List<FieldInfo> Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var list)) return list;
            list = new List<FieldInfo>();
            for (var t = type; t != null && !EngineBases.Contains(t) && t != typeof(object); t = t.BaseType)
            {
                bool ours = t.Assembly == typeof(Cloner).Assembly;
                foreach (var f in t.GetFields(Flags))
                    if (ours ? !f.IsLiteral : !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && JsonUtility.Serializable(f.FieldType))
                        list.Add(f);
            }
            return fieldCache[type] = list;
        }

        internal static UnityEngine.Object Clone(UnityEngine.Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                copy.name = so.name + "(Clone)";
                Copy(so, copy, new Dictionary<UnityEngine.Object, UnityEngine.Object>());
                World.AwakeScriptable(copy);
                return copy;
            }
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var plain = (UnityEngine.Object)Activator.CreateInstance(original.GetType(), true);
                Copy(original, plain, new Dictionary<UnityEngine.Object, UnityEngine.Object>());
                plain.name = original.name + "(Clone)";
                return plain;
            }

            var map = new Dictionary<UnityEngine.Object, UnityEngine.Object>();
            GameObject root;
            World.Quiet++;
            bool wasPrefab = World.BuildingPrefab;
            World.BuildingPrefab = false;
            try
            {
                root = Tree(source, map);
                foreach (var pair in map.ToArray()) if (pair.Key is Component c && !(c is Transform)) Copy(c, (Component)pair.Value, map);
                root.name = source.name + "(Clone)";
                bool local = parent != null && !worldStays && !position.HasValue;
                if (!local && source.transform.parent != null)
                {
                    root.transform.localPosition = source.transform.position;
                    root.transform.localRotation = source.transform.rotation;
                    root.transform.localScale = source.transform.lossyScale;
                }
                if (parent != null) root.transform.SetParent(parent, !local);
                if (position.HasValue) root.transform.SetPositionAndRotation(position.Value, rotation ?? Quaternion.identity);
            }
            finally { World.Quiet--; World.BuildingPrefab = wasPrefab; }
            if (World.Quiet == 0) World.Activate(root);
            return original is Component oc ? map[oc] : root;
        }

        // The copied objects, quiet: no messages yet.
        static GameObject Tree(GameObject src, Dictionary<UnityEngine.Object, UnityEngine.Object> map)
        {
            var g = new GameObject(src.name) { tag = src.tag, layer = src.layer, hideFlags = src.hideFlags };
            g.active = src.active;
            map[src] = g;
            map[src.transform] = g.transform;
            g.transform.localPosition = src.transform.localPosition;
            g.transform.localRotation = src.transform.localRotation;
            g.transform.localScale = src.transform.localScale;
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(g);
                g.components.Add(copy);
                World.Added(copy);
                if (c is Behaviour b) ((Behaviour)copy).enabled = b.enabled;
                map[c] = copy;
            }
            foreach (var child in src.transform.children)
            {
                var cg = Tree(child.gameObject, map);
                cg.transform.SetParent(g.transform, false);
            }
            return g;
        }

        static void Copy(object from, object to, Dictionary<UnityEngine.Object, UnityEngine.Object> map)
        {
            (from as ISerializationCallbackReceiver)?.OnBeforeSerialize();
            foreach (var f in Fields(from.GetType())) f.SetValue(to, Value(f.GetValue(from), f.FieldType, map));
            (to as ISerializationCallbackReceiver)?.OnAfterDeserialize();
        }

        static object Value(object v, Type t, Dictionary<UnityEngine.Object, UnityEngine.Object> map)
        {
            // A null field stays null in the copy. Unity's serialization does not keep null for a
            // field of a custom serializable class, so a copy made by Unity gets a fresh instance
            // there instead.
            if (v == null) return null;
            if (v is UnityEngine.Object o) return map.TryGetValue(o, out var m) ? m : o;
            var vt = v.GetType();
            if (vt.IsPrimitive || vt.IsEnum || v is string || v is Delegate) return v;
            if (v is Array a && vt.GetArrayRank() == 1)
            {
                var arr = Array.CreateInstance(vt.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) arr.SetValue(Value(a.GetValue(i), vt.GetElementType(), map), i);
                return arr;
            }
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(vt);
                foreach (var x in (IList)v) list.Add(Value(x, vt.GetGenericArguments()[0], map));
                return list;
            }
            if (vt.IsDefined(typeof(SerializableAttribute), false) && vt.Assembly != typeof(Cloner).Assembly && !vt.IsValueType)
            {
                var copy = Activator.CreateInstance(vt, true);
                Copy(v, copy, map);
                return copy;
            }
            if (vt.IsValueType && vt.Assembly != typeof(Cloner).Assembly && vt.IsDefined(typeof(SerializableAttribute), false))
            {
                object copy = Activator.CreateInstance(vt);
                Copy(v, copy, map);
                return copy;
            }
            return v;
        }
    }
}
