/*
 * Measures angles between Revit vectors and transforms. Lengths are in feet, Revit's internal
 * unit, and angles are returned in degrees.
 */
using Autodesk.Revit.DB;
using PELBEZA.Models;
using System;

#nullable enable
namespace WallSplitting;

internal static class GeometryMath
{
    public const double FeetToMillimetres = 304.8;
    public const double UnitCosine = 1.0;
    public const double IdentityTolerance = 0.001;

    public static double GetAngleDegrees(XYZ first, XYZ second)
    {
      if (first == null || second == null)
        return 0.0;
      double length1 = first.GetLength();
      double length2 = second.GetLength();
      // Vectors of near-zero length have no direction, so the angle is taken as 0.
      if (length1 < 1.0000000000000001E-12 || length2 < 1.0000000000000001E-12)
        return 0.0;
      double cosine = first.DotProduct(second) / (length1 * length2);
      // Rounding can push the cosine just past ±1, where Math.Acos would return NaN, so it is
      // clamped first.
      if (cosine > GeometryMath.UnitCosine)
        cosine = GeometryMath.UnitCosine;
      if (cosine < -GeometryMath.UnitCosine)
        cosine = -GeometryMath.UnitCosine;
      double radians = Math.Acos(cosine);
      return radians * 180.0 / Math.PI;
    }

    public static double GetMaxAxisAngle(Transform first, Transform second)
    {
      if (first == null || second == null)
        return 0.0;
      // Compares the two transforms axis by axis and keeps the largest deviation.
      return Math.Max(GeometryMath.GetAngleDegrees(first.BasisX, second.BasisX), Math.Max(GeometryMath.GetAngleDegrees(first.BasisY, second.BasisY), GeometryMath.GetAngleDegrees(first.BasisZ, second.BasisZ)));
    }

    public static bool IsNearIdentity(Transform transform)
    {
      if (transform == null || transform.Origin == null)
        return false;
      // The origin must lie within 1 mm, its length in feet times 304.8. Every axis must also be
      // within 0.001 degrees of the identity.
      return transform.Origin.GetLength() * GeometryMath.FeetToMillimetres <= 1.0 && GeometryMath.GetMaxAxisAngle(transform, Transform.Identity) <= GeometryMath.IdentityTolerance;
    }

    public static double GetAngleDifference(double first, double second)
    {
      // Wraps the difference into (-180, 180]. For example, 350 and 10 give 340, then -20. For
      // -190, C# % keeps the sign, and adding 360 gives 170.
      double delta = (first - second) % 360.0;
      if (delta > 180.0)
        delta -= 360.0;
      if (delta <= -180.0)
        delta += 360.0;
      return delta;
    }

    public static string ToHumanText(double value)
    {
      return EnvelopeSolver.Human(value);
    }
}
