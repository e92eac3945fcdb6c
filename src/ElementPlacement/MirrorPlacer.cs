/*
 * Creates reflected copies of work-plane-based family instances across a given plane.
 * PlaceMirroredInstances hands each instance to MirrorSingle, which reflects the instance
 * transform and gets a host from FindOrCreateReferencePlane. MirrorSingle then places the new
 * instance, copies parameters, corrects its mirrored state with AlignMirrorOrientation and deletes
 * the copy if it lands too far from the reflected origin. The reference-plane cache, the view and
 * the first-plane flag are created once per run and passed by reference through every call, so
 * later elements reuse what the first one set up. Counts, ids and deduplicated messages accumulate
 * in one PlacementResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using App.Resources;

namespace ElementPlacement
{
    /// <summary>
    /// Family instance mirror helper.
    ///
    /// For each work plane based family instance:
    ///   1. Transform origin and axes are reflected across the mirror plane.
    ///   2. A reference plane is found or created at the reflected position.
    ///   3. A new instance is placed on that reference plane, editable parameters are copied
    ///      and the result is checked against the reflected origin.
    /// </summary>
    internal static class MirrorPlacer
    {
        /// <summary>
        /// Result of a whole run.
        /// </summary>
        public sealed class PlacementResult
        {
            /// <summary>
            /// Incremented together with each PlacedIds entry, so it always equals PlacedIds.Count.
            /// </summary>
            public int PlacedCount;
            public int ReferencePlaneCount;
            /// <summary>
            /// Copies deleted for exceeding MIRROR_SAPMA_TOLERANSI; their source ids also end up in
            /// FailedIds.
            /// </summary>
            public int MisplacedCount;
            /// <summary>
            /// Largest finite deviation in millimetres among misplaced copies; it stays 0 when none
            /// was measurable.
            /// </summary>
            public double MaxErrorMm;
            public readonly List<ElementId> PlacedIds = new List<ElementId>();
            /// <summary>
            /// Source ids that could not be mirrored, for any reason including misplacement.
            /// </summary>
            public readonly List<ElementId> FailedIds = new List<ElementId>();
            /// <summary>
            /// Messages are added only if not already present, so identical failures on many
            /// elements produce one entry.
            /// </summary>
            public readonly List<string> Messages = new List<string>();
        }

        /// <summary>
        /// True if the element is a family instance hosted by a linked model.
        /// </summary>
        public static bool IsHostedByLink(Element element)
        {
            // Any exception while reading the host is treated as "not hosted by a link".
            try
            {
                FamilyInstance fi = element as FamilyInstance;
                if (fi == null)
                    return false;
                return fi.Host is RevitLinkInstance;
            }
            catch { return false; }
        }

        /// <summary>
        /// Execute the mirror process for the given elements against the given plane.
        /// The caller manages the transaction.
        /// </summary>
        public static PlacementResult PlaceMirroredInstances(Document doc,
                                       IList<ElementId> ids,
                                       Plane plane)
        {
            var result = new PlacementResult();
            // Null or empty input returns an empty result with all counts at zero and no messages.
            if (doc == null || ids == null || ids.Count == 0 || plane == null)
                return result;

            // Shared across all elements of this run so coincident reflected planes get a single
            // reference plane.
            var mirrorPlaneCache = new List<KeyValuePair<Plane, ReferencePlane>>();
            // Stays null until a reference plane creation without a view fails; after that it
            // holds the plan view used for all later creations.
            View view = null;
            bool ilkDuzlemOlusturuldu = false;

            // Adim 1: Her eleman icin ters kopya olustur.
            foreach (ElementId id in ids)
            {
                FamilyInstance fi;
                try { fi = doc.GetElement(id) as FamilyInstance; }
                catch { result.FailedIds.Add(id); continue; }
                if (fi == null) { result.FailedIds.Add(id); continue; }

                try
                {
                    // A false return means a handled rejection; thrown exceptions are caught below
                    // and also recorded as failures.
                    if (!MirrorSingle(doc, fi, plane, mirrorPlaneCache, ref view, ref ilkDuzlemOlusturuldu, result))
                        result.FailedIds.Add(id);
                }
                catch (Exception ex)
                {
                    result.FailedIds.Add(id);
                    // The key combines element name, exception type and message, so repeated
                    // identical errors collapse into one message.
                    string key = GetElementDisplayName(fi) + StringTable.GetStringAt1606()
                                 + ex.GetType().Name + StringTable.D() + ex.Message;
                    if (!result.Messages.Contains(key))
                        result.Messages.Add(key);
                }
            }

            // The cache only receives planes created in this run, so this counts new reference
            // planes, not placed copies.
            result.ReferencePlaneCount = mirrorPlaneCache.Count;
            return result;
        }

        // ---------------------------------------------------------------
        // Private helpers
        // ---------------------------------------------------------------

        private const double ON_DUZLEM_TOLERANSI = 1.0e-9;

        // 1 mm
        private const double KONUM_TOLERANSI = 0.0032808;

        /// <summary>
        /// Allowed gap between |dot product| of two normals and 1 before planes count as
        /// non-parallel.
        /// </summary>
        private const double NORMAL_TOLERANSI = 0.001;

        /// <summary>
        /// Half-length, in internal units, of the reference plane's defining line on each side of
        /// the origin.
        /// </summary>
        private const double REFERANS_DUZLEM_UZUNLUGU = 10.0;

        // 10 mm
        private const double MIRROR_SAPMA_TOLERANSI = 0.03280839895013123;

        // Kopyalanmayan yerlesik parametre kimlikleri (BuiltInParameter degerleri).
        private static readonly HashSet<long> KopyalanmayanParametreler = new HashSet<long>
        {
            -1002108, -1002062, -1002052, -1002051, -1002050,
            -1001380, -1001365, -1001364, -1001360, -1001352
        };

        /// <summary>
        /// Returns true only when a copy was created and its location point lies within
        /// MIRROR_SAPMA_TOLERANSI of the reflected origin; every other path returns false and
        /// leaves no copy behind.
        /// </summary>
        private static bool MirrorSingle(Document doc,
                                         FamilyInstance source,
                                         Plane plane,
                                         List<KeyValuePair<Plane, ReferencePlane>> cache,
                                         ref View view,
                                         ref bool ilkDuzlemOlusturuldu,
                                         PlacementResult result)
        {
            FamilySymbol symbol = source.Symbol;
            if (symbol == null)
                return false;

            FamilyPlacementType placement = FamilyPlacementType.Invalid;
            try
            {
                // Errors reading the family leave placement as Invalid, which is then rejected
                // like any non work-plane-based type.
                placement = symbol.Family != null
                    ? symbol.Family.FamilyPlacementType
                    : FamilyPlacementType.Invalid;
            }
            catch { }

            // Only work-plane-based families can be placed on a reference plane face, so other
            // placement types get a message naming the type and are skipped.
            if (placement != FamilyPlacementType.WorkPlaneBased)
            {
                string key = GetElementDisplayName(source)
                             + StringTable.GetString2415() + placement.ToString() + StringTable.GetString2416();
                if (!result.Messages.Contains(key))
                    result.Messages.Add(key);
                return false;
            }

            // Kaynak noktasi ve eksenleri ayna duzlemine gore yansitilir.
            Transform tr;
            try { tr = ((Instance)source).GetTransform(); }
            catch { return false; }
            if (tr == null) return false;

            // Reflection reverses handedness, so a copy built from reflected Z and X axes cannot
            // reproduce it; AlignMirrorOrientation handles that difference afterwards.
            XYZ srcOrigin = ReflectPoint(tr.Origin, plane);
            XYZ srcBasisZ = ReflectDirection(tr.BasisZ, plane);
            XYZ srcBasisX = ReflectDirection(tr.BasisX, plane);

            // Guards against zero-length axes, which would make Normalize and the plane
            // construction meaningless.
            if (srcBasisZ.GetLength() < ON_DUZLEM_TOLERANSI ||
                srcBasisX.GetLength() < ON_DUZLEM_TOLERANSI)
                return false;

            srcBasisZ = srcBasisZ.Normalize();
            srcBasisX = srcBasisX.Normalize();

            // The host plane passes through the reflected origin with the reflected Z axis as its
            // normal.
            Plane levelPlane = Plane.CreateByNormalAndOrigin(srcBasisZ, srcOrigin);

            // Yansitilan noktada referans duzlemi bulunur ya da olusturulur.
            ReferencePlane refPlane = FindOrCreateReferencePlane(
                doc, levelPlane, srcBasisX, cache, ref view, ref ilkDuzlemOlusturuldu);
            if (refPlane == null)
                return false;

            // Regenerating after creating the reference plane lets GetReference return a usable
            // reference for placement.
            doc.Regenerate();

            Reference hostRef = refPlane.GetReference();
            if (hostRef == null)
                return false;

            // Placing an inactive symbol fails, so it is activated first.
            if (!symbol.IsActive) symbol.Activate();
            FamilyInstance created = doc.Create.NewFamilyInstance(
                hostRef, srcOrigin, srcBasisX, symbol);

            if (created == null)
                return false;

            // Parametre esitlikleri bu noktada netlestirilir.
            CopyAdLeafParameters(source, created);

            // Mirror yonu farkini tamamlamak icin elle turn uygulanir
            AlignMirrorOrientation(doc, source, created);

            // Regenerate so the location read next reflects the parameter copy and any orientation
            // mirroring.
            doc.Regenerate();

            XYZ targetPoint = GetElementCenter(created);
            // A missing location point counts as infinite deviation, so such copies are always
            // treated as misplaced.
            double deviation = targetPoint == null
                ? double.PositiveInfinity
                : targetPoint.DistanceTo(srcOrigin);
            // Example: a copy found 0.05 ft from the reflected origin gives 0.05 × 304.8 = 15.24
            // mm, above 10 mm, so it is counted, recorded in MaxErrorMm and deleted.
            if (deviation > MIRROR_SAPMA_TOLERANSI)
            {
                result.MisplacedCount++;
                if (!double.IsInfinity(deviation))
                    result.MaxErrorMm = Math.Max(result.MaxErrorMm, deviation * 304.8);
                // A failed delete is ignored; the method still reports failure.
                try { doc.Delete(created.Id); }
                catch { }
                return false;
            }

            result.PlacedIds.Add(created.Id);
            result.PlacedCount++;
            return true;
        }

        /// <summary>
        /// Yeni kopyanin aynalanma durumu kaynagin tersi degilse, kopya kendi yuz (facing) yonune gore aynalanir.
        /// Aynalama sonrasi konum kayarsa aynalama geri alinir.
        /// </summary>
        private static void AlignMirrorOrientation(
            Document doc,
            FamilyInstance source,
            FamilyInstance mirrored)
        {
            try
            {
                // Nothing to do when the copy's mirrored flag is already the opposite of the
                // source's.
                if (mirrored.Mirrored == !source.Mirrored)
                    return;

                XYZ mirrorOrigin = GetElementCenter(mirrored);
                if (mirrorOrigin == null)
                    return;
                XYZ facingDir = mirrored.FacingOrientation;
                if (facingDir == null || facingDir.GetLength() < ON_DUZLEM_TOLERANSI)
                    return;

                // The mirror plane passes through the copy's own location point with its facing
                // direction as normal, so in principle the point stays where it is.
                Plane mirrorPlane = Plane.CreateByNormalAndOrigin(facingDir.Normalize(), mirrorOrigin);
                ElementTransformUtils.MirrorElements(
                    doc, new List<ElementId> { mirrored.Id }, mirrorPlane, false);

                doc.Regenerate();

                XYZ errorProne = GetElementCenter(mirrored);
                // If the location moved by more than 1 mm, mirroring again across the same plane
                // restores the previous state.
                if (errorProne != null && errorProne.DistanceTo(mirrorOrigin) > KONUM_TOLERANSI)
                {
                    ElementTransformUtils.MirrorElements(
                        doc, new List<ElementId> { mirrored.Id }, mirrorPlane, false);
                    doc.Regenerate();
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns null for elements without a point location, such as line-based elements, and on
        /// any exception.
        /// </summary>
        private static XYZ GetElementCenter(Element elem)
        {
            try
            {
                LocationPoint lp = elem.Location as LocationPoint;
                return lp?.Point;
            }
            catch { return null; }
        }

        /// <summary>
        /// Duzenlenebilir parametreleri kaynaktan kopyalar.
        /// </summary>
        private static void CopyAdLeafParameters(FamilyInstance source, FamilyInstance copy)
        {
            // Each parameter is copied inside its own try so one failed Set does not stop the
            // remaining parameters.
            foreach (Parameter src in source.Parameters)
            {
                try
                {
                    if (src == null || src.Definition == null) continue;
                    // Only values a user could edit on the source are copied.
                    if (src.IsReadOnly || !src.UserModifiable) continue;

                    // Listedeki yerlesik parametreler kopyalanmaz.
                    if (IsBuiltInTypeOnlyParameter(src)) continue;

                    // The target parameter is looked up by the same definition, so built-in,
                    // shared and family parameters match by identity rather than by name.
                    Parameter dst = copy.get_Parameter(src.Definition);
                    if (dst == null || dst.IsReadOnly) continue;
                    // A storage type mismatch would make the typed Set call below invalid, so such
                    // pairs are skipped.
                    if (dst.StorageType != src.StorageType) continue;

                    switch (src.StorageType)
                    {
                        case StorageType.String:
                            // A null string value is replaced by StringTable.cv() before setting.
                            dst.Set(src.AsString() ?? StringTable.cv());
                            break;
                        case StorageType.Integer:
                            dst.Set(src.AsInteger());
                            break;
                        case StorageType.Double:
                            dst.Set(src.AsDouble());
                            break;
                        case StorageType.ElementId:
                            dst.Set(src.AsElementId());
                            break;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// True only for built-in parameters whose id appears in KopyalanmayanParametreler.
        /// </summary>
        private static bool IsBuiltInTypeOnlyParameter(Parameter p)
        {
            try
            {
                ElementId id = p.Id;
                if (id == null || id == ElementId.InvalidElementId) return false;
                long raw = id.Value;
                // Built-in parameter ids are negative, so non-negative ids (project or shared
                // parameters) are never excluded.
                if (raw >= 0) return false;
                return KopyalanmayanParametreler.Contains(raw);
            }
            catch { return false; }
        }

        /// <summary>
        /// Subtracts twice the signed distance along the normal; example: plane z = 0 with normal
        /// (0,0,1) maps point (1,2,3) to (1,2,-3).
        /// </summary>
        private static XYZ ReflectPoint(XYZ point, Plane plane)
        {
            XYZ n = plane.Normal;
            double d = (point - plane.Origin).DotProduct(n);
            return point - 2 * d * n;
        }

        private static XYZ ReflectDirection(XYZ direction, Plane plane)
        {
            XYZ n = plane.Normal;
            // Same formula without the origin term, since directions are position-free; (0,0,1)
            // becomes (0,0,-1) for that plane.
            return direction - 2 * direction.DotProduct(n) * n;
        }

        private static bool IsSamePlane(Plane a, Plane b)
        {
            try
            {
                // Treats normals as parallel when |dot| is within NORMAL_TOLERANSI of 1, which
                // accepts both same and opposite directions.
                double dotNormals = Math.Abs(Math.Abs(a.Normal.DotProduct(b.Normal)) - 1.0);
                if (dotNormals > NORMAL_TOLERANSI) return false;
                // Offset is measured along a's normal, so planes count as the same only when
                // within KONUM_TOLERANSI (1 mm) of each other.
                double offsetDist = Math.Abs((b.Origin - a.Origin).DotProduct(a.Normal));
                return offsetDist <= KONUM_TOLERANSI;
            }
            catch { return false; }
        }

        private static ReferencePlane FindOrCreateReferencePlane(
            Document doc,
            Plane planeRef,
            XYZ orientRef,
            List<KeyValuePair<Plane, ReferencePlane>> cache,
            ref View view,
            ref bool ilkDuzlemOlusturuldu)
        {
            // Copies whose reflected host planes coincide and face the same way share one reference
            // plane. Only planes created in this run are reused.
            foreach (var kv in cache)
            {
                // IsSamePlane accepts opposite normals, so the positive dot product check keeps
                // planes facing the other way from sharing a reference plane.
                if (IsSamePlane(kv.Key, planeRef) && kv.Key.Normal.DotProduct(planeRef.Normal) > 0)
                    return kv.Value;
            }

            XYZ n = orientRef.Normalize();
            // The cross product is zero when the orientation direction is parallel to the normal,
            // and then no plane can be built.
            XYZ bubble = planeRef.Normal.CrossProduct(n);
            if (bubble.GetLength() < ON_DUZLEM_TOLERANSI) return null;
            bubble = bubble.Normalize();

            // The three points span the directions n and bubble, both perpendicular to the normal,
            // so the new reference plane matches planeRef.
            XYZ bubbleStart = planeRef.Origin - n * REFERANS_DUZLEM_UZUNLUGU;
            XYZ bubbleEnd = planeRef.Origin + n * REFERANS_DUZLEM_UZUNLUGU;
            XYZ bubbleEnd2 = planeRef.Origin + bubble * REFERANS_DUZLEM_UZUNLUGU;

            ReferencePlane refPlane = null;
            // Only the first creation tries without a view; once ilkDuzlemOlusturuldu is set,
            // every later call uses whatever view is held then, possibly still null.
            if (!ilkDuzlemOlusturuldu)
            {
                try { refPlane = doc.Create.NewReferencePlane2(bubbleStart, bubbleEnd, bubbleEnd2, null); }
                catch { refPlane = null; }

                if (refPlane == null)
                {
                    // A fallback plan view is found only when creation without a view failed.
                    view = TryFindSuitableView(doc);
                    if (view == null) return null;
                    try { refPlane = doc.Create.NewReferencePlane2(bubbleStart, bubbleEnd, bubbleEnd2, view); }
                    catch { return null; }
                }
                ilkDuzlemOlusturuldu = true;
            }
            else
            {
                try { refPlane = doc.Create.NewReferencePlane2(bubbleStart, bubbleEnd, bubbleEnd2, view); }
                catch { return null; }
            }

            if (refPlane == null) return null;
            // Names get a running suffix from the cache size, so the first plane ends in 1; a
            // rejected name is ignored and the plane keeps its default name.
            try { refPlane.Name = StringTable.GetString2417() + (cache.Count + 1).ToString(); } catch { }

            // Caching after creation lets later elements with coincident reflected planes reuse
            // this one.
            cache.Add(new KeyValuePair<Plane, ReferencePlane>(planeRef, refPlane));
            return refPlane;
        }

        /// <summary>
        /// Prefers the active view when it is a non-template plan view, otherwise takes the first
        /// non-template plan view in the document, or null.
        /// </summary>
        private static View TryFindSuitableView(Document doc)
        {
            try
            {
                var av = doc.ActiveView as ViewPlan;
                if (av != null && !av.IsTemplate) return av;
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewPlan))
                    .Cast<ViewPlan>()
                    .FirstOrDefault(v => v != null && !v.IsTemplate) as View;
            }
            catch { return null; }
        }

        /// <summary>
        /// Falls back to a label built from the element id when the name is empty, and to a fixed
        /// string if reading fails.
        /// </summary>
        private static string GetElementDisplayName(Element e)
        {
            try
            {
                string name = e.Name;
                return string.IsNullOrEmpty(name) ? StringTable.GetString2418() + ElementSelection.ToIdText(e.Id) : name;
            }
            catch { return StringTable.GetString2419(); }
        }
    }
}
