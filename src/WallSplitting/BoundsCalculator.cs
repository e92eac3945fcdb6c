/*
 * Builds a ModelEnvelope of the model's spatial extent from sources chosen by EnvelopeRules: the
 * project base point, grid line endpoints and level elevations. Coordinates are gathered per axis
 * in internal feet and reduced to ranges by EnvelopeSolver.TrimmedExtent. Levels are also turned
 * into stacked bands. The base point and survey point helpers are public and can be used on their
 * own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using ElementPlacement;
using PELBEZA.Models;

namespace WallSplitting
{
    public static class BoundsCalculator
    {
        /// <summary>
        /// Millimetres in one foot, used to convert the tolerance into Revit internal feet; e.g. 10
        /// mm gives about 0.0328 ft.
        /// </summary>
        private const double MmPerFoot = 304.8;

        public static ModelEnvelope BuildEnvelope(Document doc, EnvelopeRules rules)
        {
            ModelEnvelope env = new ModelEnvelope();
            // Null rules fall back to defaults. Tolerance is set before the document check, so
            // even an unusable envelope carries it.
            if (rules == null) rules = new EnvelopeRules();
            env.ToleranceFt = rules.ToleranceMm / MmPerFoot;
            if (doc == null) { env.UnusableReason = StringTable.StringAt578(); return env; }

            List<double> xs = new List<double>();
            List<double> ys = new List<double>();
            List<double> zs = new List<double>();

            // The base point adds to all three axes; it is skipped when no position can be found.
            if (rules.UseBasePoint)
            {
                XYZ p = ProjectBasePointPosition(doc);
                if (p != null)
                {
                    xs.Add(p.X); ys.Add(p.Y); zs.Add(p.Z);
                    env.BasePointUsed = true;
                }
            }

            if (rules.UseGrids)
            {
                // Grids add both endpoints to X and Y only. A grid whose curve or endpoints can't
                // be read is skipped and not counted.
                foreach (Grid g in new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>())
                {
                    Curve c = null;
                    try { c = g.Curve; } catch { }
                    if (c == null) continue;
                    try
                    {
                        XYZ a = c.GetEndPoint(0);
                        XYZ b = c.GetEndPoint(1);
                        xs.Add(a.X); xs.Add(b.X);
                        ys.Add(a.Y); ys.Add(b.Y);
                        env.GridsUsed += 1;
                    }
                    catch { }
                }
            }

            if (rules.UseLevels)
            {
                // Levels are sorted by elevation first, so each band's top is the next level up.
                List<Level> ordered = new FilteredElementCollector(doc).OfClass(typeof(Level))
                    .Cast<Level>().OrderBy(delegate(Level l) { return LevelFt(l); }).ToList();
                foreach (Level lv in ordered) { zs.Add(LevelFt(lv)); env.LevelsUsed += 1; }
                for (int i = 0; i < ordered.Count; i++)
                {
                    LevelBand band = new LevelBand();
                    band.LevelIdValue = ElementSelection.ToIdValue(ordered[i].Id);
                    band.Name = ordered[i].Name;
                    band.BaseFt = LevelFt(ordered[i]);
                    // Example: levels at 0, 12 and 24 ft give bands 0–12, 12–24 and a last band
                    // from 24 with HasTop false.
                    if (i + 1 < ordered.Count) { band.TopFt = LevelFt(ordered[i + 1]); band.HasTop = true; }
                    env.Bands.Add(band);
                }
            }

            // Each axis list is reduced separately using rules.TrimFraction; HasValue on the
            // result decides usability below.
            env.X = EnvelopeSolver.TrimmedExtent(xs, rules.TrimFraction);
            env.Y = EnvelopeSolver.TrimmedExtent(ys, rules.TrimFraction);
            env.Z = EnvelopeSolver.TrimmedExtent(zs, rules.TrimFraction);

            // Only a missing X or Y range makes the envelope unusable; a missing Z range is
            // allowed.
            if (!env.X.HasValue || !env.Y.HasValue)
                env.UnusableReason = StringTable.GetTableString4036();
            return env;
        }

        /// <summary>
        /// Tries the API accessor first, then falls back to the first element in the project base
        /// point category. Returns null if neither gives a position.
        /// </summary>
        public static XYZ ProjectBasePointPosition(Document doc)
        {
            try
            {
                BasePoint pbp = BasePoint.GetProjectBasePoint(doc);
                if (pbp != null && pbp.Position != null) return pbp.Position;
            }
            catch { }
            try
            {
                BasePoint p = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_ProjectBasePoint).FirstElement() as BasePoint;
                if (p != null && p.Position != null) return p.Position;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Same two-step lookup for the survey point, using the shared base point category as the
        /// fallback.
        /// </summary>
        public static XYZ SurveyPointPosition(Document doc)
        {
            try
            {
                BasePoint sp = BasePoint.GetSurveyPoint(doc);
                if (sp != null && sp.Position != null) return sp.Position;
            }
            catch { }
            try
            {
                BasePoint p = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_SharedBasePoint).FirstElement() as BasePoint;
                if (p != null && p.Position != null) return p.Position;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// A level whose elevation can't be read counts as 0, both for sorting and as a Z sample.
        /// </summary>
        private static double LevelFt(Level l)
        {
            try { return l.ProjectElevation; } catch { return 0.0; }
        }
    }
}
