using System;
using System.Linq;
using System.Numerics;
using Xunit;
using static NarrowChimneys.ModuleKind;
using static NarrowChimneys.SmokeProfile;

namespace NarrowChimneys.Tests;

public class SmokeBudgetRuleTests
{
    // Takes until refused; reports the count and the reason.
    private static string Drain(SmokeBudget budget, double now, double rate = 24, int active = 0)
    {
        int taken = 0;
        while (taken < 50 && budget.TryTake(now, active, 96, rate)) taken++;
        return $"{taken} {budget.LastRejection}";
    }

    // Plays (time, source) requests at rate 1/s and reports each as "ok" or the rejection.
    private static string[] Play(SmokeBudget budget, double interval, params (double now, int source)[] requests) =>
        requests.Select(r => budget.TryTakeForSource(r.now, 0, 96, 1, r.source, interval) ? "ok" : budget.LastRejection.ToString()).ToArray();

    [Fact]
    public void TryTakeRefillsProportionallyUpToBurst()
    {
        // First call 1; 0.1 s at 24/s adds 2.4; idle caps at burst 10; the active limit wins over a full or
        // empty bucket and spends nothing; a clock going back restarts at 1; rate 0 clamps up to 1/s.
        var budget = new SmokeBudget(10);
        Assert.Equal(new[] { "1 RateLimit", "2 RateLimit", "10 RateLimit", "0 ActiveLimit", "10 RateLimit", "0 ActiveLimit", "1 RateLimit", "1 RateLimit" },
            new[] { Drain(budget, 0), Drain(budget, 0.1), Drain(budget, 100), Drain(budget, 200, active: 96), Drain(budget, 200), Drain(budget, 200, active: 96), Drain(budget, 50), Drain(budget, 51, 0) });
        foreach (var (burst, idle) in new[] { (1, "2 RateLimit"), (50, "10 RateLimit") })
        { var clamped = new SmokeBudget(burst); Drain(clamped, 0); Assert.Equal(idle, Drain(clamped, 100)); }
    }

    [Fact]
    public void SourcesTakeTurnsWithoutSpendingOutOfTurn()
    {
        // 2 waits at the head; 1 is refused behind it without spending the token 2 then takes;
        // 2 rejoins behind 1 (round robin). Going back to t=1 drops the queue and restarts the bucket.
        Assert.Equal(new[] { "ok", "RateLimit", "SourceTurn", "ok", "RateLimit", "SourceTurn", "ok", "ok", "RateLimit" },
            Play(new SmokeBudget(), 1, (0, 1), (0, 2), (1, 1), (1, 2), (1, 1), (2, 2), (2, 1), (1, 3), (1, 2)));
    }

    [Theory]
    [InlineData(0.125, 2.0)]
    [InlineData(1.5, 3.0)]
    public void SilentHeadExpiresAfterKeepAlive(double interval, double keepAlive)
    {
        var budget = new SmokeBudget();
        Assert.Equal(new[] { "ok", "RateLimit" }, Play(budget, interval, (0, 1), (0, 2))); // 2 heads the queue, then goes quiet
        Assert.Equal(new[] { "SourceTurn", "ok" }, Play(budget, 1, (keepAlive, 3), (keepAlive + 0.01, 3)));
    }

    [Fact]
    public void QueueHoldsAtMost256Sources()
    {
        var budget = new SmokeBudget();
        Play(budget, 1, Enumerable.Range(0, 256).Select(source => (0.0, source)).ToArray()); // 0 spends, 1..255 wait
        // 256 fills the queue and 257 is not queued; at t=2.5 only 256 is still alive ahead of 258.
        Assert.Equal(new[] { "SourceTurn", "SourceTurn", "SourceTurn", "ok", "ok" },
            Play(budget, 1, (1, 256), (1, 257), (2.5, 258), (2.5, 256), (2.5, 258)));
    }

