/*
 * Tests the mod's active items and its new-items option against the running game. Give hands an
 * item over through the loot engine and looks up the instance the player now holds.
 * RestoringPlayer wraps a test body and, once it ends, removes whatever the player or the ground
 * gained and reselects the earlier gun, so the primary player can be reused. The D100 test
 * compares held, ground, pedestal and shop items against Rerollable, which restates the item's own
 * rule, while the other two tests check that an item is registered and that items are added to and
 * taken out of the loot tables.
 */
using System.Collections.Generic;
using System.Linq;
using CyreRex.Items.Actives;
using CyreRex.Options.EnableDisableOptions;
using CyreRex.Utilities;
using UnityEngine;
using Xunit;

namespace CyreRex.Tests
{
    public class ItemTests
    {
        /// <summary>
        /// Items are looked up by their console id.
        /// </summary>
        static PickupObject Item(string id) { return Gungeon.Game.Items.Get(id); }

        static T Give<T>(PlayerController player, string id) where T : PickupObject
        {
            LootEngine.GiveItemToPlayer(Item(id), player);
            // GiveItemToPlayer does not return the held instance, so the newest held object with
            // the same pickup id is taken; Last picks it when the player holds several copies.
            return player.passiveItems.Concat<PickupObject>(player.activeItems).Concat(player.inventory.AllGuns).OfType<T>().Last(p => p.PickupObjectId == Item(id).PickupObjectId);
        }

        /// <summary>The D100's rule: qualities D..S, but never crests, special keys, mastery tokens, maps, D100s or
        /// the starting items a player may not drop.</summary>
        static bool Rerollable(PickupObject p)
        {
            // The quality bounds are inclusive; this predicate decides which shop slots must
            // change and checks every item the use produced.
            return p.quality >= PickupObject.ItemQuality.D && p.quality <= PickupObject.ItemQuality.S && !p.PreventStartingOwnerFromDropping
                && !(p is CathedralCrestItem || p is SpecialKeyItem || p is GungeonMapItem || p is HallowedItemD100 || (p is BasicStatPickup b && b.IsMasteryToken));
        }

        /// <summary>Runs the action, then gives the player back exactly the items held before and removes new ground items.</summary>
        static void RestoringPlayer(PlayerController player, System.Action action)
        {
            // Everything is snapshotted before the action, so the cleanup touches only what the
            // action added.
            var passives = player.passiveItems.ToList(); var actives = player.activeItems.ToList(); var guns = player.inventory.AllGuns.ToList();
            var debris = StaticReferenceManager.AllDebris.ToList();
            try { action(); }
            finally
            {
                // Every passive, active and gun gained during the action is destroyed.
                foreach (PickupObject p in player.passiveItems.Except(passives).Concat<PickupObject>(player.activeItems.Except(actives)).Concat(player.inventory.AllGuns.Except(guns)).ToList())
                    Object.Destroy(p.gameObject);
                // The gained entries are then taken out of the passive list, the active list and
                // the gun inventory as well.
                foreach (PassiveItem p in player.passiveItems.Except(passives).ToList()) p.Drop(player);
                player.activeItems.RemoveAll(p => !actives.Contains(p));
                foreach (Gun g in player.inventory.AllGuns.Except(guns).ToList()) player.inventory.RemoveGunFromInventory(g);
                // When the current gun is not the first gun held before, that gun is removed and
                // added back, so the player returns to it.
                if (guns.Count > 0 && player.CurrentGun != guns[0]) { player.inventory.RemoveGunFromInventory(guns[0]); player.inventory.AddGunToInventory(guns[0], true); }
                // Ground items that appeared during the action are destroyed.
                foreach (DebrisObject d in StaticReferenceManager.AllDebris.Except(debris).ToList()) d.TriggerDestruction();
                // Stats are recalculated without the removed items, and one frame lets the
                // destroys complete.
                player.stats.RecalculateStats(player);
                Loader.Frames(1);
            }
        }

