// Stands in for the game's chimney smoke: rising puffs (Smoke), the outlet that releases them (SmokeSpawner)
// and the renderer that draws every puff as one ball (SmokeRenderer).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Smoke : MonoBehaviour
{
    public static readonly List<Smoke> Instances = new List<Smoke>();
    public Vector3 m_vel;
    public float m_force = 0.6f, m_ttl = 10f, m_fadetime = 3f;
    private Rigidbody m_body;
    private float m_time;

    /// <summary>1 while rising, then down to 0 over the fade time.</summary>
    public float Alpha => m_time <= m_ttl ? 1f : m_fadetime > 0f ? Mathf.Clamp01(1f - (m_time - m_ttl) / m_fadetime) : 0f;

    /// <summary>Puffs not yet fading.</summary>
    public static int GetTotalSmoke() => Instances.FindAll(smoke => smoke.m_time <= smoke.m_ttl).Count;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        if (m_body) m_body.linearVelocity = m_vel;
        Instances.Add(this);
    }

    private void FixedUpdate()
    {
        m_time += Time.fixedDeltaTime;
        if (m_time <= m_ttl) { if (m_body) m_body.AddForce(Vector3.up * m_force, ForceMode.Acceleration); }
        else if (m_time >= m_ttl + m_fadetime) Destroy(gameObject);
    }

    private void OnDestroy() { Instances.Remove(this); }
}

public class SmokeSpawner : MonoBehaviour
{
    public GameObject m_smokePrefab;
    public float m_interval = 0.5f, m_testRadius = 0.5f, m_spawnRadius;
    public LayerMask m_testMask;
    /// <summary>Spawns that made no puff, for the start's report.</summary>
    public int m_refused;
    private float m_time;

    // A random start keeps outlets lit together out of step.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_time = Random.Range(0f, m_interval); }

    private void Update() { CustomUpdate(Time.deltaTime); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CustomUpdate(float dt)
    {
        m_time += dt;
        if (m_time < m_interval) return;
        m_time = 0f;
        if (!TestBlocked()) Spawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TestBlocked() => Physics.CheckSphere(transform.position, m_testRadius, m_testMask, QueryTriggerInteraction.UseGlobal);

    // The single Instantiate call here may be replaced by one that refuses the puff (returns null).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn() { if (!Instantiate<GameObject>(m_smokePrefab, transform.position + Random.insideUnitSphere * m_spawnRadius, Random.rotation)) m_refused++; }
}

public class SmokeRenderer : MonoBehaviour
{
    public struct Ball { public Vector3 Position; public float Diameter, Alpha; }
    private float m_smokeBallSize = 4f;
    private Color m_smokeColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);
    /// <summary>The balls drawn in the last frame, one per puff.</summary>
    public List<Ball> Drawn = new List<Ball>();

    // One Smoke local and one read of m_smokeBallSize per puff: the plugin rewrites exactly that read.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        Drawn.Clear();
        for (int i = 0; i < Smoke.Instances.Count; i++)
        {
            Smoke smoke = Smoke.Instances[i];
            float size = m_smokeBallSize;
            Drawn.Add(new Ball { Position = smoke.transform.position, Diameter = size, Alpha = m_smokeColor.a * smoke.Alpha });
        }
    }
}
