// The stand-in's object registry: every live GameObject, behaviour and ScriptableObject, and the message rules.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StandIn
{
    internal static class World
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<ScriptableObject> Scriptables = new List<ScriptableObject>();
        static readonly List<(UnityEngine.Object obj, float due)> doomed = new List<(UnityEngine.Object, float)>();
        static int counter;
        internal static int Quiet;               // > 0: objects are being built; no messages yet
        internal static bool BuildingPrefab;     // new objects are prefab templates
        internal static int BuildingScene;       // handle of the scene being built, else 0

        internal static void Register(GameObject go)
        {
            Objects.Add(go);
            go.template = BuildingPrefab;
            go.sceneHandle = BuildingScene != 0 ? BuildingScene : SceneManager.GetActiveScene().h;
        }

        internal static int RootIndex(GameObject go)
        {
            int i = 0;
            foreach (var g in Objects) { if (g == go) return i; if (g.transform.parent == null && g.sceneHandle == go.sceneHandle) i++; }
            return 0;
        }

        internal static void Added(Component c)
        {
            c.order = ++counter;
            if (c is MonoBehaviour mb) Behaviours.Add(mb);
            if (Quiet == 0 && c.gameObject.activeInHierarchy) Wake(c);
        }

        // Awake (once) and OnEnable for a component whose object is active.
        static void Wake(Component c)
        {
            if (c.destroyed) return;
            if (!c.awoken) { c.awoken = true; if (c is MonoBehaviour m) Messages.Call(m, "Awake"); }
            if (c.destroyed || !c.gameObject.activeInHierarchy) return;
            if (c is Behaviour b && b.enabled && !b.enabledNow) { b.enabledNow = true; if (b is MonoBehaviour m) Messages.Call(m, "OnEnable"); }
            else if (!(c is Behaviour)) c.enabledNow = true;
        }

        static List<Component> ActiveComponents(GameObject go, bool activeOnly)
        {
            var list = new List<Component>();
            void Walk(GameObject g)
            {
                if (activeOnly && !g.activeSelf && g != go) return;
                list.AddRange(g.components);
                foreach (var t in g.transform.children) Walk(t.gameObject);
            }
            Walk(go);
            return list;
        }

        internal static void Activate(GameObject go)
        {
            if (Quiet > 0 || !go.activeInHierarchy) return;
            var list = ActiveComponents(go, true);
            list.Sort((a, b) => Messages.Order(a).CompareTo(Messages.Order(b)));
            foreach (var c in list) if (c.gameObject.activeInHierarchy) Wake(c);
        }

        internal static void Deactivate(GameObject go)
        {
            if (Quiet > 0) return;
            foreach (var c in ActiveComponents(go, true))
            {
                if (c is MonoBehaviour m) Coroutines.Stop(m, _ => true);
                if (!c.enabledNow) continue;
                c.enabledNow = false;
                if (c is MonoBehaviour mb) Messages.Call(mb, "OnDisable");
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (Quiet > 0 || b.gameObject == null || !b.gameObject.activeInHierarchy) return;
            if (b.enabled) Wake(b);
            else if (b.enabledNow) { b.enabledNow = false; if (b is MonoBehaviour m) Messages.Call(m, "OnDisable"); }
        }

        internal static void AwakeScriptable(ScriptableObject so)
        {
            Messages.Call(so, "Awake");
            if (so.destroyed) return;
            so.enabledNow = true;
            Messages.Call(so, "OnEnable");
        }

        internal static void QueueDestroy(UnityEngine.Object o, float delay)
        {
            if (doomed.Any(d => ReferenceEquals(d.obj, o))) return;
            doomed.Add((o, Time.time + Math.Max(0f, delay)));
        }

        // At the end of the frame: destroy what is due.
        internal static void DestroyDue()
        {
            var due = doomed.Where(d => d.due <= Time.time + 1e-6f).ToList();
            doomed.RemoveAll(d => d.due <= Time.time + 1e-6f);
            foreach (var d in due) DestroyNow(d.obj);
        }

        internal static void DestroyNow(UnityEngine.Object o)
        {
            if (o.destroyed) return;
            switch (o)
            {
                case GameObject go:
                    var all = ActiveComponents(go, false);
                    foreach (var c in all)
                        if (c.enabledNow) { c.enabledNow = false; if (c is MonoBehaviour m) Messages.Call(m, "OnDisable"); }
                    foreach (var c in all)
                        if (c.awoken && c is MonoBehaviour m && !c.destroyed) Messages.Call(m, "OnDestroy");
                    var p = go.transform.parent;
                    if (p != null) p.children.Remove(go.transform);
                    foreach (var c in all) Gone(c);
                    break;
                // A Transform passed here is removed and its object marked destroyed, while Unity
                // refuses to destroy a Transform and logs an error.
                case Component c:
                    if (c.enabledNow) { c.enabledNow = false; if (c is MonoBehaviour m) Messages.Call(m, "OnDisable"); }
                    if (c.awoken && c is MonoBehaviour mb) Messages.Call(mb, "OnDestroy");
                    c.gameObject.components.Remove(c);
                    Gone(c);
                    break;
                case ScriptableObject so:
                    if (so.enabledNow) { so.enabledNow = false; Messages.Call(so, "OnDisable"); }
                    Messages.Call(so, "OnDestroy");
                    so.destroyed = true;
                    Scriptables.Remove(so);
                    break;
                default:
                    o.destroyed = true;
                    break;
            }
        }

        static void Gone(Component c)
        {
            if (c.destroyed) return;
            c.destroyed = true;
            if (c is MonoBehaviour m) { Behaviours.Remove(m); Coroutines.Stop(m, _ => true); Invokes.Cancel(m, null); }
            if (c is Transform t) { t.gameObject.destroyed = true; Objects.Remove(t.gameObject); }
            c.StandInDestroyed();
        }

        // The behaviours that get frame messages, in execution order.
        internal static List<MonoBehaviour> Running()
        {
            var list = Behaviours.Where(b => !b.destroyed && b.enabledNow).ToList();
            list.Sort((a, b) => Messages.Order(a).CompareTo(Messages.Order(b)));
            return list;
        }

        internal static void Clear()
        {
            foreach (var go in Objects.ToArray()) { go.destroyed = true; foreach (var c in go.components) c.destroyed = true; }
            foreach (var so in Scriptables.ToArray()) so.destroyed = true;
            Objects.Clear(); Behaviours.Clear(); Scriptables.Clear(); doomed.Clear();
            Quiet = 0; BuildingPrefab = false; BuildingScene = 0;
        }
    }
}
