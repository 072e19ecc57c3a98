/*
 * Raises the MaxNumberAlive cap of the MaxNumberAliveModifier component on the item registered as
 * "bubble_blaster" while the option is on, and puts the previous cap back when it is turned off.
 * EnableInternal saves the current cap in LastMaxNumber before writing MaxNumber, and
 * DisableInternal writes the saved value back. MaxNumberIsChanged makes each of them act only once
 * per change. SetMaxNumber stores a new cap and, if the option is enabled, disables and re-enables
 * it so the new value is applied.
 */
using System;
using UnityEngine;
using CyreRex.Utilities;

namespace CyreRex.Options.EnableDisableOptions
{
    public sealed class IncreaseBubbleBlasterBulletsOnScreen : AEnableDisableOption
    {
        /// <summary>
        /// The cap written on enable; it stays 100 unless SetMaxNumber changes it.
        /// </summary>
        private int MaxNumber = 100;
        /// <summary>
        /// Overwritten with the component's value before any restore can use it, because restores
        /// only run after a successful enable.
        /// </summary>
        private int LastMaxNumber = 10;
        /// <summary>
        /// True only between a successful enable and the matching restore.
        /// </summary>
        private bool MaxNumberIsChanged = false;

        public override string GetOptionName()
        {
            return "increase-bubble-blaster-bullets-on-screen";
        }

        public override string GetOptionDescriptionBasic()
        {
            return "Increases the maximum number of Bubble Blaster bullets on the screen. For when 10 isn't enough.";
        }

        public override string GetHelpOptionDescription()
        {
            return "Really? 10? There's probably some optimization reason for keeping the number of bullets on-screen low, but at the same time, isn't it more fun with more bullets? And doesn't the game already slow down with helix scattershot vulcan? If enabled, the number of on-screen bubbles will be increased from 10 to 100. This might not take effect until a floor load or the gun is 'found' again on a run.\nPossible values: on (default), off";
        }

        public int GetMaxNumber() { return MaxNumber; }

        /// <summary>
        /// While disabled, the new value is only stored. While enabled, Disable first restores the
        /// original cap, so the following Enable saves that original again. Example: with an
        /// original of 10 and a cap of 100, SetMaxNumber(50) restores 10, then saves 10 and writes
        /// 50.
        /// </summary>
        public void SetMaxNumber(int v)
        {
            MaxNumber = v;

            if (IsEnabled())
            {
                Disable();
                Enable();
            }
        }

        protected override void EnableInternal()
        {
            // A second enable while the cap is already changed does nothing, so LastMaxNumber is
            // never overwritten with the raised cap.
            if (!MaxNumberIsChanged)
            {
                Gun gun = (Gun)Gungeon.Game.Items.Get("bubble_blaster");
                if (gun == null)
                {
                    Console.WriteLine("IncreaseBubbleBlasterBulletsOnScreen.EnableInternal(): Cannot find gun!");
                    // Returns without setting MaxNumberIsChanged, so a later enable tries again.
                    return;
                }

                MaxNumberAliveModifier component = gun.GetComponent<MaxNumberAliveModifier>();
                if (component == null)
                {
                    Console.WriteLine("IncreaseBubbleBlasterBulletsOnScreen.EnableInternal(): No MaxNumberAliveModifier Components on gun!");
                    return;
                }

                LastMaxNumber = component.MaxNumberAlive;
                component.MaxNumberAlive = MaxNumber;

                MaxNumberIsChanged = true;
            }
        }

        protected override void DisableInternal()
        {
            // Nothing is restored unless an enable actually changed the cap.
            if (MaxNumberIsChanged)
            {
                Gun gun = (Gun)Gungeon.Game.Items.Get("bubble_blaster");
                if (gun == null)
                {
                    Console.WriteLine("IncreaseBubbleBlasterBulletsOnScreen.DisableInternal(): Cannot find gun!");
                    // On a failed lookup the flag stays true, so a later enable skips applying a
                    // new cap.
                    return;
                }

                MaxNumberAliveModifier component = gun.GetComponent<MaxNumberAliveModifier>();
                if (component == null)
                {
                    Console.WriteLine("IncreaseBubbleBlasterBulletsOnScreen.DisableInternal(): No MaxNumberAliveModifier Components on gun!");
                    return;
                }

                component.MaxNumberAlive = LastMaxNumber;

                MaxNumberIsChanged = false;
            }
        }
    }
}