        [Fact]
        public void D100RerollsHeldGroundPedestalAndShopItemsIntoNewItemsOfTheirKind()
        {
            Loader.Start();
            PlayerController player = GameManager.Instance.PrimaryPlayer;
            RestoringPlayer(player, () =>
            {
                // These must survive the roll: one item of each excluded kind, plus the gun and
                // the active item the player already held.
                var kept = new PickupObject[] { Give<PassiveItem>(player, "cathedral_crest"), Give<PassiveItem>(player, "rat_key"), Give<PassiveItem>(player, "master_round"), Give<PassiveItem>(player, "floor_map"), player.CurrentGun, player.activeItems[0] };
                // One rerollable item of each held kind: a passive, an active and a gun.
                var rerolled = new PickupObject[] { Give<PassiveItem>(player, "armor_plate"), Give<PlayerItem>(player, "portable_turret"), Give<Gun>(player, "railgun") };
                var debrisBefore = StaticReferenceManager.AllDebris.ToList();
                // A scope lies on the ground 3 units right of the player, and a crossbow pedestal
                // stands 3 units left.
                DebrisObject ground = LootEngine.SpawnItem(Item("scope").gameObject, player.CenterPosition + new Vector2(3, 0), Vector2.up, 0f);
                RewardPedestal pedestal = RewardPedestal.Spawn(Item("crossbow"), player.CenterPosition - new Vector2(3, 0), false);
                // The first shop's slot list is private, so it is read by reflection; each slot's
                // item is noted so it can be compared after the roll.
                var slots = ReflectionHelpers.ReflectGetField<List<ShopItemController>>(typeof(BaseShopController), "m_itemControllers", StaticReferenceManager.AllShops[0]);
                var slotItemsBefore = slots.Select(s => s.item).ToList();
                // Snapshots are taken after the gives, so only the roll's results count as new.
                var passives = player.passiveItems.ToList(); var guns = player.inventory.AllGuns.ToList();
                try
                {
                    HallowedItemD100 d100 = Give<HallowedItemD100>(player, "d100");
                    string log = Loader.Capture(() => d100.Use(player));
                    Assert.Contains("HallowedItemD100: Finished effect of item: d100", log);

                    // The d100 is used up by its own use.
                    Assert.DoesNotContain(d100, player.activeItems);
                    foreach (PickupObject p in kept) Assert.True(player.passiveItems.Contains(p) || player.activeItems.Contains(p) || player.inventory.AllGuns.Contains(p), p.name);
                    foreach (PickupObject p in rerolled) Assert.False(player.passiveItems.Contains(p) || player.activeItems.Contains(p) || player.inventory.AllGuns.Contains(p), p.name);
                    Assert.DoesNotContain(ground, StaticReferenceManager.AllDebris);

                    // What this use produced: the new held passive and gun, the new active and the new ground item
                    // (both lying on the ground), the pedestal's contents and each shop slot that was rerollable.
                    var newDebris = StaticReferenceManager.AllDebris.Except(debrisBefore).Select(d => d.GetComponent<PickupObject>()).ToList();
                    // Single also asserts that exactly one new passive and exactly one new gun
                    // came out.
                    var produced = new List<PickupObject> { player.passiveItems.Except(passives).Single(), player.inventory.AllGuns.Except(guns).Single(), pedestal.contents };
                    produced.Add(newDebris.OfType<PlayerItem>().Single());
                    produced.Add(newDebris.OfType<PassiveItem>().Single());
                    // The pedestal's crossbow, a gun, must be replaced by a gun.
                    Assert.IsAssignableFrom<Gun>(pedestal.contents);
                    for (int i = 0; i < slots.Count; i++)
                        if (Rerollable(slotItemsBefore[i])) { produced.Add(slots[i].item); Assert.Equal(slotItemsBefore[i] is Gun, slots[i].item is Gun); }
                    Assert.All(produced, p => Assert.True(Rerollable(p), p.name));
                    var ids = produced.Select(p => p.PickupObjectId).ToList();
                    // No two produced items share an id.
                    Assert.Equal(ids.Count, ids.Distinct().Count());
                    Assert.Empty(ids.Intersect(kept.Select(p => p.PickupObjectId)));

                    // With the gun table run dry the held gun becomes junk; the D100i is not used up.
                    var gunTable = GameManager.Instance.RewardManager.GunsLootTable.defaultItemDrops.elements;
                    // The gun table is emptied and then refilled in finally, even if the use
                    // throws.
                    var savedGuns = gunTable.ToList();
                    Gun rifle = Give<Gun>(player, "marine_rifle");
                    HallowedItemD100 d100i = Give<HallowedItemD100>(player, "d100i");
                    gunTable.Clear();
                    try { Loader.Capture(() => d100i.Use(player)); }
                    finally { gunTable.AddRange(savedGuns); }
                    Assert.DoesNotContain(rifle, player.inventory.AllGuns);
                    Assert.Contains(player.passiveItems, p => p.PickupObjectId == Item("junk").PickupObjectId);
                    // Unlike the d100 above, the d100i stays held after this use.
                    Assert.Contains(d100i, player.activeItems);
                }
                finally { Object.Destroy(pedestal.gameObject); }
            });
        }