    [Fact]
    public void IntervalAndRateFollowTheirExamples()
    {
        foreach (var (original, multiplier, expected) in new[] { (0.5f, 4f, 0.125f), (0.5f, 5f, 0.1f), (0.3f, 5f, 0.1f), (0.5f, 0.5f, 1f), (0.05f, 1f, 0.05f), (1f, 10f, 0.2f), (1f, 0.25f, 2f) })
            Assert.Equal(expected, SmokeBudget.Interval(original, multiplier), 5);
        // Explicit wins and clamps 1..5; else profile × legacy clamps 0.5..5 (Dense 4 × 2 = 8); profiles off count 1.
        foreach (var (profiles, profile, legacy, legacyRate, isExplicit, explicitRate, rate) in new[] {
            (true, Dense, true, 2f, true, 7f, 5f), (true, Dense, true, 2f, true, 0.2f, 1f),
            (true, Dense, true, 2f, false, 0f, 5f), (true, Performance, true, 0.5f, false, 0f, 0.5f),
            (true, Dense, false, 3f, false, 0f, 4f), (false, Dense, true, 3f, false, 0f, 3f), (false, Dense, false, 3f, false, 0f, 1f) })
            Assert.Equal(rate, SmokeBudget.Rate(profiles, profile, legacy, legacyRate, isExplicit, explicitRate));
    }
}

public class RouteRuleTests
{
    private static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);

    [Theory]
    [InlineData("all", 1.5f, 1, 0, 5f, 0, 0)]    // a 1.5 rise is taken before better steps are tried
    [InlineData("all", 1.49f, 1, 0, 5f, 1, 0)]
    [InlineData("all", 1f, 1, 0, 1.1f, 0, 0)]    // an edge step costs 0.108
    [InlineData("all", 1f, 1, 0, 1.2f, 1, 0)]
    [InlineData("all", 1f, 1, 1, 1.2f, 0, 0)]    // a diagonal costs 0.216
    [InlineData("all", 1f, -1, 1, 1.25f, -1, 1)]
    [InlineData("sides", 9f, 1, 1, 0f, 0, -1)]   // blocked centre: four edges tie and the first wins
    [InlineData("none", 9f, 1, 0, 9f, 0, 0)]
    public void PassagePlannerPrefersStraightRise(string clear, float centre, int dx, int dz, float side, int ex, int ez)
    {
        Vector3 start = V(1, 2, 3);
        (int, int) Cell(Vector3 p) => ((int)MathF.Round((p.X - 1) / 0.18f), (int)MathF.Round((p.Z - 3) / 0.18f));
        bool found = PassagePlanner.Choose(start, 0.1f, (a, b, r) => clear == "all" || clear == "sides" && Cell(b) != (0, 0),
            (p, r) => Cell(p) == (0, 0) ? centre : Cell(p) == (dx, dz) ? side : clear == "sides" ? 1f : 0f, out Vector3 target);
        Assert.Equal(clear != "none", found);
        Assert.Equal(found ? start + V(ex * 0.18f, 0.3f, ez * 0.18f) : start, target);
    }

    [Fact]
    public void VentRoutesPickNearestClearExit()
    {
        Func<Vector3, Vector3, float, bool> all = (a, b, r) => true;
        Vector3? Route(ModuleKind kind, Vector3 point, Func<Vector3, Vector3, float, bool> clear, float radius = 0.1f) =>
            ModuleVentRoutes.Choose(kind, point, radius, clear, out Vector3 target) ? target : null;
        // Other kinds; outside the box; beside the roof masonry; above the grate.
        foreach (var (kind, point) in new[] { (Chimney, V(0, 0.5f, 0)), (Open, V(0, 0.5f, 0)), (Roof, V(1.1f, 0.5f, 0)), (Arch, V(0, 1.3f, 0)),
            (Roof, V(0, -0.3f, 0)), (Arch, V(0.85f, 0.5f, 0)), (Grate, V(0, 0.97f, 0)) })
            Assert.Null(Route(kind, point, all));
        var low = V(0.3f, 0.1f, 0.2f);
        Assert.Equal(V(0, 0.38f, 0), Route(Roof, low, all));
        Assert.Null(Route(Grate, low, (a, b, r) => false));
        var inside = V(0.5f, 0.5f, 0.1f);
        Assert.Equal(V(0.92f, 0.42f, 0), Route(Roof, inside, all));
        Assert.Equal(V(0, 0.42f, 0.92f), Route(Arch, inside, (a, b, r) => b.X < 0.9f));
        Assert.Null(Route(Roof, inside, (a, b, r) => false));
        // Grate: to the foot of the nearest exit column; a blocked rise skips that exit; over a column, straight up.
        Vector3 corner = ModuleVentRoutes.Exits(Grate)[3], flue = V(0.05f, 0.5f, 0.1f);
        Assert.Equal(V(0.1975f, 0.4f, 0.1975f), Route(Grate, flue, all, 0.05f));
        Assert.Equal(V(-0.1975f, 0.4f, 0.1975f), Route(Grate, flue, (a, b, r) => b != corner, 0.05f));
        Assert.Equal(corner, Route(Grate, V(0.19f, 0.6f, 0.2f), all, 0.05f));
    }
}

