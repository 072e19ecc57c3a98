// Stand-in for the game engine's MonoBehaviour and Coroutine (UnityEngine).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            if (gameObject == null || !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            lock (Coroutine.running) Coroutine.running.Add(co);
            co.Step();
            return co;
        }

        public void StopAllCoroutines()
        {
            lock (Coroutine.running) foreach (Coroutine co in Coroutine.running) if (co.owner == this) co.done = true;
        }

        internal override void Activate(bool on)
        {
            base.Activate(on);
            if (!on && !gameObject.activeInHierarchy) StopAllCoroutines();
        }
    }

    /// <summary>A running coroutine, stepped once a frame: each yield waits one frame.</summary>
    public sealed class Coroutine
    {
        internal static readonly List<Coroutine> running = new List<Coroutine>();
        internal readonly MonoBehaviour owner;
        readonly IEnumerator routine;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }

        /// <summary>Runs the coroutine up to its next yield.</summary>
        internal void Step()
        {
            if (done || !owner) { done = true; return; }
            // The yielded value is ignored, so yielding WaitForSeconds, a nested IEnumerator or a
            // Coroutine waits just one frame here; Unity waits out the time or until the inner
            // routine ends.
            try { done = !routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); done = true; }
        }

        internal static void StepAll()
        {
            Coroutine[] snapshot;
            lock (running) { running.RemoveAll(c => c.done); snapshot = running.ToArray(); }
            foreach (Coroutine co in snapshot) co.Step();
            lock (running) running.RemoveAll(c => c.done);
        }
    }
}
