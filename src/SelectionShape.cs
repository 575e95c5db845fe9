/*
 * Stores a ground selection as either a circle with a radius or a rotated rectangle given by
 * half-width and half-depth about its centre x, z. NewItem builds a shape from a type code, and
 * Contains tests a point against it. Outline returns border points, each with a unit tangent, and
 * Describe prints the full sizes in metres.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Architect
{
  [Serializable]
  sealed class SelectionShape
  {
    internal const int Circle = 0, Square = 1, Rectangle = 2;
    internal const int Types = 3;

    public float x, z, angle, radius;
    public float width, depthValue;
    public bool rectangular, turn;
    public float extraRotation, offsetX, offsetZ;
    public bool fixedPos;
    public float anchorX, anchorZ, anchorRotation;
    public List<string> build;

    internal static int Following(int type)
    {
      // Cycles 0 → 1 → 2 → 0, so Following(Rectangle) is Circle.
      return (type + 1) % Types;
    }

    /// <summary>
    /// For a rectangle this is the distance from the centre to a corner: half-sizes 3 and 4 give 5.
    /// </summary>
    internal float Reach => !rectangular ? radius : (float)Math.Sqrt(width * width + depthValue * depthValue);

    internal static SelectionShape NewItem(int type, float x, float z, float size, float depth, float angle)
    {
      var item = new SelectionShape { x = x, z = z };

      if (type == Circle)
      {
        item.radius = size;
      }
      else
      {
        item.rectangular = true;
        item.angle = angle;
        item.width = size;
        // A square reuses size for both half-extents, so depth is only read for Rectangle.
        item.depthValue = type == Square ? size : depth;
      }

      return item;
    }

    void Axes(out double c, out double s)
    {
      // Contains and Side both use this rotation by the negated angle, so hit tests and outlines
      // line up.
      var a = -angle * Math.PI / 180.0;
      c = Math.Cos(a);
      s = Math.Sin(a);
    }

    internal bool Contains(float px, float pz)
    {
      var dx = px - x;
      var dz = pz - z;

      if (!rectangular)
        return dx * dx + dz * dz <= radius * radius;

      Axes(out var c, out var s);
      // Projects the offset onto the rotated axes; width and depthValue are half-extents, which is
      // why Describe doubles them.
      var ahead = Math.Abs(dx * c + dz * s);
      var side = Math.Abs(dz * c - dx * s);
      return ahead <= width && side <= depthValue;
    }

    // Points around the circle, at most about one step apart, each with its tangent.
    void Back(List<float[]> r, float returnRadius, float step)
    {
      // At least eight points are made; radius 5 with step 1 gives ceil(31.4) = 32.
      var n = Math.Max(8, (int)Math.Ceiling(2 * Math.PI * returnRadius / step));

      for (var k = 0; k < n; k++)
      {
        var a = 2 * Math.PI * k / n;
        r.Add(new[] { x + (float)(Math.Cos(a) * returnRadius), z + (float)(Math.Sin(a) * returnRadius), (float)-Math.Sin(a), (float)Math.Cos(a) });
      }
    }

    void Side(List<float[]> r, double ux, double uz, double vx, double vz, float step)
    {
      var u = vx - ux;
      var v = vz - uz;
      var len = Math.Sqrt(u * u + v * v);
      var n = Math.Max(1, (int)Math.Ceiling(len / step));
      Axes(out var c, out var s);

      for (var k = 0; k < n; k++)
      {
        // Samples the midpoints of n equal pieces: length 6 with step 2 gives n = 3 at t = 1/6,
        // 1/2 and 5/6, so corners are not emitted.
        var t = (k + 0.5) / n;
        var px = ux + u * t;
        var pz = uz + v * t;
        r.Add(new[] { x + (float)(px * c - pz * s), z + (float)(px * s + pz * c), (float)((u * c - v * s) / len), (float)((u * s + v * c) / len) });
      }
    }

    void Box(List<float[]> r, float l, float p, float step)
    {
      // Walks the four edges corner to corner in turn, so the tangents run one way round the box.
      Side(r, -l, -p, l, -p, step);
      Side(r, l, -p, l, p, step);
      Side(r, l, p, -l, p, step);
      Side(r, -l, p, -l, -p, step);
    }

    internal List<float[]> Outline(float step)
    {
      var r = new List<float[]>();

      if (!rectangular)
        Back(r, radius, step);
      else
        Box(r, width, depthValue, step);

      return r;
    }

    internal string Describe()
    {
      // Half-extents 3 and 4 print as rectangle 6×8 m, and Number keeps at most one decimal.
      return !rectangular ? "circle radius " + Number(radius) + " m" : "rectangle " + Number(width * 2) + "×" + Number(depthValue * 2) + " m";
    }

    static string Number(float v)
    {
      return v.ToString("0.#", CultureInfo.InvariantCulture);
    }
  }
}
