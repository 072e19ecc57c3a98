/*
 * String-to-enum parsing that checks the text against the enum's declared names, plus bit-flag
 * tests that work through ulong conversion.
 */
using System;

namespace CyreRex.Utilities
{
    public static class EnumHelpers
    {
        public static T ToEnum<T>(this string x, bool ignoreCase = true) where T : Enum
        {
            // Enum.Parse throws on text it cannot parse, and it also accepts numeric strings and
            // comma-separated names.
            return (T)Enum.Parse(typeof(T), x, ignoreCase);
        }
        public static T ToEnum<T>(this string x, T defaultValue, bool ignoreCase = true) where T : Enum
        {
            // Because IsEnum checks declared names first, numeric strings such as "3" return the
            // default here even though Enum.Parse would accept them.
            if (x.IsEnum<T>(ignoreCase))
            {
                return x.ToEnum<T>(ignoreCase);
            }
            else return defaultValue;
        }
        public static bool TryToEnum<T>(this string x, out T result, bool ignoreCase = true) where T : Enum
        {
            if (x.IsEnum<T>(ignoreCase))
            {
                result = x.ToEnum<T>(ignoreCase);
                return true;
            }
            else
            {
                result = default(T);
                return false;
            }
        }
        public static bool IsEnum<T>(this string x, bool ignoreCase = true) where T : Enum
        {
            // With ignoreCase a null string throws at ToLower; without it, a null string simply
            // matches no name.
            string y = ignoreCase ? x.ToLower() : x;
            foreach(string e in Enum.GetNames(typeof(T)))
            {
                if((ignoreCase ? e.ToLower() : e) == y)
                    return true;
            }
            return false;
        }
        public static bool HasFlag<T>(this T t, T flag) where T : Enum
        {
            ulong flagUInt = (ulong)Convert.ChangeType(t, typeof(ulong));
            ulong setFlagUInt = (ulong)Convert.ChangeType(flag, typeof(ulong));
            // This is true when every bit set in flag is also set in t. For example, t = 0b0110
            // and flag = 0b0100 gives true, and a zero flag is always true.
            return (flagUInt & setFlagUInt) == setFlagUInt;
        }
        public static bool HasFlag<T>(this T t, T flag, T flagPositions) where T : Enum
        {
            ulong flagUInt = (ulong)Convert.ChangeType(t, typeof(ulong));
            ulong setFlagUInt = (ulong)Convert.ChangeType(flag, typeof(ulong));
            ulong posFlagUInt = (ulong)Convert.ChangeType(flagPositions, typeof(ulong));
            // Only the bits in flagPositions are compared. For example, t = 0b1010, flag = 0b0010
            // and positions = 0b0011 give 0b0010 on both sides, which is true.
            return (flagUInt & posFlagUInt) == (setFlagUInt & posFlagUInt);
        }
    }
}
