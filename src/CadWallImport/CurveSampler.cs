/*
 * Splits a Revit curve into parameter ranges over which a sampled value stays roughly constant.
 * SampleCurve evaluates the caller's function at evenly spaced normalized parameters, then refines
 * each change between neighbouring samples by bisection. Each resulting range is measured at its
 * midpoint. FillMissingValues gives NaN ranges the value of their nearest measured neighbour, and
 * MergeSimilar joins adjacent ranges whose values lie within ValueTolerance, with NaN treated as
 * "no value" throughout.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace CadWallImport
{
    /// <summary>
    /// One range of the curve's normalized parameter, from Start to End within 0..1, carrying the
    /// value measured at its midpoint.
    /// </summary>
    public struct CurveSegment
    {
        public double Start;
        public double End;
        public double Value;

        public CurveSegment(double start, double end, double value)
        {
            Start = start;
            End = end;
            Value = value;
        }
    }

    public static class CurveSampler
    {
        /// <summary>
        /// Two values closer than this count as equal, both when finding breaks and when merging.
        /// </summary>
        private const double ValueTolerance = 0.05;

        public static List<CurveSegment> SampleCurve(Curve curve, Func<XYZ, double> valueAt)
        {
            // Takes one sample per 0.25 of curve length, clamped to 6..220 steps. Example: length
            // 10 gives 40 steps and 41 samples, length 1 gives 4 and is raised to 6, and length
            // 100 gives 400 and is cut to 220.
            int steps = (int) System.Math.Ceiling(curve.Length / 0.25);
            if (steps < 6)
            {
                steps = 6;
            }
            if (steps > 220)
            {
                steps = 220;
            }
            double[] parameters = new double[steps + 1];
            double[] values = new double[steps + 1];
            for (int i = 0; i <= steps; i++)
            {
                parameters[i] = (double) i / steps;
                values[i] = valueAt(curve.Evaluate(parameters[i], true));
            }
            List<double> breaks = new List<double>();
            breaks.Add(0d);
            for (int i = 1; i <= steps; i++)
            {
                if (IsDifferent(values[i - 1], values[i]))
                {
                    // high always holds a point whose value differs from lowValue, so the break is
                    // pinned to within the step width divided by 16384. With 40 steps that is
                    // about 1.5e-6 of the curve. Only one break is recorded per differing step.
                    double low = parameters[i - 1];
                    double high = parameters[i];
                    double lowValue = values[i - 1];
                    // Bisection: 14 halvings of the step.
                    for (int iteration = 0; iteration < 14; iteration++)
                    {
                        double middle = (low + high) * 0.5;
                        double middleValue = valueAt(curve.Evaluate(middle, true));
                        if (!IsDifferent(middleValue, lowValue))
                        {
                            low = middle;
                        }
                        else
                        {
                            high = middle;
                        }
                    }
                    breaks.Add(high);
                }
            }
            breaks.Add(1d);
            List<CurveSegment> segments = new List<CurveSegment>();
            for (int i = 0; i < breaks.Count - 1; i++)
            {
                double start = breaks[i];
                double end = breaks[i + 1];
                // Ranges shorter than 0.0001 in parameter produce no segment.
                if (end - start < 0.0001d)
                {
                    continue;
                }
                // Measuring at the midpoint keeps the sample away from the break points where the
                // value changes.
                double value = valueAt(curve.Evaluate((start + end) * 0.5d, true));
                segments.Add(new CurveSegment(start, end, value));
            }
            FillMissingValues(segments);
            return MergeSimilar(segments);
        }

        /// <summary>
        /// NaN means missing. One missing and one present value differ, two missing values are
        /// equal, and two numbers differ when they are more than 0.05 apart.
        /// </summary>
        private static bool IsDifferent(double first, double second)
        {
            bool firstMissing = double.IsNaN(first);
            bool secondMissing = double.IsNaN(second);
            if (firstMissing != secondMissing)
            {
                return true;
            }
            if (firstMissing && secondMissing)
            {
                return false;
            }
            return System.Math.Abs(first - second) > ValueTolerance;
        }

        /// <summary>
        /// Works left to right in place, so ranges filled earlier serve as neighbours, and at each
        /// distance the earlier side is checked first. Example: values NaN, 3, NaN, 5 become 3, 3,
        /// 3, 5. If every value is NaN, all of them stay NaN.
        /// </summary>
        private static void FillMissingValues(List<CurveSegment> segments)
        {
            for (int i = 0; i < segments.Count; i++)
            {
                if (!double.IsNaN(segments[i].Value))
                {
                    continue;
                }
                double nearest = double.NaN;
                for (int distance = 1; distance < segments.Count && double.IsNaN(nearest); distance++)
                {
                    if (i - distance >= 0 && !double.IsNaN(segments[i - distance].Value))
                    {
                        nearest = segments[i - distance].Value;
                        continue;
                    }
                    if (i + distance < segments.Count && !double.IsNaN(segments[i + distance].Value))
                    {
                        nearest = segments[i + distance].Value;
                    }
                }
                segments[i] = new CurveSegment(segments[i].Start, segments[i].End, nearest);
            }
        }

        /// <summary>
        /// Each range is compared with the last merged range, which keeps its first value, so slow
        /// drift still splits. Example: 1.00, 1.04, 1.08 gives one range valued 1.00 ending where
        /// the second ended, then a new range at 1.08. NaN ranges are dropped, so an all-NaN curve
        /// returns an empty list.
        /// </summary>
        private static List<CurveSegment> MergeSimilar(List<CurveSegment> segments)
        {
            List<CurveSegment> merged = new List<CurveSegment>();
            for (int i = 0; i < segments.Count; i++)
            {
                CurveSegment segment = segments[i];
                if (double.IsNaN(segment.Value))
                {
                    continue;
                }
                if (merged.Count > 0 && System.Math.Abs(merged[merged.Count - 1].Value - segment.Value) <= ValueTolerance)
                {
                    CurveSegment last = merged[merged.Count - 1];
                    merged[merged.Count - 1] = new CurveSegment(last.Start, segment.End, last.Value);
                    continue;
                }
                merged.Add(segment);
            }
            return merged;
        }
    }
}
