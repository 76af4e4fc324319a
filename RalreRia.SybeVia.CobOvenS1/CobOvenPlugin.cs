/*
 * Clones the game's stone oven into a hammer-built, workbench-gated cob oven through Jotunn, then
 * reshapes its cooking slot, colliders and effects. Register runs on the vanilla-prefabs event, in
 * Start, and every 4 seconds from Update until the registered flag is set, after which every later
 * call returns at once. After the piece is accepted, cooking setup, appearance and each added
 * component run in their own try block, so one failure leaves the registered piece in place.
 * OvenConversionBinder fills the oven's conversion list with raw-to-baked pie pairs, and the
 * plugin re-runs it whenever Jotunn reports items or pieces registered.
 */
using System;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RalreRia.SybeVia.CobOvenS1 {
[BepInPlugin("ralreria.sybevia.coboven.s1","SybeVia Cob Oven S11","0.1.11")]
[BepInDependency(Jotunn.Main.ModGuid,BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("ralreria.sybevia",BepInDependency.DependencyFlags.HardDependency)]
public sealed class CobOvenPlugin:BaseUnityPlugin {
  /// <summary>
  /// Used both as the clone's name and for the later prefab lookup in RefreshRegisteredPrefab, so
  /// the two stay in step only through this constant.
  /// </summary>
  const string OvenPrefab="Piece_CobOven";
  /// <summary>
  /// Set only after AddPiece succeeds; it stops every retry path and enables
  /// RefreshRegisteredPrefab.
  /// </summary>
  bool registered;
  /// <summary>
  /// Time.time after which Update may try Register again.
  /// </summary>
  float nextAttempt;
  /// <summary>
  /// The handlers added here are removed in OnDestroy with the same delegates.
  /// </summary>
  void Awake(){
    PrefabManager.OnVanillaPrefabsAvailable+=Register;
    ItemManager.OnItemsRegistered+=RefreshRegisteredPrefab;
    PieceManager.OnPiecesRegistered+=RefreshRegisteredPrefab;
    Logger.LogInfo("[Cob Oven S11] No-smoke textured oven, narrow colliders and interactions, workbench gating, original-game fire particles, forward 80%-size pie slot, plus native physical chimney smoke only.");
  }
  void OnDestroy(){
    PrefabManager.OnVanillaPrefabsAvailable-=Register;
    ItemManager.OnItemsRegistered-=RefreshRegisteredPrefab;
    PieceManager.OnPiecesRegistered-=RefreshRegisteredPrefab;
  }
  /// <summary>
  /// Gives one direct attempt at startup in case no event has completed registration yet.
  /// </summary>
  void Start(){ if(!registered)Register(); }
  void Update(){
    // A failed attempt at time 10 sets the next try to 14, so retries come at most every 4
    // seconds.
    if(registered || Time.time<nextAttempt) return;
    nextAttempt=Time.time+4f;
    Register();
  }
  void Register(){
    if(registered)return;
    try{
      // Returns without setting registered, so Update keeps retrying until the source oven exists.
      if(PrefabManager.Instance.GetPrefab("piece_oven")==null){ Logger.LogWarning("[Cob Oven S11] Native stone oven not yet available"); return; }
      Sprite icon=null;
      // If the custom icon fails to load, the vanilla oven's icon is used; if that is also
      // missing, icon stays null.
      try{ icon=CobOvenVisuals.LoadIcon(); }catch(Exception ex){
        Logger.LogWarning("[Cob Oven S11] Icon unavailable; using vanilla oven icon: "+ex.Message);
        GameObject oldPrefab=PrefabManager.Instance.GetPrefab("piece_oven");
        Piece oldPiece=oldPrefab!=null?oldPrefab.GetComponent<Piece>():null;
        if(oldPiece!=null)icon=oldPiece.m_icon;
      }

      var cfg=new PieceConfig();
      cfg.Name="Cob Oven";
      cfg.Description="A rustic wood-fired oven for baking pies and other oven foods. Add wood, then bake one item at a time.";
      cfg.PieceTable="Hammer";
      cfg.Category="Crafting";
      cfg.CraftingStation="piece_workbench";
      cfg.Icon=icon;
      // The third argument marks each cost as recoverable when the piece is removed.
      cfg.AddRequirement("Wood",3,true);
      cfg.AddRequirement("Stone",10,true);
      cfg.AddRequirement("Flint",2,true);
      // Clones piece_oven into a new prefab under OvenPrefab with the config above.
      var custom=new CustomPiece(OvenPrefab,"piece_oven",cfg);
      GameObject piece=custom.PiecePrefab;
      if(piece==null) throw new InvalidOperationException("Stone Oven cloning failed");
      // Use the native "Piece Table > Workbench" gate, not an Artisan
      // station gate. This requires an interactable workbench in range.
      GameObject workbenchPrefab=PrefabManager.Instance.GetPrefab("piece_workbench");
      var pieceGate=piece.GetComponent<Piece>();
      var workbench=workbenchPrefab!=null?workbenchPrefab.GetComponent<CraftingStation>():null;
      if(pieceGate==null || workbench==null) throw new InvalidOperationException(
        "Missing Piece or workbench prefab; refusing to register Artisan-locked oven");
      // The workbench CraftingStation is written straight onto the clone's Piece, so building
      // needs a workbench in range.
      pieceGate.m_craftingStation=workbench;
      // A rejection throws into the outer catch, leaving registered false so Update tries again.
      if(!PieceManager.Instance.AddPiece(custom))
        throw new InvalidOperationException("Jotunn rejected Piece_CobOven");
      registered=true;
      Logger.LogInfo("[Cob Oven S11] Piece_CobOven REGISTERED in Hammer. Applying native cooking, appearance, and no-smoke changes separately.");
      // Searches inactive children too, because the station may sit below the root.
      try{ ConfigureNativeCooking(piece, piece.GetComponent<CookingStation>()??piece.GetComponentInChildren<CookingStation>(true)); }
      catch(Exception ex){ Logger.LogError("[Cob Oven S11] Cooking config failed; registered native oven remains: "+ex); }
      try{
        int replaced=CobOvenVisuals.InstallAppearance(piece);
        Logger.LogInfo("[Cob Oven S11] Recovered cob appearance; replaced surface materials="+replaced);
      }catch(Exception ex){
        Logger.LogError("[Cob Oven S11] Visual asset loading failed; registered oven remains (vanilla look): "+ex);
      }
      try{ if(piece.GetComponent<OvenConversionBinder>()==null) piece.AddComponent<OvenConversionBinder>(); }
      catch(Exception ex){ Logger.LogError("[Cob Oven S11] Pie conversion binder failed: "+ex); }
      try{ if(piece.GetComponent<HearthFlame>()==null) piece.AddComponent<HearthFlame>(); }
      catch(Exception ex){ Logger.LogWarning("[Cob Oven S11] Campfire animation unavailable: "+ex.Message); }
      try{ if(piece.GetComponent<PhysicalChimneySmoke>()==null) piece.AddComponent<PhysicalChimneySmoke>(); }
      catch(Exception ex){ Logger.LogWarning("[Cob Oven S11] Native physical smoke unavailable: "+ex.Message); }
      try{ if(piece.GetComponent<PieDisplay>()==null) piece.AddComponent<PieDisplay>(); }
      catch(Exception ex){ Logger.LogWarning("[Cob Oven S11] Pie display unavailable: "+ex.Message); }
      // Runs once here because the binder was only just added and the item events may already have
      // fired.
      RefreshRegisteredPrefab();
      Logger.LogInfo("[Cob Oven S11] Oven registration complete. Core inventory/food items untouched. No scene-wide smoke scanning.");
    }catch(Exception ex){ Logger.LogError("[Cob Oven S11] Registration: "+ex); }
  }
  /// <summary>
  /// Throws if the station or its parts are missing; the caller logs this and keeps the registered
  /// piece.
  /// </summary>
  static void ConfigureNativeCooking(GameObject root, CookingStation oven){
    if(oven==null) throw new InvalidOperationException("Registered native oven has no CookingStation");
    oven.m_name="Cob Oven"; oven.m_useFuel=true; oven.m_requireFire=false;
    // A full load of 10 fuel at 2000 seconds each burns for 20000 seconds.
    oven.m_maxFuel=10; oven.m_secPerFuel=2000;
    // Keep only the vanilla single cooking slot (slot[0]).
    if(oven.m_slots==null || oven.m_slots.Length<1 || oven.m_slots[0]==null) throw new InvalidOperationException("Vanilla oven cooking slot missing");
    // SetParent with false keeps the local values, so the position set next is relative to the
    // oven root.
    var ps=oven.m_slots[0]; ps.SetParent(root.transform,false);
    ps.localPosition=new Vector3(0f,0.99f,-0.37f);
    ps.localRotation=Quaternion.identity; ps.localScale=Vector3.one; ps.gameObject.SetActive(true);
    // Any other inherited slots are dropped from the array, so only this one cooks.
    oven.m_slots=new[] { ps };

    BepInEx.Logging.Logger.CreateLogSource("SybeVia RC2 Slots").LogInfo(
      "Preserved native cooking slot '"+ps.name+"' with "+ps.childCount+
      " children; custom pie meshes remain independent");
    // New empty transform used as the point where finished food is thrown out.
    var output=new GameObject("S1_FrontPieOutput"); output.transform.SetParent(root.transform,false);
    output.transform.localPosition=new Vector3(0f,1.0430456f,-0.7265461f);
    // The native oven's opening faces -Z. Pies eject on that front.
    output.transform.localRotation=Quaternion.LookRotation(Vector3.back,Vector3.up);
    oven.m_spawnPoint=output.transform; oven.m_spawnForce=3.3f;
    var foodSwitch=oven.m_addFoodSwitch; var fuelSwitch=oven.m_addFuelSwitch;
    if(foodSwitch==null || fuelSwitch==null) throw new InvalidOperationException(
      "Native stone oven missing the independent food/fuel switches");
    // Give food and wood each their own narrow target at the front,
    // food above, wood below.
    float hoverFront=-0.7f;
    // Food target at height 1.25 and fuel target at 0.7, both 0.7 units toward the -Z front.
    PlaceSwitch(root.transform,foodSwitch,1.25f,hoverFront);
    PlaceSwitch(root.transform,fuelSwitch,0.7f,hoverFront);
    // Reuses the root BoxCollider or adds one; centred at y 0.54 with height 1.08, it spans y 0 to
    // 1.08 for the body.
    var interact=root.GetComponent<BoxCollider>();
    if(interact==null) interact=root.AddComponent<BoxCollider>();
    interact.center=new Vector3(0f,0.54f,0.06f);
    interact.size=new Vector3(0.94f,1.08f,1.05f); interact.isTrigger=false; interact.enabled=true;
    // Keep the body collider and the two switch targets; disable all other
    // inherited colliders.
    int disabledHit=0;
    // Keeps the body collider and colliders sitting on the switch transforms themselves; colliders
    // on switch children are disabled too.
    foreach(var candidate in root.GetComponentsInChildren<Collider>(true))
      if(candidate!=null && candidate!=interact &&
          !(candidate.transform==foodSwitch.transform ||
          candidate.transform==fuelSwitch.transform)) {
        candidate.enabled=false; disabledHit++;
      }
    BepInEx.Logging.Logger.CreateLogSource("SybeVia S11 Colliders").LogInfo(
      "Narrow oven: extra native colliders disabled=" + disabledHit +
      "; separate front food and wood targets retained");
    // Remove inherited smoke spawners and fireplaces, and mute inherited particles.
    foreach(var smoke in root.GetComponentsInChildren<SmokeSpawner>(true))
      if(smoke!=null) UnityEngine.Object.DestroyImmediate(smoke);
    // DestroyImmediate removes the components now, within this registration call.
    foreach(var heat in root.GetComponentsInChildren<Fireplace>(true))
      if(heat!=null) UnityEngine.Object.DestroyImmediate(heat);
    int mutedEffects=0;
    foreach(var particle in root.GetComponentsInChildren<ParticleSystem>(true))
      if(particle!=null) {
        // Stopping, turning off emission and hiding the renderer together leave each inherited
        // system silent; mutedEffects counts each one.
        particle.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
        var emission=particle.emission; emission.enabled=false;
        var particleRenderer=particle.GetComponent<ParticleSystemRenderer>();
        if(particleRenderer!=null) particleRenderer.enabled=false;
        mutedEffects++;
      }
    // Replace the fire/fuel state objects with empty holders.
    oven.m_haveFireObject=MakeInertState(root,"S11_HasFire_SmokeIsolation");
    oven.m_haveFuelObject=MakeInertState(root,"S11_HasFuel_SmokeIsolation");
    BepInEx.Logging.Logger.CreateLogSource("SybeVia S11 Smoke").LogInfo(
      "Native oven effects silenced: spawners/fireplaces removed, " +
      mutedEffects + " inherited particle systems muted; inert native FX states");
  }
  /// <summary>
  /// Moves a switch under the root at the given height and depth and leaves one small collider on
  /// it as its target.
  /// </summary>
  static void PlaceSwitch(Transform root,Switch target,float height,float front){
    target.transform.SetParent(root,false);
    target.transform.localPosition=new Vector3(0f,height,front); target.transform.localRotation=Quaternion.identity;
    target.transform.localScale=Vector3.one; target.gameObject.SetActive(true);
    // Keep only the chosen small target active and non-trigger.
    var interact=target.GetComponent<BoxCollider>();
    if(interact==null){interact=target.gameObject.AddComponent<BoxCollider>();}
    interact.center=Vector3.zero;
    // A box 0.55 wide, 0.2 tall and 0.18 deep; at heights 1.25 and 0.7 the two targets span 1.15
    // to 1.35 and 0.6 to 0.8, so they do not overlap.
    interact.size=new Vector3(0.55f,0.2f,0.18f);
    interact.isTrigger=false; interact.enabled=true;
    foreach(var candidate in target.GetComponentsInChildren<Collider>(true))
      if(candidate!=interact)candidate.enabled=false;
  }
  /// <summary>
  /// Returns a new empty child of root with no components besides its transform.
  /// </summary>
  static GameObject MakeInertState(GameObject root,string name){
    var holder=new GameObject(name); holder.transform.SetParent(root.transform,false);
    return holder;
  }
  /// <summary>
  /// Event handler that reruns the binder on the registered prefab; it does nothing before
  /// registration or if the binder is absent.
  /// </summary>
  void RefreshRegisteredPrefab(){
    if(!registered) return;
    try{ var prefab=PrefabManager.Instance.GetPrefab(OvenPrefab);
      if(prefab==null) return;
      var binder=prefab.GetComponent<OvenConversionBinder>();
      if(binder!=null) binder.Refresh(); }
    catch(Exception ex){ Logger.LogWarning("[Cob Oven S11] Conversion refresh: "+ex.Message); }
  }
}
/// <summary>
/// Links raw pie items to baked ones on the oven's CookingStation and retries until every pair is
/// found.
/// </summary>
public sealed class OvenConversionBinder:MonoBehaviour {
  /// <summary>
  /// Twelve pairs of item prefab names, raw in column 0 and baked in column 1.
  /// </summary>
  readonly static string[,] Pies=new[,]{
    {"UncookedPorkHandPie","PorkHandPie"},{"UncookedMixedBerryPie","MixedBerryPie"},{"UncookedVegetablePie","VegetablePie"},
    {"UncookedWolfMeatPie","WolfMeatPie"},{"UncookedSweetChutneyPie","SweetChutneyPie"},{"UncookedMushroomPie","MushroomPie"},
    {"UncookedSavoryQuiche","SavoryQuiche"},{"UncookedSeekerMeatPie","SeekerMeatPie"},{"UncookedChickenPotPie","ChickenPotPie"},
    {"UncookedVenisonPie","VenisonPie"},{"UncookedFourBerryGalette","FourBerryGalette"},{"UncookedNordicFishPie","NordicFishPie"}
  };
  /// <summary>
  /// True once all pairs are linked; it stops Refresh and the repeating invoke.
  /// </summary>
  bool complete;
  void Start(){Refresh();}
  /// <summary>
  /// Re-enabling a binder that is still incomplete runs Refresh again.
  /// </summary>
  void OnEnable(){ if(!complete) Refresh(); }
  /// <summary>
  /// Returns the item's ItemDrop, or null if neither lookup finds a prefab; errors from either
  /// lookup are swallowed.
  /// </summary>
  static ItemDrop Find(string key){
    GameObject prefab=null;
    // ObjectDB first, PrefabManager as a fallback.
    try{ if(ObjectDB.instance!=null) prefab=ObjectDB.instance.GetItemPrefab(key); }catch{}
    try{ if(prefab==null) prefab=PrefabManager.Instance.GetPrefab(key); }catch{}
    return prefab!=null?prefab.GetComponent<ItemDrop>():null;
  }
  public void Refresh(){
    if(complete)return;
    var station=GetComponent<CookingStation>()??GetComponentInChildren<CookingStation>(true);
    if(station==null)return;
    // Creates the list when the station has none, so Add below works.
    if(station.m_conversion==null)station.m_conversion=new System.Collections.Generic.List<CookingStation.ItemConversion>();
    int linked=0;
    // linked counts pairs where both the raw and baked items resolved; pairs with a missing item
    // are skipped this round.
    for(int i=0;i<Pies.GetLength(0);i++){
      var from=Find(Pies[i,0]); var to=Find(Pies[i,1]);
      if(from==null||to==null) continue;
      linked++;
      CookingStation.ItemConversion existing=null;
      foreach(var recipe in station.m_conversion)
        if(recipe!=null && recipe.m_from!=null && recipe.m_from.name==from.name) {
          existing=recipe; break;
        }
      // Each pie gets a cook time of 50 seconds, whether new or updated.
      if(existing==null) station.m_conversion.Add(new CookingStation.ItemConversion{m_from=from,m_to=to,m_cookTime=50f});
      else { existing.m_from=from; existing.m_to=to; existing.m_cookTime=50f; }
    }
    // With all 12 pairs linked the binder is marked complete; with 11 or fewer it falls through to
    // the retry.
    if(linked==Pies.GetLength(0)) {
      // Every pie recipe is linked now; stop the retry loop.
      complete=true; CancelInvoke("Refresh"); return;
    }
    // Some pie items may be registered later; retry until all are linked.
    if(Application.isPlaying && gameObject.activeInHierarchy && !IsInvoking("Refresh")) InvokeRepeating("Refresh",2f,5f);
  }
}
}
