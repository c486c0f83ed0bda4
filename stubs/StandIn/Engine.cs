// The stand-in's reset: clears every object, scene, time and static event of the engine between test runs.
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StandIn
{
    public static class Engine
    {
        // Each area adds its own reset here.
        public static event Action OnReset;

        public static void Reset()
        {
            World.Clear();
            Coroutines.All.Clear();
            Invokes.Clear();
            Loop.Reset();
            UnityEngine.Time.Reset();
            SceneManager.Reset();
            Application.ResetEvents();
            Screen.Reset();
            Cursor.Reset();
            PlayerPrefs.Reset();
            Resources.Reset();
            Prefabs.Reset();
            Boot.Args = new string[0];
            OnReset?.Invoke();
        }
    }
}
