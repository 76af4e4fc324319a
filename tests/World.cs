using System;
using System.IO;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RalreRia.SybeVia.CobOvenS1;
using RalreRia.SybeVia.Pies;
using RalreRia.SybeVia.QuernCrank;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The stand-in world is static (engine, managers, singletons): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A fresh stand-in world with the three plugins loaded as the host loads them.</summary>
internal static class World
{
    public static StringWriter Log;
    public static Player Player;

    /// <param name="others">Items another plugin, loaded first, clones when the game's prefabs
    /// appear: pairs of name and vanilla base, such as "PG_Wheat", "Barley".</param>
    public static void Start(params string[] others)
    {
        Load(true, others);
        StartGame();
    }

    public static void Load(bool pies = true, params string[] others)
    {
        Engine.Reset();
        Log = new StringWriter();
        Console.SetOut(Log);
        PrefabManager.OnVanillaPrefabsAvailable += () =>
        {
            for (int i = 0; i < others.Length; i += 2)
                ItemManager.Instance.AddItem(new CustomItem(others[i], others[i + 1], new ItemConfig { Name = others[i] }));
        };
        GameObject manager = new GameObject("BepInEx_Manager");
        if (pies) manager.AddComponent<PieItemsPlugin>();
        manager.AddComponent<CobOvenPlugin>();
        manager.AddComponent<QuernCrankPlugin>();
        Engine.Run(1f);
    }

    public static void StartGame()
    {
        new GameObject("_NetScene").AddComponent<ZNetScene>();
        new GameObject("_GameMain").AddComponent<ObjectDB>();
        Engine.Run(1f);
        Player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = Player;
        new GameObject("_Hud").AddComponent<MessageHud>();
    }

    public static GameObject Prefab(string name) => PrefabManager.Instance.GetPrefab(name);

    /// <summary>Places the registered piece in the world, as the hammer does, and lets it wake.</summary>
    public static GameObject Build(string piece)
    {
        GameObject go = Object.Instantiate(Prefab(piece));
        Engine.Run(1f);
        return go;
    }

    public static ItemDrop.ItemData Give(string item, int amount)
    {
        Player.GetInventory().AddItem(Prefab(item), amount);
        return Player.GetInventory().GetItem(item);
    }

    public static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();

    public static int Count(string text) => Log.ToString().Split(text).Length - 1;

    public static PieceTable Hammer => Prefab("_HammerPieceTable").GetComponent<PieceTable>();
}
