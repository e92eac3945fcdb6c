/*
 * Picks one model point for an element, trying the curve midpoint, then the insertion point, then
 * the bounding-box center, and returns null when none can be read; HasPoint only tests that result
 * for null.
 */
using Autodesk.Revit.DB;

namespace Alignment
{
    // Опорная точка элемента: середина кривой, точка вставки или центр габарита,
    // в координатах модели.
    public static class ElementLocation
    {
        public static XYZ GetRepresentativePoint(Element element)
        {
            if (element == null)
                return null;
            Location location = element.Location;
            if (location is LocationCurve locationCurve && locationCurve.Curve != null)
            {
                // Parameter 0.5 with normalized set to true is halfway along the curve's parameter
                // range; if evaluation throws, the point and box checks still run.
                try { return locationCurve.Curve.Evaluate(0.5, true); }
                catch { }
            }
            if (location is LocationPoint locationPoint && locationPoint.Point != null)
                return locationPoint.Point;
            try
            {
                BoundingBoxXYZ box = element.get_BoundingBox(null);
                if (box != null && box.Min != null && box.Max != null)
                    return (box.Min + box.Max) * 0.5;
            }
            catch
            {
            }
            return null;
        }

        public static bool HasPoint(Element element)
        {
            return GetRepresentativePoint(element) != null;
        }
    }
}
