/*
 * Lets the attack button drive the reload-time bonus counter on guns that carry a
 * RechargeGunModifier. Enabling scans the loaded Gun resources and attaches a private
 * MonoBehaviour to each one that has PickupObjectId 577 and that modifier. Disabling finds every
 * such behaviour and destroys it. The behaviour subscribes to its owner's OnTriedToInitiateAttack
 * only while a player owns the gun and the gun is reloading, and unsubscribes otherwise or when it
 * is destroyed. Each attack attempt during a reload writes the modifier's private m_counter and
 * m_wasReloading fields by reflection and plays the recharge sound.
 */
using MonoMod.RuntimeDetour;
using System;
using CyreRex.Utilities;
using UnityEngine;

namespace CyreRex.Options.EnableDisableOptions
{
    public sealed class AllowTurboGunReloadBonusOnAttack : AEnableDisableOption
    {
        public override string GetOptionName()
        {
            return "allow-turbo-gun-reload-bonus-on-attack";
        }

        public override string GetOptionDescriptionBasic()
        {
            return "Allows the Turbo Gun to get a bonus while pressing the attack button during the reload period.";
        }

        public override string GetHelpOptionDescription()
        {
            return "Turbo Gun is a pretty awful gun, due to the fact that you have to press the reload key during the reload period in order to get " +
                "the damage bonus. It would be nice if the attack button would also be able to activate the damage bonus, regardless of whether the " +
                "player is on a keyboard/mouse or controller, just because no other situation in the game warrants the player smashing the reload " +
                "button as fast as possible, unlike the attack key. So, if enabled, then this option makes the attack button work for Turbo Gun's reload.\n" +
                "Possible values: on (default), off";
        }

        protected override void EnableInternal()
        {
            // Scan the resources folder for all instances of Turbo Gun.
            Gun[] gunResources = Resources.FindObjectsOfTypeAll<Gun>();
            foreach (Gun gunResource in gunResources)
            {
                // Only guns with this PickupObjectId are considered; other guns that carry a
                // RechargeGunModifier get no behaviour.
                if (gunResource.PickupObjectId == 577)
                {
                    // Check for the damage bonus while reloading. At time of writing, this consists of a single 'RechargeGunModifier' component.
                    RechargeGunModifier rechargeGunModifier = gunResource.GetComponent<RechargeGunModifier>();
                    // Guns without the modifier are skipped, because the behaviour reads and
                    // writes that component's fields and uses it without null checks.
                    if (rechargeGunModifier != null)
                    {
                        // Add our helper to the Gun.
                        gunResource.gameObject.AddComponent<AllowTurboGunReloadBonusOnAttackBehaviour>();
                    }
                }
            }
        }

        /// <summary>
        /// Destroying a behaviour runs its OnDestroy, which detaches any attack handler it still
        /// holds, so disabling during a reload leaves no subscription behind.
        /// </summary>
        protected override void DisableInternal()
        {
            // Scan the resources folder for all instances of our behaviours.
            AllowTurboGunReloadBonusOnAttackBehaviour[] allowTurboGunReloadBonusOnAttackBehaviours = Resources.FindObjectsOfTypeAll<AllowTurboGunReloadBonusOnAttackBehaviour>();
            foreach (AllowTurboGunReloadBonusOnAttackBehaviour allowTurboGunReloadBonusOnAttackBehaviour in allowTurboGunReloadBonusOnAttackBehaviours)
            {
                // Remove them.
                UnityEngine.Object.Destroy(allowTurboGunReloadBonusOnAttackBehaviour);
            }
        }

        /// <summary>
        /// A per-gun helper that holds at most one attack subscription, on the player who owns the
        /// gun, and only while that gun is reloading.
        /// </summary>
        private class AllowTurboGunReloadBonusOnAttackBehaviour : MonoBehaviour
        {
            private Gun Gun;

