/*
 * Joins wall routes into connected paths by moving segment ends in place. First, each pair of
 * consecutive segments in a route is oriented, and any gap over a millimetre is closed by
 * extending both ends to where their lines or circles meet, if that point is within reach. Gaps
 * that cannot be closed are recorded as issues. Next, each route's free start and end are snapped
 * to a nearby endpoint or the nearest path point of another route. The count of unclosed corners
 * goes into the optional summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alignment;
using PELBEZA.Models;

namespace CadWallImport
{
    public static class FilletPlanner
    {
        /// <summary>
        /// Returns the issue list: Release entries hold an unclosed interior gap (Offset is the gap
        /// length), and Prerelease entries hold a route end with nothing within reach. A null or
        /// empty route list returns an empty list without touching anything.
        /// </summary>
        public static List<LevelOffsetSpec> BuildFillets(IList<Route> routes, WallDefaults settings = null, CadPlanSummary summary = null)
        {
            var issues = new List<LevelOffsetSpec>();
            if (routes == null || routes.Count == 0)
                return issues;

            if (settings == null)
                settings = new WallDefaults();

            foreach (var route in routes)
            {
                // Limits how far a corner may lie from either gap end, for example width 0.5 ×
                // DefaultCount 2 = 1.0, capped by DefaultHeight 0.8 to 0.8.
                double maxReach = Math.Min(route.Width * settings.DefaultCount, settings.DefaultHeight);
                for (int i = 0; i < route.Segments.Count - 1; i++)
                {
                    var current = route.Segments[i];
                    var next = route.Segments[i + 1];

                    // Orientation must come first, so that the gap is measured from current.End to
                    // the nearer end of next.
                    OrientNext(current, next);

                    double gap = Geometry2D.Distance(current.End, next.Start);
                    // Gaps up to a millimetre are treated as already joined and left unchanged.
                    if (gap <= Geometry2D.OneMillimeterInFeet)
                        continue;

                    // The corner must be within maxReach of both ends, so that segments nearly
                    // parallel, whose lines meet far away, are reported instead of stretched.
                    if (TryFindCorner(current, next, out var corner) && Geometry2D.Distance(current.End, corner) <= maxReach && Geometry2D.Distance(next.Start, corner) <= maxReach)
                    {
                        MoveEnd(current, false, corner);
                        MoveEnd(next, true, corner);
                        continue;
                    }

                    issues.Add(new LevelOffsetSpec
                    {
                        Mode = ReleaseChannel.Release,
                        Number = route.Id,
                        Offset = gap
                    });
                }
            }

            // Ends are connected only after all interior corners are set. Because MoveEnd changes
            // segments in place, routes handled later see the ends of earlier routes already
            // moved.
            foreach (var route in routes)
            {
                if (route.Segments.Count == 0)
                    continue;

                ConnectEnd(route, routes, atStart: true, settings, issues);
                ConnectEnd(route, routes, atStart: false, settings, issues);
            }

            // Only Release issues are counted, so route ends with no neighbour (Prerelease) do not
            // raise CornersOpen.
            if (summary != null)
            {
                int openCorners = 0;
                foreach (var issue in issues)
                    if (issue.Mode == ReleaseChannel.Release)
                        openCorners++;
                summary.CornersOpen = openCorners;
            }

            return issues;
        }

        /// <summary>
        /// Flips next when its End lies closer to current.End than its Start, so that next.Start
        /// becomes the end facing current.
        /// </summary>
        private static void OrientNext(Geometry2D.PathSegment current, Geometry2D.PathSegment next)
        {
            if (Geometry2D.Distance(current.End, next.End) < Geometry2D.Distance(current.End, next.Start))
                Reverse(next);
        }

        /// <summary>
        /// Swapping the ends of an arc alone would trace the other part of the circle, so the
        /// direction flag is flipped as well to keep the same arc.
        /// </summary>
        private static void Reverse(Geometry2D.PathSegment segment)
        {
            var start = segment.Start;
            segment.Start = segment.End;
            segment.End = start;
            if (segment.IsArc)
                segment.Clockwise = !segment.Clockwise;
        }

        /// <summary>
        /// Corner starts at the origin so the out value is assigned even when false is returned.
        /// </summary>
        internal static bool TryFindCorner(Geometry2D.PathSegment first, Geometry2D.PathSegment second, out Geometry2D.Point2D corner)
        {
            corner = new Geometry2D.Point2D(0, 0);

            // The midpoint of the gap is passed as the hint, so that when a circle gives two hits,
            // the one nearest the gap is chosen.
            var hint = new Geometry2D.Point2D((first.End.X + second.Start.X) * 0.5, (first.End.Y + second.Start.Y) * 0.5);

            // Two straight segments are intersected through their endpoints. Any pairing with an
            // arc uses the arc's full circle, and false is returned when the intersection count is
            // zero.
            if (!first.IsArc && !second.IsArc)
                return Geometry2D.IntersectLines(first.Start, first.End, second.Start, second.End, out corner);

            Geometry2D.Point2D nearest;
            Geometry2D.Point2D other;
            if (first.IsArc && second.IsArc)
            {
                if (Geometry2D.IntersectCircles(first.Center, first.Radius, second.Center, second.Radius, hint, out nearest, out other) > 0)
                    return AcceptPoint(nearest, out corner);
            }
            else if (first.IsArc)
            {
                if (Geometry2D.IntersectLineCircle(second.Start, second.End, first.Center, first.Radius, hint, out nearest, out other) > 0)
                    return AcceptPoint(nearest, out corner);
            }
            else
            {
                if (Geometry2D.IntersectLineCircle(first.Start, first.End, second.Center, second.Radius, hint, out nearest, out other) > 0)
                    return AcceptPoint(nearest, out corner);
            }

            return false;
        }

        /// <summary>
        /// Helper that assigns the out point and returns true, so each branch can return in one
        /// statement.
        /// </summary>
        private static bool AcceptPoint(Geometry2D.Point2D point, out Geometry2D.Point2D result)
        {
            result = point;
            return true;
        }

        /// <summary>
        /// For an arc, the target is first projected radially onto the circle so the endpoint stays
        /// on the arc. For example, center (0,0), radius 2 and point (3,4) give length 5 and the
        /// point (1.2,1.6). A near-zero radius, or a point at the center, skips the projection.
        /// </summary>
        private static void MoveEnd(Geometry2D.PathSegment segment, bool atStart, Geometry2D.Point2D point)
        {
            if (segment.IsArc && segment.Radius > 1e-9)
            {
                var offset = point - segment.Center;
                double length = offset.Length;
                if (length > 1e-12)
                    point = segment.Center + offset * (segment.Radius / length);
            }

            if (atStart)
                segment.Start = point;
            else
                segment.End = point;
        }

        /// <summary>
        /// Searches every other route's segments for the best endpoint within reach and,
        /// separately, the closest path point within reach. An endpoint match wins over a path
        /// match even when the path is closer.
        /// </summary>
        private static void ConnectEnd(Route route, IList<Route> routes, bool atStart, WallDefaults settings, List<LevelOffsetSpec> issues)
        {
            var segment = atStart ? route.Segments[0] : route.Segments[route.Segments.Count - 1];
            var point = atStart ? segment.Start : segment.End;

            Route endRoute = null, pathRoute = null;
            Geometry2D.PathSegment endSegment = null, pathSegment = null;
            bool endIsStart = false;

            double bestEndDistance = double.MaxValue;
            double bestPathDistance = double.MaxValue;

            foreach (var other in routes)
            {
                if (ReferenceEquals(other, route))
                    continue;

                // Reach is DefaultTopLimit when either route uses angle tolerance. Otherwise the
                // mean width is clamped: widths 0.2 and 0.4 give 0.3, which is capped at
                // DefaultSpacing and raised to at least DefaultBaseOffset.
                double reach = (route.UseAngleTolerance || other.UseAngleTolerance) ? settings.DefaultTopLimit : Math.Max(settings.DefaultBaseOffset, Math.Min(settings.DefaultSpacing, (route.Width + other.Width) * 0.5));

                foreach (var candidate in other.Segments)
                {
                    double startDistance = Geometry2D.Distance(point, candidate.Start);
                    // Comparisons use strict less-than, so on equal distances the first candidate
                    // found is kept.
                    if (startDistance <= reach && startDistance < bestEndDistance) { bestEndDistance = startDistance; endRoute = other; endSegment = candidate; endIsStart = true; }

                    double endDistance = Geometry2D.Distance(point, candidate.End);
                    if (endDistance <= reach && endDistance < bestEndDistance) { bestEndDistance = endDistance; endRoute = other; endSegment = candidate; endIsStart = false; }

                    Geometry2D.ClosestPointOnPath(point, candidate, out double pathDistance, out _);
                    if (pathDistance <= reach && pathDistance < bestPathDistance) { bestPathDistance = pathDistance; pathRoute = other; pathSegment = candidate; }
                }
            }

            bool useEnd = endSegment != null;
            var targetRoute = useEnd ? endRoute : pathRoute;
            var targetSegment = useEnd ? endSegment : pathSegment;
            // endIsStart only matters when an endpoint match exists.
            bool targetAtStart = endIsStart;
            double distance = useEnd ? bestEndDistance : bestPathDistance;

            // No endpoint and no path within reach: the end stays free and is recorded with a zero
            // offset.
            if (targetSegment == null)
            {
                issues.Add(new LevelOffsetSpec
                {
                    Mode = ReleaseChannel.Prerelease,
                    Number = route.Id,
                    Offset = 0
                });
                return;
            }

            if (distance <= Geometry2D.OneMillimeterInFeet)
                return;

            // With an endpoint match, both ends try to meet at the true intersection, as long as
            // it stays within the same reach rule measured from this end.
            if (useEnd && TryFindJoin(segment, targetSegment, point, out var joint))
            {
                double joinReach = (route.UseAngleTolerance || targetRoute.UseAngleTolerance) ? settings.DefaultTopLimit : Math.Max(settings.DefaultBaseOffset, Math.Min(settings.DefaultSpacing, (route.Width + targetRoute.Width) * 0.5));
                if (Geometry2D.Distance(point, joint) <= joinReach)
                {
                    MoveEnd(segment, atStart, joint);
                    MoveEnd(targetSegment, targetAtStart, joint);
                    return;
                }
            }

            // Fallback for path matches and failed joins: only this route's end moves, onto the
            // closest point of the target segment.
            var projected = Geometry2D.ClosestPointOnPath(point, targetSegment, out _, out _);
            MoveEnd(segment, atStart, projected);
        }

        /// <summary>
        /// Same intersection rules as TryFindCorner, but the hint is the route end itself rather
        /// than a gap midpoint.
        /// </summary>
        private static bool TryFindJoin(Geometry2D.PathSegment first, Geometry2D.PathSegment second, Geometry2D.Point2D hint, out Geometry2D.Point2D joint)
        {
            joint = new Geometry2D.Point2D(0, 0);

            if (!first.IsArc && !second.IsArc)
                return Geometry2D.IntersectLines(first.Start, first.End, second.Start, second.End, out joint);

            Geometry2D.Point2D nearest;
            Geometry2D.Point2D other;
            if (first.IsArc && second.IsArc)
            {
                if (Geometry2D.IntersectCircles(first.Center, first.Radius, second.Center, second.Radius, hint, out nearest, out other) > 0)
                    return AcceptPoint(nearest, out joint);
            }
            else if (first.IsArc)
            {
                if (Geometry2D.IntersectLineCircle(second.Start, second.End, first.Center, first.Radius, hint, out nearest, out other) > 0)
                    return AcceptPoint(nearest, out joint);
            }
            else
            {
                if (Geometry2D.IntersectLineCircle(first.Start, first.End, second.Center, second.Radius, hint, out nearest, out other) > 0)
                    return AcceptPoint(nearest, out joint);
            }

            return false;
        }
    }
}
