/*
 * Binds the smelter's wood switch to crank handlers, retrying once per second until the switch and
 * its callback exist. Both handlers read the synced fuel value, and a turn asks the mill's network
 * object to add one fuel.
 */
using UnityEngine;

namespace RalreRia.SybeVia.QuernCrank
{
    /// <summary>
    /// Hand-crank behavior. The engine's wood switch becomes the crank. The fuel ZDO value is the
    /// single source of truth: each turn adds one native fuel unit, up to 20.
    /// </summary>
    public sealed class QuernCrankSwitch : MonoBehaviour
    {
        private Smelter smelter;
        private bool installed;
        private float nextTry;
        private void Start() { TryAttach(); }
        private void LateUpdate()
        {
            if (installed || Time.time < nextTry) return;
            nextTry = Time.time + 1f;
            TryAttach();
        }
        private void TryAttach()
        {
            if (installed) return;
            if (smelter == null) smelter = GetComponent<Smelter>();
            if (smelter == null || smelter.m_addWoodSwitch == null) return;
            Switch crank = smelter.m_addWoodSwitch;
            // Waits until the smelter has set its own callback, so these handlers replace it
            // instead of being replaced by it.
            if (crank.m_onUse == null) return;
            crank.m_onUse = Turn;
            crank.m_onHover = Hover;
            crank.m_holdRepeatInterval = -1f;
            installed = true;
        }
        private float Power()
        {
            if (smelter == null) return 0f;
            ZNetView view = smelter.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO() == null) return 0f;
            return view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
        }
        private string Hover()
        {
            float power = Power();
            // Comparing against 19.98 rather than 20 tolerates float rounding, so 19.99 already
            // counts as full and blocks further turns.
            if (power >= 19.98f) return "Quern — fully cranked (20/20)";
            // The tiny offset keeps a value such as 4.99995 from flooring to 4; it shows as 5/20.
            return "Quern — " + Mathf.FloorToInt(Mathf.Clamp(power + 0.0001f, 0f, 20f)) + "/20 turns\n[E] Turn quern (+1 flour power)";
        }
        private bool Turn(Switch sw, Humanoid user, ItemDrop.ItemData item)
        {
            if (user == null || smelter == null || Power() >= 19.98f) return false;
            ZNetView view = smelter.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            view.InvokeRPC("RPC_AddFuel");
            return true;
        }
    }
}
