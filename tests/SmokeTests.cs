/*
 * Tests each smoke patch by building a small scene with Game helpers, switching single settings
 * inside using blocks, advancing EngineLoop and checking puffs, spawners, renderer output or the
 * log. Each test works at its own x coordinate, so puffs from different outlets can be told apart
 * by position.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace NarrowChimneys.Tests
{
    /// <summary>The smoke patches, each through the game's own smoke classes.</summary>
    public sealed class SmokeTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so every test starts from a cleared scene.
        /// </summary>
        public SmokeTests() => Game.Clear();

        private static SmokeSpawner Fire(float x) => Game.Place("fire_pit", x, 0f, false).GetComponentsInChildren<SmokeSpawner>()[0];
        private static Smoke Puff(float x, float y) => Game.Place("smoke_ball", x, y, false).GetComponent<Smoke>();

        [Fact]
        public void ANewPuffGetsNarrowCollidersAndTheOutletANarrowTestRadius()
        {
            Assert.Equal(0.1f, Puff(40f, 5f).GetComponent<SphereCollider>().radius, 4);
            Assert.Equal(0.1f, Fire(42f).m_testRadius, 4);
            // Turning a setting off gives the unpatched sizes, 0.4 for a puff and 0.5 for the
            // outlet, against 0.1 for both when patched.
            using (Game.Set(NarrowChimneysPlugin.NarrowPassages, false)) Assert.Equal(0.4f, Puff(44f, 5f).GetComponent<SphereCollider>().radius, 4);
            using (Game.Set(NarrowChimneysPlugin.ResizeOutlet, false)) Assert.Equal(0.5f, Fire(46f).m_testRadius, 4);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void GuidanceSteersAPuffUnderARoofCapOutThroughASideOpening(bool guidance)
        {
            // The roof cap sits at y=1 above the chimney and the puff starts just under it at
            // 0.75. After 6 s, guided smoke must be over 0.7 off the axis and above 1.3, while
            // unguided smoke stays within 0.3 of the axis between 1.5 and 1.72.
            Game.Place("NC_Chimney", 50f);
            Game.Place("NC_ChimneyRoof", 50f, 1f);
            using (Game.Set(NarrowChimneysPlugin.Guidance, guidance))
            using (Game.Set(NarrowChimneysPlugin.Diagnostics, true))
            {
                Smoke puff = Puff(50f, 0.75f);
                EngineLoop.RunSeconds(6f);
                Vector3 p = puff.transform.position;
                if (guidance)
                {
                    Assert.True(Mathf.Abs(p.x - 50f) > 0.7f && p.y > 1.3f, "left through a side: " + p);
                    Assert.Contains("Smoke trace id=", Game.Log.ToString());
                    // The diagnostic envelope line is drawn with 51 points.
                    Assert.Equal(51, puff.GetComponentsInChildren<LineRenderer>().First(l => l.name == "NC_DebugEnvelope").positionCount);
                }
                else Assert.True(Mathf.Abs(p.x - 50f) < 0.3f && p.y > 1.5f && p.y < 1.72f, "held under the cap: " + p);
            }
        }

        [Fact]
        public void SpawnFrequencyFollowsTheProfileOrOverrideOnlyDuringTheUpdate()
        {
            // Iterates a copy so that destroying puffs cannot disturb the enumeration. It then
            // counts what one outlet emits in 2 s.
            int Puffs()
            {
                foreach (Smoke s in Smoke.Instances.ToArray()) Object.DestroyImmediate(s.gameObject);
                EngineLoop.RunSeconds(2f);
                return Smoke.Instances.Count;
            }
            SmokeSpawner outlet = Fire(60f);
            // Profiles give about 8 puffs per second, so 16 in 2 s. The interval still reads 0.5
            // afterwards, so the change exists only inside the update. Without profiles that
            // interval yields 4, and overriding with a multiplier of 2 yields 8.
            Assert.InRange(Puffs(), 15, 17);
            Assert.Equal(0.5f, outlet.m_interval);
            using (Game.Set(NarrowChimneysPlugin.UseProfiles, false)) Assert.InRange(Puffs(), 3, 5);
            using (Game.Set(NarrowChimneysPlugin.OverrideSpawnRate, true))
            using (Game.Set(NarrowChimneysPlugin.SpawnRateMultiplier, 2f)) Assert.InRange(Puffs(), 7, 9);
        }

        [Fact]
        public void EmissionIsRefusedByRateSourceTurnAndActiveCountAndTheTotalsAreReported()
        {
            // Takes the last reported totals, so an earlier report cannot satisfy the assertions.
            string Totals() => Regex.Matches(Game.Log.ToString(), "deniedActive=(\\d+), deniedRate=(\\d+), deniedTurn=(\\d+)").Last().Value;
            using (Game.Set(NarrowChimneysPlugin.Diagnostics, true))
            {
                SmokeSpawner first = Fire(70f), second = Fire(74f);
                // With two outlets and MaximumSpawns of 1, both the rate and turn limits must
                // refuse puffs, and each outlet must record refusals.
                using (Game.Set(NarrowChimneysPlugin.MaximumSpawns, 1f)) EngineLoop.RunSeconds(5.5f);
                Assert.Matches("deniedRate=[1-9]\\d*, deniedTurn=[1-9]", Totals());
                Assert.True(first.m_refused > 0 && second.m_refused > 0);
                // Clears the puffs so the active-count cap of 8 starts from zero.
                foreach (Smoke s in Smoke.Instances.ToArray()) Object.DestroyImmediate(s.gameObject);
                using (Game.Set(NarrowChimneysPlugin.MaximumSmoke, 8)) EngineLoop.RunSeconds(5.5f);
                Assert.Equal(8, Smoke.Instances.Count);
                Assert.Matches("deniedActive=[1-9]", Totals());
            }
            // With limits off, more than 12 puffs exist after 1 s, beyond the 8 already alive.
            using (Game.Set(NarrowChimneysPlugin.LimitEmission, false)) { EngineLoop.RunSeconds(1f); Assert.True(Smoke.Instances.Count > 12); }
        }

        [Fact]
        public void ABlockedOutletIsSampledInTheLog()
        {
            // The wall covers the fire. No puff may appear, and the log sample must name a
            // piece-layer collider that is not smoke.
            Game.Place("stone_wall_1x1", 80f);
            using (Game.Set(NarrowChimneysPlugin.Diagnostics, true))
            {
                Fire(80f);
                EngineLoop.RunSeconds(0.6f);
            }
            Assert.Empty(Smoke.Instances);
            Assert.Contains("Smoke blocked sample: blockedCalls=", Game.Log.ToString());
            Assert.Contains("collider:layer=piece,smoke=False", Game.Log.ToString());
        }

        [Fact]
        public void CentredEmissionReleasesPuffsAtTheOutletAndKeepsTheSpread()
        {
            SmokeSpawner outlet = Fire(90f);
            EngineLoop.RunSeconds(0.6f);
            // A precision of 2 places allows 0.005 of drift from the outlet's x. The spread radius
            // stays 0.25 while centring is on.
            Assert.All(Smoke.Instances, s => Assert.Equal(90f, s.transform.position.x, 2));
            Assert.Equal(0.25f, outlet.m_spawnRadius);
            using (Game.Set(NarrowChimneysPlugin.CenterEmission, false)) { EngineLoop.RunSeconds(1f); Assert.Contains(Smoke.Instances, s => Mathf.Abs(s.transform.position.x - 90f) > 0.01f); }
        }

        [Fact]
        public void AnEnclosedOutletIsBlockedAfterTheGraceAndAnOpenOneNever()
        {
            // With a 0.5 s route interval and a 1 s grace, the first 2 s outlasts the grace. After
            // clearing, the covered outlet at 100 emits nothing while the open one at 104 still
            // does, until RouteCheck is turned off.
            using (Game.Set(NarrowChimneysPlugin.RouteInterval, 0.5f))
            using (Game.Set(NarrowChimneysPlugin.RouteGrace, 1f))
            {
                Game.Place("NC_Chimney", 100f);
                Game.Place("stone_floor_2x2", 100f, 1f);
                SmokeSpawner closed = Fire(100f), open = Fire(104f);
                EngineLoop.RunSeconds(2f);
                foreach (Smoke s in Smoke.Instances.ToArray()) Object.DestroyImmediate(s.gameObject);
                EngineLoop.RunSeconds(2f);
                Assert.DoesNotContain(Smoke.Instances, s => s.transform.position.x < 102f);
                Assert.Contains(Smoke.Instances, s => s.transform.position.x > 102f);
                using (Game.Set(NarrowChimneysPlugin.RouteCheck, false)) { EngineLoop.RunSeconds(1f); Assert.Contains(Smoke.Instances, s => s.transform.position.x < 102f); }
            }
        }

        [Fact]
        public void DrawnSmokeFollowsTheSettingsShrinksNearAWallAndKeepsTheRendererColour()
        {
            // Reads the renderer's private colour to prove its alpha stays 0.5.
            FieldInfo colour = typeof(SmokeRenderer).GetField("m_smokeColor", BindingFlags.Instance | BindingFlags.NonPublic);
            Smoke free = Puff(110f, 20f), walled = Puff(120f, 20f);
            // A thin box 0.35 beside the walled puff must shrink it below 0.5 in diameter, against
            // 3 for the free puff.
            Game.Box(120.35f, 20f, new Vector3(0.2f, 2f, 2f));
            SmokeRenderer.Ball Drawn(Smoke s) => World.Renderer.Drawn.Single(b => b.Position == s.transform.position);
            EngineLoop.RunFrames(1);
            Assert.Equal(3f, Drawn(free).Diameter, 3);
            // The expected alpha is 1 - 0.5^1.2 ≈ 0.565. With profiles off it becomes 1 - 0.5^1.6
            // ≈ 0.670, and the diameter becomes 0.9.
            Assert.Equal(1f - Mathf.Pow(0.5f, 1.2f), Drawn(free).Alpha, 3);
            Assert.InRange(Drawn(walled).Diameter, 0.05f, 0.5f);
            Assert.Equal(0.5f, ((Color)colour.GetValue(World.Renderer)).a);
            using (Game.Set(NarrowChimneysPlugin.UseProfiles, false))
            {
                EngineLoop.RunFrames(1);
                Assert.Equal(0.45f * 2f, Drawn(free).Diameter, 3);
                Assert.Equal(1f - Mathf.Pow(0.5f, 1.6f), Drawn(free).Alpha, 3);
            }
            using (Game.Set(NarrowChimneysPlugin.ResizeCloud, false))
            using (Game.Set(NarrowChimneysPlugin.EnhanceDensity, false)) { EngineLoop.RunFrames(1); Assert.Equal(4f, Drawn(free).Diameter); Assert.Equal(0.5f, Drawn(free).Alpha); }
        }
    }
}
