/*
 * Builds a preview of wall rows from CAD wall curves for one level. It reads the CAD segments,
 * fits them to linked geometry, and moves the segments and label points into that fitted frame. It
 * then builds runs, adds fillets, matches height labels to runs and cuts each run into one row per
 * labelled stretch. In create-levels mode it also assigns level names, and it finally flags
 * duplicate rows and counts the results. Any stage that fails returns the preview at once with
 * only Label (plus whatever summary counts were already set) filled in. The stages must run in
 * this order because each one reads what the one before it wrote into the preview.
 */
using System.Collections.Generic;
using Alignment;
using App.Resources;
using PELBEZA.Models;

namespace CadWallImport
{
    /// <summary>
    /// This class turns selected CAD wall curves into preview rows. It does not
    /// create Revit walls and it does not touch a Revit transaction.
    /// </summary>
    public static class CadWallImporter
    {
        /// <summary>
        /// Entry point. On the full path the result has Source, Heading, Elevation, Footer and Rows
        /// set and IsSummary true. An early return leaves IsSummary unset, so callers can use it to
        /// tell a finished preview from an error-only one.
        /// </summary>
        public static ResultItem BuildReport(PlanOptions options)
        {
            ResultItem preview = new ResultItem();
            if (options == null || options.Document == null)
            {
                preview.Label = StringTable.CachedString757();
                return preview;
            }

            // The reader takes the view, level and family names from the options. Its Loaded flag
            // and ErrorMessage decide whether the import goes on.
            CadImportResult sr = CadReader.ReadDocument(options.ViewName, options.LevelName, options.FamilyName);
            if (!sr.Loaded)
            {
                preview.Label = sr.ErrorMessage;
                return preview;
            }
            // With no segments, the message names the level and lists up to twelve of the layers
            // that were read (see DescribeLayers), so the user can see which layers were searched.
            if (sr.Segments.Count == 0)
            {
                preview.Label = StringTable.CachedString758() + options.LevelName + StringTable.StringAt693() + System.Environment.NewLine + System.Environment.NewLine + StringTable.CachedString759() + DescribeLayers(sr) + StringTable.StringAt434() + System.Environment.NewLine +
                               System.Environment.NewLine + StringTable.CachedString760();
                return preview;
            }
            // Read counts are stored before the fit, so they stay in the summary even if a later
            // stage fails.
            preview.Summary.PolylinesRead = sr.PolylineCount;
            preview.Summary.SegmentsRead = sr.Segments.Count;

            foreach (string skipped in sr.SkippedTexts)
            {
                preview.Summary.Notes.Add(StringTable.CachedString761() + skipped);
            }

            // The linked geometry is the target that the CAD segments are fitted against. A failed
            // extraction ends the preview with the service's own message.
            CadLinkService.LinkGeometryResult link = CadLinkService.ExtractLinkGeometry(options.Document, options.SourceId, null);
            if (!link.Succeeded)
            {
                preview.Label = link.ErrorMessage;
                return preview;
            }
            preview.Heading = link.LayerSource;

            // In centerline mode the transform starts as a set LengthValue holding the option
            // tolerances and is refined in place. This branch has no IsSet check afterwards. The
            // other branch asks Match for a fresh fit and stops with its label when no fit is set.
            if (options.UseCenterline)
            {
                preview.Source = new LengthValue
                {
                    IsSet = true,
                    IsSecondary = true,
                    Units = options.Tolerances
                };
                PlanMatcher.Refine(preview.Source, sr.Segments, link.Segments);
            }
            else
            {
                preview.Source = PlanMatcher.Match(sr.Segments, link.Segments, double.NaN);
                if (!preview.Source.IsSet)
                {
                    preview.Label = preview.Source.Label;
                    return preview;
                }
            }

            // Fit statistics are copied out of the LengthValue fields: width as RMS, height as
            // maximum, whole units as pairs used and fraction units as pairs offered.
            preview.Summary.FitRmsMm = preview.Source.WidthMillimeters;
            preview.Summary.FitMaxMm = preview.Source.HeightMillimeters;
            preview.Summary.FitPairsUsed = preview.Source.WholeUnits;
            preview.Summary.FitPairsOffered = preview.Source.FractionUnits;

            // Every CAD segment is moved into the fitted frame before runs are built. Runs,
            // fillets and label matching then all work in the same coordinates as the linked
            // geometry.
            var registeredSegments = new List<Geometry2D.PathSegment>(sr.Segments.Count);
            foreach (var seg in sr.Segments)
            {
                registeredSegments.Add(Geometry2D.TransformSegment(preview.Source.Units, seg));
            }

            // Label points are overwritten in place with their fitted coordinates. Without this
            // step MatchLabels would compare labels in CAD coordinates against runs in fitted
            // coordinates.
            foreach (var lbl in sr.Labels)
            {
                for (int i = 0; i < lbl.Points.Count; i++)
                {
                    var registered=preview.Source.Units.Apply(new Geometry2D.Point2D(lbl.Points[i].X, lbl.Points[i].Y));
                    lbl.Points[i].X = registered.X;
                    lbl.Points[i].Y = registered.Y;
                }
            }

            // The width stays 0 when the element at BaseLevelId is not a WallType or its Width
            // throws. That 0 becomes TypeWidthFeet on every row.
            double wallTypeWidthFeet = 0.0;
            var selectedWallType = options.Document.GetElement(options.BaseLevelId) as Autodesk.Revit.DB.WallType;
            if (selectedWallType != null)
            {
                try { wallTypeWidthFeet = selectedWallType.Width; } catch { }
            }

            // The minimum and maximum run lengths from the options become the fillet radius bounds
            // passed to the run builder.
            var ops = new FilletSettings
            {
                MinFilletRadius = options.MinRunLength,
                MaxFilletRadius = options.MaxRunLength
            };

            // With no runs, the message reports the limits in millimetres using 304.8 mm per foot.
            // For example, a minimum of 0.5 ft shows as 152.4.
            var runs = RunBuilder.BuildRunsWithLeftovers(registeredSegments, ops, preview.Summary, wallTypeWidthFeet);
            if (runs.Count == 0)
            {
                preview.Label = StringTable.CachedString762() + options.LevelName + StringTable.StringAt693() + System.Environment.NewLine + System.Environment.NewLine + sr.Segments.Count + StringTable.CachedString763() + (options.MinRunLength * 304.8).ToString(StringTable.StringAt659()) + StringTable.CachedString764() +
                               (options.MaxRunLength * 304.8).ToString(StringTable.StringAt659()) + StringTable.CachedString765() + System.Environment.NewLine + System.Environment.NewLine + StringTable.CachedString766();
                return preview;
            }

            // Fillets are planned on the finished runs first. Labels are then matched to runs and
            // grouped by run id, which gives the lookup the row loop uses below.
            FilletPlanner.BuildFillets(runs, new WallDefaults(), preview.Summary);
            var labelsByRun = LabelMatcher.GroupByWall(LabelMatcher.MatchLabels(sr.Labels, runs, new MatchSettings(), preview.Summary));

            // The elevation of the element at TopLevelId becomes the reference for each row's base
            // offset. It falls back to 0 when that element is missing or unreadable.
            double levelElevation = 0.0;
            var selectedLevel = options.Document.GetElement(options.TopLevelId) as Autodesk.Revit.DB.Level;
            if (selectedLevel != null)
            {
                try { levelElevation = selectedLevel.ProjectElevation; } catch { levelElevation = 0.0; }
            }

            double thicknessOffsetFeet = wallTypeWidthFeet;
            double baseAnchorForBasePoint = 0.0;
            // Only the project-base-point datum takes its anchor from the base point's Z. Any
            // other datum uses 0. Example: a base point Z of 3.0 ft and a HeightOffset of 1.0 ft
            // give an Elevation of 4.0 ft, which is added to every label height.
            if (options.ElevationDatum == CadElevationDatum.ProjectBasePoint)
            {
                try
                {
                    var pb = Autodesk.Revit.DB.BasePoint.GetProjectBasePoint(options.Document);
                    if (pb != null && pb.Position != null) baseAnchorForBasePoint = pb.Position.Z;
                }
                catch { baseAnchorForBasePoint = 0.0; }
            }
            preview.Elevation = baseAnchorForBasePoint + options.HeightOffset;

            // The footer values are shown in metres (feet × 0.3048). The offset part is added only
            // when the offset is not effectively zero, beyond 1e-9.
            string anchorLabel = options.ElevationDatum != CadElevationDatum.ProjectBasePoint
                ? StringTable.CachedString767()
                : StringTable.CachedString768() + (baseAnchorForBasePoint * 0.3048).ToString(StringTable.StringAt679()) + StringTable.CachedString769();
            string baseMarker = System.Math.Abs(options.HeightOffset) > 1e-9 ? StringTable.CachedString770() + (options.HeightOffset * 0.3048).ToString(StringTable.StringAt679()) + StringTable.StringAt680() : StringTable.cv();
            preview.Footer = anchorLabel + baseMarker;

            // A run with no matched labels borrows the nearest label of a neighbouring run. Its
            // rows are then marked as borrowed through the nearest flag, which downgrades their
            // tone in AddRowsForRun.
            foreach (var run in runs)
            {
                if (!labelsByRun.TryGetValue(run.Id, out var runLabels))
                {
                    runLabels = new List<LabelMatch>();
                }
                bool nearest = false;
                if (runLabels == null || runLabels.Count == 0)
                {
                    var nearestLabel = FindNearestLabelForRun(run, runs, labelsByRun);
                    if (nearestLabel != null)
                    {
                        runLabels = new List<LabelMatch> { nearestLabel };
                        nearest = true;
                    }
                }

                AddRowsForRun(preview, run, runLabels, levelElevation, thicknessOffsetFeet, preview.Elevation, nearest, options.ElevationMode);
            }

            // Only rows that are not blocked add their bottom and top elevations to the level set.
            // After the set is created, each such row is renamed to the level nearest its
            // elevation within the default tolerance. When no level is near enough, a fixed
            // fallback name is used.
            if (options.ElevationMode == WallElevationMode.CreateLevels)
            {
                var missingElevFt = new List<double> { };
                foreach (var row in preview.Rows)
                {
                    if (row.Tone != CadRowTone.Blocked)
                    {
                        missingElevFt.Add(row.BottomFeet);
                        missingElevFt.Add(row.TopFeet);
                    }
                }
                preview.Level = LevelFactory.CreateLevelSet(options.Document, missingElevFt, options.Title, LevelFactory.DefaultTolerance, preview.Elevation);
                // Re-stamp row BaseLevelName/TopLevelName from the level set
                foreach (var row in preview.Rows)
                {
                    if (row.Tone != CadRowTone.Blocked)
                    {
                        var bi = preview.Level.FindNearest(row.BottomFeet, LevelFactory.DefaultTolerance);
                        var ti = preview.Level.FindNearest(row.TopFeet, LevelFactory.DefaultTolerance);
                        row.BaseLevelName = bi == null ? StringTable.StringAt672() : bi.Name;
                        row.TopLevelName = ti == null ? StringTable.StringAt672() : ti.Name;
                    }
                }
            }

            // Duplicates are blocked, not removed. RowsBuilt therefore still counts them, and the
            // blocked tally below includes them.
            DropDuplicateRows(preview);

            preview.Summary.RowsBuilt = preview.Rows.Count;
            foreach (var row in preview.Rows)
            {
                if (row.Tone == CadRowTone.Blocked)
                {
                    preview.Summary.BlockedRows++;
                }
            }
            preview.IsSummary = true;
            return preview;
        }

