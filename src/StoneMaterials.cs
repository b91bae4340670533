/*
 * Builds and keeps the runtime materials for the chimney surfaces, each cloned from the game's
 * native stone piece material. RegisterSources picks stone prefabs by exact name and, when an
 * existing material set has lost its shader or textures, releases everything and rebuilds from the
 * 1x1 wall. Create passes BuildResources to the shared cache as a factory. BuildResources picks
 * the largest Custom/Piece mesh, reads its albedo and normal maps back from the GPU and collects
 * UV coverage from matching prefabs for a cropped atlas, or falls back to the StoneSurface maps.
 * It then makes six surface materials, six diagnostic twins and a vent outline, and Release
 * destroys them all.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace NarrowChimneys {
    internal static class StoneMaterials {
        /// <summary>
        /// Surface materials indexed by slot: 0-2 tinted stone, 3 mortar, 4 darker stone, 5
        /// darkened mortar with metal settings. Null until a build succeeds, and again after
        /// Release or a failed build.
        /// </summary>
        private static Material[] cached;
        /// <summary>
        /// Parallel set that uses flat colours from SurfacePalette.DebugColor in place of real
        /// albedo; Current(true) returns it.
        /// </summary>
        private static Material[] diagnostic;
        private static readonly SharedResourceCache<Material[]> shared = new SharedResourceCache<Material[]>();
        /// <summary>
        /// Every texture and material from a successful build, kept so that Release can destroy
        /// them.
        /// </summary>
        private static readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Prefabs whose UV coverage is merged into the atlas. RegisterSources fills this list and
        /// BuildResources reads it, so coverage beyond the template needs RegisterSources to run
        /// first.
        /// </summary>
        private static readonly List<GameObject> sources = new List<GameObject>();
        internal static Material VentMaterial { get; private set; }
        internal static MasonryAtlas PreviewAtlas;
        /// <summary>
        /// Set during a build when the original material carries a _NoiseTex; RegisterSources then
        /// also requires that texture on the cached material.
        /// </summary>
        private static bool expectsNoise;
        /// <summary>
        /// Goes up once for each build that reaches the end of BuildResources.
        /// </summary>
        internal static int GenerationCount { get; private set; }
        internal static void RegisterSources(List<GameObject> prefabs) {
            // True only when a cached set exists but its first material has lost its shader, the
            // Custom/Piece shader name, _MainTex, or an expected _NoiseTex. A destroyed Unity
            // object tests false here, so this catches textures freed by a scene change.
            bool deviceFault = cached != null
                && (!cached[0] || !cached[0].shader || cached[0].shader.name != "Custom/Piece"
                    || !cached[0].GetTexture("_MainTex")
                    || (expectsNoise && !cached[0].GetTexture("_NoiseTex")));
            // An intact set returns at once, leaving sources as they were. With no set at all, the
            // list is refreshed below but nothing is built.
            if (cached != null && !deviceFault) return;
            if (deviceFault) {
                NarrowChimneysPlugin.Log.LogWarning("NC visual cache lost a native dependency; rebuilding once for the new scene");
                // Release also clears sources, so the list is rebuilt from the new prefabs before
                // recovery.
                Release();
            }
            sources.Clear();
            foreach (UnityEngine.GameObject prefab in prefabs) {
                if (!prefab) continue;
                string name = prefab.name;
                // Exact-name match only; any other prefab name is ignored.
                if (name == "stone_wall_1x1" || name == "stone_wall_2x1"
                    || name == "stone_wall_4x2" || name == "stone_pillar"
                    || name == "stone_arch" || name == "stone_stair") sources.Add(prefab);
            }
            // Recovery builds only from the 1x1 wall. Without that wall, the cache stays empty
            // until Create is called elsewhere, and a build error goes to ErrorOnce instead of the
            // caller.
            if (deviceFault) {
                GameObject wall = sources.Find(p => p.name == "stone_wall_1x1");
                if (wall) {
                    try { Create(wall); }
                    catch (Exception exception) { NarrowChimneysPlugin.ErrorOnce("Visual cache recovery failed", exception); }
                }
            }
        }
        /// <summary>
        /// The template is used only inside the factory lambda.
        /// </summary>
        internal static Material[] Create(GameObject template) => shared.Get(() => BuildResources(template));
        private static Material[] BuildResources(GameObject template) {
            Mesh source = null; Material original = null; int slot = 0;
            WearNTear wear = template.GetComponent<WearNTear>();
            // Searches the WearNTear m_new child when it is set, otherwise the whole prefab.
            GameObject meshRoot = wear && wear.m_new ? wear.m_new : template;
            foreach (MeshRenderer candidate in meshRoot.GetComponentsInChildren<MeshRenderer>(true)) {
                if (candidate.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                MeshFilter filter = candidate.GetComponent<MeshFilter>();
                if (!filter || !filter.sharedMesh) continue;
                Material[] materials = candidate.sharedMaterials;
                // Keeps the qualifying slot on the mesh with the most vertices; on a tie, the
                // first one found wins.
                for (int i = 0; i < materials.Length; i++)
                    if (materials[i] && materials[i].shader && materials[i].shader.name == "Custom/Piece"
                        && materials[i].HasProperty("_MainTex")
                        && materials[i].HasProperty("_BumpMap")
                        && (!source || filter.sharedMesh.vertexCount > source.vertexCount)) {
                        source = filter.sharedMesh; original = materials[i]; slot = i;
                    }
            }
            // This throw is outside both try blocks, so it reaches Create's caller and nothing has
            // been allocated yet.
            if (!original || !source) throw new InvalidOperationException(
                "Original stone mesh / Custom/Piece material unavailable; refusing unsafe raw-atlas fallback");
            // expectsNoise is set before anything below can fail. The textures list gathers each
            // new object so that the outer catch can destroy them.
            expectsNoise = original.HasProperty("_NoiseTex") && original.GetTexture("_NoiseTex"); var textures = new List<UnityEngine.Object>();
            try {
                byte[] albedo; byte[] normal; int size;
                // Any failure in readback or atlas building falls to the catch below, which
                // switches to procedural maps. Materials are still built either way.
                try {
                    var color = original.GetTexture("_MainTex") as Texture2D;
                    var bump = original.GetTexture("_BumpMap") as Texture2D;
                    // Both maps must have equal dimensions because the atlas takes the two buffers
                    // with one width and height.
                    if (!color || !bump || color.width != bump.width || color.height != bump.height) throw new InvalidOperationException("Original albedo/normal dimensions do not match");
                    byte[] originalAlbedo = Read(color, false), originalNormal = Read(bump, true);
                    Vector2 scale = original.GetTextureScale("_MainTex"), offset = original.GetTextureOffset("_MainTex");
                    // Coverage is computed once with the _MainTex transform, so both maps must
                    // share the same scale and offset.
                    if (scale != original.GetTextureScale("_BumpMap") || offset != original.GetTextureOffset("_BumpMap")) throw new InvalidOperationException("Different original albedo/normal UV transforms are unsupported");
                    var coverage = new List<System.Numerics.Vector2>(); var triangles = new List<int>(); var coverageNames = new List<string>();
                    // Appends the mesh's UVs mapped through the material's scale and offset, plus
                    // the submesh triangles shifted by start. For example, with 100 earlier UVs,
                    // vertex 3 becomes index 103. It skips unreadable meshes, out-of-range slots,
                    // and materials whose textures or transforms differ.
                    void Include(Mesh candidate, int candidateSlot, Material material, string name) { if (!candidate.isReadable || candidateSlot >= candidate.subMeshCount || material.GetTexture("_MainTex") != color || material.GetTexture("_BumpMap") != bump) return; Vector2 s = material.GetTextureScale("_MainTex"), o = material.GetTextureOffset("_MainTex"); if (s != material.GetTextureScale("_BumpMap") || o != material.GetTextureOffset("_BumpMap")) return; int start = coverage.Count; foreach (Vector2 uv in candidate.uv) coverage.Add(new System.Numerics.Vector2(uv.x * s.x + o.x, uv.y * s.y + o.y)); foreach (int vertex in candidate.GetTriangles(candidateSlot)) triangles.Add(start + vertex); coverageNames.Add(name + "/" + candidate.name); }
                    // The template's own mesh goes first; a prefab in sources may add the same
                    // mesh again.
                    Include(source, slot, original, template.name);
                    foreach (GameObject prefab in sources) {
                        WearNTear otherWear = prefab.GetComponent<WearNTear>();
                        GameObject root = otherWear && otherWear.m_new ? otherWear.m_new : prefab;
                        Mesh mesh = null; Material material = null; int meshSlot = 0;
                        foreach (MeshRenderer candidate in root.GetComponentsInChildren<MeshRenderer>(true)) {
                            if (candidate.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0 || candidate.name.IndexOf("low", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                            MeshFilter filter = candidate.GetComponent<MeshFilter>();
                            if (!filter || !filter.sharedMesh) continue;
                            Material[] materials = candidate.sharedMaterials;
                            // A match needs the same shader object and the same albedo and normal
                            // texture objects as the original. Among matches, the mesh with the
                            // most vertices is kept.
                            for (int i = 0; i < materials.Length; i++) if (materials[i] && materials[i].HasProperty("_BumpMap") && materials[i].shader == original.shader && materials[i].GetTexture("_MainTex") == color && materials[i].GetTexture("_BumpMap") == bump && (!mesh || filter.sharedMesh.vertexCount > mesh.vertexCount)) { mesh = filter.sharedMesh; material = materials[i]; meshSlot = i; }
                        }
                        if (mesh) Include(mesh, meshSlot, material, prefab.name);
                    }
                    PreviewAtlas = MasonryAtlas.Build(originalAlbedo, originalNormal, color.width, color.height, coverage.ToArray(), triangles.ToArray());
                    // After this point the size comes from MasonryAtlas.Size, not from the source
                    // texture's width.
                    albedo = PreviewAtlas.Albedo; normal = PreviewAtlas.Normal; size = MasonryAtlas.Size;
                    var rectangles = new List<string>();
                    foreach (MasonryAtlas.Fragment f in PreviewAtlas.Fragments) rectangles.Add($"({f.X},{f.Y},{f.Width},{f.Height})");
                    NarrowChimneysPlugin.Log.LogInfo($"NC atlas UV audit: sources=[{string.Join(";", coverageNames)}], material={original.name}, shader={original.shader.name}, albedo={color.name} {color.width}x{color.height}, normal={bump.name}, UV-covered source pixel rectangles=[{string.Join(";", rectangles)}], padding={8}, orientations unchanged; runtime resources only");
                }
                catch (Exception exception) {
                    // Fallback to the 512-pixel procedural maps in NormalAG layout; PreviewAtlas
                    // is cleared so no stale atlas survives.
                    PreviewAtlas = null; size = StoneSurface.Size;
                    albedo = StoneSurface.Maps.Albedo; normal = StoneSurface.Maps.NormalAG;
                    NarrowChimneysPlugin.Log.LogWarning("Native atlas readback/crop unavailable; using complete own stone maps with the verified native shader. No raw atlas fallback: " + exception);
                }
                // Normal and mask textures are made linear; only the aligned normal has full size,
                // and the rest are 1x1.
                Texture2D aligned = Texture(normal, size, "NC_AlignedNormal053", true, textures), flat = Texture(new byte[] { 255, 128, 255, 128 }, 1, "NC_FlatNormal053", true, textures);
                Texture2D black = Texture(new byte[] { 0, 0, 0, 255 }, 1, "NC_Black053", true, textures);
                Texture2D metalMask = Texture(new byte[] { 255, 255, 255, 255 }, 1, "NC_MetalMask053", true, textures);
                // New arrays replace the old ones before filling; if a later step throws, the
                // outer catch sets both to null.
                cached = new Material[6]; diagnostic = new Material[6];
                float[] tint = { 0.96f, 1f, 1.035f };
                for (int surfaceSlot = 0; surfaceSlot < 6; surfaceSlot++) {
                    bool stone = surfaceSlot < 3 || surfaceSlot == 4;
                    byte[] image; int textureSize;
                    if (stone) {
                        textureSize = size;
                        image = (byte[])albedo.Clone();
                        // Each RGB channel is scaled and truncated, capped at 215, with alpha
                        // forced to 255. For example, 200 at 1.035 gives 207, and 230 at 1.035
                        // gives 215.
                        float scaleTint = surfaceSlot == 4 ? 0.94f : tint[surfaceSlot];
                        for (int i = 0; i < image.Length; i += 4) { image[i] = (byte)Mathf.Clamp(image[i] * scaleTint, 0, 215); image[i + 1] = (byte)Mathf.Clamp(image[i + 1] * scaleTint, 0, 215); image[i + 2] = (byte)Mathf.Clamp(image[i + 2] * scaleTint, 0, 215); image[i + 3] = 255; }
                    }
                    else {
                        // Mortar slots use a 64-pixel SurfacePalette.Mortar image. Slot 5 scales
                        // each channel, so a value of 100 becomes 70, 73 and 78.
                        textureSize = 64;
                        image = SurfacePalette.Mortar(textureSize);
                        if (surfaceSlot == 5) for (int i = 0; i < image.Length; i += 4) { image[i] = (byte)(image[i] * 0.70f); image[i + 1] = (byte)(image[i + 1] * 0.73f); image[i + 2] = (byte)(image[i + 2] * 0.78f); }
                    }
                    Texture2D visual = Texture(image, textureSize, "NC_Surface053_" + surfaceSlot, false, textures);
                    // Stone slots get the atlas or fallback normal map; mortar slots get the 1x1
                    // flat normal.
                    cached[surfaceSlot] = Build(original, visual, stone ? aligned : flat, black, surfaceSlot, false, textures);
                    // Runs after Build, so it overrides the black metallic texture and the zero
                    // gloss that Build set.
                    if (surfaceSlot == 5) { cached[surfaceSlot].SetTexture("_MetallicTex", metalMask); Set(cached[surfaceSlot], "_MetallicAlphaGloss", 0.12f); }
                    // DebugColor components are scaled by 255 and truncated into a 1x1 sRGB
                    // texture.
                    System.Numerics.Vector3 c = SurfacePalette.DebugColor(surfaceSlot); Texture2D colorMap = Texture(new byte[] { (byte)(c.X * 255), (byte)(c.Y * 255), (byte)(c.Z * 255), 255 }, 1, "NC_Role053_" + surfaceSlot, false, textures);
                    diagnostic[surfaceSlot] = Build(original, colorMap, flat, black, surfaceSlot, true, textures);
                }
                // Slot 3 with debug set gives the vent a white _Color, zero bump scale and low
                // gloss.
                VentMaterial = Build(original, Texture(new byte[] { 24, 196, 58, 255 }, 1, "NC_VentOutline053", false, textures), flat, black, 3, true, textures);
                // Build also adds its materials to this list, so owned receives every texture and
                // material from this build.
                owned.AddRange(textures);
                GenerationCount++;
                NarrowChimneysPlugin.Log.LogInfo($"NC surfaces ready: generation={GenerationCount}, shader=Custom/Piece, stone=3, mortar=1, lining=1, metal=1; black emission map/color; mortar/diagnostic colors baked in albedo; native stone tint retained; no Standard fallback");
                return cached;
            } catch { foreach (UnityEngine.Object obj in textures) if (obj) UnityEngine.Object.Destroy(obj); cached = null; diagnostic = null; throw; }
        }
        /// <summary>
        /// Null before the first successful build.
        /// </summary>
        internal static Material[] Current(bool colors) => colors ? diagnostic : cached;
        /// <summary>
        /// Cloning keeps the native shader and its other properties. UV scale and offset are reset
        /// to identity because the new textures cover their own 0-1 space instead of a region of
        /// the game atlas.
        /// </summary>
        private static Material Build(Material source, Texture albedo, Texture normal, Texture black, int slot, bool debug, List<UnityEngine.Object> allocated) {
            Material material = new Material(source) { name = (debug ? "NC_Diagnostic053_" : "NC_NativeSurface053_") + slot };
            allocated.Add(material);
            material.SetTexture("_MainTex", albedo);
            material.SetTextureScale("_MainTex", Vector2.one);
            material.SetTextureOffset("_MainTex", Vector2.zero);
            material.SetTexture("_BumpMap", normal);
            material.SetTextureScale("_BumpMap", Vector2.one);
            material.SetTextureOffset("_BumpMap", Vector2.zero);
            // Debug materials and mortar slots 3 and 5 get a white _Color so that baked colours
            // show unchanged; the stone slots keep the native tint.
            if (debug || slot == 3 || slot == 5) material.SetColor("_Color", Color.white);
            if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", black);
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
            if (material.HasProperty("_MetallicTex")) material.SetTexture("_MetallicTex", black);
            material.DisableKeyword("_EMISSION"); material.DisableKeyword("_PARALLAXMAP");
            // Metallic 0.45 applies only to the non-debug slot 5; every other material gets 0.
            Set(material, "_MetallicAlphaGloss", 0f); Set(material, "_Metallic", slot == 5 && !debug ? 0.45f : 0f);
            Set(material, "_Glossiness", (slot == 3 || debug) ? 0.025f : 0.15f);
            // Bump scale is 0 for debug and slots 3 and 5, and 1 otherwise; triplanar, vertex
            // noise and moss are turned off.
            Set(material, "_TriplanarMap", 0f); Set(material, "_ValueNoiseVertex", 0f); Set(material, "_MossAlpha", 0f); Set(material, "_BumpScale", debug || slot == 3 || slot == 5 ? 0 : 1);
            // Forces opaque blending, depth write and back-face culling; a render queue of -1
            // falls back to the shader's default.
            Set(material, "_Mode", 0f); Set(material, "_SrcBlend", 1f); Set(material, "_DstBlend", 0f); Set(material, "_ZWrite", 1f); Set(material, "_Cull", 2f);
            material.DisableKeyword("_ALPHATEST_ON"); material.DisableKeyword("_ALPHABLEND_ON"); material.DisableKeyword("_ALPHAPREMULTIPLY_ON"); material.renderQueue = -1;
            return material;
        }
        /// <summary>
        /// Missing properties are skipped silently, because the cloned shader may not declare them.
        /// </summary>
        private static void Set(Material material, string property, float value) { if (material.HasProperty(property)) material.SetFloat(property, value); }
        /// <summary>
        /// rgba must hold at least size*size*4 bytes. Mipmaps are made only for sizes above 1, and
        /// the texture joins allocated before it is filled, so a later failure still cleans it up.
        /// </summary>
        private static Texture2D Texture(byte[] rgba, int size, string name, bool linear, List<UnityEngine.Object> allocated) {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, size > 1, linear) { name = name, wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4 };
            allocated.Add(texture); var pixels = new Color32[size * size];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]);
            texture.SetPixels32(pixels); texture.Apply(); return texture;
        }
        /// <summary>
        /// Copies the texture to the CPU through a GPU blit and ReadPixels, so the source need not
        /// be CPU-readable. It refuses to run on a null graphics device.
        /// </summary>
        private static byte[] Read(Texture2D source, bool linear) {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                throw new InvalidOperationException("GPU readback disabled on headless device");
            RenderTexture previous = RenderTexture.active; bool gammaWrite = GL.sRGBWrite; Texture2D result = null;
            RenderTexture temp = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
            if (!temp) throw new InvalidOperationException("No temporary render texture for native atlas readback");
            try {
                // sRGB writes are enabled only for colour data when the project uses linear colour
                // space.
                GL.sRGBWrite = !linear && QualitySettings.activeColorSpace == ColorSpace.Linear;
                Graphics.Blit(source, temp); RenderTexture.active = temp;
                result = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false, linear);
                result.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0); result.Apply();
                Color32[] colors = result.GetPixels32(); byte[] bytes = new byte[colors.Length * 4];
                for (int i = 0; i < colors.Length; i++) { bytes[i * 4] = colors[i].r; bytes[i * 4 + 1] = colors[i].g; bytes[i * 4 + 2] = colors[i].b; bytes[i * 4 + 3] = colors[i].a; }
                return bytes;
            } finally { RenderTexture.active = previous; GL.sRGBWrite = gammaWrite; if (result) UnityEngine.Object.Destroy(result); RenderTexture.ReleaseTemporary(temp); }
        }
        internal static void Release() {
            // The cleanup runs as a callback of the shared cache's Release and resets all static
            // state, including sources.
            shared.Release(_ => {
                foreach (UnityEngine.Object obj in owned) if (obj) UnityEngine.Object.Destroy(obj);
                owned.Clear(); cached = null; diagnostic = null; PreviewAtlas = null; VentMaterial = null; sources.Clear();
            });
        }
    }
}
