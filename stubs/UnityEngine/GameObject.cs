// Stand-in for the game engine's GameObject (UnityEngine): components, activation, hierarchy, cloning.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] bool m_active = true;
        [NonSerialized] readonly Transform m_transform;

        public GameObject(string name)
        {
            this.name = name;
            m_transform = (Transform)Attach(new Transform());
        }

        public Transform transform { get { return m_transform; } }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get { return m_active; } }
        public bool activeInHierarchy { get { return m_active && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy); } }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>
        /// Attributes on the component's class are not read here, so components named by
        /// [RequireComponent] are not added with it and [DisallowMultipleComponent] does not stop a
        /// second copy; Unity adds the required components and refuses the duplicate.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return null;
            Component c = Attach((Component)Activator.CreateInstance(componentType, true));
            if (activeInHierarchy) c.Activate(true);
            if (ComponentAdded != null) ComponentAdded(c);
            return c;
        }

        /// <summary>Not engine API: the loader stand-in listens here for every component added (its component hooks).</summary>
        public static Action<Component> ComponentAdded;

        Component Attach(Component c)
        {
            c.m_gameObject = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(type.IsInstanceOfType); }
        public T GetComponentInChildren<T>() { return SelfAndDescendants().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).FirstOrDefault(); }

        public T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent<T>() is T found) return found;
            return default(T);
        }

        internal IEnumerable<GameObject> SelfAndDescendants()
        {
            yield return this;
            foreach (Transform child in m_transform.children.ToArray())
                foreach (GameObject g in child.gameObject.SelfAndDescendants()) yield return g;
        }

        public void SetActive(bool value)
        {
            if (value == m_active) return;
            bool before = activeInHierarchy;
            m_active = value;
            if (before != activeInHierarchy) PropagateActive(value);
        }

        /// <summary>Awake/OnEnable (or OnDisable) on this object and its children whose own flag is set.</summary>
        internal void PropagateActive(bool on)
        {
            foreach (Component c in components.ToArray()) if (!c.destroyed) c.Activate(on);
            foreach (Transform child in m_transform.children.ToArray())
                if (child.gameObject.m_active) child.gameObject.PropagateActive(on);
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (activeInHierarchy) foreach (GameObject g in SelfAndDescendants().Where(g => g.activeInHierarchy).ToList())
                    foreach (Component c in g.components.ToArray()) c.Activate(false);
            foreach (Transform child in m_transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray()) c.DestroyComponent();
            m_transform.Detach();
            MarkDestroyed();
        }

        /// <summary>Instantiate of a GameObject: copies the hierarchy with all components (fields copied shallowly,
        /// references inside the hierarchy remapped), then wakes the active clones.</summary>
        internal static GameObject CloneHierarchy(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneShell(original, map);
            root.name = original.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
            if (root.activeInHierarchy) root.PropagateActive(true);
            return root;
        }

        static GameObject CloneShell(GameObject original, Dictionary<Object, Object> map)
        {
            GameObject go = new GameObject(original.name) { tag = original.tag, m_active = original.m_active };
            map[original] = go;
            map[original.m_transform] = go.m_transform;
            go.m_transform.localPosition = original.m_transform.localPosition;
            go.m_transform.localRotation = original.m_transform.localRotation;
            foreach (Component c in original.components)
                if (!(c is Transform)) map[c] = go.Attach((Component)Activator.CreateInstance(c.GetType(), true));
            foreach (Transform child in original.m_transform.children)
                CloneShell(child.gameObject, map).m_transform.SetParent(go.m_transform, false);
            return go;
        }
    }

    /// <summary>Stand-in for the engine's Component: a part of a GameObject.</summary>
    public class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;
        [NonSerialized] internal bool awoken;

        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject?.transform; } }
        public string tag { get { return m_gameObject.tag; } }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return m_gameObject.GetComponent(type); }
        public T GetComponentInChildren<T>() { return m_gameObject.GetComponentInChildren<T>(); }

        /// <summary>The GameObject became active (Awake once, then OnEnable) or inactive (OnDisable).</summary>
        internal virtual void Activate(bool on)
        {
            if (on && !awoken) { awoken = true; SendMessageTo(this, "Awake"); }
        }

        internal override void DestroyNow()
        {
            if (this is Transform) Debug.LogError("Can't destroy Transform component of '" + name + "'.");
            else DestroyComponent();
        }

        internal void DestroyComponent()
        {
            if (destroyed) return;
            if (m_gameObject.activeInHierarchy) Activate(false);
            if (awoken) SendMessageTo(this, "OnDestroy");
            m_gameObject.components.Remove(this);
            MarkDestroyed();
        }
    }

    /// <summary>Stand-in for the engine's Behaviour: a component that can be enabled and disabled.</summary>
    public class Behaviour : Component
    {
        bool m_enabled = true; // copied by Instantiate
        [NonSerialized] internal bool isEnabledNow; // OnEnable ran and OnDisable has not

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_gameObject != null && m_gameObject.activeInHierarchy && !destroyed) Activate(value);
            }
        }

        public bool isActiveAndEnabled { get { return isEnabledNow; } }

        internal override void Activate(bool on)
        {
            base.Activate(on);
            if (on && m_enabled && !isEnabledNow && !destroyed) { isEnabledNow = true; SendMessageTo(this, "OnEnable"); }
            else if (!on && isEnabledNow) { isEnabledNow = false; SendMessageTo(this, "OnDisable"); }
        }
    }

    /// <summary>Stand-in for the engine's ScriptableObject: a data object outside any GameObject.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)Wake((T)Activator.CreateInstance(typeof(T), true)); }

        static ScriptableObject Wake(ScriptableObject so)
        {
            SendMessageTo(so, "Awake");
            SendMessageTo(so, "OnEnable");
            return so;
        }

        internal override Object CloneSelf()
        {
            return Wake((ScriptableObject)base.CloneSelf());
        }

        internal override void DestroyNow()
        {
            SendMessageTo(this, "OnDisable");
            SendMessageTo(this, "OnDestroy");
            MarkDestroyed();
        }
    }
}
