// Stands in for the game's content and scene start-up: builds its prefabs, items and the ground (Build),
// then wakes the scene services, a local player and the smoke renderer (Wake), for the start program and tests.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class World
{
    /// <summary>Inactive parent of every prefab and item, so none of them wakes or collides.</summary>
    public static GameObject Holder;
    /// <summary>The scene prefabs: stone_wall_1x1, stone_floor_2x2, smoke_ball and fire_pit.</summary>
    public static List<GameObject> Prefabs = new List<GameObject>();
    /// <summary>The items: Stone, Iron and Hammer.</summary>
    public static List<GameObject> Items = new List<GameObject>();
    public static GameObject Ground;
    /// <summary>The smoke renderer of the last Wake.</summary>
    public static SmokeRenderer Renderer;
    private static GameObject[] awake = new GameObject[0];

    /// <summary>Does nothing while the content built before still exists.</summary>
    public static void Build()
    {
        if (Holder) return;
        Holder = new GameObject("_Prefabs");
        Holder.SetActive(false);
        var hammerPieces = new PieceTable { name = "_HammerPieceTable" };
        Items = new List<GameObject> { Item("Stone", null), Item("Iron", null), Item("Hammer", hammerPieces) };

        GameObject wall = Make("stone_wall_1x1", Holder.transform, "piece");
        Piece piece = wall.AddComponent<Piece>();
        piece.m_name = "Stone wall 1x1"; piece.m_description = "A plain wall of cut stone.";
        piece.m_category = Piece.PieceCategory.BuildingStonecutter;
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = Items[0].GetComponent<ItemDrop>(), m_amount = 6 } };
        wall.AddComponent<ZNetView>().m_persistent = true;
        WearNTear wear = wall.AddComponent<WearNTear>();
        wear.m_materialType = WearNTear.MaterialType.Stone; wear.m_health = 1500f;
        wall.AddComponent<ImpactEffect>();
        wear.m_new = Make("new", wall.transform, "piece");
        // A 1×1 m quad whose UVs use only the middle of the stone textures, as an atlas does.
        var mesh = new Mesh
        {
            name = "stone_wall_1x1",
            vertices = new[] { new Vector3(-0.5f, 0f, 0f), new Vector3(0.5f, 0f, 0f), new Vector3(0.5f, 1f, 0f), new Vector3(-0.5f, 1f, 0f) },
            normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back },
            uv = new[] { new Vector2(0.25f, 0.25f), new Vector2(0.75f, 0.25f), new Vector2(0.75f, 0.75f), new Vector2(0.25f, 0.75f) },
            triangles = new[] { 0, 2, 1, 0, 3, 2 },
        };
        mesh.RecalculateBounds();
        wear.m_new.AddComponent<MeshFilter>().sharedMesh = mesh;
        var material = new Material(Shader.Find("Custom/Piece")) { name = "stone" };
        // Courses 16 px high of 32 px blocks, every other course shifted by half a block, with dark joints.
        material.SetTexture("_MainTex", Texture("stone_d", false, (x, y) =>
        {
            bool joint = y % 16 == 0 || (x + y / 16 % 2 * 16) % 32 == 0;
            byte grey = (byte)(joint ? 70 : 115 + (x * 13 + y * 29) % 23);
            return new Color32(grey, grey, (byte)(grey - 4), 255);
        }));
        material.SetTexture("_BumpMap", Texture("stone_n", true, (x, y) => new Color32(128, 128, 255, 255)));
        wear.m_new.AddComponent<MeshRenderer>().sharedMaterial = material;
        GameObject solid = Make("collider", wall.transform, "piece");
        solid.transform.localPosition = new Vector3(0f, 0.5f, 0f);
        solid.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0.25f);

        // A floor slab, which also closes a shaft from above.
        GameObject floor = Make("stone_floor_2x2", Holder.transform, "piece");
        floor.AddComponent<Piece>().m_name = "Stone floor 2x2";
        floor.AddComponent<ZNetView>();
        floor.AddComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Stone;
        GameObject slab = Make("collider", floor.transform, "piece");
        slab.transform.localPosition = new Vector3(0f, 0.125f, 0f);
        slab.AddComponent<BoxCollider>().size = new Vector3(2f, 0.25f, 2f);

        GameObject smoke = Make("smoke_ball", Holder.transform, "smoke");
        Rigidbody body = smoke.AddComponent<Rigidbody>();
        body.useGravity = false; body.linearDamping = 2f;
        smoke.AddComponent<SphereCollider>().radius = 0.4f;
        Smoke puff = smoke.AddComponent<Smoke>();
        puff.m_vel = new Vector3(0f, 0.3f, 0f); puff.m_force = 0.6f; puff.m_ttl = 10f; puff.m_fadetime = 3f;

        GameObject fire = Make("fire_pit", Holder.transform, "Default");
        GameObject outlet = Make("smoke_spawner", fire.transform, "Default");
        // Above the test radius, so the ground under the fire does not block its own outlet.
        outlet.transform.localPosition = new Vector3(0f, 0.75f, 0f);
        SmokeSpawner spawner = outlet.AddComponent<SmokeSpawner>();
        spawner.m_smokePrefab = smoke; spawner.m_interval = 0.5f; spawner.m_testRadius = 0.5f; spawner.m_spawnRadius = 0.25f;
        spawner.m_testMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        Prefabs = new List<GameObject> { wall, floor, smoke, fire };

        // A 200 m square slab whose top is at y = 0.
        Ground = Make("terrain", null, "terrain");
        Ground.transform.position = new Vector3(0f, -5f, 0f);
        Ground.AddComponent<BoxCollider>().size = new Vector3(200f, 10f, 200f);
        Ground.AddComponent<Heightmap>();
    }

    /// <summary>Builds if needed, then replaces the scene services, player and smoke renderer woken before.</summary>
    public static ZNetScene Wake()
    {
        Build();
        foreach (GameObject old in awake) if (old) UnityEngine.Object.DestroyImmediate(old);
        // Kept inactive until both are set up, so ZNetScene wakes first and with its prefab list.
        GameObject main = Make("_GameMain", null, "Default");
        main.SetActive(false);
        ZNetScene scene = main.AddComponent<ZNetScene>();
        scene.m_prefabs = new List<GameObject>(Prefabs);
        main.AddComponent<ObjectDB>().m_items = new List<GameObject>(Items);
        main.SetActive(true);
        GameObject player = Make("Player", null, "Default"), renderer = Make("_SmokeRenderer", null, "Default");
        player.AddComponent<Player>();
        Renderer = renderer.AddComponent<SmokeRenderer>();
        awake = new[] { main, player, renderer };
        return scene;
    }

    private static GameObject Make(string name, Transform parent, string layer)
    {
        var made = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        made.transform.SetParent(parent, false);
        return made;
    }

    private static GameObject Item(string name, PieceTable pieces)
    {
        GameObject item = Make(name, Holder.transform, "Default");
        item.AddComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_buildPieces = pieces };
        return item;
    }

    private static Texture2D Texture(string name, bool linear, Func<int, int, Color32> pixel)
    {
        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false, linear) { name = name };
        var pixels = new Color32[64 * 64];
        for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) pixels[y * 64 + x] = pixel(x, y);
        texture.SetPixels32(pixels);
        texture.Apply();
        return texture;
    }
}
