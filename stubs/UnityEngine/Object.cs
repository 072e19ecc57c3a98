// Stand-in for the game engine's Object (UnityEngine): instance ids, names, Unity null semantics,
// the registry of live objects, Destroy/DestroyImmediate, Instantiate and FindObjectsOfType.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static readonly SortedDictionary<int, Object> live = new SortedDictionary<int, Object>();
        static readonly List<Object> pendingDestroy = new List<Object>();
        static int nextId;
        [NonSerialized] int m_id;
        [NonSerialized] string m_name = "";
        [NonSerialized] internal bool destroyed;

        public Object() { Register(); }

        void Register() { lock (live) { m_id = ++nextId; live[m_id] = this; } }

        public string name
        {
            get { return this is Component c && c.gameObject is GameObject go ? go.name : m_name; }
            set { if (this is Component c && c.gameObject is GameObject go) go.name = value; else m_name = value ?? ""; }
        }

        public int GetInstanceID() { return m_id; }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && !this; }
        public override int GetHashCode() { return m_id; }

        static bool IsNull(Object o) { return (object)o == null || o.destroyed; }
        public static bool operator ==(Object x, Object y) { return IsNull(x) ? IsNull(y) : !IsNull(y) && ReferenceEquals(x, y); }
        public static bool operator !=(Object x, Object y) { return !(x == y); }
        public static implicit operator bool(Object exists) { return !IsNull(exists); }

        /// <summary>Destroys the object at the end of the current frame (EngineLoop.Frame).</summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            lock (pendingDestroy) if (!pendingDestroy.Contains(obj)) pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) obj.DestroyNow(); }

        /// <summary>
        /// The body is empty and the target is not marked in any way, whereas Unity moves it to a
        /// scene that survives the loading of other scenes.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal static void ProcessPendingDestroys()
        {
            while (true)
            {
                Object[] batch;
                lock (pendingDestroy) { batch = pendingDestroy.ToArray(); pendingDestroy.Clear(); }
                if (batch.Length == 0) return;
                foreach (Object o in batch) if (!o.destroyed) o.DestroyNow();
            }
        }

        /// <summary>Runs the object's destruction messages, marks it destroyed and drops it from the registry.</summary>
        internal virtual void DestroyNow() { MarkDestroyed(); }

        internal void MarkDestroyed()
        {
            destroyed = true;
            lock (live) live.Remove(m_id);
        }

        internal static Object[] LiveObjects() { lock (live) return live.Values.ToArray(); }

        // ---- Instantiate ----

        public static T Instantiate<T>(T original) where T : Object { return (T)CloneAny(original); }
        /// <summary>
        /// Place runs after CloneAny, so the clones' Awake and OnEnable have already run with the
        /// original's position and rotation; Unity applies the given position and rotation before
        /// those messages run.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Place(CloneAny(original), position, rotation); }

        static Object Place(Object clone, Vector3 position, Quaternion rotation)
        {
            Transform t = clone is GameObject go ? go.transform : (clone as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return clone;
        }

        static Object CloneAny(Object original)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject g) return GameObject.CloneHierarchy(g);
            if (original is Component c)
            {
                GameObject clone = GameObject.CloneHierarchy(c.gameObject);
                return clone.components[c.gameObject.components.IndexOf(c)];
            }
            Object copy = original.CloneSelf();
            copy.m_name = original.m_name + "(Clone)";
            return copy;
        }

        /// <summary>Copy of a non-GameObject object (ScriptableObject, Material, Texture2D, ...).</summary>
        internal virtual Object CloneSelf()
        {
            Object copy = (Object)Activator.CreateInstance(GetType(), true);
            CopyFields(this, copy, null);
            return copy;
        }

        /// <summary>Shallow copy of the serializable fields (all instance fields not marked [NonSerialized]);
        /// arrays and lists are copied; references to objects in <paramref name="map"/> are replaced by their clones.</summary>
        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            // Every instance field without [NonSerialized] is copied, including private fields and
            // dictionaries, and objects of plain classes keep the same reference. Unity's
            // Instantiate copies only the fields it serializes (public or [SerializeField]) and
            // gives nested [Serializable] class objects their own copies. It leaves all other
            // fields as a fresh instance has them.
            for (Type t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && !f.IsInitOnly) f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map != null && map.TryGetValue(o, out Object c) ? c : o;
            if (v is Array a)
            {
                Array copy = (Array)a.Clone();
                for (int i = 0; i < copy.Length && a.Rank == 1; i++) copy.SetValue(CopyValue(a.GetValue(i), map), i);
                return copy;
            }
            if (v is IList list && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(v.GetType());
                foreach (object e in list) copy.Add(CopyValue(e, map));
                return copy;
            }
            return v;
        }

        // ---- Find ----

        public static T[] FindObjectsOfType<T>() where T : Object { return LiveObjects().OfType<T>().Where(o => !o.destroyed && IsActiveObject(o)).ToArray(); }

        static bool IsActiveObject(Object o)
        {
            if (o is GameObject g) return g.activeInHierarchy;
            if (o is Component c) return c.gameObject != null && c.gameObject.activeInHierarchy;
            return true;
        }

        // ---- Messages (Awake, Start, Update, ...) found by reflection on the class or a base class ----

        static readonly System.Collections.Concurrent.ConcurrentDictionary<(Type, string), MethodInfo> messageCache =
            new System.Collections.Concurrent.ConcurrentDictionary<(Type, string), MethodInfo>();

        static MethodInfo FindMessage(Type type, string message)
        {
            return messageCache.GetOrAdd((type, message), key =>
            {
                for (Type t = key.Item1; t != null && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
                {
                    MethodInfo m = t.GetMethod(key.Item2, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m != null) return m;
                }
                return null;
            });
        }

        /// <summary>Calls a message; an exception is logged (as the engine does) and does not stop the frame.</summary>
        internal static void SendMessageTo(object target, string message)
        {
            MethodInfo m = FindMessage(target.GetType(), message);
            if (m == null) return;
            try { m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
