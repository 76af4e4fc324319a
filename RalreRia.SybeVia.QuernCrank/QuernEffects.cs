/*
 * Fits a grinding station built on the game's Smelter with quern-specific visuals.
 * QuernItemSparkles.Attach clones the piece-disabled sparkle object from the first listed food
 * item that has one and parents the copy under a given item prefab. QuernNoFire swaps Smelter's
 * state indicator objects for empty ones. At start and then every 0.35 seconds it also turns off
 * renderers, lights, particles, smoke and flicker behaviours, sparing anything under a
 * "QuernV3_Visuals_Only" child. QuernMillstoneAnimator reads queue and fuel values from its
 * ZNetView's ZDO and spins the pivot passed to Attach while both are positive.
 */
using Jotunn.Managers;
using UnityEngine;

namespace RalreRia.SybeVia.QuernCrank
{
    public static class QuernItemSparkles
    {
        public static void Attach(GameObject itemPrefab)
        {
            if (itemPrefab == null) return;
            ItemDrop itemDrop = itemPrefab.GetComponent<ItemDrop>();
            if (itemDrop == null) return;
            // The marker child makes repeat calls leave an already prepared prefab unchanged.
            if (itemPrefab.transform.Find("PG_R24_Sparkles") != null) return;

            GameObject stationarySparkles = null;
            string[] referenceNames = { "OnionSoup", "Vineberry", "TurnipStew", "Bread", "Raspberry" };
            foreach (string referenceName in referenceNames)
            {
                // Jotunn's PrefabManager is tried first, and ObjectDB is only used as a fallback
                // once its instance exists.
                GameObject reference = PrefabManager.Instance.GetPrefab(referenceName);
                if (reference == null && ObjectDB.instance != null)
                    reference = ObjectDB.instance.GetItemPrefab(referenceName);
                // Skipping the prefab itself keeps it from cloning a sparkle object from its own
                // drop.
                if (reference == null || reference == itemPrefab) continue;

                ItemDrop referenceDrop = reference.GetComponent<ItemDrop>();
                if (referenceDrop == null || referenceDrop.m_pieceDisabledObj == null) continue;
                stationarySparkles = referenceDrop.m_pieceDisabledObj;
                break;
            }
            // If none of the five references provides a piece-disabled object, the prefab is left
            // without sparkles.
            if (stationarySparkles == null) return;

            // Clone the vanilla sparkle model and use it as this item's
            // piece-disabled object.
            GameObject sparkles = UnityEngine.Object.Instantiate(stationarySparkles);
            sparkles.name = "PG_R24_Sparkles";
            sparkles.transform.SetParent(itemPrefab.transform, false);
            // The copy sits 0.12 units above the item's local origin, with no rotation relative to
            // the item.
            sparkles.transform.localPosition = new Vector3(0f, 0.12f, 0f);
            sparkles.transform.localRotation = Quaternion.identity;
            itemDrop.m_pieceDisabledObj = sparkles;
        }

    }

    public sealed class QuernNoFire : MonoBehaviour
    {
        private float nextCheck;

        /// <summary>
        /// The root's name acts as a marker, so the repeated calls from Suppress add only one set
        /// of empty states per station.
        /// </summary>
        public static void DetachVisualStates(Smelter mill)
        {
            if (mill == null) return;
            if (mill.transform.Find("PG_R24_InertVisualStates") != null)
                return;

            // Give Smelter fresh empty indicator objects under an inert root,
            // so toggling them has no visible effect.
            GameObject inert = new GameObject("PG_R24_InertVisualStates");
            inert.transform.SetParent(mill.transform, false);
            mill.m_enabledObject = AddEmptyState(inert.transform, "Enabled");
            mill.m_disabledObject = AddEmptyState(inert.transform, "Disabled");
            mill.m_haveFuelObject = AddEmptyState(inert.transform, "HasPower");
            mill.m_haveOreObject = AddEmptyState(inert.transform, "HasGrain");
            mill.m_noOreObject = AddEmptyState(inert.transform, "NoGrain");
        }

