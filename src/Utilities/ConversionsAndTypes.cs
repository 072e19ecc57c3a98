/*
 * Parses a string into a value of a type known only at run time, using that type's TypeDescriptor
 * converter, and falls back to the type's default value whenever conversion is impossible or
 * throws.
 */
using System;
using System.ComponentModel;

namespace CyreRex.Utilities
{
    public static class ConversionsAndTypes
    {
        public static bool TryConvertToType(this string input, Type target, out object output)
        {
            if (target != null)
            {
                TypeConverter inputConverter = TypeDescriptor.GetConverter(target);
                if (inputConverter != null)
                {
                    if (inputConverter.CanConvertFrom(typeof(string)))
                    {
                        try
                        {
                            // Only a successful conversion returns true; any exception is logged
                            // and falls through to the fallback.
                            output = inputConverter.ConvertFromString(input);
                            return true;
                        }
                        catch (NotSupportedException)
                        {
                            Console.WriteLine("ConversionsAndTypes.ConvertToType(): NotSupportedException when attempting to convert string '" + (input == null ? "null" : input.ToString()) + "' to type '" + target.ToString() + "'.");
                        }
                        catch (Exception)
                        {
                            Console.WriteLine("ConversionsAndTypes.ConvertToType(): Exception when attempting to convert string '" + (input == null ? "null" : input.ToString()) + "' to type '" + target.ToString() + "'.");
                        }
                    }
                }
            }
            // This is reached for a null target, a missing converter, a converter that cannot read
            // strings, or a thrown exception.
            output = GetDefault(target);
            return false;
        }
        public static object GetDefault(Type type)
        {
            if (type == null) return null;
            if (type.IsValueType)
            {
                // Activator.CreateInstance on a value type gives its zero value, such as 0 for int
                // or false for bool. Reference types and a null type give null.
                return Activator.CreateInstance(type);
            }
            return null;
        }
    }
}
