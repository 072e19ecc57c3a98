// Stand-in for the game engine's Transform (UnityEngine): position, rotation and the parent/child hierarchy (no scale).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        [System.NonSerialized] Transform m_parent;
        [System.NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        internal Transform() { }

        public Vector3 position
        {
            get { return m_parent == null ? localPosition : m_parent.position + m_parent.rotation * localPosition; }
            set { localPosition = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position); }
        }

        public Quaternion rotation
        {
            get { return m_parent == null ? localRotation : m_parent.rotation * localRotation; }
            set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        public Transform parent { get { return m_parent; } set { SetParent(value, true); } }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_parent) return;
            for (Transform t = parent; t != null; t = t.m_parent) if (t == this) return; // would make a cycle
            Vector3 pos = position; Quaternion rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            m_parent?.children.Remove(this);
            m_parent = parent;
            parent?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
            if (wasActive != gameObject.activeInHierarchy) gameObject.PropagateActive(!wasActive);
        }

        internal void Detach() { m_parent?.children.Remove(this); m_parent = null; }

        public int childCount { get { return children.Count; } }
        /// <summary>
        /// In this stub an index outside 0 to childCount - 1 throws the list's
        /// ArgumentOutOfRangeException; Unity throws a UnityException for a child out of bounds
        /// instead.
        /// </summary>
        public Transform GetChild(int index) { return children[index]; }
    }
}
