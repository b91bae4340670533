using System;
using System.Numerics;
namespace NarrowChimneys;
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
  /// Returns size×size RGBA bytes, row-major. Pixels no triangle covers keep alpha 0.
  /// </summary>
  internal static byte[] Render(ChimneyGeometry mesh, int size, Vector3? view = null, bool night = false, bool fitSmall = false, SurfacePreview style = null)
  {
    byte[] array = new byte[size * size * 4];
    float[] array2 = new float[size * size];
    for (int i = 0; i < array2.Length; i++)
    {
      array2[i] = float.NegativeInfinity;
    }
    Vector3 vector = new Vector3(float.MaxValue);
    Vector3 vector2 = new Vector3(float.MinValue);
    foreach (Vector3 vertex in mesh.Vertices)
    {
      vector = Vector3.Min(vector, vertex);
      vector2 = Vector3.Max(vector2, vertex);
    }
    Vector3 vector3 = (vector + vector2) / 2f;
    // The largest extent is floored at 1 (0.1 with fitSmall), so small meshes are drawn small
    // unless fitSmall is set.
    float num = Math.Max(fitSmall ? 0.1f : 1f, Math.Max(vector2.Y - vector.Y, Math.Max(vector2.X - vector.X, vector2.Z - vector.Z)));
    Vector3 vector4 = Vector3.Normalize(view ?? new Vector3(1f, 0.8f, 1f));
    Vector3 vector5 = Vector3.Normalize(Vector3.Cross((Math.Abs(vector4.Y) <= 0.99f) ? Vector3.UnitY : Vector3.UnitZ, vector4));
    Vector3 vector6 = Vector3.Normalize(Vector3.Cross(vector4, vector5));
    Vector3 value = Vector3.Normalize((!night) ? new Vector3(-0.3f, 1f, 0.6f) : new Vector3(-0.4f, 0.15f, 0.8f));
    StoneMaps maps = StoneSurface.Maps;
    for (int j = 0; j < mesh.Triangles.Count; j += 3)
    {
      int num2 = mesh.Triangles[j];
      int num3 = mesh.Triangles[j + 1];
      int num4 = mesh.Triangles[j + 2];
      int num5 = SurfacePalette.Slot(mesh, j);
      bool flag = (num5 < 3 || num5 == 4) && style?.Atlas != null;
      bool flag2 = (num5 < 3 || num5 == 4) && style?.NativeColor != null;
      System.Collections.Generic.List<Vector2> list = (flag ? mesh.AtlasUV : mesh.UV);
      // Back faces are culled using the first vertex normal. The mesh builder gives all three
      // vertices the same normal.
      if (Vector3.Dot(mesh.Normals[num2], vector4) <= 0f)
      {
        continue;
      }
      Vector3 a = Project((mesh.Vertices[num2] - vector3) / num, vector5, vector6, vector4, size);
      Vector3 b = Project((mesh.Vertices[num3] - vector3) / num, vector5, vector6, vector4, size);
      Vector3 c = Project((mesh.Vertices[num4] - vector3) / num, vector5, vector6, vector4, size);
      float num6 = Edge(a, b, c.X, c.Y);
      if (Math.Abs(num6) < 0.0001f)
      {
        continue;
      }
      int num7 = Math.Max(0, (int)Math.Floor(Math.Min(a.X, Math.Min(b.X, c.X))));
      int num8 = Math.Min(size - 1, (int)Math.Ceiling(Math.Max(a.X, Math.Max(b.X, c.X))));
      int num9 = Math.Max(0, (int)Math.Floor(Math.Min(a.Y, Math.Min(b.Y, c.Y))));
      int num10 = Math.Min(size - 1, (int)Math.Ceiling(Math.Max(a.Y, Math.Max(b.Y, c.Y))));
      Vector3 vector7 = mesh.Vertices[num3] - mesh.Vertices[num2];
      Vector3 vector8 = mesh.Vertices[num4] - mesh.Vertices[num2];
      Vector2 vector9 = list[num3] - list[num2];
      Vector2 vector10 = list[num4] - list[num2];
      float num11 = vector9.X * vector10.Y - vector9.Y * vector10.X;
      // Tangent and bitangent come from the UV gradients so the normal map follows the texture
      // direction. Degenerate UVs fall back to X and Y.
      Vector3 vector11 = ((Math.Abs(num11) > 1E-06f) ? Vector3.Normalize((vector7 * vector10.Y - vector8 * vector9.Y) / num11) : Vector3.UnitX);
      Vector3 vector12 = ((Math.Abs(num11) > 1E-06f) ? Vector3.Normalize((vector8 * vector9.X - vector7 * vector10.X) / num11) : Vector3.UnitY);
      for (int k = num9; k <= num10; k++)
      {
        for (int l = num7; l <= num8; l++)
        {
          // Dividing by the signed area makes the three weights non-negative inside the triangle
          // for either winding.
          float num12 = Edge(b, c, (float)l + 0.5f, (float)k + 0.5f) / num6;
          float num13 = Edge(c, a, (float)l + 0.5f, (float)k + 0.5f) / num6;
          float num14 = 1f - num12 - num13;
          if (!(num12 < 0f) && !(num13 < 0f) && !(num14 < 0f))
          {
            int num15 = k * size + l;
            float num16 = num12 * a.Z + num13 * b.Z + num14 * c.Z;
            // Larger depth is nearer the viewer. The buffer starts at -infinity so the first hit
            // always writes.
            if (!(num16 <= array2[num15]))
            {
              array2[num15] = num16;
              Vector2 vector13 = list[num2] * num12 + list[num3] * num13 + list[num4] * num14;
              // Texel grid edge: 256 for the atlas, NativeSize for native maps, 512 for the
              // built-in maps. The fractional part wraps UV into the map.
              int num17 = (flag ? 256 : ((flag2 ? true : false) ? style.NativeSize : 512));
              int num18 = (int)((vector13.X - (float)Math.Floor(vector13.X)) * (float)(num17 - 1));
              int num19 = (int)((vector13.Y - (float)Math.Floor(vector13.Y)) * (float)(num17 - 1));
              int num20 = (num19 * num17 + num18) * 4;
              Vector3 value2;
              if (flag || flag2)
              {
                byte[] array3 = (flag ? style.Atlas.Normal : style.NativeNormal);
                value2 = SurfacePalette.DecodeNormal(array3[num20], array3[num20 + 1], array3[num20 + 3]);
              }
              else
              {
                value2 = new Vector3((float)maps.NormalRGB[num20] / 127.5f - 1f, (float)maps.NormalRGB[num20 + 1] / 127.5f - 1f, (float)maps.NormalRGB[num20 + 2] / 127.5f - 1f);
              }
              // Slots 3 and 5 ignore the normal map and get a dark procedural grey.
              if (num5 == 3 || num5 == 5 || style?.Diagnostic == true)
              {
                value2 = Vector3.UnitZ;
              }
              Vector3 value3 = Vector3.Normalize(vector11 * value2.X + vector12 * value2.Y + mesh.Normals[num2] * value2.Z);
              float num21 = Math.Max(0f, Vector3.Dot(value3, value));
              float num22 = ((flag || flag2) ? 1f : ((float)(int)maps.Occlusion[num20 + 1] / 255f));
              float num23 = num5 switch
              {
                5 => 0.65f, 
                3 => 0.7f, 
                4 => 0.94f, 
                1 => 1f, 
                0 => 0.96f, 
                _ => 1.035f, 
              };
              for (int m = 0; m < 3; m++)
              {
                float num24;
                if (!night)
                {
                  num24 = 0.28f + 0.85f * num21;
                }
                else
                {
                  // At night each channel gets its own ambient and diffuse, with red strongest and
                  // blue weakest.
                  num24 = m switch
                  {
                    0 => 0.13f + 0.95f * num21, 
                    1 => 0.1f + 0.48f * num21, 
                    _ => 0.16f + 0.2f * num21, 
                  };
                }
                float num25 = num24;
                float num26 = (flag ? ((float)(int)style.Atlas.Albedo[num20 + m] / 255f) : (flag2 ? ((float)(int)style.NativeColor[num20 + m] / 255f) : ((float)(int)maps.Albedo[num20 + m] / 255f)));
                if (num5 == 3 || num5 == 5)
                {
                  num26 = 0.24f + 0.08f * (float)((num18 * 13 + num19 * 7) % 17) / 16f;
                }
                if (style?.Diagnostic == true)
                {
                  Vector3 vector14 = SurfacePalette.DebugColor(num5);
                  num26 = m switch
                  {
                    0 => vector14.X, 
                    1 => vector14.Y, 
                    _ => vector14.Z, 
                  };
                  num23 = 1f;
                }
                if (style?.Shadow == true)
                {
                  num25 = 0.21f;
                }
                // Shading is applied in linear space. Example: albedo 0.5 gives 0.2176 linear;
                // times light 0.5 gives 0.1088; raised to 1/2.2 gives 0.365, stored as 93.
                float num27 = (float)Math.Pow(Math.Pow(num26, 2.2) * (double)num25 * (double)num22 * (double)num23, 0.45454545454545453);
                array[num15 * 4 + m] = (byte)Math.Max(0f, Math.Min(255f, num27 * 255f));
              }
              // Alpha is set only where a triangle wins the depth test.
              array[num15 * 4 + 3] = byte.MaxValue;
            }
          }
        }
      }
    }
    return array;
  }

  private static Vector3 Project(Vector3 v, Vector3 right, Vector3 up, Vector3 toward, int size)
  {
    // A normalized extent of 1 spans 0.62 of the picture, centred.
    return new Vector3((float)size * (0.5f + Vector3.Dot(v, right) * 0.62f), (float)size * (0.5f + Vector3.Dot(v, up) * 0.62f), Vector3.Dot(v, toward));
  }

  private static float Edge(Vector3 a, Vector3 b, float x, float y)
  {
    // Twice the signed area of triangle a, b and point (x, y).
    return (b.X - a.X) * (y - a.Y) - (b.Y - a.Y) * (x - a.X);
  }
}
