using System;
using UnityEngine;

namespace NarrowChimneys
{
    /// <summary>Presentation presets; SmokePresentation.For resolves each one.</summary>
    public enum SmokeProfile { Original, Dense, Performance }

    /// <summary>
    /// Kept only so 0.5.2 config files still load; both values build the same materials and
    /// nothing reads the setting.
    /// </summary>
    public enum StoneMaterialMode { DetailedPBR, Procedural }

    /// <summary>Pure sizing and alpha rules for the rendered smoke ball; colliders are not involved.</summary>
    internal static class VisualPolicy
    {
        internal static float Diameter(float cloudSize, float volumeMultiplier) => cloudSize * volumeMultiplier;

        /// <summary>
        /// The clearance was sampled at an older position, so the distance moved since then is
        /// taken off it: 0.5 m clearance after 0.1 m of drift allows 0.8 m. The 0.05 m floor (the
        /// smallest CloudSize) keeps a puff touching a wall visible, but never grows it past the
        /// requested size.
        /// </summary>
        internal static float SafeDiameter(float requested, float clearance, float moved) =>
            Mathf.Min(requested, Mathf.Max(0.05f, 2f * (clearance - moved)));

        /// <summary>
        /// Density stacks the native alpha like layers of the same texture: density 2 turns alpha
        /// 0.5 into 0.75. Density 1 skips the power so float rounding cannot move the native alpha.
        /// </summary>
        internal static float Opacity(float alpha, float density, float opacity)
        {
            alpha = Mathf.Clamp01(alpha);
            float covered = density == 1f ? alpha : 1f - (float)Math.Pow(1f - alpha, density);
            return Mathf.Clamp01(covered * opacity);
        }
    }
}
