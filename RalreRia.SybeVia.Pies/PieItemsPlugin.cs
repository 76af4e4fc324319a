/*
 * Adds twelve custom pies to the game through Jotunn. Each pie gets an uncooked and a cooked item
 * cloned from the LoxPie templates, a cauldron recipe for the uncooked item, and oven conversions
 * from uncooked to cooked. Register is tried from three Jotunn events, from Start and from a
 * throttled Update, and sets the registered flag only once all 24 pie prefabs can be found. After
 * that, Jotunn conversions are queued once, and oven prefabs and live CookingStation objects have
 * their conversion lists patched directly and repeatedly. Ingredient names are resolved through an
 * alias table, and ingredients still missing after ObjectDB loads are logged.
 */
using System; using System.Collections.Generic; using System.Reflection; using BepInEx; using BepInEx.Logging; using Jotunn.Configs; using Jotunn.Entities; using Jotunn.Managers; using UnityEngine;
namespace RalreRia.SybeVia.Pies {
/// <summary>
/// BepInEx loads this plugin only after the Jotunn plugin and the ralreria.sybevia plugin are
/// present.
/// </summary>
[BepInPlugin("ralreria.sybevia.piesr30","SybeVia 12 Custom Pies R34","0.1.85")]
[BepInDependency("com.jotunn.jotunn",BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("ralreria.sybevia",BepInDependency.DependencyFlags.HardDependency)]
public sealed class PieItemsPlugin:BaseUnityPlugin{
 /// <summary>
 /// Prefab is a canonical name that Register passes through FindIngredient before it goes into a
 /// recipe.
 /// </summary>
 sealed class Ingredient{public string Prefab;public int Count;public Ingredient(string p,int c){Prefab=p;Count=c;}}
 sealed class PieDef{
  /// <summary>
  /// The four food stats are written into the cooked item's shared data, Minutes is converted to
  /// seconds, and Asset builds the icon and visual keys such as "cooked_porkhandpie".
  /// </summary>
  public string Id,Name,Asset;public int Health,Stamina,Eitr,Heal,Minutes;public Ingredient[] Ingredients;
  /// <summary>
  /// The raw prefab name gets a prefix, so "PorkHandPie" becomes "UncookedPorkHandPie", while the
  /// cooked prefab keeps Id unchanged.
  /// </summary>
  public string Raw{get{return "Uncooked"+Id;}}
  public string Cooked{get{return Id;}}
  public PieDef(string id,string name,string asset,int hp,int stamina,int eitr,int heal,int minutes,Ingredient[] ingredients){Id=id;Name=name;Asset=asset;Health=hp;Stamina=stamina;Eitr=eitr;Heal=heal;Minutes=minutes;Ingredients=ingredients;}}
 /// <summary>
 /// Twelve definitions with a raw and a cooked item each give the 24 prefabs that every count check
 /// expects.
 /// </summary>
 static readonly PieDef[] Pies=new[]{
  new PieDef("PorkHandPie","Pork Handpie","porkhandpie",42,15,0,3,30,new[]{new Ingredient("WheatFlour",3),new Ingredient("CookedMeat",1),new Ingredient("Mushroom",1)}),
  new PieDef("MixedBerryPie","Mixed-Berry Pie","mixedberrypie",18,52,0,2,30,new[]{new Ingredient("WheatFlour",4),new Ingredient("QueensJam",1),new Ingredient("Honey",1)}),
  new PieDef("VegetablePie","Vegetable Pie","vegetablepie",38,42,0,3,30,new[]{new Ingredient("WheatFlour",4),new Ingredient("Carrot",2),new Ingredient("Turnip",2),new Ingredient("Mushroom",2)}),
  new PieDef("WolfMeatPie","Wolf Meat Pie","wolfmeatpie",63,22,0,3,30,new[]{new Ingredient("WheatFlour",3),new Ingredient("CookedWolfMeat",1),new Ingredient("Onion",1)}),
  new PieDef("SweetChutneyPie","Sweet Chutney Pie","sweetchutneypie",27,78,0,3,30,new[]{new Ingredient("WheatFlour",4),new Ingredient("Onion",1),new Ingredient("Cloudberry",2),new Ingredient("Honey",1)}),
  new PieDef("MushroomPie","Mushroom Pie","mushroompie",33,16,88,4,30,new[]{new Ingredient("WheatFlour",4),new Ingredient("Mushroom",2),new Ingredient("MushroomYellow",2),new Ingredient("MushroomMagecap",2),new Ingredient("MushroomJotunPuffs",2)}),
  new PieDef("SavoryQuiche","Savory Quiche","savoryquiche",60,50,0,4,40,new[]{new Ingredient("WheatFlour",4),new Ingredient("ChickenEgg",3),new Ingredient("Mushroom",1),new Ingredient("Onion",1)}),
  new PieDef("SeekerMeatPie","Seeker Meat Pie","seekermeatpie",82,27,0,5,40,new[]{new Ingredient("BarleyFlour",4),new Ingredient("CookedBugMeat",2),new Ingredient("Onion",1)}),
  new PieDef("ChickenPotPie","Chicken Pot Pie","chickenpotpie",60,40,30,6,40,new[]{new Ingredient("BarleyFlour",4),new Ingredient("CookedChickenMeat",1),new Ingredient("Carrot",1),new Ingredient("Turnip",1),new Ingredient("Onion",1),new Ingredient("Vineberry",2)}),
  new PieDef("VenisonPie","Venison Pie","venisonpie",112,40,0,7,40,new[]{new Ingredient("OatFlour",4),new Ingredient("CookedMooseMeat",1),new Ingredient("CookedDeerMeat",1),new Ingredient("Lingonberries",2)}),
  new PieDef("FourBerryGalette","Four-Berry Galette","fourberrygalette",42,118,0,5,40,new[]{new Ingredient("OatFlour",4),new Ingredient("Lingonberries",2),new Ingredient("Cloudberry",2),new Ingredient("Blueberries",2),new Ingredient("Raspberry",2),new Ingredient("Honey",2)}),
  new PieDef("NordicFishPie","Nordic Fish Pie","fishandpoteitrpie",82,82,0,7,40,new[]{new Ingredient("OatFlour",4),new Ingredient("FishCooked",2),new Ingredient("Poteitr",2),new Ingredient("Carrot",1),new Ingredient("Turnip",1),new Ingredient("Onion",1)})
 };
 /// <summary>
 /// Each value lists candidate prefab names to try in order, and its first entry equals the key, so
 /// the fallback is the canonical name; ordinal comparison keeps differently cased spellings such
 /// as "QueensJam" and "Queensjam" distinct.
 /// </summary>
 static readonly Dictionary<string,string[]> Aliases=new Dictionary<string,string[]>(StringComparer.Ordinal){{"CookedMeat",new[]{"CookedMeat","CookedBoarMeat"}},{"QueensJam",new[]{"QueensJam","Queensjam"}},{"Cloudberry",new[]{"Cloudberry","Cloudberries"}},{"MushroomYellow",new[]{"MushroomYellow","MushroomYellowCap"}},{"MushroomMagecap",new[]{"MushroomMagecap","Magecap"}},{"MushroomJotunPuffs",new[]{"MushroomJotunPuffs","JotunPuffs"}},{"ChickenEgg",new[]{"ChickenEgg","Egg"}},{"CookedBugMeat",new[]{"CookedBugMeat","CookedSeekerMeat"}},{"CookedChickenMeat",new[]{"CookedChickenMeat","ChickenMeatCooked"}},{"Vineberry",new[]{"Vineberry","VineberryCluster","Vineberries"}},{"OatFlour",new[]{"OatFlour","OatsFlour"}},{"Lingonberries",new[]{"Lingonberries","Lingonberry"}},{"FishCooked",new[]{"FishCooked","CookedFish"}},{"Poteitr",new[]{"Poteitr","PoteitrRaw"}},{"WheatFlour",new[]{"WheatFlour","PG_WheatFlour"}}};
 /// <summary>
 /// registered turns true only after all 24 prefabs exist, piesFailedWarningLogged limits the
 /// template warning to one log, nextRetry is the Time.time threshold for Update, and
 /// conversionsSubmitted makes the Jotunn conversions queue once.
 /// </summary>
 bool registered;bool piesFailedWarningLogged;float nextRetry;bool conversionsSubmitted;
 /// <summary>
 /// Resolved ingredient names that no prefab matched when the recipes were built, checked again
 /// after item registration.
 /// </summary>
 readonly HashSet<string> deferredIngredientNames=new HashSet<string>(StringComparer.Ordinal);
 /// <summary>
 /// Guarantees each still-missing ingredient is warned about only once, even though
 /// OnItemsRegistered can fire repeatedly.
 /// </summary>
 readonly HashSet<string> loggedMissingAfterRegistration=new HashSet<string>(StringComparer.Ordinal);
 /// <summary>
 /// Register listens on three events because any of them may come first, and it returns at once
 /// after success; Log is static so the static SetFloat can warn.
 /// </summary>
 internal static ManualLogSource Log;void Awake(){Log=Logger;PrefabManager.OnVanillaPrefabsAvailable+=Register;ItemManager.OnVanillaItemsAvailable+=Register;ItemManager.OnItemsRegisteredFejd+=Register;ItemManager.OnItemsRegistered+=VerifyItemsAfterDatabaseLoad;ItemManager.OnItemsRegistered+=RefreshOvens;PieceManager.OnPiecesRegistered+=RefreshOvens;Logger.LogInfo("[SybeVia R34] 12 CUSTOM pie pairs; 4 vanilla CSV recipes left untouched. Bakery registration pending.");}
 void OnDestroy(){PrefabManager.OnVanillaPrefabsAvailable-=Register;ItemManager.OnVanillaItemsAvailable-=Register;ItemManager.OnItemsRegisteredFejd-=Register;ItemManager.OnItemsRegistered-=VerifyItemsAfterDatabaseLoad;ItemManager.OnItemsRegistered-=RefreshOvens;PieceManager.OnPiecesRegistered-=RefreshOvens;}
 void Start(){if(!registered)Register();}
 /// <summary>
 /// Runs at most once every 3 seconds: before registration it retries Register, and afterwards it
 /// re-runs RefreshOvens so stations that appear later also get the pie conversions.
 /// </summary>
 void Update(){if(Time.time<nextRetry)return;nextRetry=Time.time+3f;if(!registered)Register();else{try{RefreshOvens();}catch(Exception e){Logger.LogWarning("[SybeVia] Late oven conversion retry: "+e.Message);}}}
 void VerifyItemsAfterDatabaseLoad(){
  int found=CountObjectDbPiePrefabs();
  // 24 means 12 pies times a raw and a cooked item.
  if(found!=24)Logger.LogError("[SybeVia R41] Only "+found+"/24 pie prefabs found inside ObjectDB; pie inventories may be at risk. See preceding item-registration errors.");
  else Logger.LogInfo("[SybeVia R41] Verified all 24 pies in the game ObjectDB.");
  // Only names deferred during Register are checked here, and HashSet.Add returns false for a name
  // already logged.
  foreach(string ingredient in deferredIngredientNames){if(FindPrefab(ingredient)==null && loggedMissingAfterRegistration.Add(ingredient))Logger.LogWarning("[SybeVia R41] Ingredient still unavailable after item registration: "+ingredient+". Recipes using it may be unavailable.");}
 }
 /// <summary>
 /// Looks only in ObjectDB and returns 0 when there is no instance, unlike
 /// CountAvailablePiePrefabs, which also accepts Jotunn prefabs through FindPrefab.
 /// </summary>
 static int CountObjectDbPiePrefabs(){
  int count=0;if(ObjectDB.instance==null)return 0;
  foreach(PieDef pie in Pies){
   if(ObjectDB.instance.GetItemPrefab(pie.Raw)!=null)count++;
   if(ObjectDB.instance.GetItemPrefab(pie.Cooked)!=null)count++;
  }
  return count;
 }
 static int CountAvailablePiePrefabs(){
  int count=0;
  foreach (PieDef pie in Pies) {
   if (FindPrefab(pie.Raw) != null) count++;
   if (FindPrefab(pie.Cooked) != null) count++;
  }
  return count;
 }
 /// <summary>
 /// Asks PrefabManager first and swallows any exception it throws, then falls back to ObjectDB;
 /// returns null if neither has the key.
 /// </summary>
 static GameObject FindPrefab(string key){
  GameObject go=null;
  try{go=PrefabManager.Instance.GetPrefab(key);}catch{}
  if(go==null&&ObjectDB.instance!=null)go=ObjectDB.instance.GetItemPrefab(key);
  return go;
 }
 /// <summary>
 /// For example, "Cloudberry" tries "Cloudberry" and then "Cloudberries"; if neither exists it
 /// returns "Cloudberry". Names without an alias, such as "Honey", are returned unchecked.
 /// </summary>
 static string FindIngredient(string name){
  string[] options;if(!Aliases.TryGetValue(name,out options))return name;
  foreach(string c in options)if(FindPrefab(c)!=null)return c;
  return options[0];
 }
 void Register()
 {
  if(registered)return;
  // MakeItem clones both LoxPie prefabs, so without them nothing can be built; registered stays
  // false and Update retries.
  if(FindPrefab("LoxPieUncooked")==null||FindPrefab("LoxPie")==null)
  { if(!piesFailedWarningLogged){Logger.LogWarning("[SybeVia R41] LoxPie templates unavailable. Retrying pie registration without affecting the oven/quern.");piesFailedWarningLogged=true;}return; }
  int newItems=0;
  // Prefabs that already exist are skipped, so a retry builds only the missing ones; one failing
  // item is logged and the loop continues.
  foreach(PieDef pie in Pies)foreach(bool cooked in new[]{false,true}){string key=cooked?pie.Cooked:pie.Raw;if(FindPrefab(key)!=null)continue;try{MakeItem(pie,cooked);newItems++;}catch(Exception e){Logger.LogError("[SybeVia R41] Failed to register "+key+": "+e);}}
  int registeredTotal=CountAvailablePiePrefabs();
  // A partial result leaves registered false, so recipes and conversions wait until every pie
  // exists.
  if(registeredTotal!=24){Logger.LogWarning("[SybeVia R41] Pies available "+registeredTotal+"/24 after item-registration attempt; retry scheduled. Newly added: "+newItems);return;}
  // Set before the recipe loop, so recipes are added exactly once even if some of them throw.
  registered=true;
  int recipes=0;
  foreach(PieDef pie in Pies)
  {
   try
   {
    // The recipe makes one uncooked pie at a level-1 cauldron; baking happens later through the
    // oven conversions.
    RecipeConfig c=new RecipeConfig();c.Name="Recipe_SybeVia_"+pie.Raw;c.Item=pie.Raw;c.CraftingStation="piece_cauldron";c.MinStationLevel=1;c.Amount=1;
    // An ingredient that is not found is still added under its resolved name and recorded for the
    // check after item registration.
    foreach(Ingredient i in pie.Ingredients){string actual=FindIngredient(i.Prefab);if(FindPrefab(actual)==null)deferredIngredientNames.Add(actual);c.AddRequirement(actual,i.Count,0);}
    ItemManager.Instance.AddRecipe(new CustomRecipe(c));recipes++;
   }
   catch(Exception e){Logger.LogError("[SybeVia R41] Recipe for "+pie.Name+": "+e);}
  }
  Logger.LogInfo("[SybeVia R41] Confirmed all 24 pie prefabs, registered "+recipes+" recipes.");
  if(deferredIngredientNames.Count>0)Logger.LogInfo("[SybeVia R41] Deferred ingredient lookup until item registration: "+string.Join(", ",deferredIngredientNames));
  RegisterBakingConversions();
  RefreshOvens();
 }
 void RegisterBakingConversions()
 {
  // The flag is set before the loop, so a pass with failures is not repeated.
  if(conversionsSubmitted)return;
  conversionsSubmitted=true;
  int added=0;
  foreach(PieDef pie in Pies)
   foreach(string station in new[]{"piece_oven","Piece_CobOven"})
    try{var c=new CookingConversionConfig();c.FromItem=pie.Raw;c.ToItem=pie.Cooked;c.Station=station;c.CookTime=50f;if(ItemManager.Instance.AddItemConversion(new CustomItemConversion(c)))added++;
    else Logger.LogWarning("[SybeVia R34] Conversion registration rejected: "+pie.Raw+" -> "+pie.Cooked+" on "+station);}catch(Exception e){Logger.LogWarning("[SybeVia R34] Baking conversion for "+pie.Raw+" at "+station+": "+e.Message);}
  // 12 pies on 2 stations gives the expected 24.
  Logger.LogInfo("[SybeVia R34] Queued "+added+"/"+(Pies.Length*2)+" Jotunn baking conversions (12 pies x 2 active oven prefabs).");
 }
 /// <summary>
 /// Builds one clone and throws on any failure, so the per-item catch in Register can log it and
 /// carry on.
 /// </summary>
 static void MakeItem(PieDef pie,bool cooked)
 {
  string clone=cooked?pie.Cooked:pie.Raw;string template=cooked?"LoxPie":"LoxPieUncooked";
  // The icon key is, for example, "uncooked_porkhandpie" for the raw PorkHandPie.
  var cfg=new ItemConfig{Name=cooked?pie.Name:"Uncooked "+pie.Name,Description=cooked?"Freshly baked "+pie.Name.ToLowerInvariant()+".":"Ready for the oven: "+pie.Name.ToLowerInvariant()+".",Enabled=false,StackSize=10,Icon=PieVisuals.ReadIcon((cooked?"cooked_":"uncooked_")+pie.Asset)};
  var item=new CustomItem(clone,template,cfg);if(item.ItemPrefab==null)throw new Exception("Clone returned no prefab for "+clone);
  PieVisuals.Install(item.ItemPrefab,(cooked?"cooked_":"uncooked_")+pie.Asset);
  // The icon is also written straight into m_icons after PieVisuals.Install has run on the prefab.
  ItemDrop drop=item.ItemPrefab.GetComponent<ItemDrop>();if(drop!=null&&drop.m_itemData!=null&&drop.m_itemData.m_shared!=null)drop.m_itemData.m_shared.m_icons=new Sprite[]{PieVisuals.ReadIcon((cooked?"cooked_":"uncooked_")+pie.Asset)};
  if(cooked){
   if(drop==null||drop.m_itemData==null||drop.m_itemData.m_shared==null)throw new Exception("Cooked template has no item SharedData");
   ItemDrop.ItemData.SharedData s=drop.m_itemData.m_shared;
   // The burn time is in seconds, so a pie with Minutes = 30 gets m_foodBurnTime 1800.
   SetFloat(s,"m_food",pie.Health);SetFloat(s,"m_foodStamina",pie.Stamina);SetFloat(s,"m_foodEitr",pie.Eitr);SetFloat(s,"m_foodRegen",pie.Heal);SetFloat(s,"m_foodBurnTime",pie.Minutes*60);
  }
  // A rejected item becomes an exception, and Register logs it under this key.
  if(!ItemManager.Instance.AddItem(item))throw new Exception("ItemManager rejected "+clone);
 }
 /// <summary>
 /// Finds the field whether public or not and converts the float to the field's own type; a missing
 /// field is warned about and skipped instead of throwing.
 /// </summary>
 static void SetFloat(object obj,string field,float value){FieldInfo f=obj.GetType().GetField(field,BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);if(f==null){Log.LogWarning("[SybeVia R34] Food field missing: "+field);return;}f.SetValue(obj,Convert.ChangeType(value,f.FieldType));}
 /// <summary>
 /// Checks ObjectDB first, then FindPrefab; returns the ItemDrop, or null when no prefab or no
 /// component is found.
 /// </summary>
 static ItemDrop FindItem(string key){GameObject go=null;try{if(ObjectDB.instance!=null)go=ObjectDB.instance.GetItemPrefab(key);}catch{}if(go==null)go=FindPrefab(key);return go==null?null:go.GetComponent<ItemDrop>();}
 void RefreshOvens()
 {
  // Conversions need the pie items, so this does nothing until Register has succeeded.
  if(!registered)return;
  // Unlike RegisterBakingConversions, this also patches PG_CobOven.
  TryOven("piece_oven");TryOven("Piece_CobOven");TryOven("PG_CobOven");
  // FindObjectsOfTypeAll also returns inactive objects and prefabs, so some stations patched by
  // TryOven are seen again; ApplyConversions updates entries in place, so this adds no duplicates.
  foreach(CookingStation station in Resources.FindObjectsOfTypeAll<CookingStation>())
   if(station!=null&&IsPieOven(station))try{ApplyConversions(station,station.gameObject.name);}catch(Exception e){Logger.LogWarning("[SybeVia R34] Oven patch: "+e.Message);}
 }
 void TryOven(string prefabName){GameObject prefab=FindPrefab(prefabName);if(prefab==null)return;CookingStation station=prefab.GetComponent<CookingStation>()??prefab.GetComponentInChildren<CookingStation>(true);if(station!=null)ApplyConversions(station,prefabName);}
 /// <summary>
 /// Walks from the station up through its parents, matching a name prefix regardless of case, so a
 /// "piece_oven(Clone)" instance counts, or matching the Piece display name.
 /// </summary>
 static bool IsPieOven(CookingStation station)
 {
  for(Transform node=station.transform;node!=null;node=node.parent)
  {
   string n=node.gameObject.name;if(n.StartsWith("piece_oven",StringComparison.OrdinalIgnoreCase)||n.StartsWith("Piece_CobOven",StringComparison.OrdinalIgnoreCase)||n.StartsWith("PG_CobOven",StringComparison.OrdinalIgnoreCase))return true;
   Piece p=node.GetComponent<Piece>();if(p!=null&&(p.m_name=="Cob Oven"||p.m_name=="$piece_coboven"))return true;
  }
  return false;
 }
 /// <summary>
 /// Keeps exactly one entry per pie, keyed by the name of its raw item; pies whose items cannot be
 /// found yet are skipped this pass.
 /// </summary>
 void ApplyConversions(CookingStation oven,string label)
 {
  if(oven.m_conversion==null)oven.m_conversion=new List<CookingStation.ItemConversion>();
  int added=0,updated=0;
  foreach(PieDef pie in Pies)
  {
   ItemDrop raw=FindItem(pie.Raw),cooked=FindItem(pie.Cooked);if(raw==null||cooked==null)continue;
   CookingStation.ItemConversion existing=null;
   foreach(CookingStation.ItemConversion conv in oven.m_conversion)if(conv!=null&&conv.m_from!=null&&conv.m_from.name==raw.name){existing=conv;break;}
   // An entry that points at other ItemDrop objects, or whose cook time is more than 0.1 away from
   // 50 (for example 45), is rewritten and counted as updated.
   if(existing!=null){if(existing.m_from!=raw||existing.m_to!=cooked||Math.Abs(existing.m_cookTime-50f)>0.1f){existing.m_from=raw;existing.m_to=cooked;existing.m_cookTime=50f;updated++;}}
   else{oven.m_conversion.Add(new CookingStation.ItemConversion{m_from=raw,m_to=cooked,m_cookTime=50f});added++;}
  }
  // Logs only when something changed, so the repeated passes from Update stay quiet.
  if(added>0||updated>0)Logger.LogInfo("[SybeVia R34] Oven "+label+": added "+added+" / refreshed "+updated+" pie conversions ("+oven.m_conversion.Count+" total).");
 }
}
}
