/*
 * Registers an active item built as a copy of the portable turret item; on use it fires the laser
 * rifle's first projectile from the user along the held gun's angle.
 * InitializeItemPrefabToDatabase calls CreateNewPrefab first, because the names, texts and icon
 * are written through the copy's journal entry. Only after that does it add the finished prefab to
 * the item lists and the new-items option.
 */
using System;

using Gungeon;
using UnityEngine;

using CyreRex.Utilities.SpriteHelpers;
using CyreRex.Utilities;

namespace CyreRex.Items.Actives
{
    public class HallowedItemShoopDaWhoop : PlayerItem
    {
        public static void InitializeItemPrefabToDatabase()
        {
            // The copy's object is named shoop_da_whoop by DuplicateItemFromBaseItem, so item.name
            // used at registration below is that same string.
            HallowedItemShoopDaWhoop item = CreateNewPrefab("shoop_da_whoop");
            ETGMod.Databases.Strings.Items.Set(item.encounterTrackable.journalData.PrimaryDisplayName, "Shoop da Whoop");
            ETGMod.Databases.Strings.Items.Set(item.encounterTrackable.journalData.NotificationPanelDescription, "Imma Chargin' Mah Lazer");
            ETGMod.Databases.Strings.Items.Set(item.encounterTrackable.journalData.AmmonomiconFullEntry, "" +
                "A gungeoneer once opened their mouth very, very wide and found a laser inside. " +
                "It fires wherever their gun is pointing." +
                "\n\n\"BLAAAAARGH!\"");
            item.encounterTrackable.journalData.AmmonomiconSprite = "hallowed:Sprites\\BindingOfIsaac\\Items\\ShoopDaWhoop_Icon";

            Game.Items.Add(item.name, item);
            ETGMod.Databases.Items.Add(item, false, "ANY");
            Options.EnableDisableOptions.EnableNewItems.ManageItem(item);

            SpriteHelpers.AddSpriteToAmmonomicon(item.sprite.Collection, "hallowed:Sprites\\BindingOfIsaac\\Items\\ShoopDaWhoop_Icon");
        }

        public static HallowedItemShoopDaWhoop CreateNewPrefab(string name)
        {
            PlayerItem baseItem = (PlayerItem)Game.Items.Get("portable_turret");
            // The copy keeps the turret object's other components, and its own component carries
            // the turret's field values, so the settings below overwrite inherited values rather
            // than start from defaults.
            HallowedItemShoopDaWhoop item = ItemsHelpers.DuplicateItemFromBaseItem<HallowedItemShoopDaWhoop, PlayerItem>(baseItem, name);

            ETGMod.Databases.Items.SetupItem(item, name);

            // The time cooldown is zeroed, leaving the damage cooldown as the only non-zero one,
            // and consumable off keeps the item after use.
            item.damageCooldown = 500f;
            item.timeCooldown = 0f;
            item.consumable = false;
            item.quality = PickupObject.ItemQuality.B;

            CyreRexMain.Instance.ResourceLoader.SetSprite(item.gameObject.GetComponent<tk2dBaseSprite>(), "hallowed:Sprites\\BindingOfIsaac\\Items\\ShoopDaWhoop_Icon");

            // Keeps the prefab object from being destroyed when a new scene loads.
            UnityEngine.Object.DontDestroyOnLoad(item.gameObject);

            return item;
        }

        /// <summary>
        /// Fires the laser gun's projectile from the user's centre along the current gun angle,
        /// owned by the user.
        /// </summary>
        protected override void DoEffect(PlayerController user)
        {
            Console.WriteLine("HallowedItemShoopDaWhoop: Doing effect of item: " + this.name);
            base.DoEffect(user);

            Gun laser = (Gun)Game.Items.Get("laser_rifle");
            // With no gun held the angle is 0, so the projectile is spawned pointing along the
            // positive x axis.
            float angle = user.CurrentGun != null ? user.CurrentGun.CurrentAngle : 0f;
            GameObject obj = SpawnManager.SpawnProjectile(laser.DefaultModule.projectiles[0].gameObject, user.CenterPosition, Quaternion.Euler(0f, 0f, angle), true);
            Projectile projectile = obj.GetComponent<Projectile>();
            projectile.Owner = user;
            projectile.Shooter = user.specRigidbody;
        }
    }
}
