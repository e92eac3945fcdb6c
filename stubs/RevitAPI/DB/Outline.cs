// Stand-in for Revit's API (host not available here): an axis-aligned box in model space (used by bounding-box filters).
using System;

namespace Autodesk.Revit.DB
{
    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint)
        {
            MinimumPoint = minimumPoint;
            MaximumPoint = maximumPoint;
        }

        public Outline(Outline outline) : this(outline.MinimumPoint, outline.MaximumPoint) { }

        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public bool IsEmpty => MaximumPoint.X < MinimumPoint.X || MaximumPoint.Y < MinimumPoint.Y || MaximumPoint.Z < MinimumPoint.Z;
        public bool IsValidObject => true;

        public double GetDiagonalLength() => MaximumPoint.DistanceTo(MinimumPoint);

        public void AddPoint(XYZ point)
        {
            MinimumPoint = new XYZ(Math.Min(MinimumPoint.X, point.X), Math.Min(MinimumPoint.Y, point.Y), Math.Min(MinimumPoint.Z, point.Z));
            MaximumPoint = new XYZ(Math.Max(MaximumPoint.X, point.X), Math.Max(MaximumPoint.Y, point.Y), Math.Max(MaximumPoint.Z, point.Z));
        }

        public bool Contains(XYZ point, double tolerance) =>
            point.X >= MinimumPoint.X - tolerance && point.X <= MaximumPoint.X + tolerance
            && point.Y >= MinimumPoint.Y - tolerance && point.Y <= MaximumPoint.Y + tolerance
            && point.Z >= MinimumPoint.Z - tolerance && point.Z <= MaximumPoint.Z + tolerance;

        public bool ContainsOtherOutline(Outline outline, double tolerance) =>
            Contains(outline.MinimumPoint, tolerance) && Contains(outline.MaximumPoint, tolerance);

        public bool Intersects(Outline outline, double tolerance) =>
            outline.MinimumPoint.X <= MaximumPoint.X + tolerance && outline.MaximumPoint.X >= MinimumPoint.X - tolerance
            && outline.MinimumPoint.Y <= MaximumPoint.Y + tolerance && outline.MaximumPoint.Y >= MinimumPoint.Y - tolerance
            && outline.MinimumPoint.Z <= MaximumPoint.Z + tolerance && outline.MaximumPoint.Z >= MinimumPoint.Z - tolerance;

        public void Scale(double scale)
        {
            XYZ center = (MinimumPoint + MaximumPoint) / 2, half = (MaximumPoint - MinimumPoint) / 2 * scale;
            MinimumPoint = center - half;
            MaximumPoint = center + half;
        }
    }
}
