using System;
namespace CyreRex
{
    public static class Helpers
    {
        /// <summary>
        /// Enum.Parse throws on an unknown name. It is case-sensitive and also accepts numeric
        /// strings.
        /// </summary>
        public static T ToEnum<T>(this string x)
        {
            return (T)Enum.Parse(typeof(T), x);
        }
        /// <summary>
        /// Any exception, including one from a null string, is printed and turned into the default.
        /// </summary>
        public static T ToEnum<T>(this string x, T default_value)
        {
            try { return (T)Enum.Parse(typeof(T), x); }
                                                                        // if it doesn't exist, print the error and pass the default value back
            catch (Exception e) { Console.WriteLine(e.ToString()); return default_value; }
        }
        /// <summary>
        /// This needs an exact, case-sensitive name match, so numeric strings return false even
        /// though ToEnum accepts them.
        /// </summary>
        public static bool IsEnum<T>(this string x)
        {
            return Array.IndexOf(Enum.GetNames(typeof(T)), x) >= 0;
        }
        /// <summary>
        /// The direct base type; null only for object itself and for interfaces.
        /// </summary>
        public static Type GetBaseType(this Type type) { return type.BaseType; }

    }
}
