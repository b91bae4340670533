/*
 * Runs the plugin's whole lifecycle as one ordered test. It loads the plugin and checks the
 * written config file and its Harmony patches, then quits the engine loop and checks that cached
 * materials, built meshes and patches are all gone. Finally it starts the plugin again on an
 * edited file. Each step depends on the state the step before it left behind.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace NarrowChimneys.Tests
{
    /// <summary>Load, restart and quit; runs last because it ends the shared plugin.</summary>
    [Collection("zz quit")]
    public sealed class QuitTests
    {
        [Fact]
        public void LoadingWritesEverySettingAndPatchesAllAQuitReleasesAndARestartReadsTheEditedFile()
        {
            Game.Clear();
            string file = Path.Combine(Paths.ConfigPath, NarrowChimneysPlugin.Id + ".cfg");
            string text = File.ReadAllText(file);
            // Counts static non-public fields whose type derives from ConfigEntryBase. The next
            // assertion then requires exactly one line containing " = " per entry, so any other
            // such line in the file breaks it.
            int entries = typeof(NarrowChimneysPlugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic).Count(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType));
            Assert.Equal(entries, text.Split('\n').Count(line => line.Contains(" = ")));
            Assert.Contains("ColliderRadiusMultiplier = 0.25", text);
            Assert.Contains("Profile = Dense", text);
            // Collects every HarmonyPatch attribute in the assembly and resolves each to a method.
            // Distinct counts a method patched by several attributes only once.
            var targets = typeof(NarrowChimneysPlugin).Assembly.GetTypes().SelectMany(t => t.GetCustomAttributes<HarmonyPatch>())
                .Select(a => AccessTools.Method(a.info.declaringType, a.info.methodName)).Distinct().ToList();
            Assert.Equal(14, targets.Count);
            Assert.All(targets, m => Assert.Contains(NarrowChimneysPlugin.Id, Harmony.GetPatchInfo(m).Owners));

            // Both meshes are captured before quitting, because afterwards the prefabs can no
            // longer be read. Unity's bool conversion of a destroyed object is false.
            Mesh mesh = Game.Scene.GetPrefab("NC_Chimney").GetComponentsInChildren<MeshFilter>(true)[0].sharedMesh;
            Mesh collision = Game.Scene.GetPrefab("NC_ChimneyRoof").GetComponentsInChildren<MeshCollider>(true)[0].sharedMesh;
            EngineLoop.Quit();
            Assert.Null(StoneMaterials.Current(false));
            Assert.False(mesh); Assert.False(collision);
            // GetPatchInfo can be null once nothing patches a method, so ?. lets that case pass.
            Assert.All(targets, m => Assert.Null(Harmony.GetPatchInfo(m)?.Owners.FirstOrDefault(o => o == NarrowChimneysPlugin.Id)));

            // Writes out-of-range and changed values for the restarted plugin to read. The plugin
            // keeps Performance but rewrites the multiplier as 1.
            File.WriteAllText(file, text.Replace("ColliderRadiusMultiplier = 0.25", "ColliderRadiusMultiplier = 7").Replace("Profile = Dense", "Profile = Performance"));
            GameObject manager = new GameObject("BepInEx_Manager");
            manager.AddComponent<NarrowChimneysPlugin>();
            Assert.Equal(1f, NarrowChimneysPlugin.SmokeScale.Value);
            Assert.Equal(SmokeProfile.Performance, NarrowChimneysPlugin.Profile.Value);
            Assert.Contains("ColliderRadiusMultiplier = 1", File.ReadAllText(file));
            Object.DestroyImmediate(manager);
        }
    }
}
