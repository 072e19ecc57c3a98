/*
 * These helpers change BraveInput's private buffered action lists, m_pressActions and
 * m_holdActions, which are reached through reflection. The remove methods take every entry for a
 * control out of a list, return each entry to its pool, and report how many were removed. The add
 * methods find the matching BufferedInput definition in the public PressActions or HoldActions
 * array and copy it into a newly pooled entry. The entry is added only if it is not already
 * buffered and the control is currently pressed, unless the flags override these checks. The press
 * and hold versions match step for step.
 */
using System.Collections.Generic;

namespace CyreRex.Utilities {
    public static class InputHelpers {
        /// <summary>
        /// Every matching node is removed, not just the first. For a list of controls A, B, A,
        /// removing A returns 2 and leaves only B.
        /// </summary>
        public static int RemoveControlFromBraveInputPressActions(BraveInput braveInput, GungeonActions.GungeonActionType control) {
            PooledLinkedList<BraveInput.PressAction> actions = ReflectionHelpers.ReflectGetField<PooledLinkedList<BraveInput.PressAction>>(typeof(BraveInput), "m_pressActions", braveInput);
            LinkedListNode<BraveInput.PressAction> n1 = actions.First;
            int ret = 0;
            while (n1 != null) {
                if (n1.Value.Control == control) {
                    // The next node is saved before removal, so the walk can continue from the
                    // right place after the current node leaves the list.
                    LinkedListNode<BraveInput.PressAction> n2 = n1.Next;
                    BraveInput.PressAction a = n1.Value;
                    // The action goes back to its pool before its node is unlinked, so a removed
                    // entry is not left holding a pooled object.
                    BraveInput.PressAction.Pool.Free(ref a);
                    actions.Remove(n1);
                    n1 = n2;
                    ret++;
                } else {
                    n1 = n1.Next;
                }
            }
            return ret;
        }

        /// <summary>
        /// Same walk as the press version, applied to the hold list and the HoldAction pool.
        /// </summary>
        public static int RemoveControlFromBraveInputHoldActions(BraveInput braveInput, GungeonActions.GungeonActionType control) {
            PooledLinkedList<BraveInput.HoldAction> actions = ReflectionHelpers.ReflectGetField<PooledLinkedList<BraveInput.HoldAction>>(typeof(BraveInput), "m_holdActions", braveInput);
            LinkedListNode<BraveInput.HoldAction> n1 = actions.First;
            int ret = 0;
            while (n1 != null) {
                if (n1.Value.Control == control) {
                    LinkedListNode<BraveInput.HoldAction> n2 = n1.Next;
                    BraveInput.HoldAction a = n1.Value;
                    BraveInput.HoldAction.Pool.Free(ref a);
                    actions.Remove(n1);
                    n1 = n2;
                    ret++;
                } else {
                    n1 = n1.Next;
                }
            }
            return ret;
        }
        
        /// <summary>
        /// Returns true only when a new entry is actually appended. It returns false if no
        /// definition exists for the control, if the control is already buffered without
        /// evenIfAlreadyExists, or if the control is not pressed without evenIfNotPressed.
        /// </summary>
        public static bool AddControlToBraveInputPressActions(BraveInput braveInput, GungeonActions.GungeonActionType control, bool evenIfAlreadyExists = false, bool evenIfNotPressed = false) {
            PooledLinkedList<BraveInput.PressAction> actions = ReflectionHelpers.ReflectGetField<PooledLinkedList<BraveInput.PressAction>>(typeof(BraveInput), "m_pressActions", braveInput);
            BraveInput.BufferedInput inputAction = null;
            // The loop does not stop at a match, so if several definitions share the control, the
            // last one is used.
            for (int i = 0; i < braveInput.PressActions.Length; i++) {
                if (braveInput.PressActions[i].Control == control) {
                    inputAction = braveInput.PressActions[i];
                }
            }
            if (inputAction == null) return false;
            bool existing = false;
            LinkedListNode<BraveInput.PressAction> n = actions.First;
            // Every node is scanned, even after a match is found. The scan only records whether
            // the control is present at all.
            for (;n != null; n = n.Next) {
                if (n.Value.Control == control) {
                    existing = true;
                }
            }
            if (!existing || evenIfAlreadyExists) {
                GungeonActions activeGungeonActions = ReflectionHelpers.ReflectGetField<GungeonActions>(typeof(BraveInput), "m_activeGungeonActions", braveInput);
                // The pressed state is read from the private active action set. With
                // evenIfNotPressed, an entry is queued even while the control is released.
                if (activeGungeonActions.GetActionFromType(inputAction.Control).IsPressed || evenIfNotPressed) {
                    BraveInput.PressAction action = BraveInput.PressAction.Pool.Allocate();
                    // A fresh pooled PressAction takes its settings from the definition and is
                    // then added at the tail of the list.
                    action.SetAll(inputAction);
                    actions.AddLast(action);
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Mirrors AddControlToBraveInputPressActions, using HoldActions, the hold list and the
        /// HoldAction pool.
        /// </summary>
        public static bool AddControlToBraveInputHoldActions(BraveInput braveInput, GungeonActions.GungeonActionType control, bool evenIfAlreadyExists = false, bool evenIfNotPressed = false) {
            PooledLinkedList<BraveInput.HoldAction> actions = ReflectionHelpers.ReflectGetField<PooledLinkedList<BraveInput.HoldAction>>(typeof(BraveInput), "m_holdActions", braveInput);
            BraveInput.BufferedInput inputAction = null;
            for (int i = 0; i < braveInput.HoldActions.Length; i++) {
                if (braveInput.HoldActions[i].Control == control) {
                    inputAction = braveInput.HoldActions[i];
                }
            }
            if (inputAction == null) return false;
            bool existing = false;
            LinkedListNode<BraveInput.HoldAction> n = actions.First;
            for (;n != null; n = n.Next) {
                if (n.Value.Control == control) {
                    existing = true;
                }
            }
            if (!existing || evenIfAlreadyExists) {
                GungeonActions activeGungeonActions = ReflectionHelpers.ReflectGetField<GungeonActions>(typeof(BraveInput), "m_activeGungeonActions", braveInput);
                // As with presses, the control must currently be pressed unless evenIfNotPressed
                // is set. When the entry is appended, the method returns true.
                if (activeGungeonActions.GetActionFromType(inputAction.Control).IsPressed || evenIfNotPressed) {
                    BraveInput.HoldAction action = BraveInput.HoldAction.Pool.Allocate();
                    action.SetAll(inputAction);
                    actions.AddLast(action);
                    return true;
                }
            }
            return false;
        }
    }
}
