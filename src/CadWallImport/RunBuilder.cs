using System;
using System.Collections.Generic;
using System.Linq;
using Alignment;
using PELBEZA.Models;

namespace CadWallImport
{
    /// <summary>
    /// Turns the two face lines of each drawn wall into a centreline run. Two straight lines pair
    /// when they are parallel (AngleTolerance), MinFilletRadius..MaxFilletRadius apart (the wall
    /// thickness range) and overlap by RadiusRatio of the shorter one. Centrelines of one
    /// thickness whose ends meet become one run, so FilletPlanner can close its corners.
    /// </summary>
    public static class RunBuilder
    {
        public static List<Route> BuildRunsWithLeftovers(List<Geometry2D.PathSegment> segments, FilletSettings settings, CadPlanSummary summary, double wallTypeWidthFeet)
        {
            List<Route> runs = new List<Route>();
            if (segments == null || segments.Count == 0) return runs;
            if (settings == null) settings = new FilletSettings();

            List<Geometry2D.PathSegment> lines = segments.Where(s => !s.IsArc && s.Length > Geometry2D.OneMillimeterInFeet).ToList();
            List<Tuple<int, int, double>> candidates = new List<Tuple<int, int, double>>();
            for (int i = 0; i < lines.Count; i++)
                for (int j = i + 1; j < lines.Count; j++)
                    if (TryPair(lines[i], lines[j], settings, out double gap)) candidates.Add(Tuple.Create(i, j, gap));

            // The closest pairs are taken first; each line pairs once.
            bool[] used = new bool[lines.Count];
            List<Route> pieces = new List<Route>();
            foreach (Tuple<int, int, double> pair in candidates.OrderBy(c => c.Item3))
            {
                if (used[pair.Item1] || used[pair.Item2]) continue;
                used[pair.Item1] = used[pair.Item2] = true;
                if (summary != null) summary.PairsFound++;
                pieces.Add(Centreline(lines[pair.Item1], lines[pair.Item2], pair.Item3));
            }

            // A line left without a partner is a wall drawn as one line when a wall type width is
            // known; it is built as a centreline of that width.
            for (int i = 0; i < lines.Count; i++)
            {
                if (used[i]) continue;
                if (summary != null) summary.UnpairedFaces++;
                if (wallTypeWidthFeet <= 0) continue;
                Route single = Piece(lines[i].Start, lines[i].End, wallTypeWidthFeet, lines[i].Label);
                single.UseAngleTolerance = true;
                if (summary != null) summary.CenterlineOnlyRuns++;
                pieces.Add(single);
            }

            foreach (Route run in Chain(pieces, settings))
            {
                // A run shorter than its own thickness is no wall.
                if (run.Length() < Math.Max(run.Width, Geometry2D.FiftyMillimetersInFeet))
                {
                    if (summary != null) summary.TooShort++;
                    continue;
                }
                run.Id = runs.Count + 1;
                runs.Add(run);
            }
            if (summary != null) summary.RunsBuilt = runs.Count;
            return runs;
        }

        private static bool TryPair(Geometry2D.PathSegment first, Geometry2D.PathSegment second, FilletSettings settings, out double gap)
        {
            gap = 0;
            Geometry2D.Point2D direction = (first.End - first.Start).Normalized;
            Geometry2D.Point2D other = (second.End - second.Start).Normalized;
            if (Math.Abs(Geometry2D.Cross(direction, other)) > Math.Sin(settings.AngleTolerance)) return false;
            gap = Math.Abs(Geometry2D.Cross(direction, second.MidPoint - first.Start));
            if (gap < settings.MinFilletRadius || gap > settings.MaxFilletRadius) return false;
            return Overlap(first, second, out double from, out double to) >= settings.RadiusRatio * Math.Min(first.Length, second.Length);
        }

