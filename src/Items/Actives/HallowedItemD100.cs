/*
 * Registers a die-like active item and, on use, rerolls items across the run: those the players
 * hold, pickups on the floor, unclaimed reward pedestals and shop stock. DoEffect creates one
 * ItemRerollData that every step shares. Held items are first marked keep or reroll, then
 * per-category exclusion lists are built from the item database. Each replacement picked is
 * appended to its list, so later picks in the same use skip it. Floor, pedestal and shop contents
 * are swapped first; replacements for held items are then chosen, the old items dropped and
 * destroyed, and the new ones given.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Gungeon;
using Dungeonator;
using MonoMod.RuntimeDetour;
using UnityEngine;

using CyreRex.Options;
using CyreRex.Utilities.SpriteHelpers;
using CyreRex.Utilities;

using Brave.BulletScript;
using FullInspector;
using Pathfinding;
using SGUI;
using Debug = UnityEngine.Debug;

namespace CyreRex.Items.Actives
{
    /// <summary>
    /// Both registered prefabs are instances of this class. Neither can be rerolled, and both are
    /// added to the exclusion lists, so no reroll picks them.
    /// </summary>
    public class HallowedItemD100 : PlayerItem
    {
        /// <summary>
        /// Creates and registers two variants. The first, "d100", keeps CreateNewPrefab's defaults:
        /// consumable, quality S, listed in the Ammonomicon. The second, "d100i", is hidden from
        /// the Ammonomicon and changed to SPECIAL quality and non-consumable, so it is not used up
        /// when activated. Each is added to Game.Items under its name, to the ETGMod item database
        /// and to the new-items option toggle.
        /// </summary>
        public static void InitializeItemPrefabToDatabase()
        {
            HallowedItemD100 item = CreateNewPrefab("d100");
            // Each journal field is used as the key under which its display text is stored.
            ETGMod.Databases.Strings.Items.Set(item.encounterTrackable.journalData.PrimaryDisplayName, "D100");
            ETGMod.Databases.Strings.Items.Set(item.encounterTrackable.journalData.NotificationPanelDescription, "Reroll Your Destiny");
            ETGMod.Databases.Strings.Items.Set(item.encounterTrackable.journalData.AmmonomiconFullEntry, "" +
                "One of the first gungeoneers who attempted to conquer the Gungeon brought their lucky die with them. " +
                "Unfortunately, after its first use it immediately rolled itself under a dusty couch and was thought lost. " +
                "It did, however, add some chaos (and zane) to their attempt." +
                "\n\n\"Who *really* needs a 100-sided die? Just roll two D10s!\"");
            item.encounterTrackable.journalData.AmmonomiconSprite = "hallowed:Sprites\\BindingOfIsaac\\Items\\D100_Icon";

            Game.Items.Add(item.name, item);
            ETGMod.Databases.Items.Add(item, false, "ANY");
            Options.EnableDisableOptions.EnableNewItems.ManageItem(item);

            HallowedItemD100 item2 = CreateNewPrefab("d100i");
            ETGMod.Databases.Strings.Items.Set(item2.encounterTrackable.journalData.PrimaryDisplayName, "D100i");
            ETGMod.Databases.Strings.Items.Set(item2.encounterTrackable.journalData.NotificationPanelDescription, "Unbreakfastable!");
            ETGMod.Databases.Strings.Items.Set(item2.encounterTrackable.journalData.AmmonomiconFullEntry, "" +
                "An illegally modified version of the original, this die is responsible for more cataclysmic events throughout " +
                "the universe than any other artifact in the Gungeon. Luckily for its gungeoneers, its powers act mostly in their " +
                "favor." +
                "\n\n\"Is there such a thing as too-much zane?\"");
            item2.encounterTrackable.journalData.AmmonomiconSprite = "hallowed:Sprites\\BindingOfIsaac\\Items\\D100_Icon";
            // Only the second variant is hidden from the Ammonomicon; both use the same icon path.
            item2.encounterTrackable.journalData.SuppressInAmmonomicon = true;

            // These overrides replace the S quality and consumable flag that CreateNewPrefab set.
            item2.quality = PickupObject.ItemQuality.SPECIAL;
            item2.consumable = false;

            Game.Items.Add(item2.name, item2);
            ETGMod.Databases.Items.Add(item2, false, "ANY");
            Options.EnableDisableOptions.EnableNewItems.ManageItem(item2);

            // The icon is registered once, through the first variant's sprite collection.
            SpriteHelpers.AddSpriteToAmmonomicon(item.sprite.Collection, "hallowed:Sprites\\BindingOfIsaac\\Items\\D100_Icon");
        }

        /// <summary>
        /// Clones the item registered as "sense_of_direction" into a new prefab of this class under
        /// the given name and sets it up in the ETGMod database. It then applies the defaults both
        /// variants start from: damage cooldown 1000, time cooldown 0, consumable, quality S. The
        /// cloned sprite is pointed at the D100 icon through the resource loader.
        /// </summary>
        public static HallowedItemD100 CreateNewPrefab(string name)
        {
            PlayerItem hourglassItem = (PlayerItem)Game.Items.Get("sense_of_direction");
            HallowedItemD100 item = ItemsHelpers.DuplicateItemFromBaseItem<HallowedItemD100, PlayerItem>(hourglassItem, name);

            ETGMod.Databases.Items.SetupItem(item, name);

            item.damageCooldown = 1000f;
            item.timeCooldown = 0f;
            item.consumable = true;
            item.quality = PickupObject.ItemQuality.S;

            tk2dBaseSprite new_sprite = item.gameObject.GetComponent<tk2dBaseSprite>();
            tk2dBaseSprite old_sprite = hourglassItem.gameObject.GetComponent<tk2dBaseSprite>();

            if (CyreRexMain.Instance.ResourceLoader.SetSprite(new_sprite, "hallowed:Sprites\\BindingOfIsaac\\Items\\D100_Icon")) { }

            // Keeps the prefab's GameObject alive when Unity loads a new scene; without it the
            // registered prefab would be destroyed on the next level load.
            UnityEngine.Object.DontDestroyOnLoad(item.gameObject);

            return item;
        }

        /// <summary>
        /// The order of calls matters. The keep/reroll list must exist before the exclusion lists,
        /// which read it. The floor, pedestal and shop passes run before replacements for held
        /// items are chosen, so held items avoid what those passes just placed. They also run
        /// before held items are dropped, so the floor pass never meets that debris, which
        /// RemoveItemsFromPlayers destroys at once. Replacements are chosen before removal because
        /// removing and giving both read ReplaceWithThisItem.
        /// </summary>
        protected override void DoEffect(PlayerController user)
        {
            Console.WriteLine("HallowedItemD100: Doing effect of item: " + this.name);
            base.DoEffect(user);

            // One entry in single player, two when a co-op player exists; every later per-player
            // pass loops over this array.
            PlayerController[] playersInGame = Game.CoopPlayer == null ?
                new PlayerController[] { Game.PrimaryPlayer } :
                new PlayerController[] { Game.PrimaryPlayer, Game.CoopPlayer };
            var rerollData = new ItemRerollData(user, playersInGame);

            this.BuildItemsToKeepAndReroll(rerollData);
            this.BuildItemsToAvoidRerollingInto(rerollData);

            this.RerollItemsOnGround(rerollData);
            this.RerollRewardPedestals(rerollData);
            this.RerollShops(rerollData);

            this.BuildItemsToAddFromRerolls(rerollData);
            this.RemoveItemsFromPlayers(rerollData);
            this.AddItemsToPlayers(rerollData);

            Console.WriteLine("HallowedItemD100: Finished effect of item: " + this.name);
        }
        
        /// <summary>
        /// Only logs and defers to the base class; DoActiveEffect below does the same.
        /// </summary>
        protected override void DoOnCooldownEffect(PlayerController user)
        {
            Console.WriteLine("HallowedItemD100: Doing cooldown effect of item: " + this.name);
            base.DoOnCooldownEffect(user);
        }
        
        protected override void DoActiveEffect(PlayerController user)
        {
            Console.WriteLine("HallowedItemD100: Doing active effect of item: " + this.name);
            base.DoActiveEffect(user);
        }


        /// <summary>
        /// State for one use of the item. ItemsToKeepOrReroll holds one entry per item each player
        /// holds. The three exclusion lists hold prefab GameObjects passed to the loot tables'
        /// SelectByWeightWithoutDuplicates. The lists only grow during a use, as each pick is
        /// appended.
        /// </summary>
        private class ItemRerollData
        {
            public ItemRerollData(PlayerController player, PlayerController[] players)
            {
                Player = player;
                Players = players;
                // Stored as -1 when the user holds no gun.
                OriginalCurrentGunPickupId = player.CurrentGun != null ? player.CurrentGun.PickupObjectId : -1;
            }

            /// <summary>
            /// Player is the user of the item; Players is every player in the game, and all the
            /// per-player passes use Players.
            /// </summary>
            public PlayerController Player { get; } = null;
            public PlayerController[] Players { get; } = new PlayerController[0];
            public List<ItemRerollInstance> ItemsToKeepOrReroll { get; } = new List<ItemRerollInstance>();
            public List<GameObject> ItemsToAvoidPickingForPassives { get; } = new List<GameObject>();
            public List<GameObject> ItemsToAvoidPickingForActives { get; } = new List<GameObject>();
            public List<GameObject> ItemsToAvoidPickingForGuns { get; } = new List<GameObject>();
            public int OriginalCurrentGunPickupId = -1;
        }

        /// <summary>
        /// Pairs one held item with its owner. ReplaceWithThisItem stays null until
        /// BuildItemsToAddFromRerolls either fills it or clears RerollThisItem, so after that step
        /// every entry still marked for reroll has a replacement.
        /// </summary>
        private class ItemRerollInstance
        {
            public ItemRerollInstance(PlayerController player, PickupObject item, bool reroll)
            {
                this.Player = player;
                this.Item = item;
                this.RerollThisItem = reroll;
                this.ReplaceWithThisItem = null;
            }

            public PlayerController Player;
            public PickupObject Item;
            public bool RerollThisItem;
            public GameObject ReplaceWithThisItem;
        }

        /// <summary>
        /// A null object, or one without a PickupObject component, passes null to the overload
        /// below and so yields false.
        /// </summary>
        private bool ItemIsRerollable(GameObject o, PlayerController holder, ItemRerollData data)
        {
            if (o == null)
                return false;

            var p = o.GetComponent<PickupObject>();
            return ItemIsRerollable(p, holder, data);
        }
        
        /// <summary>
        /// Decides whether an item may be rerolled and, for database prefabs, whether it may be
        /// picked as a replacement. Crests, special keys, mastery tokens, maps and these dice are
        /// never rerolled. A passive or gun flagged PreventStartingOwnerFromDropping is refused
        /// when any player started with its ID and still holds that ID. Everything else passes only
        /// with quality D, C, B, A or S.
        /// </summary>
        private bool ItemIsRerollable(PickupObject p, PlayerController holder, ItemRerollData data)
        {
            if (p == null)
                return false;

            if(p is CathedralCrestItem)
            {
                return false;
            }
            else if(p is SpecialKeyItem)
            {
                return false;
            }
            else if(p is BasicStatPickup pickupObject && pickupObject.IsMasteryToken)
            {
                return false;
            }
            else if(p is GungeonMapItem)
            {
                return false;
            }
            else if(p is HallowedItemD100)
            {
                return false;
            }
            else
            {
                // The check is by pickup ID across all players, not by the holder. Example: if
                // player one started with a flagged gun of ID 5 and still holds it, every object
                // with ID 5, including a copy on the floor or in a shop, is refused.
                foreach (var player in data.Players)
                {
                    if (p is PassiveItem)
                    {
                        // If the player didn't start with this passive then we are free to reroll it,
                        // otherwise if it is not flagged as preventing the starting owner from losing it, we can reroll it.
                        if (p.PreventStartingOwnerFromDropping)
                        {
                            if (player.startingPassiveItemIds.Contains(p.PickupObjectId))
                            {
                                if (player.HasPassiveItem(p.PickupObjectId))
                                {
                                    return false;
                                }
                            }
                        }
                    }
                    else if(p is Gun)
                    {
                        // If the player didn't start with this gun then we are free to reroll it,
                        // otherwise if it is not flagged as preventing the starting owner from losing it, we can reroll it.
                        if (p.PreventStartingOwnerFromDropping)
                        {
                            if (player.startingGunIds.Contains(p.PickupObjectId))
                            {
                                if (player.HasGun(p.PickupObjectId))
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }

                // Qualities outside D to S, such as the SPECIAL quality given to the second
                // variant, fall through to false.
                PickupObject.ItemQuality itemQuality = p.quality;
                switch (itemQuality)
                {
                    case PickupObject.ItemQuality.D:
                    case PickupObject.ItemQuality.C:
                    case PickupObject.ItemQuality.B:
                    case PickupObject.ItemQuality.A:
                    case PickupObject.ItemQuality.S:
                        {
                            return true;
                        }
                }

                return false;
            }
        }

        /// <summary>
        /// Adds one ItemRerollInstance for every passive, active and gun of each player, in that
        /// order per player, flagged by ItemIsRerollable. Kept items stay in the list too, because
        /// BuildItemsToAvoidRerollingInto uses them to stop replacements from duplicating what a
        /// player keeps.
        /// </summary>
        private void BuildItemsToKeepAndReroll(ItemRerollData data)
        {
            foreach (PlayerController player in data.Players)
            {
                // walk through all passives
                foreach (PassiveItem passive in player.passiveItems)
                {
                    // if we don't want to reroll this, keep it
                    if (!this.ItemIsRerollable(passive, player, data))
                    {
                        data.ItemsToKeepOrReroll.Add(new ItemRerollInstance(player, passive, false));
                    }
                    else
                        data.ItemsToKeepOrReroll.Add(new ItemRerollInstance(player, passive, true));
                }

                // walk through all actives
                foreach (PlayerItem active in player.activeItems)
                {
                    // if we don't want to reroll this, keep it
                    if (!this.ItemIsRerollable(active, player, data))
                    {
                        data.ItemsToKeepOrReroll.Add(new ItemRerollInstance(player, active, false));
                    }
                    else
                        data.ItemsToKeepOrReroll.Add(new ItemRerollInstance(player, active, true));
                }

                // walk through guns
                foreach (Gun gun in player.inventory.AllGuns)
                {
                    // if we don't want to reroll this, keep it
                    if (!this.ItemIsRerollable(gun, player, data))
                    {
                        data.ItemsToKeepOrReroll.Add(new ItemRerollInstance(player, gun, false));
                    }
                    else
                        data.ItemsToKeepOrReroll.Add(new ItemRerollInstance(player, gun, true));
                }
            }
        }

        /// <summary>
        /// Fills the three exclusion lists from the whole pickup database. Passives and actives are
        /// both picked from ItemsLootTable, so every passive prefab is excluded from active picks
        /// and every active prefab from passive picks; without this a passive slot could receive an
        /// active. A prefab whose ID matches a kept held item goes into its own category's list,
        /// and any other prefab that ItemIsRerollable refuses goes there too.
        /// </summary>
        private void BuildItemsToAvoidRerollingInto(ItemRerollData data)
        {
            data.ItemsToAvoidPickingForActives.Add(null);
            data.ItemsToAvoidPickingForPassives.Add(null);
            data.ItemsToAvoidPickingForGuns.Add(null);

            foreach(var pickupObject in PickupObjectDatabase.Instance.Objects)
            {
                if (pickupObject == null)
                    continue;

                if(pickupObject is PassiveItem)
                {
                    data.ItemsToAvoidPickingForActives.Add(pickupObject.gameObject);
                }
                else if(pickupObject is PlayerItem)
                {
                    data.ItemsToAvoidPickingForPassives.Add(pickupObject.gameObject);
                }

                // alreadyAvoided stops a prefab matched to a kept item from being added a second
                // time by the rerollability check below.
                bool alreadyAvoided = false;
                foreach (var item in data.ItemsToKeepOrReroll)
                {
                    if (pickupObject.PickupObjectId == item.Item.PickupObjectId)
                    {
                        if (!item.RerollThisItem)
                        {
                            // Categories are tested passive, active, then gun; the first match
                            // adds the prefab and ends the scan of held items.
                            if (pickupObject is PassiveItem)
                            {
                                data.ItemsToAvoidPickingForPassives.Add(pickupObject.gameObject);
                                alreadyAvoided = true;
                                break;
                            }
                            if (pickupObject is PlayerItem)
                            {
                                data.ItemsToAvoidPickingForActives.Add(pickupObject.gameObject);
                                alreadyAvoided = true;
                                break;
                            }
                            if(pickupObject is Gun)
                            {
                                data.ItemsToAvoidPickingForGuns.Add(pickupObject.gameObject);
                                alreadyAvoided = true;
                                break;
                            }
                        }
                    }
                }

                if (alreadyAvoided)
                    continue;

                // The holder argument is null here; ItemIsRerollable takes its players from
                // data.Players.
                if (!this.ItemIsRerollable(pickupObject, null, data))
                {
                    if (pickupObject is PassiveItem)
                    {
                        data.ItemsToAvoidPickingForPassives.Add(pickupObject.gameObject);
                    }
                    else if (pickupObject is PlayerItem)
                    {
                        data.ItemsToAvoidPickingForActives.Add(pickupObject.gameObject);
                    }
                    else if (pickupObject is Gun)
                    {
                        data.ItemsToAvoidPickingForGuns.Add(pickupObject.gameObject);
                    }
                }
            }

        }

        /// <summary>
        /// Chooses a replacement for every entry marked for reroll: passives and actives from
        /// ItemsLootTable with their own exclusion lists, guns from GunsLootTable. Each pick is
        /// appended to its list, so a player with three rerolled passives gets three different
        /// passives. An empty pick, or an item of none of the three kinds, falls through to the
        /// junk item. Junk is not appended, so several slots may all receive it.
        /// </summary>
        private void BuildItemsToAddFromRerolls(ItemRerollData data)
        {
            foreach (var itemInstance in data.ItemsToKeepOrReroll)
            {
                if (!itemInstance.RerollThisItem)
                    continue;

                GameObject result = null;
                if (itemInstance.Item is PassiveItem)
                {
                    result = GameManager.Instance.RewardManager.ItemsLootTable.SelectByWeightWithoutDuplicates(data.ItemsToAvoidPickingForPassives, false);
                    if (result != null)
                    {
                        itemInstance.ReplaceWithThisItem = result;
                        data.ItemsToAvoidPickingForPassives.Add(result);
                        continue;
                    }
                }
                else if (itemInstance.Item is PlayerItem)
                {
                    result = GameManager.Instance.RewardManager.ItemsLootTable.SelectByWeightWithoutDuplicates(data.ItemsToAvoidPickingForActives, false);
                    if (result != null)
                    {
                        itemInstance.ReplaceWithThisItem = result;
                        data.ItemsToAvoidPickingForActives.Add(result);
                        continue;
                    }
                }
                else if (itemInstance.Item is Gun)
                {
                    result = GameManager.Instance.RewardManager.GunsLootTable.SelectByWeightWithoutDuplicates(data.ItemsToAvoidPickingForGuns, false); 
                    if (result != null)
                    {
                        itemInstance.ReplaceWithThisItem = result;
                        data.ItemsToAvoidPickingForGuns.Add(result);
                        continue;
                    }
                }
                // Reached only when no category branch continued.
                Console.WriteLine($"HallowedItemD100.BuildItemsToAddFromRerolls(): Couldn't add an item! Giving junk instead.");
                
                PickupObject junk_item = Game.Items.Get("gungeon:junk");
                if(junk_item != null)
                {
                    result = junk_item.gameObject;
                    if (result != null)
                    {
                        itemInstance.ReplaceWithThisItem = result;
                        continue;
                    }
                }

                // Without junk the entry is unmarked, so the removal and giving steps skip it and
                // the player keeps the original.
                Console.WriteLine($"HallowedItemD100.BuildItemsToAddFromRerolls(): Cannot get 'gungeon:junk' item! An item will not be rerolled so as to not lose it!");
                itemInstance.RerollThisItem = false;
            }
        }
        
        /// <summary>
        /// Drops every held item marked for reroll and destroys the resulting floor debris at once,
        /// so the old items cannot be picked up again. Actives go first, per player, through
        /// DropActiveItems. Passives and guns are dropped one by one from their recorded owner in
        /// the second loop.
        /// </summary>
        private void RemoveItemsFromPlayers(ItemRerollData data)
        {
            // Special consideration for active items     
            foreach (PlayerController player in data.Players)
            {
                List<PlayerItem> activesToRemove = new List<PlayerItem>();
                foreach (var itemInstance in data.ItemsToKeepOrReroll)
                {
                    if (!itemInstance.RerollThisItem)
                        continue;

                    if (itemInstance.Item is PlayerItem)
                    {
                        Console.WriteLine($"Removing item/gun from player: {itemInstance.Item.PickupObjectId}={itemInstance.Item.name}={itemInstance.Item.DisplayName}" +
                            $" to be replaced with {itemInstance.ReplaceWithThisItem?.GetComponent<PickupObject>().PickupObjectId}");
                        activesToRemove.Add(itemInstance.Item.GetComponent<PlayerItem>());
                    }
                }

                // DropActiveItems returns the debris it created; null entries are skipped below.
                List<DebrisObject> debredActives = player.DropActiveItems(activesToRemove, 4f, false);
                for (int i = 0; i < debredActives.Count; i++)
                {
                    var debris = debredActives[i];
                    if (debris == null)
                        continue;

                    Console.WriteLine(" destroying debris");
                    var go = debris.gameObject;
                    // TriggerDestruction is called first, then DestroyImmediate removes the
                    // GameObject within this frame.
                    debris.TriggerDestruction(true);
                    UnityEngine.Object.DestroyImmediate(go);
                }
            }

            // Handle the rest
            foreach (var itemInstance in data.ItemsToKeepOrReroll)
            {
                if (!itemInstance.RerollThisItem)
                    continue;

                if (itemInstance.Item is PlayerItem)
                {
                    continue;
                }

                DebrisObject debris = null;
                Console.WriteLine($"Removing item/gun from player: {itemInstance.Item.PickupObjectId}={itemInstance.Item.name}={itemInstance.Item.DisplayName}" +
                    $" to be replaced with {itemInstance.ReplaceWithThisItem?.GetComponent<PickupObject>().PickupObjectId}");
                if (itemInstance.Item is PassiveItem passive)
                {
                    debris = itemInstance.Player.DropPassiveItem(passive);
                }
                else if (itemInstance.Item is Gun gun)
                {
                    debris = itemInstance.Player.ForceDropGun(gun);
                    // The dropped gun is also taken out of
                    // RoomHandler.unassignedInteractableObjects, so that static list no longer
                    // holds it once its debris is destroyed.
                    RoomHandler.unassignedInteractableObjects.Remove(gun);
                }

                // Unity's bool conversion is false for a null or already destroyed object.
                if (debris)
                {
                    Console.WriteLine(" destroying debris");
                    var go = debris.gameObject;
                    debris.TriggerDestruction(true);
                    UnityEngine.Object.DestroyImmediate(go);
                }
            }
        }

        /// <summary>
        /// Gives each replacement to the owner recorded in its entry. Every entry still marked for
        /// reroll has a non-null ReplaceWithThisItem here, which the GetComponent calls rely on.
        /// Actives are gathered per player and spewed as loot at the player's centre instead of
        /// being given directly; passives and guns go through TryGivePrefabToPlayer. A poof then
        /// plays over each player.
        /// </summary>
        private void AddItemsToPlayers(ItemRerollData data)
        {
            var activesToAdd = new Dictionary<PlayerController, List<GameObject>>();

            foreach (var itemInstance in data.ItemsToKeepOrReroll)
            {
                if (!itemInstance.RerollThisItem)
                    continue;

                var item = itemInstance.ReplaceWithThisItem.GetComponent<PickupObject>();
                Console.WriteLine($"Attempting to add item/gun to player: {item.PickupObjectId}={item.name}={item.DisplayName}");

                // We want to suppress notifications about gaining new resources
                bool previousSuppressNextNotification = EncounterTrackable.SuppressNextNotification;
                EncounterTrackable.SuppressNextNotification = true;

                    if (itemInstance.ReplaceWithThisItem.GetComponent<PlayerItem>() != null)
                    {
                        if (!activesToAdd.ContainsKey(itemInstance.Player))
                        {
                            activesToAdd.Add(itemInstance.Player, new List<GameObject>());
                        }
                        activesToAdd[itemInstance.Player].Add(itemInstance.ReplaceWithThisItem);
                    }
                    else
                    {
                        // A failed give is only logged; nothing else is done with the prefab.
                        if (!LootEngine.TryGivePrefabToPlayer(itemInstance.ReplaceWithThisItem, itemInstance.Player, false))
                        {
                            Console.WriteLine("Couldn't give new item prefab to player. If an active item, this is probably ok since it's likely to just be dropped on the ground.");
                        }
                    }
                    EncounterTrackable.SuppressNextNotification = previousSuppressNextNotification;
            }

            foreach (var kvp in activesToAdd)
            {
                PlayerController key = kvp.Key;
                List<GameObject> value = kvp.Value;
                // Spawns each player's collected active prefabs as loot at that player's rigidbody
                // centre.
                LootEngine.SpewLoot(value, key.specRigidbody.UnitCenter);
            }

            foreach (PlayerController player in data.Players)
            {
                LootEngine.DoDefaultItemPoof(player.sprite.WorldCenter, false);
            }
        }
        
        /// <summary>
        /// Swaps the contents of each reward pedestal that still holds an item and has not been
        /// picked up, using the same pick-then-junk rule as the floor pass.
        /// Resources.FindObjectsOfTypeAll also returns inactive objects and loaded assets, not only
        /// pedestals in the current room. The pedestal's private display sprite is then redrawn for
        /// the new item, outlined again and placed at the spawn point.
        /// </summary>
        private void RerollRewardPedestals(ItemRerollData data)
        {
            var pedestals = Resources.FindObjectsOfTypeAll<RewardPedestal>();

            foreach (var pedestal in pedestals)
            {
                if (pedestal.contents != null && !pedestal.pickedUp)
                {
                    PickupObject item = pedestal.contents;
                    if (!this.ItemIsRerollable(item, null, data))
                        continue;

                    GameObject result = null;

                    if (item is PassiveItem)
                    {
                        result = GameManager.Instance.RewardManager.ItemsLootTable.SelectByWeightWithoutDuplicates(data.ItemsToAvoidPickingForPassives, false);
                        if (result != null)
                        {
                            data.ItemsToAvoidPickingForPassives.Add(result);
                        }
                    }
                    else if (item is PlayerItem)
                    {
                        result = GameManager.Instance.RewardManager.ItemsLootTable.SelectByWeightWithoutDuplicates(data.ItemsToAvoidPickingForActives, false);
                        if (result != null)
                        {
                            data.ItemsToAvoidPickingForActives.Add(result);
                        }
                    }
                    else if (item is Gun)
                    {
                        result = GameManager.Instance.RewardManager.GunsLootTable.SelectByWeightWithoutDuplicates(data.ItemsToAvoidPickingForGuns, false);
                        if (result != null)
                        {
                            data.ItemsToAvoidPickingForGuns.Add(result);
                        }
                    }

                    // Junk is used only when no pick was made; if junk is also missing, the
                    // pedestal keeps its item.
                    if (result == null)
                    {
                        Console.WriteLine($"Couldn't add an item! Giving junk instead.");

                        PickupObject junk_item = Game.Items.Get("gungeon:junk");
                        if (junk_item == null)
                        {
                            Console.WriteLine($"Cannot get 'gungeon:junk' item! Not changing pedestal!");
                        }
                        else
                        {
                            result = junk_item.gameObject;
                        }
                    }

                    if (result != null)
                    {
                        PickupObject newPickupObject = result.GetComponent<PickupObject>();
                        Console.WriteLine($"Attempting to change pedestal contents: {item.PickupObjectId}={item.name} to {newPickupObject.PickupObjectId}={newPickupObject.name}");
                        
                        // The display sprite's old outline is removed before the sprite is swapped,
                        // so outlines do not stack when a new one is added below.
                        var sprite = ReflectionHelpers.ReflectGetField<tk2dBaseSprite>(typeof(RewardPedestal), "m_itemDisplaySprite", pedestal);
                        if(SpriteOutlineManager.HasOutline(sprite))
                        {
                            SpriteOutlineManager.RemoveOutlineFromSprite(sprite, false);
                        }

                        pedestal.contents = newPickupObject;
                        // show the new pickup object instead
                        sprite.SetSprite(newPickupObject.sprite.Collection, newPickupObject.sprite.spriteId);
                        SpriteOutlineManager.AddOutlineToSprite(sprite, Color.black, 0.1f, 0.05f, SpriteOutlineManager.OutlineType.NORMAL);
                        pedestal.sprite.AttachRenderer(sprite);
                        sprite.HeightOffGround = 0.25f;
                        sprite.depthUsesTrimmedBounds = true;
                        sprite.PlaceAtPositionByAnchor(pedestal.spawnTransform.position, tk2dBaseSprite.Anchor.LowerCenter);
                        // Quantize snaps the position to multiples of 0.0625 units, keeping the
                        // sprite on the sixteenth-unit grid.
                        sprite.transform.position = sprite.transform.position.Quantize(0.0625f);
                        LootEngine.DoDefaultItemPoof(sprite.WorldCenter, false);

                        // The pedestal's z-depth is recomputed last, after the display sprite has
                        // moved.
                        pedestal.sprite.UpdateZDepth();
                    }
                }
            }
        }

        /// <summary>
        /// Walks every shop in StaticReferenceManager.AllShops and, through the private
        /// m_itemControllers list, rerolls each slot whose item ItemIsRerollable accepts. Empty
        /// slots and refused items are skipped. The slot is rewritten in place by ReplaceShopItem,
        /// and a poof plays at the slot only when that call returns a controller.
        /// </summary>
        private void RerollShops(ItemRerollData data)
        {
            var shops = StaticReferenceManager.AllShops;
            foreach (var shop in shops)
            {
                Console.WriteLine($"Searching shop <{shop.GetType().Name}>: {shop.baseShopType} {shop}");

                var itemControllers = ReflectionHelpers.ReflectGetField<List<ShopItemController>>(typeof(BaseShopController), "m_itemControllers", shop);
                for (int i = 0; i < itemControllers.Count; i++)
                {
                    ShopItemController shopItemController = itemControllers[i];
                    if(shopItemController == null)
                    {
                        continue;
                    }

                    var item = shopItemController.item;
                    if (!this.ItemIsRerollable(item, null, data))
                        continue;

                    GameObject result = null;

                    if (item is PassiveItem)
                    {
                        result = GameManager.Instance.RewardManager.ItemsLootTable.SelectByWeightWithoutDuplicates(data.ItemsToAvoidPickingForPassives, false);
                        if (result != null)
                        {
                            data.ItemsToAvoidPickingForPassives.Add(result);
                        }
                    }
                    else if (item is PlayerItem)
                    {
                        result = GameManager.Instance.RewardManager.ItemsLootTable.SelectByWeightWithoutDuplicates(data.ItemsToAvoidPickingForActives, false);
                        if (result != null)
                        {
                            data.ItemsToAvoidPickingForActives.Add(result);
                        }
                    }
                    else if (item is Gun)
                    {
                        result = GameManager.Instance.RewardManager.GunsLootTable.SelectByWeightWithoutDuplicates(data.ItemsToAvoidPickingForGuns, false);
                        if (result != null)
                        {
                            data.ItemsToAvoidPickingForGuns.Add(result);
                        }
                    }

                    // If junk is also missing, the slot keeps its item.
                    if (result == null)
                    {
                        Console.WriteLine($"Couldn't add an item! Giving junk instead.");

                        PickupObject junk_item = Game.Items.Get("gungeon:junk");
                        if(junk_item == null)
                        {
                            Console.WriteLine($"Cannot get 'gungeon:junk' item! Not changing shop!");
                        }
                        else
                        {
                            result = junk_item.gameObject;
                        }
                    }

                    if (result != null)
                    {
                        PickupObject newPickupObject = result.GetComponent<PickupObject>();
                        Console.WriteLine($"Attempting to change shop contents: {item.PickupObjectId}={item.name} to {newPickupObject.PickupObjectId}={newPickupObject.name}");
                        bool success = false;
                        ShopItemController new_sic = null;
                        new_sic = ReplaceShopItem(shop, shopItemController, result);

                        success = true;
                        if (success && new_sic != null)
                        {
                            // The poof is played at the changed shop slot.
                            LootEngine.DoDefaultItemPoof(new_sic.sprite.WorldCenter, false);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// The matching entry in m_shopItems is the one at the controller's own index in
        /// m_itemControllers. Only then is the list entry swapped and the controller set up again.
        /// The method returns null, changing nothing, if no entry matches or the controller has no
        /// parent transform, because InitializeInternal places the sprite at the parent's position.
        /// </summary>
        private ShopItemController ReplaceShopItem(BaseShopController shopController, ShopItemController oldShopItemController, GameObject itemToAdd)
        {
            var item = itemToAdd.GetComponent<PickupObject>();
            var itemControllers = ReflectionHelpers.ReflectGetField<List<ShopItemController>>(typeof(BaseShopController), "m_itemControllers", shopController);
            var shopItems = ReflectionHelpers.ReflectGetField<List<GameObject>>(typeof(BaseShopController), "m_shopItems", shopController);
            for (int i = 0; i < shopItems.Count; i++)
            {
                GameObject shopItem = shopItems[i];
                if (shopItem == null) continue;
                PickupObject pickupObject = shopItem.GetComponent<PickupObject>();
                if (pickupObject == null) continue;
                // IndexOf is recomputed on each pass. Example: if the old controller sits at index
                // 2 of m_itemControllers, only m_shopItems[2] is replaced, and only when that
                // entry is non-null and carries a PickupObject; otherwise the loop ends and null
                // is returned.
                if (i == itemControllers.IndexOf(oldShopItemController))
                {
                    Transform parent = oldShopItemController.gameObject.transform.parent;
                    if (parent == null)
                    {
                        Console.WriteLine("null transform");
                    } 
                    else
                    {
                        // The list entry is swapped first, then the same controller is set up
                        // again for the new item and returned; no new controller is created.
                        shopItems[i] = itemToAdd;
                        InitializeInternal(oldShopItemController, item);

                        return oldShopItemController;
                    }
                }
            }
            Console.WriteLine("Did not replace shop item! Could not find old item in the shop's List<GameObject> shop items.");
            return null;
        }

        /// <summary>
        /// Repeats the shop controller's setup for a new item on an existing controller, reading
        /// its private parent-shop fields by reflection. It sets price, steal flags, sprite,
        /// facing, height, position, shadow and collider, in that order, then regenerates the
        /// controller's cache.
        /// </summary>
        private static void InitializeInternal(ShopItemController sic, PickupObject i)
		{
			BaseShopController m_baseParentShop = ReflectionHelpers.ReflectGetField<BaseShopController>(typeof(ShopItemController), "m_baseParentShop", sic);
			ShopController m_parentShop = ReflectionHelpers.ReflectGetField<ShopController>(typeof(ShopItemController), "m_parentShop", sic);

			sic.item = i;
			if (sic.item is SpecialKeyItem && (sic.item as SpecialKeyItem).keyType == SpecialKeyItem.SpecialKeyType.RESOURCEFUL_RAT_LAIR)
			{
				sic.IsResourcefulRatKey = true;
			}
			if (sic.item && sic.item.encounterTrackable)
			{
				GameStatsManager.Instance.SingleIncrementDifferentiator(sic.item.encounterTrackable);
			}
			// Price starts at the item's PurchasePrice. In a KEY shop it becomes a key count
			// instead: 1 by default, 2 for quality A, 3 for quality S.
			sic.CurrentPrice = sic.item.PurchasePrice;
			if (m_baseParentShop != null && m_baseParentShop.baseShopType == BaseShopController.AdditionalShopType.KEY)
			{
				sic.CurrentPrice = 1;
				if (sic.item.quality == PickupObject.ItemQuality.A)
				{
					sic.CurrentPrice = 2;
				}
				if (sic.item.quality == PickupObject.ItemQuality.S)
				{
					sic.CurrentPrice = 3;
				}
			}
			// In a plain shop, a bank mask, bank bag or drill whose encounter prerequisites are
			// unmet gets a steal flag and a price of 9999.
			if (m_baseParentShop != null && m_baseParentShop.baseShopType == BaseShopController.AdditionalShopType.NONE && (sic.item is BankMaskItem || sic.item is BankBagItem || sic.item is PaydayDrillItem))
			{
				EncounterTrackable encounterTrackable = sic.item.encounterTrackable;
				if (encounterTrackable && !encounterTrackable.PrerequisitesMet())
				{
					if (sic.item is BankMaskItem)
					{
						sic.SetsFlagOnSteal = true;
						sic.FlagToSetOnSteal = GungeonFlags.ITEMSPECIFIC_STOLE_BANKMASK;
					}
					else if (sic.item is BankBagItem)
					{
						sic.SetsFlagOnSteal = true;
						sic.FlagToSetOnSteal = GungeonFlags.ITEMSPECIFIC_STOLE_BANKBAG;
					}
					else if (sic.item is PaydayDrillItem)
					{
						sic.SetsFlagOnSteal = true;
						sic.FlagToSetOnSteal = GungeonFlags.ITEMSPECIFIC_STOLE_DRILL;
					}
					sic.OverridePrice = new int?(9999);
				}
			}

			sic.gameObject.GetOrAddComponent<tk2dSprite>();
			// The sprite is copied from the item's own tk2dSprite, or from a child when the root
			// has none.
			tk2dSprite component = i.GetComponent<tk2dSprite>();
			if (component == null)
			{
				component = i.GetComponentInChildren<tk2dSprite>();
			}
			sic.sprite.SetSprite(component.Collection, component.spriteId);
			sic.sprite.IsPerpendicular = true;
			if (sic.UseOmnidirectionalItemFacing)
			{
				sic.sprite.IsPerpendicular = false;
			}
			sic.sprite.HeightOffGround = 1f;
			// A ShopController parent adds its height modifier, and a MetaShopController also
			// faces items in all directions; without one, the base shop type decides facing.
			if (m_parentShop != null)
			{
				if (m_parentShop is MetaShopController)
				{
					sic.UseOmnidirectionalItemFacing = true;
					sic.sprite.IsPerpendicular = false;
				}
				sic.sprite.HeightOffGround += m_parentShop.ItemHeightOffGroundModifier;
			}
			else if (m_baseParentShop.baseShopType == BaseShopController.AdditionalShopType.BLACKSMITH)
			{
				sic.UseOmnidirectionalItemFacing = true;
			}
			else if (m_baseParentShop.baseShopType == BaseShopController.AdditionalShopType.TRUCK || m_baseParentShop.baseShopType == BaseShopController.AdditionalShopType.GOOP || m_baseParentShop.baseShopType == BaseShopController.AdditionalShopType.CURSE || m_baseParentShop.baseShopType == BaseShopController.AdditionalShopType.BLANK || m_baseParentShop.baseShopType == BaseShopController.AdditionalShopType.KEY || m_baseParentShop.baseShopType == BaseShopController.AdditionalShopType.RESRAT_SHORTCUT)
			{
				sic.UseOmnidirectionalItemFacing = true;
			}
			// The sprite is centred on the controller's parent position, which is why
			// ReplaceShopItem refuses controllers without a parent.
			sic.sprite.PlaceAtPositionByAnchor(sic.transform.parent.position, tk2dBaseSprite.Anchor.MiddleCenter);
			sic.sprite.transform.position = sic.sprite.transform.position.Quantize(0.0625f);
			DepthLookupManager.ProcessRenderer(sic.sprite.renderer);
			tk2dSprite componentInParent = sic.transform.parent.gameObject.GetComponentInParent<tk2dSprite>();
			if (componentInParent != null)
			{
				componentInParent.AttachRenderer(sic.sprite);
			}
			SpriteOutlineManager.AddOutlineToSprite(sic.sprite, Color.black, 0.1f, 0.05f, SpriteOutlineManager.OutlineType.NORMAL);
			GameObject gameObject = null;
			// When both shop fields offer a shadow prefab, the base shop's wins because it is
			// checked second.
			if (m_parentShop != null && m_parentShop.shopItemShadowPrefab != null)
			{
				gameObject = m_parentShop.shopItemShadowPrefab;
			}
			if (m_baseParentShop != null && m_baseParentShop.shopItemShadowPrefab != null)
			{
				gameObject = m_baseParentShop.shopItemShadowPrefab;
			}
			if (gameObject != null)
			{
                GameObject m_shadowObject = ReflectionHelpers.ReflectGetField<GameObject>(typeof(ShopItemController), "m_shadowObject", sic);
				// An existing shadow object is reused; a new one is instantiated only when none
				// exists and is written back to the private field so later setups find it.
				if (!m_shadowObject)
				{
					m_shadowObject = UnityEngine.Object.Instantiate(gameObject);
                    ReflectionHelpers.ReflectSetField(typeof(ShopItemController), "m_shadowObject", m_shadowObject, sic);
				}
				tk2dBaseSprite component2 = m_shadowObject.GetComponent<tk2dBaseSprite>();
				component2.PlaceAtPositionByAnchor(sic.sprite.WorldBottomCenter, tk2dBaseSprite.Anchor.MiddleCenter);
				component2.transform.position = component2.transform.position.Quantize(0.0625f);
				sic.sprite.AttachRenderer(component2);
				component2.transform.parent = sic.sprite.transform;
				// The shadow sits below the item: -0.5 height normally, -0.0625 under a
				// MetaShopController.
				component2.HeightOffGround = -0.5f;
				if (m_parentShop is MetaShopController)
				{
					component2.HeightOffGround = -0.0625f;
				}
			}
			sic.sprite.UpdateZDepth();
			SpeculativeRigidbody speculativeRigidbody = sic.gameObject.GetOrAddComponent<SpeculativeRigidbody>();
			// The collider list is replaced, not appended to, so the previous item's collider does
			// not remain.
			speculativeRigidbody.PixelColliders = new List<PixelCollider>();
			PixelCollider pixelCollider = new PixelCollider
			{
				ColliderGenerationMode = PixelCollider.PixelColliderGeneration.Circle,
				CollisionLayer = CollisionLayer.HighObstacle,
				ManualDiameter = 14
			};
			// The offsets centre the 14-pixel circle on the sprite centre. Example: if the sprite
			// centre is 8 pixels right of the transform, ManualOffsetX is 8 - 7 = 1 and the circle
			// spans pixels 1 to 15, centred on 8.
			Vector2 vector = sic.sprite.WorldCenter - sic.transform.position.XY();
			pixelCollider.ManualOffsetX = PhysicsEngine.UnitToPixel(vector.x) - 7;
			pixelCollider.ManualOffsetY = PhysicsEngine.UnitToPixel(vector.y) - 7;
			speculativeRigidbody.PixelColliders.Add(pixelCollider);
			speculativeRigidbody.Initialize();
			speculativeRigidbody.OnPreRigidbodyCollision = null;
			sic.RegenerateCache();
			// Outside the foyer, guns are forced out of stock when the primary player's character
			// uses random guns.
			if (!GameManager.Instance.IsFoyer && sic.item is Gun && GameManager.Instance.PrimaryPlayer.CharacterUsesRandomGuns)
			{
				sic.ForceOutOfStock();
			}
		}

        /// <summary>
        /// Replaces each pickup lying on the floor that ItemIsRerollable accepts, using the same
        /// pick-then-junk rule. The new item is spawned at the old debris position and the old
        /// debris is destroyed.
        /// </summary>
        private void RerollItemsOnGround(ItemRerollData data)
        {
            // ToArray copies the list, because the loop spawns and destroys debris and so changes
            // the live collection.
            DebrisObject[] rawAllDebris = StaticReferenceManager.AllDebris.ToArray();
            foreach (var debris in rawAllDebris)
            {
                if (debris == null)
                    continue;
                var item = debris.GetComponent<PickupObject>();
                // A gun may sit below the debris root, so a child Gun is used when the root has no
                // PickupObject.
                var gun = debris.GetComponentInChildren<Gun>();

                if (item == null && gun == null) continue;
                if(item == null && gun != null) item = gun;

                if (item != null)
                {
                    if (!this.ItemIsRerollable(item, null, data))
                        continue;

                    GameObject result = null;

                    if (item is PassiveItem)
                    {
                        result = GameManager.Instance.RewardManager.ItemsLootTable.SelectByWeightWithoutDuplicates(data.ItemsToAvoidPickingForPassives, false);
                        if (result != null)
                        {
                            data.ItemsToAvoidPickingForPassives.Add(result);
                        }
                    }
                    else if (item is PlayerItem)
                    {
                        result = GameManager.Instance.RewardManager.ItemsLootTable.SelectByWeightWithoutDuplicates(data.ItemsToAvoidPickingForActives, false);
                        if (result != null)
                        {
                            data.ItemsToAvoidPickingForActives.Add(result);
                        }
                    }
                    else if (item is Gun)
                    {
                        result = GameManager.Instance.RewardManager.GunsLootTable.SelectByWeightWithoutDuplicates(data.ItemsToAvoidPickingForGuns, false);
                        if (result != null)
                        {
                            data.ItemsToAvoidPickingForGuns.Add(result);
                        }
                    }

                    if (result == null)
                    {
                        Console.WriteLine($"Couldn't add an item! Giving junk instead.");

                        PickupObject junk_item = Game.Items.Get("gungeon:junk");
                        if (junk_item == null)
                        {
                            Console.WriteLine($"Cannot get 'gungeon:junk' item! Not changing ground item!");
                        }
                        else
                        {
                            result = junk_item.gameObject;
                        }
                    }

                    if (result != null)
                    {
                        PickupObject newPickupObject = result.GetComponent<PickupObject>();
                        Console.WriteLine($"Attempting to change ground item: {item.PickupObjectId}={item.name}={item.DisplayName} to {newPickupObject.PickupObjectId}={newPickupObject.name}={newPickupObject.DisplayName}");
                        
                        // Spawned with zero force so the new item lands where the old one lay.
                        var new_debris = LootEngine.SpawnItem(result, debris.UnadjustedDebrisPosition, Vector2.up, 0f, true, false, false);
                        LootEngine.DoDefaultItemPoof(debris.UnadjustedDebrisPosition, false);
                        // The old debris is torn down only after its position has been used for
                        // the spawn and the poof.
                        debris.TriggerDestruction(true);
                    }
                }
            }
        }
    }
}