        /// <summary>
        /// Groups rows that are not blocked by their unordered endpoint pair, rounded to whole
        /// millimetres. In each group with two or more rows, the row with the smallest
        /// length-to-chord ratio is kept. The others are excluded and blocked.
        /// </summary>
        private static void DropDuplicateRows(ResultItem preview)
        {
            if (preview == null || preview.Rows == null || preview.Rows.Count < 2)
            {
                return;
            }

            var exact = new Dictionary<string, List<CadWallRow>>();
            foreach (var row in preview.Rows)
            {
                if (row == null || row.Tone == CadRowTone.Blocked)
                {
                    continue;
                }

                string startKey = EndpointKey(row.AX, row.AY);
                string endKey = EndpointKey(row.BX, row.BY);
                // Ordering the two endpoint keys ordinally gives A→B and B→A the same key, so
                // reversed copies fall into the same group.
                string key = string.CompareOrdinal(startKey, endKey) <= 0 ? startKey + StringTable.CachedString771() + endKey : endKey + StringTable.CachedString771() + startKey;
                if (!exact.TryGetValue(key, out var list))
                {
                    list = new List<CadWallRow>();
                    exact[key] = list;
                }
                list.Add(row);
            }

            foreach (var group in exact.Values)
            {
                if (group.Count < 2)
                {
                    continue;
                }

                // A straight row has a ratio of 1.0. An arc with length 1.57 and chord 1.0 has a
                // ratio of 1.57, so the straight row is kept. Because the comparison is strict,
                // the first row wins a tie. If every chord in a group is within tolerance, the
                // keeper stays null and the whole group is blocked.
                CadWallRow keeper = null;
                double bestResidual = double.MaxValue;
                foreach (var row in group)
                {
                    double dx = row.BX - row.AX;
                    double dy = row.BY - row.AY;
                    double chord = System.Math.Sqrt(dx * dx + dy * dy);
                    double residual = chord > Geometry2D.Tolerance ? row.LengthFeet / chord : double.MaxValue;
                    if (residual < bestResidual)
                    {
                        bestResidual = residual;
                        keeper = row;
                    }
                }

                foreach (var row in group)
                {
                    if (ReferenceEquals(row, keeper))
                    {
                        continue;
                    }
                    row.Include = false;
                    row.Tone = CadRowTone.Blocked;
                    row.StatusText = StringTable.CachedString772();
                    row.NoteText = StringTable.CachedString773();
                    preview.Summary.DuplicateRowsDropped++;
                }
            }
        }

