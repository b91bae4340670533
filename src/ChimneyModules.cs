using System;
using System.Collections.Generic;
using UnityEngine;

namespace NarrowChimneys
{
    /// <summary>
    /// Public because ChimneyVent, a public script, exposes it as a serialized field.
    /// </summary>
    public enum ModuleKind { Chimney, Bracket, Open, Grate, Roof, Arch }

    internal sealed class ModuleDefinition
    {
        internal readonly string Id, Name, Description;
        internal readonly ModuleKind Kind;
        /// <summary>
        /// Costs in items; Iron 0 means the piece needs no iron at all.
        /// </summary>
        internal readonly int Stone, Iron;

        internal ModuleDefinition(string id, ModuleKind kind, int stone, int iron, string name, string description)
        {
            Id = id; Kind = kind; Stone = stone; Iron = iron; Name = name; Description = description;
        }
    }

    internal static class ModuleCatalog
    {
        /// <summary>
        /// One piece per kind. The straight shaft keeps its old prefab name so pieces placed by
        /// earlier versions still load.
        /// </summary>
        internal static readonly IReadOnlyList<ModuleDefinition> All = new[]
        {
            new ModuleDefinition(ChimneyFactory.PrefabName, ModuleKind.Chimney, 6, 0, "Узкий каменный дымоход",
                "Прямая секция дымохода 1×1 м с узким каналом. Ставится секциями друг на друга."),
            new ModuleDefinition("NC_ChimneyBracket", ModuleKind.Bracket, 4, 2, "Кронштейн дымохода",
                "Необязательная опора: каменное кольцо с железными консолями крепит дымоход к стене или перекрытию."),
            new ModuleDefinition("NC_ChimneyOpen", ModuleKind.Open, 6, 0, "Открытый оголовок",
                "Верхнее кольцо дымохода без крышки: дым выходит прямо вверх."),
            new ModuleDefinition("NC_ChimneyGrate", ModuleKind.Grate, 6, 0, "Оголовок с решёткой",
                "Верх дымохода с каменной крестовиной: дым выходит вверх через четыре проёма."),
            new ModuleDefinition("NC_ChimneyRoof", ModuleKind.Roof, 8, 0, "Оголовок с крышей",
                "Крытый оголовок на столбиках: дым выходит через боковые проёмы, крыша закрывает канал сверху."),
            new ModuleDefinition("NC_ChimneyArch", ModuleKind.Arch, 10, 0, "Арочный оголовок",
                "Крытый оголовок с арками на четыре стороны: дым выходит через боковые проёмы."),
        };

        /// <summary>
        /// Accepts a prefab name or a placed copy's "&lt;prefab&gt;(Clone)"; null for anything else.
        /// Allocation-free, because every WearNTear awake and support update asks.
        /// </summary>
        internal static ModuleDefinition Find(string name)
        {
            if (name == null || !name.StartsWith("NC_", StringComparison.Ordinal)) return null;
            foreach (ModuleDefinition definition in All)
            {
                int length = definition.Id.Length;
                // The length test keeps "NC_Chimney" from matching "NC_ChimneyOpen".
                if (name.StartsWith(definition.Id, StringComparison.Ordinal) && (name.Length == length
                    || (name.Length == length + 7 && name.EndsWith("(Clone)", StringComparison.Ordinal)))) return definition;
            }
            return null;
        }
    }

    /// <summary>Exit routing for one placed roof, arch or grate top.</summary>
    public sealed class ChimneyVent : MonoBehaviour
    {
        public ModuleKind Kind;
        /// <summary>
        /// Only placed copies wake, so the prefab parked under inactive storage is never listed.
        /// </summary>
        private static readonly List<ChimneyVent> live = new List<ChimneyVent>();

        private void Awake() { live.Add(this); }
        private void OnDestroy() { live.Remove(this); }

        /// <summary>
        /// Routes through the piece holding the position, in that piece's local space; segment
        /// tests in world space. With no such piece, or no clear exit, target stays at position.
        /// </summary>
        internal static bool TryTarget(Vector3 position, float radius, Func<System.Numerics.Vector3, System.Numerics.Vector3, float, bool> segment, out Vector3 target)
        {
            target = position;
            ChimneyVent holder = null; Vector3 local = Vector3.zero; float nearest = float.MaxValue;
            foreach (ChimneyVent vent in live)
            {
                if (!vent) continue;
                Vector3 point = vent.transform.InverseTransformPoint(position);
                // The box ModuleVentRoutes.Choose accepts. Boxes of neighbouring pieces overlap, so
                // the piece whose axis is nearest holds the puff; routing it through a neighbour's
                // exits would pull it sideways out of its own flue.
                if (Mathf.Abs(point.x) > 1f || Mathf.Abs(point.z) > 1f || point.y < -0.2f || point.y > 1.2f) continue;
                float distance = Mathf.Max(Mathf.Abs(point.x), Mathf.Abs(point.z));
                if (distance < nearest) { nearest = distance; holder = vent; local = point; }
            }
            if (!holder) return false;
            Transform frame = holder.transform;
            if (!ModuleVentRoutes.Choose(holder.Kind, SmokeGuidance.Numeric(local), radius,
                (start, end, r) => segment(SmokeGuidance.Numeric(frame.TransformPoint(SmokeGuidance.Unity(start))), SmokeGuidance.Numeric(frame.TransformPoint(SmokeGuidance.Unity(end))), r),
                out System.Numerics.Vector3 chosen)) return false;
            target = frame.TransformPoint(SmokeGuidance.Unity(chosen));
            return true;
        }
    }
}
