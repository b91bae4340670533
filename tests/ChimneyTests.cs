/*
 * Checks the chimney pieces through the game's own objects: their registration in the scene and
 * the hammer with costs, icons and materials; a placed piece's network object, colliders, snap
 * points, and the logging of its damage and removal; the weak-support warning and neighbour scan;
 * diagnostic colours and outlines; and the stone fallback when there is no graphics device. xUnit
 * builds a new instance for each test, so the constructor's Game.Clear runs before every one of
 * them.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace NarrowChimneys.Tests
{
    /// <summary>The chimney pieces: registration, placement, diagnostics, warnings and surfaces.</summary>
    public sealed class ChimneyTests
    {
        public ChimneyTests() => Game.Clear();

        [Fact]
        public void PiecesAreRegisteredInTheSceneAndTheHammerWithCostsIconsAndMaterials()
        {
            var table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
            foreach (ModuleDefinition definition in ModuleCatalog.All)
            {
                GameObject prefab = Game.Scene.GetPrefab(definition.Id);
                Assert.Contains(prefab, table);
                Piece piece = prefab.GetComponent<Piece>();
                // Single fails unless there is exactly one Stone entry; an Iron entry may be
                // absent, and then it counts as 0.
                Assert.Equal(definition.Stone, piece.m_resources.Single(r => r.m_resItem.name == "Stone").m_amount);
                Assert.Equal(definition.Iron, piece.m_resources.SingleOrDefault(r => r.m_resItem.name == "Iron")?.m_amount ?? 0);
                // At least one icon pixel must be fully opaque, so a blank icon fails.
                Assert.Contains(piece.m_icon.texture.GetPixels32(), p => p.a == 255);
                // true takes in inactive children too; only the first renderer's materials are
                // checked.
                Material[] materials = prefab.GetComponentsInChildren<MeshRenderer>(true)[0].sharedMaterials;
                Assert.Equal(6, materials.Length);
                Assert.All(materials, m => Assert.Equal("Custom/Piece", m.shader.name));
            }
            Assert.Equal(2, ModuleCatalog.Find("NC_ChimneyBracket").Iron);
            // The native stone was read back and cropped into the atlas.
            Assert.NotNull(StoneMaterials.PreviewAtlas);

            // The prefab check runs in a world woken while BuildableChimney is false; the scene
            // woken afterwards, outside the using statement, must have the chimney again.
            using (Game.Set(NarrowChimneysPlugin.BuildableChimney, false)) Assert.Null(World.Wake().GetPrefab("NC_Chimney"));
            Game.Scene = World.Wake();
            Assert.NotNull(Game.Scene.GetPrefab("NC_Chimney"));
        }

        [Fact]
        public void APlacedPieceWakesWithItsOwnNetworkObjectCollidersAndSnapsAndDamageThenRemovalIsReported()
        {
            GameObject prefab = Game.Scene.GetPrefab("NC_ChimneyRoof");
            GameObject roof = Game.Place("NC_ChimneyRoof", 10f);
            Assert.Null(prefab.GetComponent<ZNetView>().GetZDO());
            Assert.True(roof.GetComponent<ZNetView>().IsValid());
            // Without true, only active colliders on the placed piece are counted, so the placed
            // piece must have as many active colliders as the prefab has in all.
            Assert.Equal(prefab.GetComponentsInChildren<Collider>(true).Length, roof.GetComponentsInChildren<Collider>().Length);
            Assert.Equal(10, roof.GetComponentsInChildren<Transform>().Count(t => t.tag == "snappoint"));
            // A sphere of radius 0.05 at this point must touch a collider whose parent is the roof
            // itself, not a deeper child.
            Assert.Contains(Physics.OverlapSphere(new Vector3(10.4f, 0.45f, 0.4f), 0.05f), c => c.transform.parent == roof.transform);
            Assert.Equal(ModuleKind.Roof, roof.GetComponent<ChimneyVent>().Kind);

            WearNTear wear = roof.GetComponent<WearNTear>();
            wear.ApplyDamage(100f, new HitData { m_hitType = HitData.HitType.PlayerHit });
            wear.RPC_Remove(0L);
            string log = Game.Log.ToString();
            Assert.Contains("Chimney before damage", log);
            Assert.Contains("lastEvidence=ApplyDamage=100, hit=PlayerHit", log);
            Assert.Contains("Chimney BEFORE DESTROY", log);
            Assert.Contains("lastEvidence=RPC_Remove requested", log);
            // One frame lets the removal finish; the destroyed roof then tests false.
            EngineLoop.RunFrames(1);
            Assert.False(roof);
        }

        [Fact]
        public void AWeakPieceWarnsThePlayerAndWithDiagnosticsScansItsNeighbours()
        {
            var messages = Player.m_localPlayer.m_messages;
            Game.Place("stone_wall_1x1", 20f);
            using (Game.Set(NarrowChimneysPlugin.Diagnostics, true))
            {
                // 0.1 m above the wall's top: too far to rest on it, near enough to be scanned.
                Game.Place("NC_Chimney", 20f, 1.1f);
                Assert.Single(messages, m => m.Contains("Слабая опора"));
                Assert.Contains("Support neighbour: collider", Game.Log.ToString());
            }
            Game.Place("NC_Chimney", 22f);
            using (Game.Set(NarrowChimneysPlugin.SupportWarnings, false)) Game.Place("NC_Chimney", 24f, 3f);
            // Still exactly one warning: neither the piece at 22 nor the one placed while
            // SupportWarnings was off added a message.
            Assert.Single(messages, m => m.Contains("Слабая опора"));
            messages.Clear();
        }

        [Fact]
        public void DiagnosticColoursAndExitOutlinesSwitchOnAPlacedPieceAndBack()
        {
            GameObject grate = Game.Place("NC_ChimneyGrate", 30f);
            MeshRenderer surface = grate.GetComponentsInChildren<MeshRenderer>()[0];
            using (Game.Set(NarrowChimneysPlugin.SurfaceColors, true))
            {
                // Both here and after the using block ends, 0.6 seconds of frames pass before the
                // check, so the switch has time to take effect.
                EngineLoop.RunSeconds(0.6f);
                Assert.Equal(StoneMaterials.Current(true), surface.sharedMaterials);
                LineRenderer[] outlines = grate.GetComponentsInChildren<LineRenderer>();
                Assert.Equal(4, outlines.Length);
                Assert.All(outlines, line => Assert.True(line.enabled && line.sharedMaterial == StoneMaterials.VentMaterial));
            }
            EngineLoop.RunSeconds(0.6f);
            Assert.Equal(StoneMaterials.Current(false), surface.sharedMaterials);
            // Once the scope ends, the outlines stay on the piece but are all disabled.
            Assert.All(grate.GetComponentsInChildren<LineRenderer>(), line => Assert.False(line.enabled));
        }

        [Fact]
        public void WithoutAGraphicsDeviceTheMaterialsFallBackToTheOwnStone()
        {
            GameObject template = Game.Scene.GetPrefab("stone_wall_1x1");
            try
            {
                StoneMaterials.Release();
                SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;
                Material[] materials = StoneMaterials.Create(template);
                Assert.Null(StoneMaterials.PreviewAtlas);
                // Without a device, the main texture is the own stone, whose width is
                // StoneSurface.Size, and the log notes that the native atlas could not be read.
                Assert.Equal(StoneSurface.Size, materials[0].GetTexture("_MainTex").width);
                Assert.Contains("Native atlas readback/crop unavailable", Game.Log.ToString());
            }
            finally
            {
                // finally restores the stub's default Vulkan device and rebuilds the materials
                // even when an assertion fails, so later tests see the usual setup.
                StoneMaterials.Release();
                SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
                StoneMaterials.Create(template);
            }
        }
    }
}
