using System;

namespace CyreRex
{
    /// <summary>
    /// This is a mutable one-value tuple with position-based access through the ITuple members. The
    /// index is zero-based, so Item1 is position 0.
    /// </summary>
    public class Tuple<T1> : ITuple
    {
        /// <summary>
        /// Item 1 of the tuple.
        /// </summary>
        public T1 Item1;

        /// <summary>
        /// Initializes a new instance of the Tuple&lt;T1&gt; class.
        /// </summary>
        /// <param name="t1">The value of the tuple's first component.</param>
        public Tuple(T1 t1)
        {
            Item1 = t1;
        }

        /// <summary>
        /// The total number of values in the Tuple, including extended tuples if specified.
        /// </summary>
        /// <param name="autohandle_extended_tuples">If true, counts all non-ITuple values (including any containing ITuples)</param>
        /// <returns></returns>
        public int Count(bool autohandle_extended_tuples = true)
        {
            // Fixed at 1, the number of fields this class holds.
            return 1;
        }
        /// <summary>
        /// Gets the type of a given item in the tuple.
        /// </summary>
        /// <param name="item">The item's index.</param>
        /// <param name="autohandle_extended_tuples">If true, recursively checks tuples inside this tuple.</param>
        /// <returns>The type of the item.</returns>
        public Type ItemType(int item, bool autohandle_extended_tuples = true)
        {
            // Positions are zero-based: 0 maps to T1. Any other index throws.
            switch (item)
            {
                case 0:
                    return typeof(T1);
            }
            // The valid range is 0 to Count minus 1. The message text names Count as the upper
            // end.
            throw new ArgumentOutOfRangeException("item", "Must be between 0-Count.");
        }
        /// <summary>
        /// Gets the types of all items in the tuple. Sorted by the order they were passed in.
        /// </summary>
        /// <param name="autohandle_extended_tuples">If true, expands extended ITuples with correctly detected values.</param>
        /// <returns></returns>
        public Type[] ItemTypes(bool autohandle_extended_tuples = true)
        {
            // Element i of this array equals ItemType(i).
            return new Type[]
            {
                typeof(T1),
            };
        }
        /// <summary>
        /// Gets a given item in the tuple.
        /// </summary>
        /// <param name="item">The index of the item in the tuple.</param>
        /// <param name="autohandle_extended_tuples">If true, recursively searches for items in sub-tuples.</param>
        /// <returns>The item's value.</returns>
        public object GetItem(int item, bool autohandle_extended_tuples = true)
        {
            // The value is returned as object, so a value-type T1 is boxed and each call produces
            // a new boxed copy.
            switch (item)
            {
                case 0:
                    return Item1;
            }
            throw new ArgumentOutOfRangeException("item", "Must be between 0-Count.");
        }
        /// <summary>
        /// Sets a given item in the tuple to a given value. The item must already exist.
        /// </summary>
        /// <param name="item">The index of the item in the tuple.</param>
        /// <param name="obj">The new value.</param>
        /// <param name="autohandle_extended_tuples">If true, searches for the value inside extended tuples, and replaces it with an updated ITuple.</param>
        public void SetItem(int item, object obj, bool autohandle_extended_tuples = true)
        {
            switch (item)
            {
                case 0:
                    // The cast throws InvalidCastException when obj is not a T1. For a value-type
                    // T1, a null obj also throws.
                    Item1 = (T1)obj;
                    return;
            }
            throw new ArgumentOutOfRangeException("item", "Must be between 0-Count.");
        }
        /// <summary>
        /// Returns true if any of the values in the tuple are ITuples. Does not look deeper into tuples that are inside tuples.
        /// </summary>
        /// <returns>True if there are extended tuples, false if there are not.</returns>
        public bool HasExtendedTuple()
        {
            return Item1 is ITuple;
        }
        /// <summary>
        /// Returns a clone of the current tuple.
        /// </summary>
        /// <returns></returns>
        public ITuple Clone()
        {
            // This is a shallow copy. Reference-type items are shared with the original, so
            // mutating one through either tuple is visible in both.
            return new Tuple<T1>(Item1);
        }
    }

    /// <summary>
    /// This is a mutable two-value tuple. Positions 0 and 1 map to Item1 and Item2.
    /// </summary>
    public class Tuple<T1, T2> : ITuple
    {
        /// <summary>
        /// Item 1 of the tuple.
        /// </summary>
        public T1 Item1;
        /// <summary>
        /// Item 2 of the tuple.
        /// </summary>
        public T2 Item2;

