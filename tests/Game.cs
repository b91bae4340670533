using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("NarrowChimneys.Tests.ByName", "NarrowChimneys.Tests")]

namespace NarrowChimneys.Tests
{
    /// <summary>
    /// The plugin's settings and patches are static, so every test shares one plugin, loaded once as
    /// the loader does, in one game world; each test works in its own place and clears up after itself.
    /// </summary>
    internal static class Game
    {
        internal static readonly StringWriter Log = new StringWriter();
        internal static readonly NarrowChimneysPlugin Plugin;
        internal static ZNetScene Scene;
        private static readonly List<GameObject> placed = new List<GameObject>();

        static Game()
        {
            Paths.GameRootPath = Path.Combine(Path.GetTempPath(), "nc-tests-" + Guid.NewGuid().ToString("N"));
            Console.SetOut(Log);
            World.Build();
            Plugin = new GameObject("BepInEx_Manager").AddComponent<NarrowChimneysPlugin>();
            Scene = World.Wake();
        }

        internal static GameObject Place(string name, float x, float y = 0f, bool placed = true)
        {
            GameObject copy = UnityEngine.Object.Instantiate(Scene.GetPrefab(name), new Vector3(x, y, 0f), Quaternion.identity);
            if (placed) copy.GetComponent<WearNTear>()?.OnPlaced();
            Game.placed.Add(copy);
            return copy;
        }

        internal static GameObject Box(float x, float y, Vector3 size)
        {
            var box = new GameObject("test_box") { layer = LayerMask.NameToLayer("piece") };
            box.transform.position = new Vector3(x, y, 0f);
            box.AddComponent<BoxCollider>().size = size;
            placed.Add(box);
            return box;
        }

        /// <summary>Removes what the last test placed, every puff, and the log.</summary>
        internal static void Clear()
        {
            foreach (GameObject g in placed) UnityEngine.Object.DestroyImmediate(g);
            foreach (Smoke s in Smoke.Instances.ToArray()) UnityEngine.Object.DestroyImmediate(s.gameObject);
            placed.Clear();
            Log.GetStringBuilder().Clear();
        }

        internal static IDisposable Set<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value; entry.Value = value;
            return new Restore(() => entry.Value = old);
        }
        private sealed class Restore : IDisposable { private readonly Action undo; internal Restore(Action undo) { this.undo = undo; } public void Dispose() => undo(); }
    }

    /// <summary>Runs test classes by name, so the quit test that ends the plugin runs last.</summary>
    public sealed class ByName : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) => collections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
    }
}
