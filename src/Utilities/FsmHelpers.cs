/*
 * Extension methods here add transitions, global transitions and states to PlayMaker FSMs. Each
 * one grows a copy of the target array by one slot and assigns the copy back. GetBasicPrintString
 * turns FSM objects into one-line text, calling itself for nested events. PrintDebugFsm uses it to
 * write a whole FSM to the console: the name first, then variables, global transitions, a short
 * list of states, and finally each state's transitions, actions and reflected action fields.
 */
using System;
using System.Collections.Generic;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

namespace CyreRex.Utilities {
    public static class FsmHelpers {
        /// <summary>
        /// Array.Resize makes a new array and copies the old items into it, so the result must be
        /// assigned back to state.Transitions or the addition is lost. Transitions must already be
        /// non-null, because its Length is read before the resize. An empty array becomes a
        /// one-element array. Duplicates are not checked, so adding the same transition twice
        /// stores it twice.
        /// </summary>
        public static void AddTransition(this FsmState state, FsmTransition transition) {
            FsmTransition[] trans = state.Transitions;
            Array.Resize(ref trans, trans.Length + 1);
            trans[trans.Length - 1] = transition;
            state.Transitions = trans;
        }

        /// <summary>
        /// Works like AddTransition but on the FSM-wide GlobalTransitions array, which also has to
        /// be assigned back after the resize.
        /// </summary>
        public static void AddGlobalTransition(this Fsm fsm, FsmTransition transition) {
            FsmTransition[] trans = fsm.GlobalTransitions;
            Array.Resize(ref trans, trans.Length + 1);
            trans[trans.Length - 1] = transition;
            fsm.GlobalTransitions = trans;
        }

        /// <summary>
        /// Appends the state to the end of fsm.States, so the existing states keep their indices.
        /// Nothing checks whether another state already has the same name.
        /// </summary>
        public static void AddState(this Fsm fsm, FsmState state) {
            FsmState[] states = fsm.States;
            Array.Resize(ref states, states.Length + 1);
            states[states.Length - 1] = state;
            fsm.States = states;
        }

        /// <summary>
        /// The type checks run in a fixed order, and the first match wins. Unless skipType is set,
        /// most branches add a prefix such as "&lt;HutongGames.PlayMaker.FsmState&gt;=", because
        /// Type.ToString gives the full name. A state named Idle then prints as
        /// "&lt;HutongGames.PlayMaker.FsmState&gt;='Idle'", or just "'Idle'" when skipType is true.
        /// </summary>
        public static string GetBasicPrintString(object v, bool skipType = false) {
            const string TypeFormat = "<{0}>";

            if (v is FsmTransition) {
                FsmTransition t = (FsmTransition) v;

                // The transition prefix has no trailing "=". The nested event is formatted with
                // skipType left false, so its own type name always appears inside the parentheses.
                return (skipType ? String.Empty : String.Format(TypeFormat, v.GetType())) +
                       String.Format(
                           " FsmEvent=({0}) ToState='{1}'",
                           GetBasicPrintString(t.FsmEvent),
                           t.ToState
                       );
            }

            if (v is FsmEvent) {
                FsmEvent t = (FsmEvent) v;

                return String.Format(
                    "{0}'{1}' IsSystem={2} Global={3}",
                    (skipType ? String.Empty : String.Format(TypeFormat + "=", v.GetType())),
                    t.Name, t.IsSystemEvent, t.IsGlobal
                );
            }

            if (v is FsmState) {
                FsmState t = (FsmState) v;

                return (skipType ? String.Empty : String.Format(TypeFormat + "=", v.GetType())) +
                       "'" + t.Name + "'";
            }

            if (v is FsmStateAction) {
                FsmStateAction t = (FsmStateAction) v;

                return String.Format(
                    "{0}'{1}' Enabled={2} Open={3}",
                    (skipType ? String.Empty : String.Format(TypeFormat + "=", v.GetType())),
                    t.Name, t.Enabled, t.IsOpen
                );
            }

            // Arrays print only their length, not their contents: a three-element int array gives
            // "<System.Int32[]>=#3". PrintDebugFsm prints the elements separately.
            if (v is Array) {
                Array t = (Array) v;

                return String.Format(
                    "{0}#{1}",
                    (skipType ? String.Empty : String.Format(TypeFormat + "=", v.GetType())),
                    t.Length
                );
            }

            if (v is NamedVariable) {
                NamedVariable t = (NamedVariable) v;

                // RawValue is printed before Name, so the first quoted value is the variable's
                // content and the second is its name.
                string str = string.Format(
                    "{0}'{1}' Name='{2}' UsesVariable={3}",
                    (skipType ? String.Empty : String.Format(TypeFormat + "=", v.GetType())),
                    t.RawValue,
                    t.Name, t.UsesVariable
                );

                if (t is FsmString) {
                    FsmString s = (FsmString) t;
                    // A null instance is passed, so this reads the static m_coreTable of
                    // StringTableManager through reflection. The string's raw value is then used
                    // as a key in that table. A null raw value is replaced by an empty key, so the
                    // lookup never gets a null key.
                    Dictionary<string, StringTableManager.StringCollection> table = ReflectionHelpers.ReflectGetField<Dictionary<string, StringTableManager.StringCollection>>(typeof(StringTableManager), "m_coreTable", null);
                    if (table.TryGetValue(s.RawValue?.ToString() ?? "", out StringTableManager.StringCollection collection)) {
                        if (collection is StringTableManager.ComplexStringCollection cs) {
                            // The strings of a complex collection are pulled from its private
                            // field and joined as a quoted, comma-separated list.
                            List<string> complexStrings = ReflectionHelpers.ReflectGetField<List<string>>(typeof(StringTableManager.ComplexStringCollection), "strings", cs);
                            str += " ComplexStringCollection('" + String.Join("','", complexStrings.ToArray()) + "')";
                        } else {
                            // Newlines in the combined string are turned into a literal
                            // backslash-n, so the whole description stays on one console line.
                            str += " StringCollection('" + collection.GetCombinedString().Replace("\n", "\\n") + "')";
                        }
                    }
                }

                return str;
            }

            // The is-tests above all fail for null, so a null value reaches this point and prints
            // as a fixed marker rather than throwing.
            if (v == null) {
                return "[[null]]";
            }

            return (skipType ? String.Empty : String.Format(TypeFormat + "=", v.GetType())) + (v != null ? v.ToString() : null);
        }

