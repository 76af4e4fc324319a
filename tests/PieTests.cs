/*
 * Checks the twelve pies end to end. Each one is cloned as a baked and an uncooked item with its
 * texts, model, icon and food values. Cauldron recipes make the uncooked items from ingredients
 * found through aliases. The native stone oven and the cob oven, including copies already built in
 * the world, bake each uncooked pie in 50 seconds. It also pins down when registration waits for
 * its templates and which messages are logged only once.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class PieTests
{
    /// <summary>
    /// Baked names only; every id also has an "Uncooked" + id item, giving 24 prefabs in all.
    /// </summary>
    private static readonly string[] Ids =
    {
        "PorkHandPie", "MixedBerryPie", "VegetablePie", "WolfMeatPie", "SweetChutneyPie", "MushroomPie",
        "SavoryQuiche", "SeekerMeatPie", "ChickenPotPie", "VenisonPie", "FourBerryGalette", "NordicFishPie",
    };

    /// <summary>
    /// Tests each baked name and then its uncooked twin, so a full result is 24.
    /// </summary>
    private static int CountPies(System.Func<string, bool> has) => Ids.Count(id => has(id)) + Ids.Count(id => has("Uncooked" + id));

    /// <summary>
    /// Entries with a null source are skipped rather than dereferenced.
    /// </summary>
    private static int Conversions(GameObject oven, string from) =>
        oven.GetComponent<CookingStation>().m_conversion.Count(c => c.m_from != null && c.m_from.name == from);

    [Fact]
    public void PieItemsAreClonedWithTheirTextsModelsAndFood()
    {
        World.Start();
        Assert.Equal(24, CountPies(n => ObjectDB.instance.GetItemPrefab(n) != null));
        GameObject venison = ObjectDB.instance.GetItemPrefab("VenisonPie");
        ItemDrop.ItemData.SharedData baked = venison.GetComponent<ItemDrop>().m_itemData.m_shared;
        Assert.Equal(("Venison Pie", "Freshly baked venison pie.", 10), (baked.m_name, baked.m_description, baked.m_maxStackSize));
        // The order is health, stamina, eitr, regen and burn time.
        Assert.Equal(new[] { 112f, 40f, 0f, 7f, 2400f }, new[] { baked.m_food, baked.m_foodStamina, baked.m_foodEitr, baked.m_foodRegen, baked.m_foodBurnTime });
        Assert.Equal("SybeVia_R34_cooked_venisonpie", Assert.Single(baked.m_icons).name);
        Assert.NotNull(venison.transform.Find("SybeVia_R34_cooked_venisonpie").GetComponent<MeshRenderer>());
        // The template's own model is hidden; its food values stay its own.
        Assert.False(venison.transform.Find("model").GetComponent<MeshRenderer>().enabled);
        // LoxPie is the template, and its food stays at 0 even though its clone was given 112.
        Assert.Equal(0f, World.Prefab("LoxPie").GetComponent<ItemDrop>().m_itemData.m_shared.m_food);
        ItemDrop.ItemData.SharedData raw = ObjectDB.instance.GetItemPrefab("UncookedVenisonPie").GetComponent<ItemDrop>().m_itemData.m_shared;
        Assert.Equal(("Uncooked Venison Pie", "Ready for the oven: venison pie.", 0f), (raw.m_name, raw.m_description, raw.m_food));
    }

    [Fact]
    public void BeforeTheTemplatesItWarnsOnceAndRegistersWhenTheyAppear()
    {
        World.Load();
        Engine.Run(10f);
        // Ten seconds of waiting without the templates produce one warning, not one per retry.
        Assert.Equal(1, World.Count("LoxPie templates unavailable"));
        Assert.Equal(0, World.Count("Confirmed all 24 pie prefabs"));
        World.StartGame();
        // The check runs right after StartGame with no Engine.Run, so registration happens as soon
        // as the game starts.
        Assert.Equal(24, CountPies(n => ObjectDB.instance.GetItemPrefab(n) != null));
        Assert.Equal(1, World.Count("Confirmed all 24 pie prefabs"));
    }

    [Fact]
    public void CauldronRecipesResolveIngredientsThroughTheAliases()
    {
        World.Start("OatsFlour", "BarleyFlour");
        Recipe[] recipes = ObjectDB.instance.m_recipes.Where(r => r.name.StartsWith("Recipe_SybeVia_")).ToArray();
        Assert.Equal(12, recipes.Length);
        // Each recipe is checked for station, minimum level 1, output amount 1, and an uncooked
        // item as its result.
        Assert.All(recipes, r => Assert.Equal(("piece_cauldron", 1, 1, true), (r.m_craftingStation.name, r.m_minStationLevel, r.m_amount, r.m_item.name.StartsWith("Uncooked"))));
        // OatFlour is missing, so its alias OatsFlour is used; CookedMeat exists under its own name.
        Recipe venison = recipes.Single(r => r.m_item.name == "UncookedVenisonPie");
        Assert.Equal(new[] { "OatsFlour x4", "CookedDeerMeat x1" }, venison.m_resources.Select(q => q.m_resItem.name + " x" + q.m_amount));
        Recipe pork = recipes.Single(r => r.m_item.name == "UncookedPorkHandPie");
        // WheatFlour and CookedMeat resolve under their own names, so no alias is needed here.
        Assert.Equal(new[] { "WheatFlour x3", "CookedMeat x1", "Mushroom x1" }, pork.m_resources.Select(q => q.m_resItem.name + " x" + q.m_amount));
    }

    [Fact]
    public void WithoutAnyAliasTheCanonicalNameIsKept()
    {
        World.Start();
        // With no alias items supplied, every unresolved name is deferred under its canonical
        // spelling.
        Assert.Contains("Deferred ingredient lookup until item registration: WheatFlour, OatFlour, CookedMooseMeat, Lingonberries, Poteitr", World.Log.ToString());
        // Poteitr, still missing once items register, is reported a single time.
        Assert.Equal(1, World.Count("Requirement Poteitr not found"));
    }

    [Fact]
    public void AnUncookedPieBakesInAFuelledOven()
    {
        World.Start();
        foreach (string oven in new[] { "piece_oven", "Piece_CobOven" })
            Assert.All(Ids, id => Assert.Equal(50f, World.Prefab(oven).GetComponent<CookingStation>().m_conversion.Single(c => c.m_from.name == "Uncooked" + id).m_cookTime));
        GameObject built = World.Build("piece_oven");
        CookingStation station = built.GetComponent<CookingStation>();
        World.Give("Wood", 1);
        Assert.True(station.m_addFuelSwitch.Interact(World.Player, false));
        Assert.True(station.m_addFoodSwitch.UseItem(World.Player, World.Give("UncookedPorkHandPie", 1)));
        // Fifty-one seconds is just past the 50-second cook time. The slot then holds the baked
        // name with status 1.
        Engine.Run(51f);
        Assert.Equal(("PorkHandPie", 1), (World.Zdo(built).GetString("slot0"), World.Zdo(built).GetInt("slotstatus0")));
        // Taking the pie out drops it into the world as an active clone.
        Assert.True(station.m_addFoodSwitch.Interact(World.Player, false));
        Assert.Contains(Resources.FindObjectsOfTypeAll<ItemDrop>(), d => d.name == "PorkHandPie(Clone)" && d.gameObject.activeInHierarchy);
    }

    [Fact]
    public void OvensInTheWorldAreFoundByNameOrPieceAndGetNoDuplicates()
    {
        World.Start();
        GameObject cob = World.Build("piece_oven");
        cob.name = "MyBakery";
        // The object name no longer matches, but the Piece name still marks this copy as a cob
        // oven.
        cob.GetComponent<Piece>().m_name = "$piece_coboven";
        cob.GetComponent<CookingStation>().m_conversion.Clear();
        GameObject other = World.Build("piece_oven");
        other.name = "Kiln";
        other.GetComponent<CookingStation>().m_conversion.Clear();
        Engine.Run(10f);
        // Within ten seconds the marked oven regains exactly one entry per pie.
        Assert.All(Ids, id => Assert.Equal(1, Conversions(cob, "Uncooked" + id)));
        // The "Kiln" copy matches neither rule, so it stays empty.
        Assert.Empty(other.GetComponent<CookingStation>().m_conversion);
        Assert.Equal(1, Conversions(World.Prefab("piece_oven"), "UncookedPorkHandPie"));
        // The prefabs are visited again too, yet each keeps a single entry, so no duplicates are
        // added.
        Assert.Equal(1, Conversions(World.Prefab("Piece_CobOven"), "UncookedPorkHandPie"));
    }

    [Fact]
    public void VerificationAndMissingIngredientsAreLoggedOnce()
    {
        World.Start();
        Assert.Equal(1, World.Count("Verified all 24 pies in the game ObjectDB."));
        new GameObject("_GameMain2").AddComponent<ObjectDB>();
        // A second ObjectDB reruns the verification, so the verified message is logged again.
        Assert.Equal(2, World.Count("Verified all 24 pies in the game ObjectDB."));
        foreach (string missing in new[] { "OatFlour", "CookedMooseMeat", "Lingonberries", "Poteitr" })
            Assert.Equal(1, World.Count("Ingredient still unavailable after item registration: " + missing + "."));
        // WheatFlour is among the deferred names but is never logged as unavailable, so it
        // resolves once items register.
        Assert.Equal(0, World.Count("Ingredient still unavailable after item registration: WheatFlour"));
    }
}
