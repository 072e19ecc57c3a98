// Stand-in for the host game's shops: the shop (BaseShopController) with its item slots (ShopItemController),
// and the shop controller kinds the mod checks (ShopController, MetaShopController).
using System;
using System.Collections.Generic;
using Dungeonator;
using UnityEngine;

public class BaseShopController : DungeonPlaceableBehaviour
{
    public enum AdditionalShopType { NONE, GOOP, BLANK, KEY, CURSE, TRUCK, BLACKSMITH, RESRAT_SHORTCUT }

    public AdditionalShopType baseShopType;
    public GameObject shopItemShadowPrefab;
    [NonSerialized] private List<ShopItemController> m_itemControllers = new List<ShopItemController>();
    [NonSerialized] private List<GameObject> m_shopItems = new List<GameObject>();

    void Awake() { StaticReferenceManager.AllShops.Add(this); }
    protected override void OnDestroy() { StaticReferenceManager.AllShops.Remove(this); }

    /// <summary>The floor's shop in the room: a gun and two items from the loot tables, each on its own slot.</summary>
    public static BaseShopController Create(RoomHandler room, RewardManager rewards)
    {
        GameObject go = new GameObject("Shop");
        go.transform.position = room.Center.ToVector2();
        go.AddComponent<tk2dSprite>();
        BaseShopController shop = go.AddComponent<BaseShopController>();
        var picked = new List<GameObject>();
        foreach (GenericLootTable table in new[] { rewards.GunsLootTable, rewards.ItemsLootTable, rewards.ItemsLootTable })
        {
            GameObject pick = table.SelectByWeightWithoutDuplicates(picked);
            if (!pick) continue;
            picked.Add(pick);
            GameObject slot = new GameObject("ShopSlot" + shop.m_itemControllers.Count);
            slot.transform.parent = go.transform;
            slot.transform.position = room.Center.ToVector2() + new Vector2(2f * shop.m_itemControllers.Count - 2f, 1f);
            ShopItemController sic = slot.AddComponent<ShopItemController>();
            sic.Initialize(pick.GetComponent<PickupObject>(), shop);
            shop.m_itemControllers.Add(sic);
            shop.m_shopItems.Add(pick);
        }
        return shop;
    }
}

public class ShopController : BraveBehaviour
{
    public float ItemHeightOffGroundModifier;
    public GameObject shopItemShadowPrefab;
}

public class MetaShopController : ShopController { }

public class ShopItemController : BraveBehaviour
{
    public PickupObject item;
    public int CurrentPrice;
    public int? OverridePrice;
    public bool SetsFlagOnSteal;
    public GungeonFlags FlagToSetOnSteal;
    public bool IsResourcefulRatKey;
    public bool UseOmnidirectionalItemFacing;
    [NonSerialized] private BaseShopController m_baseParentShop;
    [NonSerialized] private ShopController m_parentShop;
    [NonSerialized] private GameObject m_shadowObject;

    public void Initialize(PickupObject i, BaseShopController parent)
    {
        m_baseParentShop = parent;
        item = i;
        tk2dSprite s = gameObject.GetOrAddComponent<tk2dSprite>();
        if (i.sprite && i.sprite.Collection) s.SetSprite(i.sprite.Collection, i.sprite.spriteId);
    }

    /// <summary>Marks the slot sold out and refreshes the cached price shown (nothing is shown in the stand-in).</summary>
    public void ForceOutOfStock() { }
    public void RegenerateCache() { }
}
