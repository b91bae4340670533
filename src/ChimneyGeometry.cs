/*
 * Builds triangle meshes for a small masonry chimney and its parts, stored as parallel per-vertex
 * lists plus a triangle index list. Build lays six courses of staggered bricks around a square
 * flue and then adds a mortar ring. Brick, MortarRing, Frustum, Prism and BevelledPrism emit
 * polygons through Face. Face orients each polygon outward, fan-triangulates it, and gives every
 * triangle its own three vertices with a flat normal, planar UVs and an atlas tile. Add merges one
 * mesh into another under a transform, offsetting indices so separately built parts can be
 * combined.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
namespace NarrowChimneys;
internal sealed class ChimneyGeometry
{
  /// <summary>
  /// Vertices, Normals, UV, AtlasUV and Shades are parallel: entry n of each describes vertex n.
  /// Face and Add append to all five together, so their counts must stay equal.
  /// </summary>
  internal readonly List<Vector3> Vertices = new List<Vector3>();

  internal readonly List<Vector3> Normals = new List<Vector3>();

  internal readonly List<Vector2> UV = new List<Vector2>();

  internal readonly List<Vector2> AtlasUV = new List<Vector2>();

  internal readonly List<float> Shades = new List<float>();

  /// <summary>
  /// Indices into the vertex lists, three per triangle; Face writes consecutive triples and never
  /// shares vertices between triangles.
  /// </summary>
  internal readonly List<int> Triangles = new List<int>();

  /// <summary>
  /// Four unit-high slabs: two span the full width at z = ±0.375 with depth 0.25, and two sit at x
  /// = ±0.375 spanning z from -0.25 to 0.25, between the first pair.
  /// </summary>
  internal static readonly WallSpec[] Walls = new WallSpec[4]
  {
    new WallSpec(new Vector3(0f, 0.5f, 0.375f), new Vector3(1f, 1f, 0.25f)),
    new WallSpec(new Vector3(0f, 0.5f, -0.375f), new Vector3(1f, 1f, 0.25f)),
    new WallSpec(new Vector3(0.375f, 0.5f, 0f), new Vector3(0.25f, 1f, 0.5f)),
    new WallSpec(new Vector3(-0.375f, 0.5f, 0f), new Vector3(0.25f, 1f, 0.5f))
  };

  internal readonly struct WallSpec
  {
    internal readonly Vector3 Centre;

    internal readonly Vector3 Size;

    internal WallSpec(Vector3 centre, Vector3 size)
    {
      Centre = centre;
      Size = size;
    }
  }

  internal static ChimneyGeometry Build()
  {
    ChimneyGeometry geometry = new ChimneyGeometry();
    for (int i = 0; i < 6; i++)
    {
      // Course centre height: course 0 sits at 0.5/6 ≈ 0.083 and course 5 at 5.5/6 ≈ 0.917,
      // filling 0 to 1.
      float y = (i + 0.5f) / 6f;
      // Even courses split -0.5..0.5 into two bricks of 0.5; odd courses use 0.25, 0.5 and 0.25,
      // so vertical joints alternate between courses.
      float[] joints = ((i % 2 == 0) ? new float[3] { -0.5f, 0f, 0.5f } : new float[4] { -0.5f, -0.25f, 0.25f, 0.5f });
      for (int j = 0; j < joints.Length - 1; j++)
      {
        foreach (int side in new[] { -1, 1 })
        {
          // Bricks are shortened by 0.014 and made 0.1547 tall against a 0.1667 course pitch,
          // leaving joint gaps. Shade cycles in five steps, e.g. i = 1, j = 2 gives 0.82 + 3 ×
          // 0.045 = 0.955.
          geometry.Brick(new Vector3((joints[j] + joints[j + 1]) / 2f, y, side * 0.375f), new Vector3(joints[j + 1] - joints[j] - 0.014f, 0.15466668f, 0.24f), 0.82f + ((i + j) % 5) * 0.045f);
        }
      }
      foreach (int side in new[] { -1, 1 })
      {
        // Side bricks are 0.49 deep, reaching z = ±0.245, just inside the long walls' inner faces
        // at ±0.255; their shade runs from 0.84 to 0.99 by course.
        geometry.Brick(new Vector3(side * 0.375f, y, 0f), new Vector3(0.24f, 0.15466668f, 0.49f), 0.84f + (i % 4) * 0.05f);
      }
    }
    // The ring's faces at ±0.45 and ±0.29 lie inside the bricks' 0.255 to 0.495 thickness, so the
    // ring is seen only through the joint gaps.
    geometry.MortarRing(0f, 1f, 0.45f, 0.29f);
    return geometry;
  }

  /// <summary>
  /// Builds a square tube around the Y axis. Each of its four sides emits an outer wall, an inner
  /// wall, a top cap and a bottom cap, all at shade 0.35. Face gets a zero centre, so the
  /// coordinates are final positions.
  /// </summary>
  internal void MortarRing(float bottom, float height, float outer, float inner)
  {
    Vector3[] outerCorners = new Vector3[4]
    {
      new Vector3(0f - outer, 0f, 0f - outer),
      new Vector3(outer, 0f, 0f - outer),
      new Vector3(outer, 0f, outer),
      new Vector3(0f - outer, 0f, outer)
    };
    Vector3[] innerCorners = new Vector3[4]
    {
      new Vector3(0f - inner, 0f, 0f - inner),
      new Vector3(inner, 0f, 0f - inner),
      new Vector3(inner, 0f, inner),
      new Vector3(0f - inner, 0f, inner)
    };
    Vector3 lower = new Vector3(0f, bottom, 0f);
    Vector3 upper = new Vector3(0f, bottom + height, 0f);
    for (int i = 0; i < 4; i++)
    {
      int next = (i + 1) % 4;
      // Outward direction of side i comes from the midpoint of its outer edge, e.g. side 0 gives
      // (0, 0, -2·outer) → (0, 0, -1). It must be passed explicitly: the inner wall's corners also
      // sum outward, so without it Face would turn that wall away from the flue.
      Vector3 outward = Vector3.Normalize(outerCorners[i] + outerCorners[next]);
      Face(new Vector3[4]
      {
        outerCorners[i] + lower,
        outerCorners[next] + lower,
        outerCorners[next] + upper,
        outerCorners[i] + upper
      }, Vector3.Zero, 0.35f, outward);
      Face(new Vector3[4]
      {
        innerCorners[i] + lower,
        innerCorners[next] + lower,
        innerCorners[next] + upper,
        innerCorners[i] + upper
      }, Vector3.Zero, 0.35f, -outward);
      // The top cap is the trapezoid between this side's outer and inner edges; the four caps meet
      // at the corners and close the ring.
      Face(new Vector3[4]
      {
        outerCorners[i] + upper,
        outerCorners[next] + upper,
        innerCorners[next] + upper,
        innerCorners[i] + upper
      }, Vector3.Zero, 0.35f, Vector3.UnitY);
      Face(new Vector3[4]
      {
        outerCorners[i] + lower,
        outerCorners[next] + lower,
        innerCorners[next] + lower,
        innerCorners[i] + lower
      }, Vector3.Zero, 0.35f, -Vector3.UnitY);
    }
  }

  /// <summary>
  /// Uses the box's low-Z face as the prism base and extrudes it by size.Z, so the result is
  /// centred on centre, at shade 0.35.
  /// </summary>
  internal void MortarBox(Vector3 centre, Vector3 size)
  {
    Vector3 half = size / 2f;
    Vector3[] surface = new Vector3[4]
    {
      centre + new Vector3(0f - half.X, 0f - half.Y, 0f - half.Z),
      centre + new Vector3(half.X, 0f - half.Y, 0f - half.Z),
      centre + new Vector3(half.X, half.Y, 0f - half.Z),
      centre + new Vector3(0f - half.X, half.Y, 0f - half.Z)
    };
    Add(Prism(surface, new Vector3(0f, 0f, size.Z), 0.35f), Matrix4x4.Identity);
  }

  /// <summary>
  /// Emits a chamfered box around centre: six inset main faces, twelve edge strips and eight corner
  /// triangles. Each goes through StoneFace, which pulls its corners slightly inward for an
  /// irregular look.
  /// </summary>
  internal void Brick(Vector3 centre, Vector3 size, float shade)
  {
    Vector3 half = size / 2f;
    // The bevel is 0.018 to 0.022, picked by a position hash and capped at 15% of the smallest
    // side. For course bricks that cap is 0.15467 × 0.15 ≈ 0.0232, so it does not bind.
    float bevel = Math.Min(Math.Min(size.X, Math.Min(size.Y, size.Z)) * 0.15f, 0.018f + ((int)Math.Abs(centre.X * 711f + centre.Y * 113f + centre.Z * 257f) % 5) * 0.001f);
    int seed = (int)Math.Abs(centre.X * 13717f + centre.Y * 27191f + centre.Z * 7739f + size.X * 313f + size.Z * 521f);
    // Points are hashed while still local to the brick centre. The sums that reach a shared corner
    // give bit-identical coordinates, so every face using that corner pulls it by the same amount
    // and the faces stay joined.
    void StoneFace(Vector3[] points)
    {
      for (int j = 0; j < points.Length; j++)
      {
        // The hash keeps 10 bits (0..1023), mapped to a pull of 0 to 0.012. For example, hash 512
        // gives about 0.006, moving the corner 0.6% toward the brick centre.
        int hash = ((int)Math.Round(points[j].X * 100000f) * 73856093 ^ (int)Math.Round(points[j].Y * 100000f) * 19349663 ^ (int)Math.Round(points[j].Z * 100000f) * 83492791 ^ seed) & 0x3FF;
        float pull = hash / 1023f * 0.012f;
        points[j] *= 1f - pull;
      }
      // Face gets brick-local points plus the brick centre, so its default orientation uses the
      // points' sum from the centre, which points outward on this convex box.
      Face(points, centre, shade);
    }
    // Main faces: for axis i and each direction, the face lies at ±half on i and is inset by bevel
    // on the other two axes; signs walks its corners in a loop.
    for (int i = 0; i < 3; i++)
    {
      foreach (int direction in new int[2] { -1, 1 })
      {
        int second = (i + 1) % 3;
        int third = (i + 2) % 3;
        Vector3[] corners = new Vector3[4];
        int[,] signs = new int[4, 2]
        {
          { -1, -1 },
          { 1, -1 },
          { 1, 1 },
          { -1, 1 }
        };
        for (int k = 0; k < 4; k++)
        {
          corners[k] = Axis(i, direction * At(half, i)) + Axis(second, signs[k, 0] * (At(half, second) - bevel)) + Axis(third, signs[k, 1] * (At(half, third) - bevel));
        }
        StoneFace(corners);
      }
    }
    // Edge chamfers: for each axis l, four strips run along l between the inset edges of the two
    // neighbouring main faces, shortened by bevel at both ends.
    for (int l = 0; l < 3; l++)
    {
      foreach (int signA in new int[2] { -1, 1 })
      {
        foreach (int signB in new int[2] { -1, 1 })
        {
          int second = (l + 1) % 3;
          int third = (l + 2) % 3;
          Vector3 edgeA = Axis(second, signA * At(half, second)) + Axis(third, signB * (At(half, third) - bevel));
          Vector3 edgeB = Axis(second, signA * (At(half, second) - bevel)) + Axis(third, signB * At(half, third));
          Vector3 along = Axis(l, At(half, l) - bevel);
          StoneFace(new Vector3[4]
          {
            edgeA - along,
            edgeA + along,
            edgeB + along,
            edgeB - along
          });
        }
      }
    }
    // Corner triangles fill the gap where three chamfer strips meet at each of the eight corners.
    foreach (int signX in new int[2] { -1, 1 })
    {
      foreach (int signY in new int[2] { -1, 1 })
      {
        foreach (int signZ in new int[2] { -1, 1 })
        {
          StoneFace(new Vector3[3]
          {
            new Vector3(signX * half.X, signY * (half.Y - bevel), signZ * (half.Z - bevel)),
            new Vector3(signX * (half.X - bevel), signY * half.Y, signZ * (half.Z - bevel)),
            new Vector3(signX * (half.X - bevel), signY * (half.Y - bevel), signZ * half.Z)
          });
        }
      }
    }
  }

  /// <summary>
  /// Expects a convex, planar polygon of three or more points relative to centre. Flipping reverses
  /// the array in place, so callers must not reuse an array after passing it.
  /// </summary>
  private void Face(Vector3[] points, Vector3 centre, float shade, Vector3? outward = null)
  {
    Vector3 normal = Vector3.Normalize(Vector3.Cross(points[1] - points[0], points[2] - points[0]));
    Vector3 sum = Vector3.Zero;
    foreach (Vector3 point in points)
    {
      sum += point;
    }
    // Without an explicit outward vector, the sum of the points decides which side is out, so the
    // cross-product normal ends up pointing away from centre.
    if (Vector3.Dot(normal, outward ?? sum) < 0f)
    {
      Array.Reverse(points);
      normal = -normal;
    }
    // Planar UV axes lie in the face plane with world up as reference. For near-horizontal faces
    // (|normal.Y| > 0.95), up is nearly parallel to the normal and the cross product would
    // collapse, so UnitZ is used instead.
    Vector3 v = Vector3.Normalize(Vector3.Cross((Math.Abs(normal.Y) <= 0.95f) ? Vector3.UnitY : Vector3.UnitZ, normal));
    Vector3 w = Vector3.Cross(normal, v);
    Vector2 uvMin = new Vector2(float.MaxValue);
    Vector2 uvMax = new Vector2(float.MinValue);
    foreach (Vector3 point in points)
    {
      Vector3 world = centre + point;
      Vector2 uv = new Vector2(Vector3.Dot(world, v), Vector3.Dot(world, w)) * 1.6f;
      uvMin = Vector2.Min(uvMin, uv);
      uvMax = Vector2.Max(uvMax, uv);
    }
    // fit shrinks the face's UV span so its largest side is at most 0.94; smaller faces keep scale
    // 1. The 0.0001 floor avoids dividing by zero for a degenerate face.
    float fit = Math.Min(1f, 0.94f / Math.Max(0.0001f, Math.Max(uvMax.X - uvMin.X, uvMax.Y - uvMin.Y)));
    // Picks one of 16 atlas tiles from the face's centre, normal and shade, so the choice varies
    // with position and facing.
    int tile = (int)(((uint)((int)(centre.X * 1703f) ^ (int)(centre.Y * 2719f) ^ (int)(centre.Z * 1381f)) ^ (uint)((int)(normal.X * 127f + normal.Z * 311f + shade * 101f))) % 16u);
    // Tiles form a 4 × 4 grid of 64-unit cells over 256 units, each starting 9 units in from its
    // cell corner, e.g. tile 6 starts at (137, 73)/256.
    Vector2 tileOrigin = new Vector2(tile % 4 * 64 + 9, tile / 4 * 64 + 9) / 256f;
    // Fan triangulation from points[0]: a quad gives two triangles and a triangle gives one. Each
    // triangle gets fresh vertices and its own flat normal.
    for (int i = 1; i < points.Length - 1; i++)
    {
      Vector3 p0 = points[0];
      Vector3 p1 = points[i];
      Vector3 p2 = points[i + 1];
      Vector3 triangleNormal = Vector3.Normalize(Vector3.Cross(p1 - p0, p2 - p0));
      int count = Vertices.Count;
      foreach (Vector3 corner in new[] { p0, p1, p2 })
      {
        Vector3 world = centre + corner;
        Vertices.Add(world);
        Normals.Add(triangleNormal);
        UV.Add(new Vector2(Vector3.Dot(world, v), Vector3.Dot(world, w)) * 1.6f);
        // Maps the face's UV box into its tile. 0.1796875 is 46/256, so a span of at most 0.94
        // covers about 43.2 units and ends near 52 units into the 64-unit cell, leaving a margin.
        AtlasUV.Add(tileOrigin + (UV[UV.Count - 1] - uvMin) * fit * 0.1796875f);
        Shades.Add(shade);
      }
      Triangles.Add(count);
      Triangles.Add(count + 1);
      Triangles.Add(count + 2);
    }
  }

  private static Vector3 Axis(int axis, float value)
  {
    return axis switch
    {
      0 => new Vector3(value, 0f, 0f), 
      1 => new Vector3(0f, value, 0f), 
      _ => new Vector3(0f, 0f, value), 
    };
  }

  private static float At(Vector3 v, int axis)
  {
    return axis switch
    {
      0 => v.X, 
      1 => v.Y, 
      _ => v.Z, 
    };
  }

  /// <summary>
  /// Appends source transformed, offsetting its indices by this mesh's prior vertex count. Normals
  /// use the inverse transpose, so non-uniform scaling keeps them perpendicular. A singular
  /// transform throws before anything is appended.
  /// </summary>
  internal void Add(ChimneyGeometry source, Matrix4x4 transform)
  {
    int count = Vertices.Count;
    if (!Matrix4x4.Invert(transform, out var inverse))
    {
      throw new ArgumentException("Singular mesh transform");
    }
    Matrix4x4 normalMatrix = Matrix4x4.Transpose(inverse);
    for (int i = 0; i < source.Vertices.Count; i++)
    {
      Vertices.Add(Vector3.Transform(source.Vertices[i], transform));
      Normals.Add(Vector3.Normalize(Vector3.TransformNormal(source.Normals[i], normalMatrix)));
      // Shifts planar UVs by mixes of the translation row (M41..M43), so copies at different
      // positions sample different parts of a tiling texture. AtlasUV stays unchanged, keeping
      // each face inside its tile.
      UV.Add(source.UV[i] + new Vector2(transform.M41 * 0.73f + transform.M43 * 0.31f, transform.M42 * 0.83f + transform.M43 * 0.23f));
      Shades.Add(source.Shades[i]);
      AtlasUV.Add(source.AtlasUV[i]);
    }
    foreach (int triangle in source.Triangles)
    {
      Triangles.Add(count + triangle);
    }
  }

  /// <summary>
  /// Builds a square frustum about the Y axis: a bottomHalf square at height bottom, a topHalf
  /// square at top, and four side quads, all at shade 0.95.
  /// </summary>
  internal static ChimneyGeometry Frustum(float bottomHalf, float topHalf, float bottom, float top)
  {
    ChimneyGeometry result = new ChimneyGeometry();
    Vector3[] array = new Vector3[4];
    Vector3[] array2 = new Vector3[4];
    for (int i = 0; i < 4; i++)
    {
      // Corner order (-,-), (+,-), (+,+), (-,+) in X and Z walks each square in a loop, which the
      // side quads and fan triangulation rely on.
      int num = ((i == 0 || i == 3) ? (-1) : 1);
      int num2 = ((i < 2) ? (-1) : 1);
      array[i] = new Vector3((float)num * bottomHalf, bottom, (float)num2 * bottomHalf);
      array2[i] = new Vector3((float)num * topHalf, top, (float)num2 * topHalf);
    }
    Vector3 centre = new Vector3(0f, (top + bottom) / 2f, 0f);
    // Rebases points onto the mid-height centre, in place, so Face's sum-based orientation points
    // away from it.
    void FaceWorld(Vector3[] points)
    {
      for (int j = 0; j < points.Length; j++)
      {
        points[j] -= centre;
      }
      result.Face(points, centre, 0.95f);
    }
    // The caps are cloned because array and array2 are read again for the side quads, after
    // FaceWorld would have shifted them.
    FaceWorld((Vector3[])array.Clone());
    FaceWorld((Vector3[])array2.Clone());
    for (int k = 0; k < 4; k++)
    {
      FaceWorld(new Vector3[4]
      {
        array[k],
        array[(k + 1) % 4],
        array2[(k + 1) % 4],
        array2[k]
      });
    }
    return result;
  }

  /// <summary>
  /// Extrudes a convex polygon into a closed solid with a base, a top and one quad per edge;
  /// surface itself is left unmodified.
  /// </summary>
  internal static ChimneyGeometry Prism(Vector3[] surface, Vector3 extrusion, float shade)
  {
    ChimneyGeometry result = new ChimneyGeometry();
    Vector3 centre = Vector3.Zero;
    void AddFace(Vector3[] points)
    {
      for (int j = 0; j < points.Length; j++)
      {
        points[j] -= centre;
      }
      result.Face(points, centre, shade);
    }
    foreach (Vector3 point in surface)
    {
      centre += point;
    }
    // Centre is the base centroid moved halfway along the extrusion, i.e. the solid's midpoint,
    // and every face is oriented against it.
    centre = centre / surface.Length + extrusion / 2f;
    Vector3[] top = new Vector3[surface.Length];
    for (int j = 0; j < top.Length; j++)
    {
      top[j] = surface[j] + extrusion;
    }
    // Cloned because surface is still needed for the side quads; top is not read again, so it goes
    // in directly.
    AddFace((Vector3[])surface.Clone());
    AddFace(top);
    for (int k = 0; k < surface.Length; k++)
    {
      AddFace(new Vector3[4]
      {
        surface[k],
        surface[(k + 1) % surface.Length],
        surface[(k + 1) % surface.Length] + extrusion,
        surface[k] + extrusion
      });
    }
    return result;
  }

  /// <summary>
  /// Like Prism, but the caps are shrunk to 94% about the base centroid and joined to full-size
  /// walls by slanted bands of height bevel.
  /// </summary>
  internal static ChimneyGeometry BevelledPrism(Vector3[] surface, Vector3 extrusion, float shade, float bevel)
  {
    ChimneyGeometry result = new ChimneyGeometry();
    Vector3 vector = Vector3.Zero;
    foreach (Vector3 vector2 in surface)
    {
      vector += vector2;
    }
    vector /= (float)surface.Length;
    Vector3 centre = vector + extrusion / 2f;
    void AddFace(Vector3[] points)
    {
      for (int j = 0; j < points.Length; j++)
      {
        points[j] -= centre;
      }
      result.Face(points, centre, shade);
    }
    Vector3 vector3 = Vector3.Normalize(extrusion) * bevel;
    Vector3[][] array = new Vector3[4][];
    for (int j = 0; j < 4; j++)
    {
      array[j] = new Vector3[surface.Length];
      for (int k = 0; k < surface.Length; k++)
      {
        // Ring 0 is the shrunk base cap, ring 1 the full outline raised by bevel, ring 2 the full
        // outline lowered by bevel from the top, and ring 3 the shrunk top cap. The bands below
        // depend on this order.
        array[j][k] = j switch
        {
          0 => vector + (surface[k] - vector) * 0.94f, 
          3 => vector + (surface[k] - vector) * 0.94f + extrusion, 
          1 => surface[k] + vector3, 
          _ => surface[k] + extrusion - vector3, 
        };
      }
    }
    AddFace((Vector3[])array[0].Clone());
    AddFace((Vector3[])array[3].Clone());
    // Bands 0 to 2 join consecutive rings: lower chamfer, straight wall, upper chamfer.
    for (int l = 0; l < 3; l++)
    {
      for (int m = 0; m < surface.Length; m++)
      {
        AddFace(new Vector3[4]
        {
          array[l][m],
          array[l][(m + 1) % surface.Length],
          array[l + 1][(m + 1) % surface.Length],
          array[l + 1][m]
        });
      }
    }
    return result;
  }
}
