/*
 * Loads icon images stored in the assembly as gzip-compressed raw 512x512 RGBA data, turns each
 * into a sprite, and assigns the sprites to item and build-piece prefabs. Read is the only loader,
 * and it keeps a static cache keyed by icon name so each sprite is built once and shared by every
 * prefab that uses that key. ApplyAll walks a fixed list of prefab-to-icon pairs. A prefab that
 * cannot be found is skipped without error, but a missing or wrongly sized resource throws out of
 * ApplyAll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace RalreRia.SybeVia.QuernCrank
{
    public static class QuernItemIcons
    {
        /// <summary>
        /// Built sprites by icon key. Entries are never removed, so repeat calls return the same
        /// Sprite and the same texture.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        private static Sprite Read(string key)
        {
            Sprite cached;
            if (Cache.TryGetValue(key, out cached)) return cached;
            // The resource name is the key with a fixed prefix; for example, key Wheat reads the
            // resource PGQ_Icon_Wheat.
            using (Stream s = typeof(QuernItemIcons).Assembly.GetManifestResourceStream("PGQ_Icon_" + key))
            {
                if (s == null) throw new Exception("Missing icon: " + key);
                using (GZipStream d = new GZipStream(s, CompressionMode.Decompress))
                using (MemoryStream ms = new MemoryStream())
                {
                    d.CopyTo(ms);
                    byte[] b = ms.ToArray();
                    // The decompressed data must be exactly 512*512*4 = 1,048,576 bytes, four
                    // bytes per pixel, so LoadRawTextureData gets a full RGBA32 image.
                    if (b.Length != 512 * 512 * 4) throw new Exception("Invalid icon RGBA: " + key);
                    Texture2D tx = new Texture2D(512, 512, TextureFormat.RGBA32, false);
                    tx.name = "QuernR29_" + key;
                    tx.filterMode = FilterMode.Bilinear;
                    tx.wrapMode = TextureWrapMode.Clamp;
                    tx.LoadRawTextureData(b);
                    // Passing true uploads the texture to the GPU and drops the CPU copy, so the
                    // pixels cannot be read back afterwards.
                    tx.Apply(false, true);
                    Sprite sp = Sprite.Create(tx, new Rect(0, 0, 512, 512), new Vector2(0.5f, 0.5f), 100f);
                    sp.name = "QuernR29_" + key;
                    Cache[key] = sp;
                    return sp;
                }
            }
        }

        private static void SetItem(string prefabName, string key)
        {
            GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefabName);
            // ObjectDB is used as a fallback only when it exists. If both lookups miss, the item
            // is left unchanged.
            if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null) return;
            ItemDrop item = prefab.GetComponent<ItemDrop>();
            // Replaces the whole icon array with a single sprite, so the item shows only this one
            // icon.
            if (item != null && item.m_itemData != null && item.m_itemData.m_shared != null)
                item.m_itemData.m_shared.m_icons = new Sprite[] { Read(key) };
        }

        public static Sprite GetIcon(string key)
        {
            return Read(key);
        }

        private static void SetPiece(string prefabName, string key)
        {
            // Only PrefabManager is consulted here; there is no ObjectDB fallback.
            GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null) return;
            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null) return;
            piece.m_icon = Read(key);
            // These overrides depend on the key, not the prefab name, so both oven prefabs get the
            // same description.
            if (key == "Oven") piece.m_description = "A rustic wood-fired cob oven for baking food. Add wood to fuel the fire, then place food inside to cook.";
            if (key == "Quern") piece.m_name = "Quern";
        }

        public static void ApplyAll()
        {
            // Several prefabs share one key. The Wheat sprite is built on its first use and reused
            // by the later calls.
            SetItem("Wheat", "Wheat");
            SetItem("PG_Wheat", "Wheat");
            SetItem("WheatFlour", "FlourBag");
            SetPiece("Sapling_Wheat", "Wheat");
            SetPiece("Piece_CobOven", "Oven");
            SetPiece("PG_CobOven", "Oven");
            SetPiece("Piece_Quern", "Quern");
        }
    }
}
