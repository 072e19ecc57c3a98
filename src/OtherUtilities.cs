/*
 * Static helpers for a game mod. They cover a null check that bypasses Unity's overloaded
 * equality, a piecewise-linear curve mapping a jam modifier to a default jam chance, and dumps of
 * loaded Unity objects, pickups and the pickup database to standard output. They also include a
 * recursive reflection dumper. That dumper, GetObjectString and GetObjectID share one list of seen
 * objects, so each reference object gets a stable numeric id and is expanded only once, which
 * stops reference cycles. Smaller helpers read a stream into bytes, list loaded assemblies and
 * their manifest resources, and decode bytes with the platform default encoding.
 */
using Brave;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace CyreRex
{
    public static class OtherUtilities
    {
        /// <summary>
        /// Extension method.  Checks if this unity object reference is actually null, bypassing Unity's own equality definition (so a destroyed object is not counted as null).
        /// </summary>
        public static bool IsUnityObjectActuallyNull(this UnityEngine.Object o)
        {
            // Casting to object forces plain reference equality, so a destroyed Unity object whose
            // native side is gone still returns false here, while Unity's own == would report it
            // as null.
            return (object)o == null;
        }
        public static bool IsBossEnemy(AIActor x)
        {
            // Unity's == is used here, so a missing or destroyed actor or health component gives
            // false instead of throwing.
            if (x == null || x.healthHaver == null) return false;
            return x.healthHaver.IsBoss;
        }
        /// <summary>
        /// Converts the given jam modifier value to the default jam chance, assuming no modification.
        /// </summary>
        public static float DefaultJamChanceOfEnemy(float f, bool boss)
        {
            // Clamping keeps the input in the range 0 to 10 before the curve is read.
            if (f < 0.0f) f = 0.0f;
            if (f > 10.0f) f = 10.0f;
            if (boss)
            {
                // Boss curve: zero up to 6, rising linearly to 0.2 at 7, flat until 8, 0.3 at 9
                // and 0.5 at 10. For example, f = 9.5 gives 0.3 + 0.5 * 0.2 = 0.4.
                if (f <= 6.0f) return 0.0f;
                else if (f <= 7.0f) return 0.0f + (f - 6.0f) * 0.2f; //0
                else if (f <= 8.0f) return 0.2f;
                else if (f <= 9.0f) return 0.2f + (f - 8.0f) * 0.1f; //0.2
                else if (f <= 10.0f) return 0.3f + (f - 9.0f) * 0.2f; //0.3
                else return 0.5f;
            }
            else
            {
                // Non-boss curve: linear ramps on 0-1, 2-3, 4-5, 6-7, 8-9 and 9-10, flat between
                // them, reaching 0.01, 0.02, 0.05, 0.1, 0.25 and 0.5. For example, f = 4.5 gives
                // 0.02 + 0.5 * 0.03 = 0.035.
                if (f <= 0.0f) return 0.0f;
                else if (f <= 1.0f) return 0.0f + (f - 0.0f) * 0.01f; //0
                else if (f <= 2.0f) return 0.01f;
                else if (f <= 3.0f) return 0.01f + (f - 2.0f) * 0.01f; //0.01
                else if (f <= 4.0f) return 0.02f;
                else if (f <= 5.0f) return 0.02f + (f - 4.0f) * 0.03f; //0.02
                else if (f <= 6.0f) return 0.05f;
                else if (f <= 7.0f) return 0.05f + (f - 6.0f) * 0.05f; //0.05
                else if (f <= 8.0f) return 0.1f;
                else if (f <= 9.0f) return 0.1f + (f - 8.0f) * 0.15f; //0.1
                else if (f <= 10.0f) return 0.25f + (f - 9.0f) * 0.25f; //0.25
                else return 0.5f;
            }
        }
        public static float DefaultJamChanceOfEnemy(float f, AIActor enemy)
        {
            // A null or health-less actor counts as a non-boss through IsBossEnemy.
            return DefaultJamChanceOfEnemy(f, IsBossEnemy(enemy));
        }
        public static void LogDumpAllResources(bool also_report_to_console = false)
        {
            // FindObjectsOfTypeAll returns every loaded object of the type, including inactive
            // ones and assets, not just those in the scene.
            UnityEngine.Object[] objects = Resources.FindObjectsOfTypeAll<UnityEngine.Object>();
            int countNull = 0;
            int countReal = 0;
            for (int i = 0; i < objects.Length; i++)
            {
                UnityEngine.Object o = objects[i];
                // Unity's overloaded == is true for destroyed objects, so those entries land in
                // the null count even though the array slot holds a reference.
                if (o == null)
                {
                    Console.WriteLine("UnityEngine.Resources[" + i + "]=null");
                    countNull++;
                }
                else
                {
                    // Each line gives the index, runtime type, instance id and name.
                    Console.WriteLine("UnityEngine.Resources[" + i + "]" + "=" + "<" + o.GetType().ToString() + ">" + "{" + o.GetInstanceID() + "}" + " " + "name" + "='" + o.name + "'");
                    countReal++;
                }
            }
            string msg = "Of " + objects.Length + " objects, " + countReal + " were real and " + countNull + " were null.";
            Console.WriteLine(msg);
            // The summary always goes to standard output; the mod console only receives it when
            // requested.
            if (also_report_to_console) { ETGModConsole.Log(msg, false); }
        }
        public static void LogDumpAllPickupObjects(bool also_report_to_console = false)
        {
            PickupObject[] objects = Resources.FindObjectsOfTypeAll<PickupObject>();
            int countNull = 0;
            int countReal = 0;
            int countGun = 0, countPassive = 0, countActive = 0;
            for (int i = 0; i < objects.Length; i++)
            {
                PickupObject o = objects[i];
                string more = "";
                // The type tests run before the null check and stop at the first match, so each
                // pickup adds to at most one of the three type counters.
                if (o is Gun) { more += "Gun"; countGun++; }
                else if (o is PassiveItem) { more += "PassiveItem"; countPassive++; }
                else if (o is PlayerItem) { more += "PlayerItem"; countActive++; }
                if (o == null)
                {
                    Console.WriteLine("UnityEngine.PickupObject[" + i + "]=null");
                    countNull++;
                }
                else
                {
                    // Unlike the resource dump, this line also shows the category label, the tag
                    // and the display name.
                    Console.WriteLine("UnityEngine.PickupObject[" + i + "]" + "=" + "<" + o.GetType().ToString() + ">[" + more + "]" + "{" + o.GetInstanceID()+"}" + " " + "tag" + "='" + o.tag + "'" + " " + "name" + "='" + o.name + "'" + " " + "display" + "='" + o.DisplayName + "'");
                    countReal++;
                }
            }
            string msg = "Of " + objects.Length + " objects, " + countReal + " were real and " + countNull + " were null. " + countGun + " were guns, " + countPassive+ " were passives, and " + countActive+ " were actives.";
            Console.WriteLine(msg);
            if (also_report_to_console) { ETGModConsole.Log(msg, false); }
        }
        public static void LogDumpAllPickupObjectDatabase(bool also_report_to_console = false)
        {
            // The database list is copied to an array and walked the same way as the loaded
            // pickups, with each line labelled by its database index.
            PickupObject[] objects = PickupObjectDatabase.Instance.Objects.ToArray();
            int countNull = 0;
            int countReal = 0;
            int countGun = 0, countPassive = 0, countActive = 0;
            for (int i = 0; i < objects.Length; i++)
            {
                PickupObject o = objects[i];
                string more = "";
                if (o is Gun) { more += "Gun"; countGun++; }
                else if (o is PassiveItem) { more += "PassiveItem"; countPassive++; }
                else if (o is PlayerItem) { more += "PlayerItem"; countActive++; }
                if (o == null)
                {
                    Console.WriteLine("PickupObjectDatabase.Instance.Objects[" + i + "]=null");
                    countNull++;
                }
                else
                {
                    Console.WriteLine("PickupObjectDatabase.Instance.Objects[" + i + "]" + "=" + "<" + o.GetType().ToString() + ">[" + more + "]" + "{" + o.GetInstanceID() + "}" + " " + "tag" + "='" + o.tag + "'" + " " + "name" + "='" + o.name + "'" + " " + "display" + "='" + o.DisplayName + "'");
                    countReal++;
                }
            }
            string msg = "Of " + objects.Length + " objects, " + countReal + " were real and " + countNull + " were null. " + countGun + " were guns, " + countPassive + " were passives, and " + countActive + " were actives.";
            Console.WriteLine(msg);
            if (also_report_to_console) { ETGModConsole.Log(msg, false); }
        }
        public static int ExtraPlayerStatsEnums = 0;
        internal static int GetObjectID(object f_o, List<object> f_logged_objects)
        {
            // Contains and IndexOf use Equals, so objects that override Equals to match share an
            // id. Each lookup is a linear scan of the list.
            if (f_logged_objects.Contains(f_o))
            {
                return f_logged_objects.IndexOf(f_o);
            }
            else
            {
                // A new object is appended and its id is its index. For example, with an empty
                // list, A gives 0, B gives 1 and A again gives 0.
                f_logged_objects.Add(f_o);
                return f_logged_objects.Count - 1;
            }
        }
        internal static string GetObjectString(object f_o, List<object> f_logged_objects, int f_level, string f_prefix)
        {
            string result = "";
            // The indent is one space per nesting level, followed by the caller's label such as
            // "[3]=".
            for (int i = 0; i < f_level; i++) { result += " "; }
            result += f_prefix;
            if (!(f_o is System.ValueType) && f_o != null) {
                // Only non-null reference objects get an {id}, and asking for it registers the
                // object in the shared list as a side effect.
                result += "{" + GetObjectID(f_o, f_logged_objects) + "}";
            }
            if (f_o == null)
            {
                result += "null";
            }
            else
            {
                result += "<" + f_o.GetType().ToString() + "> '";
                if (f_o is Vector2)
                {
                    Vector2 vector = (Vector2)f_o;
                    // The "G" format prints full precision, not Unity's default short vector
                    // format.
                    result += vector.ToString("G");
                }
                else if (f_o is Vector3)
                {
                    Vector3 vector = (Vector3)f_o;
                    result += vector.ToString("G");
                }
                else
                {
                    result += f_o.ToString();
                }
                result += "'";
            }
            if (f_o is Array)
            {
                Array array = (Array)f_o;
                // Arrays get their length appended after the quoted ToString text.
                result += "[" + array.Length + "]";
            }
            return result;
        }
        /// <summary>
        /// This overload formats a value the same way without indent, prefix or id, and it never
        /// touches a seen-object list.
        /// </summary>
        internal static string GetObjectString(object f_o)
        {
            string result = "";
            if (f_o == null)
            {
                result += "null";
            }
            else
            {
                result += "<" + f_o.GetType().ToString() + "> '";
                if (f_o is Vector2)
                {
                    Vector2 vector = (Vector2)f_o;
                    result += vector.ToString("G");
                }
                else if (f_o is Vector3)
                {
                    Vector3 vector = (Vector3)f_o;
                    result += vector.ToString("G");
                }
                else
                {
                    result += f_o.ToString();
                }
                result += "'";
            }
            if (f_o is Array)
            {
                Array array = (Array)f_o;
                result += "[" + array.Length + "]";
            }
            return result;
        }
        public static void LogDumpReflection(object o, List<object> logged_objects = null, int level = 0, string prefix = "")
        {
            // The list is created only on the top-level call and passed down, so ids and the seen
            // set span the whole dump.
            if(logged_objects == null) logged_objects = new List<object>();
            // This must be read before GetObjectString runs, because that call adds the object to
            // the list.
            bool already_logged = logged_objects.Contains(o);
            Console.WriteLine(GetObjectString(o, logged_objects, level, prefix));
            // Null, value types, repeated references and strings are printed once on the line
            // above but never expanded.
            if (o == null) return;
            if (o is System.ValueType) return;
            if (already_logged) return;
            if (o.GetType() == typeof(string)) { return; }
            if (o is System.Array)
            {
                Array array = ((Array)o);
                int array_iterator = 0;
                // Array elements recurse one level deeper, labelled with their index.
                foreach (var thing in array)
                {
                    LogDumpReflection(thing, logged_objects, level + 1, "[" + array_iterator + "]=");
                    array_iterator++;
                }
            }
            else if (o is System.Collections.IList)
            {
                // Non-array lists such as List<T> are expanded the same way as arrays.
                System.Collections.IList array = ((System.Collections.IList)o);
                int array_iterator = 0;
                foreach (var thing in array)
                {
                    LogDumpReflection(thing, logged_objects, level + 1, "[" + array_iterator + "]=");
                    array_iterator++;
                }
            }
            else
            {
                Type t = o.GetType();
                // The walk starts with only the fields declared on the most derived type.
                FieldInfo[] fis = t.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                // Each pass prints the fields of t, then moves to the base type until
                // System.Object, which has no instance fields. A field is skipped at one level
                // when its base type declares a field with the same name, so that name is printed
                // only under the base type's label.
                while (t != typeof(object))
                {
                    Type parent = t.GetBaseType();
                    FieldInfo[] parentFis = parent.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    foreach (FieldInfo fi in fis)
                    {
                        bool inParent = false;
                        foreach (FieldInfo parentFi in parentFis)
                        {
                            if (fi.Name == parentFi.Name)
                            {
                                inParent = true;
                                break;
                            }
                        }
                        if (inParent) continue;
                        object value = null;
                        try
                        {
                            // If reading a field throws, the exception is printed and the field is
                            // still dumped as null.
                            value = fi.GetValue(o);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Exception: " + e.ToString());
                        }
                        // The label shows the type that declares the field and the field name.
                        LogDumpReflection(value, logged_objects, level + 1, "<" + t.ToString() + ">[" + fi.Name + "]=");
                    }
                    t = parent;
                    fis = parentFis;
                }
            }
        }
        public static void LogDumpReflectionSingle(object o)
        {
            // This does the same hierarchy walk as LogDumpReflection but prints each field value
            // by string concatenation, with no recursion and no seen-object tracking.
            if (o == null) return;
            if (o is System.ValueType) return;
            if (o.GetType() == typeof(string)) { return; }
            Type t = o.GetType();
            FieldInfo[] fis = t.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            while (t != typeof(object))
            {
                Type parent = t.GetBaseType();
                FieldInfo[] parentFis = parent.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                foreach (FieldInfo fi in fis)
                {
                    bool inParent = false;
                    foreach (FieldInfo parentFi in parentFis)
                    {
                        if (fi.Name == parentFi.Name)
                        {
                            inParent = true;
                            break;
                        }
                    }
                    if (inParent) continue;
                    object value = null;
                    try
                    {
                        value =fi.GetValue(o);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Exception: " + e.ToString());
                    }
                    Console.WriteLine("<" + t.ToString() + ">[" + fi.Name + "]=" + value);
                }
                t = parent;
                fis = parentFis;
            }
        }
        public static byte[] StreamToByteArray(Stream input)
        {
            // The stream is copied in 16 KB chunks from its current position until Read returns 0.
            // The input is neither rewound nor closed.
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }
        public static void LogAllActiveAssemblies()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Console.WriteLine("Assembly: " + assembly.ToString());
            }
        }
        public static void LogResourcesInAssembly(Assembly assembly)
        {
            foreach (string resource in assembly.GetManifestResourceNames())
            {
                Console.WriteLine("LogResourcesInAssembly(): '" + assembly.FullName + "': " + resource);
            }
        }
        public static string BufferToString(byte[] buffer)
        {
            // Encoding.Default is the platform's default code page, so the decoding of non-ASCII
            // bytes depends on the machine.
            return Encoding.Default.GetString(buffer);
        }
    }
}
