/*
 * Replaces the game's boss reward choice between a gun and an item with its own roll while
 * enabled, and the handler never calls the original method. EnableInternal installs a detour from
 * RewardManager.GetRewardObjectBossStyle to HookCall_RewardManager_GetRewardObjectBossStyle. The
 * detour is bound to this instance so the handler can read the option fields, and DisableInternal
 * disposes it. The handler picks a gun probability from the tileset and the player's gun count.
 * The forced-gun check and the boss rush rule can then override the roll. Finally it draws from
 * the guns loot table or invokes the private item method through reflection.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace CyreRex.Options.EnableDisableOptions
{
    public sealed class ChangeBossRewardItemVsGunChance : AEnableDisableOption
    {
        /// <summary>
        /// While false, ItemVsGunChance is ignored and the base chance read from RewardManager
        /// applies.
        /// </summary>
        private bool UseDifferentItemVsGunChance = false;
        /// <summary>
        /// Threshold for the final branch: a gun is chosen when Random.value exceeds it, so 0.625
        /// gives about a 37.5% gun chance.
        /// </summary>
        private float ItemVsGunChance = 0.625f;

        /// <summary>
        /// Null whenever the detour is not installed; the null check in DisableInternal means
        /// disabling twice, or without enabling, does nothing.
        /// </summary>
        private MonoMod.RuntimeDetour.Hook Hook_RewardManager_GetRewardObjectBossStyle = null;

        public override string GetOptionName() { return "change-boss-reward-item-vs-gun-chance"; }

        public override string GetOptionDescriptionBasic() { return "Adjusts the chances of getting a gun vs item from boss rewards."; }

        public override string GetHelpOptionDescription()
        {
            return @"The top reason for this option, is to change the balance of items vs guns in Blessed mode. In vanilla, the game has an 80% chance of giving a Gun on the first floor, and a 70% chance on subsequent floors, because the game prioritizes guns if the player is not holding many, and in Blessed mode you're only ever holding one.
Possible values: on (default), off";
        }

        protected override void EnableInternal()
        {
            this.Hook_RewardManager_GetRewardObjectBossStyle = new MonoMod.RuntimeDetour.Hook(
                typeof(RewardManager).GetMethod("GetRewardObjectBossStyle", BindingFlags.Instance | BindingFlags.Public),
                typeof(ChangeBossRewardItemVsGunChance).GetMethod("HookCall_RewardManager_GetRewardObjectBossStyle", BindingFlags.Instance | BindingFlags.NonPublic),
                this);
        }

        protected override void DisableInternal()
        {
            if (this.Hook_RewardManager_GetRewardObjectBossStyle != null)
            {
                this.Hook_RewardManager_GetRewardObjectBossStyle.Dispose();
                this.Hook_RewardManager_GetRewardObjectBossStyle = null;
            }
        }

        private GameObject HookCall_RewardManager_GetRewardObjectBossStyle(Func<RewardManager, PlayerController, GameObject> orig, RewardManager self, PlayerController player)
        {
            Console.WriteLine($"{nameof(ChangeBossRewardItemVsGunChance)}: Using custom algorithm.");

            // Only used for the boss target quality when the gun path is taken.
            FloorRewardData currentRewardData = self.CurrentRewardData;
            // True means a gun is given, false means an item; every branch below assigns it before
            // it is read.
            bool flag;

            // Adjustment for Keep.
            // If it's Keep, and the player is holding 3 or fewer guns, have a 20% chance of getting an item instead of a gun.
            if (GameManager.Instance.BestGenerationDungeonPrefab.tileIndices.tilesetId == GlobalDungeonData.ValidTilesets.CASTLEGEON
                && GameManager.Instance.CurrentGameType == GameManager.GameType.SINGLE_PLAYER
                && player
                && !player.CharacterUsesRandomGuns
                && player.inventory != null
                && player.inventory.GunCountModified <= 3)
            {
                // Random.value lies in [0,1], so this gives a gun about 80% of the time; a roll of
                // 0.15 gives false and thus an item.
                flag = UnityEngine.Random.value > 0.2f;
            }

            // If not in Blessed mode, and the player is holding 2 or fewer guns, have a 30% chance of getting an item instead of a gun.
            else if (GameManager.Instance.CurrentGameType == GameManager.GameType.SINGLE_PLAYER
                && player
                && !player.CharacterUsesRandomGuns
                && player.inventory != null
                && player.inventory.GunCountModified <= 2)
            {
                // Reached when the first branch fails, for example on another tileset with two
                // guns held; the player then gets a gun about 70% of the time.
                flag = UnityEngine.Random.value > 0.30f;
            }
            else
            {
                // Reached in co-op, when the player is null, uses random guns, has no inventory or
                // holds more guns than the branches above allow; the base chance comes from the
                // RewardManager property via reflection.
                float itemVsGunChanceBossReward = Utilities.ReflectionHelpers.ReflectGetProperty<float>(typeof(RewardManager), "ItemVsGunChanceBossReward", self, null);
                Console.WriteLine($"Blessed mode: {player && player.CharacterUsesRandomGuns}");
                Console.WriteLine($"Base item vs gun chance: {itemVsGunChanceBossReward}");

                // If enabled, override the base boss reward chance.
                if (this.UseDifferentItemVsGunChance)
                {
                    itemVsGunChanceBossReward = this.ItemVsGunChance;
                }
                // With the 0.625 override, a roll of 0.7 gives a gun and 0.5 gives an item.
                flag = UnityEngine.Random.value > itemVsGunChanceBossReward;
            }

            // Applied after the roll so a forced gun wins regardless of chance; this call also
            // passes through any detour installed on IsBossRewardForcedGun.
            if (self.IsBossRewardForcedGun())
            {
                flag = true;
            }
            // In boss rush modes the first boss reward of the dungeon is a gun; setting
            // HasGivenBossrushGun here lets later rewards roll normally.
            if ((GameManager.Instance.CurrentGameMode == GameManager.GameMode.BOSSRUSH || GameManager.Instance.CurrentGameMode == GameManager.GameMode.SUPERBOSSRUSH) && !GameManager.Instance.Dungeon.HasGivenBossrushGun)
            {
                GameManager.Instance.Dungeon.HasGivenBossrushGun = true;
                flag = true;
            }
            if (flag)
            {
                PickupObject.ItemQuality randomBossTargetQuality = currentRewardData.GetRandomBossTargetQuality(null);
                return self.GetItemForPlayer(player, self.GunsLootTable, randomBossTargetQuality, null, false, null, false, null, false, RewardManager.RewardSource.BOSS_KILL);
            }
            // The item path calls the private RewardManager method by name, passing the player and
            // true, so the name must match the game's member exactly.
            return (GameObject)Utilities.ReflectionHelpers.ReflectGetMethod(
                typeof(RewardManager),
                "GetRewardItemDaveStyle").Invoke(
                self,
                new object[] { player, true });
        }
    }
}