        /// <summary>
        /// Initializes a new instance of the Tuple&lt;T1, T2&gt; class.
        /// </summary>
        /// <param name="t1">The value of the tuple's first component.</param>
        public Tuple(T1 t1, T2 t2)
        {
            Item1 = t1;
            Item2 = t2;
        }

        /// <summary>
        /// The total number of values in the Tuple, including extended tuples if specified.
        /// </summary>
        /// <param name="autohandle_extended_tuples">If true, counts all non-ITuple values (including any containing ITuples)</param>
        /// <returns></returns>
        public int Count(bool autohandle_extended_tuples = true)
        {
            // Fixed at 2 fields.
            return 2;
        }
        /// <summary>
        /// Gets the type of a given item in the tuple.
        /// </summary>
        /// <param name="item">The item's index.</param>
        /// <param name="autohandle_extended_tuples">If true, recursively checks tuples inside this tuple.</param>
        /// <returns>The type of the item.</returns>
        public Type ItemType(int item, bool autohandle_extended_tuples = true)
        {
            switch (item)
            {
                case 0:
                    return typeof(T1);
                // Position 1 is Item2. Positions are one less than the field number.
                case 1:
                    return typeof(T2);
            }
            throw new ArgumentOutOfRangeException("item", "Must be between 0-Count.");
        }
        /// <summary>
        /// Gets the types of all items in the tuple. Sorted by the order they were passed in.
        /// </summary>
        /// <param name="autohandle_extended_tuples">If true, expands extended ITuples with correctly detected values.</param>
        /// <returns></returns>
        public Type[] ItemTypes(bool autohandle_extended_tuples = true)
        {
            return new Type[]
            {
                typeof(T1),
                typeof(T2),
            };
        }
        /// <summary>
        /// Gets a given item in the tuple.
        /// </summary>
        /// <param name="item">The index of the item in the tuple.</param>
        /// <param name="autohandle_extended_tuples">If true, recursively searches for items in sub-tuples.</param>
        /// <returns>The item's value.</returns>
        public object GetItem(int item, bool autohandle_extended_tuples = true)
        {
            switch (item)
            {
                case 0:
                    return Item1;
                case 1:
                    return Item2;
            }
            // Indexes outside 0 to 1 reach this throw.
            throw new ArgumentOutOfRangeException("item", "Must be between 0-Count.");
        }
        /// <summary>
        /// Sets a given item in the tuple to a given value. The item must already exist.
        /// </summary>
        /// <param name="item">The index of the item in the tuple.</param>
        /// <param name="obj">The new value.</param>
        /// <param name="autohandle_extended_tuples">If true, searches for the value inside extended tuples, and replaces it with an updated ITuple.</param>
        public void SetItem(int item, object obj, bool autohandle_extended_tuples = true)
        {
            // The switch uses break plus a default throw, unlike the one-value tuple's
            // return-then-throw. Both forms reject any index outside the valid range.
            switch (item)
            {
                case 0:
                    // Each cast throws when obj does not match that position's type. The field is
                    // left unchanged in that case.
                    Item1 = (T1)obj;
                    break;
                case 1:
                    Item2 = (T2)obj;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("item", "Must be between 0-Count.");
            }
        }
        /// <summary>
        /// Returns true if any of the values in the tuple are ITuples. Does not look deeper into tuples that are inside tuples.
        /// </summary>
        /// <returns>True if there are extended tuples, false if there are not.</returns>
        public bool HasExtendedTuple()
        {
            return Item1 is ITuple || Item2 is ITuple;
        }
        /// <summary>
        /// Returns a clone of the current tuple.
        /// </summary>
        /// <returns></returns>
        public ITuple Clone()
        {
            // This is a shallow copy: the fields are copied, while referenced objects are shared.
            return new Tuple<T1,T2>(Item1,Item2);
        }
    }


    /// <summary>
    /// This is a mutable three-value tuple indexed 0 to 2.
    /// </summary>
    public class Tuple<T1,T2,T3>: ITuple
    {
        /// <summary>
        /// Item 1 of the tuple.
        /// </summary>
        public T1 Item1;
        /// <summary>
        /// Item 2 of the tuple.
        /// </summary>
        public T2 Item2;
        /// <summary>
        /// Item 3 of the tuple.
        /// </summary>
        public T3 Item3;

        /// <summary>
        /// Initializes a new instance of the Tuple&lt;T1, T2, T3&gt; class.
        /// </summary>
        /// <param name="t1">The value of the tuple's first component.</param>
        public Tuple(T1 t1, T2 t2, T3 t3)
        {
            Item1 = t1;
            Item2 = t2;
            Item3 = t3;
        }

