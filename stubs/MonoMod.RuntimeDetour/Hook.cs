// Replacement of the detour library's Hook (MonoMod.RuntimeDetour.Hook), built on Lib.Harmony.
// While a Hook is alive, every call of `from` runs `to` instead. `to` takes the original as a
// delegate of the type it declares (optional), then the instance for an instance `from`, then
// `from`'s parameters. A Harmony prefix dispatches to the newest hook of the method; its orig
// delegate calls the previous hook, or the original body through a thread-static bypass.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
    public class Hook
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.Hook");
        private static readonly Dictionary<MethodBase, List<Hook>> active = new Dictionary<MethodBase, List<Hook>>();
        [ThreadStatic] private static MethodBase bypass;

        private readonly MethodBase from;
        private readonly MethodInfo to;
        private readonly object target;
        private readonly Delegate orig;
        private bool disposed;

        public Hook(MethodBase from, MethodInfo to) : this(from, to, null) { }

        public Hook(MethodBase from, MethodInfo to, object target)
        {
            this.from = from ?? throw new ArgumentNullException(nameof(from));
            this.to = to ?? throw new ArgumentNullException(nameof(to));
            this.target = target;
            int plain = from.GetParameters().Length + (from.IsStatic ? 0 : 1);
            ParameterInfo[] toParams = to.GetParameters();
            if (toParams.Length == plain + 1 && typeof(Delegate).IsAssignableFrom(toParams[0].ParameterType))
                orig = MakeOrig(toParams[0].ParameterType);
            else if (toParams.Length != plain)
                throw new ArgumentException($"Hook method {to} does not match {from}.");
            lock (active)
            {
                if (!active.TryGetValue(from, out List<Hook> list))
                {
                    bool isVoid = !(from is MethodInfo mi) || mi.ReturnType == typeof(void);
                    MethodInfo prefix = typeof(Hook).GetMethod(isVoid ? nameof(PrefixVoid) : nameof(PrefixResult), BindingFlags.NonPublic | BindingFlags.Static);
                    harmony.Patch(from, prefix: new HarmonyMethod(prefix));
                    active[from] = list = new List<Hook>();
                }
                list.Add(this);
            }
        }

        public void Dispose()
        {
            lock (active)
            {
                if (disposed) return;
                disposed = true;
                if (!active.TryGetValue(from, out List<Hook> list)) return;
                list.Remove(this);
                if (list.Count > 0) return;
                active.Remove(from);
                harmony.Unpatch(from, HarmonyPatchType.Prefix, harmony.Id);
            }
        }

        private static Hook Top(MethodBase method)
        {
            lock (active)
                return active.TryGetValue(method, out List<Hook> list) && list.Count > 0 ? list[list.Count - 1] : null;
        }

        private static bool PrefixVoid(object __instance, object[] __args, MethodBase __originalMethod)
        {
            object ignored = null;
            return PrefixResult(__instance, __args, __originalMethod, ref ignored);
        }

        private static bool PrefixResult(object __instance, object[] __args, MethodBase __originalMethod, ref object __result)
        {
            if (bypass == __originalMethod)
            {
                bypass = null; // only the call made by the orig delegate runs the original body
                return true;
            }
            Hook hook = Top(__originalMethod);
            if (hook == null) return true;
            __result = hook.Run(__instance, __args);
            return false;
        }

        // Runs `to` for one call of `from`; writes ref/out values back into args.
        private object Run(object instance, object[] args)
        {
            int offset = (orig != null ? 1 : 0) + (from.IsStatic ? 0 : 1);
            object[] callArgs = new object[offset + args.Length];
            if (orig != null) callArgs[0] = orig;
            if (!from.IsStatic) callArgs[offset - 1] = instance;
            Array.Copy(args, 0, callArgs, offset, args.Length);
            object result = to.Invoke(target, BindingFlags.DoNotWrapExceptions, null, callArgs, null);
            Array.Copy(callArgs, offset, args, 0, args.Length);
            return result;
        }

        // Called by the orig delegate with [instance?, args...]: runs the previous hook, or the original body.
        private object CallOrig(object[] all)
        {
            Hook previous = null;
            lock (active)
            {
                if (active.TryGetValue(from, out List<Hook> list))
                {
                    int index = list.IndexOf(this);
                    if (index > 0) previous = list[index - 1];
                }
            }
            int skip = from.IsStatic ? 0 : 1;
            object instance = from.IsStatic ? null : all[0];
            object[] args = all.Skip(skip).ToArray();
            object result;
            if (previous != null)
                result = previous.Run(instance, args);
            else
            {
                bypass = from;
                try { result = from.Invoke(instance, BindingFlags.DoNotWrapExceptions, null, args, null); }
                finally { bypass = null; }
            }
            Array.Copy(args, 0, all, skip, args.Length);
            return result;
        }

        private static T Cast<T>(object value) => value == null ? default : (T)value;

        // Builds a delegate of the hook method's declared orig type that packs its arguments into
        // an object[], calls CallOrig and unpacks ref/out values and the result.
        private Delegate MakeOrig(Type delegateType)
        {
            MethodInfo invoke = delegateType.GetMethod("Invoke");
            ParameterExpression[] ps = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            ParameterExpression all = Expression.Variable(typeof(object[]), "all");
            ParameterExpression result = Expression.Variable(typeof(object), "result");
            List<Expression> body = new List<Expression>
            {
                Expression.Assign(all, Expression.NewArrayInit(typeof(object), ps.Select(p => Expression.Convert(p, typeof(object))))),
                Expression.Assign(result, Expression.Call(Expression.Constant(this), typeof(Hook).GetMethod(nameof(CallOrig), BindingFlags.NonPublic | BindingFlags.Instance), all)),
            };
            MethodInfo cast = typeof(Hook).GetMethod(nameof(Cast), BindingFlags.NonPublic | BindingFlags.Static);
            for (int i = 0; i < ps.Length; i++)
                if (ps[i].IsByRef)
                    body.Add(Expression.Assign(ps[i], Expression.Call(cast.MakeGenericMethod(ps[i].Type), Expression.ArrayIndex(all, Expression.Constant(i)))));
            if (invoke.ReturnType != typeof(void))
                body.Add(Expression.Call(cast.MakeGenericMethod(invoke.ReturnType), result));
            return Expression.Lambda(delegateType, Expression.Block(invoke.ReturnType, new[] { all, result }, body), ps).Compile();
        }
    }
}
