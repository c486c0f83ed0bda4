// The stand-in's command reader: one command a line (frames, wait, scene, quit and every [StandIn.Command] of the stubs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StandIn
{
    // Marks a static method taking the rest of the line as a command.
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandAttribute : Attribute
    {
        public string Name { get; }
        public CommandAttribute(string name) { Name = name; }
    }

    public static class Commands
    {
        // Where commands print (the `scene` listing, errors); Read sets it.
        public static TextWriter Output = Console.Out;

        static Dictionary<string, MethodInfo> Found() =>
            typeof(Commands).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (m, a: m.GetCustomAttribute<CommandAttribute>()))
                .Where(x => x.a != null)
                .GroupBy(x => x.a.Name).ToDictionary(g => g.Key, g => g.First().m);

        public static void Read(TextReader input, TextWriter output)
        {
            Output = output;
            var table = Found();
            string line;
            while (!Loop.Quitting && (line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == "" || line.StartsWith("#")) continue;
                int sp = line.IndexOf(' ');
                string name = sp < 0 ? line : line.Substring(0, sp), rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
                if (name == "quit") break;
                if (!table.TryGetValue(name, out var m)) { output.WriteLine($"error: unknown command '{name}'"); continue; }
                try { m.Invoke(null, new object[] { rest }); }
                catch (TargetInvocationException e) { output.WriteLine($"error: {name}: {(e.InnerException ?? e).Message}"); }
                output.Flush();
            }
            Loop.RaiseQuit();
            output.Flush();
        }

        [Command("frames")]
        static void Frames(string rest)
        {
            if (!int.TryParse(rest, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) || n < 0) throw new ArgumentException("frames takes a whole number");
            Loop.Frames(n);
        }

        [Command("wait")]
        static void Wait(string rest)
        {
            if (!float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out var s) || s < 0) throw new ArgumentException("wait takes seconds");
            Loop.Wait(s);
        }

        [Command("scene")]
        static void ShowScene(string rest)
        {
            var active = SceneManager.GetActiveScene();
            var shown = new List<Scene> { active };
            for (int i = 0; i < SceneManager.sceneCount; i++) if (!shown.Contains(SceneManager.GetSceneAt(i))) shown.Add(SceneManager.GetSceneAt(i));
            shown.Add(SceneManager.DontDestroyScene());
            foreach (var s in shown)
            {
                var roots = s.GetRootGameObjects();
                if (s != active && roots.Length == 0) continue;
                Output.WriteLine(s == active ? $"scene {s.name} (active)" : $"scene {s.name}");
                foreach (var g in roots) Show(g, 1);
            }
        }

        static void Show(GameObject g, int depth)
        {
            var comps = g.GetComponents<Component>().Where(c => !(c is Transform)).Select(c => c.GetType().Name);
            Output.WriteLine($"{new string(' ', depth * 2)}{g.name}{(g.activeSelf ? "" : " (inactive)")}: {string.Join(", ", comps)}");
            foreach (Transform t in g.transform) Show(t.gameObject, depth + 1);
        }
    }
}
