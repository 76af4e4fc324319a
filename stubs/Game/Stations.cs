// Stand-in for the game's interactive stations (Switch, CookingStation, Smelter, SmokeSpawner,
// Fireplace, EffectList, Windmill): the rules a player meets, kept in each object's ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>The host uses it as a player would: with or without an item, and reads its hover.</summary>
public class Switch : MonoBehaviour
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string TooltipCallback();
    public Callback m_onUse;
    public TooltipCallback m_onHover;
    public string m_name = "";
    public float m_holdRepeatInterval = -1f;
    private float lastUse = float.MinValue;

    /// <summary>A held key repeats only with a positive interval.</summary>
    public bool Interact(Humanoid user, bool hold)
    {
        if (hold && (m_holdRepeatInterval <= 0f || Time.time - lastUse < m_holdRepeatInterval)) return false;
        lastUse = Time.time;
        return m_onUse != null && m_onUse(this, user, null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
    public string GetHoverText() => m_onHover != null ? m_onHover() : m_name;
}

/// <summary>
/// This is empty in this stub, unlike the game's EffectList, which holds effect prefabs and spawns
/// them, so no station here plays any effect.
/// </summary>
public class EffectList
{
}

/// <summary>
/// This is empty in this stub. The game's Fireplace burns its own fuel and turns its fire objects
/// on and off.
/// </summary>
public class Fireplace : MonoBehaviour
{
}

/// <summary>
/// This is empty in this stub. The game's Windmill turns in the wind and powers a smelter.
/// </summary>
public class Windmill : MonoBehaviour
{
}

/// <summary>While enabled, spawns its smoke prefab every m_interval seconds.</summary>
public class SmokeSpawner : MonoBehaviour
{
    public GameObject m_smokePrefab;
    public float m_interval = 0.5f, m_testRadius = 0.5f, m_spawnRadius;
    public bool m_stopFireOnStart;
    private float timer;

    /// <summary>
    /// Neither m_testRadius nor m_spawnRadius is read, and smoke always appears exactly at this
    /// position. The game's spawner checks whether its space is blocked and scatters its smoke.
    /// </summary>
    private void Update()
    {
        timer += Time.deltaTime;
        if (timer < m_interval || m_smokePrefab == null) return;
        timer = 0f;
        Object.Instantiate(m_smokePrefab).transform.position = transform.position;
    }
}

/// <summary>
/// Slots hold an item name ("slot0") and a status ("slotstatus0": 0 cooking, 1 done). Fuel burns
/// m_secPerFuel seconds a unit while there is fuel, and food cooks only while it burns.
/// </summary>
public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from, m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "";
    public Switch m_addFoodSwitch, m_addFuelSwitch;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform[] m_slots = new Transform[0];
    public Transform m_spawnPoint;
    public float m_spawnForce = 5f;
    public bool m_useFuel, m_requireFire;
    public int m_maxFuel = 4, m_secPerFuel = 5000;
    public ItemDrop m_fuelItem;
    public GameObject m_haveFireObject, m_haveFuelObject;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_addFoodSwitch.m_onUse = OnAddFood;
        m_addFuelSwitch.m_onUse = OnAddFuel;
    }

    private float GetFuel() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    private ItemConversion Conversion(string from) => m_conversion.Find(c => c.m_from != null && c.m_from.name == from);

    private bool OnAddFuel(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        item = item ?? user.GetInventory().GetItem(m_fuelItem.name);
        if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != m_fuelItem.name || GetFuel() > m_maxFuel - 1) return false;
        user.GetInventory().RemoveOneItem(item);
        m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f);
        return true;
    }

    /// <summary>With an item: into the first free slot. Without: takes out the first done item.</summary>
    private bool OnAddFood(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        ZDO zdo = m_nview.GetZDO();
        for (int i = 0; i < m_slots.Length; i++)
        {
            string slot = zdo.GetString("slot" + i, "");
            if (item == null && slot != "" && zdo.GetInt("slotstatus" + i, 0) == 1)
            {
                Object.Instantiate(ZNetScene.instance.GetPrefab(slot)).transform.position = m_spawnPoint.position;
                zdo.Set("slot" + i, "");
                zdo.Set("slotstatus" + i, 0);
                return true;
            }
            if (item == null || slot != "" || item.m_dropPrefab == null) continue;
            ItemConversion conversion = Conversion(item.m_dropPrefab.name);
            if (conversion == null) return false;
            zdo.Set("slot" + i, conversion.m_from.name);
            zdo.Set("slotstatus" + i, 0);
            zdo.Set("slottime" + i, 0f);
            user.GetInventory().RemoveOneItem(item);
            return true;
        }
        return false;
    }

    /// <summary>
    /// m_requireFire is never read and done food never burns. The game's CookingStation needs a
    /// fire when m_requireFire is set and turns food left too long into its overcooked item.
    /// </summary>
    private void Update()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        float fuel = GetFuel();
        bool burning = !m_useFuel || fuel > 0f;
        if (m_useFuel && fuel > 0f) zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
        if (m_haveFuelObject != null) m_haveFuelObject.SetActive(fuel > 0f);
        if (m_haveFireObject != null) m_haveFireObject.SetActive(burning);
        if (!burning) return;
        for (int i = 0; i < m_slots.Length; i++)
        {
            ItemConversion conversion = Conversion(zdo.GetString("slot" + i, ""));
            if (conversion == null || zdo.GetInt("slotstatus" + i, 0) != 0) continue;
            float time = zdo.GetFloat("slottime" + i, 0f) + Time.deltaTime;
            zdo.Set("slottime" + i, time);
            if (time < conversion.m_cookTime) continue;
            zdo.Set("slot" + i, conversion.m_to.name);
            zdo.Set("slotstatus" + i, 1);
        }
    }
}

