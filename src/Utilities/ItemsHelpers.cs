using System;
using System.Reflection;
using UnityEngine;

namespace CyreRex.Utilities
{
    public static class ItemsHelpers
    {
        /// <summary>
        /// Makes a new item object: a copy of the base item's object (with all its other
        /// components) whose TBase component is replaced by a TNew component holding the same
        /// field values, named name. Fields declared by the engine's own types are not copied.
        /// </summary>
        public static TNew DuplicateItemFromBaseItem<TNew, TBase>(TBase baseItem, string name) where TNew : TBase where TBase : Component
        {
            GameObject obj = UnityEngine.Object.Instantiate(baseItem.gameObject);
            obj.name = name;
            TBase copy = obj.GetComponent<TBase>();
            TNew item = obj.AddComponent<TNew>();
            for (Type t = typeof(TBase); t != null && t.Assembly != typeof(Component).Assembly; t = t.BaseType)
            {
                foreach (FieldInfo fi in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    fi.SetValue(item, fi.GetValue(copy));
                }
            }
            UnityEngine.Object.DestroyImmediate(copy);
            return item;
        }
    }
}
