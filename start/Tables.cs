// The scene table and the prefab table: for each scene and network prefab, the objects and
// components that src expects there and that nothing in src creates. No level and no art.
using System;
using System.Reflection;
using UnityEngine;
using Husk.UI;

namespace Start
{
    public static class Tables
    {
        public const string FirstScene = "MainMenu";

        /// <summary>Hands both tables to the stand-in. Tests call it too.</summary>
        public static void Install()
        {
            StandIn.Scenes.Table["MainMenu"] = MainMenu;
        }

        static void MainMenu()
        {
            new GameObject("Main Menu").AddComponent<MainMenuScreen>();
        }

        /// <summary>Sets a serialized field, as the editor would have.</summary>
        static T Set<T>(T component, string field, object value) where T : Component
        {
            var f = typeof(T).GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new MissingFieldException(typeof(T).Name, field);
            f.SetValue(component, value);
            return component;
        }
    }
}
