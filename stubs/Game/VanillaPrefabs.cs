// Stand-in for the game's own prefabs: the vanilla items and pieces this project clones or reads,
// built as plain hierarchies under an inactive root, the way the game keeps its assets.
using UnityEngine;

/// <summary>
/// Registers every listed item first, so that the pieces built after it can fetch their fuel and
/// conversion items from the scene by name. It then builds the oven, the smelter, the fire pit and
/// two crafting stations, and last the Hammer table, which lists five of them.
/// </summary>
internal static class VanillaPrefabs
{
    private static readonly string[] Items =
    {
        "Wood", "Stone", "Flint", "Coal", "Barley", "BarleyFlour", "LoxPie", "LoxPieUncooked", "OnionSoup", "TurnipStew", "Bread",
        "CookedMeat", "Mushroom", "QueensJam", "Honey", "Carrot", "Turnip", "CookedWolfMeat", "Onion", "Cloudberry", "MushroomYellow",
        "MushroomMagecap", "MushroomJotunPuffs", "ChickenEgg", "CookedBugMeat", "CookedChickenMeat", "Vineberry", "CookedDeerMeat",
        "Blueberries", "Raspberry", "FishCooked",
    };

    internal static void Build(ZNetScene scene)
    {
        GameObject rootObject = new GameObject("_VanillaPrefabs");
        rootObject.SetActive(false);
        Transform root = rootObject.transform;
        foreach (string name in Items) scene.AddPrefab(Item(name, root));
        ItemDrop bread = scene.GetPrefab("Bread").GetComponent<ItemDrop>();
        bread.m_pieceDisabledObj = Node("sparkles", bread.transform);
        Particles("sparkle_particles", bread.m_pieceDisabledObj.transform, "sparkle", 5f);
        GameObject smokeBall = Node("SmokeBall", root);
        Body(smokeBall.transform, "ball");
        scene.AddPrefab(smokeBall);

        GameObject oven = Piece("piece_oven", root);
        CookingStation cooking = oven.AddComponent<CookingStation>();
        cooking.m_name = "$piece_oven";
        cooking.m_useFuel = true;
        cooking.m_fuelItem = scene.GetPrefab("Wood").GetComponent<ItemDrop>();
        cooking.m_conversion.Add(new CookingStation.ItemConversion { m_from = scene.GetPrefab("LoxPieUncooked").GetComponent<ItemDrop>(), m_to = scene.GetPrefab("LoxPie").GetComponent<ItemDrop>(), m_cookTime = 50f });
        GameObject slot = Node("slot", oven.transform);
        Body(slot.transform, "slot_tray");
        cooking.m_slots = new[] { slot.transform };
        cooking.m_addFoodSwitch = Switch("add_food", oven.transform, "$piece_oven_additem");
        cooking.m_addFuelSwitch = Switch("add_fuel", oven.transform, "$piece_oven_addfuel");
        cooking.m_spawnPoint = Node("spawnpoint", oven.transform).transform;
        cooking.m_haveFireObject = Node("fire", oven.transform);
        cooking.m_haveFuelObject = Node("have_fuel", oven.transform);
        Node("collider_body", oven.transform).AddComponent<BoxCollider>();
        Node("collider_chimney", oven.transform).AddComponent<BoxCollider>();
        Node("smoke", oven.transform).AddComponent<SmokeSpawner>().m_smokePrefab = smokeBall;
        oven.AddComponent<Fireplace>();
        Particles("oven_fire", cooking.m_haveFireObject.transform, "flame", 10f);
        scene.AddPrefab(oven);

        GameObject smelterPrefab = Piece("smelter", root);
        Smelter smelter = smelterPrefab.AddComponent<Smelter>();
        smelter.m_name = "$piece_smelter";
        smelter.m_fuelItem = scene.GetPrefab("Coal").GetComponent<ItemDrop>();
        smelter.m_addOreSwitch = Switch("add_ore", smelterPrefab.transform, "$piece_smelter_additem");
        smelter.m_addWoodSwitch = Switch("add_coal", smelterPrefab.transform, "$piece_smelter_addcoal");
        smelter.m_outputPoint = Node("output", smelterPrefab.transform).transform;
        smelter.m_enabledObject = Node("enabled", smelterPrefab.transform);
        smelter.m_disabledObject = Node("disabled", smelterPrefab.transform);
        smelter.m_haveFuelObject = Node("have_fuel", smelterPrefab.transform);
        smelter.m_haveOreObject = Node("have_ore", smelterPrefab.transform);
        smelter.m_noOreObject = Node("no_ore", smelterPrefab.transform);
        smelter.m_smokeSpawner = Node("smoke", smelterPrefab.transform).AddComponent<SmokeSpawner>();
        smelter.m_smokeSpawner.m_smokePrefab = smokeBall;
        smelter.m_windmill = null;
        Particles("furnace_fire", smelter.m_enabledObject.transform, "flame", 10f);
        Node("light", smelter.m_enabledObject.transform).AddComponent<Light>();
        Node("sound", smelterPrefab.transform).AddComponent<AudioSource>();
        scene.AddPrefab(smelterPrefab);

        GameObject firePit = Piece("fire_pit", root);
        firePit.AddComponent<Fireplace>();
        Transform fx = Node("_enabled_high", firePit.transform).transform;
        fx.localPosition = new Vector3(0f, 0.4f, 0f);
        Particles("flames", fx, "flame_fire", 20f);
        Particles("fire_glow", fx, "fire_additive", 4f);
        Particles("smoke", fx, "smoke_puff", 6f);
        Particles("sparks", fx, "sparks_add", 8f);
        SmokeSpawner pitSmoke = Node("SmokeSpawner", firePit.transform).AddComponent<SmokeSpawner>();
        pitSmoke.m_smokePrefab = smokeBall;
        pitSmoke.m_interval = 0.5f;
        scene.AddPrefab(firePit);

        foreach (string name in new[] { "piece_workbench", "piece_cauldron" })
        {
            GameObject station = Piece(name, root);
            station.AddComponent<CraftingStation>().m_name = "$" + name;
            scene.AddPrefab(station);
        }
        GameObject hammer = Node("_HammerPieceTable", root);
        PieceTable table = hammer.AddComponent<PieceTable>();
        foreach (string name in new[] { "piece_workbench", "piece_cauldron", "piece_oven", "smelter", "fire_pit" }) table.m_pieces.Add(scene.GetPrefab(name));
        scene.AddPrefab(hammer);
    }

