// The base of every test: a fresh engine and its own STANDIN_DATA folder, then the game booted
// through the start's own tables, as `dotnet run --project start` does.
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public abstract class GameTest : IDisposable
    {
        protected readonly string DataDir;

        protected GameTest()
        {
            DataDir = Path.Combine(Path.GetTempPath(), "standin-tests", Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("STANDIN_DATA", DataDir);
            StandIn.Engine.Reset();
            Start.Tables.Install();
        }

        /// <summary>Boots the game into its first scene with these switches.</summary>
        protected static void Boot(params string[] args) =>
            StandIn.Boot.Run(typeof(Husk.Core.GameManager).Assembly, Start.Tables.FirstScene, args);

        protected static void Frames(int n) => StandIn.Loop.Frames(n);

        public virtual void Dispose()
        {
            StandIn.Engine.Reset();
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }
}
