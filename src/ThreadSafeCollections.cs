/*
 * Wraps a Queue<T> and a LinkedList<T> so several threads can share one first-in, first-out buffer
 * of reference-type items. Every read or change in an instance goes through the same private lock
 * object. Each operation comes in two forms. One blocks with lock. The other uses Monitor.TryEnter
 * with a millisecond wait and reports through succeededInAccessing whether the lock was obtained.
 * Dequeue methods return null or an empty array when nothing is taken, so callers of the try forms
 * check the flag to tell a busy lock from an empty buffer. The linked-list class can also push
 * items back to the front while keeping their order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CyreRex
{
    /// <summary>
    /// Thread safe queue for multithread operations
    /// </summary>
    /// <typeparam name="T">Should ALWAYS be a class</typeparam>
    public class ThreadSafeQueue<T> where T : class
    {
        /// <summary>
        /// This private lock is shared by every member of the instance, so only one thread touches
        /// the queue at a time, and no outside code can take the same lock.
        /// </summary>
        private readonly object lockObject = new object();

        /// <summary>
        /// Assigned only by the constructors and read or changed only while lockObject is held.
        /// </summary>
        private Queue<T> queue;

        /// <summary>
        /// Waits up to waitMs milliseconds for the lock: 0 tries once and returns at once, and
        /// Timeout.Infinite (-1) waits without limit. When the lock stays busy it returns 0 with
        /// the flag false, so a 0 result means empty only if succeededInAccessing is true.
        /// </summary>
        public int Count(out bool succeededInAccessing, int waitMs = 0)
        {
            if (Monitor.TryEnter(lockObject, waitMs))
            {
                try
                {
                    succeededInAccessing = true;
                    return queue.Count;
                }
                finally
                {
                    // We are only ever calling Monitor.TryEnter when we try to access the queue
                    Monitor.Exit(lockObject);
                }
            }
            else
            {
                succeededInAccessing = false;
                return 0;
            }
        }

        /// <summary>
        /// Blocks until the lock is free. The count can be out of date as soon as the lock is
        /// released.
        /// </summary>
        public int Count()
        {
            lock (lockObject)
            {
                return queue.Count;
            }
        }

        /// <summary>
        /// Removes and returns the oldest item. It returns null both when the queue is empty (flag
        /// true) and when the lock was not obtained (flag false). Because T is a class, a null that
        /// was itself enqueued also comes back as null.
        /// </summary>
        public T DequeueOne(out bool succeededInAccessing, int waitMs = 0)
        {
            if (Monitor.TryEnter(lockObject, waitMs))
            {
                try
                {
                    succeededInAccessing = true;
                    // The Count check keeps Queue.Dequeue from throwing InvalidOperationException
                    // on an empty queue.
                    if (queue.Count > 0)
                    {
                        return this.queue.Dequeue();
                    }
                    return null;
                }
                finally
                {
                    // We are only ever calling Monitor.TryEnter when we try to access the queue
                    Monitor.Exit(lockObject);
                }
            }
            succeededInAccessing = false;
            return null;
        }


        /// <summary>
        /// Blocks until the lock is free; null means the queue was empty at that moment.
        /// </summary>
        public T DequeueOne()
        {
            lock (lockObject)
            {
                if (queue.Count > 0)
                {
                    return this.queue.Dequeue();
                }
            }
            return null;
        }

        /// <summary>
        /// Copies every item in FIFO order and empties the queue under one lock hold, so no other
        /// thread can enqueue or dequeue between the copy and the clear.
        /// </summary>
        public T[] DequeueAll(out bool succeededInAccessing, int waitMs = 0)
        {
            if (Monitor.TryEnter(lockObject, waitMs))
            {
                try
                {
                    succeededInAccessing = true;
                    if (queue.Count > 0)
                    {
                        // ToArray copies oldest first: after enqueuing a, b, c the result is [a,
                        // b, c] and Count becomes 0.
                        T[] copied = queue.ToArray();
                        queue.Clear(); // DO NOT TRY TO MERGE THESE TWO TOGETHER
                        return copied;
                    }
                    // A fresh empty array is returned rather than null, so callers can iterate the
                    // result without a null check.
                    return new T[0];
                }
                finally
                {
                    // We are only ever calling Monitor.TryEnter when we try to access the queue
                    Monitor.Exit(lockObject);
                }
            }
            succeededInAccessing = false;
            return new T[0];
        }


        /// <summary>
        /// Items enqueued after this releases the lock stay for the next call.
        /// </summary>
        public T[] DequeueAll()
        {
            lock (lockObject)
            {
                if (queue.Count > 0)
                {
                    T[] copied = queue.ToArray();
                    queue.Clear(); // DO NOT TRY TO MERGE THESE TWO TOGETHER
                    return copied;
                }
            }
            return new T[0];
        }

        /// <summary>
        /// Appends one item at the tail. If the lock is not obtained within waitMs, the item is not
        /// added and the caller must retry to keep it.
        /// </summary>
        public void EnqueueOne(T t, out bool succeededInAccessing, int waitMs = 0)
        {
            if (Monitor.TryEnter(lockObject, waitMs))
            {
                try
                {
                    succeededInAccessing = true;
                    queue.Enqueue(t);
                }
                finally
                {
                    // We are only ever calling Monitor.TryEnter when we try to access the queue
                    Monitor.Exit(lockObject);
                }
            }
            else
            {
                succeededInAccessing = false;
            }
        }

        public void EnqueueOne(T t)
        {
            lock (lockObject)
            {
                queue.Enqueue(t);
            }
        }

        /// <summary>
        /// Enumerates tMany while holding the lock, so a lazy sequence runs entirely inside the
        /// lock and other threads wait for it. If enumeration throws, items already added stay in
        /// the queue and the finally block still releases the lock.
        /// </summary>
        public void EnqueueAll(IEnumerable<T> tMany, out bool succeededInAccessing, int waitMs = 0)
        {
            if (Monitor.TryEnter(lockObject, waitMs))
            {
                try
                {
                    succeededInAccessing = true;
                    foreach (T t in tMany)
                        queue.Enqueue(t);
                }
                finally
                {
                    // We are only ever calling Monitor.TryEnter when we try to access the queue
                    Monitor.Exit(lockObject);
                }
            }
            else
            {
                succeededInAccessing = false;
            }
        }

        public void EnqueueAll(IEnumerable<T> tMany)
        {
            lock (lockObject)
            {
                foreach (T t in tMany)
                    queue.Enqueue(t);
            }
        }

        public ThreadSafeQueue()
        {
            queue = new Queue<T>();
        }

        /// <summary>
        /// Preallocates room for capacity items, and the queue still grows past it. A negative
        /// capacity makes Queue&lt;T&gt; throw ArgumentOutOfRangeException.
        /// </summary>
        public ThreadSafeQueue(int capacity)
        {
            queue = new Queue<T>(capacity);
        }
    }


    /// <summary>
    /// Same locking pattern as ThreadSafeQueue, but backed by a LinkedList&lt;T&gt; so items can
    /// also be inserted at the head. Its only constructor takes no capacity.
    /// </summary>
    public class ThreadSafeLinkedList<T> where T : class
    {
        private readonly object lockObject = new object();

        /// <summary>
        /// The head is the next item out; EnqueueOne and EnqueueAll add at the tail.
        /// </summary>
        private LinkedList<T> list;

        public int Count(out bool succeededInAccessing, int waitMs = 0)
        {
            if (Monitor.TryEnter(lockObject, waitMs))
            {
                try
                {
                    succeededInAccessing = true;
                    return list.Count;
                }
                finally
                {
                    // We are only ever calling Monitor.TryEnter when we try to access the queue
                    Monitor.Exit(lockObject);
                }
            }
            else
            {
                succeededInAccessing = false;
                return 0;
            }
        }

        public int Count()
        {
            lock (lockObject)
            {
                return list.Count;
            }
        }

        /// <summary>
        /// Flag and null results work as in ThreadSafeQueue.DequeueOne: null with the flag false
        /// means the lock was busy, and null with the flag true means the list was empty.
        /// </summary>
        public T DequeueOne(out bool succeededInAccessing, int waitMs = 0)
        {
            if (Monitor.TryEnter(lockObject, waitMs))
            {
                try
                {
                    succeededInAccessing = true;
                    // The Count check is required: on an empty list First is null, and reading
                    // First.Value would throw NullReferenceException.
                    if (list.Count > 0)
                    {
                        // Value is read before RemoveFirst, because after the removal First refers
                        // to the following item.
                        T t = this.list.First.Value;
                        list.RemoveFirst();
                        return t;
                    }
                    return null;
                }
                finally
                {
                    // We are only ever calling Monitor.TryEnter when we try to access the queue
                    Monitor.Exit(lockObject);
                }
            }
            succeededInAccessing = false;
            return null;
        }


        public T DequeueOne()
        {
            lock (lockObject)
            {
                if (list.Count > 0)
                {
                    T t = this.list.First.Value;
                    list.RemoveFirst();
                    return t;
                }
            }
            return null;
        }

        public T[] DequeueAll(out bool succeededInAccessing, int waitMs = 0)
        {
            if (Monitor.TryEnter(lockObject, waitMs))
            {
                try
                {
                    succeededInAccessing = true;
                    if (list.Count > 0)
                    {
                        // Nodes are walked head to tail into a list sized to Count, keeping
                        // dequeue order, so a list holding a, b, c yields [a, b, c].
                        List<T> items = new List<T>(list.Count);
                        for (LinkedListNode<T> currentNode = list.First; currentNode != null; currentNode = currentNode.Next)
                            items.Add(currentNode.Value);
                        list.Clear(); // DO NOT TRY TO MERGE THESE TWO TOGETHER
                        return items.ToArray();
                    }
                    return new T[0];
                }
                finally
                {
                    // We are only ever calling Monitor.TryEnter when we try to access the queue
                    Monitor.Exit(lockObject);
                }
            }
            succeededInAccessing = false;
            return new T[0];
        }


        /// <summary>
        /// Blocking drain with the same copy-then-clear step under one lock hold.
        /// </summary>
        public T[] DequeueAll()
        {
            lock (lockObject)
            {
                if (list.Count > 0)
                {
                    List<T> items = new List<T>(list.Count);
                    for (LinkedListNode<T> currentNode = list.First; currentNode != null; currentNode = currentNode.Next)
                        items.Add(currentNode.Value);
                    list.Clear(); // DO NOT TRY TO MERGE THESE TWO TOGETHER
                    return items.ToArray();
                }
            }
            return new T[0];
        }

        /// <summary>
        /// Appends at the tail, so among the items present this one is returned last by DequeueOne.
        /// </summary>
        public void EnqueueOne(T t, out bool succeededInAccessing, int waitMs = 0)
        {
            if (Monitor.TryEnter(lockObject, waitMs))
            {
                try
                {
                    succeededInAccessing = true;
                    list.AddLast(t);
                }
                finally
                {
                    // We are only ever calling Monitor.TryEnter when we try to access the queue
                    Monitor.Exit(lockObject);
                }
            }
            else
            {
                succeededInAccessing = false;
            }
        }

        public void EnqueueOne(T t)
        {
            lock (lockObject)
            {
                list.AddLast(t);
            }
        }

        /// <summary>
        /// Inserts at the head, so the next DequeueOne returns this item ahead of everything
        /// already queued.
        /// </summary>
        public void AddOneToFrontOfQueue(T t, out bool succeededInAccessing, int waitMs = 0)
        {
            if (Monitor.TryEnter(lockObject, waitMs))
            {
                try
                {
                    succeededInAccessing = true;
                    list.AddFirst(t);
                }
                finally
                {
                    // We are only ever calling Monitor.TryEnter when we try to access the queue
                    Monitor.Exit(lockObject);
                }
            }
            else
            {
                succeededInAccessing = false;
            }
        }

        public void AddOneToFrontOfQueue(T t)
        {
            lock (lockObject)
            {
                list.AddFirst(t);
            }
        }

        /// <summary>
        /// Appends in enumeration order at the tail. The sequence is enumerated under the lock, and
        /// an exception leaves the earlier items added.
        /// </summary>
        public void EnqueueAll(IEnumerable<T> tMany, out bool succeededInAccessing, int waitMs = 0)
        {
            if (Monitor.TryEnter(lockObject, waitMs))
            {
                try
                {
                    succeededInAccessing = true;
                    foreach (T t in tMany)
                        list.AddLast(t);
                }
                finally
                {
                    // We are only ever calling Monitor.TryEnter when we try to access the queue
                    Monitor.Exit(lockObject);
                }
            }
            else
            {
                succeededInAccessing = false;
            }
        }

        public void EnqueueAll(IEnumerable<T> tMany)
        {
            lock (lockObject)
            {
                foreach (T t in tMany)
                    list.AddLast(t);
            }
        }

        /// <summary>
        /// Inserts all items at the head while keeping their given order, by chaining each one
        /// after the previous insertion. For list [x, y] and tMany [a, b, c]: a gives [a, x, y], b
        /// goes after a giving [a, b, x, y], and c goes after b giving [a, b, c, x, y].
        /// </summary>
        public void AddAllToFrontOfQueue(IEnumerable<T> tMany, out bool succeededInAccessing, int waitMs = 0)
        {
            if (Monitor.TryEnter(lockObject, waitMs))
            {
                try
                {
                    succeededInAccessing = true;
                    // Stays null until the first item is placed. That item must use AddFirst
                    // because there is no node to insert after yet. An empty tMany leaves the list
                    // unchanged.
                    LinkedListNode<T> lastSoFar = null;
                    foreach (T t in tMany)
                    {
                        if (lastSoFar == null)
                        {
                            lastSoFar = list.AddFirst(t);
                        }
                        else
                        {
                            list.AddAfter(lastSoFar, t);
                            // AddAfter placed the new node directly behind lastSoFar, so Next is
                            // that node. Advancing to it puts the next item behind it rather than
                            // in front.
                            lastSoFar = lastSoFar.Next;
                        }
                    }
                }
                finally
                {
                    // We are only ever calling Monitor.TryEnter when we try to access the queue
                    Monitor.Exit(lockObject);
                }
            }
            else
            {
                succeededInAccessing = false;
            }
        }

        /// <summary>
        /// The whole batch goes in under one lock hold, so no other thread's item can land between
        /// them.
        /// </summary>
        public void AddAllToFrontOfQueue(IEnumerable<T> tMany)
        {
            lock (lockObject)
            {
                LinkedListNode<T> lastSoFar = null;
                foreach (T t in tMany)
                {
                    if (lastSoFar == null)
                    {
                        lastSoFar = list.AddFirst(t);
                    }
                    else
                    {
                        list.AddAfter(lastSoFar, t);
                        lastSoFar = lastSoFar.Next;
                    }
                }
            }
        }

        public ThreadSafeLinkedList()
        {
            list = new LinkedList<T>();
        }
    }
}
