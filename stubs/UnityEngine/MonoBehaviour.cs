// Stand-in for the game engine's MonoBehaviour, Coroutine, YieldInstruction and WaitForSeconds (UnityEngine).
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
            co.Step(true);
            return co;
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }

        public void StopCoroutine(IEnumerator routine)
        {
            lock (Coroutine.running) foreach (Coroutine co in Coroutine.running) if (co.owner == this && co.Root == routine) co.done = true;
        }

        public void StopAllCoroutines()
        {
            lock (Coroutine.running) foreach (Coroutine co in Coroutine.running) if (co.owner == this) co.done = true;
        }

        public void Invoke(string methodName, float time) { StartCoroutine(InvokeLater(methodName, time)); }

        IEnumerator InvokeLater(string methodName, float time)
        {
            yield return new WaitForSeconds(time);
            SendMessageTo(this, methodName);
        }

        internal override void Activate(bool on)
        {
            base.Activate(on);
            if (!on && !gameObject.activeInHierarchy) StopAllCoroutines();
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>A running coroutine: a stack of iterators (nested IEnumerators run inside it), stepped once a frame.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> running = new List<Coroutine>();
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly IEnumerator Root;
        internal bool done;
        float waitUntil = float.NegativeInfinity;
        Coroutine waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; Root = routine; stack.Push(routine); }

        /// <summary>Runs the coroutine up to its next yield, unless it still waits (seconds or another coroutine).</summary>
        internal void Step(bool first = false)
        {
            if (done || !owner) { done = true; return; }
            if (!first && (Time.time < waitUntil || waitFor != null && !waitFor.done)) return;
            waitFor = null;
            while (!done)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) done = true;
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                if (y is WaitForSeconds w) { waitUntil = Time.time + w.seconds; return; }
                if (y is Coroutine c) { if (c.done) continue; waitFor = c; return; }
                return; // null or anything else: next frame
            }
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