        [Fact]
        public void ShoopDaWhoopIsRegisteredAndFiresTheLaserAlongTheGunAngle()
        {
            Loader.Start();
            PickupObject prefab = Item("shoop_da_whoop");
            // The console id resolves to the mod's own type, and that object is in the game's
            // pickup database.
            Assert.IsType<HallowedItemShoopDaWhoop>(prefab);
            Assert.Contains(prefab, PickupObjectDatabase.Instance.Objects);
            Assert.Equal("Shoop da Whoop", prefab.DisplayName);
            // Its journal entry differs from the one used by portable_turret.
            Assert.NotEqual(prefab.encounterTrackable.journalData, Item("portable_turret").encounterTrackable.journalData);

            PlayerController player = GameManager.Instance.PrimaryPlayer;
            RestoringPlayer(player, () =>
            {
                var item = Give<HallowedItemShoopDaWhoop>(player, "shoop_da_whoop");
                // A gun angle of 90 degrees points up, so the laser's direction must be within
                // 1e-4 of Vector2.up.
                player.CurrentGun.CurrentAngle = 90f;
                try
                {
                    Assert.Contains("HallowedItemShoopDaWhoop: Doing effect", Loader.Capture(() => item.Use(player)));
                    // Single also asserts that exactly one laser rifle projectile exists.
                    Projectile laser = Object.FindObjectsOfType<Projectile>().Single(p => p.name == "laser_rifle_projectile");
                    Assert.Same(player, laser.Owner);
                    Assert.Same(player.specRigidbody, laser.Shooter);
                    // The laser starts at the player's centre.
                    Assert.Equal(player.CenterPosition, (Vector2)laser.transform.position);
                    Assert.True(Vector2.Distance(Vector2.up, laser.Direction) < 1e-4f);
                    Assert.Contains(item, player.activeItems);
                    Object.Destroy(laser.gameObject);
                }
                finally { player.CurrentGun.CurrentAngle = 0f; }
            });
        }

        [Fact]
        public void EnableNewItemsTakesTheManagedItemsOutOfTheLootAndPutsThemBack()
        {
            Loader.Start();
            GameObject d100 = Item("d100").gameObject;
            // This new passive is not in the game's database yet.
            PassiveItem fresh = new GameObject("test_fresh_item").AddComponent<PassiveItem>();
            bool InTable(GameObject g) => GameManager.Instance.RewardManager.ItemsLootTable.defaultItemDrops.elements.Any(w => w.gameObject == g);
            bool InFloorLoot(GameObject g) => ETGMod.Databases.Items.ModLootPerFloor.Values.Any(l => l.Any(w => w.gameObject == g));
            try
            {
                // An item the loader's database does not hold yet is added to it and its loot, once.
                Assert.True(EnableNewItems.ManageItem(fresh));
                // A second call also returns true, but the item still has only one entry in the
                // ANY floor loot.
                Assert.True(EnableNewItems.ManageItem(fresh));
                Assert.Contains(fresh, PickupObjectDatabase.Instance.Objects);
                Assert.Equal(1, ETGMod.Databases.Items.ModLootPerFloor["ANY"].Count(w => w.gameObject == fresh.gameObject));

                // Switching the option off takes both the mod's d100 and the managed item out of
                // the item table and the per-floor loot; switching it on puts both back.
                Loader.Run("cyrerex enable-new-items off");
                foreach (GameObject g in new[] { d100, fresh.gameObject }) { Assert.False(InTable(g)); Assert.False(InFloorLoot(g)); }
                Loader.Run("cyrerex enable-new-items on");
                foreach (GameObject g in new[] { d100, fresh.gameObject }) { Assert.True(InTable(g)); Assert.True(InFloorLoot(g)); }
            }
            finally
            {
                // The option is switched back on even if an assertion fails, so later tests find
                // the items in the loot.
                Loader.Run("cyrerex enable-new-items on");
                Object.Destroy(fresh.gameObject);
                Loader.Frames(1);
            }
        }
    }
}