    /// <summary>Parents before any component is added, so nothing under the root wakes.</summary>
    private static GameObject Node(string name, Transform parent)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    private static void Body(Transform parent, string name)
    {
        GameObject go = Node(name, parent);
        Mesh mesh = new Mesh { name = name };
        // Every model here is one triangle 0.2 units across with a plain Standard material, far
        // simpler than the game's own meshes. Only the names and the hierarchy mirror the game.
        mesh.vertices = new[] { Vector3.zero, new Vector3(0.2f, 0f, 0f), new Vector3(0f, 0.2f, 0f) };
        mesh.triangles = new[] { 0, 1, 2 };
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
    }

    private static GameObject Item(string name, Transform root)
    {
        GameObject go = Node(name, root);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_shared.m_maxStackSize = 50;
        drop.m_itemData.m_dropPrefab = go;
        Body(go.transform, "model");
        return go;
    }

    private static GameObject Piece(string name, Transform root)
    {
        GameObject go = Node(name, root);
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>().m_name = "$piece_" + name.ToLowerInvariant();
        Body(go.transform, "body");
        return go;
    }

    private static Switch Switch(string name, Transform parent, string label)
    {
        GameObject go = Node(name, parent);
        go.AddComponent<BoxCollider>();
        Switch s = go.AddComponent<Switch>();
        s.m_name = label;
        return s;
    }

    private static void Particles(string name, Transform parent, string material, float rate)
    {
        GameObject go = Node(name, parent);
        ParticleSystem.EmissionModule emission = go.AddComponent<ParticleSystem>().emission;
        emission.rateOverTime = rate;
        go.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Standard Unlit")) { name = material };
    }
}
