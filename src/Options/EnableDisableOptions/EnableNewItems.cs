using MonoMod.RuntimeDetour;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CyreRex.Options.EnableDisableOptions
{
    /// <summary>
    /// Adds managed items to the loot pools or removes them, without unregistering the items
    /// themselves.
    /// </summary>
    public sealed class EnableNewItems : AEnableDisableOption
    {
        public override string GetOptionName()
        {
            return "enable-new-items";
        }

        public override string GetOptionDescriptionBasic()
        {
            return "Controls whether new items will appear in item pools. Items can still be given with 'give' commands.";
        }

        public override string GetHelpOptionDescription()
        {
            return "I was asked to put in an option for disabling the new items. Makes sense to me, here ya go!\n" +
                "Possible values: on (default), off";
        }

        protected override void EnableInternal()
        {
            // Use a helper to manage enabling and disabling items individually
            EnableItems();
        }

        protected override void DisableInternal()
        {
            // Use a helper to manage enabling and disabling items individually
            DisableItems();
        }

        /// <summary>
        /// This just loops through all managed items and enables them. Both the 'PickupObject' and the 'Floor'
        /// are required to re-enable an item.
        /// </summary>
        private void EnableItems()
        {
            // These are the live loot tables for the game.
            foreach (ManagedItem managedItem in ItemsToManage)
            {
                // The IsEnabled guard makes repeated enables do nothing, so no entry is added to a
                // list twice.
                if (managedItem.IsEnabled == false)
                {
                    Console.WriteLine(String.Format("EnableNewItems.EnableItems(): Enabling item: {0}={1}={2}", managedItem.PickupObject.PickupObjectId, managedItem.PickupObject.name, managedItem.PickupObject.DisplayName));
                    // Guns and other items live in separate loot tables, so the type decides which
                    // one to use.
                    if (managedItem.PickupObject is Gun)
                    {
                        GameManager.Instance.RewardManager.GunsLootTable.defaultItemDrops.elements.Add(managedItem.WeightedGameObject);
                    }
                    else
                    {
                        GameManager.Instance.RewardManager.ItemsLootTable.defaultItemDrops.elements.Add(managedItem.WeightedGameObject);
                    }
                    // The same stored WeightedGameObject is added here that Disable later removes,
                    // so both calls refer to the same entry.
                    ETGMod.Databases.Items.ModLootPerFloor[managedItem.Floor].Add(managedItem.WeightedGameObject);
                    managedItem.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// This just loops through all managed items and disables them. Note that neither the 'PickupObject' nor
        /// the 'Floor' are removed, they are both required should the item ever need to be enabled again.
        /// </summary>
        private void DisableItems()
        {
            // These are the live loot tables for the game.
            foreach (ManagedItem managedItem in ItemsToManage)
            {
                // Only enabled items are removed, which keeps repeated disables harmless.
                if (managedItem.IsEnabled)
                {
                    Console.WriteLine(String.Format("EnableNewItems.DisableItems(): Disabling item: {0}={1}={2}", managedItem.PickupObject.PickupObjectId, managedItem.PickupObject.name, managedItem.PickupObject.DisplayName));
                    if (managedItem.PickupObject is Gun)
                    {
                        GameManager.Instance.RewardManager.GunsLootTable.defaultItemDrops.elements.Remove(managedItem.WeightedGameObject);
                    }
                    else
                    {
                        GameManager.Instance.RewardManager.ItemsLootTable.defaultItemDrops.elements.Remove(managedItem.WeightedGameObject);
                    }
                    // The Floor key is kept after removal so a later enable can find the same
                    // list.
                    ETGMod.Databases.Items.ModLootPerFloor[managedItem.Floor].Remove(managedItem.WeightedGameObject);
                    managedItem.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// This is called to indicate that a new item should be managed by this option. If the item is not yet in the
        /// item databases, it is added to them first.
        /// </summary>
        public static bool ManageItem(PickupObject pickupObject)
        {
            // Make sure the item isn't already being managed
            foreach (ManagedItem managedItemToCheck in ItemsToManage)
            {
                // An already managed item returns true without creating a second entry.
                if (managedItemToCheck.PickupObject == pickupObject)
                {
                    return true;  // This is a fail-case because we don't add the item, but since it's already added, we return true
                }
            }

            // Create the managed item
            ManagedItem managedItem = new ManagedItem();
            managedItem.PickupObject = pickupObject;

            // First: go through 'ModLootPerFloor' to see if the managed item is already in it for some reason. Since we need the parent WeightedGameObject
            //   in order to do the '.Add()' and '.Remove()' calls *with a filled item*, '*PickupObject*' seemed like a pretty poor choice to index into
            //   'ModLootPerFloor' with.
            foreach (KeyValuePair<string, List<WeightedGameObject>> kvp in ETGMod.Databases.Items.ModLootPerFloor)
            {
                foreach (WeightedGameObject weightedGameObject in kvp.Value)
                {
                    if (weightedGameObject.gameObject == managedItem.PickupObject.gameObject)
                    {
                        // This is an item that has already been added, and might be enabled already. Note the 'Key' in this object is the floor ID for the managed item.
                        managedItem.WeightedGameObject = weightedGameObject;
                        // Being found in the database means the item is already in the pools, so
                        // it starts out enabled.
                        managedItem.IsEnabled = true;
                        managedItem.Floor = kvp.Key;
                    }
                }
            }

            // If we were unable to find it, add it manually - otherwise skip this step!
            if (managedItem.WeightedGameObject == null)
            {
                // Upon item construction, we end up here, because the item only needs to get added to the databases, not removed.
                ETGMod.Databases.Items.Add(pickupObject, false, "ANY");

                // Second step after adding it to the database: reload with the same check as above - discover the item, save it, and continue onwards
                foreach (KeyValuePair<string, List<WeightedGameObject>> kvp in ETGMod.Databases.Items.ModLootPerFloor)
                {
                    foreach (WeightedGameObject weightedGameObject in kvp.Value)
                    {
                        if (weightedGameObject.gameObject == managedItem.PickupObject.gameObject)
                        {
                            // This is an item that has already been added, and might be enabled already. Note the 'Key' in this object is the floor ID for the managed item.
                            managedItem.WeightedGameObject = weightedGameObject;
                            managedItem.IsEnabled = true;
                            managedItem.Floor = kvp.Key;
                        }
                    }
                }
            }

            // Check and return if we failed - just in case.
            if (managedItem.WeightedGameObject == null)
            {
                Console.WriteLine("EnableNewItems.ManageItem(): Cannot manage item, no WeightedGameObject discovered after adding to ETGMod.Databases.Items.");
                return false;
            }
            else
            {
                Console.WriteLine(String.Format("EnableNewItems.ManageItem(): Managing item: {0}={1}={2}", pickupObject.PickupObjectId, pickupObject.name, pickupObject.DisplayName));
                ItemsToManage.Add(managedItem);
                return true;
            }
        }

        /* Class member variables. */
        private static List<ManagedItem> ItemsToManage = new List<ManagedItem>();

        /* Support classes. */
        private class ManagedItem
        {
            public PickupObject PickupObject = null;
            public bool IsEnabled = false;
            /// <summary>
            /// "NONE" stays in place only until a database entry has been found.
            /// </summary>
            public string Floor = "NONE";
            public WeightedGameObject WeightedGameObject = null;
        }
    }
}
