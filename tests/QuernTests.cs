/*
 * Drives the hand-crank quern, a Smelter turned into a grain mill: its hammer entry, its silenced
 * smelter parts, its grain-to-flour conversions kept in step with whichever grain items exist, the
 * crank, the flour ramp, and the visual model built and animated on each placed quern. Every crank
 * turn is stored as smelter fuel, and each flour costs one unit of fuel and 30 seconds, so the run
 * lengths below are sized around multiples of 30. The last test covers the cleanup that moves
 * PG_Wheat stacks, stale flour data and the PG_Quern piece over to the current items and piece.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RalreRia.SybeVia.QuernCrank;
using UnityEngine;
using Xunit;

public class QuernTests
{
    private static Smelter Mill(GameObject quern) => quern.GetComponent<Smelter>();

    /// <summary>
    /// The entries are given as "from&gt;to" strings in list order, so the assertions also pin the
    /// order.
    /// </summary>
    private static string[] Conversions(GameObject quern) => Mill(quern).m_conversion.Select(c => c.m_from.name + ">" + c.m_to.name).ToArray();

    /// <summary>
    /// Gives the barley, feeds it grain by grain through the ore switch, then turns the crank the
    /// given number of times. Every press must succeed, and the grain count is returned.
    /// </summary>
    private static int Grain(GameObject quern, int grain, int turns)
    {
        World.Give("Barley", grain);
        for (int i = 0; i < grain; i++) Assert.True(Mill(quern).m_addOreSwitch.Interact(World.Player, false));
        for (int i = 0; i < turns; i++) Assert.True(Mill(quern).m_addWoodSwitch.Interact(World.Player, false));
        return grain;
    }

    /// <summary>
    /// Only active "(Clone)" objects count, so the prefab itself and inactive copies are excluded
    /// and only flour dropped into the world is found.
    /// </summary>
    private static ItemDrop[] Flour(string name) =>
        Resources.FindObjectsOfTypeAll<ItemDrop>().Where(d => d.name == name + "(Clone)" && d.gameObject.activeInHierarchy).ToArray();

    [Fact]
    public void TheQuernIsInTheHammerTableAndTheStatusLineWaitsForThePlayer()
    {
        World.Load();
        World.StartGame();
        Piece piece = Assert.Single(World.Hammer.m_pieces, p => p.name == "Piece_Quern").GetComponent<Piece>();
        Assert.Equal(("Quern", "piece_workbench", "QuernR29_Quern"), (piece.m_name, piece.m_craftingStation.name, piece.m_icon.name));
        Assert.Equal(new[] { "Wood 8 True", "Stone 4 True", "Flint 2 True" }, piece.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount + " " + r.m_recover));
        // The status line is not logged at game start.
        Assert.Equal(0, World.Count("QUERN R29:"));
        // One second later it is logged exactly once.
        Engine.Run(1f);
        Assert.Equal(1, World.Count("[QuernCrank R29] QUERN R29: HAND-CRANK QUERN REGISTERED"));
    }

    [Fact]
    public void TheSmelterIsTurnedIntoAQuietHandPoweredProcessor()
    {
        World.Start();
        GameObject prefab = World.Prefab("Piece_Quern");
        Smelter mill = Mill(prefab);
        // Twenty grain, 30 seconds per flour, up to 20 power at one power per flour, no roof
        // needed, and output spawned as a stack.
        Assert.Equal((20, 30f, 20, 1, false, true, "Quern"), (mill.m_maxOre, mill.m_secPerProduct, mill.m_maxFuel, mill.m_fuelPerProduct, mill.m_requiresRoof, mill.m_spawnStack, mill.m_name));
        Assert.True(mill.m_windmill == null && mill.m_smokeSpawner == null);
        // A hold-repeat interval of -1 on the ramp makes each collection a single press.
        Assert.Equal(("QuernV3_FlourRamp_Switch", -1f), (mill.m_emptyOreSwitch.name, mill.m_emptyOreSwitch.m_holdRepeatInterval));
        // The smelter's fuel indicator is parked under the inert visual-states holder.
        Assert.Equal("PG_R24_InertVisualStates", mill.m_haveFuelObject.transform.parent.name);
        GameObject quern = World.Build("Piece_Quern");
        Transform keep = quern.transform.Find("QuernV3_Visuals_Only");
        // Only renderers under the visual model stay on; every other inherited renderer is hidden.
        Assert.All(quern.GetComponentsInChildren<Renderer>(true), r => Assert.Equal(r.transform.IsChildOf(keep), r.enabled));
        Assert.All(quern.GetComponentsInChildren<Light>(true), l => Assert.False(l.enabled));
        Assert.All(quern.GetComponentsInChildren<ParticleSystem>(true), ps => Assert.False(ps.emission.enabled || ps.isPlaying));
    }

    [Fact]
    public void WithoutWheatOnlyBarleyIsGround()
    {
        World.Start();
        Engine.Run(4f);
        Assert.Equal(new[] { "Barley>BarleyFlour" }, Conversions(World.Prefab("Piece_Quern")));
        // Without PG_Wheat there is no Wheat item, so barley is the only grain mapped.
        Assert.Null(World.Prefab("Wheat"));
        // The flour exists from BarleyFlour, but without grain for it there is no entry.
        Assert.NotNull(ObjectDB.instance.GetItemPrefab("WheatFlour"));
    }

    [Fact]
    public void WheatIsMadeFromPgWheatAndBothGrindToWheatFlour()
    {
        World.Start("PG_Wheat", "Barley");
        GameObject wheat = ObjectDB.instance.GetItemPrefab("Wheat"), flour = ObjectDB.instance.GetItemPrefab("WheatFlour");
        Assert.Equal(("Wheat", "Wheat Flour"), (wheat.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, flour.GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
        Engine.Run(10f);
        // Both Wheat and PG_Wheat grind to WheatFlour, and they are listed after barley in this
        // order.
        Assert.Equal(new[] { "Barley>BarleyFlour", "Wheat>WheatFlour", "PG_Wheat>WheatFlour" }, Conversions(World.Prefab("Piece_Quern")));
        // The bag model replaces the cloned sack.
        Assert.NotNull(flour.transform.Find("PG_WheatBag_R23/VisibleFlourFill"));
        Assert.False(flour.transform.Find("model").GetComponent<MeshRenderer>().enabled);
        // Icons and texts.
        string Icon(string item) => World.Prefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0].name;
        Assert.Equal(new[] { "QuernR29_Wheat", "QuernR29_Wheat", "QuernR29_FlourBag" }, new[] { Icon("Wheat"), Icon("PG_Wheat"), Icon("WheatFlour") });
        Piece cob = World.Prefab("Piece_CobOven").GetComponent<Piece>();
        Assert.Equal("QuernR29_Oven", cob.m_icon.name);
        Assert.StartsWith("A rustic wood-fired cob oven", cob.m_description);
        // Sparkles cloned from Bread, once each.
        foreach (GameObject item in new[] { wheat, flour })
            Assert.Same(Assert.Single(item.GetComponentsInChildren<Transform>(true), t => t.name == "PG_R24_Sparkles").gameObject, item.GetComponent<ItemDrop>().m_pieceDisabledObj);
    }

    [Fact]
    public void ConversionsAreRebuiltOnlyWhenOutOfStep()
    {
        World.Start("PG_Wheat", "Barley");
        Smelter mill = Mill(World.Prefab("Piece_Quern"));
        Smelter.ItemConversion barley = mill.m_conversion[0];
        int rebuilt = World.Count("conversion count=");
        Engine.Run(10f);
        // When the entries are already in step, a later pass keeps the same objects and logs no
        // rebuild.
        Assert.Same(barley, mill.m_conversion[0]);
        Assert.Equal(rebuilt, World.Count("conversion count="));
        // Dropping the third entry puts the list out of step. Within four seconds one rebuild
        // restores three entries and logs once.
        mill.m_conversion.RemoveAt(2);
        Engine.Run(4f);
        Assert.Equal(3, mill.m_conversion.Count);
        Assert.Equal(rebuilt + 1, World.Count("conversion count=3"));
    }

    [Fact]
    public void GrainThatResolvesAfterTheWheatEntriesIsAddedToo()
    {
        World.Start("PG_Wheat", "Barley");
        Engine.Run(4f);
        ItemManager.Instance.AddItem(new CustomItem("Oats", "Barley", new ItemConfig { Name = "Oats" }));
        ItemManager.Instance.AddItem(new CustomItem("OatFlour", "BarleyFlour", new ItemConfig { Name = "OatFlour" }));
        // Grain registered after the wheat entries were built is still picked up on the next pass.
        Engine.Run(4f);
        Assert.Contains("Oats>OatFlour", Conversions(World.Prefab("Piece_Quern")));
    }

    [Fact]
    public void EachTurnAddsOnePowerUpToTwenty()
    {
        World.Start();
        GameObject quern = World.Build("Piece_Quern");
        Switch crank = Mill(quern).m_addWoodSwitch;
        Assert.Equal("Quern — 0/20 turns\n[E] Turn quern (+1 flour power)", crank.GetHoverText());
        // A null user is refused, and so is a hold press.
        Assert.False(crank.Interact(null, false));
        Assert.False(crank.Interact(World.Player, true));
        for (int i = 0; i < 20; i++) Assert.True(crank.Interact(World.Player, false));
        Assert.Equal("Quern — fully cranked (20/20)", crank.GetHoverText());
        // The 21st turn is refused, and power stays at exactly 20.
        Assert.False(crank.Interact(World.Player, false));
        Assert.Equal(20f, World.Zdo(quern).GetFloat(ZDOVars.s_fuel));
    }

    [Fact]
    public void JustUnderTwentyCountsAsFull()
    {
        World.Start();
        GameObject quern = World.Build("Piece_Quern");
        Switch crank = Mill(quern).m_addWoodSwitch;
        World.Zdo(quern).Set(ZDOVars.s_fuel, 19.985f);
        // At 19.985 the quern already counts as full: the hover shows 20/20 and a turn is refused.
        Assert.Equal(("Quern — fully cranked (20/20)", false), (crank.GetHoverText(), crank.Interact(World.Player, false)));
        World.Zdo(quern).Set(ZDOVars.s_fuel, 2.99999f);
        // 2.99999 is shown as 3, so the count is rounded, not truncated.
        Assert.StartsWith("Quern — 3/20 turns", crank.GetHoverText());
        World.Zdo(quern).Set(ZDOVars.s_fuel, 19.97f);
        // At 19.97 a turn is still accepted, but the result is capped at 20 rather than 20.97.
        Assert.True(crank.Interact(World.Player, false));
        Assert.Equal(20f, World.Zdo(quern).GetFloat(ZDOVars.s_fuel));
    }

    [Fact]
    public void OnePressOnTheRampEmptiesTheWaitingFlourAsOneStack()
    {
        World.Start();
        GameObject quern = World.Build("Piece_Quern");
        Switch ramp = Mill(quern).m_emptyOreSwitch;
        Assert.Equal("Flour collection ramp (empty)", ramp.GetHoverText());
        Assert.False(ramp.Interact(World.Player, false));
        // Three grain with two turns means only two flour can be made. Sixty-one seconds covers
        // the 2 × 30 s of grinding.
        Grain(quern, 3, 2);
        Engine.Run(61f);
        Assert.Equal("Flour collection ramp (2 ready)\n[E] Collect flour", ramp.GetHoverText());
        Assert.True(ramp.Interact(World.Player, false));
        // Both flours come out as one stack of two from a single press.
        Assert.Equal(2, Assert.Single(Flour("BarleyFlour")).m_itemData.m_stack);
        // The third grain stays queued because there was no power left for it.
        Assert.Equal(("Flour collection ramp (empty)", 1), (ramp.GetHoverText(), World.Zdo(quern).GetInt(ZDOVars.s_queued)));
    }

    [Fact]
    public void GrindingTurnsTheStoneFillsTheBowlAndEmptiesItself()
    {
        World.Start();
        GameObject quern = World.Build("Piece_Quern");
        Transform stone = quern.transform.Find("QuernV3_Visuals_Only/QuernV3_UpperStonePivot");
        GameObject fullBin = quern.transform.Find("QuernV3_Visuals_Only/FullGrainBin").gameObject, fullBowl = quern.transform.Find("QuernV3_Visuals_Only/FullFlourBowl").gameObject;
        Assert.Equal((false, false), (fullBin.activeSelf, fullBowl.activeSelf));
        Grain(quern, 2, 0);
        Engine.Run(2f);
        // Grain alone, with no power, leaves the stone at rest.
        Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, stone.localRotation));
        Assert.True(fullBin.activeSelf);
        Mill(quern).m_addWoodSwitch.Interact(World.Player, false);
        Mill(quern).m_addWoodSwitch.Interact(World.Player, false);
        Engine.Run(1f);
        // After two turns the stone is turning, and one second in it sits 50–70° from rest.
        Assert.InRange(Quaternion.Angle(Quaternion.identity, stone.localRotation), 50f, 70f);
        Engine.Run(30f);
        // At 31 seconds the first flour is done and counted in s_spawnAmount, but nothing has
        // dropped yet.
        Assert.Equal((true, true, 1), (fullBin.activeSelf, fullBowl.activeSelf, World.Zdo(quern).GetInt(ZDOVars.s_spawnAmount)));
        Assert.Empty(Flour("BarleyFlour"));
        Engine.Run(32f);
        // At 63 seconds the second flour is done too, and both drop by themselves as one stack of
        // two.
        Assert.Equal(2, Assert.Single(Flour("BarleyFlour")).m_itemData.m_stack);
        Quaternion stopped = stone.localRotation;
        Engine.Run(2f);
        // Two seconds after grinding ends, the stone is still and the bin and bowl are shown
        // empty.
        Assert.Equal((false, false, stopped), (fullBin.activeSelf, fullBowl.activeSelf, stone.localRotation));
    }

    [Fact]
    public void TheMeshDataGetsItsTexturesAndTheSwitchesMove()
    {
        World.Start();
        GameObject quern = World.Build("Piece_Quern");
        Transform visuals = quern.transform.Find("QuernV3_Visuals_Only");
        Material Part(string name) => visuals.GetComponentsInChildren<MeshRenderer>(true).Single(r => r.name == name).sharedMaterial;
        Mesh stoneMesh = visuals.GetComponentsInChildren<MeshFilter>(true).Single(f => f.name == "V3_obj_17_part").sharedMesh;
        Assert.EndsWith("_UV_R22", stoneMesh.name);
        Material stone = Part("V3_obj_0_part");
        Assert.Equal(("PG_R23_stone", "PG_R23_stone_normal", true), (stone.mainTexture.name, stone.GetTexture("_BumpMap").name, stone.IsKeywordEnabled("_NORMALMAP")));
        Assert.Equal("PG_R23_stoneware", Part("V3_obj_30_part").mainTexture.name);
        Assert.Equal("PG_R23_wood", Part("V3_obj_1_part").mainTexture.name);
        Assert.Equal("PG_R23_grain", Part("V3_obj_4_grain").mainTexture.name);
        // This part keeps no texture and a mid-grey tint whose red channel rounds to 0.5.
        Assert.Equal((null, 0.5f), (Part("V3_obj_5_part").mainTexture, (float)System.Math.Round(Part("V3_obj_5_part").color.r, 2)));
        Assert.Equal("(-0.53, 1.40, -0.19)", Mill(quern).m_addOreSwitch.transform.position.ToString());
        Assert.Equal("(0.00, 0.83, 0.60)", Mill(quern).m_outputPoint.position.ToString());
    }

    [Fact]
    public void AFailedInstallLeavesNoPartialModelAndTheRetryBuildsOne()
    {
        World.Start();
        const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Static;
        // Reflection reaches the stub Shader's private built-in map and the quern's static
        // material cache so that the visual install must fail.
        IDictionary shaders = (IDictionary)typeof(Shader).GetField("BuiltIn", hidden).GetValue(null);
        Hashtable present = new Hashtable(shaders);
        // The game lacks the surface shaders until they are put back.
        shaders.Clear();
        ((IDictionary)typeof(QuernV3Visuals).GetField("Materials", hidden).GetValue(null)).Clear();
        GameObject quern;
        try
        {
            quern = World.Build("Piece_Quern");
            Engine.Run(5f);
            Assert.NotEqual(0, World.Count("Visual install failed"));
        }
        finally { foreach (DictionaryEntry shader in present) shaders[shader.Key] = shader.Value; }
        // The failed attempt leaves no partial visual root on the quern.
        Assert.DoesNotContain(quern.GetComponentsInChildren<Transform>(true), t => t.name == "QuernV3_Visuals_Only");
        Engine.Run(2f);
        // Once the shaders are back, a retry within two seconds builds exactly one visual root.
        Assert.Single(quern.GetComponentsInChildren<Transform>(true), t => t.name == "QuernV3_Visuals_Only");
    }

    [Fact]
    public void CleanupMigratesWheatRefreshesEntriesAndRetiresOldQuerns()
    {
        World.Start("PG_Wheat", "Barley");
        World.Give("PG_Wheat", 7);
        ItemDrop.ItemData carried = World.Give("WheatFlour", 2);
        carried.m_shared = new ItemDrop.ItemData.SharedData { m_name = "old flour" };
        // A second quern piece named PG_Quern is registered in the hammer table so that the
        // cleanup has one to remove.
        Assert.True(PieceManager.Instance.AddPiece(new CustomPiece("PG_Quern", "smelter", new PieceConfig { Name = "Quern", PieceTable = "Hammer" })));
        Assert.Contains(World.Hammer.m_pieces, p => p.name == "PG_Quern");
        Engine.Run(4f);
        // After four seconds the seven PG_Wheat become Wheat, listed after the two flour.
        Assert.Equal(new[] { "WheatFlour x2", "Wheat x7" }, World.Player.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack));
        // The carried flour's replaced shared data is swapped back to the current Wheat Flour data
        // and icon.
        Assert.Equal(("Wheat Flour", "QuernR29_FlourBag"), (carried.m_shared.m_name, carried.m_shared.m_icons[0].name));
        string[] table = World.Hammer.m_pieces.Select(p => p.name).ToArray();
        Assert.DoesNotContain("PG_Quern", table);
        // The old piece is gone, while the quern, the cob oven and the native oven all remain in
        // the table.
        Assert.Subset(table.ToHashSet(), new[] { "Piece_Quern", "Piece_CobOven", "piece_oven" }.ToHashSet());
    }
}
