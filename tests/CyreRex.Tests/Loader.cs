// Starts the mod once for the whole test run, the way the loader does, and gives the tests the console
// and the frame loop as the host example uses them.
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyreRex.Tests
{
    public static class Loader
    {
        static readonly object Gate = new object();
        static bool started;
        public static string StartLog = "";

        public static void Start()
        {
            lock (Gate)
            {
                if (started) return;
                started = true;
                StartLog = Capture(() => ETGMod.LoadModules(typeof(CyreRexMain).Assembly));
            }
        }

        /// <summary>Runs a console line as the user types it and returns what was printed.</summary>
        public static string Run(string line)
        {
            Start();
            return Capture(() => ETGModConsole.RunLine(line));
        }

        public static string Capture(Action action)
        {
            var old = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try { action(); }
            finally { Console.SetOut(old); }
            return sw.ToString();
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) UnityEngine.EngineLoop.Frame();
        }
    }
}
