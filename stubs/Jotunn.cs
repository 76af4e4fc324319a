// Stand-in for Jotunn, the modding library: a small working replacement written from this project's
// calls. It clones prefabs, keeps its own prefab cache, and registers custom items, recipes,
// cooking conversions and pieces into the stand-in game when ObjectDB wakes, then fires its events.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount, AmountPerLevel;
        public bool Recover;
    }

    public class ItemConfig
    {
        public string Name, Description;
        public bool Enabled = true;
        public int StackSize;
        public Sprite Icon;
    }

    public class RecipeConfig
    {
        public string Name, Item, CraftingStation;
        public int MinStationLevel, Amount = 1;
        public readonly List<RequirementConfig> Requirements = new List<RequirementConfig>();
        public void AddRequirement(string item, int amount, int amountPerLevel = 0) =>
            Requirements.Add(new RequirementConfig { Item = item, Amount = amount, AmountPerLevel = amountPerLevel });
    }

    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category, CraftingStation;
        public Sprite Icon;
        public readonly List<RequirementConfig> Requirements = new List<RequirementConfig>();
        public void AddRequirement(string item, int amount, bool recover) =>
            Requirements.Add(new RequirementConfig { Item = item, Amount = amount, Recover = recover });
    }

    public class CookingConversionConfig
    {
        public string FromItem, ToItem, Station;
        public float CookTime = 10f;
    }
}

