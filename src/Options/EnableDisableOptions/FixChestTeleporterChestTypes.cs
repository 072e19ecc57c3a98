/*
 * Replaces CachedChestData.SpawnChest, which recreates a chest stored by the Chest Teleporter,
 * without calling the original. The handler reads the stored synergy flag and quality from private
 * fields through reflection and uses them to pick a chest prefab from the RewardManager. It spawns
 * that prefab through the private RewardManager.SpawnInternal with the current floor's gun versus
 * item chance. It then reapplies the stored lock, glitch and rainbow state. EnableInternal
 * installs the detour bound to this instance, and DisableInternal disposes it.
 */
using System;
using System.Reflection;
using UnityEngine;
using MonoMod.RuntimeDetour;
using Dungeonator;

namespace CyreRex.Options.EnableDisableOptions
{
    public sealed class FixChestTeleporterChestTypes : AEnableDisableOption
    {
        /// <summary>
        /// Null when not installed; DisableInternal checks it, so a second disable does nothing.
        /// </summary>
        private Hook Hook_CachedChestData_SpawnChest = null;

        public override string GetOptionName() { return "fix-chest-teleporter-chest-types"; }

        public override string GetOptionDescriptionBasic() { return "Fixes the Chest Teleporter item so that chests can give you items or guns regardless of quality."; }

        public override string GetHelpOptionDescription()
        {
            return @"There's currently a minor bug in the Chest Teleporter where it improperly stores and restores the type of contents of the chest when it is teleported and spawned in. It's a similar problem to Mod the Gungeon only spawning in green, red, black chests that can only give you guns and not any items. When enabled, this option will alter the Chest Teleporter as necessary so that chests on the next floor will actually give you an item or a gun as designed, and any chest that doesn't have a defined type will randomly roll for one or the other.
Possible values: on (default), off";
        }

        protected override void EnableInternal()
        {
            this.Hook_CachedChestData_SpawnChest = new Hook(
                typeof(CachedChestData).GetMethod("SpawnChest", BindingFlags.Instance | BindingFlags.Public),
                typeof(FixChestTeleporterChestTypes).GetMethod("HookCall_CachedChestData_SpawnChest", BindingFlags.Instance | BindingFlags.NonPublic),
                this);
        }

        protected override void DisableInternal()
        {
            if (this.Hook_CachedChestData_SpawnChest != null)
            {
                this.Hook_CachedChestData_SpawnChest.Dispose();
                this.Hook_CachedChestData_SpawnChest = null;
            }
        }

        /// <summary>
        /// orig is not invoked, so none of the original spawn logic runs while enabled.
        /// </summary>
        private void HookCall_CachedChestData_SpawnChest(Action<CachedChestData, IntVector2> orig, CachedChestData self, IntVector2 position)
        {
            Chest chestFromQuality;
            // A synergy chest takes precedence over the stored quality.
            if (Utilities.ReflectionHelpers.ReflectGetField<bool>(typeof(CachedChestData), "m_synergy", self))
            {
                chestFromQuality = GameManager.Instance.RewardManager.Synergy_Chest;
            }
            else
            {
                // Qualities D to S map one to one onto the matching chest prefabs; any other
                // stored value falls back to D_Chest.
                switch (Utilities.ReflectionHelpers.ReflectGetField<PickupObject.ItemQuality>(typeof(CachedChestData), "chestQuality", self))
                {
                    case PickupObject.ItemQuality.D:
                        chestFromQuality = GameManager.Instance.RewardManager.D_Chest;
                        break;
                    case PickupObject.ItemQuality.C:
                        chestFromQuality = GameManager.Instance.RewardManager.C_Chest;
                        break;
                    case PickupObject.ItemQuality.B:
                        chestFromQuality = GameManager.Instance.RewardManager.B_Chest;
                        break;
                    case PickupObject.ItemQuality.A:
                        chestFromQuality = GameManager.Instance.RewardManager.A_Chest;
                        break;
                    case PickupObject.ItemQuality.S:
                        chestFromQuality = GameManager.Instance.RewardManager.S_Chest;
                        break;
                    default:
                        chestFromQuality = GameManager.Instance.RewardManager.D_Chest;
                        break;
                }
            }

            // Uses Unity's bool conversion on the prefab: if RewardManager has no prefab for this
            // quality, nothing is spawned.
            if (chestFromQuality)
            {
                // Arguments follow SpawnInternal's parameter order: the cell, the gun versus item
                // chance from the current floor's reward data rather than the cached chest,
                // quality D, and the chosen prefab.
                Chest newChest = (Chest)Utilities.ReflectionHelpers.ReflectGetMethod(
                    typeof(RewardManager),
                    "SpawnInternal").Invoke(
                    GameManager.Instance.RewardManager,
                    new object[] {
                        position,
                        GameManager.Instance.RewardManager.CurrentRewardData.GunVersusItemPercentChance,
                        PickupObject.ItemQuality.D,
                        chestFromQuality
                    });
                // Registers the chest on the minimap for the room that contains the spawn
                // position.
                newChest.RegisterChestOnMinimap(position.ToVector2().GetAbsoluteRoom());
                // Restored after spawning so the chest keeps the lock state it had when cached.
                newChest.IsLocked = Utilities.ReflectionHelpers.ReflectGetField<bool>(typeof(CachedChestData), "m_isLocked", self);
                // Glitch and rainbow are applied independently; a chest cached with both flags
                // gets both calls, glitch first.
                if (Utilities.ReflectionHelpers.ReflectGetField<bool>(typeof(CachedChestData), "m_glitch", self))
                {
                    newChest.BecomeGlitchChest();
                }
                if (Utilities.ReflectionHelpers.ReflectGetField<bool>(typeof(CachedChestData), "m_rainbow", self))
                {
                    newChest.BecomeRainbowChest();
                }
            }
        }
    }
}
