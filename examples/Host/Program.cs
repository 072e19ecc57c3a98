// The host example: does the mod loader's part. It loads the mod through the loader stand-in (Init, Start),
// advances frames about 60 times a second, runs each standard-input line through the loader console on the
// frame loop, and at the end of input quits as the game does (OnDisable, then the modules' Exit).
// Usage: dotnet run --project examples/Host [game-data-folder]   (the folder that holds Resources/AutoProcess)
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;

class Program
{
    static void Main(string[] args)
    {
        if (args.Length > 0) Environment.SetEnvironmentVariable("UNITY_DATA_PATH", args[0]);
        ETGMod.LoadModules(Assembly.Load("CyreRex"));
        var lines = new BlockingCollection<string>();
        new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        while (!lines.IsCompleted)
        {
            while (lines.TryTake(out string line)) ETGModConsole.RunLine(line);
            UnityEngine.EngineLoop.Frame();
            Thread.Sleep(16);
        }
        ETGMod.Quit();
    }
}
