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
    /// thickness range) and overlap by RadiusRatio of the shorter one; two arcs pair the same way
    /// when they share a centre (SnapDistance), giving an arc at the mean radius. Centrelines of
    /// one thickness whose ends meet become one run, so FilletPlanner can close its corners.
    /// </summary>
    public static class RunBuilder
    {
        public static List<Route> BuildRunsWithLeftovers(List<Geometry2D.PathSegment> segments, FilletSettings settings, CadPlanSummary summary, double wallTypeWidthFeet)
        {
            List<Route> runs = new List<Route>();
            if (segments == null || segments.Count == 0) return runs;
            if (settings == null) settings = new FilletSettings();

            List<Geometry2D.PathSegment> faces = segments.Where(s => s.Length > Geometry2D.OneMillimeterInFeet).ToList();
            List<Tuple<int, int, double>> candidates = new List<Tuple<int, int, double>>();
            for (int i = 0; i < faces.Count; i++)
                for (int j = i + 1; j < faces.Count; j++)
                    if (TryPair(faces[i], faces[j], settings, out double gap)) candidates.Add(Tuple.Create(i, j, gap));

            // The closest pairs are taken first; each line pairs once.
            bool[] used = new bool[faces.Count];
            List<Route> pieces = new List<Route>();
            foreach (Tuple<int, int, double> pair in candidates.OrderBy(c => c.Item3))
            {
                if (used[pair.Item1] || used[pair.Item2]) continue;
                used[pair.Item1] = used[pair.Item2] = true;
                if (summary != null) summary.PairsFound++;
                pieces.Add(Centreline(faces[pair.Item1], faces[pair.Item2], pair.Item3));
            }

            // A line left without a partner is a wall drawn as one line when a wall type width is
            // known; it is built as a centreline of that width. An arc left alone is only counted.
            for (int i = 0; i < faces.Count; i++)
            {
                if (used[i]) continue;
                if (summary != null) summary.UnpairedFaces++;
                if (wallTypeWidthFeet <= 0 || faces[i].IsArc) continue;
                Route single = Piece(Geometry2D.CreateLine(0, 0, faces[i].Start, faces[i].End, faces[i].Label), wallTypeWidthFeet);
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
            if (first.IsArc != second.IsArc) return false;
            if (first.IsArc)
            {
                gap = Math.Abs(first.Radius - second.Radius);
                Geometry2D.ArcOverlap(first, second, out double ratio);
                return Geometry2D.Distance(first.Center, second.Center) <= settings.SnapDistance
                    && gap >= settings.MinFilletRadius && gap <= settings.MaxFilletRadius && ratio >= settings.RadiusRatio;
            }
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
            Geometry2D.PathSegment centre;
            if (first.IsArc)
            {
                // The stretch of the first arc that the second covers, taken out to the mean radius.
                Geometry2D.ClosestPointOnPath(second.Start, first, out double distance, out double a);
                Geometry2D.ClosestPointOnPath(second.End, first, out distance, out double b);
                Geometry2D.PathSegment covered = Geometry2D.TrimSegment(first, Math.Min(a, b), Math.Max(a, b));
                double scale = (first.Radius + second.Radius) * 0.5 / first.Radius;
                centre = new Geometry2D.PathSegment { IsArc = true, Center = first.Center, Radius = first.Radius * scale, Clockwise = first.Clockwise, Label = first.Label,
                    Start = first.Center + (covered.Start - first.Center) * scale, End = first.Center + (covered.End - first.Center) * scale };
            }
            else
            {
                Overlap(first, second, out double from, out double to);
                Geometry2D.Point2D direction = (first.End - first.Start).Normalized;
                Geometry2D.Point2D normal = direction.Perpendicular;
                // Half the gap towards the second line.
                double side = Geometry2D.Dot(second.MidPoint - first.Start, normal) >= 0 ? 0.5 : -0.5;
                Geometry2D.Point2D shift = normal * (gap * side);
                centre = Geometry2D.CreateLine(0, 0, first.Start + direction * from + shift, first.Start + direction * to + shift, first.Label);
            }
            Route piece = Piece(centre, gap);
            if (!string.IsNullOrEmpty(second.Label) && !piece.Labels.Contains(second.Label)) piece.Labels.Add(second.Label);
            return piece;
        }

        private static Route Piece(Geometry2D.PathSegment centre, double width)
        {
            Route piece = new Route { Width = width };
            piece.Segments.Add(centre);
            if (!string.IsNullOrEmpty(centre.Label)) piece.Labels.Add(centre.Label);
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
                // consecutive segments, so the closing corner is joined here as it joins those: at the
                // lines' crossing, or on an arc's circle where the other piece crosses it.
                Geometry2D.PathSegment first = chain.Segments[0], last = chain.Segments[chain.Segments.Count - 1];
                if (chain.Segments.Count > 2 && Geometry2D.Distance(last.End, first.Start) <= Math.Max(settings.SearchDistance, 2 * chain.Width)
                    && FilletPlanner.TryFindCorner(last, first, out Geometry2D.Point2D corner))
                    last.End = first.Start = corner;
                chains.Add(chain);
            }
            return chains;
        }

        private static Geometry2D.PathSegment Reversed(Geometry2D.PathSegment segment)
        {
            if (!segment.IsArc) return Geometry2D.CreateLine(segment.GroupId, segment.ItemId, segment.End, segment.Start, segment.Label);
            // An arc keeps its circle and runs the other way round it.
            return new Geometry2D.PathSegment { GroupId = segment.GroupId, ItemId = segment.ItemId, IsArc = true, Start = segment.End, End = segment.Start,
                Center = segment.Center, Radius = segment.Radius, Clockwise = !segment.Clockwise, Label = segment.Label };
        }
    }
}
