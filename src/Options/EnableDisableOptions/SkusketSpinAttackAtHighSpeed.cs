/*
 * While enabled, a hook wraps SpinBulletsBehavior.ContinuousUpdate. For an actor without a
 * hallowed JamHallow component it only calls orig. For a hallowed one it lists the spinning
 * projectiles before and after orig and adjusts them with HallowedOtherSpeedMultiplier. Both the
 * actor and the bullet list are read from private fields by name through ReflectionHelpers, which
 * throws if a field is not found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MonoMod.RuntimeDetour;
using CyreRex.Components;
using CyreRex.Utilities;

namespace CyreRex.Options.EnableDisableOptions
{
    public sealed class SkusketSpinAttackAtHighSpeed : AEnableDisableOption
    {
        public override string GetOptionName()
        {
            return "fix-skusket-spin-attack-at-high-speed";
        }

        public override string GetOptionDescriptionBasic()
        {
            return "Fixes Skuskets so that at high bullet speeds, their spinning bullets keep their orbit and fire at the right velocity.";
        }

        public override string GetHelpOptionDescription()
        {
            return "When at higher bullet speeds, Skuskets have the same problem as Gunjurers with their spin attack: the bullets spinning around them don't move at the speed of the rest of the enemy, so they drift out of their orbit and are fired at the wrong velocity. When enabled, this fix applies the Gunjurer fix's velocity modification to the spinning bullets of a hallowed Skusket, so that they keep their orbit around it and fire at the correct velocity.\nPossible values: on (default), off";
        }

        private Hook Hook_SpinBulletsBehavior_ContinuousUpdate = null;

        protected override void EnableInternal()
        {
            Hook_SpinBulletsBehavior_ContinuousUpdate = new Hook(
                (typeof(SpinBulletsBehavior).GetMethod("ContinuousUpdate", BindingFlags.Public | BindingFlags.Instance)),
                (typeof(SkusketSpinAttackAtHighSpeed)).GetMethod("HookCall_SpinBulletsBehavior_ContinuousUpdate", BindingFlags.NonPublic | BindingFlags.Instance),
                this);
        }

        protected override void DisableInternal()
        {
            if (Hook_SpinBulletsBehavior_ContinuousUpdate != null)
            {
                Hook_SpinBulletsBehavior_ContinuousUpdate.Dispose();
                Hook_SpinBulletsBehavior_ContinuousUpdate = null;
            }
        }

        /// <summary>
        /// The Gunjurer fix's approach: runs orig, then each spinning bullet that no gun fired gets
        /// the hallowed speed multiplier as its velocity modification (once), and the bullets
        /// orbiting both before and after orig have their set velocity divided by it, so their
        /// orbit stays in place while released bullets fly at the hallowed speed.
        /// </summary>
        private ContinuousBehaviorResult HookCall_SpinBulletsBehavior_ContinuousUpdate(Func<SpinBulletsBehavior, ContinuousBehaviorResult> orig, SpinBulletsBehavior self)
        {
            AIActor aiActor = ReflectionHelpers.ReflectGetField<AIActor>(typeof(SpinBulletsBehavior), "m_aiActor", self);
            AIActor_JamHallow gchaos = AIActor_JamHallow.GetThisComponent(aiActor);
            if (gchaos == null || !gchaos.IsHallowed())
                return orig(self);

            // A bullet only in before was released by orig this update, one only in after was
            // spawned by it, and one in both is still orbiting.
            List<Projectile> before = SpinningBullets(self);
            ContinuousBehaviorResult ret = orig(self);
            List<Projectile> after = SpinningBullets(self);

            float speed_multiplier = gchaos.Options.HallowedOtherSpeedMultiplier;
            // Union drops duplicates, so a bullet present both times is handled once per update.
            foreach (Projectile proj in before.Union(after))
            {
                // The cast makes the check use Unity's null comparison. The ModifyVelocity test
                // means a bullet that already has a modification, including one set on an earlier
                // update, keeps it.
                if ((UnityEngine.Object)proj.PossibleSourceGun == null && proj.ModifyVelocity == null)
                {
                    // The multiplier is captured as read this update; with 1.5, a velocity of (4,
                    // 0) is modified to (6, 0).
                    proj.ModifyVelocity = (UnityEngine.Vector2 v) => v * speed_multiplier;
                }
                if (before.Contains(proj) && after.Contains(proj))
                {
                    // Scales the orbiting velocity back down: with a multiplier of 2, a set
                    // velocity of (3, 0) becomes (1.5, 0).
                    proj.specRigidbody.Velocity = proj.specRigidbody.Velocity / speed_multiplier;
                }
            }

            return ret;
        }

        /// <summary>
        /// The live projectiles of the behaviour's spinning bullets.
        /// </summary>
        private static List<Projectile> SpinningBullets(SpinBulletsBehavior self)
        {
            List<global::Tuple<Projectile, float>> positions = ReflectionHelpers.ReflectGetField<List<global::Tuple<Projectile, float>>>(
                typeof(SpinBulletsBehavior), "m_bulletPositions", self);
            // Skips empty entries and, through Unity's null comparison, projectiles that were
            // destroyed.
            return positions.Where(t => t != null && (UnityEngine.Object)t.First != null).Select(t => t.First).ToList();
        }
    }
}
