// The host's part: loads the three plugins into the stand-in game the way BepInEx would, starts the
// game, then plays as a player: bakes a pie in a Cob Oven and grinds Barley in a Quern.
using System;
using System.Linq;
using Jotunn.Managers;
using RalreRia.SybeVia.CobOvenS1;
using RalreRia.SybeVia.Pies;
using RalreRia.SybeVia.QuernCrank;
using UnityEngine;
using Object = UnityEngine.Object;

internal static class Program
{
    private static void Main()
    {
        // Items, recipes, conversions and pieces handed to Jotunn before ObjectDB exists are only
        // queued in its managers, and they register when ObjectDB wakes below.
        GameObject manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<PieItemsPlugin>();
        manager.AddComponent<CobOvenPlugin>();
        manager.AddComponent<QuernCrankPlugin>();
        Engine.Run(1f);

        // ZNetScene must come before ObjectDB, because ObjectDB.Awake copies its item prefabs from
        // ZNetScene.instance and Jotunn's registration adds prefabs to it.
        new GameObject("_NetScene").AddComponent<ZNetScene>();
        Engine.Run(1f);
        new GameObject("_GameMain").AddComponent<ObjectDB>();
        Engine.Run(1f);

        Player player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = player;
        new GameObject("_Hud").AddComponent<MessageHud>();
        Inventory inventory = player.GetInventory();
        // Each prefab is found through Jotunn, its own clones first and then the game's. An
        // unknown name throws, since a null prefab has no ItemDrop.
        inventory.AddItem(PrefabManager.Instance.GetPrefab("Wood"), 3);
        inventory.AddItem(PrefabManager.Instance.GetPrefab("UncookedVenisonPie"), 1);
        inventory.AddItem(PrefabManager.Instance.GetPrefab("Barley"), 5);
        Engine.Run(4f);

        PieceTable hammer = PrefabManager.Instance.GetPrefab("_HammerPieceTable").GetComponent<PieceTable>();
        Console.WriteLine("RESULT Hammer table: " + string.Join(", ", hammer.m_pieces.Select(p => p.name)));
        // Passing true to GetComponentsInChildren includes the root and inactive children, so an
        // item counts when any object in its hierarchy has the SybeVia_R34_ prefix.
        Console.WriteLine("RESULT Pie items in ObjectDB: " + ObjectDB.instance.m_items.Count(i => i.GetComponentsInChildren<Transform>(true).Any(t => t.name.StartsWith("SybeVia_R34_"))));
        // A recipe whose station name was not found is registered with no station, so the null
        // check is needed.
        Console.WriteLine("RESULT Cauldron recipes: " + ObjectDB.instance.m_recipes.Count(r => r.m_craftingStation != null && r.m_craftingStation.name == "piece_cauldron"));

        GameObject oven = Object.Instantiate(PrefabManager.Instance.GetPrefab("Piece_CobOven"));
        oven.transform.position = new Vector3(4f, 0f, 0f);
        Engine.Run(1f);
        CookingStation station = oven.GetComponent<CookingStation>();
        ZDO ovenState = oven.GetComponent<ZNetView>().GetZDO();
        Console.WriteLine("RESULT Oven flames before fuel: " + Flames(oven));
        // With hold false the repeat interval is skipped. Because no item is passed, the station
        // takes its own fuel item from the inventory, one unit per call.
        station.m_addFuelSwitch.Interact(player, false);
        Engine.Run(1f);
        Console.WriteLine("RESULT Oven fuel " + ovenState.GetFloat(ZDOVars.s_fuel).ToString("0.00") + ", flames: " + Flames(oven));
        // The pie goes into the first empty slot only if the oven has a conversion for its prefab
        // name. One is then taken off the stack.
        station.m_addFoodSwitch.UseItem(player, inventory.GetItem("UncookedVenisonPie"));
        Engine.Run(1f);
        Console.WriteLine("RESULT Oven slot0=" + ovenState.GetString("slot0") + " status=" + ovenState.GetInt("slotstatus0") + ", shown: " + Shown(oven));
        // Cooking time only builds up in Update while the oven burns. Once slottime reaches the
        // cook time, the slot holds the product and its status becomes 1.
        Engine.Run(55f);
        Console.WriteLine("RESULT Oven slot0=" + ovenState.GetString("slot0") + " status=" + ovenState.GetInt("slotstatus0") + ", shown: " + Shown(oven));
        station.m_addFoodSwitch.Interact(player, false);
        Console.WriteLine("RESULT Taken out of the oven: " + Collect(player, "VenisonPie") + ", slot0 now '" + ovenState.GetString("slot0") + "'");

        GameObject quern = Object.Instantiate(PrefabManager.Instance.GetPrefab("Piece_Quern"));
        quern.transform.position = new Vector3(-4f, 0f, 0f);
        Engine.Run(1f);
        Smelter mill = quern.GetComponent<Smelter>();
        // With no item, each call queues one of the first carried items that has a conversion, up
        // to m_maxOre. A stack that reaches zero leaves the inventory.
        for (int i = 0; i < 5; i++) mill.m_addOreSwitch.Interact(player, false);
        Console.WriteLine("RESULT Quern crank: " + mill.m_addWoodSwitch.GetHoverText().Split('\n')[0]);
        for (int i = 0; i < 5; i++) mill.m_addWoodSwitch.Interact(player, false);
        Console.WriteLine("RESULT Quern crank after 5 turns: " + mill.m_addWoodSwitch.GetHoverText().Split('\n')[0] + ", queued " + quern.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_queued));
        // Update makes one product per m_secPerProduct while fuel covers m_fuelPerProduct and
        // counts it in s_spawnAmount. It only spawns waiting products itself when the next product
        // differs.
        Engine.Run(160f);
        Console.WriteLine("RESULT Flour collected: " + Collect(player, "BarleyFlour") + ", ramp: " + mill.m_emptyOreSwitch.GetHoverText());
        Console.WriteLine("RESULT Inventory: " + string.Join(", ", inventory.GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack)));
    }

    private static string Flames(GameObject oven)
    {
        // Transform.Find only searches direct children. A missing light makes GetComponent throw.
        Transform fx = oven.transform.Find("S11_HalfScale_CampfireContinuousFlames");
        Light light = oven.transform.Find("S11_WarmHearthLight").GetComponent<Light>();
        return (fx != null && fx.gameObject.activeSelf ? "ON" : "OFF") + " (light " + light.intensity.ToString("0.00") + ")";
    }

    private static string Shown(GameObject oven)
    {
        Transform anchor = oven.transform.Find("S11_TrueSizePieDisplay_IndependentOfVanillaAttach");
        return anchor.childCount > 0 ? anchor.GetChild(0).name : "nothing";
    }

    /// <summary>Picks up the item that came out into the world, as a player would.</summary>
    private static string Collect(Player player, string prefabName)
    {
        // FindObjectsOfTypeAll also returns prefab templates. The activeInHierarchy check skips
        // those under inactive roots.
        ItemDrop drop = Resources.FindObjectsOfTypeAll<ItemDrop>().FirstOrDefault(d => d.gameObject.activeInHierarchy && d.name == prefabName + "(Clone)");
        if (drop == null) return "nothing";
        string taken = prefabName + " x" + drop.m_itemData.m_stack;
        player.Pickup(drop.gameObject);
        return taken;
    }
}
