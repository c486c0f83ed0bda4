using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Husk.Core
{
    /// <summary>
    /// One copy of the game at a time. On a normal launch, another running
    /// copy with a window is brought to the front and this one quits; another
    /// copy that has run longer than StuckAfterSeconds without ever showing a
    /// window is ended. With -huskApiRelaunch, another copy is first given
    /// time to exit on its own.
    /// </summary>
    public static class SingleCopy
    {
        /// <summary>
        /// How long another copy may run without a window before it counts as
        /// stuck, in seconds.
        /// </summary>
        public const double StuckAfterSeconds = 60;

        /// <summary>
        /// BeforeSceneLoad comes after StartupTrace.Begin at SubsystemRegistration, so Note writes
        /// into this copy's trail.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Check()
        {
            // Editor and special launches, such as test clients and servers, may run side by side.
            if (Application.isEditor || !StartupTrace.NormalLaunch) return;

            bool waited = Array.Exists(Environment.GetCommandLineArgs(),
                argument => string.Equals(argument, GraphicsApi.RelaunchFlag, StringComparison.OrdinalIgnoreCase));
            try
            {
                using (var self = System.Diagnostics.Process.GetCurrentProcess())
                {
                    // Copies are matched by process name only.
                    foreach (var other in System.Diagnostics.Process.GetProcessesByName(self.ProcessName))
                    {
                        using (other)
                        {
                            if (other.Id == self.Id || other.HasExited) continue;
                            // Waits up to 15 seconds for each other copy.
                            if (waited && other.WaitForExit(15000)) continue;     // it exited while we waited
                            var window = other.MainWindowHandle;
                            // A copy with a window counts as the running game, and this copy gives
                            // way to it.
                            if (window != IntPtr.Zero)
                            {
                                StartupTrace.Note("another copy (" + other.Id + ") is open; bringing it to the front and quitting");
                                BringToFront(window);
                                Application.Quit();
                                // The remaining copies are not looked at.
                                return;
                            }
                            // Both times are local, so the age is in one time frame.
                            double age = (System.DateTime.Now - other.StartTime).TotalSeconds;
                            // A copy that left no trail, or that reached its first frame, is never
                            // ended. Example: a normal launch 90 s old whose trail lacks "first
                            // frame drawn" is ended.
                            if (age > StuckAfterSeconds && StartupTrace.NeverShowedAPicture(other.Id))
                            {
                                // a normal launch that never drew its first frame: stuck
                                StartupTrace.Note("another copy (" + other.Id + ") has run " + (int)age + " s without a window; ending it");
                                other.Kill();
                            }
                        }
                    }
                }
            }
            catch (Exception problem) { StartupTrace.Note("single-copy check skipped: " + problem.Message); }   // a failed check does not stop the launch
            StartupTrace.Note("single-copy check done");
        }

        /// <summary>
        /// Restores the window if it is minimized and brings it to the front.
        /// </summary>
        private static void BringToFront(IntPtr window)
        {
            if (IsIconic(window)) ShowWindow(window, SW_RESTORE);
            SetForegroundWindow(window);
        }

        private const int SW_RESTORE = 9;

        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window, int command);

        /// <summary>
        /// Is this window currently minimized
        /// </summary>
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);

        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);
    }
}
