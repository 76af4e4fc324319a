// Stand-in for the game's item, piece and player types (global namespace, as the game has them):
// plain data holders plus the few calls a player and the plugins make.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "";
            public int m_maxStackSize = 1;
            public Sprite[] m_icons = new Sprite[0];
            public float m_food, m_foodStamina, m_foodEitr, m_foodRegen, m_foodBurnTime;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;
    }

    public ItemData m_itemData = new ItemData();
    public GameObject m_pieceDisabledObj;

    /// <summary>An item in the world points at the prefab it was spawned from.</summary>
    private void Awake()
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name.Replace("(Clone)", "")) : null;
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
    }
}

/// <summary>Stacks are kept per prefab; items are found by their prefab's name.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() => items;

    public ItemDrop.ItemData GetItem(string prefabName) =>
        items.Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefabName);

    /// <summary>
    /// This always returns true and merges any amount into one stack per prefab, with no stack-size
    /// or grid limit. The game's Inventory fills stacks up to m_maxStackSize on a fixed grid and
    /// fails when full.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData same = item.m_dropPrefab != null ? GetItem(item.m_dropPrefab.name) : null;
        if (same != null) same.m_stack += item.m_stack;
        else items.Add(item);
        return true;
    }

    public bool AddItem(GameObject prefab, int amount) => AddItem(new ItemDrop.ItemData
    {
        m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared,
        m_stack = amount,
        m_dropPrefab = prefab,
    });

    public void RemoveItem(ItemDrop.ItemData item) => items.Remove(item);

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!items.Contains(item)) return false;
        if (--item.m_stack <= 0) items.Remove(item);
        return true;
    }
}

public class Humanoid : MonoBehaviour
{
    protected Inventory m_inventory = new Inventory();
    public Inventory GetInventory() => m_inventory;

    /// <summary>Takes an item lying in the world into the inventory.</summary>
    public bool Pickup(GameObject go)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return false;
        m_inventory.AddItem(drop.m_itemData);
        Destroy(go);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    /// <summary>
    /// This only records the instance. The game's MessageHud also shows messages on screen, which
    /// this stub cannot do.
    /// </summary>
    private void Awake() { instance = this; }
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    /// <summary>Takes the scene's item prefabs, then lets Jotunn register (it hooks this wake).</summary>
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            if (prefab.GetComponent<ItemDrop>() != null) m_items.Add(prefab);
        Jotunn.Managers.ItemManager.ObjectDBAwake();
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i != null && i.name == name);
}
