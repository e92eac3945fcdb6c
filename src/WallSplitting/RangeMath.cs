using System;
using System.Collections.Generic;
using System.Linq;

namespace WallSplitting
{
    /// <summary>
    /// Ranges along a wall curve in normalized parameters (0 at the start, 1 at the end).
    /// </summary>
    public static class RangeMath
    {
        public struct Interval
        {
            public double Start;
            public double End;

            public Interval(double start, double end)
            {
                Start = start;
                End = end;
            }
        }

        /// <summary>A stretch of the curve with the value (a top elevation) that applies over it.</summary>
        public struct CostSegment
        {
            public double Start;
            public double End;
            public double Cost;

            public CostSegment(double start, double end, double cost)
            {
                Start = start;
                End = end;
                Cost = cost;
            }
        }

        /// <summary>
        /// True when the first range lies within the second, widened by the tolerance at each end:
        /// a piece takes an insert only when the insert sits wholly on it.
        /// </summary>
        public static bool RangesOverlap(double start, double end, double otherStart, double otherEnd, double tolerance)
        {
            return start >= otherStart - tolerance && end <= otherEnd + tolerance;
        }

        /// <summary>Sorts the ranges and joins those that overlap or lie closer than the tolerance.</summary>
        public static List<Interval> MergeRanges(List<Interval> ranges, double tolerance)
        {
            List<Interval> merged = new List<Interval>();
            foreach (Interval range in ranges.OrderBy(r => r.Start))
            {
                if (merged.Count > 0 && range.Start <= merged[merged.Count - 1].End + tolerance)
                {
                    Interval last = merged[merged.Count - 1];
                    merged[merged.Count - 1] = new Interval(last.Start, Math.Max(last.End, range.End));
                }
                else merged.Add(range);
            }
            return merged;
        }

        /// <summary>
        /// The stretches of 0..1 that no range covers. Stretches shorter than minLength are left out
        /// and counted in dropped.
        /// </summary>
        public static List<Interval> FindGaps(List<Interval> ranges, double minLength, out int dropped)
        {
            dropped = 0;
            List<Interval> gaps = new List<Interval>();
            double cursor = 0.0;
            foreach (Interval range in MergeRanges(ranges, 0.0))
            {
                AddGap(gaps, cursor, Math.Min(1.0, range.Start), minLength, ref dropped);
                cursor = Math.Max(cursor, range.End);
            }
            AddGap(gaps, cursor, 1.0, minLength, ref dropped);
            return gaps;
        }

        private static void AddGap(List<Interval> gaps, double start, double end, double minLength, ref int dropped)
        {
            if (end <= start) return;
            if (end - start < minLength) { dropped++; return; }
            gaps.Add(new Interval(start, end));
        }

        /// <summary>
        /// Keeps the cuts between segments out of the blocked spans (doors and windows): a cut inside
        /// a span moves to the nearer span edge that leaves both neighbours at least minLength long
        /// (counted in moved), else it is dropped and the two segments join with the lower value
        /// (counted in dropped). Segments still shorter than minLength then join a neighbour.
        /// </summary>
        public static List<CostSegment> BuildAssignments(List<CostSegment> segments, List<double[]> blocked, double minLength, out int moved, out int dropped)
        {
            moved = 0;
            dropped = 0;
            List<CostSegment> result = new List<CostSegment>(segments);
            for (int i = 0; i < result.Count - 1; i++)
            {
                double cut = result[i].End;
                double[] span = blocked.FirstOrDefault(b => cut > b[0] && cut < b[1]);
                if (span == null) continue;
                double low = result[i].Start + minLength, high = result[i + 1].End - minLength;
                double[] edges = cut - span[0] <= span[1] - cut ? new[] { span[0], span[1] } : new[] { span[1], span[0] };
                double target = double.NaN;
                foreach (double edge in edges)
                {
                    if (edge >= low && edge <= high && !blocked.Any(b => edge > b[0] && edge < b[1])) { target = edge; break; }
                }
                if (!double.IsNaN(target))
                {
                    result[i] = new CostSegment(result[i].Start, target, result[i].Cost);
                    result[i + 1] = new CostSegment(target, result[i + 1].End, result[i + 1].Cost);
                    moved++;
                    continue;
                }
                Join(result, i);
                dropped++;
                i--;
            }
            for (int i = 0; i < result.Count && result.Count > 1; i++)
            {
                if (result[i].End - result[i].Start >= minLength) continue;
                // A short segment joins the neighbour before it, or the one after it at the start.
                Join(result, i > 0 ? i - 1 : i);
                i = -1;
            }
            return result;
        }

        // Joins segment i with segment i + 1, keeping the lower value (a missing value loses).
        private static void Join(List<CostSegment> segments, int i)
        {
            double first = segments[i].Cost, second = segments[i + 1].Cost;
            double cost = double.IsNaN(first) ? second : double.IsNaN(second) ? first : Math.Min(first, second);
            segments[i] = new CostSegment(segments[i].Start, segments[i + 1].End, cost);
            segments.RemoveAt(i + 1);
        }
    }
}
