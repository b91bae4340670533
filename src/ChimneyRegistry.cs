using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NarrowChimneys
{
    /// <summary>
    /// Builds each catalog piece once and offers it to every scene and to the Hammer. The prefabs
    /// live under one inactive storage object that survives scene loads, so a later scene gets the
    /// same prefabs, not new ones.
    /// </summary>
    internal sealed class ChimneyRegistry
    {
        private const string Template = "stone_wall_1x1";
        private GameObject storage;
        private readonly Dictionary<string, GameObject> built = new Dictionary<string, GameObject>();

        internal void RegisterScene(ZNetScene scene)
        {
            if (!NarrowChimneysPlugin.BuildableChimney.Value || !scene || scene.m_prefabs == null) return;
            GameObject template = scene.m_prefabs.Find(prefab => prefab && prefab.name == Template);
            if (!template) { NarrowChimneysPlugin.Log.LogWarning($"Chimney pieces not registered: template {Template} missing from ZNetScene prefabs"); return; }
            StoneMaterials.RegisterSources(scene.m_prefabs);
            if (!storage)
            {
                // Inactive, so prefabs parked here never wake; ChimneyFactory.Validate rejects a
                // prefab that is active in the hierarchy.
                storage = new GameObject("NC_ChimneyPrefabs");
                storage.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(storage);
            }
            int registered = 0;
            foreach (ModuleDefinition definition in ModuleCatalog.All)
            {
                // A prefab destroyed since the last scene tests false and is built again.
                if (!built.TryGetValue(definition.Id, out GameObject prefab) || !prefab)
                {
                    // One failed piece is logged and skipped; the others still register.
                    try { prefab = ChimneyFactory.Create(template, storage.transform, definition); }
                    catch (Exception exception) { built.Remove(definition.Id); NarrowChimneysPlugin.ErrorOnce("Chimney piece build failed: " + definition.Id, exception); continue; }
                    built[definition.Id] = prefab;
                }
                if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
                registered++;
            }
            NarrowChimneysPlugin.Log.LogInfo($"Chimney pieces registered with ZNetScene: {registered}/{ModuleCatalog.All.Count}");
            // ObjectDB may have woken first; its postfix then found nothing built yet.
            ObjectDB db = ObjectDB.instance;
            if (db && db.m_items != null && db.m_items.Count > 0) RegisterItems(db);
        }

        internal void RegisterItems(ObjectDB db)
        {
            if (!NarrowChimneysPlugin.BuildableChimney.Value || !db || db.m_items == null || db.m_items.Count == 0 || built.Count == 0) return;
            GameObject hammer = db.GetItemPrefab("Hammer");
            ItemDrop drop = hammer ? hammer.GetComponent<ItemDrop>() : null;
            PieceTable table = drop ? drop.m_itemData.m_shared.m_buildPieces : null;
            if (table == null || table.m_pieces == null) NarrowChimneysPlugin.Log.LogWarning("Chimney pieces not added to the Hammer: no Hammer build table in ObjectDB");
            int offered = 0;
            foreach (ModuleDefinition definition in ModuleCatalog.All)
            {
                if (!built.TryGetValue(definition.Id, out GameObject prefab) || !prefab) continue;
                try
                {
                    // Without Stone or Iron items the template's stone requirement stays, so the
                    // piece can still be built.
                    if (!ChimneyFactory.ConfigureResources(prefab, definition, db)) NarrowChimneysPlugin.Log.LogWarning($"Chimney piece {definition.Id}: Stone/Iron missing from ObjectDB, template requirements kept");
                    if (table == null || table.m_pieces == null) continue;
                    // The Hammer prefab outlives scenes, so a piece added before is not added twice.
                    if (!table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
                    offered++;
                }
                catch (Exception exception) { NarrowChimneysPlugin.ErrorOnce("Chimney piece item setup failed: " + definition.Id, exception); }
            }
            if (table != null && table.m_pieces != null) NarrowChimneysPlugin.Log.LogInfo($"Chimney pieces in the Hammer table: {offered}/{ModuleCatalog.All.Count}");
        }
    }

    /// <summary>
    /// A prefix, so ZNetScene.Awake indexes the added pieces together with its own prefabs.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")] internal static class ChimneySceneAwakePatch { static void Prefix(ZNetScene __instance) { try { NarrowChimneysPlugin.Registry?.RegisterScene(__instance); } catch (Exception exception) { NarrowChimneysPlugin.ErrorOnce("Chimney scene registration failed", exception); } } }
    [HarmonyPatch(typeof(ObjectDB), "Awake")] internal static class ChimneyItemsAwakePatch { static void Postfix(ObjectDB __instance) { try { NarrowChimneysPlugin.Registry?.RegisterItems(__instance); } catch (Exception exception) { NarrowChimneysPlugin.ErrorOnce("Chimney item registration failed", exception); } } }
}