        /// <summary>
        /// The total number of values in the Tuple, including extended tuples if specified.
        /// </summary>
        /// <param name="autohandle_extended_tuples">If true, counts all non-ITuple values (including any containing ITuples)</param>
        /// <returns></returns>
        public int Count(bool autohandle_extended_tuples = true)
        {
            // Fixed at 3 fields.
            return 3;
        }
        /// <summary>
        /// Gets the type of a given item in the tuple.
        /// </summary>
        /// <param name="item">The item's index.</param>
        /// <param name="autohandle_extended_tuples">If true, recursively checks tuples inside this tuple.</param>
        /// <returns>The type of the item.</returns>
        public Type ItemType(int item, bool autohandle_extended_tuples = true)
        {
            switch (item)
            {
                case 0:
                    return typeof(T1);
                case 1:
                    return typeof(T2);
                case 2:
                    return typeof(T3);
            }
            // Thrown for any index outside 0 to 2, including negatives.
            throw new ArgumentOutOfRangeException("item", "Must be between 0-Count.");
        }
        /// <summary>
        /// Gets the types of all items in the tuple. Sorted by the order they were passed in.
        /// </summary>
        /// <param name="autohandle_extended_tuples">If true, expands extended ITuples with correctly detected values.</param>
        /// <returns></returns>
        public Type[] ItemTypes(bool autohandle_extended_tuples = true)
        {
            // The types are listed in field order, matching the indexes of ItemType and GetItem.
            return new Type[]
            {
                typeof(T1),
                typeof(T2),
                typeof(T3),
            };
        }
        /// <summary>
        /// Gets a given item in the tuple.
        /// </summary>
        /// <param name="item">The index of the item in the tuple.</param>
        /// <param name="autohandle_extended_tuples">If true, recursively searches for items in sub-tuples.</param>
        /// <returns>The item's value.</returns>
        public object GetItem(int item, bool autohandle_extended_tuples = true)
        {
            switch (item)
            {
                case 0:
                    return Item1;
                case 1:
                    return Item2;
                case 2:
                    return Item3;
            }
            throw new ArgumentOutOfRangeException("item", "Must be between 0-Count.");
        }
        /// <summary>
        /// Sets a given item in the tuple to a given value. The item must already exist.
        /// </summary>
        /// <param name="item">The index of the item in the tuple.</param>
        /// <param name="obj">The new value.</param>
        /// <param name="autohandle_extended_tuples">If true, searches for the value inside extended tuples, and replaces it with an updated ITuple.</param>
        public void SetItem(int item, object obj, bool autohandle_extended_tuples = true)
        {
            // A failed cast throws before assignment, so the tuple keeps its previous value at
            // that position.
            switch (item)
            {
                case 0:
                    Item1 = (T1)obj;
                    break;
                case 1:
                    Item2 = (T2)obj;
                    break;
                case 2:
                    Item3 = (T3)obj;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("item", "Must be between 0-Count.");
            }
        }
        /// <summary>
        /// Returns true if any of the values in the tuple are ITuples. Does not look deeper into tuples that are inside tuples.
        /// </summary>
        /// <returns>True if there are extended tuples, false if there are not.</returns>
        public bool HasExtendedTuple()
        {
            return Item1 is ITuple || Item2 is ITuple || Item3 is ITuple;
        }
        /// <summary>
        /// Returns a clone of the current tuple.
        /// </summary>
        /// <returns></returns>
        public ITuple Clone()
        {
            // This is a shallow copy. Items of reference type are shared by both tuples.
            return new Tuple<T1, T2, T3>(Item1, Item2, Item3);
        }
    }

    /// <summary>
    /// This is a mutable four-value tuple indexed 0 to 3.
    /// </summary>
    public class Tuple<T1, T2, T3, T4> : ITuple
    {
        /// <summary>
        /// Item 1 of the tuple.
        /// </summary>
        public T1 Item1;
        /// <summary>
        /// Item 2 of the tuple.
        /// </summary>
        public T2 Item2;
        /// <summary>
        /// Item 3 of the tuple.
        /// </summary>
        public T3 Item3;
        /// <summary>
        /// Item 4 of the tuple.
        /// </summary>
        public T4 Item4;

