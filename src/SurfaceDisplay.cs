using System;
using UnityEngine;

namespace NarrowChimneys
{
    /// <summary>
    /// Swaps a placed piece between its stone and diagnostic materials and, on vent tops, shows the
    /// exits. Initialize runs on the prefab; the serialized fields carry over to placed copies.
    /// </summary>
    public sealed class SurfaceDisplay : MonoBehaviour
    {
        [SerializeField] private MeshRenderer surface;
        [SerializeField] private ModuleKind kind;
        private float next;
        /// <summary>
        /// Generation 0 means nothing applied yet. A new generation means StoneMaterials rebuilt
        /// its set and destroyed the materials this renderer still holds.
        /// </summary>
        private int generation;
        private bool colors;
        private LineRenderer[] outlines;

        internal void Initialize(MeshRenderer renderer, ModuleKind kind) { surface = renderer; this.kind = kind; }

        private void Update()
        {
            if (Time.time < next) return;
            next = Time.time + 0.5f;
            try { Refresh(); }
            catch (Exception exception) { enabled = false; NarrowChimneysPlugin.ErrorOnce("Chimney surface display failed", exception); }
        }

        private void Refresh()
        {
            // Placement ghosts and stored prefabs have no valid network view and are left alone.
            Transform piece = transform.parent;
            ZNetView view = piece ? piece.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid() || !surface) return;
            bool wanted = NarrowChimneysPlugin.SurfaceColors.Value;
            Material[] materials = StoneMaterials.Current(wanted);
            if (materials == null || (wanted == colors && generation == StoneMaterials.GenerationCount)) return;
            surface.sharedMaterials = materials;
            colors = wanted; generation = StoneMaterials.GenerationCount;
            if (kind == ModuleKind.Grate || kind == ModuleKind.Roof || kind == ModuleKind.Arch) Outline(piece, wanted);
        }

        private void Outline(Transform piece, bool visible)
        {
            Material material = StoneMaterials.VentMaterial;
            if (outlines == null)
            {
                // Made the first time colours are on, so pieces never inspected carry no extra
                // renderers.
                if (!visible || !material) return;
                System.Numerics.Vector3[] exits = ModuleVentRoutes.Exits(kind);
                outlines = new LineRenderer[exits.Length];
                for (int i = 0; i < exits.Length; i++) outlines[i] = Line(piece, SmokeGuidance.Unity(exits[i]), i);
            }
            foreach (LineRenderer line in outlines)
                if (line) { if (material) line.sharedMaterial = material; line.enabled = visible; }
        }

        /// <summary>
        /// A square around one exit, in the piece's local space so it follows the piece.
        /// </summary>
        private static LineRenderer Line(Transform piece, Vector3 exit, int index)
        {
            var holder = new GameObject("NC_VentOutline" + index);
            holder.transform.SetParent(piece, false);
            LineRenderer line = holder.AddComponent<LineRenderer>();
            line.useWorldSpace = false; line.loop = true; line.startWidth = line.endWidth = 0.02f;
            line.startColor = line.endColor = Color.green;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
            // Roof and arch exits lie beside the piece and open sideways, so their square stands
            // upright facing out; grate exits open upward and their square lies flat.
            Vector3 outward = new Vector3(exit.x, 0f, exit.z);
            bool side = outward.magnitude > 0.5f;
            Vector3 across = side ? Vector3.Cross(Vector3.up, outward.normalized) : Vector3.right;
            Vector3 along = side ? Vector3.up : Vector3.forward;
            float half = side ? 0.22f : 0.14f;
            line.positionCount = 4;
            line.SetPosition(0, exit - (across + along) * half);
            line.SetPosition(1, exit + (across - along) * half);
            line.SetPosition(2, exit + (across + along) * half);
            line.SetPosition(3, exit - (across - along) * half);
            return line;
        }
    }
}
