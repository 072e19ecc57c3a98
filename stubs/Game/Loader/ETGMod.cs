// Stand-in for the mod loader's ETGMod API: module loading and quit, the component hooks (Objects), the loader
// events raised by the game (AIActor, Chest), the databases (Items, Strings) and RemovePrefix.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public delegate void ComponentHook(Component c);

public static class ETGMod
{
    static readonly List<ETGModule> modules = new List<ETGModule>();

    /// <summary>Loads the modules of an assembly as the loader does: finds the non-abstract ETGModule subclasses,
    /// constructs them, calls Init on all, creates the loader's main behaviour, then calls Start on all.</summary>
    public static void LoadModules(Assembly asm)
    {
        List<ETGModule> found = asm.GetTypes().Where(t => t.IsSubclassOf(typeof(ETGModule)) && !t.IsAbstract)
            .Select(t => (ETGModule)Activator.CreateInstance(t)).ToList();
        modules.AddRange(found);
        foreach (ETGModule m in found) m.Init();
        if (ETGModMainBehaviour.Instance == null)
        {
            GameObject go = new GameObject("ETGModMainBehaviour");
            UnityEngine.Object.DontDestroyOnLoad(go);
            ETGModMainBehaviour.Instance = go.AddComponent<ETGModMainBehaviour>();
        }
        foreach (ETGModule m in found) m.Start();
    }

    /// <summary>The game's quit: behaviours get OnDisable, then each module's Exit.</summary>
    public static void Quit()
    {
        EngineLoop.Quit();
        foreach (ETGModule m in modules) m.Exit();
    }

    public static string RemovePrefix(this string str, string prefix)
    {
        return str.StartsWith(prefix, StringComparison.Ordinal) ? str.Substring(prefix.Length) : str;
    }

    /// <summary>Callbacks run for each component of the given type (or a subtype) added to an object.</summary>
    public static class Objects
    {
        static readonly List<KeyValuePair<Type, ComponentHook>> hooks = new List<KeyValuePair<Type, ComponentHook>>();

        static Objects() { GameObject.ComponentAdded += OnComponentAdded; }

        public static void AddHook<T>(ComponentHook hook) where T : Component { AddHook(typeof(T), hook); }

        public static void AddHook(Type type, ComponentHook hook)
        {
            lock (hooks) hooks.Add(new KeyValuePair<Type, ComponentHook>(type, hook));
        }

        public static void RemoveHook(Type type, ComponentHook hook)
        {
            lock (hooks)
            {
                int i = hooks.FindLastIndex(p => p.Key == type && p.Value == hook);
                if (i >= 0) hooks.RemoveAt(i);
            }
        }

        static void OnComponentAdded(Component c)
        {
            KeyValuePair<Type, ComponentHook>[] now;
            lock (hooks) now = hooks.ToArray();
            foreach (KeyValuePair<Type, ComponentHook> p in now) if (p.Key.IsInstanceOfType(c)) p.Value(c);
        }
    }

    /// <summary>Raised by an enemy's start (AIActor.Start of the game).</summary>
    public static class AIActor
    {
        public static Action<global::AIActor> OnPreStart;
        public static Action<global::AIActor> OnBlackPhantomnessCheck;
        public static Action<global::AIActor> OnPostStart;
    }

    /// <summary>Raised by a chest's open, after its contents are rolled.</summary>
    public static class Chest
    {
        public static Action<global::Chest, PlayerController> OnPostOpen;
    }

    public static class Databases
    {
        public static readonly ItemDB Items = new ItemDB();
        public static readonly StringDB Strings = new StringDB();
    }
}
