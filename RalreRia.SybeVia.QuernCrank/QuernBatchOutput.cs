/*
 * Releases finished flour on its own. Once per second, the client that owns the quern's network
 * object reads the synced queue and output counts. When no grain is queued but flour is ready, it
 * sends the mill's empty-processed RPC, at most once every three seconds.
 */
using UnityEngine;

namespace RalreRia.SybeVia.QuernCrank
{
    public sealed class QuernBatchOutput : MonoBehaviour
    {
        private float nextCheck;
        private float nextEmpty;
        private Smelter mill;
        private void Start()
        {
            mill = GetComponent<Smelter>();
        }
        private void Update()
        {
            if (Time.time < nextCheck) return;
            nextCheck = Time.time + 1f;
            if (mill == null) return;
            ZNetView view = mill.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            if (zdo == null) return;
            int queued = zdo.GetInt(ZDOVars.s_queued, 0);
            int ready = zdo.GetInt(ZDOVars.s_spawnAmount, 0);
            if (queued == 0 && ready > 0 && Time.time >= nextEmpty)
            {
                nextEmpty = Time.time + 3f;
                view.InvokeRPC("RPC_EmptyProcessed");
            }
        }
    }
}
