using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Husk.Net;
using Husk.UI;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace Husk.Core
{
    /// <summary>
    /// Does what GraphicsApi decides.
    /// <para>
    /// Unity picks the interface before any code of ours has run, so a change can only take effect by starting the whole game again with a command line that asks for the other one. A relaunched run that did not get the interface it asked for records that, so it is not asked for again; a change not yet confirmed is either offered for keeping or reverted.
    /// </para>
    /// </summary>
    public static class GraphicsApiLauncher
    {
        /// <summary>What this run was started with, as Unity left it.</summary>
        private static string[] Arguments => Environment.GetCommandLineArgs().Skip(1).ToArray();

        /// <summary>What this machine is asked for now.</summary>
        public static GraphicsDeviceType Wanted => GraphicsApi.Wanted(GameSettings.DirectX, PcDescription.ThisPc());

        /// <summary>Whether the interface the settings want differs from the one this run draws with, so the game has to start again for it to take effect.</summary>
        public static bool NeedsRestart => !Application.isEditor && Wanted != SystemInfo.graphicsDeviceType &&
            (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Direct3D11 ||
             SystemInfo.graphicsDeviceType == GraphicsDeviceType.Direct3D12);

        /// <summary>
        /// Runs once per start. By then Unity has already fixed the interface this run draws with.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void AtStart()
        {
            if (Application.isEditor)
            {
                return;
            }
            string[] arguments = Arguments;
            GraphicsDeviceType wanted = Wanted;
            GraphicsDeviceType inUse = SystemInfo.graphicsDeviceType;
            // Only Restart's command line adds this flag, so it marks a run this code started.
            bool relaunched = arguments.Any(a => string.Equals(a, GraphicsApi.RelaunchFlag, StringComparison.OrdinalIgnoreCase));
            bool onDirectX = inUse == GraphicsDeviceType.Direct3D11 || inUse == GraphicsDeviceType.Direct3D12;
            // Only a relaunch can detect a refusal: it asked for wanted, and Unity started on
            // something else.
            if (relaunched && onDirectX && inUse != wanted)
            {
                // Recorded before anything else can go wrong at this moment, so the note survives.
                GameSettings.DirectXRefused = wanted;
                GameSettings.Save();
                Debug.LogWarning("[HUSK] Asked for " + GraphicsApi.NameOf(wanted) + " but started with " +
                    GraphicsApi.NameOf(inUse) + "; it will not be asked for again.");
            }
            // Servers, test runs and other interfaces are neither asked nor prompted.
            bool decidedByOthers = CoopLaunch.IsDedicatedServer || CoopLaunch.TestClientAddress != null ||
                GameSettings.MuteForTests || !onDirectX;
            switch (GraphicsStaging.Decide(
                GameSettings.PendingApiFrom >= 0, GameSettings.PendingApiTried, inUse, wanted,
                GameSettings.DirectXRefused, decidedByOthers))
            {
                case GraphicsStaging.StartDecision.AskToKeep:
                    GameSettings.PendingApiTried = true; // this run was drawn; a crash now is a crash, not an undrawn run
                    GameSettings.Save();
                    GraphicsConfirmPrompt.Show();
                    // No relaunch while a change is waiting to be kept or reverted.
                    return;
                case GraphicsStaging.StartDecision.Revert:
                    Debug.LogWarning("[HUSK] The change to " + GraphicsApi.NameOf(wanted) + " was never confirmed: back to the DirectX before it.");
                    GraphicsStaging.RevertApi();
                    wanted = Wanted; // the setting names the interface from before the change again
                    break;
            }
            // A relaunched run never relaunches again, whatever was decided above.
            if (relaunched)
            {
                return;
            }
            if (GraphicsApi.ShouldRelaunch(new GraphicsApi.Start
            {
                choice = GameSettings.DirectX,
                pc = PcDescription.ThisPc(),
                inUse = inUse,
                arguments = arguments,
                editor = Application.isEditor,
                server = CoopLaunch.IsDedicatedServer,
                testClient = CoopLaunch.TestClientAddress != null,
                tests = GameSettings.MuteForTests,
                refused = GameSettings.DirectXRefused
            }))
            {
                Restart(wanted);
            }
        }

        /// <summary>Starts the game again on the given interface, and closes this run. Returns false on anything that means it did not happen, and the game carries on as it is.</summary>
        public static bool Restart(GraphicsDeviceType api)
        {
            if (Application.isEditor)
            {
                return false;
            }
            try
            {
                // Uses the executable that is running, so the relaunch starts this same build.
                string exe = Process.GetCurrentProcess().MainModule.FileName;
                Debug.Log("[HUSK] Starting again with " + GraphicsApi.NameOf(api));
                // With UseShellExecute off, the command line goes straight to the executable
                // exactly as Arguments built it.
                Process.Start(new ProcessStartInfo(exe, GraphicsApi.Arguments(Arguments, api))
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(exe)
                });
                // Quits only after the new process has started; if Start throws, this run carries
                // on.
                Application.Quit();
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[HUSK] Could not start the game again: " + e.Message);
                return false;
            }
        }
    }
}
