// Stands in for the game's building pieces and items: Piece, its build costs, the items (ItemDrop) and the
// Hammer's build table (PieceTable), plus the plain data types the pieces refer to.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture }
    [Flags] public enum UsageTagFlags { None = 0, BlockSupport = 1, Preview = 2 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "", m_description = "";
    public bool m_enabled = true, m_groundOnly, m_groundPiece;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
}

/// <summary>An asset listing the pieces a tool can build.</summary>
public class PieceTable : UnityEngine.Object
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public PieceTable m_buildPieces;
        }
        public SharedData m_shared = new SharedData();
    }
    public ItemData m_itemData = new ItemData();
}

public class HitData
{
    public enum HitType { Undefined, PlayerHit, EnemyHit, Fall, Structural }
    public HitType m_hitType;
}

/// <summary>The terrain's surface component.</summary>
public class Heightmap : MonoBehaviour
{
    [Flags] public enum Biome { None = 0, Meadows = 1, BlackForest = 2, Mountain = 4 }
}

/// <summary>Plays hit effects on a piece; nothing to play here.</summary>
public class ImpactEffect : MonoBehaviour { }
