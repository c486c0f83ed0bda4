// The program's start: does the engine's part of starting the game (the scene and prefab
// tables, boot, then the typed commands from standard input).
using System;

namespace Start
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Tables.Install();
            StandIn.Boot.Run(typeof(Husk.Core.GameManager).Assembly, Tables.FirstScene, args);
            StandIn.Commands.Read(Console.In, Console.Out);
            return StandIn.Loop.ExitCode;
        }
    }
}
