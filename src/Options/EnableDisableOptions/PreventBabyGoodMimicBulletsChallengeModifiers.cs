using MonoMod.RuntimeDetour;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime;
using CyreRex.Utilities;
using UnityEngine;

namespace CyreRex.Options.EnableDisableOptions
{
    /// <summary>
    /// Replaces the companion's attack update so its shots are fired through a helper that keeps
    /// challenge modifier effects off them.
    /// </summary>
    public sealed class PreventBabyGoodMimicBulletsChallengeModifiers : AEnableDisableOption
    {
        public override string GetOptionName()
        {
            return "prevent-babygoodmimic-bullets-challenge-modifiers";
        }

        public override string GetOptionDescriptionBasic()
        {
            return "Prevents Baby Good Mimic companion bullets from being affected by challenge modifiers.";
        }

        public override string GetHelpOptionDescription()
        {
            return "Certain companion bullets (such as those from Baby Good Mimic) will trigger challenge modifier effects. " +
                "I believe this is an oversight, because that's dumb. And years ago I already expressed my displeasure that " +
                "companion bullets would hurt the player back when Supply Drop was in testing. When enabled, Baby Good Mimic (or " +
                "any other items or familiars using 'BabyGoodMimicAttackBehavior') will have their projectiles modified so " +
                "that they do not trigger challenge modifier effects.\n" +
                "Possible values: on (default), off";
        }

        protected override void EnableInternal()
        {
            // The hook method is an instance method, so this option object is passed as the hook
            // target; MonoMod then hands it the original delegate and the instance.
            Hook_BabyGoodMimicAttackBehavior_ContinuousUpdate = new Hook(
                typeof(BabyGoodMimicAttackBehavior).GetMethod(
                    "ContinuousUpdate",
                    BindingFlags.Public | BindingFlags.Instance),
                typeof(PreventBabyGoodMimicBulletsChallengeModifiers).GetMethod(
                    "HookCall_BabyGoodMimicAttackBehavior_ContinuousUpdate",
                    BindingFlags.Instance | BindingFlags.NonPublic),
                this);
        }

        protected override void DisableInternal()
        {
            // The null check lets Disable run safely when Enable never ran or Disable already ran.
            if (Hook_BabyGoodMimicAttackBehavior_ContinuousUpdate != null)
            {
                Hook_BabyGoodMimicAttackBehavior_ContinuousUpdate.Dispose();
                Hook_BabyGoodMimicAttackBehavior_ContinuousUpdate = null;
            }
        }

        /// <summary>
        /// This method completely replaces the original method, firing the volley through a helper so that the
        /// companion's projectiles do not trigger challenge modifier effects.
        /// </summary>
        /// <param name="orig">The original method pointer.</param>
        /// <param name="self">The object instance upon which the original method was called.</param>
        /// <returns>The 'ContinuousBehaviorResult'.</returns>
        private ContinuousBehaviorResult HookCall_BabyGoodMimicAttackBehavior_ContinuousUpdate(Func<BabyGoodMimicAttackBehavior, ContinuousBehaviorResult> orig, BabyGoodMimicAttackBehavior self)
        {
            // Fetch our variables from the instance via reflection first
            float m_continuousElapsed = ReflectionHelpers.ReflectGetField<float>(typeof(BabyGoodMimicAttackBehavior), "m_continuousElapsed", self);

            // This was the first if in the original method
            if (m_continuousElapsed > (float)(self.NumberOfAttacks * self.TimeBetweenAttacks))
            {
                // The attack ends once elapsed time passes the attack count times the interval;
                // for example, 3 attacks at 0.5 seconds finish after 1.5 seconds.
                return ContinuousBehaviorResult.Finished;
            }

            // Fetch our variables from the instance via reflection
            float m_continuousShotTimer = ReflectionHelpers.ReflectGetField<float>(typeof(BabyGoodMimicAttackBehavior), "m_continuousShotTimer", self);

            // The rest of the original method
            m_continuousShotTimer -= BraveTime.DeltaTime;
            // The shot timer counts down each frame, and a shot fires when it reaches zero or
            // below.
            if (m_continuousShotTimer <= 0f)
            {
                // Each shot goes in a random direction of unit length.
                Vector2 vector = UnityEngine.Random.insideUnitCircle.normalized;

                // Fetch our variables from the instance via reflection
                AIAnimator m_aiAnimator = ReflectionHelpers.ReflectGetField<AIAnimator>(typeof(BabyGoodMimicAttackBehavior), "m_aiAnimator", self);
                AIActor m_aiActor = ReflectionHelpers.ReflectGetField<AIActor>(typeof(BabyGoodMimicAttackBehavior), "m_aiActor", self);

                // The rest of the original method
                m_aiAnimator.FacingDirection = vector.ToAngle();
                if (m_aiAnimator != null)
                    m_aiAnimator.PlayUntilFinished(self.AttackAnimationName, true, null, -1f, false);
                self.ShootVFX.SpawnAtPosition((Vector3)(m_aiActor.CenterPosition), vector.ToAngle());

                // This is the single call that makes this all necessary.
                List<Projectile> m_project = WeaponsHelpers.FireVolleyWithReturn(self.Volley, m_aiActor.CenterPosition, vector, m_aiActor.CompanionOwner, true);

                // The interval is added rather than assigned, so time overshot this frame carries
                // over; for example, -0.02 plus 0.5 leaves the next shot 0.48 seconds away.
                m_continuousShotTimer += self.TimeBetweenAttacks;
            }

            // Set our variables via reflection again
            ReflectionHelpers.ReflectSetField<float>(typeof(BabyGoodMimicAttackBehavior), "m_continuousShotTimer", m_continuousShotTimer, self);

            // Set our variables via reflection again
            m_continuousElapsed += BraveTime.DeltaTime;
            // Elapsed time advances only after this frame's check and shot, so the finish test
            // always sees the time before this frame.
            ReflectionHelpers.ReflectSetField<float>(typeof(BabyGoodMimicAttackBehavior), "m_continuousElapsed", m_continuousElapsed, self);

            return ContinuousBehaviorResult.Ongoing;
        }

        /* Class member variables. */
        private Hook Hook_BabyGoodMimicAttackBehavior_ContinuousUpdate = null;

        /* Support constants. */
        static int BabyGoodMimicPickupObjectId = 664;
        static string BabyGoodMimicGUID = "e456b66ed3664a4cb590eab3a8ff3814";
    }
}
