// Stands in for the game's WearNTear: a placed piece's health, the support it gets from what it rests on, and breaking.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood }

    public GameObject m_new, m_worn, m_broken, m_wet, m_snow, m_snowWorn, m_snowBroken;
    public List<Renderer> m_nonSolidRenderers = new List<Renderer>();
    public GameObject[] m_fragmentRoots;
    public MaterialType m_materialType;
    public bool m_supports = true, m_noSupportWear = true, m_noRoofWear = true, m_burnable = true;
    public Vector3 m_comOffset;
    public bool m_forceCorrectCOMCalculation, m_staticPosition;
    public float m_health = 100f;
    public string m_requiredPersistentEvent = "";
    public Heightmap.Biome m_requiredBiome;
    private ZNetView m_nview;
    private float m_support, m_healthLeft, m_updateTimer;

    // Support on the ground, least support to stand, and the share of the maximum lost per piece resting on another.
    private (float max, float min, float loss) Strength() => m_materialType switch
    {
        MaterialType.Stone => (1000f, 100f, 0.1f),
        MaterialType.Iron => (1500f, 20f, 0.05f),
        MaterialType.HardWood => (140f, 10f, 0.2f),
        _ => (100f, 10f, 0.33f),
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_nview = GetComponent<ZNetView>(); m_healthLeft = m_health; UpdateSupport(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer < 1f) return;
        m_updateTimer = 0f;
        UpdateSupport();
    }

    // Probes just around the piece's own colliders: ground gives full support, a piece below or beside passes
    // on its own less this material's loss. Below the minimum the owner wears it down, half its health a check.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSupport()
    {
        (float max, float min, float loss) = Strength();
        Bounds bounds = new Bounds(transform.position, Vector3.zero);
        bool any = false;
        foreach (Collider own in GetComponentsInChildren<Collider>())
        {
            if (!own.enabled || own.isTrigger) continue;
            if (any) bounds.Encapsulate(own.bounds); else bounds = own.bounds;
            any = true;
        }
        float best = 0f;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"), terrain = LayerMask.NameToLayer("terrain");
        foreach (Collider hit in Physics.OverlapBox(bounds.center, bounds.extents + Vector3.one * 0.05f, Quaternion.identity, mask, QueryTriggerInteraction.Ignore))
        {
            WearNTear other = hit.GetComponentInParent<WearNTear>();
            if (other == this) continue;
            if (hit.gameObject.layer == terrain || !other) best = max;
            else if (other.m_supports && hit.bounds.min.y <= bounds.min.y + 0.05f) best = Mathf.Max(best, Mathf.Min(max, other.m_support - max * loss));
        }
        m_support = best;
        if (m_noSupportWear && m_support < min && m_nview && m_nview.IsOwner()) ApplyDamage(m_health * 0.5f, null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlaced() { m_healthLeft = m_health; UpdateSupport(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(float damage, HitData hitData)
    {
        if (m_healthLeft <= 0f) return;
        m_healthLeft -= damage;
        if (m_healthLeft <= 0f) Destroy();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Remove(long sender) { Destroy(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy() { UnityEngine.Object.Destroy(gameObject); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMinSupport() => Strength().min;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSupport() => m_support;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetHealthPercentage() => m_health > 0f ? Mathf.Clamp01(m_healthLeft / m_health) : 0f;
}
