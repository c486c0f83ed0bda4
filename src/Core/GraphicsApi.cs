using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.Rendering;

namespace Husk.Core
{
    /// <summary>
    /// Which graphics programming interface the game draws with, and why that is its own decision rather than Unity's "Auto".
    /// <para>
    /// Auto picks DirectX 12, or DirectX 11 on a machine with integrated graphics. A choice only takes effect by starting the game again with a command line that asks Unity for it, and an interface a previous run could not start on is not asked for again.
    /// </para>
    /// </summary>
    public static class GraphicsApi
    {
        /// <summary>Put on the command line by the relaunch, so the second run can tell the first one asked for it and leave it alone.</summary>
        public const string RelaunchFlag = "-huskApiRelaunch";

        /// <summary>The interface a choice asks for on this machine. Auto's answer is made here.</summary>
        public static GraphicsDeviceType Wanted(GraphicsApiChoice choice, PcDescription pc)
        {
            // Any choice other than the two DirectX ones is treated as Auto.
            switch (choice)
            {
                case GraphicsApiChoice.DirectX12:
                    return GraphicsDeviceType.Direct3D12;
                case GraphicsApiChoice.DirectX11:
                    return GraphicsDeviceType.Direct3D11;
                default:
                    // Auto: DirectX 11 on integrated graphics, DirectX 12 everywhere else.
                    return pc.IsIntegrated ? GraphicsDeviceType.Direct3D11 : GraphicsDeviceType.Direct3D12;
            }
        }

        /// <summary>What an interface is called where somebody can be asked about it.</summary>
        public static string NameOf(GraphicsDeviceType api)
        {
            // Any other interface is shown by its enum name.
            return api == GraphicsDeviceType.Direct3D12 ? "DirectX 12" :
                api == GraphicsDeviceType.Direct3D11 ? "DirectX 11" : api.ToString();
        }

        /// <summary>The names the options screen puts beside each of its choices, in the order they are offered.</summary>
        public static readonly string[] Names = { "Auto", "DirectX 12", "DirectX 11" };

        private static bool Has(string[] args, string flag)
        {
            // A null argument list has no flags. Matching is whole-word and ignores case.
            if (args != null)
            {
                foreach (string arg in args)
                {
                    if (string.Equals(arg, flag, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Everything that has to hold before the game starts again: that this is the game and not a tool's run, that its own command line did not already name an interface, that it draws with DirectX 11 or 12, and that the one wanted differs and was not refused before.</summary>
        public static bool ShouldRelaunch(Start s)
        {
            if (s.editor || s.server || s.testClient || s.tests)
            {
                return false;
            }
            // A relaunched run never relaunches again, which stops two runs that disagree from
            // restarting each other forever.
            if (Has(s.arguments, RelaunchFlag))
            {
                return false;
            }
            // Batch mode draws nothing at all, so there is no interface to reconsider.
            if (Has(s.arguments, "-batchmode") || Has(s.arguments, "-nographics"))
            {
                return false;
            }
            // A setting somewhere else on the command line is a choice somebody made.
            if (Has(s.arguments, "-force-d3d11") || Has(s.arguments, "-force-d3d12") ||
                Has(s.arguments, "-force-vulkan") || Has(s.arguments, "-force-glcore"))
            {
                return false;
            }
            // Other interfaces were chosen outside these settings, and Arguments can only ask for
            // DirectX.
            if (s.inUse != GraphicsDeviceType.Direct3D11 && s.inUse != GraphicsDeviceType.Direct3D12)
            {
                return false;
            }
            GraphicsDeviceType wanted = Wanted(s.choice, s.pc);
            if (wanted == s.inUse)
            {
                return false;
            }
            // An interface a relaunch already failed to start is not asked for again, so a machine
            // without it does not restart every time.
            if (wanted == s.refused)
            {
                return false;
            }
            return true;
        }

        /// <summary>The command line for the game's next start: every argument it was given, with whichever Direct3D it had asked Unity for replaced by the one this run decided, and the relaunch flag.</summary>
        public static string Arguments(string[] arguments, GraphicsDeviceType api)
        {
            List<string> words = new List<string>();
            if (arguments != null)
            {
                foreach (string word in arguments)
                {
                    // Every earlier -force-d3d word and relaunch flag is dropped, so repeated
                    // relaunches do not pile them up.
                    if (word != null && !word.StartsWith("-force-d3d", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(word, RelaunchFlag, StringComparison.OrdinalIgnoreCase))
                    {
                        words.Add(word);
                    }
                }
            }
            // Anything other than DirectX 11 asks for 12.
            words.Add(api == GraphicsDeviceType.Direct3D11 ? "-force-d3d11" : "-force-d3d12");
            words.Add(RelaunchFlag);
            StringBuilder line = new StringBuilder();
            foreach (string word in words)
            {
                if (line.Length > 0)
                {
                    line.Append(' ');
                }
                // Quoted when empty or containing a space, tab or quote, with inner quotes escaped
                // as \". Example: ["-logFile", "C:\My Logs\h.log"] on DirectX 11 gives -logFile
                // "C:\My Logs\h.log" -force-d3d11 -huskApiRelaunch.
                line.Append(word.Length == 0 || word.IndexOfAny(new[] { ' ', '\t', '"' }) >= 0
                    ? "\"" + word.Replace("\"", "\\\"") + "\"" : word);
            }
            return line.ToString();
        }

        /// <summary>Everything the decision reads, gathered in one place so the tests can give it deliberate values.</summary>
        public struct Start
        {
            public GraphicsApiChoice choice;
            public PcDescription pc;
            public GraphicsDeviceType inUse;
            public string[] arguments;
            public bool editor;
            public bool server;
            public bool testClient;
            public bool tests;
            /// <summary>The interface a previous run already found could not start, recorded by that run.</summary>
            public GraphicsDeviceType refused;
        }
    }
}