        /// <summary>
        /// Converts a feet coordinate pair (the callers pass X then Y) to rounded millimetres
        /// joined by a separator. For example, 1.0 ft becomes 304.8 mm and rounds to 305.
        /// </summary>
        private static string EndpointKey(double footValue, double heightFeet)
        {
            return System.Math.Round(footValue * 304.8).ToString() + StringTable.CachedString742() + System.Math.Round(heightFeet * 304.8).ToString();
        }

        /// <summary>
        /// Looks for a label to lend to an unlabelled run. Both end points of the run are tested
        /// against every segment of each other run that has labels. The closest hit within that
        /// run's gap limit wins. Returns null when the run has no segments or nothing lies within
        /// reach.
        /// </summary>
        private static LabelMatch FindNearestLabelForRun(
            Route run,
            IList<Route> allRuns,
            Dictionary<int, List<LabelMatch>> labelsByRun)
        {
            if (run.Segments.Count == 0)
            {
                return null;
            }

            var endpoints = new List<Geometry2D.Point2D> { run.Segments[0].Start, run.Segments[run.Segments.Count - 1].End };

            LabelMatch best = null;
            double bestDist = double.MaxValue;

            foreach (var other in allRuns)
            {
                if (ReferenceEquals(other, run))
                {
                    continue;
                }

                if (!labelsByRun.TryGetValue(other.Id, out var labels) || labels.Count == 0)
                {
                    continue;
                }

                // The gap limit is the larger of 1000 mm and six times the other run's width. For
                // a width of 0.5 ft that is max(3.28, 3.0), or about 3.28 ft.
                double maxGap = System.Math.Max(Geometry2D.MmToFeet(1000), other.Width * 6.0);

                foreach (var pt in endpoints)
                {
                    double along = 0.0;

                    foreach (var otherSeg in other.Segments)
                    {
                        // The projection is added to the lengths of the earlier segments to give a
                        // station along the other run. AlongToLabel uses that station to pick the
                        // label.
                        Geometry2D.ClosestPointOnPath(pt, otherSeg, out double dist, out double proj);

                        if (dist < bestDist && dist <= maxGap)
                        {
                            bestDist = dist;
                            best = AlongToLabel(labels, along + proj);
                        }

                        along += otherSeg.Length;
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Returns the label whose Offset is closest to the given station. The first label wins a
        /// tie, and an empty list gives null.
        /// </summary>
        private static LabelMatch AlongToLabel(List<LabelMatch> labels, double along)
        {
            LabelMatch best = null;
            double bestDist = double.MaxValue;

            foreach (var lbl in labels)
            {
                double d = System.Math.Abs(lbl.Offset - along);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = lbl;
                }
            }

            return best;
        }

        /// <summary>
        /// Joins at most twelve layer names. When there are more, the remaining count is appended.
        /// For example, 15 layers show twelve names plus 3.
        /// </summary>
        private static string DescribeLayers(CadImportResult sr)
        {
            var names = new List<string> { };
            for (int i = 0; i < sr.Layers.Count && i < 12; i++)
            {
                names.Add(sr.Layers[i].Name);
            }
            string text = string.Join(StringTable.CachedString716(), names.ToArray());
            if (sr.Layers.Count > 12)
            {
                text = text + StringTable.CachedString774() + (sr.Layers.Count - 12) + StringTable.CachedString775();
            }
            return text;
        }
        /// <summary>
        /// Without labels, each original segment becomes one blocked, excluded row. With labels,
        /// the run length is split into one interval per label, and each segment is clipped against
        /// every interval.
        /// </summary>
        private static void AddRowsForRun(ResultItem preview, Route run, List<LabelMatch> labels, double levelElevation, double typeWidthFeet, double elevationFeet, bool nearest, WallElevationMode mode)
        {
            double runLength = run.Length();

            if (labels == null || labels.Count == 0)
            {
                preview.Summary.RunsWithNoLabel++;
                int segmentCount = run.Segments.Count;
                for (int segmentIndex = 0; segmentIndex < segmentCount; segmentIndex++)
                {
                    var row = CreateRow(run, segmentIndex, segmentCount, run.Segments[segmentIndex], typeWidthFeet);
                    row.Mode = mode;
                    row.Tone = CadRowTone.Blocked;
                    row.StatusText = StringTable.CachedString776();
                    row.NoteText = StringTable.CachedString777();
                    row.Include = false;
                    preview.Rows.Add(row);
                }
                return;
            }

            // Interval boundaries fall halfway between neighbouring label offsets, and the outer
            // ones are pinned to 0 and the run length. Offsets 2, 6 and 10 on a 12 ft run give
            // [0,4], [4,8] and [8,12]. The intervals only tile the run when the labels are in
            // ascending Offset order.
            double[] starts = new double[labels.Count];
            double[] ends = new double[labels.Count];
            for (int i = 0; i < labels.Count; i++)
            {
                starts[i] = i == 0 ? 0.0 : Midpoint(labels[i - 1].Offset, labels[i].Offset);
                ends[i] = i == labels.Count - 1 ? runLength : Midpoint(labels[i].Offset, labels[i + 1].Offset);
            }

            var splitSegments = new List<Geometry2D.PathSegment>(run.Segments.Count);
            foreach (var seg in run.Segments)
            {
                // An arc longer than 50 mm whose chord is under 15 percent of its length is nearly
                // closed, and it is cut in half. For example, length 10 and chord 1 is split into
                // two arcs of 5. When either trim returns null, the arc is kept whole.
                if (seg != null && seg.IsArc && seg.Length > Geometry2D.FiftyMillimetersInFeet && (seg.Start - seg.End).Length < seg.Length * 0.15 && seg.IsArc)
                {
                    double midOffset = seg.Length * 0.5;
                    Geometry2D.PathSegment first = Geometry2D.TrimSegment(seg, 0.0, midOffset);
                    Geometry2D.PathSegment second = Geometry2D.TrimSegment(seg, midOffset, seg.Length);
                    if (first != null && second != null)
                    {
                        splitSegments.Add(first);
                        splitSegments.Add(second);
                        continue;
                    }
                }
                splitSegments.Add(seg);
            }

            int segmentCountSplit = splitSegments.Count;
            var newRows = new List<CadWallRow>();
            double acc = 0.0;
            // acc holds the station where the current segment starts. Each label interval is
            // clipped to the segment and turned into local distances. Example: a segment from 3 to
            // 7 (acc 3, length 4) against interval [4,8] gives the local range 1 to 4. Overlaps
            // shorter than 50 mm produce no row.
            for (int s = 0; s < segmentCountSplit; s++)
            {
                Geometry2D.PathSegment segment = splitSegments[s];
                double segLen = segment.Length;
                for (int li = 0; li < labels.Count; li++)
                {
                    double localStart = System.Math.Max(acc, starts[li]) - acc;
                    double localEnd = System.Math.Min(acc + segLen, ends[li]) - acc;
                    if (localEnd - localStart < Geometry2D.FiftyMillimetersInFeet)
                    {
                        continue;
                    }

                    Geometry2D.PathSegment part = Geometry2D.TrimSegment(segment, localStart, localEnd);
                    if (part == null)
                    {
                        continue;
                    }

                    // The row index is its position among this run's new rows. The count is left
                    // at 0 and filled in after the loop.
                    var row = CreateRow(run, newRows.Count, 0, part, typeWidthFeet);
                    row.Mode = mode;
                    var label = labels[li].Label;
                    // Label heights in metres are changed to millimetres and then feet, and the
                    // preview elevation is added. A top of 2.7 m at elevation 0 gives about 8.858
                    // ft. The base offset is measured from the elevation of the top-level element
                    // read earlier.
                    row.TopFeet = Geometry2D.MmToFeet(label.TopMetres * 1000) + elevationFeet;
                    row.BottomFeet = Geometry2D.MmToFeet(label.BottomMetres * 1000) + elevationFeet;
                    row.HeightFeet = row.TopFeet - row.BottomFeet;
                    row.BaseOffsetFeet = row.BottomFeet - levelElevation;
                    row.LabelSourceText = label.DisplayText + StringTable.CachedString727() + label.Source + StringTable.StringAt697();
                    // Split data is recorded in metres only when the run has several labels. Min
                    // is the previous label's offset (0 for the first), max is this label's
                    // offset, and the station is the interval start.
                    if (labels.Count > 1)
                    {
                        row.SplitMinM = (li == 0 ? 0.0 : labels[li - 1].Offset) * 0.3048;
                        row.SplitMaxM = labels[li].Offset * 0.3048;
                        row.SplitStationM = starts[li] * 0.3048;
                    }

                    // After the base classification, the angle-tolerance flag and borrowed labels
                    // can each lower a Ready row to Warn. A borrowed label also appends a note to
                    // a row that is already a warning, while a blocked row is left as it is.
                    ClassifyRow(row, labels[li], preview);
                    if (run.UseAngleTolerance && row.Tone == CadRowTone.Ready)
                    {
                        row.Tone = CadRowTone.Warn;
                        row.StatusText = StringTable.CachedString778();
                        row.NoteText = StringTable.CachedString779();
                    }

                    if (nearest && row.Tone != CadRowTone.Blocked)
                    {
                        bool wasReady = row.Tone == CadRowTone.Ready;
                        row.Tone = CadRowTone.Warn;
                        string clusterNote = StringTable.CachedString780() + labels[li].Wall.Id + StringTable.StringAt697();
                        string continuityMessage = StringTable.CachedString781()
                            + labels[li].Wall.Id
                            + StringTable.CachedString782();
                        if (wasReady)
                        {
                            row.StatusText = StringTable.CachedString783();
                            row.LabelSourceText = labels[li].Label.DisplayText + clusterNote;
                            row.NoteText = continuityMessage;
                        }
                        else
                        {
                            row.LabelSourceText = row.LabelSourceText + clusterNote;
                            row.NoteText = row.NoteText + StringTable.CachedString784() + continuityMessage;
                        }
                    }

                    newRows.Add(row);
                }
                acc += segLen;
            }

            // Each row from this run is stamped with the final number of rows emitted for the run,
            // which replaces the 0 set by CreateRow.
            foreach (var emitted in newRows)
            {
                emitted.SegmentCount = newRows.Count;
            }
            preview.Rows.AddRange(newRows);
        }

        private static double Midpoint(double first, double second)
        {
            return (first + second) * 0.5;
        }

        /// <summary>
        /// Copies the run identity, thickness, type width and joined handles into a new row. When a
        /// segment is given, it adds the geometry and the point at half the segment's length.
        /// </summary>
        private static CadWallRow CreateRow(Route run, int segmentIndex, int segmentCount, Geometry2D.PathSegment seg, double typeWidthFeet)
        {
            var row = new CadWallRow
            {
                RunId = run.Id,
                SegmentIndex = segmentIndex,
                SegmentCount = segmentCount,
                ThicknessFeet = run.Width,
                TypeWidthFeet = typeWidthFeet,
                SourceHandles = string.Join(StringTable.CachedString785(), run.Labels.ToArray())
            };
            if (seg != null)
            {
                // An arc whose radius is more than 40 times its length is flagged as straight.
                // Example: length 2 ft and radius 100 ft. RadiusFeet still keeps the raw radius.
                var nearlyStraight = seg.IsArc && seg.Radius > seg.Length * 40.0;
                row.IsArc = seg.IsArc && !nearlyStraight;
                row.AX = seg.Start.X;
                row.AY = seg.Start.Y;
                row.BX = seg.End.X;
                row.BY = seg.End.Y;
                row.RadiusFeet = seg.Radius;
                row.LengthFeet = seg.Length;
                var mid = seg.PointAtDistance(seg.Length * 0.5);
                row.MidX = mid.X;
                row.MidY = mid.Y;
            }
            return row;
        }

        /// <summary>
        /// The first check that fails decides the outcome. Negative height, height of 50 mm or
        /// less, and length under 50 mm each block the row and exclude it. An ambiguous label gives
        /// Warn and exclusion. A thickness mismatch gives Warn but leaves Include as it was.
        /// Otherwise the row is Ready.
        /// </summary>
        private static void ClassifyRow(CadWallRow row, LabelMatch match, ResultItem preview)
        {
            if (row.HeightFeet < 0.0)
            {
                row.Tone = CadRowTone.Blocked;
                row.StatusText = StringTable.CachedString786();
                row.NoteText = StringTable.CachedString787();
                row.Include = false;
                return;
            }

            if (row.HeightFeet <= Geometry2D.FiftyMillimetersInFeet)
            {
                row.Tone = CadRowTone.Blocked;
                row.StatusText = StringTable.CachedString788();
                row.NoteText = StringTable.CachedString789();
                row.Include = false;
                return;
            }

            if (row.LengthFeet < Geometry2D.FiftyMillimetersInFeet)
            {
                row.Tone = CadRowTone.Blocked;
                row.StatusText = StringTable.CachedString790();
                row.NoteText = StringTable.CachedString791();
                row.Include = false;
                return;
            }

            if (match.Ambiguous)
            {
                row.Tone = CadRowTone.Warn;
                row.StatusText = StringTable.CachedString792();
                row.NoteText = StringTable.CachedString793();
                row.Include = false;
                return;
            }

            if (row.ThicknessMismatch)
            {
                row.Tone = CadRowTone.Warn;
                row.StatusText = StringTable.CachedString794();
                // The note shows both thicknesses in millimetres. The run width comes first and
                // the wall type width second.
                row.NoteText = StringTable.CachedString795() + (row.ThicknessFeet * 304.8).ToString(StringTable.StringAt659()) + StringTable.CachedString796() +
                              (row.TypeWidthFeet * 304.8).ToString(StringTable.StringAt659()) + StringTable.CachedString797();
                return;
            }

            row.Tone = CadRowTone.Ready;
            row.StatusText = StringTable.cr();
        }
    }

    /// <summary>
    /// Holds four values (family, style, description and rank) behind plain properties, with no
    /// checks on what is stored.
    /// </summary>
    public class WallTypeInfo
    {
        private string family;

        private string style;

        private string description;

        private int rank;

        public string Family { get => family; set => family = value; }

        public string Style { get => style; set => style = value; }

        public string Description { get => description; set => description = value; }

        public int Rank { get => rank; set => rank = value; }
    }
}