        // The stretch of first's line (distances from its start) that second covers when projected.
        private static double Overlap(Geometry2D.PathSegment first, Geometry2D.PathSegment second, out double from, out double to)
        {
            Geometry2D.Point2D direction = (first.End - first.Start).Normalized;
            double a = Geometry2D.Dot(second.Start - first.Start, direction), b = Geometry2D.Dot(second.End - first.Start, direction);
            from = Math.Max(0, Math.Min(a, b));
            to = Math.Min(first.Length, Math.Max(a, b));
            return to - from;
        }

        private static Route Centreline(Geometry2D.PathSegment first, Geometry2D.PathSegment second, double gap)
        {
            Overlap(first, second, out double from, out double to);
            Geometry2D.Point2D direction = (first.End - first.Start).Normalized;
            Geometry2D.Point2D normal = direction.Perpendicular;
            // Half the gap towards the second line.
            double side = Geometry2D.Dot(second.MidPoint - first.Start, normal) >= 0 ? 0.5 : -0.5;
            Geometry2D.Point2D shift = normal * (gap * side);
            Route piece = Piece(first.Start + direction * from + shift, first.Start + direction * to + shift, gap, first.Label);
            if (!string.IsNullOrEmpty(second.Label) && !piece.Labels.Contains(second.Label)) piece.Labels.Add(second.Label);
            return piece;
        }

        private static Route Piece(Geometry2D.Point2D start, Geometry2D.Point2D end, double width, string label)
        {
            Route piece = new Route { Width = width };
            piece.Segments.Add(Geometry2D.CreateLine(0, 0, start, end, label));
            if (!string.IsNullOrEmpty(label)) piece.Labels.Add(label);
            return piece;
        }

        // Joins pieces of the same thickness (within SnapDistance) end to end where their ends lie
        // within twice the thickness (at least SearchDistance): at a corner the two centrelines
        // stop short of each other by about half the thickness.
        private static List<Route> Chain(List<Route> pieces, FilletSettings settings)
        {
            List<Route> open = new List<Route>(pieces);
            List<Route> chains = new List<Route>();
            while (open.Count > 0)
            {
                Route chain = open[0];
                open.RemoveAt(0);
                bool grew = true;
                while (grew)
                {
                    grew = false;
                    foreach (Route other in open)
                    {
                        if (Math.Abs(other.Width - chain.Width) > settings.SnapDistance || other.UseAngleTolerance != chain.UseAngleTolerance) continue;
                        double reach = Math.Max(settings.SearchDistance, 2 * chain.Width);
                        Geometry2D.PathSegment head = chain.Segments[0], tail = chain.Segments[chain.Segments.Count - 1];
                        Geometry2D.PathSegment piece = other.Segments[0];
                        if (Geometry2D.Distance(tail.End, piece.Start) <= reach) chain.Segments.Add(piece);
                        else if (Geometry2D.Distance(tail.End, piece.End) <= reach) chain.Segments.Add(Reversed(piece));
                        else if (Geometry2D.Distance(head.Start, piece.End) <= reach) chain.Segments.Insert(0, piece);
                        else if (Geometry2D.Distance(head.Start, piece.Start) <= reach) chain.Segments.Insert(0, Reversed(piece));
                        else continue;
                        foreach (string label in other.Labels) if (!chain.Labels.Contains(label)) chain.Labels.Add(label);
                        open.Remove(other);
                        grew = true;
                        break;
                    }
                }
                // A chain whose tail comes back to its head closes a ring. FilletPlanner only joins
                // consecutive segments, so the closing corner is joined here at the lines' crossing.
                Geometry2D.PathSegment first = chain.Segments[0], last = chain.Segments[chain.Segments.Count - 1];
                if (chain.Segments.Count > 2 && Geometry2D.Distance(last.End, first.Start) <= Math.Max(settings.SearchDistance, 2 * chain.Width)
                    && Geometry2D.IntersectLines(last.Start, last.End, first.Start, first.End, out Geometry2D.Point2D corner))
                    last.End = first.Start = corner;
                chains.Add(chain);
            }
            return chains;
        }

        private static Geometry2D.PathSegment Reversed(Geometry2D.PathSegment segment)
        {
            return Geometry2D.CreateLine(segment.GroupId, segment.ItemId, segment.End, segment.Start, segment.Label);
        }
    }
}
