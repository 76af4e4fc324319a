/*
 * Exercises the cob oven piece in a simulated world: its hammer-table entry and costs, its retried
 * registration and pie binding, the prefab's switches, colliders and muted inherited effects, the
 * fuel-driven flame, light and chimney smoke, and the shelf that shows the pie in slot zero. Each
 * test boots the world itself and then advances simulated time with Engine.Run. Every assertion
 * after a Run therefore sees the timed retries, cooking and effect updates that fell inside that
 * span.
 */
using System.Linq;
using RalreRia.SybeVia.CobOvenS1;
using RalreRia.SybeVia.Pies;
using UnityEngine;
using Xunit;

public class CobOvenTests
{
    /// <summary>
    /// Gives one Wood and pushes it through the fuel switch as a plain press, not a hold. It then
    /// runs one second so the station has taken the fuel before the caller looks. The same oven is
    /// returned so a build call can be wrapped in it.
    /// </summary>
    private static GameObject Fuelled(GameObject oven)
    {
        World.Give("Wood", 1);
        Assert.True(oven.GetComponent<CookingStation>().m_addFuelSwitch.Interact(World.Player, false));
        Engine.Run(1f);
        return oven;
    }

    /// <summary>
    /// The shelf is found by its exact child name, so renaming it breaks every shelf assertion
    /// below.
    /// </summary>
    private static Transform Shelf(GameObject oven) => oven.transform.Find("S11_TrueSizePieDisplay_IndependentOfVanillaAttach");

