/*
 * Adds three effects to a cooking station object: a scaled-down flame cloned from the "fire_pit"
 * prefab, a chimney SmokeSpawner copied from that prefab, and a visible model of the pie stored in
 * slot 0. Each behaviour finds the CookingStation and ZNetView on its own object or inactive
 * children, and installs itself in Start or OnEnable. If the prefab or a needed part is not ready
 * yet, Update retries on a timer. The flame and the smoke poll fuel every frame through the same
 * two-source reading and switch only when the over-0.025 state changes. The pie display instead
 * polls the slot's ZDO values four times a second.
 */
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace RalreRia.SybeVia.CobOvenS1
{
    // Hearth flame: half-scale native Campfire|fire_pit continuous flame clone.
    // No smoke systems are cloned here.
    public sealed class HearthFlame : MonoBehaviour
    {
        private static readonly BepInEx.Logging.ManualLogSource Log =
            BepInEx.Logging.Logger.CreateLogSource("SybeVia S11 Hearth");

        /// <summary>
        /// Looked up once for the type, at any visibility and with no parameters; if it is null,
        /// Fuel falls back to the ZDO value alone.
        /// </summary>
        private static readonly MethodInfo GetFuelMethod =
            typeof(CookingStation).GetMethod(
                "GetFuel",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                System.Type.EmptyTypes,
                null);

        /// <summary>
        /// Live clones parented under fx; if install fails, fx is destroyed and this list is
        /// emptied, so it never holds orphans.
        /// </summary>
        private readonly System.Collections.Generic.List<ParticleSystem> emitters = new System.Collections.Generic.List<ParticleSystem>();
        private CookingStation station;
        private ZNetView view;
        private GameObject fx;
        private Light hearthLight;
        /// <summary>
        /// installed becomes true only after at least one flame emitter is cloned; lit remembers
        /// the last state applied, so Update touches the particles only when fuel crosses the
        /// threshold.
        /// </summary>
        private bool installed, lit;
        /// <summary>
        /// Earliest Time.time at which Update calls Install again while installed is false.
        /// </summary>
        private float nextCheck;

        private void Start()
        {
            Install();
        }

        /// <summary>
        /// Install returns at once once installed, so overlapping calls from Start and OnEnable do
        /// no extra work.
        /// </summary>
        private void OnEnable()
        {
            if (!installed)
            {
                Install();
            }
        }

        /// <summary>
        /// Returns true for null and for any system where the transform or an ancestor up to the
        /// root, or the renderer's material, has a smoke-like name; e.g. a system named "Flames"
        /// under a parent named "Smoke" is rejected because the loop climbs the parents.
        /// </summary>
        private static bool SmokeFX(ParticleSystem ps)
        {
            if (ps == null) return true;
            for (Transform t = ps.transform; t != null; t = t.parent)
            {
                string name = (t.name ?? "").ToLowerInvariant();
                if (name.Contains("smoke") || name.Contains("steam") || name.Contains("soot") || name.Contains("smokeball")) return true;
            }
            ParticleSystemRenderer prs = ps.GetComponent<ParticleSystemRenderer>();
            string mat = (prs != null && prs.sharedMaterial != null ? prs.sharedMaterial.name : "").ToLowerInvariant();
            return mat.Contains("smoke") || mat.Contains("steam") || mat.Contains("soot");
        }

        /// <summary>
        /// Smoke, a missing renderer or material, and burst, spark or ember names all give -1000;
        /// other systems add points. Example: name "Fire", material without flame or fire, looping,
        /// rate 5 gives 8+8+10 = 26. That is below Install's cutoff of 30, so a flame material or
        /// flame name is needed to qualify.
        /// </summary>
        private static int FlameScore(ParticleSystem ps)
        {
            if (SmokeFX(ps)) return -1000;
            string name = (ps.name ?? "").ToLowerInvariant();
            ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
            if (renderer == null || renderer.sharedMaterial == null) return -1000;
            string mat = renderer.sharedMaterial.name.ToLowerInvariant();
            if (name.Contains("burst") || name.Contains("explos") || name.Contains("cinder") ||
                name.Contains("spark") || name.Contains("ember") || name.Contains("firework") ||
                mat.Contains("burst") || mat.Contains("explos") || mat.Contains("spark") ||
                mat.Contains("ember") || mat.Contains("cinder")) return -1000;
            int score = 0;
            if (mat.Contains("flame")) score += 30;
            if (mat.Contains("fire")) score += 15;
            if (name.Contains("flame")) score += 25;
            if (name.Contains("fire") || name.Contains("burn")) score += 8;
            var main = ps.main;
            if (main.loop) score += 8;
            var emission = ps.emission;
            if (emission.enabled && emission.rateOverTime.constantMax > 0.02f) score += 10;
            // A steady rate of 0.02 or less costs 100 points, so a system with no real continuous
            // emission drops under the cutoff whatever its names.
            if (emission.rateOverTime.constantMax <= 0.02f) score -= 100;
            return score;
        }

        /// <summary>
        /// Creates the warm point light once, at intensity 0; Update alone sets its brightness from
        /// fuel.
        /// </summary>
        private void EnsureLight()
        {
            if (hearthLight != null) return;
            GameObject go = new GameObject("S11_WarmHearthLight");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, 0.86f, -0.48f);
            hearthLight = go.AddComponent<Light>();
            hearthLight.type = LightType.Point;
            hearthLight.color = new Color(1f, .50f, .23f);
            hearthLight.range = 5f;
            hearthLight.intensity = 0f;
            hearthLight.shadows = LightShadows.None;
        }

        private void Install()
        {
            if (installed) return;
            // Without a CookingStation, Install returns with installed still false, and Update
            // tries again every 3 seconds.
            station = GetComponent<CookingStation>() ?? GetComponentInChildren<CookingStation>(true);
            view = GetComponent<ZNetView>() ?? GetComponentInChildren<ZNetView>(true);
            if (station == null) return;
            EnsureLight();
            try
            {
                // A null prefab returns early; Update has already set the next attempt 3 seconds
                // out.
                GameObject prefab = PrefabManager.Instance.GetPrefab("fire_pit");
                if (prefab == null)
                {
                    Log.LogWarning("fire_pit missing: retrying");
                    return;
                }
                ParticleSystem[] all = prefab.GetComponentsInChildren<ParticleSystem>(true);
                System.Collections.Generic.List<ParticleSystem> candidates = new System.Collections.Generic.List<ParticleSystem>();
                foreach (ParticleSystem ps in all) if (FlameScore(ps) >= 30) candidates.Add(ps);
                // The list is sorted by descending score, so the best flame is at index 0 and the
                // clone loop takes at most the top three.
                candidates.Sort((a, b) => FlameScore(b).CompareTo(FlameScore(a)));
                if (candidates.Count == 0)
                {
                    Log.LogError("Campfire has no continuous flame emitter. Found " + all.Length + " particle systems. See S8 diagnostics; no unrelated FX will be substituted.");
                    // Update sets nextCheck to now+3 before calling Install, and this line
                    // overrides that to now+5, so this case retries every 5 seconds.
                    nextCheck = Time.time + 5f;
                    return;
                }
                // The container scale (0.5, 0.25, 0.5) halves the width and depth and quarters the
                // height of everything cloned under it.
                fx = new GameObject("S11_HalfScale_CampfireContinuousFlames"); fx.transform.SetParent(transform, false); fx.transform.localPosition = new Vector3(0f,.72f,-0.43f); fx.transform.localRotation = Quaternion.identity; fx.transform.localScale = new Vector3(.5f,.25f,.5f);
                int max = Mathf.Min(candidates.Count, 3);
                for (int i = 0; i < max; i++)
                {
                    ParticleSystem source = candidates[i];
                    GameObject go = Object.Instantiate(source.gameObject);
                    go.name = "S11_CampfireNativeFlame_" + i;
                    // Children are removed from the last index down, so the remaining indices stay
                    // valid; only the root system of each source is kept. DestroyImmediate lets
                    // the component scans below see the result in the same frame.
                    for (int child = go.transform.childCount - 1; child >= 0; child--)
                    {
                        Object.DestroyImmediate(go.transform.GetChild(child).gameObject);
                    }
                    // Script components on the clone's root are removed. Colliders and lights are
                    // only disabled, so the clone adds no physics or second light of its own.
                    foreach (MonoBehaviour behaviour in go.GetComponents<MonoBehaviour>())
                    {
                        if (behaviour != null)
                        {
                            Object.DestroyImmediate(behaviour);
                        }
                    }
                    foreach (SmokeSpawner spawner in go.GetComponents<SmokeSpawner>())
                    {
                        if (spawner != null)
                        {
                            Object.DestroyImmediate(spawner);
                        }
                    }
                    foreach (Collider collider in go.GetComponents<Collider>())
                    {
                        if (collider != null)
                        {
                            collider.enabled = false;
                        }
                    }
                    foreach (Light light in go.GetComponents<Light>())
                    {
                        if (light != null)
                        {
                            light.enabled = false;
                        }
                    }
                    go.transform.SetParent(fx.transform,false);
                    // The clone keeps its offset from the fire_pit root. E.g. a source at
                    // prefab-local (0, 0.4, 0) sits at fx-local (0, 0.4, 0), which the 0.25
                    // y-scale turns into 0.1 above fx, or y 0.82 on the hearth.
                    go.transform.localPosition = prefab.transform.InverseTransformPoint(source.transform.position);
                    go.transform.localRotation = Quaternion.identity;
                    go.transform.localScale = Vector3.one;
                    // The clone is active, but fx is still its parent and gets hidden after the
                    // loop, so nothing plays until Update lights it.
                    go.SetActive(true);
                    ParticleSystem liveSystem = go.GetComponent<ParticleSystem>();
                    if (liveSystem == null) { Object.Destroy(go); continue; }
                    ParticleSystem.MainModule main = liveSystem.main;
                    // Looping is forced on and playOnAwake off, so playback starts only from
                    // Update's Play. Hierarchy scaling makes the fx scale apply to the particles.
                    main.loop = true;
                    main.playOnAwake = false;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    ParticleSystem.EmissionModule emission = liveSystem.emission;
                    emission.enabled = true;
                    ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
                    if (renderer != null) renderer.enabled = true;
                    emitters.Add(liveSystem);
                    Log.LogInfo("Native campfire flame selected: " + source.name + ", material=" + (renderer != null && renderer.sharedMaterial != null ? renderer.sharedMaterial.name : "none") + ", original emission=" + emission.rateOverTime.constantMax);
                }
                // If no clone survived, fx is removed and installed stays false, so the timed
                // retry in Update runs again.
                if (emitters.Count == 0) { Object.Destroy(fx); fx = null; Log.LogError("No usable campfire flame components cloned"); return; }
                // fx starts hidden while lit is false, so the first Update with fuel over the
                // threshold switches it on.
                fx.SetActive(false);
                installed = true;
                Log.LogInfo("S11 ready: " + emitters.Count + " continuous original campfire flame emitter(s) at 50% scale; ZERO native smoke systems cloned");
            }
            catch (System.Exception ex) { if (fx != null) Object.Destroy(fx); fx = null; emitters.Clear(); Log.LogError("Unable to install campfire flame: " + ex); }
        }
        /// <summary>
        /// Starts at -1 and takes the larger of the station's GetFuel result and the ZDO fuel
        /// float, each guarded on its own. E.g. reflection missing and ZDO 2 gives 2; if both fail,
        /// the -1 is clamped to 0, which reads as unlit.
        /// </summary>
        private float Fuel()
        {
            float fuel = -1f;
            try
            {
                if (GetFuelMethod != null && station != null)
                {
                    fuel = System.Convert.ToSingle(
                        GetFuelMethod.Invoke(station, null));
                }
            }
            catch (System.Exception)
            {
            }
            try
            {
                if (view == null) view = GetComponent<ZNetView>() ?? GetComponentInChildren<ZNetView>(true);
                if (view != null && view.GetZDO() != null)
                {
                    fuel = Mathf.Max(fuel, view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f));
                }
            }
            catch (System.Exception)
            {
            }
            return Mathf.Max(0f, fuel);
        }

        private void Update()
        {
            if (hearthLight == null) EnsureLight();
            // Fuel of 0.025 or less counts as out.
            bool on = Fuel() > .025f;
            // The flicker swings between 2.04 and 2.36 with a period of about 0.79 s. The light
            // follows fuel even before the flames are installed.
            if (hearthLight != null) hearthLight.intensity = on ? 2.2f + .16f * Mathf.Sin(Time.time*8f) : 0f;
            if (!installed)
            {
                // Uninstalled retries happen at most every 3 seconds; the no-candidate case pushes
                // this to 5.
                if (Time.time >= nextCheck)
                {
                    nextCheck = Time.time + 3f;
                    Install();
                }
                return;
            }
            // Particle state changes only on a transition, so a steady fuel level does not restart
            // the flames every frame.
            if (on != lit)
            {
                lit = on;
                fx.SetActive(lit);
                foreach (ParticleSystem ps in emitters)
                {
                    if (ps == null) continue;
                    // Clear before Play restarts each emitter from empty. StopEmittingAndClear
                    // removes live particles at once instead of letting them fade out.
                    if (lit) { ps.gameObject.SetActive(true); ps.Clear(true); ps.Play(true); }
                    else ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
                Log.LogInfo("S11 campfire flames " + (lit ? "ON" : "OFF") + ", fuel=" + Fuel());
            }
        }
    }

    // One disabled native SmokeSpawner at the chimney, enabled only while fuel is positive.
    public sealed class PhysicalChimneySmoke : MonoBehaviour
    {
        private static readonly BepInEx.Logging.ManualLogSource Log =
            BepInEx.Logging.Logger.CreateLogSource("SybeVia S11 PhysicalSmoke");

        /// <summary>
        /// Same lookup as in HearthFlame; if it is null, fuel comes only from the ZDO.
        /// </summary>
        private static readonly MethodInfo GetFuelMethod =
            typeof(CookingStation).GetMethod(
                "GetFuel",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                System.Type.EmptyTypes,
                null);

        private CookingStation station;
        private ZNetView view;
        private SmokeSpawner spawner;
        /// <summary>
        /// The holder object this component creates and owns; OnDestroy destroys it.
        /// </summary>
        private GameObject source;
        private float retryAt;
        /// <summary>
        /// The spawner state last applied, compared against fuel in Update so the spawner is
        /// toggled only on change.
        /// </summary>
        private bool active;
        /// <summary>
        /// Counts attempts that found no usable reference spawner, to limit warnings to the first
        /// three.
        /// </summary>
        private int attempts;

        private void Start()
        {
            Install();
        }

        private void OnEnable()
        {
            if (spawner == null)
            {
                Install();
            }
        }

        /// <summary>
        /// Same reading as HearthFlame.Fuel: the larger of GetFuel and the ZDO fuel, clamped to 0
        /// or more.
        /// </summary>
        private float Fuel()
        {
            float fuel = -1f;
            try
            {
                if (GetFuelMethod != null && station != null)
                {
                    fuel = System.Convert.ToSingle(
                        GetFuelMethod.Invoke(station, null));
                }
            }
            catch (System.Exception)
            {
            }
            try
            {
                if (view == null) view = GetComponent<ZNetView>() ?? GetComponentInChildren<ZNetView>(true);
                if (view != null && view.GetZDO() != null)
                {
                    fuel = Mathf.Max(fuel, view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f));
                }
            }
            catch (System.Exception)
            {
            }
            return Mathf.Max(fuel, 0f);
        }

        /// <summary>
        /// A non-null spawner marks success. Every early return or exception leaves it null, so
        /// Update keeps retrying every 5 seconds.
        /// </summary>
        private void Install()
        {
            if (spawner != null) return;
            station = GetComponent<CookingStation>() ?? GetComponentInChildren<CookingStation>(true);
            view = GetComponent<ZNetView>() ?? GetComponentInChildren<ZNetView>(true);
            if (station == null) return;
            GameObject holder = null;
            try
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab("fire_pit");
                if (prefab == null)
                {
                    retryAt = Time.time + 5f;
                    return;
                }
                SmokeSpawner reference = null;
                // Takes the first SmokeSpawner in the fire_pit hierarchy, inactive ones included,
                // that has a smoke prefab set.
                foreach (SmokeSpawner candidate in prefab.GetComponentsInChildren<SmokeSpawner>(true))
                {
                    if (candidate != null && candidate.m_smokePrefab != null)
                    {
                        reference = candidate;
                        break;
                    }
                }
                if (reference == null)
                {
                    retryAt = Time.time + 5f;
                    if (++attempts <= 3)
                    {
                        Log.LogWarning("Campfire physical SmokeSpawner not yet available; retrying");
                    }
                    return;
                }
                holder = new GameObject("S11_RealSmokeBallSpawner_AtChimney");
                // The holder is made inactive before AddComponent, so the new spawner's Awake runs
                // only on activation, after its fields are copied.
                holder.SetActive(false);
                holder.transform.SetParent(transform, false);
                holder.transform.localPosition = new Vector3(0f, 1.9f, 0.2f);
                holder.transform.localRotation = Quaternion.identity;
                holder.transform.localScale = Vector3.one;
                SmokeSpawner created = holder.AddComponent<SmokeSpawner>();
                // The spawner stays disabled after activation until Update sees fuel over the
                // threshold.
                created.enabled = false;
                created.m_smokePrefab = reference.m_smokePrefab;
                // The interval is doubled, so a reference interval of 1.5 s becomes 3 s between
                // spawns.
                created.m_interval = reference.m_interval * 2f;
                created.m_testRadius = reference.m_testRadius;
                created.m_spawnRadius = 0f;
                created.m_stopFireOnStart = false;
                holder.SetActive(true);
                source = holder; spawner = created; active = false;
                Log.LogInfo("Physical SmokeSpawner installed at chimney: SmokeBall=" + (created.m_smokePrefab != null ? created.m_smokePrefab.name : "MISSING") + ", interval=" + created.m_interval + ", test radius=" + created.m_testRadius + ", local point=(0,1.90,0.20); no cosmetic plume; hearth fire unchanged");
            }
            catch (System.Exception ex)
            {
                // On failure the partly built holder is destroyed and both fields are cleared, so
                // the next retry starts from nothing.
                if (holder != null) Object.Destroy(holder);
                source = null;
                spawner = null;
                retryAt = Time.time + 5f;
                Log.LogError("Could not install physical chimney smoke: " + ex);
            }
        }

        private void Update()
        {
            if (spawner == null)
            {
                // Retries happen every 5 seconds. retryAt starts at 0, so the first Update after a
                // failed Start tries again at once.
                if (Time.time >= retryAt) { retryAt = Time.time + 5f; Install(); }
                return;
            }
            bool on = Fuel() > .025f;
            if (on != active)
            {
                active = on;
                spawner.enabled = on;
                Log.LogInfo("Physical chimney smoke " + (active?"ON":"OFF") + "; fuel=" + Fuel() + "; SmokeBall spawner=" + spawner.enabled);
            }
        }

        private void OnDestroy()
        {
            // The spawner is disabled first, then its holder is destroyed.
            if (spawner != null) spawner.enabled = false;
            if (source != null) Object.Destroy(source);
        }
    }

    /// <summary>
    /// Shows a model of the pie held in the station's first slot on a fixed shelf point. It also
    /// hides the renderers under the station's own slot transforms while a listed pie is there.
    /// </summary>
    public sealed class PieDisplay : MonoBehaviour
    {
        private static readonly BepInEx.Logging.ManualLogSource Log =
            BepInEx.Logging.Logger.CreateLogSource("SybeVia S11 PieDisplay");

        /// <summary>
        /// Only these exact, case-sensitive names are drawn. Any other slot content clears the
        /// display.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<
            string> PieNames =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
            {
                "UncookedPorkHandPie", "PorkHandPie",
                "UncookedMixedBerryPie", "MixedBerryPie",
                "UncookedVegetablePie", "VegetablePie",
                "UncookedWolfMeatPie", "WolfMeatPie",
                "UncookedSweetChutneyPie", "SweetChutneyPie",
                "UncookedMushroomPie", "MushroomPie",
                "UncookedSavoryQuiche", "SavoryQuiche",
                "UncookedSeekerMeatPie", "SeekerMeatPie",
                "UncookedChickenPotPie", "ChickenPotPie",
                "UncookedVenisonPie", "VenisonPie",
                "UncookedFourBerryGalette", "FourBerryGalette",
                "UncookedNordicFishPie", "NordicFishPie"
            };

        private ZNetView view;
        private CookingStation station;
        private Transform anchor;
        private GameObject visible;
        /// <summary>
        /// The name last passed to Draw, whether or not a model was made, so a failed draw is not
        /// repeated every poll.
        /// </summary>
        private string shownName = "";
        private float nextCheck, retryPie;
        /// <summary>
        /// Counts failed slot0 reads, so only the first two are logged.
        /// </summary>
        private int diagnostics;

        private void Start()
        {
            Setup();
        }

        /// <summary>
        /// Runs once per anchor: it creates the child transform that holds the pie model, at local
        /// (0, 0.99, -0.37) on this object.
        /// </summary>
        private void Setup()
        {
            if (anchor != null) return;
            station = GetComponent<CookingStation>() ??
                GetComponentInChildren<CookingStation>(true);
            view = GetComponent<ZNetView>() ??
                GetComponentInChildren<ZNetView>(true);
            // Internal shelf display, independent of the vanilla attach transform.
            GameObject go = new GameObject("S11_TrueSizePieDisplay_IndependentOfVanillaAttach");
            anchor = go.transform;
            anchor.SetParent(transform, false);
            anchor.localPosition = new Vector3(0f, .99f, -.37f);
            anchor.localRotation = Quaternion.identity;
            anchor.localScale = Vector3.one;
        }

        /// <summary>
        /// Returns the first transform, the root included, whose name starts with the SybeVia_R34_
        /// prefix, or null if none has it.
        /// </summary>
        private static Transform PieHolder(Transform root)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t == null) continue;
                string n = t.name;
                if (n.StartsWith("SybeVia_R34_", System.StringComparison.Ordinal))
                {
                    return t;
                }
            }

            return null;
        }

        /// <summary>
        /// Tries ObjectDB first, then PrefabManager. Each step swallows exceptions, so the result
        /// is just null on any failure.
        /// </summary>
        private static GameObject Resolve(string name)
        {
            GameObject prefab = null;

            try
            {
                if (ObjectDB.instance != null)
                {
                    prefab = ObjectDB.instance.GetItemPrefab(name);
                }
            }
            catch (System.Exception)
            {
            }

            try
            {
                if (prefab == null) prefab = PrefabManager.Instance.GetPrefab(name);
            }
            catch (System.Exception)
            {
            }

            return prefab;
        }

        /// <summary>
        /// Disables every mesh and skinned mesh renderer under each station slot, inactive children
        /// included.
        /// </summary>
        private void HideVanillaSlotPie()
        {
            if (station == null || station.m_slots == null) return;

            foreach (Transform slot in station.m_slots)
            {
                if (slot == null) continue;

                foreach (MeshRenderer r in
                    slot.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (r != null) r.enabled = false;
                }

                foreach (SkinnedMeshRenderer r in
                    slot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (r != null) r.enabled = false;
                }
            }
        }

        /// <summary>
        /// Destroys any previous model and records the name first. So an empty, unknown or
        /// unresolvable name leaves nothing shown and is not drawn again until the name changes or
        /// the retry in Update fires.
        /// </summary>
        private void Draw(string name)
        {
            if (visible != null) Object.Destroy(visible);

            visible = null;
            shownName = name;
            if (string.IsNullOrEmpty(name) || !PieNames.Contains(name)) return;

            GameObject item = Resolve(name);
            if (item == null)
            {
                Log.LogWarning("No item prefab for oven slot: " + name);
                return;
            }

            Transform holder = PieHolder(item.transform);
            if (holder == null)
            {
                Log.LogWarning(
                    "R41 3D holder missing on " + name +
                    "; cannot show oven model");
                return;
            }

            // Only the holder subtree is copied, not the whole item prefab, and it is placed at
            // the anchor's origin at 0.8 scale.
            visible = Object.Instantiate(holder.gameObject);
            visible.name = "S11_Visible_" + name;
            visible.transform.SetParent(anchor, false);
            visible.transform.localPosition = Vector3.zero;
            visible.transform.localRotation = Quaternion.identity;
            visible.transform.localScale = Vector3.one * .8f;
            visible.SetActive(true);

            int renderers = 0;
            foreach (MeshRenderer r in
                visible.GetComponentsInChildren<MeshRenderer>(true))
            {
                r.enabled = true;
                renderers++;
            }

            // The slot renderers are hidden only after a model exists, so a failed draw leaves
            // them visible.
            HideVanillaSlotPie();
            Log.LogInfo(
                "Showing " + name + " using " + renderers +
                " existing R41 mesh renderers at 80% scale, internal shelf y=0.99 z=-0.37");
        }

        private void Update()
        {
            if (Time.time < nextCheck) return;

            // Polls every 0.25 s instead of every frame.
            nextCheck = Time.time + 0.25f;
            if (anchor == null) Setup();

            if (view == null) view = GetComponent<ZNetView>() ??
                GetComponentInChildren<ZNetView>(true);
            // Without a ZDO there is nothing to read, and the current model is left as it is.
            if (view == null || view.GetZDO() == null) return;

            string raw = "";
            try
            {
                raw = view.GetZDO().GetString("slot0", "");
            }
            catch (System.Exception ex)
            {
                if (diagnostics++ < 2)
                {
                    Log.LogWarning("Unable to read slot0: " + ex.Message);
                }
                return;
            }

            int status = 0;
            try
            {
                status = view.GetZDO().GetInt("slotstatus0", 0);
            }
            catch (System.Exception)
            {
            }

            string wanted = raw;
            // With status 1, the Uncooked prefix is dropped; e.g. "UncookedVenisonPie" with status
            // 1 is drawn as "VenisonPie". Any other status shows the raw name.
            if (status == 1 && raw.StartsWith("Uncooked", System.StringComparison.Ordinal))
            {
                wanted = raw.Substring("Uncooked".Length);
            }

            if (wanted != shownName)
            {
                Draw(wanted);
            }
            else if (PieNames.Contains(wanted) && visible == null && Time.time > retryPie)
            {
                retryPie = Time.time + 3f;
                Draw(wanted);
            }

            // This tests the raw slot name and runs on every poll, so the slot renderers are kept
            // off while a listed pie sits there, not only when Draw runs.
            if (PieNames.Contains(raw)) HideVanillaSlotPie();
        }

        private void OnDestroy()
        {
            if (visible != null) Object.Destroy(visible);
        }
    }
}
