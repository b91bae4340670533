/*
 * Builds narrow chimney building pieces from a stone template and logs how well those pieces are
 * supported. ChimneyFactory.Create clones the template under a storage transform, strips it down
 * to its Piece, ZNetView and WearNTear, and adds a generated masonry mesh, colliders and snap
 * points. Meshes are cached per module kind and shared by every prefab of that kind until
 * ReleaseVisualCache destroys them. ConfigureResources later swaps in stone and iron costs once an
 * ObjectDB is available. The Harmony patches send WearNTear lifecycle events to
 * ChimneyDiagnostics, which keeps one throttled record per chimney instance.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Quaternion = UnityEngine.Quaternion;

namespace NarrowChimneys
{
    /// <summary>
    /// Only pieces whose object name ModuleCatalog.Find recognises are tracked. Every other
    /// WearNTear returns early in each entry point.
    /// </summary>
    internal static class ChimneyDiagnostics
    {
        /// <summary>
        /// Per-instance state. LastLog starts at 0, so unforced reports are suppressed until game
        /// time passes 2 seconds.
        /// </summary>
        private sealed class Record
        {
            internal float LastLog;
            internal string Evidence = "none";
        }

        /// <summary>
        /// ConditionalWeakTable ties each record to its WearNTear instance, so entries go away with
        /// the piece rather than piling up in a static map.
        /// </summary>
        private static readonly ConditionalWeakTable<WearNTear, Record> records = new ConditionalWeakTable<WearNTear, Record>();
        /// <summary>
        /// Cached reflection handles. Invoke returns a boxed float, which callers unbox with a
        /// cast.
        /// </summary>
        private static readonly MethodInfo minimum = AccessTools.Method(typeof(WearNTear), "GetMinSupport");
        private static readonly MethodInfo currentSupport = AccessTools.Method(typeof(WearNTear), "GetSupport");

        /// <summary>
        /// The bool cast uses Unity's overloaded truth test, so a destroyed component counts as not
        /// a chimney.
        /// </summary>
        internal static bool IsChimney(WearNTear wear) { return (bool)wear && ModuleCatalog.Find(wear.name) != null; }
        internal static void Evidence(WearNTear wear, string evidence) { if (IsChimney(wear)) records.GetValue(wear, _ => new Record()).Evidence = evidence; }
        /// <summary>
        /// Forced reports are logged as warnings and always pass the throttle. Unforced ones need
        /// the Diagnostics setting and at least 2 seconds since this instance's last report. Any
        /// exception is reduced to a single ErrorOnce log.
        /// </summary>
        internal static void Report(WearNTear wear, string phase, float support, bool force = false)
        {
            if (!IsChimney(wear)) return;
            try
            {
                var view = wear.GetComponent<ZNetView>();
                // Pieces without a valid network view are skipped before a record is even created.
                if (!view || !view.IsValid()) return;
                var record = records.GetValue(wear, _ => new Record());
                float required = (float)minimum.Invoke(wear, null);
                // A forced report still resets LastLog, which delays the next unforced one by 2
                // seconds.
                if (!force && (!NarrowChimneysPlugin.Diagnostics.Value || Time.time < record.LastLog + 2f)) return;
                record.LastLog = Time.time;
                var colliders = wear.GetComponentsInChildren<Collider>(true);
                string details = "";
                // Appends one bracketed entry per collider, including inactive ones, so the
                // message length grows with the collider count.
                for (int i = 0; i < colliders.Length; i++)
                    details += $" [{colliders[i].name}:layer={colliders[i].gameObject.layer},enabled={colliders[i].enabled},trigger={colliders[i].isTrigger},body={(colliders[i].attachedRigidbody ? colliders[i].attachedRigidbody.name : "none")},centre={colliders[i].bounds.center},size={colliders[i].bounds.size}]";
                string message = $"Chimney {phase}: id={wear.GetInstanceID()}, pos={wear.transform.position}, owner={view.IsOwner()}, active={wear.gameObject.activeInHierarchy}, healthFraction={wear.GetHealthPercentage()}, maxHealth={wear.m_health}, support={support}, minimum={required}, material={wear.m_materialType}, COM={wear.m_comOffset}, supportWear={wear.m_noSupportWear}, lastEvidence={record.Evidence}; colliders={colliders.Length}{details}";
                if (force) NarrowChimneysPlugin.Log.LogWarning(message); else NarrowChimneysPlugin.Log.LogInfo(message);
                // The neighbour scan runs even for forced reports, but only when Diagnostics is on
                // and current support is below the piece's minimum.
                if (NarrowChimneysPlugin.Diagnostics.Value && support < required)
                {
                    // Probes a 1.3 m cube centred 0.5 m above the pivot, aligned with the piece's
                    // rotation and ignoring triggers.
                    var hits = Physics.OverlapBox(wear.transform.position + Vector3.up * 0.5f, new Vector3(0.65f,0.65f,0.65f), wear.transform.rotation, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"), QueryTriggerInteraction.Ignore);
                    for (int i=0;i<hits.Length;i++)
                    {
                        // Skips the chimney's own colliders, so only potential supports are
                        // listed.
                        var hit = hits[i]; if (hit.GetComponentInParent<WearNTear>() == wear) continue;
                        var neighbour = hit.GetComponentInParent<WearNTear>(); var neighbourView = neighbour ? neighbour.GetComponent<ZNetView>() : null;
                        // Neighbour support is read only when its network view is valid. Otherwise
                        // the text "not available" is logged.
                        string actual = neighbour && neighbourView && neighbourView.IsValid() ? currentSupport.Invoke(neighbour, null).ToString() : "not available";
                        NarrowChimneysPlugin.Log.LogInfo($"Support neighbour: {hit.name}, layer={hit.gameObject.layer}, body={(hit.attachedRigidbody ? hit.attachedRigidbody.name : "none")}, supports={(neighbour ? neighbour.m_supports.ToString() : "world solid")}, material={(neighbour ? neighbour.m_materialType.ToString() : "terrain/static")}, actualSupport={actual}");
                    }
                }
            }
            catch (Exception exception) { NarrowChimneysPlugin.ErrorOnce("Chimney diagnostics failed", exception); }
        }
    }

    /// <summary>
    /// The triple-underscore parameters are Harmony field injection, reading WearNTear's m_support
    /// at the time the patch runs. Awake and support-update reports are unforced and throttled.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "Awake")] internal static class ChimneyWearAwakePatch { static void Postfix(WearNTear __instance, float ___m_support) { ChimneyDiagnostics.Report(__instance, "Awake", ___m_support, false); } }
    [HarmonyPatch(typeof(WearNTear), "UpdateSupport")] internal static class ChimneySupportPatch { static void Postfix(WearNTear __instance, float ___m_support) { ChimneyDiagnostics.Report(__instance, "support update", ___m_support, false); } }
    /// <summary>
    /// Placement always forces a report. When SupportWarnings is on and support is below the
    /// minimum, the local player also gets a centre-screen message.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "OnPlaced")] internal static class ChimneyPlacedPatch { static void Postfix(WearNTear __instance, float ___m_support) { ChimneyDiagnostics.Report(__instance, "OnPlaced", ___m_support, true); if (NarrowChimneysPlugin.SupportWarnings.Value && ChimneyDiagnostics.IsChimney(__instance) && Player.m_localPlayer != null && ___m_support < (float)AccessTools.Method(typeof(WearNTear), "GetMinSupport").Invoke(__instance, null)) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Слабая опора дымохода: деталь может обрушиться. Добавьте опору снизу или кронштейн."); } }
    /// <summary>
    /// A prefix, so the logged support and the recorded damage evidence describe the state before
    /// the damage is applied. A null HitData is recorded explicitly.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "ApplyDamage")] internal static class ChimneyDamagePatch { static void Prefix(WearNTear __instance, float damage, HitData hitData, float ___m_support) { ChimneyDiagnostics.Evidence(__instance, $"ApplyDamage={damage}, hit={(hitData == null ? "null (wear/environment possible)" : hitData.m_hitType.ToString())}"); if (ChimneyDiagnostics.IsChimney(__instance)) ChimneyDiagnostics.Report(__instance, "before damage", ___m_support, true); } }
    /// <summary>
    /// Only stores evidence. It shows up in the next report for this piece, such as the one forced
    /// just before destruction.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "RPC_Remove")] internal static class ChimneyRemovalPatch { static void Prefix(WearNTear __instance) { ChimneyDiagnostics.Evidence(__instance, "RPC_Remove requested"); } }
    /// <summary>
    /// Runs as a prefix so the piece can still be inspected before it is torn down.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "Destroy")] internal static class ChimneyDestroyPatch { static void Prefix(WearNTear __instance, float ___m_support) { ChimneyDiagnostics.Report(__instance, "BEFORE DESTROY", ___m_support, true); } }

    internal static class ChimneyFactory
    {
        internal const string PrefabName = "NC_Chimney";
        /// <summary>
        /// Display meshes are keyed by kind. Collision meshes are keyed by kind and collider index,
        /// because one module can have several mesh colliders.
        /// </summary>
        private static readonly Dictionary<ModuleKind, Mesh> models = new Dictionary<ModuleKind, Mesh>();
        private static readonly Dictionary<(ModuleKind, int), Mesh> collisionModels = new Dictionary<(ModuleKind, int), Mesh>();

        internal static void ReleaseVisualCache()
        {
            // Destroying the shared display and collision meshes removes them from every prefab
            // built with them. The next Create rebuilds them per kind.
            foreach (var mesh in models.Values) if (mesh) UnityEngine.Object.Destroy(mesh);
            foreach (var mesh in collisionModels.Values) if (mesh) UnityEngine.Object.Destroy(mesh);
            models.Clear(); collisionModels.Clear();
        }

        /// <summary>
        /// On any failure the half-built clone is destroyed and the exception is rethrown. The
        /// caller never receives a partial prefab.
        /// </summary>
        internal static GameObject Create(GameObject template, Transform storage, ModuleDefinition definition)
        {
            // Instantiated without keeping world position; the local transform is reset to
            // identity just below.
            var prefab = UnityEngine.Object.Instantiate(template, storage, false);
            GameObject rendered = null;
            try
            {
                prefab.name = definition.Id;
                prefab.transform.localPosition = Vector3.zero;
                prefab.transform.localRotation = Quaternion.identity;
                prefab.transform.localScale = Vector3.one;
                // The prefab itself is set active. Validate also requires it to be inactive in the
                // hierarchy, so storage must be an inactive parent or every build throws.
                prefab.SetActive(true);
                var piece = prefab.GetComponent<Piece>();
                var view = prefab.GetComponent<ZNetView>();
                var wear = prefab.GetComponent<WearNTear>();
                // A clone that already has a ZDO would be a live networked object, so setup stops
                // here.
                if (!piece || !view || !wear || view.GetZDO() != null) throw new InvalidOperationException("Unsafe stone template or live ZDO during factory setup");
                int pieceLayer = LayerMask.NameToLayer("piece");
                if (pieceLayer < 0) throw new InvalidOperationException("Physics layer 'piece' missing");
                prefab.layer = pieceLayer;
                Material[] materials = StoneMaterials.Create(template);
                var geometry = ModuleGeometry.Build(definition.Kind);
                // Removes every component except the four the chimney keeps. Immediate destruction
                // means ClearDestroyedReferences and Validate later see the final component set.
                foreach (var component in prefab.GetComponents<Component>())
                    if (!(component is Transform) && !(component is Piece) && !(component is ZNetView) && !(component is WearNTear))
                    {
                        NarrowChimneysPlugin.Detail("Removing inherited chimney helper: " + component.GetType().Name);
                        UnityEngine.Object.DestroyImmediate(component);
                    }
                while (prefab.transform.childCount > 0) UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(0).gameObject);
                rendered = new GameObject("NC_Masonry"); rendered.layer = pieceLayer; rendered.transform.SetParent(prefab.transform, false);
                // The !mesh check also rebuilds when a cached mesh has been destroyed outside
                // ReleaseVisualCache.
                if (!models.TryGetValue(definition.Kind, out Mesh mesh) || !mesh)
                {
                    mesh = CreateMesh(geometry.Model);
                    models[definition.Kind] = mesh;
                }
                rendered.AddComponent<MeshFilter>().sharedMesh = mesh;
                var displayRenderer = rendered.AddComponent<MeshRenderer>();
                displayRenderer.sharedMaterials = materials;
                displayRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On; displayRenderer.receiveShadows = true;
                // SurfaceDisplay receives the renderer and kind, so it can handle the shared
                // mesh's surfaces per instance.
                rendered.AddComponent<SurfaceDisplay>().Initialize(displayRenderer, definition.Kind);
                for (int collisionIndex = 0; collisionIndex < geometry.Collisions.Count; collisionIndex++)
                {
                    var collision = geometry.Collisions[collisionIndex];
                    var collisionObject = new GameObject("NC_Collision" + collisionIndex);
                    collisionObject.layer = pieceLayer;
                    collisionObject.transform.SetParent(prefab.transform, false);
                    if (collision.Mesh != null)
                    {
                        var meshCollider = collisionObject.AddComponent<MeshCollider>();
                        // Cached like the display mesh, so a rebuild or a failed build leaves no
                        // extra native mesh behind.
                        if (!collisionModels.TryGetValue((definition.Kind, collisionIndex), out Mesh collisionMesh) || !collisionMesh)
                            collisionModels[(definition.Kind, collisionIndex)] = collisionMesh = CreateMesh(collision.Mesh, true);
                        meshCollider.sharedMesh = collisionMesh;
                        // Non-convex mesh colliders cannot be driven by a non-kinematic rigidbody,
                        // which fits Validate rejecting any attached rigidbody.
                        meshCollider.convex = false;
                    }
                    else
                    {
                        // Box colliders get their own child transform; the Numerics centre,
                        // rotation and size are copied component by component.
                        collisionObject.transform.localPosition = new Vector3(collision.Centre.X, collision.Centre.Y, collision.Centre.Z);
                        collisionObject.transform.localRotation = new Quaternion(collision.Rotation.X, collision.Rotation.Y, collision.Rotation.Z, collision.Rotation.W);
                        collisionObject.AddComponent<BoxCollider>().size = new Vector3(collision.Size.X, collision.Size.Y, collision.Size.Z);
                    }
                }
                // New, worn and broken all point at the same object, so damage never swaps models.
                // Validate checks this identity.
                wear.m_new = wear.m_worn = wear.m_broken = rendered; wear.m_wet = null; wear.m_snow = wear.m_snowWorn = wear.m_snowBroken = null; wear.m_nonSolidRenderers = new List<Renderer>();
                // Brackets use the iron material type and every other kind uses stone. The support
                // flags set here are also checked by Validate.
                wear.m_fragmentRoots = new[] { rendered }; wear.m_materialType =
                    definition.Kind == ModuleKind.Bracket ? WearNTear.MaterialType.Iron : WearNTear.MaterialType.Stone; wear.m_supports = true; wear.m_noSupportWear = true; wear.m_noRoofWear = false; wear.m_burnable = false;
                // The centre of mass comes from the kind's support centre rather than from the
                // mesh bounds.
                var support = SurfacePalette.SupportCentre(definition.Kind); wear.m_comOffset = new Vector3(support.X, support.Y, support.Z); wear.m_forceCorrectCOMCalculation = true; wear.m_staticPosition = true;
                wear.m_health = 1500f; wear.m_requiredPersistentEvent = ""; wear.m_requiredBiome = Heightmap.Biome.None;
                foreach (var snap in geometry.Snaps) Snap(prefab.transform, snap.Name, new Vector3(snap.Position.X, snap.Position.Y, snap.Position.Z));
                piece.m_name = definition.Name; piece.m_description = definition.Description; piece.m_enabled = true; piece.m_groundOnly = false; piece.m_groundPiece = false;
                piece.m_category = Piece.PieceCategory.BuildingStonecutter; piece.m_usage = Piece.UsageTagFlags.BlockSupport | Piece.UsageTagFlags.Preview; piece.m_icon = CreateIcon(geometry.Model, definition.Id);
                // Copies the stone count into every template requirement for now.
                // ConfigureResources later replaces the whole list.
                foreach (var requirement in piece.m_resources) requirement.m_amount = definition.Stone;
                // Only roof, arch and grate modules get a ChimneyVent.
                if (definition.Kind == ModuleKind.Roof || definition.Kind == ModuleKind.Arch || definition.Kind == ModuleKind.Grate) prefab.AddComponent<ChimneyVent>().Kind = definition.Kind;
                view.m_persistent = true; view.m_syncInitialScale = false;
                // Runs after the component and child purge, so public fields still pointing at
                // destroyed template objects are nulled.
                ClearDestroyedReferences(piece); ClearDestroyedReferences(wear); ClearDestroyedReferences(view);
                Validate(prefab, geometry.Collisions.Count);
                // Reading materials[0] assumes StoneMaterials.Create returned at least one
                // material.
                NarrowChimneysPlugin.Log.LogInfo($"Module {definition.Id} ready: shader={materials[0].shader.name}, mesh={rendered.GetComponent<MeshFilter>().sharedMesh.vertexCount} vertices, colliders={geometry.Collisions.Count}, snaps={geometry.Snaps.Count}, layer={pieceLayer}, health={wear.m_health}, COM={wear.m_comOffset}, support={wear.m_materialType}");
                return prefab;
            }
            catch { UnityEngine.Object.Destroy(prefab); throw; }
        }

        /// <summary>
        /// Colliders use the plain UV set and four shade-based groups. Display meshes use atlas UVs
        /// and the six groups from SurfacePalette.Slot, which must stay within 0–5 or indexing
        /// throws.
        /// </summary>
        private static Mesh CreateMesh(ChimneyGeometry data, bool collider = false)
        {
            var vertices = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>(); var colours = new List<UnityEngine.Color>();
            for (int index = 0; index < data.Vertices.Count; index++)
            {
                var vertex = data.Vertices[index]; var normal = data.Normals[index];
                vertices.Add(new Vector3(vertex.X, vertex.Y, vertex.Z)); normals.Add(new Vector3(normal.X, normal.Y, normal.Z)); var atlas = collider ? data.UV[index] : data.AtlasUV[index]; uvs.Add(new Vector2(atlas.X, atlas.Y)); colours.Add(UnityEngine.Color.white);
            }
            Mesh mesh = new Mesh { name = "NC_BevelledStoneShaft" };
            // The same coordinates fill UV channels 0 and 1, and vertex colours are plain white.
            mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetUVs(0, uvs); mesh.SetUVs(1, uvs); mesh.SetColors(colours);
            mesh.subMeshCount = collider ? 4 : 6;
            var groups = new List<int>[mesh.subMeshCount];
            for (int group = 0; group < groups.Length; group++) groups[group] = new List<int>();
            for (int index = 0; index < data.Triangles.Count; index += 3)
            {
                int group = SurfacePalette.Slot(data, index);
                // Groups by the shade of the triangle's first vertex. For example, 0.3 goes to
                // group 3, 0.93 to 1 and 0.98 to 2. A negative shade becomes 0.88 and lands in
                // group 0.
                if (collider) { float shade = data.Shades[data.Triangles[index]]; if (shade < 0f) shade = .88f; group = shade < .5f ? 3 : shade < .9f ? 0 : shade < .97f ? 1 : 2; }
                groups[group].Add(data.Triangles[index]); groups[group].Add(data.Triangles[index + 1]); groups[group].Add(data.Triangles[index + 2]);
            }
            for (int group = 0; group < groups.Length; group++) mesh.SetTriangles(groups[group], group);
            // Tangents are derived from the normals and UVs set above, so both must be filled
            // first.
            mesh.RecalculateBounds(); mesh.RecalculateTangents(); return mesh;
        }

        /// <summary>
        /// The "snappoint" tag is what lets the building system snap to this child.
        /// </summary>
        private static void Snap(Transform parent, string name, Vector3 position) { var point = new GameObject("NC_Snap" + name); point.transform.SetParent(parent, false); point.transform.localPosition = position; point.tag = "snappoint"; }

        private static Sprite CreateIcon(ChimneyGeometry mesh, string id)
        {
            // The icon is rendered as 128×128 RGBA bytes, so data needs at least 65,536 entries
            // for the loop below.
            byte[] data = ChimneyIcon.Render(mesh, 128, null, false, false, new SurfacePreview { Atlas = StoneMaterials.PreviewAtlas });
            var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = id + "_icon" };
            var pixels = new UnityEngine.Color32[128 * 128];
            for (int index = 0; index < pixels.Length; index++) pixels[index] = new UnityEngine.Color32(data[index * 4], data[index * 4 + 1], data[index * 4 + 2], data[index * 4 + 3]);
            // With 128 pixels per unit, the sprite is one unit wide with a centred pivot.
            texture.SetPixels32(pixels); texture.Apply(); return Sprite.Create(texture, new Rect(0, 0, 128, 128), new Vector2(.5f, .5f), 128f);
        }

        private static void Validate(GameObject prefab, int expectedColliders)
        {
            if (!prefab.activeSelf || prefab.activeInHierarchy || prefab.GetComponent<ZNetView>().GetZDO() != null) throw new InvalidOperationException("Unsafe prefab activation");
            var colliders = prefab.GetComponentsInChildren<Collider>(true);
            // The collider count must match the geometry exactly. A leftover template collider or
            // a missing generated one fails the build.
            if (colliders.Length != expectedColliders) throw new InvalidOperationException("Module collider count mismatch");
            foreach (Collider collider in colliders)
            {
                // Every collider must be a solid box or mesh collider on the prefab's layer and
                // free of any rigidbody.
                if ((!(collider is BoxCollider) && !(collider is MeshCollider)) || collider.isTrigger || collider.attachedRigidbody || collider.gameObject.layer != prefab.layer) throw new InvalidOperationException("Invalid chimney wall collider/support body");
            }
            var piece = prefab.GetComponent<Piece>(); var wear = prefab.GetComponent<WearNTear>();
            if (!piece || !wear || !prefab.GetComponent<ZNetView>() || !piece.m_icon || !wear.m_new || wear.m_new != wear.m_worn || wear.m_new != wear.m_broken || wear.m_health <= 0 || !wear.m_supports || !wear.m_noSupportWear) throw new InvalidOperationException("Chimney lost required piece/wear/network/model references");
            if (piece.m_resources == null || piece.m_resources.Length == 0) throw new InvalidOperationException("Stone template resource requirements missing");
        }

        /// <summary>
        /// Returns false and leaves m_resources unchanged when Stone is missing, or when the module
        /// needs iron and Iron is missing.
        /// </summary>
        internal static bool ConfigureResources(GameObject prefab, ModuleDefinition definition, ObjectDB db)
        {
            GameObject stone = db.GetItemPrefab("Stone"); GameObject iron = definition.Iron > 0 ? db.GetItemPrefab("Iron") : null;
            if (!stone || !stone.GetComponent<ItemDrop>() || (definition.Iron > 0 && (!iron || !iron.GetComponent<ItemDrop>()))) return false;
            // Stone always comes first. Iron is appended only when definition.Iron is positive,
            // and both are refunded when the piece is removed.
            var requirements = new List<Piece.Requirement> { new Piece.Requirement { m_resItem = stone.GetComponent<ItemDrop>(), m_amount = definition.Stone, m_recover = true } };
            if (iron) requirements.Add(new Piece.Requirement { m_resItem = iron.GetComponent<ItemDrop>(), m_amount = definition.Iron, m_recover = true });
            prefab.GetComponent<Piece>().m_resources = requirements.ToArray(); return true;
        }

        private static void ClearDestroyedReferences(Component component)
        {
            // Only public instance fields are scanned. Private serialized references are left as
            // they are.
            foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType)) continue;
                var value = field.GetValue(component) as UnityEngine.Object;
                // The object cast separates a real null from a destroyed Unity object, which
                // compares equal to null through Unity's overloaded operators.
                if ((object)value != null && !value) {
                    field.SetValue(component, null);
                    NarrowChimneysPlugin.Log.LogWarning("Cleared destroyed template reference: " + component.GetType().Name + "." + field.Name);
                }
            }
        }
    }
}