            /// <summary>
            /// Both components are looked up once, here, so they must sit on the same GameObject as
            /// this behaviour.
            /// </summary>
            private void Start()
            {
                this.Gun = this.GetComponent<Gun>();
                this.RechargeGunModifier = this.GetComponent<RechargeGunModifier>();
            }

            private void Update()
            {
                // A gun with no owner, or with an owner that is not a player, falls through to the
                // unsubscribe branch below.
                if (this.Gun.CurrentOwner != null && this.Gun.CurrentOwner is PlayerController)
                {
                    if (this.Gun.IsReloading)
                    {
                        // Subscribing only when no player is cached keeps the handler from being
                        // added again on every frame of the reload.
                        if (this.CachedPlayer == null)
                        {
                            this.CachedPlayer = (this.Gun.CurrentOwner as PlayerController);
                            this.CachedPlayer.OnTriedToInitiateAttack += this.HandleTriedToInitiateAttack;
                        }
                        // The early return keeps the subscription for the rest of the reload; any
                        // frame that is not a player-owned reload reaches the cleanup below.
                        return;
                    }
                }
                // When the reload ends or ownership changes, the cached player is unsubscribed and
                // cleared, so the next reload subscribes again from scratch.
                if (this.CachedPlayer != null)
                {
                    this.CachedPlayer.OnTriedToInitiateAttack -= this.HandleTriedToInitiateAttack;
                    this.CachedPlayer = null;
                }
            }

            private void OnDestroy()
            {
                // This uses Unity's object truthiness, so a player object that has already been
                // destroyed counts as absent and is skipped.
                if (this.CachedPlayer)
                {
                    this.CachedPlayer.OnTriedToInitiateAttack -= this.HandleTriedToInitiateAttack;
                    this.CachedPlayer = null;
                }
            }

            /// <summary>
            /// Each attack press during a reload adds one to the modifier's counter. For example,
            /// three presses in a fresh reload first reset the counter to 0 and then take it to 1,
            /// 2 and 3.
            /// </summary>
            private void HandleTriedToInitiateAttack(PlayerController sourcePlayer)
            {
                bool m_wasReloading = ReflectionHelpers.ReflectGetField<bool>(typeof(RechargeGunModifier), "m_wasReloading", this.RechargeGunModifier);

                if (this.Gun.IsReloading)
                {
                    int m_counter = ReflectionHelpers.ReflectGetField<int>(typeof(RechargeGunModifier), "m_counter", this.RechargeGunModifier);
                    // The first press of a reload not yet flagged starts the count at zero and
                    // sets the flag, so counts from an earlier reload do not carry over.
                    if (m_wasReloading == false)
                    {
                        m_counter = 0;
                        m_wasReloading = true;
                        ReflectionHelpers.ReflectSetField<bool>(typeof(RechargeGunModifier), "m_wasReloading", m_wasReloading, this.RechargeGunModifier);
                    }
                    m_counter = m_counter + 1;
                    ReflectionHelpers.ReflectSetField<int>(typeof(RechargeGunModifier), "m_counter", m_counter, this.RechargeGunModifier);
                    // The sound is posted on the modifier's GameObject for every press that is
                    // counted.
                    AkSoundEngine.PostEvent("Play_WPN_RechargeGun_Recharge_01", this.RechargeGunModifier.gameObject);
                }
                else
                {
                    // A press outside a reload clears the flag, so the next reload press starts
                    // the count over.
                    if (m_wasReloading)
                    {
                        m_wasReloading = false;
                        ReflectionHelpers.ReflectSetField<bool>(typeof(RechargeGunModifier), "m_wasReloading", m_wasReloading, this.RechargeGunModifier);
                    }
                }
            }

            /// <summary>
            /// Set in Start and null until then.
            /// </summary>
            private RechargeGunModifier RechargeGunModifier = null;
            /// <summary>
            /// The player currently subscribed to; it is non-null exactly while a subscription is
            /// held.
            /// </summary>
            private PlayerController CachedPlayer = null;
        }
    }
}
