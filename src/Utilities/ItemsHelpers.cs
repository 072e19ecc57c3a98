using System;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine;

namespace CyreRex.Utilities
{
    public static class ItemsHelpers
    {
        /// <summary>
        /// Makes a new item object: a copy of the base item's object (with all its other
        /// components) whose TBase component is replaced by a TNew component holding the same
        /// field values, named name. Fields declared by the engine's own types are not copied.
        /// The copy gets its own journal entry, so its texts don't change the base item's.
        /// </summary>
        public static TNew DuplicateItemFromBaseItem<TNew, TBase>(TBase baseItem, string name) where TNew : TBase where TBase : Component
        {
            GameObject obj = UnityEngine.Object.Instantiate(baseItem.gameObject);
            obj.name = name;
            EncounterTrackable trackable = obj.GetComponent<EncounterTrackable>();
            if (trackable != null) trackable.journalData = JsonConvert.DeserializeObject<JournalEntry>(JsonConvert.SerializeObject(trackable.journalData));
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