        /// <summary>
        /// Initializes a new instance of the Tuple&lt;T1, T2, T3, T4&gt; class.
        /// </summary>
        /// <param name="t1">The value of the tuple's first component.</param>
        public Tuple(T1 t1, T2 t2, T3 t3, T4 t4)
        {
            Item1 = t1;
            Item2 = t2;
            Item3 = t3;
            Item4 = t4;
        }

        /// <summary>
        /// The total number of values in the Tuple, including extended tuples if specified.
        /// </summary>
        /// <param name="autohandle_extended_tuples">If true, counts all non-ITuple values (including any containing ITuples)</param>
        /// <returns></returns>
        public int Count(bool autohandle_extended_tuples = true)
        {
            // Fixed at 4 fields.
            return 4;
        }
        /// <summary>
        /// Gets the type of a given item in the tuple.
        /// </summary>
        /// <param name="item">The item's index.</param>
        /// <param name="autohandle_extended_tuples">If true, recursively checks tuples inside this tuple.</param>
        /// <returns>The type of the item.</returns>
        public Type ItemType(int item, bool autohandle_extended_tuples = true)
        {
            switch (item)
            {
                case 0:
                    return typeof(T1);
                case 1:
                    return typeof(T2);
                case 2:
                    return typeof(T3);
                case 3:
                    return typeof(T4);
            }
            // Thrown for any index outside 0 to 3.
            throw new ArgumentOutOfRangeException("item", "Must be between 0-Count.");
        }
        /// <summary>
        /// Gets the types of all items in the tuple. Sorted by the order they were passed in.
        /// </summary>
        /// <param name="autohandle_extended_tuples">If true, expands extended ITuples with correctly detected values.</param>
        /// <returns></returns>
        public Type[] ItemTypes(bool autohandle_extended_tuples = true)
        {
            return new Type[]
            {
                typeof(T1),
                typeof(T2),
                typeof(T3),
                typeof(T4),
            };
        }
        /// <summary>
        /// Gets a given item in the tuple.
        /// </summary>
        /// <param name="item">The index of the item in the tuple.</param>
        /// <param name="autohandle_extended_tuples">If true, recursively searches for items in sub-tuples.</param>
        /// <returns>The item's value.</returns>
        public object GetItem(int item, bool autohandle_extended_tuples = true)
        {
            // The value is returned boxed as object. The caller casts it back using
            // ItemType(item).
            switch (item)
            {
                case 0:
                    return Item1;
                case 1:
                    return Item2;
                case 2:
                    return Item3;
                case 3:
                    return Item4;
            }
            throw new ArgumentOutOfRangeException("item", "Must be between 0-Count.");
        }
        /// <summary>
        /// Sets a given item in the tuple to a given value. The item must already exist.
        /// </summary>
        /// <param name="item">The index of the item in the tuple.</param>
        /// <param name="obj">The new value.</param>
        /// <param name="autohandle_extended_tuples">If true, searches for the value inside extended tuples, and replaces it with an updated ITuple.</param>
        public void SetItem(int item, object obj, bool autohandle_extended_tuples = true)
        {
            // Each position casts obj to its own type parameter. A mismatched type throws
            // InvalidCastException and leaves the field unchanged.
            switch (item)
            {
                case 0:
                    Item1 = (T1)obj;
                    break;
                case 1:
                    Item2 = (T2)obj;
                    break;
                case 2:
                    Item3 = (T3)obj;
                    break;
                case 3:
                    Item4 = (T4)obj;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("item", "Must be between 0-Count.");
            }
        }
        /// <summary>
        /// Returns true if any of the values in the tuple are ITuples. Does not look deeper into tuples that are inside tuples.
        /// </summary>
        /// <returns>True if there are extended tuples, false if there are not.</returns>
        public bool HasExtendedTuple()
        {
            return Item1 is ITuple || Item2 is ITuple || Item3 is ITuple || Item4 is ITuple;
        }
        /// <summary>
        /// Returns a clone of the current tuple.
        /// </summary>
        /// <returns></returns>
        public ITuple Clone()
        {
            // This is a shallow copy of all four fields. Referenced objects are not duplicated.
            return new Tuple<T1,T2,T3,T4>(Item1, Item2, Item3, Item4);
        }
    }

    /// <summary>
    /// This is a mutable five-value tuple indexed 0 to 4.
    /// </summary>
    public class Tuple<T1, T2, T3, T4, T5> : ITuple
    {
        /// <summary>
        /// Item 1 of the tuple.
        /// </summary>
        public T1 Item1;
        /// <summary>
        /// Item 2 of the tuple.
        /// </summary>
        public T2 Item2;
        /// <summary>
        /// Item 3 of the tuple.
        /// </summary>
        public T3 Item3;
        /// <summary>
        /// Item 4 of the tuple.
        /// </summary>
        public T4 Item4;
        /// <summary>
        /// Item 5 of the tuple.
        /// </summary>
        public T5 Item5;