/// <summary>
/// Queued ore ("item0"..) turns into one waiting product each m_secPerProduct while there is
/// m_fuelPerProduct fuel; RPC_EmptyProcessed spawns what waits at m_outputPoint.
/// </summary>
public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from, m_to;
    }

    public string m_name = "";
    public Switch m_addOreSwitch, m_addWoodSwitch, m_emptyOreSwitch;
    public Transform m_outputPoint;
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10, m_maxFuel = 20, m_fuelPerProduct = 2;
    public float m_secPerProduct = 30f, m_addOreAnimationDuration;
    public bool m_spawnStack, m_requiresRoof = true;
    public Windmill m_windmill;
    public SmokeSpawner m_smokeSpawner;
    public EffectList m_oreAddedEffects = new EffectList(), m_fuelAddedEffects = new EffectList(), m_produceEffects = new EffectList();
    public GameObject m_enabledObject, m_disabledObject, m_haveFuelObject, m_haveOreObject, m_noOreObject;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<string>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register("RPC_EmptyProcessed", RPC_EmptyProcessed);
        m_addOreSwitch.m_onUse = OnAddOre;
        m_addWoodSwitch.m_onUse = OnAddFuel;
        if (m_emptyOreSwitch != null) m_emptyOreSwitch.m_onUse = (caller, user, item) => { m_nview.InvokeRPC("RPC_EmptyProcessed"); return true; };
    }

    private ZDO Zdo => m_nview.GetZDO();
    private ItemConversion Conversion(string from) => m_conversion.Find(c => c.m_from != null && c.m_from.name == from);

    /// <summary>Without a held item, the first carried item that has a conversion goes in.</summary>
    private bool OnAddOre(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        item = item ?? user.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && Conversion(i.m_dropPrefab.name) != null);
        if (item == null || item.m_dropPrefab == null || Conversion(item.m_dropPrefab.name) == null || Zdo.GetInt(ZDOVars.s_queued, 0) >= m_maxOre) return false;
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name);
        return true;
    }

    private bool OnAddFuel(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        item = item ?? user.GetInventory().GetItem(m_fuelItem.name);
        if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != m_fuelItem.name || Zdo.GetFloat(ZDOVars.s_fuel, 0f) > m_maxFuel - 1) return false;
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    private void RPC_AddOre(long sender, string name)
    {
        int queued = Zdo.GetInt(ZDOVars.s_queued, 0);
        if (Conversion(name) == null || queued >= m_maxOre) return;
        Zdo.Set("item" + queued, name);
        Zdo.Set(ZDOVars.s_queued, queued + 1);
    }

    private void RPC_AddFuel(long sender) => Zdo.Set(ZDOVars.s_fuel, Mathf.Min(m_maxFuel, Zdo.GetFloat(ZDOVars.s_fuel, 0f) + 1f));

    private void RPC_EmptyProcessed(long sender)
    {
        int amount = Zdo.GetInt(ZDOVars.s_spawnAmount, 0);
        GameObject prefab = ZNetScene.instance.GetPrefab(Zdo.GetString(ZDOVars.s_spawnOre, ""));
        Zdo.Set(ZDOVars.s_spawnAmount, 0);
        if (amount <= 0 || prefab == null) return;
        for (int spawned = 0; spawned < amount; spawned += m_spawnStack ? amount : 1)
        {
            GameObject go = Object.Instantiate(prefab);
            go.transform.position = m_outputPoint.position;
            go.GetComponent<ItemDrop>().m_itemData.m_stack = m_spawnStack ? amount : 1;
        }
    }

    /// <summary>
    /// This ignores m_requiresRoof, m_windmill and m_smokeSpawner and never toggles m_enabledObject
    /// or m_disabledObject. The game's Smelter needs a roof when m_requiresRoof is set, takes power
    /// from its windmill and stops when its smoke is blocked.
    /// </summary>
    private void Update()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        int queued = Zdo.GetInt(ZDOVars.s_queued, 0);
        float fuel = Zdo.GetFloat(ZDOVars.s_fuel, 0f);
        if (m_haveFuelObject != null) m_haveFuelObject.SetActive(fuel > 0f);
        if (m_haveOreObject != null) m_haveOreObject.SetActive(queued > 0);
        if (m_noOreObject != null) m_noOreObject.SetActive(queued == 0);
        if (queued == 0 || fuel < m_fuelPerProduct) return;
        float time = Zdo.GetFloat(ZDOVars.s_accTime, 0f) + Time.deltaTime;
        Zdo.Set(ZDOVars.s_accTime, time < m_secPerProduct ? time : 0f);
        if (time < m_secPerProduct) return;
        ItemConversion conversion = Conversion(Zdo.GetString("item0", ""));
        for (int i = 1; i < queued; i++) Zdo.Set("item" + (i - 1), Zdo.GetString("item" + i, ""));
        Zdo.Set("item" + (queued - 1), "");
        Zdo.Set(ZDOVars.s_queued, queued - 1);
        Zdo.Set(ZDOVars.s_fuel, fuel - m_fuelPerProduct);
        if (conversion == null) return;
        // A different product first spawns what already waits.
        if (Zdo.GetInt(ZDOVars.s_spawnAmount, 0) > 0 && Zdo.GetString(ZDOVars.s_spawnOre, "") != conversion.m_to.name) RPC_EmptyProcessed(0L);
        Zdo.Set(ZDOVars.s_spawnOre, conversion.m_to.name);
        Zdo.Set(ZDOVars.s_spawnAmount, Zdo.GetInt(ZDOVars.s_spawnAmount, 0) + 1);
    }
}
