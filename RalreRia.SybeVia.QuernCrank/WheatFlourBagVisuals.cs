/*
 * Builds a replacement sack model under a root child of the cloned flour prefab, using packed
 * meshes from QuernV3Visuals plus two ellipsoid inserts made by AddSolidInsert. Every renderer,
 * LOD group and particle system outside that root is then switched off. Install returns early when
 * the root already exists, so a second call adds nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RalreRia.SybeVia.QuernCrank
{
    public static class WheatFlourBagVisuals
    {
        public static void Install(GameObject prefab)
        {
            if (prefab == null) throw new System.Exception("No flour prefab");
            if (prefab.transform.Find("PG_WheatBag_R23") != null) return;

            List<QuernV3Visuals.PackedMesh> bag = QuernV3Visuals.GetGeometryForBag();
            if (bag.Count < 1) throw new System.Exception("No WheatBag mesh data");
            GameObject root = new GameObject("PG_WheatBag_R23");
            root.transform.SetParent(prefab.transform, false);
            root.transform.localPosition = Vector3.zero;
            root.transform.localRotation = Quaternion.identity;
            foreach (QuernV3Visuals.PackedMesh pm in bag)
                QuernV3Visuals.CreateVisual(pm, root.transform, "WheatBag");
            // Two solid inserts fill the bag: the lower liner is cloth, the upper valley is flour.
            AddSolidInsert(root.transform, "SolidClothLiner", new Vector3(0f, 0.215f, 0f), new Vector3(0.129f, 0.150f, 0.108f), false);
            AddSolidInsert(root.transform, "VisibleFlourFill", new Vector3(0f, 0.342f, 0f), new Vector3(0.102f, 0.026f, 0.082f), true);
            // Hide the cloned vanilla bag's LODs, renderers and particles; keep only the new bag.
            foreach (LODGroup lod in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                if (lod == null) continue;
                // IsChildOf is also true for the root itself, so only components of the new model
                // stay enabled.
                if (!lod.transform.IsChildOf(root.transform)) lod.enabled = false;
            }
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                if (!r.transform.IsChildOf(root.transform)) r.enabled = false;
            }
            foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == null) continue;
                if (ps.transform.IsChildOf(root.transform)) continue;
                // Stopping with clear removes live particles, and disabling emission keeps the
                // system from emitting if it plays again.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.EmissionModule emission = ps.emission;
                emission.enabled = false;
            }
        }

        /// <summary>
        /// Builds a latitude-longitude ellipsoid: the unit-sphere point at polar angle v and
        /// azimuth u is scaled per axis by radii and moved to center. Example: the cloth liner,
        /// with center y 0.215 and radius 0.150, spans y 0.065 to 0.365, while the flour fill spans
        /// 0.316 to 0.368.
        /// </summary>
        private static void AddSolidInsert(Transform root, string label, Vector3 center, Vector3 radii, bool flour)
        {
            const int stacks = 12, slices = 24;
            // One extra column repeats azimuth 0 at 2π so U runs from 0 to 1 without wrapping.
            // That gives 13 × 25 = 325 vertices, and 12 × 24 × 6 = 1728 indices for 576 triangles.
            Vector3[] vertices = new Vector3[(stacks + 1) * (slices + 1)];
            Vector2[] uvs = new Vector2[vertices.Length];
            int[] tris = new int[stacks * slices * 6];
            for (int y = 0; y <= stacks; y++)
            {
                // Row 0 is the top pole (cos 0 = 1) and row stacks is the bottom; each pole row
                // shrinks onto the center axis because sin is about 0 there.
                float v = Mathf.PI * y / stacks;
                for (int x = 0; x <= slices; x++)
                {
                    float u = Mathf.PI * 2f * x / slices;
                    int idx = y * (slices + 1) + x;
                    float radial = Mathf.Sin(v);
                    vertices[idx] = center + new Vector3(radii.x * radial * Mathf.Cos(u),
                                                        radii.y * Mathf.Cos(v),
                                                        radii.z * radial * Mathf.Sin(u));
                    uvs[idx] = new Vector2(x / (float)slices, y / (float)stacks);
                }
            }
            int n = 0;
            for (int y = 0; y < stacks; y++)
            {
                for (int x = 0; x < slices; x++)
                {
                    // b is the vertex directly below a in the next row; each grid cell becomes two
                    // triangles.
                    int a = y * (slices + 1) + x;
                    int b = a + slices + 1;
                    tris[n++] = a; tris[n++] = a + 1; tris[n++] = b;
                    tris[n++] = b; tris[n++] = a + 1; tris[n++] = b + 1;
                }
            }
            Mesh mesh = new Mesh();
            mesh.name = "PG_R23_" + label;
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.triangles = tris;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            GameObject go = new GameObject(label);
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer rend = go.AddComponent<MeshRenderer>();
            rend.sharedMaterial = QuernV3Visuals.GetBagMaterial(flour);
        }
    }
}
