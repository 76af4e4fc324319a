using System;
using UnityEngine;

namespace RalreRia.SybeVia.QuernCrank
{
    /// <summary>
    /// Keeps what the player already has in step with the final names: carried PG_Wheat
    /// becomes Wheat, carried wheat and flour show the quern's texts and icons, and only the one
    /// functional Piece_Quern stays in the Hammer table.
    /// </summary>
    public static class LegacyCleanup
    {
        private static readonly string[] QuernItems = { "Wheat", "PG_Wheat", "WheatFlour" };

        private static GameObject Find(string name)
        {
            GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
            if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(name);
            return prefab;
        }

        /// <summary>
        /// Once the canonical Wheat exists, each PG_Wheat stack the local player carries becomes
        /// the same amount of Wheat.
        /// </summary>
        public static void MigratePlayerWheat()
        {
            GameObject wheat = Find("Wheat");
            if (Player.m_localPlayer == null || wheat == null || wheat.GetComponent<ItemDrop>() == null) return;
            Inventory inventory = Player.m_localPlayer.GetInventory();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToArray())
            {
                if (item.m_dropPrefab == null || item.m_dropPrefab.name != "PG_Wheat") continue;
                inventory.RemoveItem(item);
                inventory.AddItem(wheat, item.m_stack);
            }
        }

        /// <summary>
        /// Applies the icons and texts to the prefabs, then points the carried entries of those
        /// items at their prefab's shared data, so they show the same.
        /// </summary>
        public static void RefreshVisibleEntries()
        {
            QuernItemIcons.ApplyAll();
            if (Player.m_localPlayer == null) return;
            foreach (ItemDrop.ItemData item in Player.m_localPlayer.GetInventory().GetAllItems())
            {
                if (item.m_dropPrefab == null || Array.IndexOf(QuernItems, item.m_dropPrefab.name) < 0) continue;
                GameObject prefab = Find(item.m_dropPrefab.name);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null) item.m_shared = drop.m_itemData.m_shared;
            }
        }

        /// <summary>
        /// Takes every quern entry other than Piece_Quern out of the Hammer table. Ovens and other
        /// pieces stay.
        /// </summary>
        public static void RetireOldPrefabs()
        {
            GameObject hammer = Find("_HammerPieceTable");
            PieceTable table = hammer != null ? hammer.GetComponent<PieceTable>() : null;
            if (table == null) return;
            table.m_pieces.RemoveAll(p => p != null && p.name != "Piece_Quern" && p.name.IndexOf("Quern", StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
