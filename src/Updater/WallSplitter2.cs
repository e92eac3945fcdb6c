/*
 * SplitWall takes a wall and a list of normalized spans (0 at the curve start, 1 at its end) and
 * works in two phases. First it snapshots the wall's parameters, its cutting voids and the family
 * instances it hosts, maps each insert onto a piece, settles inserts that cross a cut and picks
 * which piece the original wall becomes. Then, inside a SubTransaction, it creates the other
 * walls, recreates the moved inserts, trims the original wall, and restores joins and void cuts.
 * It checks that kept inserts did not move and that straddling openings stay clear, and writes
 * counters into the WallSplitReport only after Commit. GetInsertSpans, GetInsertRanges and
 * TryGetInsertBlocker reuse the same span projection so callers can plan cuts that avoid inserts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Display;
using App.Elements;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using awa;
using PELBEZA.Models;

namespace Updater
{
    /// <summary>
    /// Splits one wall into pieces along its location curve. One piece keeps the
    /// original wall, the others are created new. Inserts are rehosted onto the
    /// piece that holds them, void cuts and joins are restored, and the whole
    /// operation runs in one sub-transaction that is rolled back on any failure.
    /// </summary>
    public static class WallSplitter2
    {
        /// <summary>
        /// Fifty millimetres, converted to internal length units. A piece must be at least this
        /// long to be chosen as the kept wall. A new piece whose sub-curve is shorter is never
        /// created, and its slot in pieceWalls stays null.
        /// </summary>
        public static readonly double MinPieceLength = UnitConverter.FromMillimeters(50.0);

        /// <summary>
        /// Largest horizontal (XY) drift allowed between an insert's recorded origin and its
        /// position after the split, for both kept and recreated inserts. Exceeding it rolls back
        /// the whole split.
        /// </summary>
        private static readonly double InsertMoveTolFt = UnitConverter.FromMillimeters(10.0);

        /// <summary>
        /// Margin added on both sides of every known insert span in GetInsertSpans, converted to a
        /// curve fraction there. Example: a wall 10 ft long widens each side by 0.492 ft / 10 =
        /// 0.0492.
        /// </summary>
        public static readonly double MaxInsertSpan = UnitConverter.FromMillimeters(150.0);

        /// <summary>
        /// Snapshot of a point-based family instance taken before any change. It holds enough to
        /// rebuild the instance with NewFamilyInstance on another wall and to check afterwards that
        /// it stayed put.
        /// </summary>
        private sealed class InsertPlacement
        {
            public FamilyInstance Instance;
            public FamilySymbol Symbol;
            public XYZ Origin;
            public Level Level;              // the insert's own level (null if unresolved).
            public bool FacingFlipped;       // family-instance flips, preserved on recreate.
            public bool HandFlipped;
            /// <summary>
            /// NormalizeParameter clamps this to 0..1, so geometry that projects past a wall end
            /// reads as exactly 0 or 1.
            /// </summary>
            public double RangeStart;        // insert start along the wall curve (normalized).
            public double RangeEnd;          // insert end along the wall curve (normalized).
            /// <summary>
            /// Stays invalid when the instance has no host or reading the host throws. SplitWall
            /// counts such inserts, and those hosted by another element, as left alone and never
            /// moves them.
            /// </summary>
            public ElementId HostId = ElementId.InvalidElementId;
            /// <summary>
            /// Index into SplitWall's sorted pieces list. It stays -1 until an enclosing or
            /// straddled piece is found.
            /// </summary>
            public int PieceIndex = -1;
        }

        /// <summary>
        /// Plan for one insert that crosses a cut. WallIndex is the piece that hosts it, and the
        /// other spanned pieces get geometry-joined to that host. After regeneration, each
        /// clearance line must miss every piece's solid, or the split rolls back.
        /// </summary>
        private sealed class InsertJoinPlan
        {
            public InsertPlacement Insert;
            public int WallIndex;
            public List<int> JoinedWallIndices = new List<int>();
            public List<Line> ClearanceLines = new List<Line>();
        }

        /// <summary>
        /// Public result of GetInsertSpans. When HasRange is true, the offsets are normalized and
        /// widened by the MaxInsertSpan margin, so they can fall below 0 or above 1. When it is
        /// false, they are -1 and 2, covering the whole wall. HostsWall is true only for a
        /// FamilyInstance whose host is the queried wall.
        /// </summary>
        public sealed class InsertOpening
        {
            public double StartOffset;
            public double EndOffset;
            public bool HasRange;
            public bool HostsWall;
            public string Name = LicenseStrings.cv();
        }

        /// <summary>
        /// Sorts levels by ascending ProjectElevation, an order FindNearestLevel depends on. Any
        /// exception yields an empty list, which makes FindNearestLevel return false.
        /// </summary>
        public static List<Level> GetSortedLevels(Document doc)
        {
            try
            {
                return new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                    .Where(l => l != null && l.IsValidObject)
                    .OrderBy(l => l.ProjectElevation)
                    .ToList();
            }
            catch
            {
                return new List<Level>();
            }
        }

        /// <summary>
        /// With levels sorted ascending, picks the lowest level whose elevation is at or above z
        /// minus 1 mm. If none qualifies, it takes the highest readable level. Offset is z minus
        /// that elevation. Example: levels at 0 and 10 ft, z = 9 ft gives the 10 ft level and
        /// offset -1 ft; z = 12 ft gives the 10 ft level and offset +2 ft.
        /// </summary>
        public static bool FindNearestLevel(IList<Level> levels, double z, out ElementId levelId, out double offset)
        {
            levelId = ElementId.InvalidElementId;
            offset = 0.0;
            if (levels == null || levels.Count == 0 || double.IsNaN(z))
                return false;

            Level found = null;
            foreach (Level level in levels)
            {
                double elevation;
                try { elevation = level.ProjectElevation; }
                catch { continue; }
                // The 1 mm allowance lets a level just below z still count, which leaves a tiny
                // positive offset rather than jumping to the next level up.
                if (elevation >= z - UnitConverter.FromMillimeters(1.0))
                {
                    found = level;
                    break;
                }
            }
            if (found == null)
            {
                // Walks backwards, so in a sorted list this is the highest level. Levels whose
                // elevation throws are skipped.
                for (int i = levels.Count - 1; i >= 0; i--)
                {
                    try { _ = levels[i].ProjectElevation; }
                    catch { continue; }
                    found = levels[i];
                    break;
                }
            }
            if (found == null)
                return false;
            try { offset = z - found.ProjectElevation; }
            catch { return false; }
            levelId = found.Id;
            return true;
        }

        /// <summary>
        /// Sets the wall's top, not its base. It first tries a level top constraint with an offset
        /// that puts the top at topZ. If no level is found or the top-type parameter is read-only,
        /// it clears the top constraint and offset and sets the unconnected height instead. It
        /// returns false when fallbackHeight is 1 mm or less, when the height cannot be set, or on
        /// any exception.
        /// </summary>
        public static bool ApplyBaseConstraint(Wall wall, IList<Level> levels, double topZ, double fallbackHeight)
        {
            if (wall == null)
                return false;
            try
            {
                if (FindNearestLevel(levels, topZ, out ElementId levelId, out double offset))
                {
                    Parameter topType = wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
                    if (topType != null && !topType.IsReadOnly)
                    {
                        topType.Set(levelId);
                        Parameter topOffset = wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET);
                        if (topOffset != null && !topOffset.IsReadOnly)
                            topOffset.Set(offset);
                        // Counts as success even when the top-offset parameter could not be
                        // written.
                        return true;
                    }
                }
                if (fallbackHeight <= UnitConverter.FromMillimeters(1.0))
                    return false;
                Parameter clearType = wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
                if (clearType != null && !clearType.IsReadOnly)
                    clearType.Set(ElementId.InvalidElementId);
                Parameter clearOffset = wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET);
                if (clearOffset != null && !clearOffset.IsReadOnly)
                    clearOffset.Set(0.0);
                Parameter height = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                return height != null && !height.IsReadOnly && height.Set(fallbackHeight);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the ids of every resulting piece, including the original wall's own id, or an
        /// empty list on refusal. Each refusal bumps one report counter and adds the original id to
        /// RefusedIds. The Revit SubTransaction used below can only start inside an open
        /// Transaction, so the caller must have one running. levels defaults to GetSortedLevels,
        /// and a null options means StraddleMode.Refuse.
        /// </summary>
        public static List<ElementId> SplitWall(Document doc, Wall wall, IList<WallPieceSpec> planPieces, WallSplitReport report, IList<Level> levels = null, WallSplitOptions options = null)
        {
            var createdIds = new List<ElementId>();
            if (doc == null || wall == null || planPieces == null || report == null)
                return createdIds;

            // Counted before any refusal check, but after the null-argument guard, which returns
            // without touching the report.
            report.WallsAttempted++;
            if (levels == null) levels = GetSortedLevels(doc);
            ElementId originalHostId = wall.Id;

            LocationCurve lc = wall.Location as LocationCurve;
            // Cloned, so piece spans keep evaluating against the pre-split geometry after the
            // original wall's curve is replaced. A missing or unbound curve is refused.
            Curve original = lc != null && lc.Curve != null ? lc.Curve.Clone() : null;
            if (original == null || !original.IsBound)
            {
                report.RefusedNoCurve++;
                report.RefusedIds.Add(originalHostId);
                return createdIds;
            }
            // Group members, pinned walls and stacked walls are refused. If a check throws, the
            // exception is swallowed and that check does not refuse.
            try { if (wall.GroupId != null && wall.GroupId != ElementId.InvalidElementId) { report.RefusedInGroup++; report.RefusedIds.Add(originalHostId); return createdIds; } } catch { }
            try { if (wall.Pinned) { report.RefusedPinned++; report.RefusedIds.Add(originalHostId); return createdIds; } } catch { }
            try { if (wall.IsStackedWallMember || wall.IsStackedWall) { report.RefusedStacked++; report.RefusedIds.Add(originalHostId); return createdIds; } } catch { }

            // Drops null pieces and pieces no longer than 1e-6, then sorts by T0 so indices follow
            // the curve. Overlapping or duplicate spans are kept as given.
            var pieces = planPieces.Where(p => p != null && p.T1 - p.T0 > 1e-6).OrderBy(p => p.T0).ToList();
            if (pieces.Count == 0) { report.RefusedNoPiece++; report.RefusedIds.Add(originalHostId); return createdIds; }

            // Read-only snapshot of the original wall's settings.
            ElementId wallTypeId = wall.WallType.Id;
            ElementId levelId = GetElementIdParam(wall, BuiltInParameter.WALL_BASE_CONSTRAINT);
            Level wallLevel = doc.GetElement(levelId) as Level;
            // A wall without a resolvable base level is counted under RefusedNoCurve, with a note
            // added.
            if (wallLevel == null) { report.RefusedNoCurve++; report.Note(LicenseStrings.aiS()); report.RefusedIds.Add(originalHostId); return createdIds; }
            double levelElev = wallLevel.ProjectElevation;
            double baseOffset = GetDoubleParam(wall, BuiltInParameter.WALL_BASE_OFFSET, 0.0);
            bool flipped = false;
            try { flipped = wall.Flipped; } catch { }
            bool structural = GetIntParam(wall, BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT, 0) == 1;
            // -1 means the location line could not be read. New pieces then keep whatever key
            // reference Wall.Create gives them.
            int locationLine = GetIntParam(wall, BuiltInParameter.WALL_KEY_REF_PARAM, -1);
            ElementId topConstraintId = GetElementIdParam(wall, BuiltInParameter.WALL_HEIGHT_TYPE);
            double topOffset = GetDoubleParam(wall, BuiltInParameter.WALL_TOP_OFFSET, 0.0);
            double unconnectedHeight = GetDoubleParam(wall, BuiltInParameter.WALL_USER_HEIGHT_PARAM, 0.0);
            int roomBounding = GetIntParam(wall, BuiltInParameter.WALL_ATTR_ROOM_BOUNDING, 1);
            ElementId phaseCreated = GetElementIdParam(wall, BuiltInParameter.PHASE_CREATED);
            ElementId phaseDemolished = GetElementIdParam(wall, BuiltInParameter.PHASE_DEMOLISHED);
            string comments = GetStringParam(wall, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            // Stays -1 when the document is not workshared or the workset cannot be read. New
            // pieces are then left on the workset they get at creation.
            int worksetId = -1;
            try
            {
                if (doc.IsWorkshared && wall.WorksetId != null)
                    worksetId = wall.WorksetId.IntegerValue;
            }
            catch { worksetId = -1; }

            var inserts = new List<InsertPlacement>();
            int leftAlone = 0;
            // Each cutting void is paired with its normalized span along the original curve. An
            // unknown span becomes -1..2, which Overlaps treats as covering every piece, so that
            // void is re-added everywhere.
            var voidCuts = new List<KeyValuePair<ElementId, double[]>>();
            try
            {
                ICollection<ElementId> cuttingVoids = InstanceVoidCutUtils.GetCuttingVoidInstances(wall);
                if (cuttingVoids != null)
                    foreach (ElementId voidId in cuttingVoids)
                    {
                        if (!TryGetVoidSpan(doc.GetElement(voidId), original, out double voidStart, out double voidEnd))
                        {
                            voidStart = -1.0;
                            voidEnd = 2.0;
                        }
                        voidCuts.Add(new KeyValuePair<ElementId, double[]>(voidId, new double[] { voidStart, voidEnd }));
                    }
            }
            catch { }

            ICollection<ElementId> insertIds = null;
            // The arguments ask for rectangular openings, no shadows, embedded walls and shared
            // embedded inserts. Any insert that is not a FamilyInstance, or whose span cannot be
            // captured, refuses the whole wall.
            try { insertIds = wall.FindInserts(true, false, true, true); }
            catch { insertIds = null; }
            if (insertIds != null)
            {
                foreach (ElementId insertId in insertIds)
                {
                    FamilyInstance fi = doc.GetElement(insertId) as FamilyInstance;
                    if (fi == null)
                    {
                        report.RefusedOtherInsert++;
                        report.RefusedIds.Add(originalHostId);
                        return createdIds;
                    }
                    InsertPlacement placement = CaptureInsert(fi, original);
                    if (placement == null)
                    {
                        report.RefusedOtherInsert++;
                        report.RefusedIds.Add(originalHostId);
                        return createdIds;
                    }
                    // Inserts whose host is not this wall are counted as left alone and are
                    // neither moved nor checked. Hosts are compared by integer id.
                    if (placement.HostId == null || placement.HostId == ElementId.InvalidElementId || ElementIdHelper.IdInt(placement.HostId) != ElementIdHelper.IdInt(originalHostId))
                        leftAlone++;
                    else
                        inserts.Add(placement);
                }
            }

            StraddleMode straddle = options != null ? options.Straddle : StraddleMode.Refuse;
            // Half a millimetre expressed as a fraction of the curve. Example: on a 20 ft wall,
            // 0.00164 ft / 20 ≈ 0.000082. starts and ends begin as copies of the piece spans, and
            // only the straddle logic below widens them.
            double tolerance = 0.5 * UnitConverter.FromMillimeters(1.0) / Math.Max(original.Length, 1e-6);
            List<double> starts = pieces.Select(p => p.T0).ToList();
            List<double> ends = pieces.Select(p => p.T1).ToList();
            var joins = new List<InsertJoinPlan>();
            foreach (InsertPlacement insert in inserts)
            {
                for (int i = 0; i < pieces.Count; i++)
                {
                    // The first piece whose span contains the insert's whole span, within
                    // tolerance, becomes its piece.
                    if (SpanTrimmer.IsInside(insert.RangeStart, insert.RangeEnd, pieces[i].T0, pieces[i].T1, tolerance))
                    {
                        insert.PieceIndex = i;
                        break;
                    }
                }
                if (insert.PieceIndex >= 0)
                    continue;

                // An insert that fits no single piece is refused in Refuse mode and on any curved
                // wall, because BuildClearanceLines only works on a Line.
                if (straddle == StraddleMode.Refuse || !(original is Line))
                {
                    report.RefusedInsertInCut++;
                    report.RefusedIds.Add(originalHostId);
                    return createdIds;
                }
                var spanned = new List<int>();
                for (int i = 0; i < pieces.Count; i++)
                {
                    // Collects pieces whose interior overlaps the insert span by more than
                    // tolerance. Fewer than two means the insert sits in a gap between pieces or
                    // barely touches one, and the wall is refused.
                    if (insert.RangeEnd > pieces[i].T0 + tolerance && insert.RangeStart < pieces[i].T1 - tolerance)
                        spanned.Add(i);
                }
                if (spanned.Count < 2)
                {
                    report.RefusedInsertInCut++;
                    report.RefusedIds.Add(originalHostId);
                    return createdIds;
                }
                int hostIndex;
                // Overhang mode hosts the insert on the spanned piece that contains its projected
                // origin; ProjectParameter's -1 failure value matches none. When the default 0
                // from FirstOrDefault is not a spanned index, the first spanned piece is used.
                // Piece spans stay unchanged, so the insert overhangs its host.
                if (straddle == StraddleMode.Overhang)
                {
                    double param = ProjectParameter(original, insert.Origin);
                    hostIndex = spanned.FirstOrDefault(i => param >= pieces[i].T0 - tolerance && param <= pieces[i].T1 + tolerance);
                    if (!spanned.Contains(hostIndex))
                        hostIndex = spanned[0];
                }
                else
                {
                    // Any other mode hosts the insert on the spanned piece with the lowest TopZ,
                    // where NaN sorts last. That piece's span is then widened to cover the insert
                    // plus 10 mm each side, clamped to 0..1. Example: insert 0.48..0.56 on a 10 ft
                    // wall with host piece 0..0.5 gives a host end of 0.56 + 0.0033 = 0.5633,
                    // overlapping its neighbour.
                    hostIndex = spanned.OrderBy(i => !double.IsNaN(pieces[i].TopZ) ? pieces[i].TopZ : double.MaxValue).First();
                    double margin = UnitConverter.FromMillimeters(10.0) / Math.Max(original.Length, 1e-6);
                    starts[hostIndex] = Math.Max(0.0, Math.Min(starts[hostIndex], insert.RangeStart - margin));
                    ends[hostIndex] = Math.Min(1.0, Math.Max(ends[hostIndex], insert.RangeEnd + margin));
                }
                insert.PieceIndex = hostIndex;
                var plan = new InsertJoinPlan
                {
                    Insert = insert,
                    WallIndex = hostIndex,
                    JoinedWallIndices = spanned.Where(i => i != hostIndex).ToList(),
                };
                // An empty list means no probe passed the insert without meeting the wall's solid,
                // or geometry could not be read. Either way the insert is refused, and its
                // description goes into FirstError.
                plan.ClearanceLines = BuildClearanceLines(wall, original, insert);
                if (plan.ClearanceLines.Count == 0)
                {
                    report.RefusedInsertInCut++;
                    report.RefusedIds.Add(originalHostId);
                    if (report.FirstError.Length == 0)
                        report.FirstError = string.Concat(LicenseStrings.ais(), Describe(insert.Instance), LicenseStrings.aiT());
                    return createdIds;
                }
                joins.Add(plan);
            }

            // The original wall stays as the piece with the most inserts to keep.
            int chosen = Enumerable.Range(0, pieces.Count)
                .Where(i => (ends[i] - starts[i]) * original.Length >= MinPieceLength)
                .OrderByDescending(i => inserts.Count(x => x.PieceIndex == i && IsWorkPlaneBased(x)))
                .ThenBy(i => joins.Any(j => j.WallIndex == i) ? 1 : 0)
                .ThenByDescending(i => inserts.Count(x => x.PieceIndex == i))
                .ThenByDescending(i => ends[i] - starts[i])
                .DefaultIfEmpty(-1)
                .First();
            // Candidates are pieces whose possibly widened span is at least MinPieceLength long.
            // They are ranked by most work-plane-based inserts, then by not hosting a straddling
            // insert, then by most inserts, then by longest span. -1 means no piece was long
            // enough.
            if (chosen < 0)
            {
                report.RefusedNoPiece++;
                report.RefusedIds.Add(originalHostId);
                return createdIds;
            }

            // Taken before any change so FindLostAnnotations can compare dependent dimensions and
            // tags after the edits.
            Dictionary<ElementId, KeyValuePair<string, int>> annotations = CaptureAnnotations(doc, wall);
            // Every early return inside this block rolls back first, and Commit happens only at
            // the end. That way the document sees either the whole split or none of it.
            using (SubTransaction sub = new SubTransaction(doc))
            {
                sub.Start();
                try
                {
                    int locationLineFailures = 0;
                    int topsConstrained = 0;
                    int topsRefused = 0;
                    int voidCutsRestored = 0;
                    int voidCutsLost = 0;
                    var pieceWalls = new List<Wall>();
                    // When every kept insert already lies on the chosen piece, the original wall
                    // is trimmed before new pieces exist. Otherwise trimming waits until moved
                    // inserts have been recreated and their old instances deleted.
                    bool allInChosen = inserts.All(x => x.PieceIndex == chosen);
                    if (allInChosen)
                        TrimWallToSpan(wall, original, starts[chosen], ends[chosen]);

                    for (int i = 0; i < pieces.Count; i++)
                    {
                        WallPieceSpec spec = pieces[i];
                        if (i == chosen)
                        {
                            pieceWalls.Add(wall);
                            continue;
                        }
                        // Each new piece is built from the cloned original at the base level's
                        // elevation. A null or too-short curve stores null, keeping pieceWalls
                        // index-aligned with pieces.
                        Curve pieceCurve = CreateSubCurve(original, starts[i], ends[i], levelElev);
                        if (pieceCurve == null || pieceCurve.Length < MinPieceLength)
                        {
                            pieceWalls.Add(null);
                            continue;
                        }
                        // Uses the spec's own height if positive, else the original unconnected
                        // height, and never less than 1 mm.
                        double height = spec.UnconnectedHeight > 0.0 ? spec.UnconnectedHeight : unconnectedHeight;
                        if (height <= UnitConverter.FromMillimeters(1.0))
                            height = UnitConverter.FromMillimeters(1.0);
                        Wall piece = Wall.Create(doc, pieceCurve, wallTypeId, levelId, height, baseOffset, flipped, structural);
                        if (piece == null)
                        {
                            pieceWalls.Add(null);
                            continue;
                        }
                        if (locationLine >= 0)
                        {
                            Parameter keyRef = piece.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM);
                            if (keyRef == null || keyRef.IsReadOnly)
                                locationLineFailures++;
                            else
                            {
                                try { keyRef.Set(locationLine); }
                                catch { locationLineFailures++; }
                            }
                        }
                        // A TopZ makes the piece's top follow a level. Without one and without its
                        // own height, the piece copies the original top constraint and top offset.
                        if (!double.IsNaN(spec.TopZ))
                        {
                            if (ApplyBaseConstraint(piece, levels, spec.TopZ, height))
                                topsConstrained++;
                            else
                                topsRefused++;
                        }
                        else if (spec.UnconnectedHeight <= 0.0 && topConstraintId != null && topConstraintId != ElementId.InvalidElementId)
                        {
                            SetElementIdParam(piece, BuiltInParameter.WALL_HEIGHT_TYPE, topConstraintId);
                            SetDoubleParam(piece, BuiltInParameter.WALL_TOP_OFFSET, topOffset);
                        }
                        SetIntParam(piece, BuiltInParameter.WALL_ATTR_ROOM_BOUNDING, roomBounding);
                        SetElementIdParam(piece, BuiltInParameter.PHASE_CREATED, phaseCreated);
                        SetElementIdParam(piece, BuiltInParameter.PHASE_DEMOLISHED, phaseDemolished);
                        if (!string.IsNullOrEmpty(comments))
                            SetStringParam(piece, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, comments);
                        // ELEM_PARTITION_PARAM holds the workset, so this moves the piece onto the
                        // original wall's workset.
                        if (worksetId >= 0)
                            SetIntParam(piece, BuiltInParameter.ELEM_PARTITION_PARAM, worksetId);
                        pieceWalls.Add(piece);
                    }

                    if (pieceWalls.All(w => w == null))
                    {
                        sub.RollBack();
                        report.RefusedCreate++;
                        report.RefusedIds.Add(originalHostId);
                        return new List<ElementId>();
                    }
                    // Every insert's target piece must exist. The chosen slot always holds the
                    // original wall, so kept inserts pass.
                    foreach (InsertPlacement insert in inserts)
                    {
                        if (pieceWalls[insert.PieceIndex] == null)
                        {
                            sub.RollBack();
                            report.RefusedCreate++;
                            report.RefusedIds.Add(originalHostId);
                            return new List<ElementId>();
                        }
                    }

                    // Regeneration can leave a new wall invalid or deleted, so each piece is
                    // rechecked and dropped slots are nulled before the same two checks run again.
                    doc.Regenerate();
                    for (int i = 0; i < pieceWalls.Count; i++)
                    {
                        Wall pieceWall = pieceWalls[i];
                        if (pieceWall == null)
                            continue;
                        bool valid;
                        try { valid = pieceWall.IsValidObject && doc.GetElement(pieceWall.Id) != null; }
                        catch { valid = false; }
                        if (!valid)
                            pieceWalls[i] = null;
                    }
                    if (pieceWalls.All(w => w == null))
                    {
                        sub.RollBack();
                        report.RefusedCreate++;
                        report.RefusedIds.Add(originalHostId);
                        report.Note(LicenseStrings.ait());
                        return new List<ElementId>();
                    }
                    foreach (InsertPlacement insert in inserts)
                    {
                        if (pieceWalls[insert.PieceIndex] == null)
                        {
                            sub.RollBack();
                            report.RefusedCreate++;
                            report.RefusedIds.Add(originalHostId);
                            report.Note(LicenseStrings.aiU());
                            return new List<ElementId>();
                        }
                    }

                    // First pass joins only pairs that do not involve the kept wall. Pairs
                    // involving it are joined after it has been trimmed, in the second call.
                    JoinPieces(doc, joins, pieceWalls, chosen, false);

                    // Inserts outside the kept piece are recreated on their new piece.
                    List<InsertPlacement> moved = inserts.Where(x => x.PieceIndex != chosen).ToList();
                    foreach (InsertPlacement insert in moved)
                    {
                        // Any failed recreation rolls back everything, and its message becomes
                        // FirstError if none was set yet.
                        if (!RecreateInsert(doc, insert, pieceWalls[insert.PieceIndex], originalHostId, out string error))
                        {
                            sub.RollBack();
                            report.RefusedInsertFailed++;
                            report.RefusedIds.Add(originalHostId);
                            if (report.FirstError.Length == 0 && !string.IsNullOrEmpty(error))
                                report.FirstError = error;
                            return new List<ElementId>();
                        }
                    }

                    // Recorded origins of inserts that stay on the original wall, compared after
                    // trimming and regeneration.
                    var keptOrigins = inserts.Where(x => x.PieceIndex == chosen)
                        .Select(x => new KeyValuePair<ElementId, XYZ>(x.Instance.Id, x.Origin))
                        .ToList();
                    try
                    {
                        // Old instances are deleted only after all copies exist. The GetElement
                        // check skips ids already removed by an earlier delete.
                        foreach (ElementId movedId in moved.Select(x => x.Instance.Id).ToList())
                        {
                            if (doc.GetElement(movedId) != null)
                                doc.Delete(movedId);
                        }
                    }
                    catch (Exception ex)
                    {
                        sub.RollBack();
                        report.RefusedDelete++;
                        report.RefusedIds.Add(originalHostId);
                        if (report.FirstError.Length == 0)
                            report.FirstError = ErrorFormatter.Format(ex);
                        return new List<ElementId>();
                    }

                    Wall chosenWall = pieceWalls[chosen];
                    // Void cuts whose span does not overlap the kept span are removed from the
                    // kept wall before it is trimmed. Voids with unknown spans (-1..2) always
                    // overlap and stay.
                    foreach (KeyValuePair<ElementId, double[]> cut in voidCuts)
                    {
                        if (Overlaps(cut.Value[0], cut.Value[1], starts[chosen], ends[chosen]))
                            continue;
                        try
                        {
                            Element cutter = doc.GetElement(cut.Key);
                            if (cutter != null && InstanceVoidCutUtils.InstanceVoidCutExists(chosenWall, cutter))
                                InstanceVoidCutUtils.RemoveInstanceVoidCut(doc, chosenWall, cutter);
                        }
                        catch { }
                    }

                    WallPieceSpec chosenSpec = pieces[chosen];
                    // Deferred trim for the case where some inserts were moved off the original
                    // wall.
                    if (!allInChosen)
                        TrimWallToSpan(chosenWall, original, starts[chosen], ends[chosen]);

                    // Kept-wall top: a TopZ applies a level constraint, a positive spec height
                    // clears the top constraint and sets that height, and otherwise the original
                    // top settings remain.
                    double chosenHeight = chosenSpec.UnconnectedHeight > 0.0 ? chosenSpec.UnconnectedHeight : unconnectedHeight;
                    if (!double.IsNaN(chosenSpec.TopZ))
                    {
                        if (ApplyBaseConstraint(chosenWall, levels, chosenSpec.TopZ, chosenHeight))
                            topsConstrained++;
                        else
                            topsRefused++;
                    }
                    else if (chosenSpec.UnconnectedHeight > 0.0)
                    {
                        Parameter topType = chosenWall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
                        if (topType != null && !topType.IsReadOnly)
                            topType.Set(ElementId.InvalidElementId);
                        SetDoubleParam(chosenWall, BuiltInParameter.WALL_USER_HEIGHT_PARAM, chosenHeight);
                    }
                    doc.Regenerate();

                    // Inserts left on the kept piece must still sit where they were.
                    foreach (KeyValuePair<ElementId, XYZ> kept in keptOrigins)
                    {
                        FamilyInstance keptInstance = doc.GetElement(kept.Key) as FamilyInstance;
                        LocationPoint keptLocation = keptInstance != null ? keptInstance.Location as LocationPoint : null;
                        // A kept insert fails if it vanished, lost its point location, is no
                        // longer hosted by the original wall id, or moved more than 10 mm in plan.
                        if (keptLocation == null || keptInstance.Host == null || keptInstance.Host.Id != originalHostId
                            || !(new XYZ(keptLocation.Point.X - kept.Value.X, keptLocation.Point.Y - kept.Value.Y, 0.0).GetLength() <= InsertMoveTolFt))
                        {
                            sub.RollBack();
                            report.RefusedInsertFailed++;
                            report.RefusedIds.Add(originalHostId);
                            if (report.FirstError.Length == 0)
                                report.FirstError = LicenseStrings.aiu();
                            return new List<ElementId>();
                        }
                    }

                    // Second pass joins the remaining pairs, those that include the now-trimmed
                    // kept wall.
                    JoinPieces(doc, joins, pieceWalls, chosen, true);

                    // Each surviving void is re-added to every piece whose span overlaps it.
                    // Pieces that cannot take void cuts are skipped uncounted, and a cut that
                    // already exists still counts as restored.
                    foreach (KeyValuePair<ElementId, double[]> cut in voidCuts)
                    {
                        Element cutter = null;
                        try { cutter = doc.GetElement(cut.Key); }
                        catch { }
                        if (cutter == null)
                            continue;
                        for (int i = 0; i < pieces.Count; i++)
                        {
                            Wall pieceWall = pieceWalls[i];
                            if (pieceWall == null || !Overlaps(cut.Value[0], cut.Value[1], starts[i], ends[i]))
                                continue;
                            try
                            {
                                if (!InstanceVoidCutUtils.CanBeCutWithVoid(pieceWall))
                                    continue;
                                if (InstanceVoidCutUtils.InstanceVoidCutExists(pieceWall, cutter))
                                {
                                    voidCutsRestored++;
                                    continue;
                                }
                                InstanceVoidCutUtils.AddInstanceVoidCut(doc, pieceWall, cutter);
                                voidCutsRestored++;
                            }
                            catch
                            {
                                voidCutsLost++;
                            }
                        }
                    }

                    // After regeneration, a straddling insert is refused if any clearance probe
                    // may meet any piece. MayIntersect treats unreadable geometry as a hit. The
                    // message differs depending on whether the clash is with the insert's own host
                    // piece.
                    if (joins.Count > 0)
                    {
                        doc.Regenerate();
                        foreach (InsertJoinPlan plan in joins)
                        {
                            string clash = null;
                            for (int i = 0; i < pieceWalls.Count && clash == null; i++)
                            {
                                Wall pieceWall = pieceWalls[i];
                                if (pieceWall == null)
                                    continue;
                                foreach (Line line in plan.ClearanceLines)
                                {
                                    if (MayIntersect(pieceWall, line))
                                    {
                                        clash = i == plan.WallIndex ? LicenseStrings.aiv() : LicenseStrings.aiV();
                                        break;
                                    }
                                }
                            }
                            if (clash != null)
                            {
                                sub.RollBack();
                                report.RefusedInsertInCut++;
                                report.RefusedIds.Add(originalHostId);
                                if (report.FirstError.Length == 0)
                                    report.FirstError = string.Concat(Describe(plan.Insert.Instance), LicenseStrings.aiW(), clash, LicenseStrings.aiw());
                                return new List<ElementId>();
                            }
                        }
                    }

                    // Computed inside the transaction but copied into the report only after Commit
                    // succeeds.
                    List<string> lostAnnotations = FindLostAnnotations(doc, annotations);
                    sub.Commit();
                    report.LostAnnotations.AddRange(lostAnnotations);
                    report.DoorsAcrossSplit += joins.Count;
                    report.VoidCutsRestored += voidCutsRestored;
                    report.VoidCutsLost += voidCutsLost;
                    report.LocationLineNotSet += locationLineFailures;
                    report.TopsConstrained += topsConstrained;
                    report.TopRefused += topsRefused;
                    // The chosen slot holds the original wall, so its id is included and
                    // PiecesCreated counts it too.
                    foreach (Wall pieceWall in pieceWalls)
                    {
                        if (pieceWall != null)
                            createdIds.Add(pieceWall.Id);
                    }
                    report.WallsSplit++;
                    report.PiecesCreated += createdIds.Count;
                    report.InsertsRehosted += moved.Count;
                    report.InsertsLeftAlone += leftAlone;
                    report.CreatedIds.AddRange(createdIds);
                    return createdIds;
                }
                catch (Exception ex)
                {
                    // Any unexpected exception rolls back, and is recorded as RefusedCreate with
                    // its formatted text.
                    try { sub.RollBack(); } catch { }
                    report.RefusedCreate++;
                    report.RefusedIds.Add(originalHostId);
                    if (report.FirstError.Length == 0)
                        report.FirstError = ErrorFormatter.Format(ex);
                    return new List<ElementId>();
                }
            }
        }

        /// <summary>
        /// involvingChosen selects which half of the host-neighbour pairs to process, so the two
        /// calls cover each pair exactly once. Pairs with a missing wall, or that are already
        /// joined, are skipped, and join failures are ignored.
        /// </summary>
        private static void JoinPieces(Document doc, List<InsertJoinPlan> joins, List<Wall> pieceWalls, int chosen, bool involvingChosen)
        {
            foreach (InsertJoinPlan plan in joins)
            {
                foreach (int other in plan.JoinedWallIndices)
                {
                    if ((plan.WallIndex == chosen || other == chosen) != involvingChosen)
                        continue;
                    Wall host = pieceWalls[plan.WallIndex];
                    Wall neighbour = pieceWalls[other];
                    if (host == null || neighbour == null)
                        continue;
                    try
                    {
                        if (!JoinGeometryUtils.AreElementsJoined(doc, host, neighbour))
                            JoinGeometryUtils.JoinGeometry(doc, host, neighbour);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// start and end are normalized spans on the original curve. Only ends that actually move
        /// are handled: end 0 when start &gt; 0, end 1 when end &lt; 1. Joins at those ends are
        /// briefly disallowed if currently allowed, then restored afterwards; ends where joins were
        /// already off stay off. Example: 0..0.6 touches only end 1.
        /// </summary>
        private static void TrimWallToSpan(Wall wall, Curve original, double start, double end)
        {
            var wallEnds = new List<int>();
            if (start > 1e-9)
                wallEnds.Add(0);
            if (end < 0.999999999)
                wallEnds.Add(1);
            if (wallEnds.Count == 0)
                return;
            List<int> joinable = wallEnds.Where(e => WallUtils.IsWallJoinAllowedAtEnd(wall, e)).ToList();
            foreach (int e in joinable)
                WallUtils.DisallowWallJoinAtEnd(wall, e);
            ((LocationCurve)wall.Location).Curve = CreateSubCurve(original, start, end, original.GetEndPoint(0).Z);
            foreach (int e in joinable)
                WallUtils.AllowWallJoinAtEnd(wall, e);
        }

        /// <summary>
        /// Records dependent dimensions, element tags and room or space tags that belong to a view.
        /// Each gets a label from its category and view name plus its reference count. An exception
        /// stops collection and keeps what was gathered.
        /// </summary>
        private static Dictionary<ElementId, KeyValuePair<string, int>> CaptureAnnotations(Document doc, Wall wall)
        {
            var result = new Dictionary<ElementId, KeyValuePair<string, int>>();
            try
            {
                foreach (ElementId dependentId in wall.GetDependentElements(null))
                {
                    Element el = doc.GetElement(dependentId);
                    if (el is Dimension || el is IndependentTag || el is SpatialElementTag)
                    {
                        View view = doc.GetElement(el.OwnerViewId) as View;
                        if (view != null)
                        {
                            string label = (el.Category != null ? el.Category.Name : LicenseStrings.hR()) + LicenseStrings.aiX() + view.Name + LicenseStrings.fn();
                            result[dependentId] = new KeyValuePair<string, int>(label, CountReferences(el));
                        }
                    }
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// An annotation is lost if it was deleted, reported by its label, or if it is a dimension
        /// that now has fewer references, reported by its label plus a suffix.
        /// </summary>
        private static List<string> FindLostAnnotations(Document doc, Dictionary<ElementId, KeyValuePair<string, int>> annotations)
        {
            var lost = new List<string>();
            foreach (KeyValuePair<ElementId, KeyValuePair<string, int>> entry in annotations)
            {
                Element el = doc.GetElement(entry.Key);
                if (el == null)
                    lost.Add(entry.Value.Key);
                else if (CountReferences(el) < entry.Value.Value)
                    lost.Add(entry.Value.Key + LicenseStrings.aix());
            }
            return lost;
        }

        /// <summary>
        /// Only non-spot dimensions report a count. Tags and spot dimensions return 0, so only
        /// their deletion is detected.
        /// </summary>
        private static int CountReferences(Element el)
        {
            if (el is SpotDimension)
                return 0;
            Dimension dimension = el as Dimension;
            try
            {
                return dimension != null && dimension.References != null ? dimension.References.Size : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns true for the first insert that is not a FamilyInstance, including an id that
        /// resolves to no element. That is the same case SplitWall refuses as RefusedOtherInsert.
        /// It returns false when the wall is null or inserts cannot be read.
        /// </summary>
        public static bool TryGetInsertBlocker(Wall wall, out string description)
        {
            description = LicenseStrings.cv();
            if (wall == null)
                return false;
            ICollection<ElementId> insertIds;
            try { insertIds = wall.FindInserts(true, false, true, true); }
            catch { return false; }
            if (insertIds == null)
                return false;
            foreach (ElementId insertId in insertIds)
            {
                Element el = wall.Document.GetElement(insertId);
                if (!(el is FamilyInstance))
                {
                    description = Describe(el);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lists every insert, including ones hosted by other elements. A FamilyInstance's span
        /// comes from CaptureInsert, falling back to its bounding box. Other elements try opening
        /// boundaries, then their bounding box. Known spans are widened by MaxInsertSpan and not
        /// clamped.
        /// </summary>
        public static List<InsertOpening> GetInsertSpans(Wall wall)
        {
            var spans = new List<InsertOpening>();
            if (wall == null)
                return spans;
            LocationCurve lc = wall.Location as LocationCurve;
            Curve curve = lc != null ? lc.Curve : null;
            if (curve == null)
                return spans;
            ICollection<ElementId> insertIds;
            try { insertIds = wall.FindInserts(true, false, true, true); }
            catch { return spans; }
            if (insertIds == null)
                return spans;

            double margin = MaxInsertSpan / Math.Max(curve.Length, 1e-9);
            foreach (ElementId insertId in insertIds)
            {
                Element el = wall.Document.GetElement(insertId);
                var opening = new InsertOpening { Name = Describe(el) };
                try
                {
                    Element host = el is FamilyInstance hosted ? hosted.Host : null;
                    opening.HostsWall = host != null && ElementIdHelper.IdInt(host.Id) == ElementIdHelper.IdInt(wall.Id);
                }
                catch
                {
                    opening.HostsWall = false;
                }
                double start = -1.0;
                double end = 2.0;
                bool found;
                FamilyInstance instance = el as FamilyInstance;
                if (instance != null)
                {
                    InsertPlacement placement = CaptureInsert(instance, curve);
                    if (placement != null)
                    {
                        start = placement.RangeStart;
                        end = placement.RangeEnd;
                        found = true;
                    }
                    else
                    {
                        found = TryGetBoundingBoxSpan(el, curve, out start, out end);
                    }
                }
                else
                {
                    found = TryGetOpeningSpan(el, curve, out start, out end) || TryGetBoundingBoxSpan(el, curve, out start, out end);
                }
                if (!found)
                {
                    start = -1.0;
                    end = 2.0;
                }
                opening.HasRange = found;
                opening.StartOffset = found ? start - margin : start;
                opening.EndOffset = found ? end + margin : end;
                spans.Add(opening);
            }
            return spans;
        }

        /// <summary>
        /// Keeps spans of inserts hosted by this wall, plus those with unknown extent. Inserts
        /// hosted elsewhere with a known span are left out.
        /// </summary>
        public static List<double[]> GetInsertRanges(Wall wall)
        {
            var ranges = new List<double[]>();
            foreach (InsertOpening opening in GetInsertSpans(wall))
            {
                if (opening.HostsWall || !opening.HasRange)
                    ranges.Add(new double[] { opening.StartOffset, opening.EndOffset });
            }
            return ranges;
        }

        /// <summary>
        /// Builds a label from category and type name (instance name for non-instances). It falls
        /// back to whichever part is non-empty, then to the .NET type name. Read errors are
        /// swallowed.
        /// </summary>
        private static string Describe(Element el)
        {
            if (el == null)
                return LicenseStrings.aiY();
            string category = LicenseStrings.cv();
            try
            {
                if (el.Category != null)
                    category = el.Category.Name;
            }
            catch { }
            string name = LicenseStrings.cv();
            try
            {
                FamilyInstance fi = el as FamilyInstance;
                if (fi != null && fi.Symbol != null)
                    name = fi.Symbol.Name;
                else
                    name = el.Name;
            }
            catch { }
            if (category.Length > 0 && name.Length > 0)
                return category + LicenseStrings.JY() + name;
            if (category.Length > 0)
                return category;
            if (name.Length > 0)
                return name;
            return el.GetType().Name;
        }

        /// <summary>
        /// Uses the rectangle points of a rectangular opening, or the endpoints of each boundary
        /// curve otherwise, and projects them onto the wall curve.
        /// </summary>
        private static bool TryGetOpeningSpan(Element el, Curve wallCurve, out double t0, out double t1)
        {
            t0 = 0.0; t1 = 0.0;
            Opening opening = el as Opening;
            if (opening == null)
                return false;
            var points = new List<XYZ>();
            try
            {
                if (opening.IsRectBoundary)
                {
                    IList<XYZ> rect = opening.BoundaryRect;
                    if (rect != null)
                    {
                        foreach (XYZ point in rect)
                        {
                            if (point != null)
                                points.Add(point);
                        }
                    }
                }
                else
                {
                    CurveArray boundary = opening.BoundaryCurves;
                    if (boundary != null)
                    {
                        foreach (Curve c in boundary)
                        {
                            if (c != null)
                            {
                                points.Add(c.GetEndPoint(0));
                                points.Add(c.GetEndPoint(1));
                            }
                        }
                    }
                }
            }
            catch
            {
                return false;
            }
            if (points.Count == 0)
                return false;
            return TryProjectSpan(points, wallCurve, out t0, out t1);
        }

        /// <summary>
        /// Only the four bottom corners are used, because TryProjectSpan flattens Z anyway. The box
        /// is axis-aligned in model space, so on a rotated wall the span can be wider than the
        /// element.
        /// </summary>
        private static bool TryGetBoundingBoxSpan(Element el, Curve wallCurve, out double t0, out double t1)
        {
            t0 = 0.0; t1 = 0.0;
            if (el == null) return false;
            BoundingBoxXYZ bb;
            try { bb = el.get_BoundingBox(null); }
            catch { return false; }
            if (bb == null) return false;
            var verts = new List<XYZ>
            {
                new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
            };
            return TryProjectSpan(verts, wallCurve, out t0, out t1);
        }

        /// <summary>
        /// Reads fine-detail visible geometry and returns endpoints of every solid edge, or
        /// whatever was collected before an exception.
        /// </summary>
        private static List<XYZ> CollectSolidPoints(FamilyInstance instance)
        {
            var points = new List<XYZ>();
            try
            {
                var options = new Options { ComputeReferences = false, IncludeNonVisibleObjects = false, DetailLevel = ViewDetailLevel.Fine };
                CollectPoints(instance.get_Geometry(options), points, 0);
            }
            catch { }
            return points;
        }

        /// <summary>
        /// Recurses into nested instances at most three levels deep and stops past 20000 points.
        /// Solids with volume 1e-9 or less are skipped.
        /// </summary>
        private static void CollectPoints(GeometryElement geometry, List<XYZ> points, int depth)
        {
            if (geometry == null || depth > 3 || points.Count > 20000)
                return;
            foreach (GeometryObject obj in geometry)
            {
                GeometryInstance nested = obj as GeometryInstance;
                if (nested != null)
                {
                    GeometryElement nestedGeometry = null;
                    try { nestedGeometry = nested.GetInstanceGeometry(); }
                    catch { }
                    CollectPoints(nestedGeometry, points, depth + 1);
                    continue;
                }
                Solid solid = obj as Solid;
                if (solid == null)
                    continue;
                double volume;
                try { volume = solid.Volume; }
                catch { continue; }
                if (volume <= 1e-9)
                    continue;
                try
                {
                    foreach (Edge edge in solid.Edges)
                    {
                        Curve edgeCurve = edge.AsCurve();
                        if (edgeCurve == null)
                            continue;
                        points.Add(edgeCurve.GetEndPoint(0));
                        points.Add(edgeCurve.GetEndPoint(1));
                        if (points.Count > 20000)
                            return;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Prefers solid-edge points of a family instance and falls back to the element's bounding
        /// box.
        /// </summary>
        private static bool TryGetVoidSpan(Element el, Curve wallCurve, out double t0, out double t1)
        {
            t0 = 0.0; t1 = 0.0;
            if (el == null)
                return false;
            FamilyInstance instance = el as FamilyInstance;
            if (instance != null)
            {
                List<XYZ> points = CollectSolidPoints(instance);
                if (points.Count > 0 && TryProjectSpan(points, wallCurve, out t0, out t1))
                    return true;
            }
            return TryGetBoundingBoxSpan(el, wallCurve, out t0, out t1);
        }

        /// <summary>
        /// Overlap of open intervals, order-insensitive. Touching spans do not overlap: [0,0.5] and
        /// [0.5,1] give 0.5 &gt; 0.5, which is false, while [0.4,0.6] and [0.5,1] give 0.6 &gt;
        /// 0.5, which is true.
        /// </summary>
        private static bool Overlaps(double a0, double a1, double b0, double b1)
        {
            double low = Math.Max(Math.Min(a0, a1), Math.Min(b0, b1));
            return Math.Min(Math.Max(a0, a1), Math.Max(b0, b1)) > low;
        }

        /// <summary>
        /// Each point is moved to the curve's start height and projected onto the curve. The span
        /// is the smallest and largest normalized parameter found. It returns false when no point
        /// projects.
        /// </summary>
        private static bool TryProjectSpan(IList<XYZ> verts, Curve wallCurve, out double t0, out double t1)
        {
            t0 = 0.0; t1 = 0.0;
            double z = wallCurve.GetEndPoint(0).Z;
            double minP = double.MaxValue, maxP = double.MinValue;
            foreach (XYZ vert in verts)
            {
                if (vert == null)
                    continue;
                IntersectionResult hit;
                try { hit = wallCurve.Project(new XYZ(vert.X, vert.Y, z)); }
                catch { continue; }
                if (hit == null)
                    continue;
                double proj = NormalizeParameter(wallCurve, hit.Parameter);
                if (proj < minP) minP = proj;
                if (proj > maxP) maxP = proj;
            }
            if (minP > maxP)
                return false;
            t0 = minP;
            t1 = maxP;
            return true;
        }

        /// <summary>
        /// Returns null for instances without a point location or symbol, when no span can be
        /// found, or on any exception. Solid edges are tried before the bounding box.
        /// </summary>
        private static InsertPlacement CaptureInsert(FamilyInstance instance, Curve wallCurve)
        {
            try
            {
                LocationPoint lp = instance.Location as LocationPoint;
                if (lp == null)
                    return null;
                var placement = new InsertPlacement
                {
                    Instance = instance,
                    Symbol = instance.Symbol,
                    Origin = lp.Point,
                    Level = instance.Document.GetElement(instance.LevelId) as Level,
                    FacingFlipped = instance.FacingFlipped,
                    HandFlipped = instance.HandFlipped,
                };
                try { placement.HostId = instance.Host != null ? instance.Host.Id : ElementId.InvalidElementId; }
                catch { placement.HostId = ElementId.InvalidElementId; }
                if (placement.Symbol == null)
                    return null;
                double t0, t1;
                List<XYZ> points = CollectSolidPoints(instance);
                if (points.Count == 0 || !TryProjectSpan(points, wallCurve, out t0, out t1))
                {
                    if (!TryGetBoundingBoxSpan(instance, wallCurve, out t0, out t1))
                        return null;
                }
                placement.RangeStart = t0;
                placement.RangeEnd = t1;
                return placement;
            }
            catch
            {
                return null;
            }
        }

        private static bool IsWorkPlaneBased(InsertPlacement insert)
        {
            Family family = insert.Symbol != null ? insert.Symbol.Family : null;
            return family != null && family.FamilyPlacementType == FamilyPlacementType.WorkPlaneBased;
        }

        /// <summary>
        /// Activates the symbol if needed, places a new instance at the old origin and level on the
        /// target wall, and matches both flips. It then copies parameters and fails if any names
        /// differ, listing up to four. Next it aligns the workset and fails on more than 10 mm plan
        /// drift, reported in mm at 304.8 per foot. Finally it fails if the copy has no host, or
        /// landed on the original wall or another element.
        /// </summary>
        private static bool RecreateInsert(Document doc, InsertPlacement insert, Wall host, ElementId originalHostId, out string error)
        {
            error = LicenseStrings.cv();
            try
            {
                if (!insert.Symbol.IsActive)
                {
                    insert.Symbol.Activate();
                    doc.Regenerate();
                }
                FamilyInstance created = doc.Create.NewFamilyInstance(insert.Origin, insert.Symbol, host, insert.Level, StructuralType.NonStructural);
                if (created == null)
                {
                    error = LicenseStrings.aiy();
                    return false;
                }
                doc.Regenerate();
                try
                {
                    if (created.FacingFlipped != insert.FacingFlipped)
                        created.flipFacing();
                }
                catch { }
                try
                {
                    if (created.HandFlipped != insert.HandFlipped)
                        created.flipHand();
                }
                catch { }

                ParameterCopier.CopyResult copy = ParameterCopier.CopyParameters(insert.Instance, created);
                List<string> mismatched = ParameterCopier.FindMismatchedNames(created, copy);
                if (mismatched.Count > 0)
                    mismatched = ParameterCopier.ListDifferences(insert.Instance, created, copy, mismatched);
                if (mismatched.Count > 0)
                {
                    error = string.Concat(LicenseStrings.aiZ(), string.Join(LicenseStrings.gu(), mismatched.Take(4)));
                    return false;
                }

                try
                {
                    if (doc.IsWorkshared)
                    {
                        Parameter sourceWorkset = insert.Instance.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                        Parameter targetWorkset = created.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                        if (sourceWorkset != null && targetWorkset != null && !targetWorkset.IsReadOnly && targetWorkset.AsInteger() != sourceWorkset.AsInteger())
                            targetWorkset.Set(sourceWorkset.AsInteger());
                    }
                }
                catch { }
                doc.Regenerate();

                LocationPoint location = created.Location as LocationPoint;
                if (location == null)
                {
                    error = LicenseStrings.aiz();
                    return false;
                }
                double drift = new XYZ(location.Point.X - insert.Origin.X, location.Point.Y - insert.Origin.Y, 0.0).GetLength();
                if (drift > InsertMoveTolFt)
                {
                    error = string.Concat(LicenseStrings.aJA(), Math.Round(drift * 304.8).ToString(), LicenseStrings.aJa());
                    return false;
                }
                if (created.Host == null)
                {
                    string placementType = LicenseStrings.cv();
                    try
                    {
                        if (insert.Symbol != null && insert.Symbol.Family != null)
                            placementType = string.Concat(LicenseStrings.aJB(), insert.Symbol.Family.FamilyPlacementType.ToString(), LicenseStrings.Ej());
                    }
                    catch { }
                    error = string.Concat(LicenseStrings.aJb(), Describe(insert.Instance), LicenseStrings.aJC(), placementType);
                    return false;
                }
                if (created.Host.Id != host.Id)
                {
                    bool backOnOriginal = originalHostId != null && created.Host.Id == originalHostId;
                    error = backOnOriginal
                        ? LicenseStrings.aJd()
                        : string.Concat(new string[]
                        {
                            LicenseStrings.aJc(), Describe(created.Host), LicenseStrings.gl(), ElementIdHelper.IdString(created.Host.Id),
                            LicenseStrings.aJD(), ElementIdHelper.IdString(host.Id), LicenseStrings.Ej(),
                        });
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ErrorFormatter.Format(ex);
                return false;
            }
        }

        /// <summary>
        /// t0 and t1 are normalized, since Evaluate is called with true. Lines are flattened to z
        /// and return null when shorter than 0.0001. Arcs are rebuilt through start, end and the
        /// parameter midpoint. Other curves are bounded in raw parameters and shifted so their
        /// start sits at z. Any exception gives null.
        /// </summary>
        private static Curve CreateSubCurve(Curve curve, double t0, double t1, double z)
        {
            try
            {
                XYZ start = curve.Evaluate(t0, true);
                XYZ end = curve.Evaluate(t1, true);
                if (curve is Line)
                {
                    XYZ flatStart = new XYZ(start.X, start.Y, z);
                    XYZ flatEnd = new XYZ(end.X, end.Y, z);
                    if (flatStart.DistanceTo(flatEnd) < 0.0001)
                        return null;
                    return Line.CreateBound(flatStart, flatEnd);
                }
                XYZ middle = curve.Evaluate((t0 + t1) * 0.5, true);
                if (curve is Arc)
                    return Arc.Create(new XYZ(start.X, start.Y, z), new XYZ(end.X, end.Y, z), new XYZ(middle.X, middle.Y, z));
                double p0 = curve.GetEndParameter(0);
                double p1 = curve.GetEndParameter(1);
                Curve copy = curve.Clone();
                copy.MakeBound(p0 + t0 * (p1 - p0), p0 + t1 * (p1 - p0));
                return copy.CreateTransformed(Transform.CreateTranslation(new XYZ(0.0, 0.0, z - copy.GetEndPoint(0).Z)));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns -1 when projection fails, a value that matches no piece span.
        /// </summary>
        private static double ProjectParameter(Curve curve, XYZ point)
        {
            try
            {
                IntersectionResult hit = curve.Project(point);
                return hit == null ? -1.0 : NormalizeParameter(curve, hit.Parameter);
            }
            catch
            {
                return -1.0;
            }
        }

        /// <summary>
        /// Samples the insert's span every 25 mm, at its bounding box mid-height, with horizontal
        /// probes through the wall. Each probe runs wall width plus 1 ft to each side, and only
        /// probes found missing the unsplit wall's solid are kept. Example: on a 20 ft wall the
        /// step is 0.082 / 20 = 0.0041. Any exception empties the list.
        /// </summary>
        private static List<Line> BuildClearanceLines(Wall wall, Curve wallCurve, InsertPlacement insert)
        {
            var lines = new List<Line>();
            try
            {
                Line line = wallCurve as Line;
                if (line == null || insert == null || insert.Instance == null)
                    return lines;
                BoundingBoxXYZ bb = insert.Instance.get_BoundingBox(null);
                if (bb == null)
                    return lines;
                double midZ = (bb.Min.Z + bb.Max.Z) * 0.5;
                XYZ direction = line.Direction;
                XYZ normal = new XYZ(-direction.Y, direction.X, 0.0).Normalize();
                double reach = wall.Width + 1.0;
                double length = wallCurve.Length;
                if (length < 1e-6)
                    return lines;
                double step = UnitConverter.FromMillimeters(25.0) / length;
                double start = Math.Max(0.0, insert.RangeStart);
                double end = Math.Min(1.0, insert.RangeEnd);
                for (double t = start; t <= end + 1e-12; t += step)
                {
                    XYZ onCurve = wallCurve.Evaluate(Math.Min(t, 1.0), true);
                    XYZ centre = new XYZ(onCurve.X, onCurve.Y, midZ);
                    Line probe = Line.CreateBound(centre - normal * reach, centre + normal * reach);
                    if (IntersectsSolid(wall, probe) == false)
                        lines.Add(probe);
                }
            }
            catch
            {
                lines.Clear();
            }
            return lines;
        }

        /// <summary>
        /// Tri-state result: true if any top-level solid holds more than 1 mm of the line, false if
        /// all solids were tested without that, and null if geometry is unreadable, has no solid
        /// with volume, or an intersection throws. Nested instance geometry is not examined.
        /// </summary>
        private static bool? IntersectsSolid(Element el, Line line)
        {
            GeometryElement geometry;
            try
            {
                geometry = el.get_Geometry(new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine });
            }
            catch
            {
                return null;
            }
            if (geometry == null)
                return null;
            var options = new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside };
            bool anySolid = false;
            foreach (GeometryObject obj in geometry)
            {
                Solid solid = obj as Solid;
                if (solid == null || solid.Volume <= 1e-9)
                    continue;
                anySolid = true;
                try
                {
                    SolidCurveIntersection hits = solid.IntersectWithCurve(line, options);
                    if (hits == null)
                        continue;
                    for (int i = 0; i < hits.SegmentCount; i++)
                    {
                        if (hits.GetCurveSegment(i).Length > UnitConverter.FromMillimeters(1.0))
                            return true;
                    }
                }
                catch
                {
                    return null;
                }
            }
            if (!anySolid)
                return null;
            return false;
        }

        /// <summary>
        /// An unknown result counts as a possible hit.
        /// </summary>
        private static bool MayIntersect(Element el, Line line)
        {
            return IntersectsSolid(el, line) != false;
        }

        /// <summary>
        /// Maps a raw curve parameter to 0..1, clamped, and returns 0 for a degenerate range.
        /// Example: endpoints 2 and 6 with parameter 5 give 0.75.
        /// </summary>
        private static double NormalizeParameter(Curve curve, double parameter)
        {
            double p0 = curve.GetEndParameter(0);
            double p1 = curve.GetEndParameter(1);
            if (Math.Abs(p1 - p0) < 1e-12)
                return 0.0;
            return Math.Max(0.0, Math.Min(1.0, (parameter - p0) / (p1 - p0)));
        }

        /// <summary>
        /// These readers return the given default, or an invalid id, when the parameter is missing
        /// or reading throws, so snapshot steps never abort the split.
        /// </summary>
        private static ElementId GetElementIdParam(Element el, BuiltInParameter bip)
        {
            try
            {
                Parameter p = el.get_Parameter(bip);
                return p != null ? p.AsElementId() ?? ElementId.InvalidElementId : ElementId.InvalidElementId;
            }
            catch
            {
                return ElementId.InvalidElementId;
            }
        }

        private static double GetDoubleParam(Element el, BuiltInParameter bip, double def)
        {
            try
            {
                Parameter p = el.get_Parameter(bip);
                return p != null ? p.AsDouble() : def;
            }
            catch
            {
                return def;
            }
        }

        private static int GetIntParam(Element el, BuiltInParameter bip, int def)
        {
            try
            {
                Parameter p = el.get_Parameter(bip);
                return p != null ? p.AsInteger() : def;
            }
            catch
            {
                return def;
            }
        }

        private static string GetStringParam(Element el, BuiltInParameter bip)
        {
            try
            {
                Parameter p = el.get_Parameter(bip);
                return p != null ? p.AsString() ?? LicenseStrings.cv() : LicenseStrings.cv();
            }
            catch
            {
                return LicenseStrings.cv();
            }
        }

        /// <summary>
        /// These writers silently skip missing or read-only parameters and swallow exceptions, so a
        /// failed copy is never reported.
        /// </summary>
        private static void SetIntParam(Element el, BuiltInParameter bip, int value)
        {
            try
            {
                Parameter p = el.get_Parameter(bip);
                if (p != null && !p.IsReadOnly)
                    p.Set(value);
            }
            catch { }
        }

        private static void SetDoubleParam(Element el, BuiltInParameter bip, double value)
        {
            try
            {
                Parameter p = el.get_Parameter(bip);
                if (p != null && !p.IsReadOnly)
                    p.Set(value);
            }
            catch { }
        }

        private static void SetElementIdParam(Element el, BuiltInParameter bip, ElementId value)
        {
            // Invalid ids are never written, so an unset source value leaves the piece's own value
            // in place.
            if (value == null || value == ElementId.InvalidElementId)
                return;
            try
            {
                Parameter p = el.get_Parameter(bip);
                if (p != null && !p.IsReadOnly)
                    p.Set(value);
            }
            catch { }
        }

        private static void SetStringParam(Element el, BuiltInParameter bip, string value)
        {
            try
            {
                Parameter p = el.get_Parameter(bip);
                if (p != null && !p.IsReadOnly)
                    p.Set(value ?? LicenseStrings.cv());
            }
            catch { }
        }
    }
}
