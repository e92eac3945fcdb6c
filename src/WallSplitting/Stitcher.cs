/*
 * Pairs up the loose ends of strands that should meet and moves their side points to a shared
 * point, changing the strands in place. Stitch builds an Endpoint for each start or end flagged as
 * linkable on a non-null strand of nonzero length. It joins every pair of endpoints that AreLinked
 * accepts into groups through a union-find. In each group holding exactly two Order values, it
 * greedily matches endpoints across the two Orders. TryJoin decides each match, and SetSide writes
 * the shared point, while the returned StitchResult collects the joins and counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alignment;
using App.Resources;

namespace WallSplitting
{
    public static class Stitcher
    {
        /// <summary>
        /// Endpoints at most this far apart link whatever their Order or neighbor lists; past
        /// MaxDistance they never link.
        /// </summary>
        public static readonly double MinDistance = Geometry2D.MmToFeet(5);
        public static readonly double MaxDistance = Geometry2D.MmToFeet(300);
        /// <summary>
        /// Largest Radius difference allowed when nearly parallel ends are joined at their
        /// midpoint.
        /// </summary>
        public static readonly double MaxOffsetDifference = Geometry2D.MmToFeet(1);

        /// <summary>
        /// An angle in radians; TryJoin compares its sine with the cross product of two unit
        /// directions.
        /// </summary>
        public const double AngleTolerance = 0.03490658503988659;

        /// <summary>
        /// CanMoveSideTo refuses to leave a moved side closer than this to the strand's other side.
        /// </summary>
        public static readonly double MinDirectionLength = Geometry2D.MmToFeet(20);
        /// <summary>
        /// Compared with the plain difference of two Heading values, with no wrap-around.
        /// </summary>
        public static readonly double MaxHeadingDifference = 0.5;

        /// <summary>
        /// Stitch reads StartPoint and EndPoint for direction, while FirstSide and SecondSide are
        /// the points it rewrites.
        /// </summary>
        public sealed class Strand
        {
            public int Id;
            public int Order;
            public Geometry2D.Point2D StartPoint;
            public Geometry2D.Point2D EndPoint;
            public Geometry2D.Point2D FirstSide;
            public Geometry2D.Point2D SecondSide;
            public bool HasStartLink;
            public bool HasEndLink;
            public Geometry2D.Point2D Direction;
            public double Radius;
            public double Heading;
            public bool FirstSideFixed;
            public bool SecondSideFixed;

            /// <summary>
            /// Order values of strands this end may link to beyond MinDistance; null means none.
            /// </summary>
            public List<int> StartNeighbors;
            public List<int> EndNeighbors;

            public override string ToString()
                => StringTable.GetCachedString4547() + Id + StringTable.GetCachedString4548() + Order
                   + StringTable.StringAt698() + FirstSide + StringTable.CachedString1190() + SecondSide;
        }

        /// <summary>
        /// Strand fields are indexes into the list given to Stitch; side 0 is the start and
        /// FirstSide, side 1 the end and SecondSide.
        /// </summary>
        public sealed class StrandJoin
        {
            public int FirstStrand;
            public int SecondStrand;
            public int FirstSide;
            public int SecondSide;
            public Geometry2D.Point2D JoinPoint;
            public bool IsReversed;

            public override string ToString()
                => StringTable.GetCachedString4549() + FirstStrand + StringTable.StringAt641() + SecondStrand
                   + StringTable.GetStringAt1686() + JoinPoint
                   + (IsReversed ? StringTable.GetCachedString4551() : StringTable.GetCachedString4550());
        }

        public sealed class StitchResult
        {
            /// <summary>
            /// Counts groups skipped because their endpoints span more than two Order values.
            /// </summary>
            public int SkippedGroups;
            public int JoinedCount;
            public int RadiusMismatches;
            public int FallbackCount;

            public readonly List<StrandJoin> Joins = new List<StrandJoin>();

            public override string ToString()
                => Joins.Count + StringTable.GetCachedString4552() + SkippedGroups + StringTable.GetCachedString4553()
                   + JoinedCount + StringTable.GetCachedString4554() + RadiusMismatches
                   + StringTable.GetCachedString4555() + FallbackCount;
        }

        /// <summary>
        /// Direction is a unit vector pointing from this end into its own strand; IsUsed keeps an
        /// endpoint to one match.
        /// </summary>
        private sealed class Endpoint
        {
            public int StrandIndex;
            public int Side;
            public Geometry2D.Point2D Position;
            public Geometry2D.Point2D Direction;
            public List<int> Neighbors;
            public bool IsUsed;
        }

        /// <summary>
        /// Linking is symmetric. For example, ends 3 mm apart link even with equal Order. Ends 100
        /// mm apart with different Orders link only if either neighbor list holds the other's
        /// Order.
        /// </summary>
        private static bool AreLinked(IList<Strand> strands, Endpoint first, Endpoint second)
        {
            var distance = Geometry2D.Distance(first.Position, second.Position);
            if (distance <= Stitcher.MinDistance)
                return true;

            if (distance > Stitcher.MaxDistance)
                return false;

            var firstOrder = strands[first.StrandIndex].Order;
            var secondOrder = strands[second.StrandIndex].Order;
            if (firstOrder == secondOrder)
                return false;

            if (first.Neighbors != null && first.Neighbors.Contains(secondOrder))
                return true;

            if (second.Neighbors != null && second.Neighbors.Contains(firstOrder))
                return true;

            return false;
        }

        public static StitchResult Stitch(IList<Strand> strands)
        {
            var result = new StitchResult();
            if (strands == null || strands.Count == 0)
                return result;

            var endpoints = new List<Endpoint>();
            for (var index = 0; index < strands.Count; index++)
            {
                var strand = strands[index];
                if (strand == null)
                    continue;

                // A zero-length strand has no direction to normalize, so it contributes no
                // endpoints.
                var direction = strand.EndPoint - strand.StartPoint;
                if (direction.Length < 0.000000001)
                    continue;

                if (strand.HasStartLink)
                    endpoints.Add(new Endpoint
                        { StrandIndex = index, Side = 0, Position = strand.StartPoint, Direction = direction.Normalized, Neighbors = strand.StartNeighbors });

                if (strand.HasEndLink)
                    endpoints.Add(new Endpoint
                        { StrandIndex = index, Side = 1, Position = strand.EndPoint, Direction = (direction * -1.0).Normalized, Neighbors = strand.EndNeighbors });
            }

            // Grouping is transitive: if A links to B and B links to C, all three share a group
            // even when A and C are far apart.
            var parents = new int[endpoints.Count];
            for (var index = 0; index < parents.Length; index++)
                parents[index] = index;
            for (var first = 0; first < endpoints.Count; first++)
            {
                for (var second = first + 1; second < endpoints.Count; second++)
                {
                    if (AreLinked(strands, endpoints[first], endpoints[second]))
                        Union(parents, first, second);
                }
            }

            var groups = new Dictionary<int, List<int>>();
            for (var index = 0; index < endpoints.Count; index++)
            {
                var root = Find(parents, index);
                if (!groups.TryGetValue(root, out var members))
                {
                    members = new List<int>();
                    groups[root] = members;
                }

                members.Add(index);
            }

            // Each group is matched on its own, and IsUsed flags never cross groups because each
            // endpoint lies in exactly one.
            foreach (var group in new List<List<int>>(groups.Values))
            {
                var orders = new List<int>();
                foreach (var member in group)
                {
                    var order = strands[endpoints[member].StrandIndex].Order;
                    if (!orders.Contains(order))
                        orders.Add(order);
                }

                // A group with one Order, such as a lone endpoint, yields nothing and is not
                // counted.
                if (orders.Count < 2)
                    continue;

                if (orders.Count > 2)
                {
                    result.SkippedGroups++;
                    continue;
                }

                var firstSide = new List<Endpoint>();
                var secondSide = new List<Endpoint>();
                foreach (var member in group)
                    (strands[endpoints[member].StrandIndex].Order == orders[0] ? firstSide : secondSide).Add(endpoints[member]);

                foreach (var endpoint in firstSide)
                {
                    if (endpoint.IsUsed)
                        continue;

                    // Closest Radius is tried first. With radius 0.5 and candidates 0.4 and 0.7,
                    // the differences are 0.1 and 0.2, so 0.4 goes first.
                    var candidates = secondSide
                        .Where(other => !other.IsUsed)
                        .OrderBy(other => Math.Abs(strands[other.StrandIndex].Radius - strands[endpoint.StrandIndex].Radius))
                        .ToList();
                    foreach (var candidate in candidates)
                    {
                        // A true result consumes both endpoints even when no join was recorded.
                        if (candidate.IsUsed || !TryJoin(strands, endpoint, candidate, result))
                            continue;

                        endpoint.IsUsed = true;
                        candidate.IsUsed = true;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// True means the pair is settled, whether joined, counted as a fallback or counted as a
        /// radius mismatch. False lets Stitch try the next candidate.
        /// </summary>
        private static bool TryJoin(IList<Strand> strands, Endpoint first, Endpoint second, StitchResult result)
        {
            var firstStrand = strands[first.StrandIndex];
            var secondStrand = strands[second.StrandIndex];
            if (Math.Abs(firstStrand.Heading - secondStrand.Heading) > Stitcher.MaxHeadingDifference)
                return false;

            var firstDirection = first.Direction;
            var secondDirection = second.Direction;
            var cross = Geometry2D.Cross(firstDirection, secondDirection);
            var dot = Geometry2D.Dot(firstDirection, secondDirection);
            // For unit vectors the cross product is the sine of the angle between them, so this
            // branch covers nearly parallel or opposite ends.
            if (Math.Abs(cross) < Math.Sin(Stitcher.AngleTolerance))
            {
                // Both ends point into their strands the same way, so the pair is consumed without
                // moving anything.
                if (dot > 0.0)
                {
                    result.FallbackCount++;
                    return true;
                }

                // The ends face each other, and the strands must not run opposite ways overall.
                if (Geometry2D.Dot(firstStrand.Direction, secondStrand.Direction) < 0.0)
                    return false;

                if (Math.Abs(firstStrand.Radius - secondStrand.Radius) > Stitcher.MaxOffsetDifference)
                {
                    result.RadiusMismatches++;
                    return true;
                }

                // For example, sides (0,0) and (0,0.02) meet at (0,0.01).
                var firstEnd = first.Side == 0 ? firstStrand.FirstSide : firstStrand.SecondSide;
                var secondEnd = second.Side == 0 ? secondStrand.FirstSide : secondStrand.SecondSide;
                var midpoint = (firstEnd + secondEnd) * 0.5;
                SetSide(firstStrand, first.Side, midpoint);
                SetSide(secondStrand, second.Side, midpoint);
                result.Joins.Add(new StrandJoin
                    { FirstStrand = first.StrandIndex, SecondStrand = second.StrandIndex, FirstSide = first.Side, SecondSide = second.Side, JoinPoint = midpoint, IsReversed = false });
                return true;
            }

            // Each strand's own Direction must lie on the same side of the other end's inward
            // direction, both positive or both negative.
            var firstAlignment = Geometry2D.Dot(firstStrand.Direction, secondDirection);
            var secondAlignment = Geometry2D.Dot(secondStrand.Direction, firstDirection);
            var bothPositive = firstAlignment > 0.0 && secondAlignment > 0.0;
            var bothNegative = firstAlignment < 0.0 && secondAlignment < 0.0;
            if (!bothPositive && !bothNegative)
                return false;

            // Intersects the infinite lines through each strand's two side points, and fails when
            // no intersection is found.
            if (!Geometry2D.IntersectLines(firstStrand.FirstSide, firstStrand.SecondSide, secondStrand.FirstSide, secondStrand.SecondSide, out var intersection))
            {
                result.FallbackCount++;
                return true;
            }

            // For example, radii 0.1 and 0.3 ft give 8 × 0.3 plus 50 mm, about 2.56 ft.
            var maxReach = 8.0 * Math.Max(Math.Abs(firstStrand.Radius), Math.Abs(secondStrand.Radius)) + Geometry2D.MmToFeet(50);
            if (Geometry2D.Distance(intersection, first.Position) > maxReach)
            {
                result.FallbackCount++;
                return true;
            }

            if (!CanMoveSideTo(firstStrand, first.Side, intersection) || !CanMoveSideTo(secondStrand, second.Side, intersection))
            {
                result.FallbackCount++;
                return true;
            }

            var nearEnd = first.Side == 0 ? firstStrand.FirstSide : firstStrand.SecondSide;
            var farEnd = first.Side == 0 ? firstStrand.SecondSide : firstStrand.FirstSide;
            // Set when the intersection lies farther from the far side than the current near side,
            // so the strand gets longer.
            var isReversed = Geometry2D.Distance(farEnd, intersection) > Geometry2D.Distance(farEnd, nearEnd);
            SetSide(firstStrand, first.Side, intersection);
            SetSide(secondStrand, second.Side, intersection);
            result.Joins.Add(new StrandJoin { FirstStrand = first.StrandIndex, SecondStrand = second.StrandIndex, FirstSide = first.Side, SecondSide = second.Side, JoinPoint = intersection, IsReversed = isReversed });
            return true;
        }

        /// <summary>
        /// Path halving: each visited node is pointed at its grandparent.
        /// </summary>
        private static int Find(int[] parents, int index)
        {
            while (parents[index] != index)
            {
                parents[index] = parents[parents[index]];
                index = parents[index];
            }

            return index;
        }

        /// <summary>
        /// Attaches the second root under the first, with no rank or size balancing.
        /// </summary>
        private static void Union(int[] parents, int first, int second)
        {
            var firstRoot = Find(parents, first);
            var secondRoot = Find(parents, second);
            if (firstRoot != secondRoot)
                parents[secondRoot] = firstRoot;
        }

        /// <summary>
        /// Rejects points within MinDirectionLength of the far side, or points behind it. For
        /// example, with the far side at (0,0) and the near side at (1,0), (−1,0) fails because the
        /// dot product is negative.
        /// </summary>
        private static bool CanMoveSideTo(Strand strand, int side, Geometry2D.Point2D point)
        {
            var farEnd = side == 0 ? strand.SecondSide : strand.FirstSide;
            var direction = (side == 0 ? strand.FirstSide : strand.SecondSide) - farEnd;
            var offset = point - farEnd;
            if (offset.Length < Stitcher.MinDirectionLength)
                return false;

            return Geometry2D.Dot(direction, offset) > 0.0;
        }

        /// <summary>
        /// The fixed flag marks that this side was set by stitching.
        /// </summary>
        private static void SetSide(Strand strand, int side, Geometry2D.Point2D point)
        {
            if (side == 0)
            {
                strand.FirstSide = point;
                strand.FirstSideFixed = true;
                return;
            }

            strand.SecondSide = point;
            strand.SecondSideFixed = true;
        }
    }
}
