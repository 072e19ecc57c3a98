// Stand-in for the game engine's Application, Debug and Resources (UnityEngine).
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>The game's data folder: environment variable UNITY_DATA_PATH (read on each call) if set,
        /// else the folder "Data" beside the running program.</summary>
        public static string dataPath
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("UNITY_DATA_PATH");
                return string.IsNullOrEmpty(env) ? Path.Combine(AppContext.BaseDirectory, "Data") : env;
            }
        }
    }

    public static class Debug
    {
        public static void LogError(object message) { Console.WriteLine(message); }
        public static void LogException(Exception exception) { Console.WriteLine(exception); }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones and prefabs included (destroyed ones not).</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.LiveObjects().OfType<T>().Where(o => !o.destroyed).ToArray(); }
    }
}
