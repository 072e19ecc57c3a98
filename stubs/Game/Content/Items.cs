// Stand-in for the host game's built-in item content: a small table of guns, passives and actives under the
// names and ids the mod uses, registered in the item database, and the characters' starting items.
using System;
using System.Collections.Generic;
using UnityEngine;
using Q = PickupObject.ItemQuality;

public static class BuiltInItems
{
    // id, name, display name, component type, quality
    static readonly (int id, string name, string display, Type type, Q quality)[] Table =
    {
        (10, "starter_pistol", "Starter Pistol", typeof(Gun), Q.D),
        (11, "pea_shooter", "Pea Shooter", typeof(Gun), Q.D),
        (12, "marine_rifle", "Marine Rifle", typeof(Gun), Q.C),
        (13, "crossbow", "Crossbow", typeof(Gun), Q.B),
        (14, "railgun", "Railgun", typeof(Gun), Q.A),
        (15, "black_hole_gun", "Black Hole Gun", typeof(Gun), Q.S),
        (16, "laser_rifle", "Laser Rifle", typeof(Gun), Q.B),
        (20, "gshbd", "Gshbd", typeof(Gun), Q.B),
        (21, "unfinished_gun", "Unfinished Gun", typeof(Gun), Q.EXCLUDED),
        (577, "turbo_gun", "Turbo Gun", typeof(Gun), Q.C),
        (599, "bubble_blaster", "Bubble Blaster", typeof(Gun), Q.C),
        (30, "lucky_charm", "Lucky Charm", typeof(PassiveItem), Q.D),
        (31, "armor_plate", "Armor Plate", typeof(PassiveItem), Q.D),
        (32, "scope", "Scope", typeof(PassiveItem), Q.C),
        (33, "fat_bullets", "Fat Bullets", typeof(PassiveItem), Q.B),
        (34, "sharp_rounds", "Sharp Rounds", typeof(PassiveItem), Q.A),
        (35, "golden_heart", "Golden Heart", typeof(PassiveItem), Q.S),
        (36, "cursed_bullets", "Cursed Bullets", typeof(PassiveItem), Q.B),
        (40, "cathedral_crest", "Cathedral Crest", typeof(CathedralCrestItem), Q.A),
        (41, "rat_key", "Rat Key", typeof(SpecialKeyItem), Q.B),
        (42, "master_round", "Master Round", typeof(BasicStatPickup), Q.C),
        (43, "floor_map", "Floor Map", typeof(GungeonMapItem), Q.C),
        (44, "superhot_watch", "Superhot Watch", typeof(SuperhotItem), Q.B),
        (45, "chance_bullets", "Chance Bullets", typeof(ProjectileRandomizerItem), Q.A),
        (127, "junk", "Junk", typeof(PassiveItem), Q.SPECIAL),
        (664, "baby_good_mimic", "Baby Good Mimic", typeof(PassiveItem), Q.B),
        (72, "heart_pickup", "Heart", typeof(PickupObject), Q.COMMON),
        (50, "sense_of_direction", "Sense of Direction", typeof(PlayerItem), Q.D),
        (51, "lockpicks", "Lockpicks", typeof(PlayerItem), Q.SPECIAL),
        (52, "medkit", "Medkit", typeof(PlayerItem), Q.C),
        (53, "bomb", "Bomb", typeof(PlayerItem), Q.B),
        (54, "portable_turret", "Portable Turret", typeof(PlayerItem), Q.A),
        (55, "time_stopper", "Time Stopper", typeof(PlayerItem), Q.S),
        (56, "chest_teleporter", "Chest Teleporter", typeof(ChestTeleporterItem), Q.B),
        (57, "shield_of_the_maiden", "Shield of the Maiden", typeof(ActiveShieldItem), Q.A),
    };

    /// <summary>Makes each item of the table (an object named after it, with its item component, journal entry and
    /// icon) and puts it in the database at the index of its id.</summary>
    public static void Register(PickupObjectDatabase db)
    {
        tk2dSpriteCollectionData icons = new GameObject("ItemIcons").AddComponent<tk2dSpriteCollectionData>();
        icons.spriteDefinitions = new tk2dSpriteDefinition[Table.Length];
        for (int i = 0; i < Table.Length; i++)
        {
            var e = Table[i];
            icons.spriteDefinitions[i] = new tk2dSpriteDefinition { name = e.name };
            GameObject go = new GameObject(e.name);
            go.AddComponent<tk2dSprite>().SetSprite(icons, i);
            go.AddComponent<EncounterTrackable>();
            PickupObject item = (PickupObject)go.AddComponent(e.type);
            item.PickupObjectId = e.id;
            item.itemName = e.display;
            item.quality = e.quality;
            item.purchasePrice = 15 + 10 * Math.Max(0, (int)e.quality);
            if (item is Gun gun)
            {
                GameObject shot = new GameObject(e.name + "_projectile");
                shot.SetActive(false);
                gun.DefaultModule.projectiles.Add(shot.AddComponent<Projectile>());
            }
            while (db.Objects.Count <= e.id) db.Objects.Add(null);
            db.Objects[e.id] = item;
        }
        ((Gun)db.Objects[10]).PreventStartingOwnerFromDropping = true;
        ((PassiveItem)db.Objects[30]).PreventStartingOwnerFromDropping = true;
        db.Objects[51].CanBeDropped = false;
        ((PlayerItem)db.Objects[52]).consumable = true;
        ((PlayerItem)db.Objects[53]).consumable = true;
        ((PassiveItem)db.Objects[36]).passiveStatModifiers = new[] { StatModifier.Create(PlayerStats.StatType.Curse, StatModifier.ModifyMethod.ADDITIVE, 2f) };
        ((SpecialKeyItem)db.Objects[41]).keyType = SpecialKeyItem.SpecialKeyType.RESOURCEFUL_RAT_LAIR;
        ((BasicStatPickup)db.Objects[42]).IsMasteryToken = true;
        db.Objects[577].gameObject.AddComponent<RechargeGunModifier>();
        db.Objects[599].gameObject.AddComponent<MaxNumberAliveModifier>().MaxNumberAlive = 10;
    }

    /// <summary>Every character starts with the starter pistol, the lucky charm and the lockpicks.</summary>
    public static void GiveStartingItems(PlayerController player)
    {
        // Every character gets the same starting gun, passive and active here, unlike the game,
        // where each playable character starts with a loadout of its own.
        player.startingGunIds.Add(10);
        player.startingPassiveItemIds.Add(30);
        player.startingActiveItemIds.Add(51);
        foreach (int id in new[] { 10, 30, 51 }) LootEngine.GiveItemToPlayer(PickupObjectDatabase.GetById(id), player);
    }
}
