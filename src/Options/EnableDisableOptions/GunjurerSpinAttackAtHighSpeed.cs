/*
 * Adjusts the spinning bullet attack run by WizardSpinShootBehavior when the caster's
 * AIActor_JamHallow component reports that it is hallowed. A detour on ContinuousUpdate snapshots
 * the private m_bulletPositions list before the original update, reads it again afterwards, and
 * records whether each projectile was present before, after, or both. Every recorded projectile
 * that has no PossibleSourceGun and no existing ModifyVelocity gets a delegate scaling its
 * velocity by HallowedOtherSpeedMultiplier. Projectiles present both before and after also have
 * their rigidbody velocity divided by that multiplier. For actors that are not hallowed, the
 * original result is returned untouched.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MonoMod.RuntimeDetour;
using CyreRex.Components;
using CyreRex.Utilities;

namespace CyreRex.Options.EnableDisableOptions
{
    public sealed class GunjurerSpinAttackAtHighSpeed : AEnableDisableOption
    {
        public override string GetOptionName()
        {
            return "fix-gunjurer-spin-attack-at-high-speed";
        }

        public override string GetOptionDescriptionBasic()
        {
            return "Fixes Gunjurers so that at high bullet speeds, their bullets and caught bullets don't spin wildly and break.";
        }

        public override string GetHelpOptionDescription()
        {
            return "When at higher bullet speeds, Gunjurers (the red mages) have some broken attacks. Their own bullets and player-caught bullets don't move at the same speeds, and some of the bullets can spin wildly out of position and appear to glitch around. When enabled, this fix will apply a velocity modification function to the Gunjurer bullets which should result in them moving at the correct velocity around the Gunjurer and the bullets should fire at the correct velocity. Note that there might be some issues if the mage is 'unmade' rainbow after having created the bullets, but since currently the Heckblaster doesn't un-rainbow enemies and there is nothing in the game that behaves similarly, this shouldn't be an issue right now.\nPossible values: on (default), off";
        }

        /// <summary>
        /// Holds the active detour; it is null while the option is disabled.
        /// </summary>
        private Hook Hook_WizardSpinShootBehavior_ContinuousUpdate = null;

        protected override void EnableInternal()
        {
            Hook_WizardSpinShootBehavior_ContinuousUpdate = new Hook(
                (typeof(WizardSpinShootBehavior).GetMethod("ContinuousUpdate", BindingFlags.Public | BindingFlags.Instance)),
                (typeof(GunjurerSpinAttackAtHighSpeed)).GetMethod("HookCall_WizardSpinShootBehavior_ContinuousUpdate", BindingFlags.NonPublic | BindingFlags.Instance),
                this);
        }

        protected override void DisableInternal()
        {
            if (Hook_WizardSpinShootBehavior_ContinuousUpdate != null)
            {
                Hook_WizardSpinShootBehavior_ContinuousUpdate.Dispose();
                Hook_WizardSpinShootBehavior_ContinuousUpdate = null;
            }
        }

        /// <summary>
        /// Runs orig, then applies cyreRex speed multiplier to the Gunjurer's spinning
        /// bullets. Each entry is tracked as (projectile, angle, was present before orig, is
        /// present after orig).
        /// </summary>
        private ContinuousBehaviorResult HookCall_WizardSpinShootBehavior_ContinuousUpdate(Func<WizardSpinShootBehavior, ContinuousBehaviorResult> orig, WizardSpinShootBehavior self)
        {
            // The acting AIActor is read from the behaviour's private m_aiActor field.
            AIActor aiActor = ReflectionHelpers.ReflectGetField<AIActor>(typeof(WizardSpinShootBehavior), "m_aiActor", self);
            AIActor_JamHallow gchaos = AIActor_JamHallow.GetThisComponent(aiActor);
            // A missing component counts as not hallowed, and then no list work is done.
            bool isHallowed = (gchaos != null) && gchaos.IsHallowed();
            // This is the tracking list. Its four-item Tuple type is mutable, since Item4 is set
            // in place below.
            List<Tuple<Projectile, float, bool, bool>> volat = new List<Tuple<Projectile, float, bool, bool>>();

            if (isHallowed)
            {
                // The snapshot is taken before orig, which may add or remove entries. Each entry
                // is marked as present before and not yet seen after.
                List<global::Tuple<Projectile, float>> pbpvol = ReflectionHelpers.ReflectGetField<List<global::Tuple<Projectile, float>>>(
                    typeof(WizardSpinShootBehavior), "m_bulletPositions", self);
                foreach (global::Tuple<Projectile, float> tproj in pbpvol)
                {
                    // Null entries, and projectiles that Unity reports as destroyed, are skipped.
                    if (tproj != null && (UnityEngine.Object)tproj.First != null)
                    {
                        volat.Add(new Tuple<Projectile, float, bool, bool>(tproj.First, tproj.Second, true, false));
                    }
                }
            }

            // The original update always runs, whether or not the actor is hallowed.
            ContinuousBehaviorResult ret = orig(self);

            if (!isHallowed)
                return ret;

            // The list is re-read after orig, so the comparison sees the list that orig left
            // behind.
            List<global::Tuple<Projectile, float>> cbpvol = ReflectionHelpers.ReflectGetField<List<global::Tuple<Projectile, float>>>(
                typeof(WizardSpinShootBehavior), "m_bulletPositions", self);

            foreach (global::Tuple<Projectile, float> tproj in cbpvol)
            {
                if (tproj != null && (UnityEngine.Object)tproj.First != null)
                {
                    bool found = false;
                    // A linear search that matches by Unity object identity. Cost grows with the
                    // product of the two list lengths.
                    foreach (Tuple<Projectile, float, bool, bool> seen in volat)
                    {
                        if ((UnityEngine.Object)seen.Item1 == (UnityEngine.Object)tproj.First)
                        {
                            // The projectile was present both before and after the original
                            // update.
                            seen.Item4 = true;
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        // Entries that are new after orig are added as present only after.
                        volat.Add(new Tuple<Projectile, float, bool, bool>(tproj.First, tproj.Second, false, true));
                    }
                }
            }

            // Walks every tracked projectile, including ones that orig removed from the list.
            foreach (Tuple<Projectile, float, bool, bool> tproj in volat)
            {
                Projectile proj = tproj.Item1;

                // Projectiles that have a PossibleSourceGun are given no velocity delegate.
                if ((UnityEngine.Object)proj.PossibleSourceGun == null)
                {
                    // An existing ModifyVelocity is never replaced, so repeated frames don't stack
                    // multipliers. The multiplier is captured when the delegate is assigned; with
                    // 1.5, a velocity of (2, 0) becomes (3, 0).
                    if (proj.ModifyVelocity == null)
                    {
                        float speed_multiplier = gchaos.Options.HallowedOtherSpeedMultiplier;
                        proj.ModifyVelocity = (UnityEngine.Vector2 v) => v * speed_multiplier;
                    }
                }

                // Only projectiles seen both before and after orig have their current velocity
                // divided; with a multiplier of 1.5, (3, 0) becomes (2, 0).
                if (tproj.Item3 && tproj.Item4)
                {
                    proj.specRigidbody.Velocity = proj.specRigidbody.Velocity / gchaos.Options.HallowedOtherSpeedMultiplier;
                }
            }

            return ret;
        }
    }
}
