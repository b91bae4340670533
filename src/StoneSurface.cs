/*
 * Generates a 512-pixel procedural stone texture set on the CPU; it is built on the first read of
 * Maps and reused afterwards. A first pass samples tiling value noise and a jittered cell pattern
 * at every pixel to derive height, albedo tone, faint moss, smoothness, occlusion and a grey
 * height map. A second pass turns the stored heights into normals by central differences and
 * writes them in two channel layouts, AG-packed and plain RGB. StoneMaterials uses Albedo and
 * NormalAG as its fallback.
 */
using System;
using System.Numerics;
namespace NarrowChimneys { internal sealed class StoneMaps { internal readonly byte[] Albedo, NormalAG, NormalRGB, Smoothness, Occlusion, Height; internal readonly float[] Heights; internal StoneMaps(int pixels) { Albedo = new byte[pixels * 4]; NormalAG = new byte[pixels * 4]; NormalRGB = new byte[pixels * 4]; Smoothness = new byte[pixels * 4]; Occlusion = new byte[pixels * 4]; Height = new byte[pixels * 4]; Heights = new float[pixels]; } }
 internal static class StoneSurface { internal const int Size = 512; private static StoneMaps cached; internal static byte[] Albedo() => Maps.Albedo; internal static StoneMaps Maps => cached ?? (cached = Build());
  private static float Clamp(float value) => Math.Max(0f, Math.Min(1f, value)); private static byte Byte(float value) => (byte)Math.Round(Clamp(value) * 255f);
  /// <summary>
  /// Wraps coordinates into [0, period), for example -1 with period 7 becomes 6, so the noise
  /// tiles. The result is the low 16 bits of a mixed integer scaled into 0-1.
  /// </summary>
  private static float Hash(int x, int y, int period, int seed = 0) { x = ((x % period) + period) % period; y = ((y % period) + period) % period; int h = x * 374761393 + y * 668265263 + seed * 69069; int q = (h ^ (int)((uint)h >> 13)) * 1274126177; return (float)((uint)(q ^ (int)((uint)q >> 16)) & 65535) / 65535f; }
  /// <summary>
  /// Bilinear blend of four cell hashes with smoothstep weights, so a fractional part of 0.5 weighs
  /// both neighbours equally.
  /// </summary>
  private static float Noise(float u, float v, int cells, int seed) { float x = u * cells, y = v * cells; int cellX = (int)Math.Floor(x), cellY = (int)Math.Floor(y); float fx = x - cellX, fy = y - cellY; fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy); float a = Hash(cellX, cellY, cells, seed), b = Hash(cellX + 1, cellY, cells, seed), c = Hash(cellX, cellY + 1, cells, seed), d = Hash(cellX + 1, cellY + 1, cells, seed); return (a + (b - a) * fx) * (1f - fy) + (c + (d - c) * fx) * fy; }
  // Periodic edge/pore detail from coordinates only; no per-run randomness is introduced.
  private static void Cells(float u, float v, out float edge, out float pore) { float x = u * 7f, y = v * 7f; int cellX = (int)Math.Floor(x), cellY = (int)Math.Floor(y); float nearest = 100f, second = 100f; for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) { float px = cellX + dx + 0.15f + 0.70f * Hash(cellX + dx, cellY + dy, 7, 5), py = cellY + dy + 0.15f + 0.70f * Hash(cellX + dx, cellY + dy, 7, 9); float d = (px - x) * (px - x) + (py - y) * (py - y); if (d < nearest) { second = nearest; nearest = d; } else if (d < second) second = d; } edge = (float)Math.Sqrt(second) - (float)Math.Sqrt(nearest); pore = Clamp(1f - (float)Math.Sqrt(nearest) * 18f); }
  /// <summary>
  /// u is x mod 511 over 511, so x=511 maps back to 0 and the last column repeats the first. Edges
  /// narrower than 0.025 in cell space darken tone and lower height.
  /// </summary>
  private static StoneMaps Build() { var maps = new StoneMaps(Size * Size); for (int y = 0; y < Size; y++) for (int x = 0; x < Size; x++) { float u = x % 511 / 511f, v = y % 511 / 511f; float broad = Noise(u, v, 4, 2), medium = Noise(u, v, 19, 17), grain = Noise(u, v, 127, 29); Cells(u + 0.015f * Noise(u, v, 3, 7), v + 0.015f * Noise(u, v, 3, 11), out float edge, out float pore); float courseEdge = Clamp(1f - edge / 0.025f); float weather = Noise(u, v, 61, 42); float height = Clamp(0.30f + 0.32f * broad + 0.20f * medium + 0.10f * grain - 0.22f * courseEdge - 0.14f * pore); int index = y * Size + x, p = index * 4; maps.Heights[index] = height; float tone = 0.20f + 0.17f * broad + 0.10f * medium + 0.045f * grain - 0.11f * courseEdge - 0.08f * pore; float moss = Clamp((weather - 0.66f) * 5f) * 0.065f; maps.Albedo[p] = Byte(tone * 1.025f + moss); maps.Albedo[p + 1] = Byte(tone + moss * 0.94f); maps.Albedo[p + 2] = Byte(tone * 0.97f + moss * 0.80f); maps.Albedo[p + 3] = 255; float smooth = 0.045f + 0.10f * grain + 0.025f * medium; maps.Smoothness[p] = maps.Smoothness[p + 1] = maps.Smoothness[p + 2] = 0; maps.Smoothness[p + 3] = Byte(smooth); byte occ = Byte(1f - 0.48f * courseEdge - 0.32f * pore); maps.Occlusion[p] = maps.Occlusion[p + 1] = maps.Occlusion[p + 2] = occ; maps.Occlusion[p + 3] = 255; maps.Height[p] = maps.Height[p + 1] = maps.Height[p + 2] = Byte(height); maps.Height[p + 3] = 255; }
   int m = Size - 1;
   // Neighbours wrap modulo 511 to match the first pass. A flat spot gives nx=ny=0 and depth 1,
   // which become bytes 128, 128 and 255. NormalAG stores 255, y, depth and x in RGBA order;
   // NormalRGB stores x, y, depth and 255.
   for (int y = 0; y < Size; y++) for (int x = 0; x < Size; x++) { int wx = x % m, wy = y % m, p = (y * Size + x) * 4; float left = maps.Heights[wy * Size + (wx + m - 1) % m], right = maps.Heights[wy * Size + (wx + 1) % m], down = maps.Heights[((wy + m - 1) % m) * Size + wx], up = maps.Heights[((wy + 1) % m) * Size + wx]; float nx = (left - right) * 5.5f, ny = (down - up) * 5.5f, nz = (float)Math.Sqrt(1f + nx * nx + ny * ny); nx /= nz; ny /= nz; float depth = 1f / nz; byte nxByte = Byte(nx * 0.5f + 0.5f), nyByte = Byte(ny * 0.5f + 0.5f), depthByte = Byte(depth * 0.5f + 0.5f); maps.NormalAG[p] = 255; maps.NormalAG[p + 1] = nyByte; maps.NormalAG[p + 2] = depthByte; maps.NormalAG[p + 3] = nxByte; maps.NormalRGB[p] = nxByte; maps.NormalRGB[p + 1] = nyByte; maps.NormalRGB[p + 2] = depthByte; maps.NormalRGB[p + 3] = 255; }
     return maps; } }
}
