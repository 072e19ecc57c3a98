/*
 * While enabled, a hook on AIActor.Transmogrify reads the old enemy's cursed (black phantom) and
 * hallowed status. It then subscribes a handler to ETGMod.AIActor.OnPostStart only while orig
 * runs, so an enemy that starts during the transmogrification is given that status after its own
 * roll. The handler is removed in a finally block whatever orig does, and disposing the hook on
 * disable restores the plain method.
 */
using System;
using System.Reflection;
using MonoMod.RuntimeDetour;
using UnityEngine;
using CyreRex.Components;

namespace CyreRex.Options.EnableDisableOptions
{
    public sealed class ChangeTransmogrifications : AEnableDisableOption
    {
        public override string GetOptionName()
        {
            return "change-transmogrifications";
        }

        public override string GetOptionDescriptionBasic()
        {
            return "Makes transmogrified enemies keep their cursed and hallowed status.";
        }

        public override string GetHelpOptionDescription()
        {
            return "When an enemy is transmogrified, the game replaces it with a new enemy of another kind, and that new enemy rolls for being cursed and hallowed all over again, so a cursed or hallowed enemy can lose its status just by being transmogrified. When enabled, the enemy that a transmogrification creates takes the cursed and hallowed status of the enemy it replaced.\nPossible values: on (default), off";
        }

        private Hook Hook_AIActor_Transmogrify = null;

        protected override void EnableInternal()
        {
            Hook_AIActor_Transmogrify = new Hook(
                (typeof(AIActor).GetMethod("Transmogrify", BindingFlags.Public | BindingFlags.Instance)),
                (typeof(ChangeTransmogrifications)).GetMethod("HookCall_AIActor_Transmogrify", BindingFlags.NonPublic | BindingFlags.Instance),
                this);
        }

        protected override void DisableInternal()
        {
            if (Hook_AIActor_Transmogrify != null)
            {
                Hook_AIActor_Transmogrify.Dispose();
                Hook_AIActor_Transmogrify = null;
            }
        }

        /// <summary>
        /// The status is read before orig replaces the enemy; the new enemy is the one whose start
        /// finishes while orig runs, and it gets the status after its own roll.
        /// </summary>
        private void HookCall_AIActor_Transmogrify(Action<AIActor, AIActor, GameObject> orig, AIActor self, AIActor enemyPrefab, GameObject effectVFX)
        {
            // Without the component, hallowed reads as false, so a new enemy that has the
            // component is unmade hallowed.
            AIActor_JamHallow gchaos = AIActor_JamHallow.GetThisComponent(self);
            bool jammed = self.IsBlackPhantom;
            bool hallowed = gchaos != null && gchaos.IsHallowed();

            // The lambda is kept in a variable because removing it afterwards needs the same
            // delegate instance that was added.
            Action<AIActor> keepStatus = x => KeepStatus(x, jammed, hallowed);
            ETGMod.AIActor.OnPostStart += keepStatus;
            try
            {
                orig(self, enemyPrefab, effectVFX);
            }
            finally
            {
                // Left subscribed after an exception, the handler would give this status to every
                // enemy that starts later.
                ETGMod.AIActor.OnPostStart -= keepStatus;
            }
        }

        /// <summary>
        /// Without the enemy component (switched off) only the cursed status is kept.
        /// </summary>
        private static void KeepStatus(AIActor x, bool jammed, bool hallowed)
        {
            // Works both ways: a cursed old enemy makes an uncursed new one cursed, and an
            // uncursed old enemy undoes a curse the new one rolled.
            if (jammed && !x.IsBlackPhantom) x.BecomeBlackPhantom();
            else if (!jammed && x.IsBlackPhantom) x.UnbecomeBlackPhantom();

            AIActor_JamHallow gchaos = AIActor_JamHallow.GetThisComponent(x);
            if (gchaos == null) return;
            if (hallowed) gchaos.MakeHallowed();
            else gchaos.UnmakeHallowed();
        }
    }
}
