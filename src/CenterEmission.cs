using HarmonyLib;
using UnityEngine;

namespace NarrowChimneys
{
    /// <summary>
    /// Releases new Smoke at the outlet centre. Only the spread is changed, and only for this call;
    /// the outlet test and the ventilation route check keep the spawner's own values.
    /// </summary>
    [HarmonyPatch(typeof(SmokeSpawner), "Spawn")]
    internal static class CenterEmissionPatch
    {
        /// <summary>
        /// __state is captured before anything changes, so the Finalizer always restores the
        /// spawner's own radius.
        /// </summary>
        internal static void Prefix(SmokeSpawner __instance, out float __state)
        {
            __state = __instance.m_spawnRadius;
            // Spawners whose prefab is not Smoke keep their native spread, as in SmokeFrequencyPatch.
            if (NarrowChimneysPlugin.CenterEmission.Value && __instance.m_smokePrefab && __instance.m_smokePrefab.GetComponent<Smoke>())
                __instance.m_spawnRadius = 0f;
        }
        /// <summary>
        /// Runs even when Spawn throws. Pooled Fireplace spawners are reused, so a zeroed spread
        /// must never outlive the call.
        /// </summary>
        internal static void Finalizer(SmokeSpawner __instance, float __state) { __instance.m_spawnRadius = __state; }
    }
}
