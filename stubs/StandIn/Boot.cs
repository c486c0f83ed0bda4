// The stand-in's start: the game's [RuntimeInitializeOnLoadMethod] hooks by load type around the first scene.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace StandIn
{
    public static class Boot
    {
        // The command line the game sees (Application.isBatchMode reads it).
        public static string[] Args = new string[0];

        public static void Run(Assembly game, string firstScene, string[] args)
        {
            Args = args ?? new string[0];
            var hooks = game.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.a != null && x.m.GetParameters().Length == 0 && !x.m.ContainsGenericParameters)
                .ToList();
            void RunAll(RuntimeInitializeLoadType type)
            {
                foreach (var (m, _) in hooks.Where(x => x.a.loadType == type))
                {
                    try { m.Invoke(null, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                }
            }
            RunAll(RuntimeInitializeLoadType.SubsystemRegistration);
            RunAll(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunAll(RuntimeInitializeLoadType.BeforeSplashScreen);
            RunAll(RuntimeInitializeLoadType.BeforeSceneLoad);
            if (!string.IsNullOrEmpty(firstScene)) Scenes.Load(firstScene);
            RunAll(RuntimeInitializeLoadType.AfterSceneLoad);
        }
    }
}