    [Fact]
    public void TheCobOvenIsInTheHammerTableGatedByTheWorkbench()
    {
        World.Start();
        GameObject prefab = Assert.Single(World.Hammer.m_pieces, p => p.name == "Piece_CobOven");
        Piece piece = prefab.GetComponent<Piece>();
        // The tuple compares name, category and the gating station's prefab name in one assertion.
        Assert.Equal(("Cob Oven", Piece.PieceCategory.Crafting, "piece_workbench"), (piece.m_name, piece.m_category, piece.m_craftingStation.name));
        Assert.Equal(new[] { "Wood 3 True", "Stone 10 True", "Flint 2 True" }, piece.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount + " " + r.m_recover));
        Assert.NotNull(piece.m_icon);
    }

    [Fact]
    public void RegistrationRetriesEveryFourSecondsUntilTheStoneOvenExists()
    {
        World.Load();
        Engine.Run(9f);
        // Before the game world starts, nine seconds of retries log the stone oven as missing four
        // times.
        Assert.Equal(4, World.Count("Native stone oven not yet available"));
        World.StartGame();
        Engine.Run(9f);
        Assert.Equal(1, World.Count("Piece_CobOven REGISTERED in Hammer"));
        // The count is still four after StartGame, so the retries stopped once registration
        // succeeded, and the piece was registered exactly once.
        Assert.Equal(4, World.Count("Native stone oven not yet available"));
    }

    [Fact]
    public void ThePieceIsSetUpForNativeCookingWithTheCobLook()
    {
        World.Start();
        GameObject prefab = World.Prefab("Piece_CobOven");
        CookingStation oven = prefab.GetComponent<CookingStation>();
        // Ten fuel at 2000 seconds each, with fuel use switched on.
        Assert.Equal(("Cob Oven", 10, 2000, true), (oven.m_name, oven.m_maxFuel, oven.m_secPerFuel, oven.m_useFuel));
        Transform slot = Assert.Single(oven.m_slots);
        Assert.Equal((prefab.transform, "(0.00, 0.99, -0.37)"), (slot.parent, slot.localPosition.ToString()));
        Assert.Equal(("S1_FrontPieOutput", "(0.00, 1.04, -0.73)"), (oven.m_spawnPoint.name, oven.m_spawnPoint.localPosition.ToString()));
        Assert.Equal("(0.00, 1.25, -0.70)", oven.m_addFoodSwitch.transform.localPosition.ToString());
        Assert.Equal("(0.00, 0.70, -0.70)", oven.m_addFuelSwitch.transform.localPosition.ToString());
        Collider[] on = prefab.GetComponentsInChildren<Collider>(true).Where(c => c.enabled).ToArray();
        // Only three colliders may stay enabled. OrderBy(t != root) sorts the root first because
        // false sorts before true, and ThenBy(name != "add_food") puts the food switch before the
        // fuel switch, matching the expected order.
        Assert.Equal(new[] { prefab.transform, oven.m_addFoodSwitch.transform, oven.m_addFuelSwitch.transform }, on.Select(c => c.transform).OrderBy(t => t != prefab.transform).ThenBy(t => t.name != "add_food"));
        Assert.Equal("(0.94, 1.08, 1.05)", prefab.GetComponent<BoxCollider>().size.ToString());
        Assert.Empty(prefab.GetComponentsInChildren<SmokeSpawner>(true));
        Assert.Empty(prefab.GetComponentsInChildren<Fireplace>(true));
        // The prefab carries exactly one ParticleSystem, and both its emission and its renderer
        // are off.
        ParticleSystem inherited = prefab.GetComponentsInChildren<ParticleSystem>(true).Single();
        Assert.False(inherited.emission.enabled || inherited.GetComponent<ParticleSystemRenderer>().enabled);
        // The fire object exists but has no children, so turning it on shows nothing of its own.
        Assert.Equal(("S11_HasFire_SmokeIsolation", 0), (oven.m_haveFireObject.name, oven.m_haveFireObject.transform.childCount));
        // The surface renderers wear the cob material; the particle renderer keeps its own.
        Assert.Contains("replaced surface materials=2", World.Log.ToString());
        Assert.Equal("S1_CobSurface", prefab.transform.Find("body").GetComponent<MeshRenderer>().sharedMaterial.name);
        Assert.Equal("flame", inherited.GetComponent<ParticleSystemRenderer>().sharedMaterial.name);
    }

    [Fact]
    public void TheBinderRetriesUntilAllTwelvePiesAreLinked()
    {
        World.Load(false);
        World.StartGame();
        GameObject oven = World.Build("Piece_CobOven");
        OvenConversionBinder binder = oven.GetComponent<OvenConversionBinder>();
        // With the pie plugin absent, the binder keeps its Refresh repeat scheduled.
        Assert.True(binder.IsInvoking("Refresh"));
        new GameObject("LatePlugin").AddComponent<PieItemsPlugin>();
        // A plugin added late is picked up within six seconds. The repeat then cancels itself with
        // all twelve uncooked pies linked at a 50-second cook time.
        Engine.Run(6f);
        Assert.False(binder.IsInvoking("Refresh"));
        Assert.Equal(12, oven.GetComponent<CookingStation>().m_conversion.Count(c => c.m_from.name.StartsWith("Uncooked") && c.m_cookTime == 50f));
    }

    [Fact]
    public void FlameLightAndChimneySmokeFollowTheFuel()
    {
        World.Start();
        GameObject oven = World.Build("Piece_CobOven");
        GameObject fx = oven.transform.Find("S11_HalfScale_CampfireContinuousFlames").gameObject;
        Light light = oven.transform.Find("S11_WarmHearthLight").GetComponent<Light>();
        SmokeSpawner chimney = oven.transform.Find("S11_RealSmokeBallSpawner_AtChimney").GetComponent<SmokeSpawner>();
        // FindObjectsOfTypeAll also counts inactive clones, so spawned balls are counted wherever
        // they are.
        int SmokeBalls() => Resources.FindObjectsOfTypeAll<Transform>().Count(t => t.name == "SmokeBall(Clone)");
        Engine.Run(3f);
        Assert.Equal((false, 0f, false, 0), (fx.activeSelf, light.intensity, chimney.enabled, SmokeBalls()));
        Fuelled(oven);
        Engine.Run(3f);
        // Intensity is checked within a band rather than at one value.
        Assert.True(fx.activeSelf && light.intensity > 2.03f && light.intensity < 2.37f && chimney.enabled);
        Assert.All(fx.GetComponentsInChildren<ParticleSystem>(true), ps => Assert.True(ps.isPlaying));
        Assert.InRange(SmokeBalls(), 2, 5);
        // At 2000 seconds per fuel, 0.005 fuel lasts 0.005 × 2000 = 10 seconds, so the 12-second
        // run outlasts it.
        World.Zdo(oven).Set(ZDOVars.s_fuel, 0.005f);
        Engine.Run(12f);
        // The ball count is taken once the fire is out. The next three seconds must add none, and
        // must remove none either.
        int left = SmokeBalls();
        Engine.Run(3f);
        Assert.Equal((false, 0f, false, left), (fx.activeSelf, light.intensity, chimney.enabled, SmokeBalls()));
        Assert.All(fx.GetComponentsInChildren<ParticleSystem>(true), ps => Assert.False(ps.isPlaying));
    }

    [Fact]
    public void OnlyTheFirePitsFlameEmittersAreCloned()
    {
        World.Start();
        GameObject oven = World.Build("Piece_CobOven");
        Transform fx = oven.transform.Find("S11_HalfScale_CampfireContinuousFlames");
        // Only the fire pit's flame and glow emitters are cloned, as children numbered 0 and 1.
        // Its smoke and sparks are skipped, as the log checks below confirm.
        Assert.Equal(new[] { "S11_CampfireNativeFlame_0", "S11_CampfireNativeFlame_1" }, Enumerable.Range(0, fx.childCount).Select(i => fx.GetChild(i).name));
        Assert.Contains("Native campfire flame selected: flames,", World.Log.ToString());
        Assert.Contains("Native campfire flame selected: fire_glow,", World.Log.ToString());
        Assert.DoesNotContain("selected: smoke", World.Log.ToString());
        Assert.DoesNotContain("selected: sparks", World.Log.ToString());
        // The fire pit's emitters sit 0.4 up; under the (0.5, 0.25, 0.5) scaled holder that is 0.1.
        Assert.Equal("(0.00, 0.82, -0.43)", oven.transform.InverseTransformPoint(fx.GetChild(0).position).ToString());
    }

    [Fact]
    public void ThePieInSlotZeroIsShownOnTheShelfUntilTakenOut()
    {
        World.Start();
        GameObject oven = Fuelled(World.Build("Piece_CobOven"));
        CookingStation station = oven.GetComponent<CookingStation>();
        Assert.True(station.m_addFoodSwitch.UseItem(World.Player, World.Give("UncookedVenisonPie", 1)));
        Engine.Run(1f);
        // Exactly one shelf child appears for slot zero.
        Transform shown = Assert.Single(Enumerable.Range(0, Shelf(oven).childCount).Select(i => Shelf(oven).GetChild(i)));
        Assert.Equal(("S11_Visible_UncookedVenisonPie", "(0.80, 0.80, 0.80)"), (shown.name, shown.localScale.ToString()));
        // While the shelf copy is shown at scale 0.8, the station's own slot model stays hidden.
        Assert.False(station.m_slots[0].GetComponentInChildren<MeshRenderer>(true).enabled);
        // Fifty seconds matches the pie's cook time, so the shelf copy switches to the baked name.
        Engine.Run(50f);
        Assert.Equal("S11_Visible_VenisonPie", Shelf(oven).GetChild(0).name);
        // Pressing the food switch takes the pie out, and the shelf empties within a second.
        Assert.True(station.m_addFoodSwitch.Interact(World.Player, false));
        Engine.Run(1f);
        Assert.Equal(0, Shelf(oven).childCount);
        // A non-pie item cooks but is not drawn.
        Assert.True(station.m_addFoodSwitch.UseItem(World.Player, World.Give("LoxPieUncooked", 1)));
        Engine.Run(1f);
        Assert.Equal(0, Shelf(oven).childCount);
    }

    [Fact]
    public void AnUncookedPieAtStatusOneIsShownBaked()
    {
        World.Start();
        GameObject oven = World.Build("Piece_CobOven");
        // Writing the slot straight into the ZDO shows that the shelf reads slot state from there.
        // Status 1 marks a finished slot, so an uncooked name is drawn under its baked name.
        World.Zdo(oven).Set("slot0", "UncookedSeekerMeatPie");
        World.Zdo(oven).Set("slotstatus0", 1);
        Engine.Run(1f);
        Assert.Equal("S11_Visible_SeekerMeatPie", Shelf(oven).GetChild(0).name);
    }
}