public class SurfaceRuleTests
{
    [Fact]
    public void VisualPolicySizesAndStacksAlpha()
    {
        // (requested, clearance, moved): 2 × (clearance − moved), floored at 0.05, never above requested.
        foreach (var (requested, clearance, moved, expected) in new[] { (1f, 0.5f, 0.1f, 0.8f), (0.6f, 0.5f, 0.1f, 0.6f), (1f, 0.1f, 0.2f, 0.05f), (0.03f, 0f, 0f, 0.03f) })
            Assert.Equal(expected, VisualPolicy.SafeDiameter(requested, clearance, moved), 5);
        Assert.Equal(0.1f, VisualPolicy.Opacity(0.1f, 1f, 1f)); // exact: density 1 skips the power
        foreach (var (alpha, density, opacity, expected) in new[] { (0.5f, 2f, 1f, 0.75f), (0.5f, 2f, 0.5f, 0.375f), (0.75f, 1f, 2f, 1f), (1.5f, 2f, 0.5f, 0.5f) })
            Assert.Equal(expected, VisualPolicy.Opacity(alpha, density, opacity), 5);
    }

    // Slot of the first triangle whose (shade, normal, centre) match.
    private static int Slot(ChimneyGeometry m, Func<float, Vector3, Vector3, bool> match) => SurfacePalette.Slot(m, Enumerable.Range(0, m.Triangles.Count / 3)
        .Select(t => 3 * t).First(i => match(m.Shades[m.Triangles[i]], m.Normals[m.Triangles[i]], (m.Vertices[m.Triangles[i]] + m.Vertices[m.Triangles[i + 1]] + m.Vertices[m.Triangles[i + 2]]) / 3f)));

    [Fact]
    public void SlotsFollowShadeThenFacing()
    {
        ChimneyGeometry shaft = ChimneyGeometry.Build();
        // Mortar and brick both face the axis from the back wall; only the brick is lining.
        Assert.Equal(3, Slot(shaft, (s, n, c) => s < 0.5f && n.Z > 0.99f && Math.Abs(c.Z + 0.29f) < 0.01f && Math.Abs(c.X) < 0.15f));
        Assert.Equal(4, Slot(shaft, (s, n, c) => s > 0.5f && n.Z > 0.99f && Math.Abs(c.Z + 0.257f) < 0.01f && Math.Abs(c.X) < 0.15f));
        // A brick top inside the flue box faces up, so it stays stone.
        Assert.Equal(0, Slot(shaft, (s, n, c) => s < 0.9f && n.Y > 0.99f && Math.Abs(c.Z + 0.375f) < 0.05f && Math.Abs(c.X) < 0.15f));
        foreach (var (shade, band) in new[] { (0.82f, 0), (0.865f, 0), (0.91f, 1), (0.955f, 1), (1f, 2) })
            Assert.Equal(band, Slot(shaft, (s, n, c) => Math.Abs(s - shade) < 1e-3f && n.Z < -0.99f));
        ChimneyGeometry bracket = ModuleGeometry.Build(Bracket).Model;
        var arms = Enumerable.Range(0, bracket.Triangles.Count / 3).Select(t => 3 * t).Where(i => bracket.Shades[bracket.Triangles[i]] < 0f).ToList();
        Assert.NotEmpty(arms); // some face the axis from inside the flue box
        Assert.All(arms, i => Assert.Equal(5, SurfacePalette.Slot(bracket, i)));
    }

