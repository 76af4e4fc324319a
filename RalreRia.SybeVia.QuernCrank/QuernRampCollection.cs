/*
 * Binds the ramp child's own Switch to hover and collect handlers, retrying once per second until
 * the Switch and a parent Smelter are both found. Both handlers read the synced count of finished
 * flour. Collecting sends the same empty-processed RPC that QuernBatchOutput sends automatically.
 */
using UnityEngine;

namespace RalreRia.SybeVia.QuernCrank
{
    /// <summary>
    /// Separate pickup on the lower ramp. It empties the processed-output queue with a single
    /// [E] press. No continuous holding.
    /// </summary>
    public sealed class QuernRampCollection : MonoBehaviour
    {
        private Switch sw;
        private Smelter mill;
        private bool attached;
        private float nextTry;
        private void Start() { TryAttach(); }
        private void LateUpdate()
        {
            if (attached || Time.time < nextTry) return;
            nextTry = Time.time + 1f;
            TryAttach();
        }
        private void TryAttach()
        {
            if (attached) return;
            sw = GetComponent<Switch>();
            // Searches upward because the ramp is a child object of the quern.
            mill = GetComponentInParent<Smelter>();
            if (sw == null || mill == null) return;
            sw.m_onUse = Collect;
            sw.m_onHover = Hover;
            sw.m_holdRepeatInterval = -1f;
            attached = true;
        }
        /// <summary>
        /// Returns 0 when the mill or its network state is missing, which the hover shows as empty.
        /// </summary>
        private int Ready()
        {
            if (mill == null) return 0;
            ZNetView view = mill.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO() == null) return 0;
            return view.GetZDO().GetInt(ZDOVars.s_spawnAmount, 0);
        }
        private string Hover()
        {
            int ready = Ready();
            if (ready <= 0) return "Flour collection ramp (empty)";
            return "Flour collection ramp (" + ready + " ready)\n[E] Collect flour";
        }
        private bool Collect(Switch which, Humanoid user, ItemDrop.ItemData item)
        {
            // Returns false and does nothing when no flour is ready or the network object is not
            // valid; one press sends one request.
            if (user == null || mill == null || Ready() <= 0) return false;
            ZNetView view = mill.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            view.InvokeRPC("RPC_EmptyProcessed");
            return true;
        }
    }
}
