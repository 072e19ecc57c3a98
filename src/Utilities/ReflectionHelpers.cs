using System;
using System.Reflection;

namespace CyreRex.Utilities
{
    /// <summary>
    /// Reads, writes and calls non-public members by name. Fields, properties and methods are
    /// searched on the given type first and then on each base type, so a private member declared
    /// by a base class is found too.
    /// </summary>
    public static class ReflectionHelpers
    {
        private const BindingFlags AllDeclared = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

        /// <summary>
        /// The instance may be null for a static field. Throws MissingFieldException when no type
        /// in the chain declares the field, and InvalidCastException when it is not a T.
        /// </summary>
        public static T ReflectGetField<T>(Type type, string fieldName, object instance)
        {
            return (T)FindField(type, fieldName).GetValue(instance);
        }

        public static void ReflectSetField<T>(Type type, string fieldName, T value, object instance)
        {
            FindField(type, fieldName).SetValue(instance, value);
        }

        /// <summary>
        /// The index is null for a property that is not an indexer.
        /// </summary>
        public static T ReflectGetProperty<T>(Type type, string propertyName, object instance, object[] index)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo pi = t.GetProperty(propertyName, AllDeclared);
                if (pi != null) return (T)pi.GetValue(instance, index);
            }
            throw new MissingMemberException(type.FullName, propertyName);
        }

        /// <summary>
        /// A null bindingAttr searches public and non-public, instance and static methods. A null
        /// parameterTypes picks the method by name alone, which throws AmbiguousMatchException
        /// when the declaring type overloads it. Returns null when nothing matches.
        /// </summary>
        public static MethodInfo ReflectGetMethod(Type type, string methodName, BindingFlags? bindingAttr = null, Type[] parameterTypes = null)
        {
            BindingFlags flags = (bindingAttr ?? AllDeclared) | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null; t = t.BaseType)
            {
                MethodInfo mi = parameterTypes == null ? t.GetMethod(methodName, flags) : t.GetMethod(methodName, flags, null, parameterTypes, null);
                if (mi != null) return mi;
            }
            return null;
        }

        /// <summary>
        /// Calls the method and copies the by-ref or out argument back into p2. Returns the
        /// method's result, boxed.
        /// </summary>
        public static object InvokeRefs<T1, T2>(MethodInfo method, object instance, T1 p1, ref T2 p2)
        {
            object[] args = new object[] { p1, p2 };
            object ret = method.Invoke(instance, args);
            p2 = (T2)args[1];
            return ret;
        }

        public static object InvokeRefs<T1, T2, T3>(MethodInfo method, object instance, T1 p1, ref T2 p2, ref T3 p3)
        {
            object[] args = new object[] { p1, p2, p3 };
            object ret = method.Invoke(instance, args);
            p2 = (T2)args[1];
            p3 = (T3)args[2];
            return ret;
        }

        private static FieldInfo FindField(Type type, string fieldName)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo fi = t.GetField(fieldName, AllDeclared);
                if (fi != null) return fi;
            }
            throw new MissingFieldException(type.FullName, fieldName);
        }
    }
}
