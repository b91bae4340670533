using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace NarrowChimneys
{
    /// <summary>
    /// Periodically searches free space above each smoke outlet. Only a confirmed enclosed volume
    /// counts against an outlet; a search cut short leaves the last verdict as it was.
    /// </summary>
    internal static class VentilationRoutes
    {
        private sealed class Route
        {
            /// <summary>
            /// Weak, so a registered outlet is never kept alive by this list.
            /// </summary>
            internal readonly WeakReference<SmokeSpawner> Outlet;
            internal float Next;
            /// <summary>
            /// Time of the first closed result in the current run of closed results; NaN while
            /// the outlet is open or not yet known.
            /// </summary>
            internal float ClosedSince = float.NaN;
            internal Route(SmokeSpawner outlet) { Outlet = new WeakReference<SmokeSpawner>(outlet); }
        }

        private static readonly ConditionalWeakTable<SmokeSpawner, Route> table = new ConditionalWeakTable<SmokeSpawner, Route>();
        private static readonly List<Route> routes = new List<Route>();
        /// <summary>
        /// Only one search runs at a time; it keeps its place across frames until it ends, and the
        /// cursor then moves on so outlets take turns.
        /// </summary>
        private static readonly Search search = new Search();
        private static Route current;
        private static int cursor;
        private static int frame = -1;
        private static int used;

        internal static void Register(SmokeSpawner spawner)
        {
            if (!NarrowChimneysPlugin.RouteCheck.Value || !spawner || table.TryGetValue(spawner, out _)) return;
            // Due at once, so a new outlet gets its first verdict within a frame or two.
            Route route = new Route(spawner) { Next = Time.time };
            table.Add(spawner, route);
            routes.Add(route);
        }

        /// <summary>
        /// Closed only after ClosedGrace seconds of uninterrupted closed results, so a door or
        /// hatch shut briefly does not stop the smoke.
        /// </summary>
        internal static bool Blocked(SmokeSpawner spawner) =>
            table.TryGetValue(spawner, out Route route) && !float.IsNaN(route.ClosedSince)
            && Time.time - route.ClosedSince >= NarrowChimneysPlugin.RouteGrace.Value;

        /// <summary>
        /// One shared count per rendered frame, so several Tick calls in a frame still stay within
        /// QueriesPerFrame.
        /// </summary>
        private static bool Spend()
        {
            if (frame != Time.frameCount) { frame = Time.frameCount; used = 0; }
            return ++used <= NarrowChimneysPlugin.RouteBudget.Value;
        }

        internal static void Tick()
        {
            if (!NarrowChimneysPlugin.RouteCheck.Value) return;
            try
            {
                // Each outlet starts at most one check per call, so a zero interval or a huge
                // budget cannot spin here; a search still running carries over to the next frame.
                int starts = routes.Count;
                while (current != null || (starts-- > 0 && NextDue()))
                {
                    if (!current.Outlet.TryGetTarget(out SmokeSpawner spawner) || !spawner) { Forget(current, spawner); current = null; continue; }
                    Search.Verdict verdict = search.Advance();
                    if (verdict == Search.Verdict.Pending) return;
                    Conclude(current, spawner, verdict);
                    current = null;
                }
            }
            catch (Exception error)
            {
                // The half-done search is abandoned; the outlet keeps its last verdict and is
                // checked again at its next interval.
                current = null;
                NarrowChimneysPlugin.ErrorOnce("Ventilation route search failed", error);
            }
        }

        /// <summary>
        /// Inactive outlets are checked too, so an opened flue is seen before the fire is lit
        /// again. Destroyed ones are dropped on the way.
        /// </summary>
        private static bool NextDue()
        {
            for (int remaining = routes.Count; remaining > 0; remaining--)
            {
                if (cursor >= routes.Count) cursor = 0;
                Route route = routes[cursor];
                if (!route.Outlet.TryGetTarget(out SmokeSpawner spawner) || !spawner) { Forget(route, spawner); continue; }
                cursor++;
                if (Time.time < route.Next) continue;
                route.Next = Time.time + NarrowChimneysPlugin.RouteInterval.Value;
                search.Begin(spawner.transform.position, NarrowChimneysPlugin.RouteHeight.Value);
                current = route;
                return true;
            }
            return false;
        }

        private static void Forget(Route route, SmokeSpawner spawner)
        {
            int index = routes.IndexOf(route);
            if (index >= 0) { routes.RemoveAt(index); if (index < cursor) cursor--; }
            // A destroyed outlet whose wrapper is still referenced elsewhere is removed here; a
            // collected one has already left the weak table.
            if ((object)spawner != null) table.Remove(spawner);
        }

        private static void Conclude(Route route, SmokeSpawner spawner, Search.Verdict verdict)
        {
            bool wasClosed = !float.IsNaN(route.ClosedSince);
            // An open result clears a blockage at once; unknown leaves the verdict unchanged.
            if (verdict == Search.Verdict.Open) route.ClosedSince = float.NaN;
            else if (verdict == Search.Verdict.Closed && !wasClosed) route.ClosedSince = Time.time;
            // Logged only on a change, since Detail builds its string even with Verbose off.
            if (verdict != Search.Verdict.Unknown && wasClosed != (verdict == Search.Verdict.Closed))
                NarrowChimneysPlugin.Detail($"Ventilation {spawner.name}/{spawner.GetInstanceID()}: {verdict} after {search.Tested} cells at {spawner.transform.position}; blockage after {NarrowChimneysPlugin.RouteGrace.Value}s of closed results");
        }

        /// <summary>
        /// Best-first flood over 0.2 m cells from one outlet, moving up and sideways but never
        /// down. Higher cells are taken first, so an open sky costs about one query per cell of
        /// height. Cells are tested only when taken, never when queued.
        /// </summary>
        private sealed class Search
        {
            internal enum Verdict { Pending, Open, Closed, Unknown }
            private const float Step = 0.2f;
            /// <summary>
            /// A large room fills this cap and stays unknown rather than being called enclosed.
            /// </summary>
            private const int Cap = 4096;
            /// <summary>
            /// Offsets are packed 11 bits each, which the 1000-cell reach limit keeps in range.
            /// </summary>
            private const int Offset = 1024;
            private readonly HashSet<long> seen = new HashSet<long>();
            /// <summary>
            /// One first-in-first-out queue per height level, so a level is swept outward from
            /// where it was entered instead of running along one wall.
            /// </summary>
            private Queue<int>[] levels = new Queue<int>[0];
            private int top, reach, mask;
            private Vector3 origin;
            internal int Tested { get; private set; }

            internal void Begin(Vector3 outlet, float height)
            {
                origin = outlet; Tested = 0; top = -1; seen.Clear();
                // RouteHeight 8 gives 40 cells up and 40 to each side.
                reach = Math.Max(1, Math.Min(1000, Mathf.RoundToInt(height / Step)));
                if (levels.Length < reach) Array.Resize(ref levels, reach);
                foreach (Queue<int> level in levels) level?.Clear();
                // The same solids that stop puffs in SmokeGuidance; smoke and triggers never wall
                // an outlet in.
                mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
                Push(0, 0, 0);
            }

            private void Push(int x, int y, int z)
            {
                int packed = ((x + Offset) << 11) | (z + Offset);
                if (!seen.Add(((long)y << 22) | (long)packed)) return;
                (levels[y] ?? (levels[y] = new Queue<int>())).Enqueue(packed);
                if (y > top) top = y;
            }

            internal Verdict Advance()
            {
                while (true)
                {
                    while (top >= 0 && (levels[top] == null || levels[top].Count == 0)) top--;
                    // Every free place reachable from the outlet has been tested without reaching
                    // the edge: a confirmed enclosed volume.
                    if (top < 0) return Verdict.Closed;
                    if (Tested >= Cap) return Verdict.Unknown;
                    if (!Spend()) return Verdict.Pending;
                    int y = top, packed = levels[top].Dequeue(), x = (packed >> 11) - Offset, z = (packed & 2047) - Offset;
                    Tested++;
                    if (Physics.CheckSphere(origin + new Vector3(x, y, z) * Step, 0.1f, mask, QueryTriggerInteraction.Ignore))
                    {
                        // A solid in the outlet's own cell says nothing about the space around it.
                        if (Tested == 1) return Verdict.Unknown;
                        continue;
                    }
                    // A free cell next to the limit reaches it; the edge of the search is not a
                    // wall.
                    if (y + 1 >= reach || Math.Abs(x) + 1 >= reach || Math.Abs(z) + 1 >= reach) return Verdict.Open;
                    Push(x, y + 1, z); Push(x + 1, y, z); Push(x - 1, y, z); Push(x, y, z + 1); Push(x, y, z - 1);
                }
            }
        }
    }

    [HarmonyPatch(typeof(SmokeSpawner), "TestBlocked")]
    internal static class VentilationBlockPatch
    {
        /// <summary>
        /// Runs before default-priority postfixes such as SmokeEmissionDiagnostics, so its sampled
        /// result already includes the route blockage. It only ever adds a blockage.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Postfix(SmokeSpawner __instance, ref bool __result)
        {
            if (__result || !NarrowChimneysPlugin.RouteCheck.Value) return;
            try { if (VentilationRoutes.Blocked(__instance)) __result = true; }
            catch (Exception error) { NarrowChimneysPlugin.ErrorOnce("Ventilation blockage check failed", error); }
        }
    }
}
