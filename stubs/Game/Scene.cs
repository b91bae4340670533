// Stands in for the game's scene services: the prefab registry (ZNetScene), the item database (ObjectDB),
// network identity of placed objects (ZNetView, ZDO) and the local player's on-screen messages.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    // Indexes whatever m_prefabs holds when the scene wakes; the first prefab of a name wins.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) if (prefab) m_namedPrefabs.TryAdd(prefab.name, prefab);
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name, out GameObject prefab) && prefab ? prefab : null;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetItemPrefab(string name) => m_items.Find(item => item && item.name == name);
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent, m_syncInitialScale;
    private ZDO m_zdo;

    // A ZDO exists only for an object awake in the world, never for a stored prefab; this peer made it, so it owns it.
    private void Awake() { m_zdo = new ZDO(true); }
    private void OnDestroy() { m_zdo = null; }
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
}

public class ZDO
{
    private readonly bool m_owner;
    public ZDO(bool owner) { m_owner = owner; }
    public bool IsOwner() => m_owner;
}

public class MessageHud
{
    public enum MessageType { TopLeft, Center }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    /// <summary>The latest messages shown to this player, oldest first.</summary>
    public List<string> m_messages = new List<string>();

    private void Awake() { m_localPlayer = this; }
    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }
    public void Message(MessageHud.MessageType type, string msg)
    {
        Console.Out.WriteLine("Message to player: " + msg);
        m_messages.Add(msg);
        if (m_messages.Count > 20) m_messages.RemoveAt(0);
    }
}
