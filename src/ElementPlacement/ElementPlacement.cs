/*
 * Checks whether face-hosted family instances sit where a set of placement requests expects them:
 * on the requested host element inside the requested link instance, and within 10 mm of the host
 * face. PlacementAnalyzer.BuildReport walks the requests and looks up each source element as a
 * FamilyInstance. BuildMatch then reads the instance's HostFace reference to decide alignment, and
 * asks MeasureFaceDistance how far the instance's point lies from that face. MatchReport collects
 * one ElementMatch per request plus running counts, and turns them into a one-line summary.
 * PendingRecord and ReportSettings are plain data holders.
 */
using App.Resources;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElementPlacement
{
    /// <summary>
    /// Result of checking one request; it counts as matched only when both the host check and the
    /// face-distance check pass.
    /// </summary>
    public sealed class ElementMatch
    {
        public ElementId Target { get; set; }

        public string Name { get; set; }

        public bool IsAligned { get; set; }

        public bool IsOnFace { get; set; }

        /// <summary>
        /// True only when the distance came from projecting onto the real face geometry; false when
        /// the request's plane was used or nothing could be measured.
        /// </summary>
        public bool IsMeasured { get; set; }

        /// <summary>
        /// Millimetres, converted from feet by BuildMatch. When nothing was measured the feet value
        /// is double.MaxValue, and multiplying by 304.8 overflows to positive infinity.
        /// </summary>
        public double Distance { get; set; }

        /// <summary>
        /// Filled only when the instance has no host face or is on the wrong host.
        /// </summary>
        public string HostDescription { get; set; }

        /// <summary>
        /// Explains why the match failed; BuildMatch clears it on success.
        /// </summary>
        public string Note { get; set; }

        public bool IsMatched
        {
            get
            {
                return this.IsAligned && this.IsOnFace;
            }
        }
    }
    /// <summary>
    /// Filled by BuildReport, where each request increments TotalCount and exactly one of
    /// MatchedCount or UnmatchedCount.
    /// </summary>
    public sealed class MatchReport
    {
        public int ReferenceCount { get; set; }

        public int TotalCount { get; set; }

        public int MatchedCount { get; set; }

        public int UnmatchedCount { get; set; }

        public List<ElementMatch> Matches { get; private set; }

        /// <summary>
        /// Source ids of the failed requests, in request order.
        /// </summary>
        public List<ElementId> UnmatchedIds { get; private set; }

        /// <summary>
        /// Set when any failed match's host description contains a fixed text, compared
        /// case-insensitively.
        /// </summary>
        public bool IsFlagged { get; set; }
        public MatchReport()
        {
            this.Matches = new List<ElementMatch>();
            this.UnmatchedIds = new List<ElementId>();
        }

        /// <summary>
        /// Yields one of three shapes: an empty-run message when TotalCount is 0, a "matched of
        /// total" text when nothing failed, or that text plus the failure count and the first
        /// available host description.
        /// </summary>
        public string BuildSummary
        {
            get
            {
                if (this.TotalCount == 0)
                {
                    return StringTable.GetString3031();
                }
                else
                {
                    if (this.UnmatchedCount == 0)
                    {
                        return this.MatchedCount.ToString() + StringTable.StringAt661() + this.TotalCount.ToString() + StringTable.GetString3032();
                    }

                    // Takes the first failed match, in list order, that has a host description;
                    // when there is none the result is null and the bracketed part is left out.
                    string firstDescription = this.Matches.Where(delegate (ElementMatch match)
                    {
                        return (!match.IsMatched && !string.IsNullOrEmpty(match.HostDescription));
                    }).Select(delegate (ElementMatch match)
                    {
                        return match.HostDescription;
                    }).FirstOrDefault<string>();

                    return this.MatchedCount.ToString() + StringTable.StringAt661() + this.TotalCount.ToString() + StringTable.GetString3033() + this.UnmatchedCount.ToString() + StringTable.GetString3034() + (firstDescription != null ? StringTable.GetString3035() + firstDescription + StringTable.StringAt697() : StringTable.EmptyText()) + StringTable.StringAt434();
                }
            }
        }
    }
    public static class PlacementAnalyzer
    {
        /// <summary>
        /// 0.03280839895013123 ft × 304.8 = 10.0 mm; compared against face distances, which are
        /// still in feet.
        /// </summary>
        public const double ToleranceFeet = 0.03280839895013123;

        private const double MillimetersPerFoot = 304.8;

        /// <summary>
        /// A null document or set returns an empty report with all counts at zero. Otherwise every
        /// request produces exactly one ElementMatch, even when its element is missing.
        /// </summary>
        public static MatchReport BuildReport(Document document, ElementSet2 set)
        {
            MatchReport report = new MatchReport();

            if (document == null || set == null)
            {
                return report;
            }

            report.ReferenceCount = set.Number;

            foreach (PlacementRequest request in set.Items)
            {
                FamilyInstance instance = null;
                // A failed lookup leaves instance null, which BuildMatch records as a note instead
                // of throwing.
                try
                {
                    instance = (document.GetElement(request.SourceId) as FamilyInstance);
                }
                catch
                {
                }
                ElementMatch match = PlacementAnalyzer.BuildMatch(document, instance, request);
                report.Matches.Add(match);
                report.TotalCount++;
                if (match.IsMatched)
                {
                    report.MatchedCount++;
                }
                else
                {
                    report.UnmatchedCount++;
                    report.UnmatchedIds.Add(request.SourceId);
                    if (match.HostDescription != null && match.HostDescription.IndexOf(StringTable.CachedString1906(), StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        report.IsFlagged = true;
                    }
                }
            }

            return report;
        }

        /// <summary>
        /// Runs its checks in order: is there an instance, does it have a host face, is the face on
        /// the requested element and link, and is the instance close enough to that face. The two
        /// missing-input cases return early with only Note set.
        /// </summary>
        public static ElementMatch BuildMatch(Document document, FamilyInstance instance, PlacementRequest request)
        {
            ElementMatch match = new ElementMatch();
            match.Target = (request != null) ? request.SourceId : ElementId.InvalidElementId;
            match.Name = (request != null) ? request.FamilyName : StringTable.EmptyText();

            if (instance == null)
            {
                match.Note = StringTable.GetString3036();
                return match;
            }

            Reference hostFace = null;
            try
            {
                hostFace = instance.HostFace;
            }
            catch
            {
            }

            if (hostFace == null)
            {
                match.Note = StringTable.GetString3037();
                match.HostDescription = PlacementAnalyzer.DescribeHost(document, instance);
                return match;
            }

            ElementId linkInstanceId;
            ElementId hostId;
            PlacementAnalyzer.SplitReference(hostFace, out linkInstanceId, out hostId);

            // The element behind the face is compared with request.LevelId, and the link instance
            // with request.HostId, both through their ToIdValue values.
            bool hostMatches = ElementSelection.ToIdValue(hostId) == ElementSelection.ToIdValue(request.LevelId);
            bool linkMatches = ElementSelection.ToIdValue(linkInstanceId) == ElementSelection.ToIdValue(request.HostId);
            match.IsAligned = hostMatches && linkMatches;

            if (!match.IsAligned)
            {
                match.HostDescription = PlacementAnalyzer.DescribeHost(document, instance);
                match.Note = StringTable.GetString3038() + (match.HostDescription ?? StringTable.GetString3039()) + StringTable.GetString3040() + request.SystemName + StringTable.StringAt434();
            }

            double distance;
            bool measuredOnFace;
            // Distance is measured even when alignment failed, so Distance and IsMeasured are
            // filled for misaligned instances too.
            match.IsOnFace = PlacementAnalyzer.MeasureFaceDistance(document, instance, hostFace, linkInstanceId, request, out distance, out measuredOnFace);
            match.IsMeasured = measuredOnFace;
            match.Distance = distance * MillimetersPerFoot;

            // Only aligned instances get the distance note, so the misalignment note set above is
            // never overwritten here.
            if (match.IsAligned && !match.IsOnFace)
            {
                match.Note = StringTable.GetString3041() + match.Distance.ToString(StringTable.CachedString955()) + StringTable.GetString3042() + (measuredOnFace ? StringTable.EmptyText() : StringTable.GetString3043()) + StringTable.StringAt434();
            }

            // Matched instances carry no note, so that only failures show text.
            if (match.IsMatched)
            {
                match.Note = null;
            }

            return match;
        }

        /// <summary>
        /// Returns true when the instance's point lies within ToleranceFeet of the host face, and
        /// reports the distance in feet. It first projects onto the actual face geometry; if that
        /// is impossible it falls back to the plane defined by request.Location and request.Normal.
        /// Any exception inside a stage simply moves on to the next stage.
        /// </summary>
        private static bool MeasureFaceDistance(Document document, FamilyInstance instance, Reference hostFace, ElementId linkInstanceId, PlacementRequest request, out double distance, out bool measuredOnFace)
        {
            distance = double.MaxValue;
            measuredOnFace = false;

            XYZ location = null;
            try
            {
                LocationPoint locationPoint = (((Element)instance).Location as LocationPoint);
                if (locationPoint != null)
                {
                    location = locationPoint.Point;
                }
            }
            catch
            {
            }

            // Instances without a point location return false, with distance left at
            // double.MaxValue.
            if (location == null)
            {
                return false;
            }

            try
            {
                Element hostElement = null;
                Reference faceReference = hostFace;
                Transform transform = Transform.Identity;

                // A linked face is resolved inside the link document: the element comes from
                // LinkedElementId, the reference is rebuilt with CreateReferenceInLink, and the
                // link's total transform is kept. If the link document is not loaded, hostElement
                // stays null and the plane fallback is used.
                if (linkInstanceId != ElementId.InvalidElementId)
                {
                    RevitLinkInstance linkInstance = (document.GetElement(linkInstanceId) as RevitLinkInstance);
                    Document linkDocument = (linkInstance != null) ? linkInstance.GetLinkDocument() : null;
                    if (linkDocument != null)
                    {
                        hostElement = linkDocument.GetElement(hostFace.LinkedElementId);
                        faceReference = hostFace.CreateReferenceInLink();
                        transform = ((Instance)linkInstance).GetTotalTransform();
                    }
                }
                else
                {
                    hostElement = document.GetElement(hostFace.ElementId);
                }

                if (hostElement != null)
                {
                    Face face = (hostElement.GetGeometryObjectFromReference(faceReference) as Face);
                    if (face != null)
                    {
                        // The inverse transform maps the model-space point into the link's
                        // coordinates, where the face lives; with the identity transform the point
                        // is unchanged.
                        XYZ localPoint = new XYZ(transform.Inverse.OfPoint(location).X, transform.Inverse.OfPoint(location).Y, transform.Inverse.OfPoint(location).Z);
                        IntersectionResult projection = face.Project(localPoint);
                        if (projection != null)
                        {
                            // Face.Project returns null when the point does not project onto the
                            // face, and control then falls through to the plane fallback.
                            distance = System.Math.Abs(projection.Distance);
                            measuredOnFace = true;
                            return distance <= ToleranceFeet;
                        }
                    }
                }
            }
            catch
            {
            }

            // Measures the perpendicular distance to the plane through request.Location. For
            // example, a location of (0,0,0.02), a request location of (0,0,0) and a normal of
            // (0,0,2) normalise to (0,0,1), giving 0.02 ft ≤ 0.0328. The result is true, with
            // measuredOnFace false.
            try
            {
                if (request.Location != null && request.Normal != null)
                {
                    XYZ normal = request.Normal.Normalize();
                    distance = System.Math.Abs((location - request.Location).DotProduct(normal));
                    return distance <= ToleranceFeet;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// A reference into a link has a valid LinkedElementId. In that case ElementId is the link
        /// instance and LinkedElementId is the element inside the link; otherwise ElementId is the
        /// host and the link id stays invalid. An exception leaves both ids invalid.
        /// </summary>
        private static void SplitReference(Reference reference, out ElementId linkInstanceId, out ElementId hostId)
        {
            linkInstanceId = ElementId.InvalidElementId;
            hostId = ElementId.InvalidElementId;

            try
            {
                ElementId linkedId = reference.LinkedElementId;
                if (linkedId != null && linkedId != ElementId.InvalidElementId)
                {
                    linkInstanceId = reference.ElementId;
                    hostId = linkedId;
                }
                else
                {
                    hostId = reference.ElementId;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Prefers the element behind the host face, looked up in the link document when that
        /// document is loaded. It falls back to instance.Host, and returns null when neither is
        /// found or any call throws.
        /// </summary>
        private static string DescribeHost(Document document, FamilyInstance instance)
        {
            try
            {
                Reference hostFace = null;
                try
                {
                    hostFace = instance.HostFace;
                }
                catch
                {
                }

                if (hostFace != null)
                {
                    ElementId linkInstanceId;
                    ElementId hostId;
                    PlacementAnalyzer.SplitReference(hostFace, out linkInstanceId, out hostId);

                    Document hostDocument = document;
                    if (linkInstanceId != ElementId.InvalidElementId)
                    {
                        RevitLinkInstance linkInstance = (document.GetElement(linkInstanceId) as RevitLinkInstance);
                        if (linkInstance != null && linkInstance.GetLinkDocument() != null)
                        {
                            hostDocument = linkInstance.GetLinkDocument();
                        }
                    }

                    Element faceHost = hostDocument.GetElement(hostId);
                    if (faceHost != null)
                    {
                        return PlacementAnalyzer.DescribeElement(hostDocument, faceHost);
                    }
                }

                Element host = instance.Host;
                if (host != null)
                {
                    return PlacementAnalyzer.DescribeElement(document, host);
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Builds "category, separator, type name", or just the type name when the category is
        /// empty. The element's own name stands in when it has no ElementType or a call throws.
        /// </summary>
        private static string DescribeElement(Document document, Element element)
        {
            try
            {
                string categoryName = (element.Category != null) ? element.Category.Name : StringTable.EmptyText();

                ElementType elementType = (document.GetElement(element.GetTypeId()) as ElementType);
                string typeName = (elementType != null) ? ((Element)elementType).Name : element.Name;

                return string.IsNullOrEmpty(categoryName) ? typeName : (categoryName + StringTable.CachedString983() + typeName);
            }
            catch
            {
                return element.Name;
            }
        }
    }
    public sealed class PendingRecord
    {
        public bool IsSelected { get; set; }

        public string Label { get; set; }

        public ElementId SourceId { get; set; }

        public int Level { get; set; }

        public bool IsEnabled { get; set; }

        public bool IsHidden { get; set; }

        public bool IsLocked { get; set; }
    }
    /// <summary>
    /// A new instance starts with SearchRadius 1500, Margin 50, UseHostFace true and IsVerbose
    /// false.
    /// </summary>
    public sealed class ReportSettings
    {
        public double SearchRadius = 1500.0;

        public double Margin = 50.0;

        public bool UseHostFace = true;

        public bool IsVerbose;
    }
}
