using System;
using System.Collections.Generic;
using System.Linq;

namespace PELBEZA.Models
{
    /// <summary>
    /// A one-dimensional extent. Plain structure, no Revit types, so the maths
    /// that decides whether a set of grids is plausible can be read and tested
    /// without a document.
    /// </summary>
    public struct Extent1D
    {
        public double Min;
        public double Max;
        /// <summary>
        /// When false, Min and Max mean nothing. Size and Mid report 0 and Contains is always
        /// false.
        /// </summary>
        public bool HasValue;

        public static Extent1D Empty
        {
            get { return new Extent1D { HasValue = false }; }
        }

        public static Extent1D Of(double a, double b)
        {
            return new Extent1D { Min = Math.Min(a, b), Max = Math.Max(a, b), HasValue = true };
        }

        public double Size { get { return HasValue ? Max - Min : 0; } }
        public double Mid  { get { return HasValue ? (Min + Max) / 2 : 0; } }

        public Extent1D Include(double v)
        {
            // Including a value in an empty extent starts a zero-width one at that value.
            if (!HasValue) return Of(v, v);
            return new Extent1D { Min = Math.Min(Min, v), Max = Math.Max(Max, v), HasValue = true };
        }

        public Extent1D Pad(double by)
        {
            if (!HasValue) return this;
            return new Extent1D { Min = Min - by, Max = Max + by, HasValue = true };
        }

        public bool Contains(double v)
        {
            // Both ends are inclusive.
            return HasValue && v >= Min && v <= Max;
        }

        /// <summary>
        /// How far outside the extent the value sits, zero when it is inside.
        /// </summary>
        public double DistanceOutside(double v)
        {
            if (!HasValue) return 0;
            if (v < Min) return Min - v;
            if (v > Max) return v - Max;
            return 0;
        }

        public override string ToString()
        {
            return HasValue ? Min.ToString("F2") + " .. " + Max.ToString("F2") : "(empty)";
        }
    }

    public static class EnvelopeSolver
    {
        /// <summary>
        /// The middle of the values along one axis, with a share trimmed off
        /// each end.
        ///
        /// Plain min/max fails on one grid dropped in the wrong coordinate
        /// system - it stretches the box over empty ground and every grid
        /// looks in range. Trimming both ends ignores such outliers.
        ///
        /// Fewer than five values, or no fraction, keep the full range.
        ///
        /// <paramref name="fraction"/> is the share of values discarded at
        /// each end, capped at a quarter so there is always something left.
        /// </summary>
        public static Extent1D TrimmedExtent(IEnumerable<double> values, double fraction)
        {
            if (values == null) return Extent1D.Empty;
            // NaN and infinities are dropped first so they cannot become a bound of the extent.
            var sorted = values.Where(x => !double.IsNaN(x) && !double.IsInfinity(x))
                               .OrderBy(x => x).ToList();
            if (sorted.Count == 0) return Extent1D.Empty;

            // Too few to trim, or asked for none: keep it all.
            if (sorted.Count < 5 || fraction <= 0) return Extent1D.Of(sorted[0], sorted[sorted.Count - 1]);

            // With 20 values at 0.1, cut is 2, so the extent runs from the third smallest to the
            // third largest. A fraction of 0.5 is capped to 0.25, giving a cut of 5.
            int cut = (int)Math.Floor(sorted.Count * Math.Min(fraction, 0.25));
            // A small count with a small fraction rounds down to nothing: 8 values at 0.1 give
            // floor(0.8) = 0, and the full range is kept.
            if (cut < 1) return Extent1D.Of(sorted[0], sorted[sorted.Count - 1]);

            // Never trim past the middle, however the fraction was set.
            if (cut * 2 >= sorted.Count) cut = (sorted.Count - 1) / 2;

            return Extent1D.Of(sorted[cut], sorted[sorted.Count - 1 - cut]);
        }

        /// <summary>
        /// How far a value is outside an extent widened by <paramref name="pad"/>.
        /// </summary>
        public static double Outside(Extent1D extent, double pad, double value)
        {
            // An empty extent never reports anything outside, so an axis with no data never flags
            // a grid.
            if (!extent.HasValue) return 0;
            return extent.Pad(pad).DistanceOutside(value);
        }

        /// <summary>
        /// The worst of three misses, one per axis.
        /// </summary>
        public static double WorstOutside(Extent1D x, Extent1D y, Extent1D z, double pad,
                                          double px, double py, double pz)
        {
            return Math.Max(Outside(x, pad, px), Math.Max(Outside(y, pad, py), Outside(z, pad, pz)));
        }

        /// <summary>
        /// Which axis a grid is furthest out in, for the wording of the
        /// suggestion. "east/west" for a value to the east or west of the
        /// building, north/south, or "elevation" for one too high or low.
        /// </summary>
        public static string WorstAxis(Extent1D x, Extent1D y, Extent1D z, double pad,
                                       double px, double py, double pz)
        {
            double ex = Outside(x, pad, px);
            double ey = Outside(y, pad, py);
            double ez = Outside(z, pad, pz);
            // Ties go to x, then y, and all three at zero gives "". With 300 mm out east and 300
            // mm out north, the answer is "east/west".
            if (ex >= ey && ex >= ez) return ex > 0 ? "east/west" : "";
            if (ey >= ex && ey >= ez) return ey > 0 ? "north/south" : "";
            return ez > 0 ? "elevation" : "";
        }

        /// <summary>
        /// A length in millimetres, shown in readable units.
        /// </summary>
        public static string Human(double mm)
        {
            double m = Math.Abs(mm);
            // Thresholds test the magnitude but keep the sign: 1500 gives "1.5 m", -2500000 gives
            // "-2.5 km", and 999 gives "999 mm".
            if (m >= 1000000) return (mm / 1000000.0).ToString("F1") + " km";
            if (m >= 1000)    return (mm / 1000.0).ToString("F1") + " m";
            return mm.ToString("F0") + " mm";
        }
    }
}
