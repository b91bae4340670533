/*
 * Builds the mesh, colliders, snap points and height for each module kind, and picks movement
 * targets through a module using clearance tests the caller supplies. ModuleGeometry.Build lays
 * bricks through Box and Ring, which add to both Model and Collisions at once, while mortar meshes
 * go into Model alone. Box reads Collisions.Count to vary each brick, so the order of building
 * steps changes the look of every later brick. ModuleVentRoutes and PassagePlanner keep no state;
 * they test candidate points through the callbacks and return the best one through an out
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace NarrowChimneys;

internal sealed class ModuleGeometry
{
    /// <summary>
    /// Combined visual mesh; each brick, mortar layer, arch and roof piece is merged into it under
    /// its own transform.
    /// </summary>
    internal ChimneyGeometry Model = new();
    internal float Height;
    /// <summary>
    /// Each entry is either an oriented box (Centre, Size, Rotation) or a mesh; mesh entries leave
    /// Size at zero.
    /// </summary>
    internal readonly List<Collision> Collisions = new();
    internal readonly List<Snap> Snaps = new();
    internal Vector3 CentreOfMass
    {
        // Signed-volume integration of the model; each triangle fans from the origin.
        get
        {
            var volume = 0f;
            var weighted = Vector3.Zero;
            for (var i = 0; i < Model.Triangles.Count; i += 3)
            {
                var a = Model.Vertices[Model.Triangles[i]];
                var b = Model.Vertices[Model.Triangles[i + 1]];
                var c = Model.Vertices[Model.Triangles[i + 2]];
                var tetrahedron = Vector3.Dot(a, Vector3.Cross(b, c)) / 6f;
                volume += tetrahedron;
                weighted += (a + b + c) * (tetrahedron / 4f);
            }
            // A net volume at or below 1e-5, including a negative one or an empty model, falls
            // back to half the height on the Y axis.
            return volume > 1e-5f ? weighted / volume : new Vector3(0f, Height / 2f, 0f);
        }
    }

    internal sealed class Collision
    {
        internal Vector3 Centre, Size;
        internal Quaternion Rotation = Quaternion.Identity;
        internal ChimneyGeometry Mesh;
    }

    internal sealed class Snap
    {
        internal string Name;
        internal Vector3 Position;
        internal Snap(string name, Vector3 position)
        {
            Name = name;
            Position = position;
        }
    }

    /// <summary>
    /// Kinds other than Chimney and Bracket share a base ring and four corner pillars; Open, Grate
    /// and every remaining kind then differ in what sits on top.
    /// </summary>
    internal static ModuleGeometry Build(ModuleKind kind)
    {
        var module = new ModuleGeometry();
        if (kind == ModuleKind.Chimney)
        {
            module.Model = ChimneyGeometry.Build();
            module.Height = 1f;
            foreach (var wall in ChimneyGeometry.Walls) module.Collisions.Add(new Collision { Centre = wall.Centre, Size = wall.Size });
        }
        else if (kind == ModuleKind.Bracket)
        {
            module.Height = 0.8f;
            // The ring starts at 0.64 and is 0.16 tall, so its top meets Height 0.8.
            module.Ring(0.64f, 0.16f, 0.5f, 0.25f);
            module.Box(new Vector3(0, 0.36f, -0.57f), new Vector3(0.94f, 0.72f, 0.18f));
            // Triangular brackets project from the rear wall.
            foreach (var side in new[] { -1, 1 })
            {
                // Each arm is extruded 0.15 along X from x, so side −1 gives x=−0.45 and spans
                // −0.45 to −0.3, and side +1 gives x=0.3 and spans 0.3 to 0.45, keeping the arms
                // symmetric.
                var x = side * 0.375f - 0.075f;
                var arm = ChimneyGeometry.Prism(new[] { new Vector3(x, 0.12f, -0.48f), new Vector3(x, 0.64f, -0.48f), new Vector3(x, 0.64f, 0.43f) }, new Vector3(0.15f, 0, 0), -0.75f);
                module.Model.Add(arm, Matrix4x4.Identity);
                module.Collisions.Add(new Collision { Mesh = arm });
            }
            module.Snaps.Add(new Snap("WallAnchor", new Vector3(0, 0.32f, -0.66f)));
            module.Snaps.Add(new Snap("CeilingAnchor", new Vector3(0, 0.8f, -0.57f)));
        }
        else
        {
            module.Ring(0f, 0.18f, 0.5f, 0.25f);
            var courseHeight = kind == ModuleKind.Roof ? 0.18f : 0.16f;
            foreach (var side in new[] { -1, 1 })
                foreach (var other in new[] { -1, 1 })
                {
                    // The loop below lays the same courses, so the mortar core fills the bricks.
                    // Pillar tops: 0.18+3×0.16=0.66 for the top
                    // ring, 0.18+3×0.18=0.72 for the roof base, 0.18+2×0.16=0.5 for the arch
                    // springing.
                    var courses = kind == ModuleKind.Arch ? 2 : 3;
                    var thickness = kind == ModuleKind.Grate ? 0.16f : 0.18f;
                    // The mortar core is 0.07 narrower than the bricks in X and Z and covers all
                    // courses in one box centred halfway up the pillar.
                    module.Model.MortarBox(new Vector3(side * 0.4f, 0.18f + courses * courseHeight / 2f, other * 0.4f), new Vector3(thickness - 0.07f, courses * courseHeight, thickness - 0.07f));
                    for (var course = 0; course < courses; course++)
                        module.Box(new Vector3(side * 0.4f, 0.18f + (course + 0.5f) * courseHeight, other * 0.4f), new Vector3(thickness, courseHeight - 0.004f, thickness));
                }

            if (kind == ModuleKind.Open)
            {
                // This second ring sits on the 0.66 pillar tops and ends at 0.66+0.18=0.84, the
                // Height set next.
                module.Ring(0.66f, 0.18f, 0.56f, 0.28f);
                module.Height = 0.84f;
            }
            else if (kind == ModuleKind.Grate)
            {
                // The wider 0.36 opening is split into four by two crossed bars, 0.07 thick, that
                // fill the ring from 0.66 to 0.84.
                module.Ring(0.66f, 0.18f, 0.56f, 0.36f);
                module.Box(new Vector3(0, 0.75f, 0), new Vector3(0.07f, 0.18f, 0.72f));
                module.Box(new Vector3(0, 0.75f, 0), new Vector3(0.72f, 0.18f, 0.07f));
                module.Height = 0.84f;
            }
            else
            {
                // The arch crown is at 0.5+0.44=0.94, so a roof over arches starts there, while
                // other roofs start on the 0.72 pillar tops.
                var bottom = kind == ModuleKind.Arch ? 0.94f : 0.72f;
                if (kind == ModuleKind.Arch) module.Arches();
                var roof = RoofMasonry(bottom);
                module.Model.Add(roof, Matrix4x4.Identity);
                module.Collisions.Add(new Collision { Mesh = roof });
                module.Height = bottom + 0.32f;
                if (kind == ModuleKind.Arch)
                {
                    // The plinth fills Height to Height+0.07 and the cone runs on to Height+0.21,
                    // so the final arch Height is 1.26+0.21=1.47.
                    module.Box(new Vector3(0, module.Height + 0.035f, 0), new Vector3(0.21f, 0.07f, 0.21f));
                    var cap = ChimneyGeometry.Frustum(0.09f, 0.015f, module.Height + 0.07f, module.Height + 0.21f);
                    module.Model.Add(cap, Matrix4x4.Identity);
                    module.Collisions.Add(new Collision { Mesh = cap });
                    module.Height += 0.21f;
                }
            }
        }

        // Every kind ends with one Bottom, one Top, four BottomRim and four TopRim snaps at the
        // ±0.5 corners; rim names repeat, so only position tells them apart.
        module.Snaps.Add(new Snap("Bottom", Vector3.Zero));
        module.Snaps.Add(new Snap("Top", new Vector3(0, module.Height, 0)));
        foreach (var x in new[] { -1, 1 })
            foreach (var z in new[] { -1, 1 })
            {
                module.Snaps.Add(new Snap("BottomRim", new Vector3(x * 0.5f, 0f, z * 0.5f)));
                module.Snaps.Add(new Snap("TopRim", new Vector3(x * 0.5f, module.Height, z * 0.5f)));
            }

        return module;
    }

    /// <summary>
    /// The brick is built at the origin, then rotated and translated; with System.Numerics row
    /// vectors the product applies the rotation first, and the same centre, size and rotation
    /// become the box collider.
    /// </summary>
    private void Box(Vector3 centre, Vector3 size, Quaternion? rotation = null)
    {
        var orientation = rotation ?? Quaternion.Identity;
        var box = new ChimneyGeometry();
        // The third argument cycles through five values from 0.82 to 1.0 in steps of 0.045, keyed
        // on the collider count; adding the collider afterwards advances it for the next brick.
        box.Brick(Vector3.Zero, size, 0.82f + Collisions.Count % 5 * 0.045f);
        Model.Add(box, Matrix4x4.CreateFromQuaternion(orientation) * Matrix4x4.CreateTranslation(centre));
        Collisions.Add(new Collision { Centre = centre, Size = size, Rotation = orientation });
    }

    /// <summary>
    /// Lays a square ring of half-width outer around a hole of half-width inner; t is the wall
    /// thickness and mid each wall's centreline.
    /// </summary>
    private void Ring(float bottom, float height, float outer, float inner)
    {
        var t = outer - inner;
        var mid = (outer + inner) / 2;
        // The mortar is inset 0.04 horizontally and 0.03 at top and bottom, so it stays inside the
        // bricks.
        Model.MortarRing(bottom + 0.03f, height - 0.06f, outer - 0.04f, inner + 0.04f);
        // For outer 0.5 and inner 0.25: t=0.25, mid=0.375; each X wall gets three 0.333 bricks
        // centred at −0.333, 0 and 0.333, and each Z wall two 0.25 bricks centred at −0.125 and
        // 0.125, fitting between the X walls, ten bricks in all.
        foreach (var side in new[] { -1, 1 })
        {
            for (var course = 0; course < 3; course++)
                Box(new Vector3(-outer + (course + 0.5f) * 2 * outer / 3, bottom + height / 2, side * mid), new Vector3(2 * outer / 3, height, t));
            for (var course = 0; course < 2; course++)
                Box(new Vector3(side * mid, bottom + height / 2, -inner + (course + 0.5f) * inner), new Vector3(t, height, inner));
        }
    }

    /// <summary>
    /// Each arch is a half circle of nine voussoirs spanning π/9 each, radii 0.285 to 0.44 about
    /// height 0.5, built on the −Z face and turned by quarter turns to the other faces.
    /// </summary>
    private void Arches()
    {
        // Round arches on each of the four sides.
        Vector3 Point(float radius, float angle) => new(radius * (float)Math.Cos(angle), 0.5f + radius * (float)Math.Sin(angle), -0.51f);
        // The mortar layer is a separate mesh without a collider.
        Vector3 MortarPoint(float radius, float angle) => new(radius * (float)Math.Cos(angle), 0.5f + radius * (float)Math.Sin(angle), -0.49f);
        for (var i = 0; i < 4; i++)
        {
            var facing = Quaternion.CreateFromAxisAngle(Vector3.UnitY, i * (float)Math.PI / 2);
            for (var course = 0; course < 9; course++)
            {
                // The 0.012 radian trim at both ends leaves gaps between voussoirs; the mortar
                // below uses the untrimmed angles.
                var from = course * (float)Math.PI / 9 + 0.012f;
                var to = (course + 1) * (float)Math.PI / 9 - 0.012f;
                var voussoir = ChimneyGeometry.BevelledPrism(new[] { Point(0.44f, from), Point(0.44f, to), Point(0.285f, to), Point(0.285f, from) }, new Vector3(0, 0, 0.22f), 0.83f + course % 4 * 0.05f, 0.01f);
                var exposed = new ChimneyGeometry();
                // Wrapping the voussoir in its own mesh bakes the face rotation into its vertices,
                // so the mesh collider is in module space like the model.
                exposed.Add(voussoir, Matrix4x4.CreateFromQuaternion(facing));
                Model.Add(exposed, Matrix4x4.Identity);
                Collisions.Add(new Collision { Mesh = exposed });
                from = course * (float)Math.PI / 9;
                to = (course + 1) * (float)Math.PI / 9;
                // The mortar spans radii 0.295 to 0.43 and depth −0.49 to −0.31, inside the
                // voussoirs' −0.51 to −0.29.
                var bonding = ChimneyGeometry.Prism(new[] { MortarPoint(0.43f, from), MortarPoint(0.43f, to), MortarPoint(0.295f, to), MortarPoint(0.295f, from) }, new Vector3(0, 0, 0.18f), 0.35f);
                Model.Add(bonding, Matrix4x4.CreateFromQuaternion(facing));
            }
        }
    }

    /// <summary>
    /// The frustum narrows from 0.59 to 0.055, so its half-width drops 0.535 over 0.32 of rise.
    /// </summary>
    private static ChimneyGeometry RoofMasonry(float bottom)
    {
        // Tapered roof faced on each side with two courses of two panels.
        var masonry = ChimneyGeometry.Frustum(0.59f, 0.055f, bottom, bottom + 0.32f);
        // The −Z face rises along (0, 0.32, 0.535), and its dot product with this normal,
        // 0.32×0.535 − 0.535×0.32, is zero.
        var outward = Vector3.Normalize(new Vector3(0, 0.535f, -0.32f));
        for (var side = 0; side < 4; side++)
        {
            var rotation = Matrix4x4.CreateRotationY(side * (float)Math.PI / 2);
            for (var course = 0; course < 2; course++)
                for (var panel = 0; panel < 2; panel++)
                {
                    // Course 0 covers slope fractions 0.014 to 0.486 and course 1 covers 0.514 to
                    // 0.986; ra and rb are the half-widths at those heights.
                    var a = course / 2f + 0.014f;
                    var b = (course + 1) / 2f - 0.014f;
                    var ra = 0.59f - 0.535f * a;
                    var rb = 0.59f - 0.535f * b;
                    // ua and ub split the face at x=0 into two panels, each trimmed 0.014 of the
                    // half-width on both sides.
                    var ua = -1 + panel + 0.014f;
                    var ub = panel - 0.014f;
                    var points = new[] { new Vector3(ua * ra, bottom + 0.32f * a, -ra) + outward * 0.006f, new Vector3(ub * ra, bottom + 0.32f * a, -ra) + outward * 0.006f, new Vector3(ub * rb, bottom + 0.32f * b, -rb) + outward * 0.006f, new Vector3(ua * rb, bottom + 0.32f * b, -rb) + outward * 0.006f };
                    // Each panel is lifted 0.006 along the normal and extruded 0.04 back into the
                    // roof, so it stands slightly proud of the frustum.
                    masonry.Add(ChimneyGeometry.BevelledPrism(points, -outward * 0.04f, 0.84f + (course + panel) % 3 * 0.06f, 0.006f), rotation);
                }
        }

        return masonry;
    }
}

internal static class ModuleVentRoutes
{
    /// <summary>
    /// Grate exits sit at 1.12 above the four openings; 0.1975 is halfway between the bar edge at
    /// 0.035 and the ring's inner face at 0.36. Other kinds exit sideways 0.92 out at height 0.42.
    /// </summary>
    internal static Vector3[] Exits(ModuleKind kind) => kind == ModuleKind.Grate
        ? new[] { new Vector3(-0.1975f, 1.12f, -0.1975f), new Vector3(0.1975f, 1.12f, -0.1975f), new Vector3(-0.1975f, 1.12f, 0.1975f), new Vector3(0.1975f, 1.12f, 0.1975f) }
        : new[] { new Vector3(-0.92f, 0.42f, 0), new Vector3(0.92f, 0.42f, 0), new Vector3(0, 0.42f, -0.92f), new Vector3(0, 0.42f, 0.92f) };

    // Chooses the nearest exit whose straight segments are clear.
    internal static bool Choose(ModuleKind kind, Vector3 position, float radius, Func<Vector3, Vector3, float, bool> clear, out Vector3 target)
    {
        target = position;
        // Kinds other than Grate, Roof and Arch get no route, with target left at position.
        if (kind != ModuleKind.Grate && kind != ModuleKind.Roof && kind != ModuleKind.Arch) return false;
        if (Math.Abs(position.X) > 1f || Math.Abs(position.Z) > 1f || position.Y < -0.2f || position.Y > 1.2f) return false;
        // For Roof and Arch, a point at or above 0.3 whose larger of |X| and |Z| reaches 0.72 plus
        // the radius counts as already outside.
        if (kind != ModuleKind.Grate && Math.Max(Math.Abs(position.X), Math.Abs(position.Z)) >= 0.72f + radius && position.Y >= 0.3f) return false;
        if (kind == ModuleKind.Grate && position.Y >= 0.86f + radius) return false;
        // Low points steer to the centre at 0.38; target is set even when that segment is blocked
        // and false is returned.
        if (position.Y < 0.3f)
        {
            target = new Vector3(0, 0.38f, 0);
            return clear(position, target, radius);
        }

        var best = float.MaxValue;
        // A point within 0.035 of an exit column, measured as |dX|+|dZ|, goes straight to the exit
        // if that segment is clear.
        if (kind == ModuleKind.Grate)
            foreach (var exit in Exits(kind))
                if (Math.Abs(position.X - exit.X) + Math.Abs(position.Z - exit.Z) < 0.035f && clear(position, exit, radius))
                {
                    target = exit;
                    return true;
                }

        foreach (var exit in Exits(kind))
        {
            // Grate routes pass a waypoint at height 0.4 below each exit, and the waypoint is
            // returned; for other kinds it is the exit itself, making the second test a
            // zero-length segment.
            var upper = kind == ModuleKind.Grate ? new Vector3(exit.X, 0.4f, exit.Z) : exit;
            if (!clear(position, upper, radius) || !clear(upper, exit, radius)) continue;
            var distance = Vector3.Distance(position, upper);
            if (distance < best)
            {
                best = distance;
                target = upper;
            }
        }

        // False means no exit passed both tests; target then still equals position.
        return best < float.MaxValue;
    }
}

internal static class PassagePlanner
{
    /// <summary>
    /// Tries the start column and its eight neighbours on a 0.18 grid, each raised 0.3, and keeps
    /// the lateral point with the best penalised rise clearance; target stays at start if none is
    /// taken.
    /// </summary>
    internal static bool Choose(Vector3 start, float radius, Func<Vector3, Vector3, float, bool> clearSegment, Func<Vector3, float, float> riseClearance, out Vector3 target)
    {
        target = start;
        var bestClearance = float.NegativeInfinity;
        for (var candidate = 0; candidate < 9; candidate++)
        {
            // Candidates 1 to 4 give (−1,−1), (0,−1), (1,−1) and (−1,0).
            var x = candidate == 0 ? 0 : (candidate - 1) % 3 - 1;
            var z = candidate == 0 ? 0 : (candidate - 1) / 3 - 1;
            // From candidate 5 the second formula gives (1,0), (−1,1), (0,1), (1,1), skipping the
            // centre that the first formula would repeat.
            if (candidate > 4)
            {
                x = candidate % 3 - 1;
                z = candidate / 3 - 1;
            }

            var lateral = start + new Vector3(x * 0.18f, 0.3f, z * 0.18f);
            if (!clearSegment(start, lateral, radius)) continue;

            // The penalty is 0.108 for a side neighbour and 0.216 for a diagonal, so an offset
            // wins only with at least that much more clearance; ties keep the earlier candidate.
            var rise = riseClearance(lateral, radius) - 0.6f * (x * x + z * z) * 0.18f;
            if (rise > bestClearance)
            {
                bestClearance = rise;
                target = lateral;
            }

            // The centre is accepted at once when its clearance reaches 1.5, without trying
            // neighbours.
            if (candidate == 0 && rise >= 1.5f) return true;
        }

        return !float.IsNegativeInfinity(bestClearance);
    }
}
