/*
 * Registers a quern building cloned from the vanilla smelter once vanilla prefabs load. Its
 * Smelter is reconfigured as a crank-fuelled mill with no roof, wind or smoke, and the crank,
 * visual, auto-output and ramp components are added. RefreshConversions fills in the
 * grain-to-flour conversions later. It runs after item and piece registration and again every
 * three seconds from Update, because the Wheat and WheatFlour clones it needs may be created after
 * the piece. The registered and processorConfigured flags gate that work.
 */
using System;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RalreRia.SybeVia.QuernCrank
{
    [BepInPlugin("ralreria.sybevia.querncrankr29", "SybeVia Hand-Crank Quern R29", "0.1.80")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("ralreria.sybevia", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class QuernCrankPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Name given to the cloned prefab; the clone source is the vanilla smelter.
        /// </summary>
        private const string EnginePrefab = "Piece_Quern";
        /// <summary>
        /// Cloned prefab kept from Register so ApplyConversions can edit its Smelter; it stays null
        /// if cloning failed.
        /// </summary>
        private GameObject engine;
        private bool registered;
        /// <summary>
        /// True only after SetupProcessor finished without throwing; until then RefreshConversions
        /// does nothing.
        /// </summary>
        private bool processorConfigured;
        /// <summary>
        /// Set before the clone is tried and never cleared, so a failed WheatFlour clone is not
        /// retried.
        /// </summary>
        private bool wheatFlourAttempted;
        /// <summary>
        /// Cleared again when creating Wheat throws, so the three-second retry in Update can try
        /// once more.
        /// </summary>
        private bool canonicalWheatAttempted;
        /// <summary>
        /// Text appended to the one-time status line when registration or processor setup did not
        /// complete.
        /// </summary>
        private string registrationStatus = "WAITING FOR PREFABS";
        private float nextRetry;
        /// <summary>
        /// Keeps the status line to a single log entry.
        /// </summary>
        private bool diagnosticShown;
        private void Awake()
        {
            // RefreshConversions listens to both item and piece registration because either may
            // finish last; it returns early until the quern exists.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            ItemManager.OnItemsRegistered += RefreshConversions;
            ItemManager.OnItemsRegistered += FinalizeRegisteredItems;
            PieceManager.OnPiecesRegistered += RefreshConversions;
            PieceManager.OnPiecesRegistered += FinalizeRegisteredPieces;
            Logger.LogInfo("[QuernCrank R29] Unified SybeVia R29 loaded. Original oven preserved, single functional Quern, final wheat prefab names.");
        }
        private void OnDestroy()
        {
            // Removes exactly the handlers added in Awake.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            ItemManager.OnItemsRegistered -= RefreshConversions;
            ItemManager.OnItemsRegistered -= FinalizeRegisteredItems;
            PieceManager.OnPiecesRegistered -= RefreshConversions;
            PieceManager.OnPiecesRegistered -= FinalizeRegisteredPieces;
        }
        private void Update()
        {
            // Every three seconds the follow-up steps run again, each in its own try, so one
            // failing step still lets the rest run.
            if (Time.time >= nextRetry)
            {
                nextRetry = Time.time + 3f;
                try { EnsureCanonicalWheat(); }
                catch (Exception ex) { Logger.LogWarning("[QuernCrank R29] Canonical Wheat retry: " + ex.Message); }
                try { RefreshConversions(); }
                catch (Exception ex) { Logger.LogWarning("[QuernCrank R29] Conversion retry: " + ex.Message); }
                try { LegacyCleanup.MigratePlayerWheat(); }
                catch (Exception ex) { Logger.LogWarning("[QuernCrank R29] Inventory migration: " + ex.Message); }
                try { QuernItemIcons.ApplyAll(); }
                catch (Exception ex) { Logger.LogWarning("[QuernCrank R29] Icon retry: " + ex.Message); }
                try { LegacyCleanup.RefreshVisibleEntries(); }
                catch (Exception ex) { Logger.LogWarning("[QuernCrank R29] Menu refresh: " + ex.Message); }
                try { LegacyCleanup.RetireOldPrefabs(); }
                catch (Exception ex) { Logger.LogWarning("[QuernCrank R29] Legacy cleanup: " + ex.Message); }
            }
            // The status is built only once, on the first frame where a local player and the
            // message HUD both exist, and it is written to the log.
            if (diagnosticShown || Player.m_localPlayer == null || MessageHud.instance == null) return;
            diagnosticShown = true;
            // Precedence example: a registered piece whose setup threw gives "ENGINE REGISTERED,
            // PROCESSOR FAILED: PIECE REGISTERED; PROCESSOR SETUP FAILED", and a missing smelter
            // gives "PLUGIN LOADED, ENGINE NOT REGISTERED: VANILLA SMELTER NOT FOUND".
            string status =
                "QUERN R29: " +
                (processorConfigured ? "HAND-CRANK QUERN REGISTERED" :
                 registered ? "ENGINE REGISTERED, PROCESSOR FAILED: " + registrationStatus :
                 "PLUGIN LOADED, ENGINE NOT REGISTERED: " + registrationStatus);
            Logger.LogInfo("[QuernCrank R29] " + status);
        }
        private void Register()
        {
            // After a successful add this returns at once. A failure before AddPiece leaves
            // registered false, so a later firing of the event tries again.
            if (registered) return;
            try
            {
                // Runs first so that Wheat may already exist when conversions are applied at the
                // end.
                EnsureCanonicalWheat();
                if (PrefabManager.Instance.GetPrefab("smelter") == null)
                {
                    registrationStatus = "VANILLA SMELTER NOT FOUND";
                    Logger.LogError("[QuernCrank R29] " + registrationStatus);
                    return;
                }
                PieceConfig p = new PieceConfig();
                p.Name = "Quern";
                p.Description = "Hand-powered quern. Holds 20 grain. Turn the crank to grind each portion of flour in 30 seconds.";
                p.PieceTable = "Hammer";
                p.Category = "Crafting";
                p.Icon = QuernItemIcons.GetIcon("Quern");
                p.CraftingStation = "piece_workbench";
                p.AddRequirement("Wood", 8, true);
                p.AddRequirement("Stone", 4, true);
                p.AddRequirement("Flint", 2, true);
                // Jotunn clones the vanilla "smelter" prefab under EnginePrefab, keeping the
                // Smelter, switches and ZNetView that SetupProcessor then reconfigures.
                CustomPiece custom = new CustomPiece(EnginePrefab, "smelter", p);
                engine = custom.PiecePrefab;
                if (engine == null) throw new Exception("Jotunn returned no cloned prefab");
                if (!PieceManager.Instance.AddPiece(custom)) throw new Exception("PieceManager.AddPiece returned FALSE");
                registered = true;
                registrationStatus = "REGISTERED";
                Logger.LogInfo("[QuernCrank R29] Verified engine piece added to Jotunn manager, prefab=" + engine.name);
                // Setup failure is caught separately. The piece stays registered, so Register will
                // not run again, and processorConfigured stays false, which keeps
                // RefreshConversions from ever filling the list.
                try
                {
                    SetupProcessor(engine);
                    processorConfigured = true;
                    Logger.LogInfo("[QuernCrank R29] Native processor configured; Quern v3 embedded visuals and ramp installed");
                }
                catch (Exception exSetup)
                {
                    registrationStatus = "PIECE REGISTERED; PROCESSOR SETUP FAILED";
                    Logger.LogError("[QuernCrank R29] Piece registered but setup failed: " + exSetup);
                }
                // First fill of the conversion list; the events and Update repeat it once more
                // items exist.
                if (processorConfigured) RefreshConversions();
            }
            catch (Exception ex)
            {
                registrationStatus = "REGISTRATION EXCEPTION";
                Logger.LogError("[QuernCrank R29] Registration exception: " + ex);
            }
        }
        /// <summary>
        /// Edits the prefab itself, so quern instances made from it carry these settings. It throws
        /// on a missing part so Register records the failure instead of half-configuring.
        /// </summary>
        private static void SetupProcessor(GameObject prefab)
        {
            if (prefab == null) throw new Exception("Cloned smelter prefab is null.");
            Smelter quern = prefab.GetComponent<Smelter>();
            if (quern == null || quern.m_addOreSwitch == null || quern.m_addWoodSwitch == null)
                throw new Exception("Native smelter, input switch, or fuel switch is missing.");
            if (prefab.GetComponent<ZNetView>() == null) throw new Exception("Native smelter has no ZNetView.");

            // Starts empty; ApplyConversions adds grain-to-flour pairs once the items exist.
            quern.m_conversion = new System.Collections.Generic.List<Smelter.ItemConversion>();
            // Fuel stands for crank turns, and one turn is consumed per flour. A full load of 20
            // grain and 20 turns therefore yields 20 flour over 20 × 30 = 600 seconds.
            quern.m_maxOre = 20;
            quern.m_secPerProduct = 30f;   // 30s per finished flour
            quern.m_maxFuel = 20;          // 20 cranks = 20 flour
            quern.m_fuelPerProduct = 1;
            quern.m_requiresRoof = false;
            quern.m_windmill = null;       // No global wind dependency
            quern.m_smokeSpawner = null;   // No smoke
            // Empty effect lists replace the smelter's cloned sound and particle effects.
            quern.m_oreAddedEffects = new EffectList();
            quern.m_fuelAddedEffects = new EffectList();
            quern.m_produceEffects = new EffectList();
            quern.m_addOreAnimationDuration = 0f;
            quern.m_spawnStack = true;
            quern.m_name = "Quern";
            QuernNoFire.DetachVisualStates(quern);
            prefab.AddComponent<QuernNoFire>();
            prefab.AddComponent<QuernCrankSwitch>();
            prefab.AddComponent<QuernV3Visuals>();
            prefab.AddComponent<QuernBatchOutput>();
            // A separate ramp switch is placed on the prefab, on the input switch's layer, and set
            // as the smelter's empty-output switch; QuernRampCollection then replaces its use and
            // hover handlers.
            GameObject ramp = new GameObject("QuernV3_FlourRamp_Switch");
            ramp.transform.SetParent(prefab.transform, false);
            ramp.transform.localPosition = new Vector3(0f, 2.047619f, 1.3809524f);
            ramp.layer = quern.m_addOreSwitch.gameObject.layer;
            BoxCollider rampCollider = ramp.AddComponent<BoxCollider>();
            rampCollider.isTrigger = false;
            rampCollider.size = new Vector3(1.0f, 0.5476191f, 0.7619048f);
            Switch rampSwitch = ramp.AddComponent<Switch>();
            rampSwitch.m_name = "Flour collection ramp";
            // A negative repeat interval stops a held key from firing the switch repeatedly.
            rampSwitch.m_holdRepeatInterval = -1f;
            quern.m_emptyOreSwitch = rampSwitch;
            ramp.AddComponent<QuernRampCollection>();
            // Scale is applied to the whole prefab last, so the ramp's local offset and collider
            // size scale with it.
            prefab.transform.localScale = Vector3.one * QuernV3Visuals.NativeScale;
        }

        /// <summary>
        /// Runs after Jotunn registers pieces. The same two cleanup calls also run after items
        /// register and every three seconds, and failures are only logged.
        /// </summary>
        private void FinalizeRegisteredPieces()
        {
            try
            {
                LegacyCleanup.RefreshVisibleEntries();
                LegacyCleanup.RetireOldPrefabs();
                Logger.LogInfo("[QuernCrank R29] Finalized piece menu + oven icon/description");
            }
            catch (Exception ex) { Logger.LogWarning("[QuernCrank R29] Finalizing pieces: " + ex.Message); }
        }
        private void FinalizeRegisteredItems()
        {
            try
            {
                LegacyCleanup.RefreshVisibleEntries();
                LegacyCleanup.RetireOldPrefabs();
                Logger.LogInfo("[QuernCrank R29] Finalized inventory wheat icons and legacy wheat registration");
            }
            catch (Exception ex) { Logger.LogWarning("[QuernCrank R29] Finalizing items: " + ex.Message); }
        }
        /// <summary>
        /// Called from both registration events, from Register and from Update. The order matters:
        /// the wheat items must exist before ApplyConversions looks them up.
        /// </summary>
        private void RefreshConversions()
        {
            if (!registered || !processorConfigured) return;
            try
            {
                EnsureCanonicalWheat();
                EnsureWheatFlour();
                ApplyConversions(engine);
                try { QuernItemIcons.ApplyAll(); }
                catch (Exception exIcon) { Logger.LogWarning("[QuernCrank R29] Icons: " + exIcon); }
                try
                {
                    // Sparkles are attached to the Wheat and WheatFlour prefabs on every run, and
                    // each prefab is looked up afresh.
                    ItemDrop wheat = GetItem("Wheat");
                    if (wheat != null) QuernItemSparkles.Attach(wheat.gameObject);
                    ItemDrop wheatFlour = GetItem("WheatFlour");
                    if (wheatFlour != null) QuernItemSparkles.Attach(wheatFlour.gameObject);
                }
                catch (Exception exSparkle) { Logger.LogWarning("[QuernCrank R29] Item sparkles: " + exSparkle); }
            }
            catch (Exception ex) { Logger.LogError("[QuernCrank R29] Flour conversions: " + ex); }
        }

        /// <summary>
        /// Tries each name in order, first in Jotunn's prefab registry and then in ObjectDB, and
        /// returns the first prefab that has an ItemDrop. For example, GetItem("Oats", "Oat") falls
        /// back to "Oat" only when "Oats" is missing or has no ItemDrop. Returns null if no name
        /// matches.
        /// </summary>
        private static ItemDrop GetItem(params string[] names)
        {
            foreach (string name in names)
            {
                GameObject go = PrefabManager.Instance.GetPrefab(name);
                if (go == null && ObjectDB.instance != null) go = ObjectDB.instance.GetItemPrefab(name);
                if (go == null) continue;
                ItemDrop item = go.GetComponent<ItemDrop>();
                if (item != null) return item;
            }
            return null;
        }


        private void EnsureCanonicalWheat()
        {
            // Creates a "Wheat" item cloned from PG_Wheat only when Wheat is absent and no attempt
            // has been made yet.
            if (GetItem("Wheat") != null || canonicalWheatAttempted) return;
            // Without PG_Wheat the flag stays clear, so a later retry can still create Wheat once
            // PG_Wheat appears.
            if (GetItem("PG_Wheat") == null) return;
            canonicalWheatAttempted = true;
            try
            {
                ItemConfig cfg = new ItemConfig();
                cfg.Name = "Wheat";
                cfg.Description = "Harvested wheat. Grind it into flour using the quern.";
                cfg.Enabled = false;
                CustomItem canonical = new CustomItem("Wheat", "PG_Wheat", cfg);
                ItemManager.Instance.AddItem(canonical);
                Logger.LogInfo("[QuernCrank R29] Created canonical Wheat item from existing PG_Wheat prefab.");
            }
            catch (Exception ex)
            {
                canonicalWheatAttempted = false;
                Logger.LogWarning("[QuernCrank R29] Wheat alias creation failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Clones BarleyFlour as WheatFlour only when WheatFlour is absent and BarleyFlour exists;
        /// the attempt flag is set first and kept even if the clone throws.
        /// </summary>
        private void EnsureWheatFlour()
        {
            if (GetItem("WheatFlour") != null || wheatFlourAttempted) return;
            if (GetItem("BarleyFlour") == null) return;
            wheatFlourAttempted = true;
            try
            {
                ItemConfig cfg = new ItemConfig();
                cfg.Name = "Wheat Flour";
                cfg.Description = "Stone-ground wheat flour for pies and bread.";
                cfg.Enabled = false;
                CustomItem flour = new CustomItem("WheatFlour", "BarleyFlour", cfg);
                // Embed the bag model before the clone is registered.
                try { WheatFlourBagVisuals.Install(flour.ItemPrefab); }
                catch (Exception exBag) { Logger.LogWarning("[QuernCrank R29] Wheat bag visuals: " + exBag); }
                // Sparkles are also added to the clone before AddItem, and a failure in either
                // visual step still lets the item be added.
                try { QuernItemSparkles.Attach(flour.ItemPrefab); }
                catch (Exception exSparkle) { Logger.LogWarning("[QuernCrank R29] Wheat flour sparkles: " + exSparkle); }
                ItemManager.Instance.AddItem(flour);
                Logger.LogInfo("[QuernCrank R29] Added WheatFlour with custom OBJ bag model and distinct sack icon.");
            }
            catch (Exception ex) { Logger.LogWarning("[QuernCrank R29] Wheat flour clone failed: " + ex); }
        }

        /// <summary>
        /// Keeps the quern's conversion list in step with the grains and flours that currently
        /// exist, rebuilding it only when a wanted pair is missing or the list is empty.
        /// </summary>
        private void ApplyConversions(GameObject prefab)
        {
            if (prefab == null) return;
            Smelter quern = prefab.GetComponent<Smelter>();
            if (quern == null) return;

            ItemDrop barley = GetItem("Barley");
            ItemDrop barleyFlour = GetItem("BarleyFlour");
            ItemDrop oats = GetItem("Oats", "Oat");
            ItemDrop oatFlour = GetItem("OatFlour", "OatsFlour");
            ItemDrop wheat = GetItem("Wheat");
            ItemDrop pgWheat = GetItem("PG_Wheat");
            ItemDrop wheatFlour = GetItem("WheatFlour");

            if (quern.m_conversion == null)
                quern.m_conversion = new System.Collections.Generic.List<Smelter.ItemConversion>();

            // The list is rebuilt only when it is out of step. A missing Wheat or PG_Wheat counts
            // as satisfied, so with only PG_Wheat present the list is kept once it holds PG_Wheat
            // to WheatFlour. Barley and oats count as satisfied while grain or flour is missing.
            // Without WheatFlour, the list is always rebuilt.
            bool desired = wheatFlour != null;
            if (desired)
            {
                bool hasCanonical = wheat == null;
                bool hasCompat = pgWheat == null;
                bool hasBarley = barley == null || barleyFlour == null;
                bool hasOats = oats == null || oatFlour == null;
                foreach (Smelter.ItemConversion c in quern.m_conversion)
                {
                    if (wheat != null && c.m_from == wheat && c.m_to == wheatFlour) hasCanonical = true;
                    if (pgWheat != null && c.m_from == pgWheat && c.m_to == wheatFlour) hasCompat = true;
                    if (c.m_from == barley && c.m_to == barleyFlour) hasBarley = true;
                    if (c.m_from == oats && c.m_to == oatFlour) hasOats = true;
                }
                // The count check forces a rebuild of an empty list even when missing items
                // satisfied every flag. Example: WheatFlour exists but no grain does, so all flags
                // start true; the list is empty, so it is cleared and rebuilt, again with 0 pairs.
                desired = hasCanonical && hasCompat && hasBarley && hasOats && quern.m_conversion.Count > 0;
            }
            if (desired) return;
            quern.m_conversion.Clear();
            // Stock ItemConversion has no quantity field: one grain -> one flour.
            AddConversion(quern, barley, barleyFlour);
            AddConversion(quern, oats, oatFlour);
            AddConversion(quern, wheat, wheatFlour);
            // PG_Wheat is also mapped when it is a different item from Wheat. Example with barley,
            // both flours and both wheats present but no oats: Barley→BarleyFlour,
            // Wheat→WheatFlour, PG_Wheat→WheatFlour, count 3.
            if (pgWheat != null && pgWheat != wheat) AddConversion(quern, pgWheat, wheatFlour);
            Logger.LogInfo("[QuernCrank R29] " + prefab.name + ": conversion count=" + quern.m_conversion.Count +
                "; barley=" + (barley != null && barleyFlour != null) +
                "; oats=" + (oats != null && oatFlour != null) +
                "; Wheat=" + (wheat != null && wheatFlour != null) +
                "; PG_Wheat compatibility=" + (pgWheat != null && wheatFlour != null));
        }

        /// <summary>
        /// Skips a pair with a missing side, so the list holds only complete pairs.
        /// </summary>
        private static void AddConversion(Smelter mill, ItemDrop from, ItemDrop to)
        {
            if (from == null || to == null) return;
            mill.m_conversion.Add(new Smelter.ItemConversion { m_from = from, m_to = to });
        }
    }
}
