/*
 * Replaces the look of a Smelter-based mill with meshes and textures read from gzip resources
 * embedded in the assembly. It also keeps the swapped-in grain bin and flour bowl in step with the
 * mill's networked state. Start and Update call TryInstall until it succeeds, retrying every two
 * seconds; after that, Update polls the ZDO every 0.35 s to switch between full and empty
 * variants. Geometry, textures and materials are built through static caches keyed by resource
 * name, pattern kind, or asset, kind and tint, so all instances share them. CreateVisual,
 * GetGeometryForBag and GetBagMaterial expose the same pipeline for building a wheat bag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace RalreRia.SybeVia.QuernCrank
{
    public sealed class QuernV3Visuals : MonoBehaviour
    {
        /// <summary>
        /// The visual root is scaled by 1/0.42 ≈ 2.38, so a point p in packed-mesh space lands at p
        /// / 0.42 in this object's space. MoveSwitch and the output point divide metre offsets by
        /// the same factor so they line up with the meshes.
        /// </summary>
        internal const float NativeScale = 0.42f;
        /// <summary>
        /// Rotation centre for the upper stone in packed-mesh space. Upper-stone parts are shifted
        /// by its negative so they keep their place while turning about this point.
        /// </summary>
        private static readonly Vector3 UpperStoneCenter = new Vector3(0.275f, 1.40f, -0.13f);
        private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();
        /// <summary>
        /// Decoded meshes per resource name. The Mesh objects are shared by every instance, so any
        /// per-instance change would affect all querns.
        /// </summary>
        private static readonly Dictionary<string, List<PackedMesh>> GeometryCache = new Dictionary<string, List<PackedMesh>>();
        private static readonly Dictionary<string, Texture2D> TextureCache = new Dictionary<string, Texture2D>();
        private static readonly BepInEx.Logging.ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Quern V3 R29");

        /// <summary>
        /// The full variants are separate roots, while the empty ones are parts picked out of the
        /// main model by name prefix. Any of them may stay null, and Update checks each one.
        /// </summary>
        private GameObject fullBin;
        private GameObject emptyBin;
        private GameObject fullBowl;
        private GameObject emptyBowl;
        private Smelter mill;
        private bool installed;
        /// <summary>
        /// Time.time deadlines that throttle install retries to every 2 s and state polling to
        /// every 0.35 s.
        /// </summary>
        private float nextTry;
        private float nextState;

        private void Start() { TryInstall(); }

        private void Update()
        {
            if (!installed)
            {
                if (Time.time >= nextTry)
                {
                    nextTry = Time.time + 2f;
                    TryInstall();
                }

                return;
            }

            if (Time.time < nextState || mill == null) return;
            nextState = Time.time + 0.35f;
            ZNetView nv = mill.GetComponent<ZNetView>();
            // Polling is skipped while the network view has no valid ZDO, and the last shown state
            // stays in place.
            if (nv == null || !nv.IsValid() || nv.GetZDO() == null) return;
            ZDO z = nv.GetZDO();

            // Any positive queued count shows the full bin, and any positive spawn amount shows
            // the full bowl. Each pair is toggled as opposites, so only one of full or empty is
            // visible when both exist.
            bool hasGrain = z.GetInt(ZDOVars.s_queued, 0) > 0;
            bool hasFlour = z.GetInt(ZDOVars.s_spawnAmount, 0) > 0;
            if (emptyBin != null) emptyBin.SetActive(!hasGrain);
            if (fullBin != null) fullBin.SetActive(hasGrain);
            if (emptyBowl != null) emptyBowl.SetActive(!hasFlour);
            if (fullBowl != null) fullBowl.SetActive(hasFlour);
        }

        /// <summary>
        /// Builds the replacement model under one root, then hides or mutes everything on this
        /// object outside that root. installed is set only after every step succeeds. An exception
        /// is logged, the partial root is destroyed, and Update retries later.
        /// </summary>
        private void TryInstall()
        {
            if (installed) return;
            mill = GetComponent<Smelter>();
            if (mill == null) return;
            GameObject visualRoot = null;
            try
            {
                // GetGeometry throws on a missing or malformed resource, and the catch below
                // handles it.
                List<PackedMesh> assembled = GetGeometry("QuernV3");
                // Fewer than 30 parts is treated as bad data and aborts before any GameObject is
                // created.
                if (assembled.Count < 30) throw new Exception("Incomplete Quern v3 mesh data");

                visualRoot = new GameObject("QuernV3_Visuals_Only");
                visualRoot.transform.SetParent(transform, false);
                visualRoot.transform.localScale = Vector3.one / NativeScale;

                GameObject binRoot = new GameObject("FullGrainBin");
                binRoot.transform.SetParent(visualRoot.transform, false);
                GameObject bowlRoot = new GameObject("FullFlourBowl");
                bowlRoot.transform.SetParent(visualRoot.transform, false);

                GameObject upperPivot = new GameObject("QuernV3_UpperStonePivot");
                upperPivot.transform.SetParent(visualRoot.transform, false);
                upperPivot.transform.localPosition = UpperStoneCenter;

                foreach (PackedMesh pm in assembled)
                {
                    // Parts starting with obj_17/ go under the pivot, shifted back by
                    // -UpperStoneCenter, so they render in place but rotate about the pivot. Parts
                    // starting with obj_25/ and obj_30/ become the empty bin and the empty bowl.
                    bool upper = pm.Name.StartsWith("obj_17/");
                    GameObject child = CreateVisual(pm, upper ? upperPivot.transform : visualRoot.transform, "QuernV3");
                    if (upper) child.transform.localPosition = -UpperStoneCenter;
                    if (pm.Name.StartsWith("obj_25/")) emptyBin = child;
                    if (pm.Name.StartsWith("obj_30/")) emptyBowl = child;
                }
                foreach (PackedMesh pm in GetGeometry("FullBin")) CreateVisual(pm, binRoot.transform, "FullBin");
                foreach (PackedMesh pm in GetGeometry("FullBowl")) CreateVisual(pm, bowlRoot.transform, "FullBowl");
                fullBin = binRoot;
                fullBowl = bowlRoot;
                // Both full variants start hidden until Update sees contents in the ZDO.
                fullBin.SetActive(false);
                fullBowl.SetActive(false);

                // Renderers, smoke spawners, particle systems, lights and audio sources that sit
                // outside visualRoot are turned off, so only the new model is seen and heard.
                foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
                    if (renderer != null && !renderer.transform.IsChildOf(visualRoot.transform)) renderer.enabled = false;
                foreach (SmokeSpawner spawner in GetComponentsInChildren<SmokeSpawner>(true))
                    if (spawner != null && !spawner.transform.IsChildOf(visualRoot.transform)) spawner.enabled = false;
                foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (ps == null || ps.transform.IsChildOf(visualRoot.transform)) continue;
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ParticleSystem.EmissionModule em = ps.emission;
                    em.enabled = false;
                    // A particle object is deactivated only if it is not this object, has no
                    // Smelter, and has no Switch beneath it. Deactivating any of those would also
                    // disable the mill component or its switches.
                    if (ps.gameObject != gameObject && ps.gameObject.GetComponent<Smelter>() == null && ps.gameObject.GetComponentsInChildren<Switch>(true).Length == 0)
                        ps.gameObject.SetActive(false);
                }
                foreach (Light light in GetComponentsInChildren<Light>(true))
                    if (light != null && !light.transform.IsChildOf(visualRoot.transform)) light.enabled = false;
                foreach (AudioSource source in GetComponentsInChildren<AudioSource>(true))
                    if (source != null && !source.transform.IsChildOf(visualRoot.transform)) source.enabled = false;

                // The smoke spawner is cleared and the three effect lists are replaced with empty
                // ones, so the mill has nothing of its own to spawn for these events.
                mill.m_smokeSpawner = null;
                mill.m_oreAddedEffects = new EffectList();
                mill.m_fuelAddedEffects = new EffectList();
                mill.m_produceEffects = new EffectList();
                mill.m_addOreAnimationDuration = 0f;
                // Positions are given in metres in this object's space and divided by NativeScale;
                // for example, y 1.40 becomes about 3.33 local units, matching the scaled model.
                if (mill.m_addOreSwitch != null) MoveSwitch(mill.m_addOreSwitch, new Vector3(-0.53f, 1.40f, -0.19f));
                if (mill.m_addWoodSwitch != null) MoveSwitch(mill.m_addWoodSwitch, new Vector3(0.54f, 1.54f, -0.18f));
                if (mill.m_outputPoint != null) mill.m_outputPoint.position = transform.TransformPoint(new Vector3(0f, 0.83f, 0.60f) / NativeScale);

                // An animator already on the object is reused, otherwise one is added. installed
                // becomes true only after the pivot has been handed over.
                QuernMillstoneAnimator animator = GetComponent<QuernMillstoneAnimator>();
                if (animator == null) animator = gameObject.AddComponent<QuernMillstoneAnimator>();
                animator.Attach(upperPivot.transform);
                installed = true;
                Log.LogInfo("V3 visuals installed; upper stone + handle pivot animated at 60 deg/s only when processing.");
            }
            catch (Exception e)
            {
                if (visualRoot != null) Destroy(visualRoot);
                Log.LogError("Visual install failed; native engine remains available: " + e);
            }
        }

        private void MoveSwitch(Switch sw, Vector3 positionMeters)
        {
            sw.transform.position = transform.TransformPoint(positionMeters / NativeScale);
        }

        /// <summary>
        /// One part of a packed model: a name whose prefix, such as obj_17/, selects how the part
        /// is handled, a tint read as 0xRRGGBB, and the built mesh.
        /// </summary>
        internal sealed class PackedMesh
        {
            public string Name;
            public uint Color;
            public Mesh Mesh;
        }

        /// <summary>
        /// Creates a child holding the shared mesh and a cached material. The child inherits the
        /// parent's layer, and slashes in the part name become underscores in the object name.
        /// </summary>
        internal static GameObject CreateVisual(PackedMesh p, Transform parent, string asset)
        {
            GameObject go = new GameObject("V3_" + p.Name.Replace('/', '_'));
            go.transform.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            go.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = GetMaterial(p.Color, asset, p.Name);
            return go;
        }

        /// <summary>
        /// Integer hash of x, y and seed using wrap-around multiplication and xor-shifts. unchecked
        /// stops overflow from throwing even in a checked build.
        /// </summary>
        private static int Hash(int x, int y, int seed)
        {
            unchecked
            {
                int h = x * 374761393 + y * 668265263 + seed * 1442695041;
                h = (h ^ (h >> 13)) * 1274126177;
                return h ^ (h >> 16);
            }
        }

        private static float FracNoise(int x, int y, int seed)
        {
            // The low 16 bits are scaled to 0..1, so 0xFFFF gives 1.0 and 0 gives 0.0. The result
            // is deterministic, so a kind always produces the same texture.
            return ((Hash(x, y, seed) & 0xFFFF) / 65535f);
        }

        private static Texture2D Pattern(string kind)
        {
            Texture2D cached;
            if (TextureCache.TryGetValue(kind, out cached)) return cached;
            // These seven kinds load from embedded 512x512 gzip RGBA resources. Any other kind is
            // generated in code at 256x256 below.
            if (kind == "wood" || kind == "stone" || kind == "stone_normal" || kind == "linen" || kind == "linen_normal" || kind == "stoneware" || kind == "flour")
            {
                string textureName = kind == "wood" ? "PGQ_WoodTexture" : kind == "stone" ? "PGQ_StoneTexture" : kind == "stone_normal" ? "PGQ_StoneNormal" : kind == "linen" ? "PGQ_LinenTexture" : kind == "linen_normal" ? "PGQ_LinenNormal" : kind == "stoneware" ? "PGQ_StonewareTexture" : "PGQ_FlourTexture";
                using (Stream s = typeof(QuernV3Visuals).Assembly.GetManifestResourceStream(textureName))
                {
                    if (s == null) throw new Exception("Missing material texture " + textureName);
                    using (GZipStream d = new GZipStream(s, CompressionMode.Decompress))
                    using (MemoryStream m = new MemoryStream())
                    {
                        d.CopyTo(m);
                        byte[] raw = m.ToArray();
                        if (raw.Length != 512 * 512 * 4) throw new Exception("Invalid RGBA texture " + textureName);
                        Texture2D asset = new Texture2D(512, 512, TextureFormat.RGBA32, false);
                        asset.name = "PG_R23_" + kind;
                        // Repeat wrapping lets the UVs from GetGeometry and RepairStoneUV, which
                        // run well outside 0..1, tile the pattern.
                        asset.wrapMode = TextureWrapMode.Repeat;
                        asset.filterMode = FilterMode.Bilinear;
                        asset.LoadRawTextureData(raw);
                        // The texture is uploaded and its CPU copy dropped, so the pixels cannot
                        // be read back.
                        asset.Apply(false, true);
                        TextureCache[kind] = asset;
                        return asset;
                    }
                }
            }
            Texture2D t = new Texture2D(256, 256, TextureFormat.RGBA32, false);
            t.name = "PG_R23_" + kind;
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[256 * 256];
            for (int y=0;y<256;y++) for (int x=0;x<256;x++) {
                // grain is per-pixel noise centred on zero, in the range -0.5..0.5, added to each
                // pattern's base brightness.
                float grain = FracNoise(x, y, 23) - 0.5f;
                float v, r, g, b;
                if (kind == "wood") {
                    float rings = Mathf.Sin(y * 0.22f + 1.7f * Mathf.Sin(x * 0.038f + y * 0.013f));
                    float crack = Mathf.Pow(Mathf.Abs(Mathf.Sin(y * 1.25f + 0.25f * Mathf.Sin(x * 0.08f))), 11f);
                    v = Mathf.Clamp01(0.80f + rings*0.095f - crack*0.17f + grain*0.085f);
                    r = 0.79f*v; g=0.52f*v; b=0.30f*v;
                } else if (kind == "grain") {
                    // Integer division keeps this noise constant over blocks of 4x7 pixels, which
                    // gives coarse lumps.
                    float lump = FracNoise(x / 4, y / 7, 141);
                    float wheatFacet = Mathf.Sin((x + 2*y) * 0.29f) * 0.045f;
                    v = Mathf.Clamp01(0.77f + lump * 0.21f + wheatFacet + grain * 0.15f);
                    r = 0.96f*v; g=0.73f*v; b=0.32f*v;
                } else if (kind == "flour") {
                    v = Mathf.Clamp01(0.93f + 0.035f*Mathf.Sin(x*0.085f+y*0.042f) + grain*0.065f);
                    r = 0.985f*v; g=0.965f*v; b=0.89f*v;
                } else {
                    // Pixels whose x%7 or y%7 is 0 or 1 are darkened, drawing two-pixel grid lines
                    // every 7 pixels. For example, at x=0, y=3, v = 0.88 - 0.080 + 0.014 before
                    // grain is added.
                    float courses = ((x % 7) <= 1 ? -0.080f : 0.018f) + ((y % 7) <= 1 ? -0.070f : 0.014f);
                    v = Mathf.Clamp01(0.88f + courses + grain*0.11f);
                    r = 0.86f*v; g=0.76f*v; b=0.63f*v;
                }
                // Pixels are stored row by row, at index y*256 + x.
                pixels[y*256+x] = new Color(r,g,b,1f);
            }
            t.SetPixels(pixels);
            t.Apply(false, true);
            TextureCache[kind] = t;
            return t;
        }

        private static Material GetMaterial(uint tint, string asset, string meshName)
        {
            // The first matching rule picks the kind, from the asset, the part-name prefix and the
            // tint. For example, a QuernV3 part under obj_30/ is stoneware whatever its tint, and
            // an unmatched part stays plain.
            string kind = "plain";
            if (asset == "WheatBag") kind = tint == 0xF3DBC8u ? "flour" : "linen";
            else if (asset == "FullBin" && !meshName.StartsWith("obj_3/")) kind = "grain";
            else if (asset == "FullBowl" && tint == 0xF3DBC8u) kind = "flour";
            else if ((asset == "QuernV3" && meshName.StartsWith("obj_30/")) || (asset == "FullBowl" && tint == 0xA7ADB1u)) kind = "stoneware";
            else if (asset == "QuernV3" && tint == 0xA7ADB1u && (meshName.StartsWith("obj_0/") || meshName.StartsWith("obj_17/"))) kind = "stone";
            else if (tint == 0xE2C095u || tint == 0xA97B50u) kind = "wood";

            // The key includes the tint, so plain materials with different colours stay separate.
            // The tint is written in decimal.
            string key = asset + ":" + kind + ":" + tint;
            Material cached;
            if (Materials.TryGetValue(key, out cached)) return cached;

            // Shaders are tried in order, and the method throws if none is found; TryInstall
            // catches that.
            Shader shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Custom/Piece");
            if (shader == null) shader = Shader.Find("Legacy Shaders/Diffuse");
            if (shader == null) throw new Exception("No available Unity surface shader");
            Material m = new Material(shader);
            m.name = "PG_QuernR23_" + key;
            if (kind != "plain")
            {
                Texture2D texture = Pattern(kind);
                m.mainTexture = texture;
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", texture);
                // A white colour leaves the texture untinted, so the part's tint is ignored for
                // textured kinds.
                m.color = Color.white;
                // Only stone and linen get a normal map, and only if the shader has _BumpMap. The
                // _NORMALMAP keyword makes the Standard shader sample it.
                if ((kind == "stone" || kind == "linen") && m.HasProperty("_BumpMap"))
                {
                    m.SetTexture("_BumpMap", Pattern(kind == "stone" ? "stone_normal" : "linen_normal"));
                    if (m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", kind == "stone" ? 0.48f : 0.57f);
                    m.EnableKeyword("_NORMALMAP");
                }
            }
            else
            {
                // Plain parts use the tint as opaque 0xRRGGBB; for example, 0x804020 gives (128,
                // 64, 32)/255.
                m.color = new Color(((tint >> 16) & 255u) / 255f, ((tint >> 8) & 255u) / 255f, (tint & 255u) / 255f, 1f);
            }
            // If the shader has _Cull, bag materials get 2 and all others get 0. In Unity's
            // CullMode, 0 is Off (both sides drawn) and 2 culls back faces.
            if (m.HasProperty("_Cull")) m.SetInt("_Cull", asset == "WheatBag" ? 2 : 0);
            // Forces bag materials to render opaque: queue 2000, blend One/Zero, depth writes on,
            // and every alpha keyword off.
            if (asset == "WheatBag")
            {
                m.SetOverrideTag("RenderType", "Opaque");
                m.renderQueue = 2000;
                if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 0f);
                if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 0f);
                if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", 1);
                if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", 0);
                if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 1);
                m.DisableKeyword("_ALPHATEST_ON");
                m.DisableKeyword("_ALPHABLEND_ON");
                m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            }
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.04f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            Materials[key] = m;
            return m;
        }

        internal static Material GetBagMaterial(bool flour)
        {
            // The WheatBag rule in GetMaterial looks only at the tint, so the flour flag picks the
            // tint and the tint picks the flour or linen kind.
            return GetMaterial(flour ? 0xF3DBC8u : 0xCBAE8Cu, "WheatBag", flour ? "SolidFlourInsert" : "SolidClothInsert");
        }

        /// <summary>
        /// Rebuilds a stone mesh without shared vertices so each triangle gets its own UVs. Faces
        /// with a normal |y| above 0.68 get planar x/z UVs, and the rest get cylindrical UVs around
        /// the bounds centre.
        /// </summary>
        private static Mesh RepairStoneUV(Mesh source)
        {
            Vector3[] src = source.vertices, srcN = source.normals;
            int[] si = source.triangles;
            // There is one output vertex per input index, so N triangles become 3N vertices, and
            // the new index list is simply 0, 1, 2 and so on.
            Vector3[] v = new Vector3[si.Length], n = new Vector3[si.Length];
            Vector2[] uv = new Vector2[si.Length];
            int[] ni = new int[si.Length];
            Vector3 center = source.bounds.center;

            for (int tri = 0; tri < si.Length; tri += 3)
            {
                Vector3 a = src[si[tri]], b = src[si[tri+1]], c = src[si[tri+2]];
                Vector3 faceNormal = Vector3.Cross(b - a, c - a);
                // Degenerate faces with a near-zero cross product are not normalised and are
                // treated as side faces.
                bool top = faceNormal.sqrMagnitude > 0.00000001f && Mathf.Abs(faceNormal.normalized.y) > 0.68f;
                float[] radial = new float[3];
                for (int k = 0; k < 3; k++)
                {
                    int sourceIndex = si[tri + k];
                    Vector3 p = src[sourceIndex];
                    v[tri + k] = p;
                    n[tri + k] = srcN[sourceIndex];
                    ni[tri + k] = tri + k;
                    if (top)
                    {
                        uv[tri + k] = new Vector2(p.x * 3.80f, p.z * 3.80f);
                    }
                    else
                    {
                        float angle = Mathf.Atan2(p.z - center.z, p.x - center.x);
                        // Angles from -pi to pi map to 0..3, so the pattern repeats three times
                        // around the stone, and height is scaled by 3.
                        radial[k] = (angle / (Mathf.PI * 2f) + 0.5f) * 3f;
                        uv[tri + k] = new Vector2(radial[k], p.y * 3f);
                    }
                }
                if (!top)
                {
                    float min = Mathf.Min(radial[0], Mathf.Min(radial[1], radial[2]));
                    float max = Mathf.Max(radial[0], Mathf.Max(radial[1], radial[2]));
                    // A triangle spanning more than 1.5 crosses the seam where the angle wraps.
                    // Its vertices below 1.5 get +3 so the triangle maps across the seam instead
                    // of the whole texture; for example, 2.9, 2.95, 0.05 becomes 2.9, 2.95, 3.05.
                    if (max - min > 1.5f)
                        for (int k=0;k<3;k++) if (radial[k] < 1.5f) { Vector2 uv2 = uv[tri+k]; uv2.x += 3f; uv[tri+k] = uv2; }
                }
            }

            Mesh repaired = new Mesh();
            repaired.name = source.name + "_UV_R22";
            // 32-bit indices are used because un-sharing vertices can push the count past 65535.
            repaired.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            repaired.vertices = v;
            repaired.normals = n;
            repaired.uv = uv;
            // Normals are copied from the source mesh rather than recomputed, so faces that were
            // smooth stay smooth.
            repaired.triangles = ni;
            repaired.RecalculateBounds();
            return repaired;
        }

        internal static List<PackedMesh> GetGeometryForBag()
        {
            return GetGeometry("WheatBag");
        }

        /// <summary>
        /// Reads PGQ_&lt;name&gt; as gzip data: a four-character header PGQ3 and a part count, then
        /// for each part a length-prefixed UTF-8 name, a uint tint, a vertex count with float
        /// triplets, and an index count with uint indices. Only a complete read is cached; if
        /// anything throws, nothing is stored.
        /// </summary>
        private static List<PackedMesh> GetGeometry(string shortName)
        {
            List<PackedMesh> cached;
            if (GeometryCache.TryGetValue(shortName, out cached)) return cached;
            string resourceName = "PGQ_" + shortName;
            using (Stream s = typeof(QuernV3Visuals).Assembly.GetManifestResourceStream(resourceName))
            {
                if (s == null) throw new Exception("Embedded mesh missing: " + resourceName);
                using (GZipStream d = new GZipStream(s, CompressionMode.Decompress))
                using (BinaryReader br = new BinaryReader(d))
                {
                    string magic = new string(br.ReadChars(4));
                    if (magic != "PGQ3") throw new Exception("Bad mesh header " + magic);
                    int count = br.ReadInt32();
                    List<PackedMesh> result = new List<PackedMesh>(count);
                    for (int m=0;m<count;m++)
                    {
                        string name = System.Text.Encoding.UTF8.GetString(br.ReadBytes(br.ReadInt32()));
                        uint color = br.ReadUInt32();
                        int vertexCount = br.ReadInt32();
                        // Vertex counts outside 1..250000 and index counts outside 1..1200000 are
                        // rejected before the arrays are allocated.
                        if (vertexCount <= 0 || vertexCount > 250000) throw new Exception("Invalid OBJ vertex count " + vertexCount);
                        Vector3[] vertices = new Vector3[vertexCount];
                        for (int i=0;i<vertexCount;i++) vertices[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        int indexCount = br.ReadInt32();
                        if (indexCount <= 0 || indexCount > 1200000) throw new Exception("Invalid OBJ index count " + indexCount);
                        int[] indices = new int[indexCount];
                        for (int i=0;i<indexCount;i++) indices[i] = (int)br.ReadUInt32();
                        Mesh mesh = new Mesh();
                        mesh.name = shortName + "_" + name;
                        mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                        mesh.vertices = vertices;
                        // For the bag, the second and third index of each triangle are swapped,
                        // which reverses the winding and flips the faces. The index count must be
                        // a multiple of three here.
                        if (shortName == "WheatBag")
                            for (int i=0;i<indices.Length;i+=3)
                        {
                            int second = indices[i+1]; indices[i+1] = indices[i+2]; indices[i+2] = second;
                        }
                        mesh.triangles = indices;
                        // Normals are computed from the triangles, and the UV projection below
                        // depends on them.
                        mesh.RecalculateNormals();
                        mesh.RecalculateBounds();
                        Vector3[] normals = mesh.normals;
                        Vector2[] uv = new Vector2[vertexCount];
                        // Box projection: vertices with |n.y| above 0.55 use x/z, the others use
                        // x/y or z/y depending on whether |n.z| or |n.x| is larger, all times 2.55
                        // for the bag or 3.8 otherwise. For example, a vertex at (0.1, 0.5, 0)
                        // facing +x gets (0, 1.9).
                        float cloth = shortName == "WheatBag" ? 2.55f : 3.8f;
                        for (int i=0;i<vertexCount;i++) {
                            Vector3 p=vertices[i], nn=normals[i];
                            if (Mathf.Abs(nn.y) > 0.55f) uv[i] = new Vector2(p.x * cloth, p.z * cloth);
                            else if (Mathf.Abs(nn.z) > Mathf.Abs(nn.x)) uv[i] = new Vector2(p.x * cloth, p.y * cloth);
                            else uv[i] = new Vector2(p.z * cloth, p.y * cloth);
                        }
                        mesh.uv = uv;
                        // The parts that GetMaterial textures as stone are rebuilt with
                        // seam-corrected cylindrical UVs instead.
                        if (shortName == "QuernV3" && color == 0xA7ADB1u && (name.StartsWith("obj_0/") || name.StartsWith("obj_17/")))
                            mesh = RepairStoneUV(mesh);
                        result.Add(new PackedMesh { Name = name, Color = color, Mesh = mesh });
                    }
                    GeometryCache[shortName] = result;
                    return result;
                }
            }
        }
    }
}