        /// <summary>
        /// The FSM's States must be non-null, because its Length is read without a check. Variables
        /// and global transitions are only printed when they are present and non-empty.
        /// </summary>
        public static void PrintDebugFsm(Fsm fsm) {
            System.Console.WriteLine(String.Format(
                "<{0}>='{1}'",
                fsm.GetType(), fsm.Name
            ));

            if (fsm.Variables != null) {
                NamedVariable[] variables = fsm.Variables.GetAllNamedVariables();
                if (variables.Length != 0) {
                    System.Console.WriteLine(String.Format(
                        " Variables: #{0}",
                        variables.Length
                    ));
                    for (int i = 0; i < variables.Length; i++) {
                        NamedVariable v = variables[i];
                        System.Console.WriteLine(String.Format(
                            "  [{0}]={1}",
                            i, GetBasicPrintString(v)
                        ));
                    }
                }
            }

            if (fsm.GlobalTransitions != null && fsm.GlobalTransitions.Length != 0) {
                System.Console.WriteLine(String.Format(
                    " GlobalTransitions: #{0}",
                    fsm.GlobalTransitions.Length
                ));

                for (int i = 0; i < fsm.GlobalTransitions.Length; i++) {
                    FsmTransition t = fsm.GlobalTransitions[i];
                    System.Console.WriteLine(String.Format(
                        "  [{0}]={1}",
                        i, GetBasicPrintString(t)
                    ));
                }
            }

            // The states are walked twice. This first pass prints only an indexed list of names,
            // and the second pass below prints each state's details under the same index.
            System.Console.WriteLine(String.Format(
                " States: #{0}",
                fsm.States.Length
            ));

            for (int i = 0; i < fsm.States.Length; i++) {
                FsmState s = fsm.States[i];
                System.Console.WriteLine(String.Format(
                    "  [{0}]={1}",
                    i, GetBasicPrintString(s)
                ));
            }

            for (int i = 0; i < fsm.States.Length; i++) {
                FsmState s = fsm.States[i];

                System.Console.WriteLine(String.Format(
                    " State[{0}]='{1}'",
                    i, s.Name
                ));

                if (s.Transitions != null && s.Transitions.Length != 0) {
                    System.Console.WriteLine(String.Format(
                        "  Transitions: #{0}",
                        s.Transitions.Length
                    ));

                    for (int j = 0; j < s.Transitions.Length; j++) {
                        FsmTransition t = s.Transitions[j];
                        System.Console.WriteLine(String.Format(
                            "   [{0}]={1}",
                            j, GetBasicPrintString(t)
                        ));
                    }
                }

                if (s.Actions != null && s.Actions.Length != 0) {
                    System.Console.WriteLine(String.Format(
                        "  Actions: #{0}",
                        s.Actions.Length
                    ));

                    for (int j = 0; j < s.Actions.Length; j++) {
                        FsmStateAction a = s.Actions[j];
                        System.Console.WriteLine(String.Format(
                            "   [{0}]={1}",
                            j, GetBasicPrintString(a)
                        ));
                    }

                    // The action list is walked a second time, so the brief one-line summaries
                    // come before the long per-field dump.
                    for (int j = 0; j < s.Actions.Length; j++) {
                        FsmStateAction a = s.Actions[j];
                        System.Reflection.FieldInfo[] fields = ActionData.GetFields(a.GetType());

                        // The action is formatted through its own ToString here, not through
                        // GetBasicPrintString.
                        System.Console.WriteLine(String.Format(
                            "  Action[{0}]='{1}' Fields=#{2}",
                            j, a, fields.Length
                        ));

                        for (int k = 0; k < fields.Length; k++) {
                            System.Reflection.FieldInfo field = fields[k];
                            object obj = field.GetValue(a);

                            // The field's declared type is already printed in the angle brackets,
                            // so the value is formatted with skipType. That keeps the runtime type
                            // from appearing twice.
                            System.Console.WriteLine(String.Format(
                                "   Field[{0}]='{1}'=<{2}>={3}",
                                k, field.Name, field.FieldType, GetBasicPrintString(obj, true)
                            ));

                            // Array-valued fields have their elements printed one per line, each
                            // with its type. The expansion goes only one level deep: an array
                            // inside an element prints as just its length.
                            if (obj is Array arr) {
                                for (int l = 0; l < arr.Length; l++) {
                                    object v = arr.GetValue(l);
                                    System.Console.WriteLine(String.Format(
                                        "    [{0}]={1}",
                                        l, GetBasicPrintString(v)
                                    ));
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