namespace Jotunn.Entities
{
    /// <summary>Clones the base prefab (null when it is not found) and applies the config.</summary>
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop drop = ItemPrefab != null ? ItemPrefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            if (config.Name != null) shared.m_name = config.Name;
            if (config.Description != null) shared.m_description = config.Description;
            if (config.StackSize > 0) shared.m_maxStackSize = config.StackSize;
            if (config.Icon != null) shared.m_icons = new[] { config.Icon };
        }
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        internal readonly PieceConfig Config;
        public CustomPiece(string name, string basePrefabName, PieceConfig config)
        {
            Config = config;
            PiecePrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            Piece piece = PiecePrefab != null ? PiecePrefab.GetComponent<Piece>() : null;
            if (piece == null) return;
            if (config.Name != null) piece.m_name = config.Name;
            if (config.Description != null) piece.m_description = config.Description;
            if (config.Icon != null) piece.m_icon = config.Icon;
        }
    }

    public class CustomRecipe
    {
        internal readonly RecipeConfig Config;
        public CustomRecipe(RecipeConfig config) { Config = config; }
    }

    public class CustomItemConversion
    {
        internal readonly CookingConversionConfig Config;
        public CustomItemConversion(CookingConversionConfig config) { Config = config; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        internal static readonly BepInEx.Logging.ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Jotunn");
        public static PrefabManager Instance { get; private set; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private GameObject container;

        /// <summary>Jotunn's own prefabs first, then the game's; null before the game has any.</summary>
        public GameObject GetPrefab(string name)
        {
            // With no ZNetScene this returns null. Jotunn also falls back to its cache of loaded
            // prefabs, so it finds game prefabs earlier.
            if (prefabs.TryGetValue(name, out GameObject own) && own != null) return own;
            return ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        }

        internal GameObject CreateClonedPrefab(string name, string basePrefabName)
        {
            GameObject source = GetPrefab(basePrefabName);
            if (source == null) return null;
            if (container == null)
            {
                container = new GameObject("_JotunnPrefabs");
                container.SetActive(false);
            }
            GameObject clone = Object.Instantiate(source, container.transform);
            clone.name = name;
            return clone;
        }

        internal void AddPrefab(GameObject prefab) => prefabs[prefab.name] = prefab;

        internal static void VanillaPrefabsAvailable() => SafeInvoke(OnVanillaPrefabsAvailable, "OnVanillaPrefabsAvailable");

        internal static void SafeInvoke(Action handlers, string eventName)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
                try { handler(); }
                catch (Exception e) { Log.LogWarning("Exception in event " + eventName + ": " + e); }
        }

        internal static void Reset()
        {
            Instance = new PrefabManager();
            OnVanillaPrefabsAvailable = null;
            ItemManager.Reset();
            PieceManager.Reset();
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; private set; } = new ItemManager();
        public static event Action OnVanillaItemsAvailable;
        /// <summary>
        /// This is never raised in this stub, only cleared in Reset. Jotunn raises it when its
        /// items are registered into the main-menu ObjectDB.
        /// </summary>
        public static event Action OnItemsRegisteredFejd;
        public static event Action OnItemsRegistered;
        private readonly List<CustomItem> items = new List<CustomItem>();
        private readonly List<CustomRecipe> recipes = new List<CustomRecipe>();
        private readonly List<CustomItemConversion> conversions = new List<CustomItemConversion>();

        /// <summary>False for a name already taken. Once ObjectDB is awake, registers at once.</summary>
        public bool AddItem(CustomItem item)
        {
            if (item.ItemPrefab == null || PrefabManager.Instance.GetPrefab(item.ItemPrefab.name) != null) return false;
            items.Add(item);
            PrefabManager.Instance.AddPrefab(item.ItemPrefab);
            if (ObjectDB.instance != null) Register(item);
            return true;
        }

        public bool AddRecipe(CustomRecipe recipe)
        {
            recipes.Add(recipe);
            if (ObjectDB.instance != null) Register(recipe);
            return true;
        }

        public bool AddItemConversion(CustomItemConversion conversion)
        {
            conversions.Add(conversion);
            if (ObjectDB.instance != null) Register(conversion);
            return true;
        }

        /// <summary>Called by the game's ObjectDB.Awake.</summary>
        internal static void ObjectDBAwake()
        {
            PrefabManager.SafeInvoke(OnVanillaItemsAvailable, "OnVanillaItemsAvailable");
            foreach (CustomItem item in Instance.items) Instance.Register(item);
            foreach (CustomRecipe recipe in Instance.recipes) Instance.Register(recipe);
            foreach (CustomItemConversion conversion in Instance.conversions) Instance.Register(conversion);
            PieceManager.Instance.RegisterAll();
            PrefabManager.SafeInvoke(OnItemsRegistered, "OnItemsRegistered");
            PieceManager.PiecesRegistered();
        }

        private void Register(CustomItem item)
        {
            if (!ObjectDB.instance.m_items.Contains(item.ItemPrefab)) ObjectDB.instance.m_items.Add(item.ItemPrefab);
            ZNetScene.instance.AddPrefab(item.ItemPrefab);
        }

        private void Register(CustomRecipe custom)
        {
            RecipeConfig c = custom.Config;
            GameObject station = c.CraftingStation != null ? PrefabManager.Instance.GetPrefab(c.CraftingStation) : null;
            ObjectDB.instance.m_recipes.Add(new Recipe
            {
                name = c.Name,
                m_item = Item(c.Item),
                m_amount = c.Amount,
                m_minStationLevel = c.MinStationLevel,
                m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null,
                m_resources = Requirements(c.Requirements),
            });
        }

        private void Register(CustomItemConversion custom)
        {
            CookingConversionConfig c = custom.Config;
            GameObject prefab = PrefabManager.Instance.GetPrefab(c.Station);
            CookingStation station = prefab != null ? prefab.GetComponent<CookingStation>() : null;
            ItemDrop from = Item(c.FromItem), to = Item(c.ToItem);
            if (station == null || from == null || to == null)
            {
                PrefabManager.Log.LogWarning("Conversion " + c.FromItem + " -> " + c.ToItem + " on " + c.Station + ": station or item not found");
                return;
            }
            if (!station.m_conversion.Exists(x => x.m_from != null && x.m_from.name == from.name))
                station.m_conversion.Add(new CookingStation.ItemConversion { m_from = from, m_to = to, m_cookTime = c.CookTime });
        }

        internal static ItemDrop Item(string name)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }

        /// <summary>An unknown item name is left out with a warning.</summary>
        internal static Piece.Requirement[] Requirements(List<RequirementConfig> configs)
        {
            var list = new List<Piece.Requirement>();
            foreach (RequirementConfig c in configs)
            {
                ItemDrop item = Item(c.Item);
                if (item == null) PrefabManager.Log.LogWarning("Requirement " + c.Item + " not found; left out");
                else list.Add(new Piece.Requirement { m_resItem = item, m_amount = c.Amount, m_amountPerLevel = c.AmountPerLevel, m_recover = c.Recover });
            }
            return list.ToArray();
        }

        internal static void Reset()
        {
            Instance = new ItemManager();
            OnVanillaItemsAvailable = OnItemsRegisteredFejd = OnItemsRegistered = null;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; private set; } = new PieceManager();
        public static event Action OnPiecesRegistered;
        private readonly List<CustomPiece> pieces = new List<CustomPiece>();

        public bool AddPiece(CustomPiece piece)
        {
            if (piece.PiecePrefab == null || PrefabManager.Instance.GetPrefab(piece.PiecePrefab.name) != null) return false;
            pieces.Add(piece);
            PrefabManager.Instance.AddPrefab(piece.PiecePrefab);
            if (ObjectDB.instance != null) Register(piece);
            return true;
        }

        internal void RegisterAll()
        {
            foreach (CustomPiece piece in pieces) Register(piece);
        }

        /// <summary>"Hammer" is the game's _HammerPieceTable.</summary>
        private void Register(CustomPiece custom)
        {
            PieceConfig c = custom.Config;
            GameObject tablePrefab = PrefabManager.Instance.GetPrefab(c.PieceTable == "Hammer" ? "_HammerPieceTable" : c.PieceTable);
            PieceTable table = tablePrefab != null ? tablePrefab.GetComponent<PieceTable>() : null;
            Piece piece = custom.PiecePrefab.GetComponent<Piece>();
            if (table == null || piece == null)
            {
                PrefabManager.Log.LogWarning("Piece " + custom.PiecePrefab.name + ": table " + c.PieceTable + " or Piece not found");
                return;
            }
            // A category name missing from this enum keeps the piece's current category. Jotunn
            // instead creates a custom build category for an unknown name.
            if (Enum.TryParse(c.Category, out Piece.PieceCategory category)) piece.m_category = category;
            GameObject station = c.CraftingStation != null ? PrefabManager.Instance.GetPrefab(c.CraftingStation) : null;
            if (station != null) piece.m_craftingStation = station.GetComponent<CraftingStation>();
            piece.m_resources = ItemManager.Requirements(c.Requirements);
            if (!table.m_pieces.Contains(custom.PiecePrefab)) table.m_pieces.Add(custom.PiecePrefab);
            ZNetScene.instance.AddPrefab(custom.PiecePrefab);
        }

        internal static void PiecesRegistered() => PrefabManager.SafeInvoke(OnPiecesRegistered, "OnPiecesRegistered");

        internal static void Reset()
        {
            Instance = new PieceManager();
            OnPiecesRegistered = null;
        }
    }
}
