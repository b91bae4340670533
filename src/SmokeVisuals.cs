/*
 * Sizes and darkens the rendered smoke ball without touching physics. A transpiler reroutes the
 * renderer's ball-size read through SizeFor, which picks a profile or configured diameter and
 * optionally shrinks it by a sampled clearance around the puff. Clearance probes are cached per
 * Smoke and share a 64-query per-frame budget. A prefix raises the colour alpha for the renderer's
 * frame, and a finalizer restores the saved colour afterwards.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace NarrowChimneys
{
    /// <summary>Resizes only the rendered smoke ball; contact/movement radius remains the collider.</summary>
    internal static class SmokeVisuals
    {
        /// <summary>
        /// Cached clearance per puff: Next is when it may be resampled, and Position is where it
        /// was measured.
        /// </summary>
        private sealed class Sample { internal float Next; internal float Clearance; internal Vector3 Position; }
        private static readonly ConditionalWeakTable<Smoke, Sample> samples = new ConditionalWeakTable<Smoke, Sample>();
        private static readonly Collider[] buffer = new Collider[32];
        private static int frame = -1;
        private static int used;

        /// <summary>
        /// Unlike the guidance budget, this returns false instead of throwing once 64 queries are
        /// used this frame.
        /// </summary>
        private static bool Spend()
        {
            if (frame != Time.frameCount) { frame = Time.frameCount; used = 0; }
            return ++used <= 64;
        }

        private static float Clearance(Vector3 position, float radius)
        {
            // A full buffer may hide hits, so it counts as no clearance.
            int hitCount = Physics.OverlapSphereNonAlloc(position, radius, buffer,
                LayerMask.GetMask("Default", "Default_small", "static_solid", "piece", "terrain"),
                QueryTriggerInteraction.Ignore);
            // Clearing releases the collider references the full buffer would otherwise keep.
            if (hitCount == buffer.Length)
            {
                Array.Clear(buffer, 0, buffer.Length);
                return 0f;
            }
            float nearest = radius;
            bool overlapped = false;
            for (int i = 0; i < hitCount; i++)
            {
                Collider collider = buffer[i];
                // Each slot is nulled after reading, so the shared static buffer keeps no
                // colliders between calls.
                buffer[i] = null;
                if (!collider || collider.GetComponentInParent<Smoke>()) continue;
                // Supported shapes (including convex meshes) use the exact distance to their
                // closest point; any other shape switches to bisection.
                if (!(collider is SphereCollider || collider is CapsuleCollider || collider is BoxCollider ||
                      collider is MeshCollider mesh && mesh.convex)) { overlapped = true; continue; }
                nearest = Mathf.Min(nearest, Vector3.Distance(position, collider.ClosestPoint(position)));
            }
            if (overlapped)
            {
                // Unsupported colliders give no closest point: bisect the free radius instead.
                float lower = 0f, upper = nearest;
                // Each step halves the interval; five steps resolve a 1.0 starting radius to
                // within 1/32. If the budget runs out first, the result is whatever lower bound
                // has been proven, possibly 0.
                for (int i = 0; i < 5 && Spend(); i++)
                {
                    float candidate = (lower + upper) / 2f;
                    int candidateHits = Physics.OverlapSphereNonAlloc(position, candidate, buffer,
                        LayerMask.GetMask("Default", "Default_small", "static_solid", "piece", "terrain"),
                        QueryTriggerInteraction.Ignore);
                    bool clear = candidateHits < buffer.Length;
                    for (int j = 0; j < candidateHits; j++)
                    {
                        Collider collider = buffer[j];
                        buffer[j] = null;
                        if (collider && !collider.GetComponentInParent<Smoke>()) clear = false;
                    }
                    if (clear) lower = candidate; else upper = candidate;
                }
                nearest = lower;
            }
            // Keeps a 0.01 margin, floored at zero.
            return Mathf.Max(0f, nearest - 0.01f);
        }

        internal static float SizeFor(float originalSize, Smoke smoke)
        {
            if (!NarrowChimneysPlugin.ResizeCloud.Value) return originalSize;
            SmokePresentation profileOutput = SmokePresentation.For(NarrowChimneysPlugin.Profile.Value, originalSize);
            float requested = NarrowChimneysPlugin.UseProfiles.Value ? Mathf.Min(4f, profileOutput.Diameter * NarrowChimneysPlugin.ProfileCloudScale.Value)
                : VisualPolicy.Diameter(NarrowChimneysPlugin.VisualSize.Value, NarrowChimneysPlugin.ExpandVolume.Value ? NarrowChimneysPlugin.VisualVolume.Value : 1f);
            if (!NarrowChimneysPlugin.ClipVisuals.Value) return requested;
            // A new sample starts with Next at 0, so it probes at once if the budget allows;
            // otherwise SafeDiameter sees clearance 0.
            Sample sample = samples.GetValue(smoke, _ => new Sample { Position = smoke.transform.position });
            Vector3 position = smoke.transform.position;
            if (Time.time >= sample.Next && Spend())
            {
                sample.Next = Time.time + (NarrowChimneysPlugin.UseProfiles.Value ? profileOutput.SampleInterval : 0.07f);
                // The probe sphere is half the requested diameter plus 0.01.
                sample.Clearance = Clearance(position, requested * 0.5f + 0.01f);
                sample.Position = position;
            }
            // Between samples, the stale clearance is passed along with the distance moved since
            // it was measured.
            return VisualPolicy.SafeDiameter(requested, sample.Clearance, Vector3.Distance(sample.Position, position));
        }
    }

    [HarmonyPatch(typeof(SmokeRenderer), "LateUpdate")]
    internal static class SmokeVisualPatch
    {
        private static bool baselineLogged;
        private static void Prefix(float ___m_smokeBallSize, ref Color ___m_smokeColor, out Color __state)
        {
            // The unmodified colour is saved in __state before the alpha is changed.
            __state = ___m_smokeColor; if (!baselineLogged && NarrowChimneysPlugin.Diagnostics.Value) { baselineLogged = true; NarrowChimneysPlugin.Log.LogInfo($"Smoke renderer baseline: diameter={___m_smokeBallSize}, color={__state}; native particle prefab, texture, lifetime and random rotation retained. Dense requested diameter=3m, density=1.2; near-solid clipping remains independent of collider radius."); }
            if (NarrowChimneysPlugin.EnhanceDensity.Value)
                ___m_smokeColor.a = VisualPolicy.Opacity(__state.a, NarrowChimneysPlugin.UseProfiles.Value ? SmokePresentation.For(NarrowChimneysPlugin.Profile.Value, 4f).Density * NarrowChimneysPlugin.ProfileDensityScale.Value : NarrowChimneysPlugin.VisualDensity.Value, NarrowChimneysPlugin.VisualOpacity.Value);
        }
        /// <summary>
        /// Harmony runs finalizers even when LateUpdate throws, so the alpha change never stays on
        /// the renderer between frames.
        /// </summary>
        private static void Finalizer(ref Color ___m_smokeColor, Color __state) { ___m_smokeColor = __state; }

        /// <summary>Routes the single read of the ball size through SmokeVisuals.SizeFor with the renderer's Smoke local.</summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            int smokeLocal = -1;
            foreach (LocalVariableInfo local in original.GetMethodBody().LocalVariables)
            {
                if (local.LocalType != typeof(Smoke)) continue;
                // Exactly one Smoke-typed local must exist, or the patch fails rather than
                // guessing.
                if (smokeLocal >= 0) throw new InvalidOperationException("Ambiguous Smoke local in renderer");
                smokeLocal = local.LocalIndex;
            }
            if (smokeLocal < 0) throw new InvalidOperationException("SmokeRenderer Smoke local not found");
            var result = new List<CodeInstruction>();
            int patched = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                result.Add(instruction);
                if (instruction.opcode == OpCodes.Ldfld && instruction.operand is FieldInfo field && field.Name == "m_smokeBallSize")
                {
                    // The loaded size is already on the stack; pushing the Smoke local and calling
                    // SizeFor(float, Smoke) replaces it with the adjusted size.
                    result.Add(new CodeInstruction(OpCodes.Ldloc, (short)smokeLocal));
                    result.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SmokeVisuals), "SizeFor")));
                    patched++;
                }
            }
            // Any count of size reads other than exactly one aborts the patch.
            if (patched != 1) throw new InvalidOperationException("Unsupported SmokeRenderer size assignment IL");
            return result;
        }
    }
}