    [Fact]
    public void NormalsDecodeAndMortarIsOpaqueGrey()
    {
        Assert.True(Vector3.Distance(new Vector3(0, 0, 1), SurfacePalette.DecodeNormal(255, 128, 128)) < 0.01f);
        Assert.True(Vector3.Distance(new Vector3(0.498f, -0.498f, 0.710f), SurfacePalette.DecodeNormal(255, 64, 191)) < 0.01f);
        Assert.Equal(new Vector3(1, 1, 0), SurfacePalette.DecodeNormal(255, 255, 255)); // over-long: z is 0, not NaN
        byte[] tile = SurfacePalette.Mortar(16);
        for (int p = 0; p < 16 * 16 * 4; p += 4)
            Assert.True(tile[p + 3] == 255 && tile[p] == tile[p + 1] && tile[p] == tile[p + 2] && tile[p] >= 186 && tile[p] <= 210, $"pixel {p / 4}");
    }

    [Fact]
    public void AtlasTakesOnlyCoveredRectangles()
    {
        const int width = 100, height = 80;
        byte[] albedo = new byte[width * height * 4], normal = new byte[width * height * 4];
        for (int p = 0; p < width * height; p++)
        {
            bool inside = p % width >= 20 && p % width < 50 && p / width >= 20 && p / width < 40;
            albedo[p * 4] = inside ? (byte)10 : (byte)200; normal[p * 4] = inside ? (byte)1 : (byte)9;
        }
        // A covering triangle, its duplicate, one outside the texture and one with a NaN corner.
        var uv = new[] { new Vector2(0.2f, 0.25f), new Vector2(0.5f, 0.25f), new Vector2(0.2f, 0.5f), new Vector2(1.5f, 1.5f), new Vector2(2f, 1.6f), new Vector2(float.NaN, 0.9f), new Vector2(0.8f, 0.8f) };
        var atlas = MasonryAtlas.Build(albedo, normal, width, height, uv, new[] { 0, 1, 2, 2, 1, 0, 3, 4, 3, 5, 6, 6 });
        MasonryAtlas.Fragment fragment = Assert.Single(atlas.Fragments);
        Assert.Equal((20, 20, 30, 20), (fragment.X, fragment.Y, fragment.Width, fragment.Height));
        for (int p = 0; p < 256 * 256 * 4; p += 4)
            Assert.True(atlas.Albedo[p] == 10 && atlas.Normal[p] == 1, $"pixel {p / 4}");
        Assert.Throws<InvalidOperationException>(() => MasonryAtlas.Build(albedo, normal, width, height, uv, new[] { 3, 4, 3 }));
    }

    [Fact]
    public void CatalogFindsPrefabsAndClonesOnly()
    {
        Assert.All(ModuleCatalog.All, d => Assert.True(ModuleCatalog.Find(d.Id) == d && ModuleCatalog.Find(d.Id + "(Clone)") == d, d.Id));
        foreach (string other in new[] { null, "NC_ChimneyX", "NC_ChimneyRoof (1)", "Hammer" })
            Assert.Null(ModuleCatalog.Find(other));
        Assert.Equal(Enum.GetValues<ModuleKind>(), ModuleCatalog.All.Select(d => d.Kind).OrderBy(k => k));
        Assert.Equal(new[] { ModuleKind.Bracket }, ModuleCatalog.All.Where(d => d.Iron > 0).Select(d => d.Kind));
    }
}
