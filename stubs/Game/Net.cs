// Stand-in for the game's network scene and synced objects (ZNetScene, ZNetView, ZDO, ZDOVars):
// one local host that owns every object; RPCs run at once on this machine.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<string, GameObject> named = new Dictionary<string, GameObject>();

    /// <summary>Builds the vanilla prefabs under an inactive root, then tells Jotunn.</summary>
    private void Awake()
    {
        instance = this;
        VanillaPrefabs.Build(this);
        Jotunn.Managers.PrefabManager.VanillaPrefabsAvailable();
    }

    public GameObject GetPrefab(string name) => named.TryGetValue(name, out GameObject prefab) && prefab != null ? prefab : null;

    internal void AddPrefab(GameObject prefab)
    {
        if (named.ContainsKey(prefab.name)) return;
        m_prefabs.Add(prefab);
        named[prefab.name] = prefab;
    }
}

/// <summary>Objects in the world get a ZDO when they wake; prefabs never wake, so they have none.</summary>
public class ZNetView : MonoBehaviour
{
    private ZDO zdo;
    private readonly Dictionary<string, Delegate> rpcs = new Dictionary<string, Delegate>();

    private void Awake() { zdo = new ZDO(); }
    private void OnDestroy() { zdo = null; }
    public bool IsValid() => zdo != null;
    public bool IsOwner() => zdo != null;
    public ZDO GetZDO() => zdo;
    public void Register(string name, Action<long> f) => rpcs[name] = f;
    public void Register<T>(string name, Action<long, T> f) => rpcs[name] = f;

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!rpcs.TryGetValue(method, out Delegate f)) return;
        object[] args = new object[parameters.Length + 1];
        args[0] = 0L;
        parameters.CopyTo(args, 1);
        f.DynamicInvoke(args);
    }
}

/// <summary>Values by name or by the hash of a name (ZDOVars).</summary>
public class ZDO
{
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();

    internal static int Hash(string name)
    {
        unchecked
        {
            int h = 5381;
            foreach (char c in name) h = h * 33 + c;
            return h;
        }
    }

    public void Set(int hash, object value) => values[hash] = value;
    public void Set(string name, object value) => values[Hash(name)] = value;
    public int GetInt(int hash, int defaultValue = 0) => values.TryGetValue(hash, out object v) ? Convert.ToInt32(v) : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(Hash(name), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => values.TryGetValue(hash, out object v) ? Convert.ToSingle(v) : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(Hash(name), defaultValue);
    public string GetString(int hash, string defaultValue = "") => values.TryGetValue(hash, out object v) ? Convert.ToString(v) : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(Hash(name), defaultValue);
}

public static class ZDOVars
{
    public static readonly int s_fuel = ZDO.Hash("fuel");
    public static readonly int s_queued = ZDO.Hash("queued");
    public static readonly int s_spawnAmount = ZDO.Hash("SpawnAmount");
    public static readonly int s_spawnOre = ZDO.Hash("SpawnOre");
    public static readonly int s_accTime = ZDO.Hash("accTime");
}
