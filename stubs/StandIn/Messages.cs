// The stand-in's message calls by reflection (Awake, Update, ...), coroutines and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace StandIn
{
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static MethodInfo Find(Type type, string name)
        {
            if (cache.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                m = t.GetMethods(Flags).FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethodDefinition);
                if (m != null) break;
            }
            cache[(type, name)] = m;
            return m;
        }

        internal static bool Has(object target, string name) => Find(target.GetType(), name) != null;

        // Calls a message if the type has it; an exception is logged, as the engine does.
        internal static object Call(object target, string name, object arg = null)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(target, m.GetParameters().Length == 1 ? new[] { arg } : null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target as UnityEngine.Object); }
            return null;
        }

        internal static int ExecutionOrder(Type t)
        {
            if (orders.TryGetValue(t, out var o)) return o;
            // Only the DefaultExecutionOrder attribute counts here; Unity also applies the
            // project's Script Execution Order settings, which this stub doesn't read.
            var a = t.GetCustomAttribute<DefaultExecutionOrder>(true);
            return orders[t] = a?.order ?? 0;
        }
        /// <summary>
        /// Scripts with equal order run in the order their components were added, an order Unity
        /// doesn't guarantee.
        /// </summary>
        internal static long Order(Component c) => ((long)ExecutionOrder(c.GetType()) << 32) + c.order;
    }

    internal static class Coroutines
    {
        internal static readonly List<Coroutine> All = new List<Coroutine>();
        internal enum Phase { Normal, Fixed, EndOfFrame }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string method)
        {
            var c = new Coroutine { owner = owner, root = routine, method = method };
            c.stack.Push(routine);
            All.Add(c);
            Step(c);
            return c;
        }

        internal static void Stop(MonoBehaviour owner, Func<Coroutine, bool> which)
        {
            foreach (var c in All.ToArray()) if (ReferenceEquals(c.owner, owner) && which(c)) c.Stop();
        }

        static bool Ready(Coroutine c, Phase phase)
        {
            switch (c.waiting)
            {
                case WaitForEndOfFrame _: return phase == Phase.EndOfFrame;
                case WaitForFixedUpdate _: return phase == Phase.Fixed;
                case WaitForSeconds w: return phase == Phase.Normal && Time.time >= c.waitStart + w.seconds - 1e-5f;
                case CustomYieldInstruction y: return phase == Phase.Normal && !y.keepWaiting;
                case AsyncOperation op: return phase == Phase.Normal && op.isDone;
                case Coroutine other: return phase == Phase.Normal && other.done;
                default: return phase == Phase.Normal && c.stepFrame != Time.frameCount;
            }
        }

        // Runs the coroutine to its next yield.
        static void Step(Coroutine c)
        {
            c.stepFrame = Time.frameCount;
            while (!c.done)
            {
                var top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, c.owner); c.Stop(); return; }
                if (c.done) return;
                if (!more) { c.stack.Pop(); if (c.stack.Count == 0) { c.Stop(); return; } continue; }
                var y = top.Current;
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.waiting = y;
                c.waitStart = Time.time;
                if (y is Coroutine other && other.done) continue;
                return;
            }
        }

        internal static void Run(Phase phase)
        {
            foreach (var c in All.ToArray())
            {
                if (c.done) continue;
                if (c.owner == null) { c.Stop(); continue; }
                if (Ready(c, phase)) Step(c);
            }
            All.RemoveAll(c => c.done);
        }
    }

    internal static class Invokes
    {
        class Call { public MonoBehaviour owner; public string method; public float due, repeat; public bool gone; }
        static readonly List<Call> calls = new List<Call>();

        internal static void Add(MonoBehaviour owner, string method, float time, float repeat)
        {
            if (Messages.Find(owner.GetType(), method) == null) { Debug.LogError($"Trying to Invoke method: {owner.GetType().Name}.{method} couldn't be called."); return; }
            calls.Add(new Call { owner = owner, method = method, due = Time.time + Math.Max(0, time), repeat = repeat });
        }
        internal static void Cancel(MonoBehaviour owner, string method)
        {
            foreach (var c in calls) if (ReferenceEquals(c.owner, owner) && (method == null || c.method == method)) c.gone = true;
            calls.RemoveAll(c => c.gone);
        }
        internal static bool Any(MonoBehaviour owner, string method) => calls.Any(c => !c.gone && ReferenceEquals(c.owner, owner) && (method == null || c.method == method));

        internal static void Run()
        {
            foreach (var c in calls.ToArray().OrderBy(c => c.due))
            {
                if (c.gone || c.due > Time.time + 1e-5f) continue;
                if (c.owner == null) { c.gone = true; continue; }
                if (c.repeat > 0) c.due += c.repeat; else c.gone = true;
                Messages.Call(c.owner, c.method);
            }
            calls.RemoveAll(c => c.gone);
        }
        internal static void Clear() => calls.Clear();
    }
}
