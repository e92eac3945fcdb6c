/*
 * Aligns an imported plan with a reference plan, then attaches plan labels to wall routes and plan
 * heights to Revit levels. Match guesses scale from weighted spread, rotation from a correlation
 * of direction histograms and translation from centroids. It then repeatedly pairs nearby
 * endpoints with a shrinking radius and refits the transform. MatchPoints instead builds a
 * transform from two picked point pairs, Refine recounts pairs for an existing result, and IsSet
 * is true on a returned LengthValue only when every check passed. LabelMatcher gives each complete
 * label the closest route within a width-based radius and flags near ties. LevelFactory first
 * builds a LevelSet that links heights to existing levels or names new ones, and
 * CreateMissingLevels then creates the unlinked ones in the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alignment;
using App.Resources;
using Autodesk.Revit.DB;
using PELBEZA.Models;

namespace CadWallImport
{
    /// <summary>
    /// Estimates the similarity transform that maps one set of plan segments onto another.
    /// </summary>
    public static class PlanMatcher
    {
        /// <summary>
        /// The fewest segments Match accepts on each side, and the floor on the number of matched
        /// pairs.
        /// </summary>
        public const int MinSampleCount = 8;

        /// <summary>
        /// The share of source endpoints that Match needs to pair.
        /// </summary>
        public const double MinOverlapRatio = 0.6;

        /// <summary>
        /// Number of pair-and-refit rounds in Match; the radius halves after the first round, so
        /// four rounds end at one eighth of the start radius unless the floor is reached first.
        /// </summary>
        private const int RefinementPasses = 4;

        /// <summary>
        /// Relative length tolerance in CollectPairs: the two segment lengths may differ by at most
        /// 2% of the longer one.
        /// </summary>
        private const double LengthTolerance = 0.02;

        /// <summary>
        /// Returns a LengthValue whose Units holds the source-to-target transform, WholeUnits the
        /// matched endpoint pairs, FractionUnits the source endpoints available, and WidthFeet and
        /// HeightFeet the RMS and largest residual; Label explains any failure. A preferredRotation
        /// of NaN turns off the tie-break toward that angle.
        /// </summary>
        public static LengthValue Match(IList<Geometry2D.PathSegment> source, IList<Geometry2D.PathSegment> target, double preferredRotation)
        {
            LengthValue result = new LengthValue();
            int sourceCount = ((source == null) ? 0 : source.Count);
            int targetCount = ((target == null) ? 0 : target.Count);
            // Null lists count as empty, so a null input ends here with only Label set.
            if (sourceCount < MinSampleCount || targetCount < MinSampleCount)
            {
                result.Label = StringTable.StringAt645() + Environment.NewLine + Environment.NewLine + StringTable.StringAt646() + sourceCount + StringTable.StringAt647() + targetCount + StringTable.StringAt648() + MinSampleCount + StringTable.StringAt649() + Environment.NewLine + Environment.NewLine + StringTable.StringAt650();
                return result;
            }
            double sourceSpread = Geometry2D.WeightedSpread(source);
            double targetSpread = Geometry2D.WeightedSpread(target);
            // A near-zero spread would make the scale ratio below divide by almost nothing.
            if (sourceSpread < 1E-09 || targetSpread < 1E-09)
            {
                result.Label = StringTable.StringAt651();
                return result;
            }
            // A source spread of 2 ft against a target spread of 6 ft gives a scale of 3.
            double scale = targetSpread / sourceSpread;
            double rotation = EstimateRotation(source, target, preferredRotation);
            Geometry2D.Point2D sourceCentroid = Geometry2D.Centroid(source);
            Geometry2D.Point2D targetCentroid = Geometry2D.Centroid(target);
            // The transform starts with no offset so that applying it to the source centroid shows
            // where that centroid lands; the offset is then set to move it onto the target
            // centroid.
            Geometry2D.SimilarityTransform transform = Geometry2D.SimilarityTransform.Create(scale, rotation, 0.0, 0.0);
            Geometry2D.Point2D movedCentroid = transform.Apply(sourceCentroid);
            transform.OffsetX = targetCentroid.X - movedCentroid.X;
            transform.OffsetY = targetCentroid.Y - movedCentroid.Y;
            List<Geometry2D.Point2D> sourcePoints = new List<Geometry2D.Point2D>();
            List<Geometry2D.Point2D> targetPoints = new List<Geometry2D.Point2D>();
            bool mirrored = false;
            double diagonal = Geometry2D.BoundsDiagonal(target);
            // Start radius is 3% of the target bounds diagonal, never below MinSearchRadius; a 100
            // ft diagonal gives passes at 3, 1.5, 0.75 and 0.375 ft.
            double initialRadius = Math.Max(MinSearchRadius, diagonal * 0.03);
            for (int pass = 0; pass < RefinementPasses; pass++)
            {
                double radius = ((pass == 0) ? initialRadius : Math.Max(MinSearchRadius, initialRadius / (double)(1 << pass)));
                sourcePoints.Clear();
                targetPoints.Clear();
                CollectPairs(source, target, transform, radius, sourcePoints, targetPoints);
                bool fittedMirrored;
                Geometry2D.SimilarityTransform fitted;
                // A fit needs at least two pairs. If it can't be made, the loop stops with the
                // previous pass's transform, while sourcePoints and targetPoints still hold the
                // pairs collected in this last pass.
                if (sourcePoints.Count < 2 || !Geometry2D.BestFitTransform(sourcePoints, targetPoints, out fitted, out fittedMirrored))
                {
                    break;
                }
                mirrored = fittedMirrored;
                transform = fitted;
            }
            // Transform and counts are stored before any check, so failure results still carry
            // them for the messages below.
            result.Units = transform;
            result.IsPrimary = mirrored;
            result.WholeUnits = sourcePoints.Count;
            result.FractionUnits = ExpectedPairCount(source);
            // A reflected fit is rejected before pair counts or residuals are examined.
            if (mirrored)
            {
                result.Label = StringTable.StringAt652() + Environment.NewLine + Environment.NewLine + StringTable.StringAt653() + Environment.NewLine + Environment.NewLine + StringTable.StringAt654();
                return result;
            }
            if (result.WholeUnits < 2)
            {
                result.Label = BuildTooFewPairsMessage(result);
                return result;
            }
            // WidthFeet receives the RMS residual and HeightFeet the largest residual, both in
            // feet.
            ComputeResiduals(sourcePoints, targetPoints, transform, out result.WidthFeet, out result.HeightFeet);
            // 60% of source endpoints, but at least MinSampleCount: 20 segments give 40 endpoints
            // and need 24 pairs; 5 segments give 10 endpoints, 6 pairs, raised to 8.
            double requiredPairs = Math.Max(MinSampleCount, result.FractionUnits * MinOverlapRatio);
            if (result.WholeUnits < requiredPairs)
            {
                result.Label = BuildTooFewPairsMessage(result);
                return result;
            }
            // Only the RMS value is tested against MaxResidual; the largest residual is shown in
            // the message but not limited.
            if (result.WidthFeet > MaxResidual)
            {
                result.Label = StringTable.StringAt655() + Environment.NewLine + Environment.NewLine + StringTable.StringAt656() + result.WidthMillimeters.ToString(StringTable.StringAt643()) + StringTable.StringAt657() + result.HeightMillimeters.ToString(StringTable.StringAt643()) + StringTable.StringAt658() + (MaxResidual * 304.8).ToString(StringTable.StringAt659()) + StringTable.StringAt660() + result.WholeUnits + StringTable.StringAt661() + result.FractionUnits + StringTable.StringAt662() + Environment.NewLine + Environment.NewLine + StringTable.StringAt663() + Environment.NewLine + Environment.NewLine + StringTable.StringAt654();
                return result;
            }
            // IsSet is set only here, after every check has passed.
            result.IsSet = true;
            return result;
        }

        /// <summary>
        /// Shared message for too few pairs, showing matched against expected endpoints; used both
        /// for fewer than two pairs and for missing the overlap ratio.
        /// </summary>
        private static string BuildTooFewPairsMessage(LengthValue match)
        {
            return StringTable.StringAt664() + Environment.NewLine + Environment.NewLine + StringTable.StringAt665() + match.WholeUnits + StringTable.StringAt661() + match.FractionUnits + StringTable.StringAt666() + Environment.NewLine + Environment.NewLine + StringTable.StringAt667() + Environment.NewLine + Environment.NewLine + StringTable.StringAt654();
        }

        /// <summary>
        /// Builds a transform from two picked point correspondences. A positive planSize requires
        /// the source points to be at least 1% of it apart, e.g. 2 ft for a 200 ft plan; zero or
        /// negative planSize only rejects coincident points.
        /// </summary>
        public static LengthValue MatchPoints(Geometry2D.Point2D sourceFirst, Geometry2D.Point2D targetFirst, Geometry2D.Point2D sourceSecond, Geometry2D.Point2D targetSecond, double planSize)
        {
            // IsSecondary marks a result made from picked points rather than by Match.
            LengthValue result = new LengthValue
            {
                IsSecondary = true
            };
            double separation = Geometry2D.Distance(sourceFirst, sourceSecond);
            double minSeparation = ((planSize > 0.0) ? (planSize * 0.01) : 0.0);
            if (separation < 1E-09 || separation < minSeparation)
            {
                result.Label = StringTable.StringAt668() + Environment.NewLine + Environment.NewLine + StringTable.StringAt669();
                return result;
            }
            if (!Geometry2D.SimilarityFromPointPair(sourceFirst, targetFirst, sourceSecond, targetSecond, out var transform))
            {
                result.Label = StringTable.StringAt670();
                return result;
            }
            result.Units = transform;
            // Two of two pairs are reported; residuals keep their default values.
            result.WholeUnits = 2;
            result.FractionUnits = 2;
            result.IsSet = true;
            return result;
        }

        /// <summary>
        /// Recounts the endpoint pairs and residuals of an existing match.
        /// </summary>
        public static void Refine(LengthValue match, IList<Geometry2D.PathSegment> source, IList<Geometry2D.PathSegment> target)
        {
            // Missing input leaves the match unchanged.
            if (match == null || source == null || target == null)
            {
                return;
            }
            List<Geometry2D.Point2D> sourcePoints = new List<Geometry2D.Point2D>();
            List<Geometry2D.Point2D> targetPoints = new List<Geometry2D.Point2D>();
            // Uses the fixed MinSearchRadius and the existing transform; nothing is refitted, so
            // Units is not changed here.
            CollectPairs(source, target, match.Units, MinSearchRadius, sourcePoints, targetPoints);
            match.WholeUnits = sourcePoints.Count;
            match.FractionUnits = ExpectedPairCount(source);
            // With no pairs, WidthFeet and HeightFeet keep their previous values.
            if (sourcePoints.Count > 0)
            {
                ComputeResiduals(sourcePoints, targetPoints, match.Units, out match.WidthFeet, out match.HeightFeet);
            }
        }

        /// <summary>
        /// Tries each of 360 circular shifts of the target histogram and scores its dot product
        /// with the source histogram. Results lie in [0, π) in half-degree steps, since 360 bins of
        /// half a degree span a half turn.
        /// </summary>
        private static double EstimateRotation(IList<Geometry2D.PathSegment> source, IList<Geometry2D.PathSegment> target, double preferredRotation)
        {
            double binWidth = Math.PI / 180.0 / 2.0;
            double[] sourceHistogram = BuildDirectionHistogram(source, 360, binWidth);
            double[] targetHistogram = BuildDirectionHistogram(target, 360, binWidth);
            double bestAngle = 0.0;
            double bestScore = double.MinValue;
            double secondScore = double.MinValue;
            double secondAngle = 0.0;
            for (int shift = 0; shift < 360; shift++)
            {
                double score = 0.0;
                for (int bin = 0; bin < 360; bin++)
                {
                    // Target bins are read shifted and wrapped, so a shift of 10 compares source
                    // bin 355 with target bin 5.
                    score += sourceHistogram[bin] * targetHistogram[(bin + shift) % 360];
                }
                if (score > bestScore)
                {
                    // A new best pushes the old best to second place, so the runner-up is the
                    // second-highest score across all shifts.
                    secondScore = bestScore;
                    secondAngle = bestAngle;
                    bestScore = score;
                    bestAngle = (double)shift * binWidth;
                }
                else if (score > secondScore)
                {
                    secondScore = score;
                    secondAngle = (double)shift * binWidth;
                }
            }
            // The preference applies only when the runner-up scores above 95% of the best: best
            // 100 and second 96 lets the angle nearer preferredRotation win, judged by the wrapped
            // angle difference.
            if (!double.IsNaN(preferredRotation) && secondScore > bestScore * 0.95)
            {
                double bestDeviation = Math.Abs(Geometry2D.WrapToSignedPi(bestAngle - preferredRotation));
                if (Math.Abs(Geometry2D.WrapToSignedPi(secondAngle - preferredRotation)) < bestDeviation)
                {
                    return secondAngle;
                }
            }
            return bestAngle;
        }

        /// <summary>
        /// Builds a histogram of straight-segment directions weighted by length; arcs and near-zero
        /// segments are skipped. Each segment adds its full length to its bin and half to each
        /// neighbour, wrapping at the ends, which softens angles near a bin edge.
        /// </summary>
        private static double[] BuildDirectionHistogram(IList<Geometry2D.PathSegment> segments, int binCount, double binWidth)
        {
            double[] histogram = new double[binCount];
            foreach (Geometry2D.PathSegment segment in segments)
            {
                if (!segment.IsArc)
                {
                    double length = segment.Length;
                    if (!(length < 1E-09))
                    {
                        // The normalized angle divided by bin width gives the index; the clamps
                        // below keep any index at or past either end inside the array.
                        int bin = (int)(Geometry2D.NormalizeToPi(Geometry2D.Angle(segment.End - segment.Start)) / binWidth);
                        if (bin < 0)
                        {
                            bin = 0;
                        }
                        if (bin >= binCount)
                        {
                            bin = binCount - 1;
                        }
                        histogram[bin] += length;
                        // A 4 ft segment in bin 0 adds 4 to bin 0, 2 to bin 1 and 2 to bin 359.
                        histogram[(bin + 1) % binCount] += length * 0.5;
                        histogram[(bin - 1 + binCount) % binCount] += length * 0.5;
                    }
                }
            }
            return histogram;
        }

        /// <summary>
        /// Two endpoints per segment; null gives zero.
        /// </summary>
        private static int ExpectedPairCount(IList<Geometry2D.PathSegment> segments)
        {
            if (segments != null)
            {
                return segments.Count * 2;
            }
            return 0;
        }

        /// <summary>
        /// Greedily pairs each source endpoint, after transform, with the nearest unused target
        /// endpoint within radius, considering only target segments of similar length and, when
        /// both are straight, similar direction. Source points are stored untransformed and target
        /// points as found, so the lists feed a source-to-target fit directly. Pairing follows
        /// source order, so an earlier endpoint can claim a target that a later one would have
        /// matched more closely.
        /// </summary>
        private static void CollectPairs(IList<Geometry2D.PathSegment> source, IList<Geometry2D.PathSegment> target, Geometry2D.SimilarityTransform transform, double radius, List<Geometry2D.Point2D> sourcePoints, List<Geometry2D.Point2D> targetPoints)
        {
            // Keys are target segment index times two plus end, so each target endpoint is used at
            // most once per call; index 3, end 1 gives key 7.
            HashSet<long> usedEnds = new HashSet<long>();
            foreach (Geometry2D.PathSegment sourceSegment in source)
            {
                // Source length is scaled so it can be compared with target lengths in target
                // units.
                double scaledLength = sourceSegment.Length * transform.Scale;
                if (!(scaledLength < 1E-09))
                {
                    // Only the rotation part of the transform is applied, since translation does
                    // not change direction.
                    double sourceAngle = Geometry2D.Angle(transform.ApplyRotation(sourceSegment.End - sourceSegment.Start));
                    for (int end = 0; end < 2; end++)
                    {
                        Geometry2D.Point2D sourcePoint = ((end == 0) ? sourceSegment.Start : sourceSegment.End);
                        Geometry2D.Point2D moved = transform.Apply(sourcePoint);
                        // Starting at radius makes it an exclusive limit: only strictly closer
                        // candidates are taken.
                        double bestDistance = radius;
                        Geometry2D.Point2D bestPoint = new Geometry2D.Point2D(0.0, 0.0);
                        long bestKey = -1L;
                        bool found = false;
                        for (int index = 0; index < target.Count; index++)
                        {
                            Geometry2D.PathSegment targetSegment = target[index];
                            double targetLength = targetSegment.Length;
                            // A scaled source length of 10 ft accepts targets from 9.8 to about
                            // 10.2 ft.
                            if (!(targetLength < 1E-09) && !(Math.Abs(targetLength - scaledLength) > Math.Max(scaledLength, targetLength) * LengthTolerance))
                            {
                                // Arcs skip the direction test, so an arc can pair with a straight
                                // segment of similar length.
                                if (!sourceSegment.IsArc && !targetSegment.IsArc)
                                {
                                    double targetAngle = Geometry2D.Angle(targetSegment.End - targetSegment.Start);
                                    if (Geometry2D.AngleBetween(sourceAngle, targetAngle) > MaxAngleDifference)
                                    {
                                        continue;
                                    }
                                }
                                for (int targetEnd = 0; targetEnd < 2; targetEnd++)
                                {
                                    long key = ((long)index << 1) | (uint)targetEnd;
                                    if (!usedEnds.Contains(key))
                                    {
                                        Geometry2D.Point2D candidate = ((targetEnd == 0) ? targetSegment.Start : targetSegment.End);
                                        double distance = Geometry2D.Distance(moved, candidate);
                                        if (distance < bestDistance)
                                        {
                                            bestDistance = distance;
                                            bestPoint = candidate;
                                            bestKey = key;
                                            found = true;
                                        }
                                    }
                                }
                            }
                        }
                        if (found)
                        {
                            usedEnds.Add(bestKey);
                            sourcePoints.Add(sourcePoint);
                            targetPoints.Add(bestPoint);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies transform to each source point and measures the distance to its paired target
        /// point, returning the root mean square and the largest distance in feet. Extra points in
        /// the longer list are ignored; with no pairs both results are zero.
        /// </summary>
        private static void ComputeResiduals(IList<Geometry2D.Point2D> sourcePoints, IList<Geometry2D.Point2D> targetPoints, Geometry2D.SimilarityTransform transform, out double rms, out double max)
        {
            rms = 0.0;
            max = 0.0;
            int count = Math.Min(sourcePoints.Count, targetPoints.Count);
            if (count == 0)
            {
                return;
            }
            double sumOfSquares = 0.0;
            for (int index = 0; index < count; index++)
            {
                double residual = Geometry2D.Distance(transform.Apply(sourcePoints[index]), targetPoints[index]);
                sumOfSquares += residual * residual;
                if (residual > max)
                {
                    max = residual;
                }
            }
            rms = Math.Sqrt(sumOfSquares / (double)count);
        }

        /// <summary>
        /// Limit on the RMS residual in Match: 25 mm, held in feet.
        /// </summary>
        public static readonly double MaxResidual = Geometry2D.MmToFeet(25.0);

        public static readonly double SearchLimit = Geometry2D.MmToFeet(100.0);

        /// <summary>
        /// Smallest endpoint search radius, 76 mm in feet; floors every pass in Match and is the
        /// only radius Refine uses.
        /// </summary>
        private static readonly double MinSearchRadius = Geometry2D.MmToFeet(76.0);

        /// <summary>
        /// Largest direction difference, as measured by AngleBetween, allowed between two straight
        /// segments that are paired.
        /// </summary>
        private static readonly double MaxAngleDifference = 0.034906585039886591;
    }

    /// <summary>
    /// A label attached to the nearest wall route.
    /// </summary>
    public sealed class LabelMatch
    {
        public override string ToString()
        {
            // Offset is held in feet and multiplied by 0.3048 for metres.
            return StringTable.StringAt671() + ((Wall == null) ? StringTable.StringAt672() : Wall.Id.ToString()) + StringTable.StringAt673() + (Offset * 0.3048).ToString(StringTable.StringAt674()) + StringTable.StringAt675() + ((Label == null) ? StringTable.cv() : Label.DisplayText);
        }

        /// <summary>
        /// MatchLabels also writes this label's arrow position.
        /// </summary>
        public CadLabel Label;

        /// <summary>
        /// GroupByWall keys matches by this route's Id.
        /// </summary>
        public Route Wall;

        /// <summary>
        /// Feet along the route from its start: earlier segment lengths plus the position on the
        /// nearest segment.
        /// </summary>
        public double Offset;

        public double Distance;

        /// <summary>
        /// True when another route lay within AmbiguityRatio of the best distance; such matches are
        /// still returned.
        /// </summary>
        public bool Ambiguous;
    }

    /// <summary>
    /// Settings for matching labels to walls.
    /// </summary>
    public sealed class MatchSettings
    {
        public override string ToString()
        {
            return StringTable.StringAt676() + ScaleFactor + StringTable.StringAt677() + (MinWidth * 304.8).ToString(StringTable.StringAt659()) + StringTable.StringAt544() + (MaxWidth * 304.8).ToString(StringTable.StringAt659()) + StringTable.StringAt678();
        }

        /// <summary>
        /// Search radius is route width times this factor, clamped between MinWidth and MaxWidth: a
        /// 0.5 ft route gets 1.25 ft, while 0.2 ft gives 0.5 ft, raised to the 250 mm minimum.
        /// </summary>
        public double ScaleFactor = 2.5;

        public double MinWidth = Geometry2D.MmToFeet(250.0);

        public double MaxWidth = Geometry2D.MmToFeet(1200.0);

        /// <summary>
        /// Best 0.4 ft and nearest other route 0.5 ft is ambiguous at 1.25, since 0.5 is at most
        /// 0.4 times 1.25.
        /// </summary>
        public double AmbiguityRatio = 1.25;
    }

    /// <summary>
    /// Attaches plan labels to the nearest wall routes.
    /// </summary>
    public static class LabelMatcher
    {
        /// <summary>
        /// Checks every label point against every route, keeping the closest route inside that
        /// route's own radius and the closest distance to any other route. The matched label gets
        /// an arrow at its point nearest the chosen wall. Labels with no wall in range produce no
        /// match.
        /// </summary>
        public static List<LabelMatch> MatchLabels(IList<CadLabel> labels, IList<Route> routes, MatchSettings settings, CadPlanSummary summary)
        {
            List<LabelMatch> matches = new List<LabelMatch>();
            // Returns before the summary is touched.
            if (labels == null || routes == null || routes.Count == 0)
            {
                return matches;
            }
            if (settings == null)
            {
                settings = new MatchSettings();
            }
            int noWall = 0;
            int ambiguous = 0;
            int incomplete = 0;
            foreach (CadLabel label in labels)
            {
                if (label == null)
                {
                    continue;
                }
                // Incomplete labels are counted; null labels are skipped uncounted.
                if (!label.HasTop || !label.HasBottom || label.Points.Count == 0)
                {
                    ++incomplete;
                    continue;
                }
                LabelMatch best = null;
                double bestDistance = double.MaxValue;
                double secondDistance = double.MaxValue;
                foreach (CadLabelPoint labelPoint in label.Points)
                {
                    Geometry2D.Point2D point = new Geometry2D.Point2D(labelPoint.X, labelPoint.Y);
                    foreach (Route route in routes)
                    {
                        // Each route uses its own width, so wider routes search farther.
                        double searchRadius = SearchRadius(route.Width, settings);
                        double offset;
                        double distance = DistanceToRoute(point, route, out offset);
                        if (distance > searchRadius)
                        {
                            continue;
                        }
                        if (distance < bestDistance)
                        {
                            // A previous best on a different route becomes the runner-up; a closer
                            // point on the same route is never counted as a competitor.
                            if (best != null && !object.ReferenceEquals(best.Wall, route))
                            {
                                secondDistance = bestDistance;
                            }
                            bestDistance = distance;
                            best = new LabelMatch
                            {
                                Label = label,
                                Wall = route,
                                Offset = offset,
                                Distance = distance
                            };
                        }
                        else if (distance < secondDistance && (best == null || !object.ReferenceEquals(best.Wall, route)))
                        {
                            secondDistance = distance;
                        }
                    }
                }
                if (best == null)
                {
                    ++noWall;
                    continue;
                }
                // Points is non-empty here, so the arrow lands on one of the label's own points.
                Geometry2D.Point2D arrow = NearestLabelPoint(best);
                best.Label.ArrowX = arrow.X;
                best.Label.ArrowY = arrow.Y;
                best.Label.HasArrow = true;
                // secondDistance stays at MaxValue when no other route came within range, so a
                // lone candidate is never ambiguous.
                if (secondDistance < double.MaxValue && secondDistance <= bestDistance * settings.AmbiguityRatio)
                {
                    best.Ambiguous = true;
                    ++ambiguous;
                }
                matches.Add(best);
            }
            if (summary != null)
            {
                // LabelsRead counts every entry, including null and incomplete labels.
                summary.LabelsRead = labels.Count;
                summary.LabelsNoWall = noWall;
                summary.LabelsAmbiguous = ambiguous;
                summary.LabelsIncomplete = incomplete;
            }
            return matches;
        }

        /// <summary>
        /// Groups matches by wall id, each group sorted by offset along the wall.
        /// </summary>
        public static Dictionary<int, List<LabelMatch>> GroupByWall(IList<LabelMatch> matches)
        {
            // Matches without a wall are dropped. List.Sort is not stable, so equal offsets may
            // come out in any order.
            Dictionary<int, List<LabelMatch>> groups = new Dictionary<int, List<LabelMatch>>();
            if (matches == null)
            {
                return groups;
            }
            foreach (LabelMatch match in matches)
            {
                if (match == null || match.Wall == null)
                {
                    continue;
                }
                int wallId = match.Wall.Id;
                if (!groups.TryGetValue(wallId, out var group))
                {
                    group = new List<LabelMatch>();
                    groups[wallId] = group;
                }
                group.Add(match);
            }
            foreach (KeyValuePair<int, List<LabelMatch>> entry in groups)
            {
                entry.Value.Sort((LabelMatch left, LabelMatch right) => left.Offset.CompareTo(right.Offset));
            }
            return groups;
        }

        /// <summary>
        /// MinWidth is applied before MaxWidth, so MaxWidth wins if the two bounds cross.
        /// </summary>
        private static double SearchRadius(double width, MatchSettings settings)
        {
            double radius = width * settings.ScaleFactor;
            if (radius < settings.MinWidth)
            {
                radius = settings.MinWidth;
            }
            if (radius > settings.MaxWidth)
            {
                radius = settings.MaxWidth;
            }
            return radius;
        }

        /// <summary>
        /// Walks the segments in order, with travelled summing earlier lengths so offset counts
        /// from the route start: segments of 10 and 5 ft with the closest point 2 ft into the
        /// second give 12. Ties keep the earlier segment; a route with no segments returns
        /// MaxValue, which no search radius accepts.
        /// </summary>
        private static double DistanceToRoute(Geometry2D.Point2D point, Route route, out double offset)
        {
            offset = 0.0;
            double bestDistance = double.MaxValue;
            double travelled = 0.0;
            foreach (Geometry2D.PathSegment segment in route.Segments)
            {
                Geometry2D.ClosestPointOnPath(point, segment, out var distance, out var along);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    offset = travelled + along;
                }
                travelled += segment.Length;
            }
            return bestDistance;
        }

        /// <summary>
        /// Ties keep the earlier label point.
        /// </summary>
        private static Geometry2D.Point2D NearestLabelPoint(LabelMatch match)
        {
            Geometry2D.Point2D nearest = new Geometry2D.Point2D(0.0, 0.0);
            double nearestDistance = double.MaxValue;
            foreach (CadLabelPoint labelPoint in match.Label.Points)
            {
                Geometry2D.Point2D point = new Geometry2D.Point2D(labelPoint.X, labelPoint.Y);
                double offset;
                double distance = DistanceToRoute(point, match.Wall, out offset);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = point;
                }
            }
            return nearest;
        }
    }

    /// <summary>
    /// A level height found in the plan, optionally linked to an existing model level.
    /// </summary>
    public sealed class PlanLevel
    {
        public double ElevationMeters()
        {
            // Elevation is in feet; 0.3048 gives metres.
            return Elevation * 0.3048;
        }

        public double OffsetMeters()
        {
            return Offset * 0.3048;
        }

        public bool IsUnlinked()
        {
            // CreateMissingLevels returns new ids in its dictionary and does not set LevelId, so
            // created levels still read as unlinked here.
            return LevelId == ElementId.InvalidElementId;
        }

        public override string ToString()
        {
            return Name + StringTable.StringAt673() + ElevationMeters().ToString(StringTable.StringAt679()) + StringTable.StringAt680() + (IsUnlinked() ? StringTable.StringAt682() : StringTable.StringAt681());
        }

        public string Name = StringTable.cv();

        public ElementId LevelId = ElementId.InvalidElementId;

        public double Elevation;

        /// <summary>
        /// Elevation minus the base elevation given to CreateLevelSet, in feet; used in generated
        /// names and messages.
        /// </summary>
        public double Offset;
    }

    /// <summary>
    /// The set of plan levels.
    /// </summary>
    public sealed class LevelSet
    {
        public int UnlinkedCount()
        {
            // Recounted by scanning Levels on every call.
            return Levels.Count((PlanLevel level) => level.IsUnlinked());
        }

        public int LinkedCount()
        {
            return Levels.Count - UnlinkedCount();
        }

        /// <summary>
        /// Returns the level nearest elevation within tolerance, or null; &lt;= lets a level
        /// exactly at tolerance qualify and makes the later of two equally close levels win.
        /// </summary>
        public PlanLevel FindNearest(double elevation, double tolerance)
        {
            PlanLevel nearest = null;
            double nearestDifference = tolerance;
            foreach (PlanLevel level in Levels)
            {
                double difference = Math.Abs(level.Elevation - elevation);
                if (difference <= nearestDifference)
                {
                    nearestDifference = difference;
                    nearest = level;
                }
            }
            return nearest;
        }

        public override string ToString()
        {
            return Levels.Count + StringTable.StringAt683() + UnlinkedCount() + StringTable.StringAt684() + LinkedCount() + StringTable.StringAt685();
        }

        public readonly List<PlanLevel> Levels = new List<PlanLevel>();
    }

    /// <summary>
    /// Builds plan levels from heights and creates the missing model levels.
    /// </summary>
    public static class LevelFactory
    {
        /// <summary>
        /// Turns raw elevations into a sorted LevelSet. Elevations close to one already kept are
        /// dropped, each remaining one links to the nearest existing Level by ProjectElevation
        /// within tolerance, and the rest get new unique names; no element is created here.
        /// </summary>
        public static LevelSet CreateLevelSet(Autodesk.Revit.DB.Document document, IEnumerable<double> elevations, string namePrefix, double tolerance, double baseElevation)
        {
            LevelSet result = new LevelSet();
            if (document == null || elevations == null)
            {
                return result;
            }
            // Zero or negative tolerance falls back to DefaultTolerance.
            if (tolerance <= 0.0)
            {
                tolerance = DefaultTolerance;
            }
            List<Level> existingLevels = new List<Level>();
            try
            {
                // If the model can't be read, the list stays empty and every elevation ends up
                // unlinked.
                existingLevels = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().ToList();
            }
            catch
            {
            }
            HashSet<string> usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Level level in existingLevels)
            {
                try
                {
                    usedNames.Add(level.Name);
                }
                catch
                {
                }
            }
            List<double> distinctElevations = new List<double>();
            // Compares only against kept values, in input order: with 10 mm tolerance, 0, 8 and 16
            // mm keep 0 and 16, since 16 is more than 10 from 0.
            foreach (double elevation in elevations)
            {
                bool duplicate = false;
                foreach (double known in distinctElevations)
                {
                    if (Math.Abs(known - elevation) <= tolerance)
                    {
                        duplicate = true;
                        break;
                    }
                }
                if (!duplicate)
                {
                    distinctElevations.Add(elevation);
                }
            }
            distinctElevations.Sort();
            foreach (double elevation in distinctElevations)
            {
                PlanLevel planLevel = new PlanLevel
                {
                    Elevation = elevation,
                    Offset = elevation - baseElevation
                };
                Level nearest = null;
                double nearestDifference = tolerance;
                foreach (Level level in existingLevels)
                {
                    double levelElevation;
                    try
                    {
                        levelElevation = level.ProjectElevation;
                    }
                    catch
                    {
                        // A level whose elevation can't be read is skipped.
                        continue;
                    }
                    double difference = Math.Abs(levelElevation - elevation);
                    if (difference <= nearestDifference)
                    {
                        nearestDifference = difference;
                        nearest = level;
                    }
                }
                if (nearest != null)
                {
                    planLevel.LevelId = nearest.Id;
                    try
                    {
                        planLevel.Name = nearest.Name;
                    }
                    catch
                    {
                        planLevel.Name = StringTable.StringAt686();
                    }
                }
                else
                {
                    planLevel.Name = CreateLevelName(namePrefix, planLevel.Offset, usedNames);
                    // Reserved at once so later generated names in the same call are checked
                    // against it.
                    usedNames.Add(planLevel.Name);
                }
                result.Levels.Add(planLevel);
            }
            return result;
        }

        /// <summary>
        /// Returns a map from each handled plan level to a level id. Linked levels pass through
        /// even when not selected; unlinked ones are created only when selected is null or contains
        /// them. Level.Create modifies the document, so a Revit transaction must be open; each
        /// failure adds a message and skips that level, and created counts only new levels.
        /// </summary>
        public static Dictionary<PlanLevel, ElementId> CreateMissingLevels(Autodesk.Revit.DB.Document document, LevelSet levelSet, List<string> messages, ISet<PlanLevel> selected, out int created)
        {
            Dictionary<PlanLevel, ElementId> result = new Dictionary<PlanLevel, ElementId>();
            created = 0;
            if (document == null || levelSet == null)
            {
                return result;
            }
            foreach (PlanLevel planLevel in levelSet.Levels)
            {
                if (!planLevel.IsUnlinked())
                {
                    result[planLevel] = planLevel.LevelId;
                    continue;
                }
                if (selected != null && !selected.Contains(planLevel))
                {
                    continue;
                }
                Level level = null;
                try
                {
                    level = Level.Create(document, planLevel.Elevation);
                }
                catch (Exception ex)
                {
                    if (messages != null)
                    {
                        messages.Add(StringTable.StringAt687() + planLevel.OffsetMeters().ToString(StringTable.StringAt679()) + StringTable.StringAt688() + ErrorMessages.SummarizeException(ex));
                    }
                    continue;
                }
                if (level == null)
                {
                    if (messages != null)
                    {
                        messages.Add(StringTable.StringAt689() + planLevel.OffsetMeters().ToString(StringTable.StringAt679()) + StringTable.StringAt690());
                    }
                    continue;
                }
                try
                {
                    // Reads back the new level's ProjectElevation and, when it misses the plan
                    // elevation by more than 0.5 mm, shifts Elevation by the difference; errors
                    // here are ignored and the level is kept.
                    double actualElevation = level.ProjectElevation;
                    double correction = planLevel.Elevation - actualElevation;
                    if (Math.Abs(correction) > Geometry2D.MmToFeet(0.5))
                    {
                        level.Elevation += correction;
                    }
                }
                catch
                {
                }
                try
                {
                    // If renaming fails, the level still counts as created and a message is added.
                    level.Name = planLevel.Name;
                }
                catch
                {
                    if (messages != null)
                    {
                        messages.Add(StringTable.StringAt691() + planLevel.OffsetMeters().ToString(StringTable.StringAt679()) + StringTable.StringAt692() + planLevel.Name + StringTable.StringAt693());
                    }
                }
                result[planLevel] = level.Id;
                created++;
            }
            return result;
        }

        /// <summary>
        /// Joins prefix and offset in metres, inserting a separate string only for zero or positive
        /// offsets, since negative numbers carry their own minus sign. A taken name tries numbered
        /// variants 2 to 499, then a four-character fragment of a new Guid.
        /// </summary>
        private static string CreateLevelName(string prefix, double offset, HashSet<string> usedNames)
        {
            if (prefix == null)
            {
                prefix = StringTable.cv();
            }
            double offsetMeters = offset * 0.3048;
            string name = prefix + ((offsetMeters >= 0.0) ? StringTable.StringAt694() : StringTable.cv()) + offsetMeters.ToString(StringTable.StringAt695());
            if (!usedNames.Contains(name))
            {
                return name;
            }
            for (int suffix = 2; suffix < 500; suffix++)
            {
                string candidate = name + StringTable.StringAt696() + suffix + StringTable.StringAt697();
                if (!usedNames.Contains(candidate))
                {
                    return candidate;
                }
            }
            return name + StringTable.StringAt698() + Guid.NewGuid().ToString(StringTable.StringAt699()).Substring(0, 4);
        }

        /// <summary>
        /// 10 mm in feet, used for zero or negative tolerances.
        /// </summary>
        public static readonly double DefaultTolerance = Geometry2D.MmToFeet(10.0);
    }
}
