// The start: does the loader's and the game's part around the plugin in the stand-ins. It builds the
// game's world, loads the plugin as the loader does, lets the game wake, lists what the Hammer builds,
// places the pieces named on the command line over a burning fireplace, runs the frames and quits.
// Usage: dotnet run --project example -- [seconds] [piece ...]   (default: 20 NC_Chimney NC_ChimneyRoof)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NarrowChimneys;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        float seconds = args.Length > 0 && float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float s) ? s : 20f;
        string[] pieces = args.SkipWhile(a => float.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out _)).ToArray();
        if (pieces.Length == 0) pieces = new[] { "NC_Chimney", "NC_ChimneyRoof" };

        World.Build();
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        manager.AddComponent<NarrowChimneysPlugin>();
        ZNetScene scene = World.Wake();

        Console.WriteLine("Hammer can build:");
        foreach (GameObject prefab in ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces)
        {
            Piece piece = prefab.GetComponent<Piece>();
            Console.WriteLine($"  {prefab.name}: {piece.m_name} — {string.Join(", ", piece.m_resources.Select(r => $"{r.m_resItem.name} x{r.m_amount}"))}");
        }

        SmokeSpawner outlet = UnityEngine.Object.Instantiate(scene.GetPrefab("fire_pit"), Vector3.zero, Quaternion.identity).GetComponentsInChildren<SmokeSpawner>()[0];
        // Each piece snaps its Bottom onto the Top snap point of the one below, as a player would.
        float height = 0f;
        var placed = new List<GameObject>();
        foreach (string name in pieces)
        {
            GameObject prefab = scene.GetPrefab(name);
            if (!prefab) { Console.WriteLine($"No piece named {name}"); return 1; }
            GameObject copy = UnityEngine.Object.Instantiate(prefab, new Vector3(0f, height, 0f), Quaternion.identity);
            copy.GetComponent<WearNTear>().OnPlaced();
            placed.Add(copy);
            Transform top = copy.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "NC_SnapTop");
            height += top ? top.localPosition.y : 1f;
        }

        // A puff counts as out once it is above the stack, or beside it past the roof's overhang.
        var fates = new Dictionary<Smoke, string>();
        int made = 0;
        float last = float.NaN;
        for (int frame = 0; frame < seconds / EngineLoop.FrameTime; frame++)
        {
            EngineLoop.RunFrames(1);
            foreach (Smoke smoke in Smoke.Instances)
            {
                if (!fates.ContainsKey(smoke)) { fates[smoke] = "inside"; made++; last = Time.time; }
                Vector3 p = smoke.transform.position;
                if (fates[smoke] == "inside") fates[smoke] = p.y > height + 0.1f ? "top" : Mathf.Max(Mathf.Abs(p.x), Mathf.Abs(p.z)) > 0.7f ? "sides" : "inside";
            }
        }
        Console.WriteLine($"After {seconds} s: puffs made {made}, refused {outlet.m_refused}; left the stack through the sides {fates.Values.Count(f => f == "sides")}, through the top {fates.Values.Count(f => f == "top")}; still inside {Smoke.Instances.Count(x => fates[x] == "inside")}, faded inside {fates.Count(f => f.Value == "inside" && !f.Key)}; last puff made at {last:F1} s");
        Console.WriteLine("Messages shown to the player: " + (Player.m_localPlayer.m_messages.Count == 0 ? "none" : string.Join(" | ", Player.m_localPlayer.m_messages)));
        EngineLoop.Quit();
        return 0;
    }
}
