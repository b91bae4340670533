/*
 * Steers a single rising smoke rigidbody through narrow openings by probing the nearby geometry
 * with sphere overlaps and sweeps, then nudging its velocity toward a chosen point. Awake
 * postfixes first resize the puff's colliders, then attach the guidance component. The component
 * measures its own collider envelope once. On a jittered interval it asks ChimneyVent for an
 * outlet target, or PassagePlanner for a passage target when something nearby blocks it. Between
 * probes, every fixed step applies a clamped velocity change toward the target. All guidance
 * instances share one per-frame query budget, and exhausting it cancels guidance for that step.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace NarrowChimneys
{
    /// <summary>Bounded steering for one native rising smoke instance.</summary>
    public sealed class SmokeGuidance : MonoBehaviour
    {
        /// <summary>
        /// Set by Initialize; FixedUpdate does nothing while either this or body is null.
        /// </summary>
        private Smoke smoke;
        private Rigidbody body;
        /// <summary>
        /// Probe radius covering every own collider, measured from the body centre, plus a 0.005
        /// margin.
        /// </summary>
        private float radius;
        private float nextProbe;
        private float nextLog;
        private Vector3 target;
        /// <summary>
        /// Guidance only steers while this is true; a probe, an arrival, a blocked predicted step
        /// or any exception clears it.
        /// </summary>
        private bool guiding;
        /// <summary>
        /// True when the current target came from ChimneyVent; it changes the arrival tests in
        /// FixedUpdate.
        /// </summary>
        private bool capOutlet;
        private int mask;
        /// <summary>
        /// Last obstacle description, used only in the diagnostic trace log.
        /// </summary>
        private string blocker = "none";
        private SmokeTraceVisual visual;
        /// <summary>
        /// Fixed-size query buffers; a query that fills all 32 slots is treated as blocked, because
        /// more hits may have been dropped.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[32];
        private readonly Collider[] overlaps = new Collider[32];
        /// <summary>
        /// Query count for the frame in budgetFrame, shared by every SmokeGuidance instance.
        /// </summary>
        private static int budget;

        internal static void Attach(Smoke smoke)
        {
            // Skips the attach when guidance is off or the object already has the component, so a
            // puff never gets two steering components.
            if (!NarrowChimneysPlugin.Guidance.Value || smoke.gameObject.GetComponent<SmokeGuidance>()) return;
            smoke.gameObject.AddComponent<SmokeGuidance>().Initialize(smoke);
        }

        private void Initialize(Smoke source)
        {
            smoke = source;
            body = source.GetComponent<Rigidbody>();
            // A zero mask means none of these layers exist, and Initialize then disables the
            // component.
            mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            // Kinematic bodies ignore AddForce, so guidance turns off for them as it does when no
            // body is found.
            if (body == null || body.isKinematic || mask == 0) { enabled = false; return; }
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            if (NarrowChimneysPlugin.Diagnostics.Value)
                foreach (string first in new[] { "Default", "static_solid", "Default_small", "piece", "terrain" })
                {
                    int firstLayer = LayerMask.NameToLayer(first);
                    if (firstLayer >= 0 && Physics.GetIgnoreLayerCollision(source.gameObject.layer, firstLayer))
                        NarrowChimneysPlugin.Log.LogWarning($"Smoke collision matrix ignores {source.gameObject.layer}/{first}; casts still detect geometry, but native collision behaviour needs in-game investigation");
                }
            // Includes inactive children, but only enabled, non-trigger colliders on this body and
            // this Smoke count toward the envelope.
            foreach (Collider candidate in source.GetComponentsInChildren<Collider>(true))
            {
                if (!candidate.enabled || candidate.isTrigger || candidate.attachedRigidbody != body || candidate.GetComponentInParent<Smoke>() != source) continue;
                // Spheres use their radius times the largest absolute lossy-scale axis; other
                // shapes fall back to the bounds' half-diagonal.
                float candidateRadius = candidate is SphereCollider sphere ? sphere.radius * Mathf.Max(Mathf.Abs(sphere.transform.lossyScale.x), Mathf.Abs(sphere.transform.lossyScale.y), Mathf.Abs(sphere.transform.lossyScale.z)) : candidate.bounds.extents.magnitude;
                // Adds the collider's offset from the body, so the envelope encloses off-centre
                // colliders. For example, a 0.1 sphere centred 0.05 from the body gives 0.15.
                radius = Mathf.Max(radius, candidateRadius + Vector3.Distance(candidate.bounds.center, body.position));
            }
            // Envelopes of zero or above 0.5 are left unguided.
            if (radius <= 0f || radius > 0.5f) { enabled = false; NarrowChimneysPlugin.Detail("Guidance skipped: no supported smoke envelope, radius=" + radius); return; }
            radius += 0.005f;
            // A random first delay spreads the probes of puffs spawned together across frames.
            nextProbe = Time.time + UnityEngine.Random.Range(0f, NarrowChimneysPlugin.ProbeInterval.Value);
            if (NarrowChimneysPlugin.Diagnostics.Value) visual = SmokeTraceVisual.Create(source.gameObject);
            NarrowChimneysPlugin.Detail($"Smoke motion {source.GetInstanceID()}: centre={body.position}; envelope={radius}; layer={source.gameObject.layer}; mask={mask}; randomVelocity={source.m_vel}; ttl={source.m_ttl}; fade={source.m_fadetime}; force={source.m_force}");
        }


        private static int budgetFrame = -1;
        private sealed class BudgetExceeded : Exception { }
        /// <summary>
        /// Charges one physics query against the shared per-frame budget. It resets on a new
        /// Time.frameCount, so several fixed steps in one frame share a single allowance. Exceeding
        /// QueryBudget throws BudgetExceeded, which unwinds out of any nested planner call to
        /// FixedUpdate's catch.
        /// </summary>
        private static void Spend()
        {
            if (budgetFrame != Time.frameCount)
            { budgetFrame = Time.frameCount; budget = 0; }
            if (++budget > NarrowChimneysPlugin.QueryBudget.Value) throw new BudgetExceeded();
        }

        /// <summary>
        /// An obstacle is any live, non-trigger collider that belongs neither to this body nor to
        /// any Smoke, so other puffs never block.
        /// </summary>
        private bool Solid(Collider c) =>
            c && !c.isTrigger && c.attachedRigidbody != body && !c.GetComponentInParent<Smoke>();

        /// <summary>
        /// Returns true when no solid collider overlaps the sphere; it also records the first
        /// blocker it finds.
        /// </summary>
        private bool Free(Vector3 point, float r)
        {
            Spend();
            int hitCount = Physics.OverlapSphereNonAlloc(point, r, overlaps, mask, QueryTriggerInteraction.Ignore);
            if (hitCount == overlaps.Length) return false;
            for (int i = 0; i < hitCount; i++)
                if (Solid(overlaps[i])) { blocker = "overlap:" + overlaps[i].name; return false; }
            return true;
        }

        /// <summary>
        /// Returns the distance to the nearest solid hit along the sweep, or the full distance when
        /// clear. A full buffer returns 0, which reads as blocked at once.
        /// </summary>
        private float Sweep(Vector3 start, Vector3 direction, float distance, float r)
        {
            Spend();
            int hitCount = Physics.SphereCastNonAlloc(start, r, direction, hits, distance,
                                                      mask, QueryTriggerInteraction.Ignore);
            if (hitCount == hits.Length) return 0f;
            float nearest = distance;
            for (int i = 0; i < hitCount; i++)
                if (Solid(hits[i].collider))
                {
                    nearest = Mathf.Min(nearest, hits[i].distance);
                    blocker = hits[i].collider.name + "/layer=" + hits[i].collider.gameObject.layer + "/distance=" + hits[i].distance;
                    if (visual) visual.Obstacle(hits[i].point, hits[i].normal);
                    SmokeDebug.MarkObstacle(hits[i].point, hits[i].normal);
                }
            return nearest;
        }

        /// <summary>
        /// Path test handed to the planners: the end must be free and, unless the points coincide,
        /// a sweep along the whole segment must reach the end unobstructed.
        /// </summary>
        private bool Segment(System.Numerics.Vector3 from, System.Numerics.Vector3 to, float r)
        {
            Vector3 start = Unity(from), end = Unity(to);
            Vector3 delta = end - start;
            if (delta.sqrMagnitude < 0.000001f) return Free(end, r);
            // Free runs first, and && skips the sweep when the end is already blocked.
            return Free(end, r) && Sweep(start, delta.normalized, delta.magnitude, r) >= delta.magnitude;
        }

        private void FixedUpdate()
        {
            if (body == null || smoke == null || !NarrowChimneysPlugin.Guidance.Value) return;
            try
            {
                if (Time.time >= nextProbe)
                {
                    // The next probe comes one interval later, scaled by a random factor between
                    // 0.85 and 1.15 to keep puffs out of step.
                    nextProbe = Time.time + NarrowChimneysPlugin.ProbeInterval.Value * UnityEngine.Random.Range(0.85f, 1.15f);
                    guiding = false; capOutlet = false; blocker = "none";
                    Vector3 position = body.position;
                    // A puff already overlapping solid geometry gets no new target, and guiding
                    // stays false.
                    if (Free(position, radius))
                    {
                        Vector3 candidate;
                        capOutlet = ChimneyVent.TryTarget(position, radius, Segment, out candidate);
                        if (capOutlet) { target = candidate; guiding = true; }
                        else
                        {
                            System.Numerics.Vector3 choice;
                            // Passage planning runs only if something lies within 0.45
                            // horizontally or 1.5 above. The || stops at the first blocked
                            // direction, so an open area costs all five sweeps, but a crowded one
                            // costs fewer.
                            if ((Sweep(position, Vector3.right, 0.45f, radius) < 0.45f
                                 || Sweep(position, Vector3.left, 0.45f, radius) < 0.45f
                                 || Sweep(position, Vector3.forward, 0.45f, radius) < 0.45f
                                 || Sweep(position, Vector3.back, 0.45f, radius) < 0.45f
                                 || Sweep(position, Vector3.up, 1.5f, radius) < 1.5f)
                                && PassagePlanner.Choose(Numeric(position), radius, Segment, (p, r) => Sweep(Unity(p), Vector3.up, 1.5f, r), out choice))
                            { target = Unity(choice); guiding = true; }
                        }
                    }
                    // Trace lines are limited to one per puff every 2 seconds.
                    if (NarrowChimneysPlugin.Diagnostics.Value && Time.time >= nextLog) { nextLog = Time.time + 2f; NarrowChimneysPlugin.Log.LogInfo($"Smoke trace id={smoke.GetInstanceID()} centre={body.position} velocity={body.linearVelocity} probeRadius={radius} guiding={guiding} target={target} blocker={blocker}"); }
                }
                SmokeDebug.Draw(body.position, body.linearVelocity, radius, guiding ? target : body.position);
                if (visual) visual.Draw(body.position, body.linearVelocity, radius,
                                        guiding ? target : body.position);
                if (!guiding) return;
                Vector3 gap = target - body.position;
                // Stops at arrival (0.025 for outlets, 0.04 otherwise). A passage target also
                // stops once it is no more than 0.025 above the puff, so guidance never pulls
                // smoke downward.
                if ((!capOutlet && gap.y <= 0.025f) || gap.magnitude < (capOutlet ? 0.025f : 0.04f)) { guiding = false; return; }
                // Desired speed is the speed that would close the gap in one step, floored to a
                // 0.02 s step and capped at 0.8. For example, with a 0.1 gap and a 0.02 step this
                // gives 5, which is capped to 0.8.
                Vector3 desired = gap.normalized * Mathf.Min(0.8f, gap.magnitude / Mathf.Max(0.02f, Time.fixedDeltaTime));
                // Proportional correction toward the desired velocity. For example, starting at
                // rest with desired (0, 0.8, 0), strength 5 and a 0.02 step, the result is 0.08
                // upward, which the next line caps at 0.12.
                Vector3 acceleration = (desired - body.linearVelocity) * NarrowChimneysPlugin.UpwardStrength.Value * Time.fixedDeltaTime;
                acceleration = Vector3.ClampMagnitude(acceleration, 0.12f);
                Vector3 predictedStep = (body.linearVelocity + acceleration) * Time.fixedDeltaTime;
                // Sweeps the step the puff would take after the push, plus 0.01. If that step
                // would reach geometry, guidance is dropped instead of forcing the puff into a
                // wall.
                if (predictedStep.sqrMagnitude > 0.000001f && Sweep(body.position, predictedStep.normalized, predictedStep.magnitude + 0.01f, radius) < predictedStep.magnitude + 0.01f) { guiding = false; return; }
                body.AddForce(acceleration, ForceMode.VelocityChange);
            }
            catch (BudgetExceeded)
            {
                // An exhausted budget only cancels this step's guidance; the next probe can still
                // retarget.
                guiding = false;
                if (visual) visual.Draw(body.position, body.linearVelocity, radius, body.position);
            }
            catch (Exception error)
            { guiding = false; NarrowChimneysPlugin.ErrorOnce("Smoke guidance failed", error); }
        }

        /// <summary>
        /// Conversions between Unity vectors and the System.Numerics vectors used by the planner
        /// callbacks.
        /// </summary>
        internal static Vector3 Unity(System.Numerics.Vector3 v)
        {
            return new Vector3(v.X, v.Y, v.Z);
        }
        internal static System.Numerics.Vector3 Numeric(Vector3 v)
        {
            return new System.Numerics.Vector3(v.x, v.y, v.z);
        }
    }

    internal static class SmokeDebug
    {
        /// <summary>
        /// Diagnostic-only Debug.DrawLine marks lasting 0.3 s: the envelope width, the velocity and
        /// the line to the target.
        /// </summary>
        internal static void Draw(Vector3 centre, Vector3 velocity, float radius, Vector3 target)
        {
            if (!NarrowChimneysPlugin.Diagnostics.Value) return;
            Debug.DrawLine(centre - Vector3.right * radius, centre + Vector3.right * radius, Color.cyan, 0.3f);
            Debug.DrawLine(centre, centre + velocity, Color.yellow, 0.3f);
            Debug.DrawLine(centre, target, Color.green, 0.3f);
        }
        internal static void MarkObstacle(Vector3 point, Vector3 normal)
        {
            if (NarrowChimneysPlugin.Diagnostics.Value) Debug.DrawLine(point, point + normal * 0.2f, Color.red, 0.3f);
        }
    }

    /// <summary>Scales one spawned puff's supported colliders and, opt-in, an outlet's test radius.</summary>
    internal static class SmokeSizing
    {
        /// <summary>
        /// Originals per collider and per spawner, so repeated Apply calls scale from the
        /// first-seen size instead of compounding; entries expire with their keys.
        /// </summary>
        private static readonly ConditionalWeakTable<Collider, Original> originals = new ConditionalWeakTable<Collider, Original>();
        private static readonly ConditionalWeakTable<SmokeSpawner, Original> outlets = new ConditionalWeakTable<SmokeSpawner, Original>();

        internal static void Apply(Smoke smoke)
        {
            if (!NarrowChimneysPlugin.NarrowPassages.Value) return;
            Rigidbody body = smoke.GetComponent<Rigidbody>();
            if (body == null) throw new InvalidOperationException("Smoke has no Rigidbody: " + smoke.name);
            // For example, a 0.5 baseline radius at factor 0.4 gives 0.2, and a PhysicalRadius of
            // 0.15 then lowers it to 0.15. Box sizes and capsule heights are scaled by the factor
            // but not capped.
            float factor = Mathf.Clamp(NarrowChimneysPlugin.SmokeScale.Value, 0.05f, 1f);
            foreach (Collider collider in smoke.GetComponentsInChildren<Collider>(true))
            {
                if (collider.isTrigger || collider.attachedRigidbody != body || collider.GetComponentInParent<Smoke>() != smoke) continue;
                Original baseline = originals.GetValue(collider, c => new Original {
                    Radius = c is SphereCollider s ? s.radius : c is CapsuleCollider k ? k.radius : 0f,
                    Height = c is CapsuleCollider cap ? cap.height : 0f,
                    Size = c is BoxCollider b ? b.size : Vector3.zero
                });
                float radius = Mathf.Min(baseline.Radius * factor, NarrowChimneysPlugin.PhysicalRadius.Value);
                if (collider is SphereCollider sphere) sphere.radius = radius;
                else if (collider is CapsuleCollider capsule) { capsule.radius = radius; capsule.height = baseline.Height * factor; }
                else if (collider is BoxCollider box) box.size = baseline.Size * factor;
                else { NarrowChimneysPlugin.Detail("Unsupported smoke collider unchanged: " + collider.GetType().Name); continue; }
                NarrowChimneysPlugin.Detail($"Smoke {smoke.GetInstanceID()}: {collider.GetType().Name}, baseline radius={baseline.Radius}, scale={factor}");
            }
            // Continuous detection limits tunnelling through thin walls by small, fast colliders.
            if (!body.isKinematic) body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        }

        private sealed class Original { internal float Radius, Height; internal Vector3 Size; }

        /// <summary>Narrows the outlet's test radius, never above its original value.</summary>
        internal static void Apply(SmokeSpawner spawner)
        {
            if (!NarrowChimneysPlugin.ResizeOutlet.Value) return;
            // For example, a 0.3 original with ExitRadius 0.8 is clamped to 0.5, then limited to
            // 0.3.
            Original baseline = outlets.GetValue(spawner, s => new Original { Radius = s.m_testRadius });
            spawner.m_testRadius = Mathf.Min(baseline.Radius, Mathf.Clamp(NarrowChimneysPlugin.ExitRadius.Value, 0.01f, 0.5f));
            NarrowChimneysPlugin.Detail($"Outlet {spawner.name}/{spawner.GetInstanceID()}: {baseline.Radius} -> {spawner.m_testRadius}m; mask={spawner.m_testMask.value}; spawnRadius={spawner.m_spawnRadius}");
        }
    }

    [HarmonyPatch(typeof(Smoke), "Awake")]
    internal static class SmokeAwakePatch
    {
        private static void Postfix(Smoke __instance)
        {
            // Sizing runs before Attach, so the guidance envelope is measured on the
            // already-resized colliders; on unresized ones it could exceed 0.5 and disable
            // guidance.
            try { SmokeSizing.Apply(__instance); SmokeGuidance.Attach(__instance); }
            catch (Exception error) { NarrowChimneysPlugin.ErrorOnce("Smoke sizing failed", error); }
        }
    }

    [HarmonyPatch(typeof(SmokeSpawner), "Awake")]
    internal static class OutletAwakePatch
    {
        private static void Postfix(SmokeSpawner __instance)
        {
            try { SmokeSizing.Apply(__instance); VentilationRoutes.Register(__instance); }
            catch (Exception error) { NarrowChimneysPlugin.ErrorOnce("Outlet sizing failed", error); }
        }
    }

    /// <summary>Resolved smoke generation.</summary>
    internal readonly struct SmokePresentation
    {
        internal readonly float Diameter, Density, Rate, SampleInterval;
        internal SmokePresentation(float diameter, float density, float rate, float interval) { Diameter = diameter; Density = density; Rate = rate; SampleInterval = interval; }
        /// <summary>
        /// Original keeps the renderer's own diameter; every other profile value is fixed, and any
        /// profile other than Original and Performance gets the largest, densest setting.
        /// </summary>
        internal static SmokePresentation For(SmokeProfile profile, float originalSize)
        {
            switch (profile)
            {
                case SmokeProfile.Original: return new SmokePresentation(originalSize, 1f, 1f, 0.07f);
                case SmokeProfile.Performance: return new SmokePresentation(0.75f, 0.9f, 0.75f, 0.12f);
                default: return new SmokePresentation(3f, 1.2f, 4f, 0.055f);
            }
        }
    }

    /// <summary>Bounded diagnostic path for smoke guidance. Spawned locally, torn down with its Smoke.</summary>
    public sealed class SmokeTraceVisual : MonoBehaviour
    {
        private LineRenderer envelope, motion, obstacle;
        private Material material;
        /// <summary>
        /// Count of live traces, capped at 12 by Create.
        /// </summary>
        private static int active;
        /// <summary>
        /// Marks instances made through Create, so OnDestroy only decrements the count for those.
        /// </summary>
        private bool counted;
        private float obstacleUntil;
        private static Material sharedTraceMaterial;

        internal static SmokeTraceVisual Create(GameObject owner)
        {
            if (active >= 12) return null;
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored");
            if (!shader) { NarrowChimneysPlugin.Log.LogWarning("Smoke diagnostic shader unavailable; trace logs remain enabled"); return null; }
            SmokeTraceVisual result = owner.AddComponent<SmokeTraceVisual>();
            #pragma warning disable S3010
            // One material is created lazily and shared by all traces.
            if (!sharedTraceMaterial) sharedTraceMaterial = new Material(shader) { name = "NC_SharedTraceMaterial" };
            #pragma warning restore S3010
            result.material = sharedTraceMaterial;
            result.envelope = result.Line("Envelope", Color.cyan);
            result.motion = result.Line("VelocityTarget", Color.yellow);
            result.obstacle = result.Line("Obstacle", Color.red);
            result.counted = true; active++;
            return result;
        }
        private LineRenderer Line(string name, Color color)
        {
            GameObject child = new GameObject("NC_Debug" + name);
            child.transform.SetParent(transform, false);
            LineRenderer line = child.AddComponent<LineRenderer>();
            line.sharedMaterial = material; line.useWorldSpace = true; line.startWidth = line.endWidth = 0.008f;
            line.startColor = line.endColor = color; line.positionCount = 0; return line;
        }
        /// <summary>
        /// Shows a 0.25 normal at the latest hit; Draw hides it 0.5 s after the last call.
        /// </summary>
        internal void Obstacle(Vector3 point, Vector3 normal) { obstacleUntil = Time.time + 0.5f; obstacle.positionCount = 2; obstacle.SetPosition(0, point); obstacle.SetPosition(1, point + normal * 0.25f); }
        internal void Draw(Vector3 centre, Vector3 velocity, float radius, Vector3 target)
        {
            // Three closed circles of 17 points each (16 segments of π/8, with the last point
            // repeating the first), lying in the XY, YZ and XZ planes.
            envelope.positionCount = 51;
            for (int circle = 0; circle < 3; circle++) for (int i = 0; i <= 16; i++)
            {
                float angle = i * Mathf.PI / 8f, c = Mathf.Cos(angle) * radius, s = Mathf.Sin(angle) * radius;
                Vector3 offset = circle == 0 ? new Vector3(c, s, 0f) : circle == 1 ? new Vector3(0f, c, s) : new Vector3(s, 0f, c);
                envelope.SetPosition(circle * 17 + i, centre + offset);
            }
            // Draws one polyline: velocity tip, centre, target, then back to the centre.
            motion.positionCount = 4; motion.SetPosition(0, centre + velocity); motion.SetPosition(1, centre); motion.SetPosition(2, target); motion.SetPosition(3, centre);
            if (Time.time > obstacleUntil) obstacle.positionCount = 0;
        }
        private void OnDestroy() { if (counted) active--; }
    }
}
