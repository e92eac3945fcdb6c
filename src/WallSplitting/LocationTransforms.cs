/*
 * Derives a project-to-shared-coordinates transform from a Revit document's active project
 * location, and uses it to judge where a linked document sits relative to a reference transform.
 * BuildSiteTransform maps the internal origin and unit axes through GetProjectPosition, then
 * checks that the result is orthonormal and invertible. CompareDocumentPlacement runs two checks
 * that do not depend on each other. The first measures sample-point deviation for each
 * ProjectLocation of the link, with points taken from SampleElementPoints. The second compares the
 * site-transform placement with the reference transform. Both results land in a
 * CoordinateComparison, and its BuildDescription turns them into text. Most failures come back as
 * messages or null rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;

namespace WallSplitting
{
    public static class LocationTransforms
    {
        /// <summary>
        /// Revit coordinates are in feet; BuildDescription multiplies the feet-based
        /// MinBound/MaxBound by this to show meters.
        /// </summary>
        public const double MetersPerFoot = 0.3048; // ft -> m
        /// <summary>
        /// Turns DistanceTo results, which are in feet, into millimeters so they can be compared
        /// with the 1 mm tolerances.
        /// </summary>
        public const double MillimetersPerFoot = 304.8;  // ft -> mm

        /// <summary>
        /// IsValid is set only after both transforms were built. On any failure the transforms stay
        /// null and ErrorMessage holds the reason.
        /// </summary>
        public class TransformResult
        {
            public Autodesk.Revit.DB.Transform SharedTransform { get; set; }

            public Autodesk.Revit.DB.Transform InverseTransform { get; set; }

            public bool IsValid { get; set; }

            public string ErrorMessage { get; set; } = StringTable.DefaultText();
        }

        /// <summary>
        /// Every failure returns early with IsValid false, so callers must check IsValid before
        /// using either transform.
        /// </summary>
        public static TransformResult BuildSiteTransform(Autodesk.Revit.DB.Document document)
        {
            TransformResult result = new TransformResult();
            if (document == null)
            {
                result.ErrorMessage = StringTable.GetString3214();
                return result;
            }

            Autodesk.Revit.DB.ProjectLocation location;
            try
            {
                // Reading the active location can throw; the exception text is appended to the
                // error instead of being rethrown.
                location = document.ActiveProjectLocation;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = StringTable.GetString3215() + ex.Message;
                return result;
            }

            if (location == null)
            {
                result.ErrorMessage = StringTable.GetString3216();
                return result;
            }

            // Stage 1: Transform(r,t) matrisini 4 noktanın paylaşılan koordinatlarından oluştur
            Autodesk.Revit.DB.XYZ origin, pointX, pointY, pointZ, basisX, basisY, basisZ;
            try
            {
                // Mapping the origin and the tip of each unit axis is enough to recover the whole
                // mapping. For example, if the origin maps to (100,50,0) and BasisX to (100,51,0),
                // basisX becomes (0,1,0).
                origin = ToSharedPoint(location, Autodesk.Revit.DB.XYZ.Zero);
                pointX = ToSharedPoint(location, Autodesk.Revit.DB.XYZ.BasisX);
                pointY = ToSharedPoint(location, Autodesk.Revit.DB.XYZ.BasisY);
                pointZ = ToSharedPoint(location, Autodesk.Revit.DB.XYZ.BasisZ);
            }
            catch (Exception ex)
            {
                result.ErrorMessage = StringTable.GetString3217() + ex.Message;
                return result;
            }

            // ToSharedPoint yields null when GetProjectPosition returns no position.
            if (origin == null || pointX == null || pointY == null || pointZ == null)
            {
                result.ErrorMessage = StringTable.GetString3218();
                return result;
            }

            basisX = pointX - origin;
            basisY = pointY - origin;
            basisZ = pointZ - origin;
            string error;
            // Rejects mapped axes that are not unit length or not mutually perpendicular within
            // 1e-6, so only a rotation plus translation is accepted.
            bool isOrthonormal = IsOrthonormal(basisX, basisY, basisZ, out error);
            if (!isOrthonormal)
            {
                result.ErrorMessage = error;
                return result;
            }

            // Starts from identity and then overwrites the origin and all three bases, so nothing
            // from identity survives.
            Autodesk.Revit.DB.Transform siteTransform = Autodesk.Revit.DB.Transform.Identity;
            siteTransform.Origin = origin;
            siteTransform.BasisX = basisX;
            siteTransform.BasisY = basisY;
            siteTransform.BasisZ = basisZ;

            // Stage 2: matrisin tersi alinabiliyor mu
            try
            {
                // Taking Inverse can throw; that is reported as an error instead of leaving a
                // half-filled result.
                Autodesk.Revit.DB.Transform inverse = siteTransform.Inverse;
                result.InverseTransform = inverse;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = StringTable.GetString3219() + ex.Message;
                return result;
            }

            result.SharedTransform = siteTransform;
            result.IsValid = true;
            return result;
        }

        /// <summary>
        /// Converts one internal point to shared (east, north, elevation) feet through the active
        /// location. Null input, a missing location, any exception or a null position all give
        /// null.
        /// </summary>
        public static Autodesk.Revit.DB.XYZ GetSharedCoordinates(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.XYZ point)
        {
            if (document == null || point == null)
            {
                return null;
            }

            try
            {
                Autodesk.Revit.DB.ProjectLocation location = document.ActiveProjectLocation;
                if (location == null)
                {
                    return null;
                }

                return ToSharedPoint(location, point);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// ElementId kümesinden en fazla <paramref name="maxSamples"/> kadar
        /// Location noktası çıkarır (uniform subsample).
        /// </summary>
        public static System.Collections.Generic.List<Autodesk.Revit.DB.XYZ> SampleElementPoints(Autodesk.Revit.DB.Document document, System.Collections.Generic.ICollection<Autodesk.Revit.DB.ElementId> elementIds, int maxSamples = 200)
        {
            System.Collections.Generic.List<Autodesk.Revit.DB.XYZ> points = new System.Collections.Generic.List<Autodesk.Revit.DB.XYZ>();
            if (document == null || elementIds == null || elementIds.Count == 0) return points;

            // Integer division sets the stride. For example, 1000 ids with 200 samples gives step
            // 5, and 450 ids gives step 2. If maxSamples is 0 or negative, the cap check below
            // ends the loop before anything is added.
            int step = Math.Max(1, elementIds.Count / Math.Max(1, maxSamples));
            int index = 0;
            foreach (Autodesk.Revit.DB.ElementId id in elementIds)
            {
                // The cap is checked first, so 450 ids at step 2 stop at 200 points instead of
                // 225.
                if (points.Count >= maxSamples) break;
                // index advances for every id, skipped ones included, so spacing follows position
                // in the collection. Elements without a usable location leave gaps, and fewer than
                // maxSamples points may come back.
                if ((index++ % step) != 0) continue;

                // A failure on one element is swallowed and only skips that element.
                try
                {
                    Autodesk.Revit.DB.Element? element = document.GetElement(id);
                    if (element == null) continue;

                    Autodesk.Revit.DB.Location? elementLocation = element.Location;
                    // Only point and curve locations contribute; any other location type adds
                    // nothing.
                    if (elementLocation is Autodesk.Revit.DB.LocationPoint locationPoint && locationPoint.Point != null)
                    {
                        points.Add(locationPoint.Point);
                    }
                    else if (elementLocation is Autodesk.Revit.DB.LocationCurve locationCurve && locationCurve.Curve != null)
                    {
                        // Kompakt temsilci olarak curve başlangıcını kullan
                        points.Add(locationCurve.Curve.GetEndPoint(0));
                    }
                }
                catch
                {
                }
            }

            return points;
        }

        /// <summary>
        /// Packs EastWest, NorthSouth and Elevation into X, Y and Z. The position's Angle is not
        /// read, because the rotation shows up only when several mapped points are compared.
        /// </summary>
        private static Autodesk.Revit.DB.XYZ ToSharedPoint(Autodesk.Revit.DB.ProjectLocation location, Autodesk.Revit.DB.XYZ point)
        {
            Autodesk.Revit.DB.ProjectPosition position = location.GetProjectPosition(point);
            if (position != null)
            {
                return new Autodesk.Revit.DB.XYZ(position.EastWest, position.NorthSouth, position.Elevation);
            }

            return null;
        }

        /// <summary>
        /// Checks unit lengths first, then pairwise dot products, each within 1e-6. error receives
        /// the message of the first failed check and stays default text on success.
        /// </summary>
        private static bool IsOrthonormal(Autodesk.Revit.DB.XYZ basisX, Autodesk.Revit.DB.XYZ basisY, Autodesk.Revit.DB.XYZ basisZ, out string error)
        {
            error = StringTable.DefaultText();
            const double tolerance = 1e-06;

            double lengthX = basisX.GetLength();
            double lengthY = basisY.GetLength();
            double lengthZ = basisZ.GetLength();
            if (Math.Abs(lengthX - 1.0) > tolerance || Math.Abs(lengthY - 1.0) > tolerance || Math.Abs(lengthZ - 1.0) > tolerance)
            {
                error = StringTable.GetString3220();
                return false;
            }

            if (Math.Abs(basisX.DotProduct(basisY)) > tolerance ||
                Math.Abs(basisX.DotProduct(basisZ)) > tolerance ||
                Math.Abs(basisY.DotProduct(basisZ)) > tolerance)
            {
                error = StringTable.GetString3221();
                return false;
            }

            return true;
        }

        /// <summary>
        /// MaxDeviation and DistanceMm are in millimeters, AngleDegrees is in degrees, and
        /// MinBound/MaxBound are shared points in feet.
        /// </summary>
        public class CoordinateComparison
        {
            /// <summary>
            /// This limit, with MaxAngleTolerance, decides IsDistanceOnly in
            /// CompareDocumentPlacement and picks the detail wording in BuildDescription.
            /// </summary>
            public const double MaxDistanceTolerance = 1.0; // mm; cross-file match için maksimum origin mesafe limiti
            public const double MaxAngleTolerance = 0.001; // drift eşiği; deg cinsinden (eps = 1e-3)

            public bool IsAligned { get; set; }

            public string Message { get; set; } = StringTable.DefaultText();

            /// <summary>
            /// The smallest per-location maximum point deviation found, in millimeters.
            /// </summary>
            public double MaxDeviation { get; set; }

            public bool HasDifferences { get; set; }

            /// <summary>
            /// The number of sample points that produced both a link and a host shared point for
            /// the chosen location.
            /// </summary>
            public int ElementCount { get; set; }

            /// <summary>
            /// Holds the number of candidate ProjectLocations gathered, not the number of sample
            /// points.
            /// </summary>
            public int PointCount { get; set; }

            /// <summary>
            /// The name of the ProjectLocation with the lowest deviation.
            /// </summary>
            public string ElementName { get; set; } = StringTable.DefaultText();

            /// <summary>
            /// Set to the first link-side shared point of the chosen location, not to an extent.
            /// </summary>
            public Autodesk.Revit.DB.XYZ MinBound { get; set; }

            /// <summary>
            /// Set to the host-side shared point paired with MinBound.
            /// </summary>
            public Autodesk.Revit.DB.XYZ MaxBound { get; set; }

            public double DistanceMm { get; set; }

            public double AngleDegrees { get; set; }

            /// <summary>
            /// True when the active check stayed within the tolerances; for sample checks only
            /// MaxDeviation counts.
            /// </summary>
            public bool IsDistanceOnly { get; set; }

            /// <summary>
            /// Host inverse times link shared transform; it matches ReferenceTransform when both
            /// files agree on shared coordinates.
            /// </summary>
            public Autodesk.Revit.DB.Transform Placement { get; set; }

            public Autodesk.Revit.DB.Transform ReferenceTransform { get; set; }

            /// <summary>
            /// Branches are tried in order: not aligned, then sample deviation, then within
            /// tolerance, then drift detail. HasDifferences wins, so transform numbers are never
            /// shown once sample points were compared.
            /// </summary>
            public string BuildDescription
            {
                get
                {
                    if (!IsAligned)
                    {
                        return StringTable.GetCachedString4521() + Message + StringTable.GetCachedString4522();
                    }

                    if (HasDifferences)
                    {
                        // Bounds text appears only when both points are set, with each foot value
                        // converted to meters.
                        string boundsText = MinBound != null && MaxBound != null
                            ? StringTable.GetCachedString4523() + (MinBound.X * MetersPerFoot).ToString(StringTable.GetCachedString4524()) + StringTable.GetCachedString4525() + (MinBound.Y * MetersPerFoot).ToString(StringTable.GetCachedString4524()) + StringTable.GetCachedString4526() + (MinBound.Z * MetersPerFoot).ToString(StringTable.GetCachedString4524()) + StringTable.GetCachedString4527() + (MaxBound.X * MetersPerFoot).ToString(StringTable.GetCachedString4524()) + StringTable.GetCachedString4525() + (MaxBound.Y * MetersPerFoot).ToString(StringTable.GetCachedString4524()) + StringTable.GetCachedString4526() + (MaxBound.Z * MetersPerFoot).ToString(StringTable.GetCachedString4524()) + StringTable.GetCachedString4528()
                            : StringTable.DefaultText();
                        // Location text is added only when more than one ProjectLocation was
                        // tried, and includes the name when it is non-empty.
                        string locationText = PointCount > 1 ? StringTable.GetCachedString4529() + PointCount.ToString(StringTable.CachedString955()) + StringTable.GetCachedString4530() + (string.IsNullOrEmpty(ElementName) ? StringTable.DefaultText() : StringTable.GetCachedString4531() + ElementName + StringTable.GetCachedString4532()) + StringTable.StringAt434() : StringTable.DefaultText();

                        // At or below 1 mm the value is shown as is. Above that it is divided by
                        // 1000, so 2500 mm is printed as 2.5.
                        if (MaxDeviation <= 1.0)
                        {
                            return StringTable.GetCachedString4533() + MaxDeviation.ToString(StringTable.CachedString1209()) + StringTable.GetCachedString4534() + ElementCount.ToString(StringTable.CachedString955()) + StringTable.GetCachedString4535() + locationText + boundsText;
                        }

                        return StringTable.GetCachedString4536() + (MaxDeviation / 1000.0).ToString(StringTable.GetCachedString4524()) + StringTable.GetCachedString4537() + ElementCount.ToString(StringTable.CachedString955()) + StringTable.GetCachedString4535() + locationText + StringTable.GetCachedString4538() + boundsText;
                    }

                    // Only reached for a transform-only comparison that stayed within both limits.
                    if (IsDistanceOnly)
                    {
                        return StringTable.GetCachedString4539() + DistanceMm.ToString(StringTable.CachedString976()) + StringTable.GetCachedString4540() + AngleDegrees.ToString(StringTable.CachedString1217()) + StringTable.GetCachedString4541();
                    }

                    // When set by CompareDocumentPlacement, reaching this point means at least one
                    // limit was exceeded. The last branch therefore covers the angle-only case,
                    // e.g. DistanceMm 0.4 with AngleDegrees 0.05.
                    string detail = DistanceMm > MaxDistanceTolerance && AngleDegrees > MaxAngleTolerance
                        ? StringTable.GetCachedString4543() + DistanceMm.ToString(StringTable.CachedString976()) + StringTable.GetCachedString4544() + AngleDegrees.ToString(StringTable.GetCachedString4524()) + StringTable.CachedString1218()
                        : DistanceMm > MaxDistanceTolerance
                            ? StringTable.GetCachedString4543() + DistanceMm.ToString(StringTable.CachedString976()) + StringTable.StringAt644()
                            : StringTable.GetCachedString4542() + AngleDegrees.ToString(StringTable.GetCachedString4524()) + StringTable.CachedString1218();
                    return StringTable.GetCachedString4545() + detail + StringTable.GetCachedString4546();
                }
            }
        }

        /// <summary>
        /// İki dokümanın paylaşılan koordinatlarını karşılaştırır.
        /// Örnek noktalar verildiyse bağlı dokümanın her ProjectLocation'ı için noktaların
        /// host dokümandaki karşılıklarına en büyük uzaklığı (mm) ölçülür ve en küçük sapmalı olan seçilir.
        /// Ayrıca iki dokümanın site dönüşümlerinden elde edilen yerleşim, referans dönüşümle
        /// origin mesafesi (mm) ve eksen açısı (derece) olarak karşılaştırılır.
        /// </summary>
        public static CoordinateComparison CompareDocumentPlacement(Autodesk.Revit.DB.Document hostDocument, Autodesk.Revit.DB.Document linkDocument, Autodesk.Revit.DB.Transform referenceTransform, System.Collections.Generic.ICollection<Autodesk.Revit.DB.XYZ>? samplePoints = null)
        {
            // The reference is stored even when later checks fail, so callers can still read it.
            CoordinateComparison comparison = new CoordinateComparison { ReferenceTransform = referenceTransform };

            // The sample check runs only when samplePoints is non-null. An empty collection gives
            // count 0 for every location, so nothing is recorded.
            if (hostDocument != null && linkDocument != null && referenceTransform != null && samplePoints != null)
            {
                // Bir Document icinde birden fazla ProjectLocation olabilir.
                // Her ProjectLocation icin sapma olculur ve en kucuk sapmali olan secilir;
                // hic bulunamazsa ActiveProjectLocation kullanilir.
                List<ProjectLocation> locations = new List<ProjectLocation>();
                try
                {
                    // Enumeration errors are swallowed; an empty list then falls back to the
                    // active location.
                    foreach (ProjectLocation candidate in linkDocument.ProjectLocations)
                    {
                        if (candidate != null) locations.Add(candidate);
                    }
                }
                catch { }
                if (locations.Count == 0)
                {
                    try
                    {
                        if (linkDocument.ActiveProjectLocation != null) locations.Add(linkDocument.ActiveProjectLocation);
                    }
                    catch { }
                }

                comparison.PointCount = locations.Count;

                foreach (ProjectLocation location in locations)
                {
                    double maxDistance = 0.0;
                    int count = 0;
                    Autodesk.Revit.DB.XYZ? firstLinkPoint = null;
                    Autodesk.Revit.DB.XYZ? firstHostPoint = null;
                    foreach (Autodesk.Revit.DB.XYZ point in samplePoints)
                    {
                        if (point == null) continue;
                        Autodesk.Revit.DB.XYZ? linkPoint; Autodesk.Revit.DB.XYZ? hostPoint;
                        // The link point maps the sample through the candidate location. The host
                        // point first moves the sample into host space with referenceTransform,
                        // then maps it through the host's active location. Both end up in shared
                        // feet.
                        try { linkPoint = ToSharedPoint(location, point); hostPoint = GetSharedCoordinates(hostDocument, referenceTransform.OfPoint(point)); }
                        catch { continue; }
                        if (linkPoint == null || hostPoint == null) continue;
                        // Only the first valid pair is kept, for display as MinBound/MaxBound.
                        if (firstLinkPoint == null) { firstLinkPoint = linkPoint; firstHostPoint = hostPoint; }
                        // Shared distance in feet becomes millimeters; 0.01 ft gives 3.048 mm.
                        double distance = linkPoint.DistanceTo(hostPoint) * MillimetersPerFoot;
                        if (distance > maxDistance) maxDistance = distance;
                        count++;
                    }

                    // A location with no usable points does not compete for the minimum.
                    if (count == 0) continue;

                    // The first location with results is always taken; later ones replace it only
                    // if strictly smaller. For example, maxima of 4 mm then 0.5 mm select the
                    // second, and ties keep the earlier one.
                    if (!comparison.HasDifferences || maxDistance < comparison.MaxDeviation)
                    {
                        comparison.HasDifferences = true;
                        comparison.ElementCount = count;
                        comparison.MaxDeviation = maxDistance;
                        comparison.MinBound = firstLinkPoint;
                        comparison.MaxBound = firstHostPoint;
                        try { comparison.ElementName = location.Name ?? StringTable.DefaultText(); } catch { }
                    }
                }
            }

            // Becomes true only when both site transforms were built and the angle was computed
            // without an exception.
            bool transformCompared = false;
            // With any of these null the sample branch was skipped as well, so the method returns
            // early with this message.
            if (hostDocument == null || linkDocument == null || referenceTransform == null)
            {
                comparison.Message = StringTable.GetString3222();
            }
            else
            {
                TransformResult hostResult = BuildSiteTransform(hostDocument);
                TransformResult linkResult = BuildSiteTransform(linkDocument);

                if (!hostResult.IsValid)
                {
                    comparison.Message = StringTable.GetString3223() + hostResult.ErrorMessage + StringTable.StringAt697();
                }
                else if (!linkResult.IsValid)
                {
                    comparison.Message = StringTable.GetString3224() + linkResult.ErrorMessage + StringTable.StringAt697();
                }
                else
                {
                    try
                    {
                        // Composition takes link internal coordinates to shared, then to host
                        // internal, giving where the link's shared setup places it in the host.
                        Autodesk.Revit.DB.Transform placement = hostResult.InverseTransform.Multiply(linkResult.SharedTransform);
                        comparison.Placement = placement;

                        // Origin mesafesi milimetreye cevrilir (MaxDistanceTolerance=1mm ile dogrudan karsilastirilir)
                        comparison.DistanceMm = placement.Origin.DistanceTo(referenceTransform.Origin) * MillimetersPerFoot;
                        // Rotation drift: BasisX/Y/Z kolonlarının en büyük deg sapması.
                        double angle = 0.0;
                        // Takes the largest per-axis angle. A 0.01° rotation about Z gives 0.01
                        // for X and Y and 0 for Z, so angle is 0.01, above the 0.001 limit.
                        angle = Math.Max(angle, GetAngleBetweenDegrees(placement.BasisX, referenceTransform.BasisX));
                        angle = Math.Max(angle, GetAngleBetweenDegrees(placement.BasisY, referenceTransform.BasisY));
                        angle = Math.Max(angle, GetAngleBetweenDegrees(placement.BasisZ, referenceTransform.BasisZ));
                        comparison.AngleDegrees = angle;
                        transformCompared = true;
                    }
                    catch (Exception ex)
                    {
                        // transformCompared stays false, so without a sample result the method
                        // returns with this message.
                        comparison.Message = StringTable.GetString3225() + ex.Message;
                    }
                }
            }

            // Neither check produced a result; IsAligned stays false and Message explains why.
            if (!comparison.HasDifferences && !transformCompared)
            {
                return comparison;
            }

            comparison.IsDistanceOnly = comparison.HasDifferences
                ? comparison.MaxDeviation <= CoordinateComparison.MaxDistanceTolerance      // cross-file match: max origin
                : comparison.DistanceMm <= CoordinateComparison.MaxDistanceTolerance && comparison.AngleDegrees <= CoordinateComparison.MaxAngleTolerance; // same-file drift: origin and rotation
            // IsAligned marks that a comparison completed; whether it is within tolerance is
            // carried by IsDistanceOnly.
            comparison.IsAligned = true;
            return comparison;
        }

        /// <summary>
        /// Returns the unsigned angle in degrees between two vectors, from 0 to 180. For example,
        /// (1,0,0) and (0,1,0) give cos 0 and 90 degrees.
        /// </summary>
        private static double GetAngleBetweenDegrees(Autodesk.Revit.DB.XYZ first, Autodesk.Revit.DB.XYZ second)
        {
            if (first == null || second == null) return 0.0;
            double firstLength = first.GetLength();
            double secondLength = second.GetLength();
            if (firstLength < 1e-12 || secondLength < 1e-12) return 0.0; // dejenere vektör — açı 0 kabul edilir
            double cos = first.DotProduct(second) / (firstLength * secondLength);
            // Rounding can push cos slightly beyond ±1, where Math.Acos would return NaN.
            if (cos > 1.0) cos = 1.0;
            if (cos < -1.0) cos = -1.0;
            return Math.Acos(cos) * 180.0 / Math.PI;
        }
    }
}