        private static GameObject AddEmptyState(Transform parent, string label)
        {
            GameObject state = new GameObject("PG_R24_" + label);
            state.transform.SetParent(parent, false);
            return state;
        }

        /// <summary>
        /// Suppress runs once on start, and LateUpdate repeats it on a throttle to catch anything
        /// enabled later.
        /// </summary>
        private void Start() => Suppress();
        private void LateUpdate()
        {
            if (Time.time < nextCheck) return;
            // For example, a check at time 10.0 sets the next one to 10.35, and the frames in
            // between return early.
            nextCheck = Time.time + 0.35f;
            Suppress();
        }

        private void Suppress()
        {
            Smelter mill = GetComponent<Smelter>();
            if (mill == null) return;
            DetachVisualStates(mill);

            // If this child is absent, keep is null and the loops below affect every matching
            // child component.
            Transform keep = transform.Find("QuernV3_Visuals_Only");
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || (keep != null && renderer.transform.IsChildOf(keep))) continue;
                renderer.enabled = false;
            }
            foreach (Light light in GetComponentsInChildren<Light>(true))
            {
                if (light == null || (keep != null && light.transform.IsChildOf(keep))) continue;
                light.enabled = false;
            }
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == null || (keep != null && ps.transform.IsChildOf(keep))) continue;
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.EmissionModule emission = ps.emission;
                emission.enabled = false;
            }
            // Unlike the other loops, this one has no keep exclusion, so smoke spawners under the
            // visuals child are disabled too.
            foreach (SmokeSpawner smoke in GetComponentsInChildren<SmokeSpawner>(true))
            {
                if (smoke != null) smoke.enabled = false;
            }
            foreach (Behaviour behaviour in GetComponentsInChildren<Behaviour>(true))
            {
                if (behaviour == null || (keep != null && behaviour.transform.IsChildOf(keep))) continue;
                string typeName = behaviour.GetType().Name;
                // These behaviours are matched by type name, so only exactly these two names are
                // switched off.
                if (typeName == "LightFlicker" || typeName == "LightLod") behaviour.enabled = false;
            }
        }
    }

    public sealed class QuernMillstoneAnimator : MonoBehaviour
    {
        private const float SpeedDegreesPerSecond = 60f;
        private Transform upperPivot;
        private ZNetView view;
        private float nextSample;
        private bool grinding;

        /// <summary>
        /// Until Attach supplies a pivot, Update returns at once and nothing rotates.
        /// </summary>
        public void Attach(Transform pivot)
        {
            upperPivot = pivot;
            view = GetComponent<ZNetView>();
            nextSample = 0f;
        }

        private void Update()
        {
            if (upperPivot == null) return;
            // The ZDO is sampled every 0.12 seconds, while rotation runs every frame using the
            // cached grinding flag.
            if (Time.time >= nextSample)
            {
                nextSample = Time.time + 0.12f;
                if (view == null) view = GetComponent<ZNetView>();
                grinding = false;
                if (view != null && view.IsValid())
                {
                    ZDO zdo = view.GetZDO();
                    if (zdo != null)
                    {
                        // Drive feedback from the replicated queue and fuel values.
                        int queued = zdo.GetInt(ZDOVars.s_queued, 0);
                        float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
                        // Both values must be positive: with 3 items queued and fuel 0, or fuel 5
                        // and nothing queued, the stone stays still.
                        grinding = queued > 0 && fuel > 0.001f;
                    }
                }
            }
            // At 60 degrees per second scaled by deltaTime, one full turn takes 6 seconds whatever
            // the frame rate.
            if (grinding)
                upperPivot.Rotate(0f, SpeedDegreesPerSecond * Time.deltaTime, 0f, Space.Self);
        }
    }
}