        /// <summary>
        /// Initializes a new instance of the Tuple&lt;T1, T2, T3, T4, T5&gt; class.
        /// </summary>
        /// <param name="t1">The value of the tuple's first component.</param>
        public Tuple(T1 t1, T2 t2, T3 t3, T4 t4, T5 t5)
        {
            Item1 = t1;
            Item2 = t2;
            Item3 = t3;
            Item4 = t4;
            Item5 = t5;
        }

        /// <summary>
        /// The total number of values in the Tuple, including extended tuples if specified.
        /// </summary>
        /// <param name="autohandle_extended_tuples">If true, counts all non-ITuple values (including any containing ITuples)</param>
        /// <returns></returns>
        public int Count(bool autohandle_extended_tuples = true)
        {
            // Fixed at 5 fields.
            return 5;
        }
        /// <summary>
        /// Gets the type of a given item in the tuple.
        /// </summary>
        /// <param name="item">The item's index.</param>
        /// <param name="autohandle_extended_tuples">If true, recursively checks tuples inside this tuple.</param>
        /// <returns>The type of the item.</returns>
        public Type ItemType(int item, bool autohandle_extended_tuples = true)
        {
            switch (item)
            {
                case 0:
                    return typeof(T1);
                case 1:
                    return typeof(T2);
                case 2:
                    return typeof(T3);
                case 3:
                    return typeof(T4);
                case 4:
                    return typeof(T5);
            }
            throw new ArgumentOutOfRangeException("item", "Must be between 0-Count.");
        }
        /// <summary>
        /// Gets the types of all items in the tuple. Sorted by the order they were passed in.
        /// </summary>
        /// <param name="autohandle_extended_tuples">If true, expands extended ITuples with correctly detected values.</param>
        /// <returns></returns>
        public Type[] ItemTypes(bool autohandle_extended_tuples = true)
        {
            return new Type[]
            {
                typeof(T1),
                typeof(T2),
                typeof(T3),
                typeof(T4),
                typeof(T5),
            };
        }
        /// <summary>
        /// Gets a given item in the tuple.
        /// </summary>
        /// <param name="item">The index of the item in the tuple.</param>
        /// <param name="autohandle_extended_tuples">If true, recursively searches for items in sub-tuples.</param>
        /// <returns>The item's value.</returns>
        public object GetItem(int item, bool autohandle_extended_tuples = true)
        {
            switch (item)
            {
                case 0:
                    return Item1;
                case 1:
                    return Item2;
                case 2:
                    return Item3;
                case 3:
                    return Item4;
                case 4:
                    return Item5;
            }
            throw new ArgumentOutOfRangeException("item", "Must be between 0-Count.");
        }
        /// <summary>
        /// Sets a given item in the tuple to a given value. The item must already exist.
        /// </summary>
        /// <param name="item">The index of the item in the tuple.</param>
        /// <param name="obj">The new value.</param>
        /// <param name="autohandle_extended_tuples">If true, searches for the value inside extended tuples, and replaces it with an updated ITuple.</param>
        public void SetItem(int item, object obj, bool autohandle_extended_tuples = true)
        {
            switch (item)
            {
                case 0:
                    Item1 = (T1)obj;
                    break;
                case 1:
                    Item2 = (T2)obj;
                    break;
                case 2:
                    Item3 = (T3)obj;
                    break;
                case 3:
                    Item4 = (T4)obj;
                    break;
                case 4:
                    Item5 = (T5)obj;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("item", "Must be between 0-Count.");
            }
        }
        /// <summary>
        /// Returns true if any of the values in the tuple are ITuples. Does not look deeper into tuples that are inside tuples.
        /// </summary>
        /// <returns>True if there are extended tuples, false if there are not.</returns>
        public bool HasExtendedTuple()
        {
            return Item1 is ITuple || Item2 is ITuple || Item3 is ITuple || Item4 is ITuple || Item5 is ITuple;
        }
        /// <summary>
        /// Returns a clone of the current tuple.
        /// </summary>
        /// <returns></returns>
        public ITuple Clone()
        {
            // This is a shallow copy of all five fields.
            return new Tuple<T1, T2, T3, T4, T5>(Item1, Item2, Item3, Item4, Item5);
        }
    }
}
