/*
 * Describes where a model's content is expected to sit: per-axis extents with a tolerance, counts
 * of the datums they came from, and level bands. Distance-outside checks are passed to
 * EnvelopeSolver, and a point's level is picked from the bands by base elevation.
 */
using System.Collections.Generic;

namespace PELBEZA.Models
{
    public class LevelBand
    {
        public long LevelIdValue { get; set; }
        public string Name { get; set; }
        public double BaseFt { get; set; }
        public double TopFt { get; set; }
        public bool HasTop { get; set; }

        public override string ToString()
        {
            return Name + " (" + BaseFt.ToString("F2") + ")";
        }
    }

    public class ModelEnvelope
    {
        public Extent1D X { get; set; }
        public Extent1D Y { get; set; }
        public Extent1D Z { get; set; }
        public double ToleranceFt { get; set; }
        public int GridsUsed { get; set; }
        public int LevelsUsed { get; set; }
        public bool BasePointUsed { get; set; }
        public string UnusableReason { get; set; }
        public List<LevelBand> Bands { get; set; } = new List<LevelBand>();

        public bool IsUsable
        {
            // Only X and Y must be present, so an envelope with no Z extent is still usable.
            get { return X.HasValue && Y.HasValue; }
        }

        public string Describe()
        {
            if (!IsUsable) return UnusableReason ?? "no datums to build an envelope from";

            List<string> sources = new List<string>();
            if (GridsUsed > 0) sources.Add(GridsUsed + " grids");
            if (LevelsUsed > 0) sources.Add(LevelsUsed + " levels");
            if (BasePointUsed) sources.Add("base point");

            // For example, 12 grids and 2 levels give "built from 12 grids + 2 levels".
            string from = sources.Count == 0 ? "nothing" : string.Join(" + ", sources.ToArray());
            // Multiplying ToleranceFt by 304.8 converts feet to millimetres before
            // EnvelopeSolver.Human formats the value.
            return "built from " + from + ", padded " + EnvelopeSolver.Human(ToleranceFt * 304.8);
        }

        public double OutsideFt(double x, double y, double z)
        {
            return EnvelopeSolver.WorstOutside(X, Y, Z, ToleranceFt, x, y, z);
        }

        public string WorstAxis(double x, double y, double z)
        {
            return EnvelopeSolver.WorstAxis(X, Y, Z, ToleranceFt, x, y, z);
        }

        /// <summary>
        /// Picks the band with the highest base at or below z and ignores band tops. With bases 0,
        /// 10 and 20, a z of 15 gives the band at 10; a z below every base gives null, and among
        /// equal bases the first one listed wins.
        /// </summary>
        public LevelBand BandFor(double zFt)
        {
            LevelBand best = null;
            foreach (LevelBand band in Bands)
            {
                if (band.BaseFt > zFt) continue;
                if (best == null || band.BaseFt > best.BaseFt) best = band;
            }
            return best;
        }

        public LevelBand BandById(long levelIdValue)
        {
            // Returns the first band with that id, or null if none has it.
            foreach (LevelBand band in Bands)
                if (band.LevelIdValue == levelIdValue) return band;
            return null;
        }
    }
}
