// The stand-in's frame loop: one frame runs the engine's passes in order, then moves time on by 1/60 s.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
    public static class Loop
    {
        public static event Action BeforeFrame, BeforeGUI, AfterGUI, AfterFrame;
        public static bool Quitting;
        public static int ExitCode;
        public static bool InFrame { get; private set; }
        static bool quitRaised;
        static readonly List<(AsyncOperation op, Action work)> later = new List<(AsyncOperation, Action)>();

        // Work (a scene load, an async load) that finishes at the start of the next frame.
        internal static void Later(AsyncOperation op, Action work) => later.Add((op, work));

        public static void Frames(int n) { for (int i = 0; i < n && !Quitting; i++) Frame(); }
        public static void Wait(float seconds) => Frames((int)Math.Ceiling(seconds / Time.Frame - 1e-4));

        public static void Frame()
        {
            InFrame = true;
            try
            {
                Time.frames++;
                BeforeFrame?.Invoke();
                FinishLater();
                foreach (var b in World.Running())
                    if (!b.started && b.enabledNow && !b.destroyed)
                    {
                        b.started = true;
                        if (Messages.Call(b, "Start") is System.Collections.IEnumerator e && !b.destroyed) b.StartCoroutine(e);
                    }
                Fixed();
                foreach (var b in World.Running()) if (b.started && b.enabledNow && !b.destroyed) Messages.Call(b, "Update");
                Coroutines.Run(Coroutines.Phase.Normal);
                Invokes.Run();
                foreach (var b in World.Running()) if (b.started && b.enabledNow && !b.destroyed) Messages.Call(b, "LateUpdate");
                BeforeGUI?.Invoke();
                // OnGUI runs once a frame here; Unity calls it once per GUI event, at least for
                // layout and repaint, so several times a frame.
                foreach (var b in World.Running()) if (b.enabledNow && !b.destroyed) Messages.Call(b, "OnGUI");
                AfterGUI?.Invoke();
                Coroutines.Run(Coroutines.Phase.EndOfFrame);
                // Destruction comes after the end-of-frame coroutines here; Unity destroys queued
                // objects before rendering, so before those coroutines resume.
                World.DestroyDue();
                AfterFrame?.Invoke();
                // Each frame adds the same step here, where Unity uses the real time the frame
                // took.
                Time.Advance();
            }
            finally { InFrame = false; }
            if (Quitting) RaiseQuit();
        }

        static void FinishLater()
        {
            var due = later.ToArray();
            later.Clear();
            foreach (var (op, work) in due)
            {
                if (!op.allowSceneActivation) { later.Add((op, work)); continue; }
                op.onDone = work;
                op.Finish();
            }
        }

        // FixedUpdate as many times as the game time that has passed asks for.
        static void Fixed()
        {
            while (Time.fixedNow + Time.fixedDeltaTime <= Time.now + 1e-6)
            {
                Time.fixedNow += Time.fixedDeltaTime;
                Time.inFixed = true;
                try
                {
                    foreach (var b in World.Running()) if (b.started && b.enabledNow && !b.destroyed) Messages.Call(b, "FixedUpdate");
                    Coroutines.Run(Coroutines.Phase.Fixed);
                }
                finally { Time.inFixed = false; }
            }
        }

        // OnApplicationQuit for every behaviour and Application.quitting, once.
        internal static void RaiseQuit()
        {
            if (quitRaised) return;
            quitRaised = true;
            foreach (var b in World.Behaviours.ToArray()) if (!b.destroyed) Messages.Call(b, "OnApplicationQuit");
            Application.RaiseQuitting();
            PlayerPrefs.SaveIfLoaded();
        }

        internal static void Reset() { later.Clear(); Quitting = false; ExitCode = 0; quitRaised = false; InFrame = false; }
    }
}
