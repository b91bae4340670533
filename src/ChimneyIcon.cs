/*
 * Rasterises a mesh into a square RGBA byte image in software. Vertices are centred and scaled by
 * the mesh bounds, projected orthographically along a view direction, back-face culled, and filled
 * through a depth buffer. Each pixel is shaded from the texture chosen for its triangle's slot: an
 * atlas, caller-supplied native maps, or the shared procedural stone maps. Shading uses a normal
 * map, Lambert lighting for day or night, and gamma-aware mixing. SurfacePreview carries the
 * optional texture sources and the diagnostic and shadow switches.
 */
using System;
using System.Numerics;
namespace NarrowChimneys;
/// <summary>
/// Options for Render. Atlas, which wins over NativeColor, or NativeColor with NativeNormal
/// replaces the procedural maps for slots 0, 1, 2 and 4. Native arrays are read as RGBA squares
/// NativeSize wide.
/// </summary>
internal sealed class SurfacePreview
{
  internal MasonryAtlas Atlas { get; set; }

  internal byte[] NativeColor { get; set; }

  internal byte[] NativeNormal { get; set; }

  internal int NativeSize { get; set; } = 128;

  internal bool Diagnostic { get; set; }

  internal bool Shadow { get; set; }
}

internal static class ChimneyIcon
{
  /// <summary>
  /// Returns size × size × 4 bytes, with pixel (x, y) at (y·size + x)·4; pixels no triangle covers
  /// stay all zero, alpha included.
  /// </summary>
  internal static byte[] Render(ChimneyGeometry mesh, int size, Vector3? view = null, bool night = false, bool fitSmall = false, SurfacePreview style = null)
  {
    byte[] pixels = new byte[size * size * 4];
    float[] depths = new float[size * size];
    for (int i = 0; i < depths.Length; i++)
    {
      // Depth is the projection onto toward, so larger means nearer; negative infinity lets the
      // first covering triangle win.
      depths[i] = float.NegativeInfinity;
    }
    Vector3 min = new Vector3(float.MaxValue);
    Vector3 max = new Vector3(float.MinValue);
    foreach (Vector3 vertex in mesh.Vertices)
    {
      min = Vector3.Min(min, vertex);
      max = Vector3.Max(max, vertex);
    }
    Vector3 centre = (min + max) / 2f;
    // Scales by the largest bounding-box side, but never below 1 (0.1 with fitSmall), so small
    // meshes are only enlarged to fill the image when fitSmall is set.
    float extent = Math.Max(fitSmall ? 0.1f : 1f, Math.Max(max.Y - min.Y, Math.Max(max.X - min.X, max.Z - min.Z)));
    Vector3 toward = Vector3.Normalize(view ?? new Vector3(1f, 0.8f, 1f));
    // Near-vertical views use UnitZ as the reference so the cross product stays well defined.
    Vector3 right = Vector3.Normalize(Vector3.Cross((Math.Abs(toward.Y) <= 0.99f) ? Vector3.UnitY : Vector3.UnitZ, toward));
    Vector3 up = Vector3.Normalize(Vector3.Cross(toward, right));
    Vector3 light = Vector3.Normalize((!night) ? new Vector3(-0.3f, 1f, 0.6f) : new Vector3(-0.4f, 0.15f, 0.8f));
    StoneMaps maps = StoneSurface.Maps;
    for (int j = 0; j < mesh.Triangles.Count; j += 3)
    {
      int first = mesh.Triangles[j];
      int second = mesh.Triangles[j + 1];
      int third = mesh.Triangles[j + 2];
      int slot = SurfacePalette.Slot(mesh, j);
      bool atlas = (slot < 3 || slot == 4) && style?.Atlas != null;
      bool native = (slot < 3 || slot == 4) && style?.NativeColor != null;
      System.Collections.Generic.List<Vector2> uvs = (atlas ? mesh.AtlasUV : mesh.UV);
      // Culling tests only the first vertex's normal, which for flat-shaded triangles is the
      // triangle's normal.
      if (Vector3.Dot(mesh.Normals[first], toward) <= 0f)
      {
        continue;
      }
      // A bounding-box side of length extent lined up with right spans 0.62 of the image width,
      // from size × 0.19 to size × 0.81.
      Vector3 a = Project((mesh.Vertices[first] - centre) / extent, right, up, toward, size);
      Vector3 b = Project((mesh.Vertices[second] - centre) / extent, right, up, toward, size);
      Vector3 c = Project((mesh.Vertices[third] - centre) / extent, right, up, toward, size);
      float area = Edge(a, b, c.X, c.Y);
      // area is twice the signed screen area; near-zero triangles are edge-on and skipped, which
      // also keeps the barycentric divisions finite.
      if (Math.Abs(area) < 0.0001f)
      {
        continue;
      }
      int minX = Math.Max(0, (int)Math.Floor(Math.Min(a.X, Math.Min(b.X, c.X))));
      int maxX = Math.Min(size - 1, (int)Math.Ceiling(Math.Max(a.X, Math.Max(b.X, c.X))));
      int minY = Math.Max(0, (int)Math.Floor(Math.Min(a.Y, Math.Min(b.Y, c.Y))));
      int maxY = Math.Min(size - 1, (int)Math.Ceiling(Math.Max(a.Y, Math.Max(b.Y, c.Y))));
      Vector3 edge1 = mesh.Vertices[second] - mesh.Vertices[first];
      Vector3 edge2 = mesh.Vertices[third] - mesh.Vertices[first];
      Vector2 uvEdge1 = uvs[second] - uvs[first];
      Vector2 uvEdge2 = uvs[third] - uvs[first];
      float uvArea = uvEdge1.X * uvEdge2.Y - uvEdge1.Y * uvEdge2.X;
      // Tangent and bitangent follow the UV directions across the triangle, so normal-map X and Y
      // line up with the texture; degenerate UVs fall back to fixed axes.
      Vector3 tangent = ((Math.Abs(uvArea) > 1E-06f) ? Vector3.Normalize((edge1 * uvEdge2.Y - edge2 * uvEdge1.Y) / uvArea) : Vector3.UnitX);
      Vector3 bitangent = ((Math.Abs(uvArea) > 1E-06f) ? Vector3.Normalize((edge2 * uvEdge1.X - edge1 * uvEdge2.X) / uvArea) : Vector3.UnitY);
      for (int y = minY; y <= maxY; y++)
      {
        for (int x = minX; x <= maxX; x++)
        {
          // Dividing by the signed area makes the weights non-negative inside the triangle for
          // either winding.
          float weightA = Edge(b, c, x + 0.5f, y + 0.5f) / area;
          float weightB = Edge(c, a, x + 0.5f, y + 0.5f) / area;
          float weightC = 1f - weightA - weightB;
          if (!(weightA < 0f) && !(weightB < 0f) && !(weightC < 0f))
          {
            int pixel = y * size + x;
            float z = weightA * a.Z + weightB * b.Z + weightC * c.Z;
            // The nearer (larger) z wins; on equal depth the earlier triangle stays.
            if (!(z <= depths[pixel]))
            {
              depths[pixel] = z;
              Vector2 uv = uvs[first] * weightA + uvs[second] * weightB + uvs[third] * weightC;
              int mapSize = atlas ? MasonryAtlas.Size : native ? style.NativeSize : StoneSurface.Size;
              // UVs wrap by their fractional part, so tiling UVs repeat the map, and the scaling
              // keeps the index inside it.
              int texelX = (int)((uv.X - (float)Math.Floor(uv.X)) * (mapSize - 1));
              int texelY = (int)((uv.Y - (float)Math.Floor(uv.Y)) * (mapSize - 1));
              int texel = (texelY * mapSize + texelX) * 4;
              Vector3 normal;
              if (atlas || native)
              {
                byte[] normalMap = (atlas ? style.Atlas.Normal : style.NativeNormal);
                normal = SurfacePalette.DecodeNormal(normalMap[texel], normalMap[texel + 1], normalMap[texel + 3]);
              }
              else
              {
                // Procedural normals map each byte 0..255 to -1..1, e.g. 255 → 1 and 128 → about
                // 0.004.
                normal = new Vector3(maps.NormalRGB[texel] / 127.5f - 1f, maps.NormalRGB[texel + 1] / 127.5f - 1f, maps.NormalRGB[texel + 2] / 127.5f - 1f);
              }
              if (slot == 3 || slot == 5 || style?.Diagnostic == true)
              {
                normal = Vector3.UnitZ;
              }
              Vector3 surfaceNormal = Vector3.Normalize(tangent * normal.X + bitangent * normal.Y + mesh.Normals[first] * normal.Z);
              float diffuse = Math.Max(0f, Vector3.Dot(surfaceNormal, light));
              // Occlusion comes from the procedural map's green channel only; atlas and native
              // textures get none.
              float occlusion = ((atlas || native) ? 1f : (maps.Occlusion[texel + 1] / 255f));
              float tint = slot switch
              {
                5 => 0.65f, 
                3 => 0.7f, 
                4 => 0.94f, 
                1 => 1f, 
                0 => 0.96f, 
                _ => 1.035f, 
              };
              for (int channel = 0; channel < 3; channel++)
              {
                float lighting;
                // Daytime lighting is neutral, 0.28 ambient plus diffuse; at night each channel
                // has its own terms, with red strongest.
                if (!night)
                {
                  lighting = 0.28f + 0.85f * diffuse;
                }
                else
                {
                  lighting = channel switch
                  {
                    0 => 0.13f + 0.95f * diffuse, 
                    1 => 0.1f + 0.48f * diffuse, 
                    _ => 0.16f + 0.2f * diffuse, 
                  };
                }
                float albedo = (atlas ? (style.Atlas.Albedo[texel + channel] / 255f) : (native ? (style.NativeColor[texel + channel] / 255f) : (maps.Albedo[texel + channel] / 255f)));
                if (slot == 3 || slot == 5)
                {
                  // Slots 3 and 5 get a dark grey between 0.24 and 0.32 from a texel-position
                  // pattern, e.g. texel (1, 0) gives 0.24 + 0.08 × 13/16 = 0.305.
                  albedo = 0.24f + 0.08f * ((texelX * 13 + texelY * 7) % 17) / 16f;
                }
                if (style?.Diagnostic == true)
                {
                  Vector3 debug = SurfacePalette.DebugColor(slot);
                  albedo = channel switch
                  {
                    0 => debug.X, 
                    1 => debug.Y, 
                    _ => debug.Z, 
                  };
                  tint = 1f;
                }
                if (style?.Shadow == true)
                {
                  lighting = 0.21f;
                }
                // Albedo is linearised with gamma 2.2, lit, then re-encoded. For example, albedo
                // 0.5 under Shadow's 0.21, with occlusion and tint 1, gives about 0.246 and is
                // stored as byte 62.
                float shaded = (float)Math.Pow(Math.Pow(albedo, 2.2) * lighting * occlusion * tint, 1 / 2.2);
                pixels[pixel * 4 + channel] = (byte)Math.Max(0f, Math.Min(255f, shaded * 255f));
              }
              pixels[pixel * 4 + 3] = byte.MaxValue;
            }
          }
        }
      }
    }
    return pixels;
  }

  private static Vector3 Project(Vector3 v, Vector3 right, Vector3 up, Vector3 toward, int size)
  {
    // Screen X and Y come from right and up, scaled by 0.62 × size about the image centre; Z is
    // the depth along toward.
    return new Vector3(size * (0.5f + Vector3.Dot(v, right) * 0.62f), size * (0.5f + Vector3.Dot(v, up) * 0.62f), Vector3.Dot(v, toward));
  }

  private static float Edge(Vector3 a, Vector3 b, float x, float y)
  {
    // Twice the signed area of triangle a, b, (x, y); its sign says which side of edge a→b the
    // point lies on.
    return (b.X - a.X) * (y - a.Y) - (b.Y - a.Y) * (x - a.X);
  }
}
