/*
 * Builds one report entry per requested element id for a Revit copy from a source document into a
 * target document. For each element it reads the category and family/type, checks curve-based
 * elements for degenerate or too-short curves, and, if no check has already set a status, tries
 * the copy and rolls it back so the target stays unchanged. It also records the element's location
 * after the transform, in whole millimetres. ExcelExporter.SaveReport takes the returned
 * ElementInfo list and writes it to a workbook.
 */
using System;
using System.Collections.Generic;
using App.Resources;
using Autodesk.Revit.DB;
namespace ElementPlacement
{
    public static class ElementReport
    {
        /// <summary>
        /// Revit lengths and coordinates here are in feet, so this factor turns both curve lengths
        /// and transformed points into the millimetres shown in the report.
        /// </summary>
        private const double MillimetersPerFoot = 304.8;
        /// <summary>
        /// Returns an empty list if any document or the id list is null. Otherwise every id yields
        /// exactly one entry, in input order, including ids that do not resolve to an element. A
        /// null transform is replaced by the identity.
        /// </summary>
        public static List<ElementInfo> BuildElementInfos(Document targetDocument, Document sourceDocument, IList<ElementId> elementIds, Transform transform)
        {
            var infos = new List<ElementInfo>();
            if (targetDocument == null || sourceDocument == null || elementIds == null)
            {
                return infos;
            }

            double tolerance;
            // The fallback is used only when reading the application's short-curve tolerance
            // throws; it is in feet, like the curve length it is compared with.
            try { tolerance = sourceDocument.Application.ShortCurveTolerance; } catch { tolerance = 0.0032808398950131233; }
            if (transform == null) { transform = Transform.Identity; }

            foreach (var elementId in elementIds)
            {
                var info = new ElementInfo { Id = GetIdValue(elementId) };
                Element element;
                try { element = sourceDocument.GetElement(elementId); } catch { element = null; }

                // An unresolved id is added with its own status and details and skips all later
                // checks, so Category and FamilyAndType keep their defaults and HasLocation stays
                // false.
                if (element == null)
                {
                    info.Status = StringTable.GetString2464();
                    info.Details = StringTable.GetString2465();
                    infos.Add(info);

                    continue;
                }

                try { info.Category = element.Category != null ? element.Category.Name : StringTable.cv(); } catch { }
                try
                {
                    var elementType = sourceDocument.GetElement(element.GetTypeId()) as ElementType;
                    // The text is the family name, a separator and the type name. It keeps its
                    // default when the type is not an ElementType or the lookup throws.
                    if (elementType != null) { info.FamilyAndType = elementType.FamilyName + StringTable.CachedString983() + elementType.Name; }
                }
                catch { }

                XYZ location = null;
                try
                {
                    if (element.Location is LocationCurve locationCurve && locationCurve.Curve != null)
                    {
                        var curve = locationCurve.Curve;
                        location = curve.GetEndPoint(0);
                        var length = curve.Length;
                        // Endpoints closer than 1e-06 feet are reported as degenerate before the
                        // length test runs. Otherwise a length under tolerance is reported with
                        // both values in millimetres; for example, a length of 0.002 ft appears as
                        // 0.6096 mm before formatting.
                        if (curve.GetEndPoint(0).DistanceTo(curve.GetEndPoint(1)) <= 1e-06)
                        {
                            info.Status = StringTable.GetString2466();
                            info.Details = StringTable.GetString2467();
                        }
                        else if (length < tolerance)
                        {
                            info.Status = StringTable.GetString2468();
                            info.Details = ToMillimeters(length).ToString(StringTable.GetCachedString2357()) + StringTable.GetString2469() + ToMillimeters(tolerance).ToString(StringTable.GetCachedString2357()) + StringTable.GetString2470();
                        }
                    }
                    else if (element.Location is LocationPoint locationPoint)
                    {
                        location = locationPoint.Point;
                    }
                }
                catch { }

                // The trial copy runs only while Status is still null or empty, so elements
                // flagged by the curve checks are never test-copied. A failed copy uses the
                // exception text, or a fixed message when that text is empty.
                if (string.IsNullOrEmpty(info.Status))
                {
                    string message;
                    if (!TryCopy(sourceDocument, elementId, targetDocument, transform, out message))
                    {
                        info.Status = StringTable.GetString2471();
                        info.Details = string.IsNullOrEmpty(message) ? StringTable.GetString2472() : message;
                    }
                    else
                    {
                        info.Status = StringTable.GetString2473();
                        info.Details = StringTable.GetString2474();
                    }
                }

                // The curve start point or placement point is mapped through the copy transform
                // and rounded per axis. For example, X = 1.0 ft under the identity gives 304.8,
                // which is stored as 305. If the transform step throws, HasLocation stays false.
                if (location != null)
                {
                    try
                    {
                        var point = transform.OfPoint(location);
                        info.XMillimeters = Math.Round(point.X * MillimetersPerFoot, 0);
                        info.YMillimeters = Math.Round(point.Y * MillimetersPerFoot, 0);
                        info.ZMillimeters = Math.Round(point.Z * MillimetersPerFoot, 0);
                        info.HasLocation = true;
                    }
                    catch { }
                }

                infos.Add(info);
            }

            return infos;
        }
        /// <summary>
        /// The copy runs inside a transaction and a sub-transaction, and both are rolled back on
        /// success too, so the result only says whether CopyElements threw. transaction.Start sits
        /// outside the try, so an exception from it escapes this method and BuildElementInfos.
        /// </summary>
        private static bool TryCopy(Document sourceDocument, ElementId elementId, Document targetDocument, Transform transform, out string message)
        {
            message = null;
            var options = new CopyPasteOptions();
            options.SetDuplicateTypeNamesHandler(new UseDestinationTypesHandler());
            using (Transaction transaction = new Transaction(targetDocument, StringTable.GetString2475()))
            {
                transaction.Start();
                SubTransaction subTransaction = new SubTransaction(targetDocument);
                try
                {
                    subTransaction.Start();
                    ElementTransformUtils.CopyElements(sourceDocument, new List<ElementId> { elementId }, targetDocument, transform, options);
                    subTransaction.RollBack();
                    transaction.RollBack();

                    return true;
                }
                catch (Exception ex)
                {
                    // On failure, whichever of the two is still open is rolled back. Each rollback
                    // is guarded so a rollback error cannot replace the copy exception kept in
                    // message.
                    try { if (subTransaction.HasStarted() && !subTransaction.HasEnded()) { subTransaction.RollBack(); } } catch { }
                    try { if (transaction.HasStarted() && !transaction.HasEnded()) { transaction.RollBack(); } } catch { }

                    message = ex.Message;
                    return false;
                }
                finally
                {
                    try { subTransaction.Dispose(); } catch { }
                }
            }
        }
        private static double ToMillimeters(double feet)
        {
            return feet * MillimetersPerFoot;
        }
        /// <summary>
        /// Returns 0 when the conversion throws, so the entry still gets an Id.
        /// </summary>
        private static long GetIdValue(ElementId elementId)
        {
            try { return ElementSelection.ToIdValue(elementId); } catch { return 0L; }
        }
        /// <summary>
        /// One report row. All text fields start from the same default string, and the three
        /// coordinates mean something only when HasLocation is true.
        /// </summary>
        public sealed class ElementInfo
        {
            public string Category = StringTable.cv();
            public string FamilyAndType = StringTable.cv();
            public long Id;
            public string Status = StringTable.cv();
            public string Details = StringTable.cv();
            public double XMillimeters, YMillimeters, ZMillimeters;
            public bool HasLocation;
        }
        /// <summary>
        /// When copied types clash by name with types in the target, the target's existing types
        /// are kept.
        /// </summary>
        private sealed class UseDestinationTypesHandler : IDuplicateTypeNamesHandler
        {
            public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
            {
                return DuplicateTypeAction.UseDestinationTypes;
            }
        }
    }
}
