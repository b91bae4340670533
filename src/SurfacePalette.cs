using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace NarrowChimneys
{
    /// <summary>
    /// Surface roles of a generated mesh: 0–2 stone, 3 mortar, 4 inner lining, 5 metal. The same
    /// numbers are the display submeshes and StoneMaterials' slots.
    /// </summary>
    internal static class SurfacePalette
    {
        /// <summary>
        /// index is the position in mesh.Triangles of the triangle's first vertex, whose shade and
        /// normal decide. Shade first: metal (negative, the bracket arms) and mortar (below .5) keep
        /// their role even inside the flue.
        /// </summary>
        internal static int Slot(ChimneyGeometry mesh, int index)
        {
            int first = mesh.Triangles[index];
            float shade = mesh.Shades[first];
            if (shade < 0f) return 5;
            if (shade < 0.5f) return 3;
            Vector3 centre = (mesh.Vertices[first] + mesh.Vertices[mesh.Triangles[index + 1]] + mesh.Vertices[mesh.Triangles[index + 2]]) / 3f;
            float radial = (float)Math.Sqrt(centre.X * centre.X + centre.Z * centre.Z);
            // Lining faces the axis from inside the flue. The horizontal part of the normal is not
            // normalized, so a mostly upward face never counts however it leans.
            if (Math.Abs(centre.X) < 0.4f && Math.Abs(centre.Z) < 0.4f && radial > 1e-4f)
            {
                Vector3 normal = mesh.Normals[first];
                if ((normal.X * -centre.X + normal.Z * -centre.Z) / radial > 0.7f) return 4;
            }
            // The bands ChimneyFactory.CreateMesh uses for collision groups.
            return shade < 0.9f ? 0 : shade < 0.97f ? 1 : 2;
        }

        internal static Vector3 SupportCentre(ModuleKind kind) => ModuleGeometry.Build(kind).CentreOfMass;

        /// <summary>
        /// The engine's packed normal: X is alpha times red and Y is green, both mapped from 0..1 to
        /// −1..1, and Z is rebuilt. Flat {255,128,255,128} gives about (0,0,1).
        /// </summary>
        internal static Vector3 DecodeNormal(byte r, byte g, byte a)
        {
            float x = a / 255f * (r / 255f) * 2f - 1f, y = g / 255f * 2f - 1f;
            return new Vector3(x, y, (float)Math.Sqrt(1f - Math.Max(0f, Math.Min(1f, x * x + y * y))));
        }

        /// <summary>
        /// The SurfaceDiagnosticColors legend: stone orange, mortar turquoise, lining blue, metal
        /// purple. Unknown slots read as stone.
        /// </summary>
        internal static Vector3 DebugColor(int slot) => slot switch
        {
            3 => new Vector3(0.18f, 0.84f, 0.78f),
            4 => new Vector3(0.15f, 0.35f, 0.95f),
            5 => new Vector3(0.62f, 0.22f, 0.86f),
            _ => new Vector3(0.98f, 0.52f, 0.12f),
        };

        /// <summary>
        /// size×size opaque RGBA light grey around 198. Whole-number frequencies over the tile make
        /// the variation periodic in size, so the texture repeats without a seam.
        /// </summary>
        internal static byte[] Mortar(int size)
        {
            var image = new byte[size * size * 4];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    double u = 2.0 * Math.PI * x / size, v = 2.0 * Math.PI * y / size;
                    // Fixed per-pixel grain: a hash of the coordinates, so every run bakes the same map.
                    uint hash = (uint)(x * 73856093 ^ y * 19349663); hash = (hash ^ (hash >> 13)) * 1274126177u;
                    double tone = 198.0 + 5.0 * Math.Sin(u + 2.0 * Math.Cos(v)) + 3.0 * Math.Sin(3.0 * v + Math.Sin(2.0 * u)) + ((hash >> 16) & 255) / 255.0 * 4.0 - 2.0;
                    byte value = (byte)Math.Max(0.0, Math.Min(255.0, Math.Round(tone)));
                    int p = (y * size + x) * 4;
                    image[p] = image[p + 1] = image[p + 2] = value; image[p + 3] = 255;
                }
            return image;
        }
    }

    /// <summary>
    /// 256×256 albedo and normal atlas cut from the native stone maps, laid out as the 4×4 grid
    /// ChimneyGeometry.Face addresses. Only texels inside UV-covered rectangles are used, so texture
    /// space the native meshes never show (other materials, empty margins) cannot appear.
    /// </summary>
    internal sealed class MasonryAtlas
    {
        // 46-pixel tiles start 9 pixels into their 64-pixel cells, as ChimneyGeometry.Face expects.
        internal const int Size = 256;
        private const int Cell = 64, Inset = 9;

        internal readonly struct Fragment
        {
            internal readonly int X, Y, Width, Height;
            internal Fragment(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
        }

        internal byte[] Albedo { get; private set; }
        internal byte[] Normal { get; private set; }
        internal List<Fragment> Fragments { get; private set; }

        /// <summary>
        /// Rows keep the source order: UV (0,0) is pixel (0,0) of the byte arrays. Throws
        /// InvalidOperationException when no triangle covers a pixel.
        /// </summary>
        internal static MasonryAtlas Build(byte[] albedo, byte[] normal, int width, int height, Vector2[] coverage, int[] triangles)
        {
            var rectangles = new List<Fragment>(); var seen = new HashSet<(int, int, int, int)>();
            for (int index = 0; index + 2 < triangles.Length; index += 3)
            {
                int a = triangles[index], b = triangles[index + 1], c = triangles[index + 2];
                Vector2 min = Vector2.Min(coverage[a], Vector2.Min(coverage[b], coverage[c])), max = Vector2.Max(coverage[a], Vector2.Max(coverage[b], coverage[c]));
                // NaN fails every comparison, so it is rejected with the triangles lying wholly
                // outside the texture; those touch no pixel.
                if (!(max.X >= 0f && min.X <= 1f && max.Y >= 0f && min.Y <= 1f)) continue;
                int left = Math.Min(width - 1, (int)Math.Floor(Math.Max(0f, min.X) * width)), top = Math.Min(height - 1, (int)Math.Floor(Math.Max(0f, min.Y) * height));
                // A rectangle is at least one pixel, so a sliver or a point still names the texel
                // it touches.
                int right = Math.Max(left + 1, Math.Min(width, (int)Math.Ceiling(Math.Min(1f, max.X) * width))), bottom = Math.Max(top + 1, Math.Min(height, (int)Math.Ceiling(Math.Min(1f, max.Y) * height)));
                if (seen.Add((left, top, right, bottom))) rectangles.Add(new Fragment(left, top, right - left, bottom - top));
            }
            if (rectangles.Count == 0) throw new InvalidOperationException("No UV triangle covers a source pixel");
            // Largest first, so the 16 cells take the biggest covered areas; a small fragment would
            // repeat visibly across a 46-pixel tile. The sort is stable, so ties keep mesh order.
            var atlas = new MasonryAtlas { Albedo = new byte[Size * Size * 4], Normal = new byte[Size * Size * 4], Fragments = rectangles.OrderByDescending(f => f.Width * f.Height).ToList() };
            for (int cell = 0; cell < 16; cell++)
            {
                Fragment fragment = atlas.Fragments[cell % atlas.Fragments.Count];
                int cellX = cell % 4 * Cell, cellY = cell / 4 * Cell;
                for (int y = 0; y < Cell; y++)
                    for (int x = 0; x < Cell; x++)
                    {
                        // The tile starts at the fragment's corner and repeats inside it, which also
                        // fills the 9-pixel padding. A fragment as large as the cell is copied
                        // straight, so the padding holds the real neighbouring texels.
                        int sourceX = fragment.X + Wrap(fragment.Width >= Cell ? x : x - Inset, fragment.Width);
                        int sourceY = fragment.Y + Wrap(fragment.Height >= Cell ? y : y - Inset, fragment.Height);
                        int source = (sourceY * width + sourceX) * 4, target = ((cellY + y) * Size + cellX + x) * 4;
                        Buffer.BlockCopy(albedo, source, atlas.Albedo, target, 4);
                        Buffer.BlockCopy(normal, source, atlas.Normal, target, 4);
                    }
            }
            return atlas;
        }

        private static int Wrap(int value, int period) => ((value % period) + period) % period;
    }
}
