/*
 * Splits one Revit wall into several new walls along normalized ranges of its location curve (0 at
 * the start, 1 at the end), then deletes the original. SplitWall copies the original's type,
 * levels, height, flip, location line, phases, workset, comments and void cuts onto each piece,
 * and re-creates each hosted family instance on the piece that covers it. Inserts that cross a cut
 * either refuse the split or, depending on the straddle option, go to one chosen piece that may be
 * stretched over the cut. All of this runs in one sub-transaction that is rolled back on any
 * refusal. Outcomes are tallied in the shared WallSplitReport. The insert-range helpers project
 * geometry onto the wall curve for callers choosing where to cut.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alignment;
using App.Resources;
using ElementPlacement;
using PELBEZA.Models;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace WallSplitting
{
    public static class WallSplitter2
    {
        /// <summary>
        /// Levels come back sorted by ascending project elevation, which FindLevelForElevation
        /// needs so that its first match is the lowest qualifying level. Any exception yields an
        /// empty list.
        /// </summary>
        public static List<Level> GetLevels(Document doc) { try { return (from level in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>() where level != null && level.IsValidObject orderby level.ProjectElevation select level).ToList(); } catch { return new List<Level>(); } }

        /// <summary>
        /// Assumes levels are in ascending elevation order. It picks the first level at or above
        /// elevation minus 1 mm, otherwise the highest readable level. Offset is the elevation
        /// above that level. With levels at 0 and 3000 mm, an elevation of 2999.5 mm picks 3000
        /// with offset −0.5 mm, and 3500 mm falls back to 3000 with offset +500 mm.
        /// </summary>
        public static bool FindLevelForElevation(IList<Level> levels, double elevation, out ElementId levelId, out double offset)
        {
            levelId = ElementId.InvalidElementId;
            offset = 0;
            if (levels == null || levels.Count == 0 || double.IsNaN(elevation)) return false;
            Level found = null;
            // The 1 mm slack lets a top that sits just under a level snap to it with a small
            // negative offset, rather than to the level below. Levels whose elevation throws are
            // skipped.
            foreach (Level level in levels) { double levelElevation; try { levelElevation = level.ProjectElevation; } catch { continue; } if (levelElevation >= elevation - Geometry2D.MmToFeet(1)) { found = level; break; } }
            if (found == null)
            {
                // Fallback when every level is below the target: walk down from the end to the
                // last level whose elevation can be read.
                for (int i = levels.Count - 1; i >= 0; i--) { try { double discard = levels[i].ProjectElevation; } catch { continue; } found = levels[i]; break; }
            }
            if (found == null) return false;
            try { offset = elevation - found.ProjectElevation; } catch { return false; }
            levelId = found.Id;
            return true;
        }

        /// <summary>
        /// First tries to tie the wall's top to a level with an offset. If no level is found, or
        /// the top-constraint parameter can't be written, it makes the wall unconnected with the
        /// given height. Returns false when neither works or anything throws.
        /// </summary>
        public static bool SetWallLevelAndHeight(Wall wall, IList<Level> levels, double topZ, double height)
        {
            if (wall == null) return false;
            try
            {
                ElementId topLevelId; double topOffset;
                if (FindLevelForElevation(levels, topZ, out topLevelId, out topOffset))
                {
                    Parameter topConstraint = wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE); if (topConstraint != null && !topConstraint.IsReadOnly) { topConstraint.Set(topLevelId); Parameter offsetParam = wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET); if (offsetParam != null && !offsetParam.IsReadOnly) offsetParam.Set(topOffset); return true; }
                }
                // The unconnected fallback refuses heights of 1 mm or less. It clears the top
                // constraint and top offset before setting the user height, so the height
                // parameter is what controls the wall.
                if (height <= Geometry2D.MmToFeet(1)) return false;
                Parameter constraintParam = wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE); if (constraintParam != null && !constraintParam.IsReadOnly) constraintParam.Set(ElementId.InvalidElementId);
                Parameter topOffsetParam = wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET); if (topOffsetParam != null && !topOffsetParam.IsReadOnly) topOffsetParam.Set(0.0);
                Parameter heightParam = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM); if (heightParam != null && !heightParam.IsReadOnly) return heightParam.Set(height);
                return false;
            }
            catch { return false; }
        }
 
        /// <summary>
        /// Returns the ids of the created pieces, or an empty list when the wall is refused. Each
        /// refusal increments one report counter and records the wall id. Work before the
        /// sub-transaction only reads the model. Every failure after it starts rolls the
        /// sub-transaction back, so the original wall is left untouched. The caller must already
        /// have an open transaction for the SubTransaction to start.
        /// </summary>
        public static List<ElementId> SplitWall(Document doc, Wall wall, IList<WallPieceSpec> pieceSpecs, WallSplitReport report, IList<Level> levels = null, WallSplitOptions options = null)
        {
            var result = new List<ElementId>();
            // WallsAttempted counts every call that passes the null checks, including walls
            // refused later.
            if (doc == null || wall == null || pieceSpecs == null || report == null) return result; report.WallsAttempted++;
            if (levels == null) levels = GetLevels(doc);
            ElementId wallId = wall.Id;
            LocationCurve location = wall.Location as LocationCurve; Curve curve = location != null ? location.Curve : null;
            if (curve == null || !curve.IsBound)
            {
                report.RefusedNoCurve++; report.RefusedIds.Add(wallId);
                return result;
            }
            // Walls in groups, pinned walls and stacked walls (or their members) are refused. If
            // reading one of these properties throws, that check is skipped and the split
            // continues.
            try { if (wall.GroupId != null && wall.GroupId != ElementId.InvalidElementId) {
                report.RefusedInGroup++; report.RefusedIds.Add(wallId); return result; } }
            catch { }
            try { if (wall.Pinned) {
                report.RefusedPinned++; report.RefusedIds.Add(wallId); return result; } }
            catch { }
            try { if (wall.IsStackedWallMember || wall.IsStackedWall) {
                report.RefusedStacked++; report.RefusedIds.Add(wallId); return result; } }
            catch { }
            // Drops null specs and ranges no longer than 1e-6, then sorts by T0. From here on,
            // piece index i means this sorted order, and starts, ends and newWalls are indexed the
            // same way.
            List<WallPieceSpec> pieces = (from spec in pieceSpecs where spec != null && spec.T1 - spec.T0 > 1e-06 orderby spec.T0 select spec).ToList(); if (pieces.Count == 0) { report.RefusedNoPiece++; report.RefusedIds.Add(wallId); return result; }
            // A base constraint that doesn't resolve to a Level refuses the wall, counted under
            // RefusedNoCurve with a note added.
            ElementId wallTypeId = wall.WallType.Id; ElementId baseLevelId = ReadElementId(wall, BuiltInParameter.WALL_BASE_CONSTRAINT); Level baseLevel = doc.GetElement(baseLevelId) as Level; if (baseLevel == null) { report.RefusedNoCurve++; report.Note("bičić 'Level' ne postoji u projektu."); report.RefusedIds.Add(wallId); return result; }
            // The original's properties are captured before anything is created, because the
            // original is deleted later and every piece is built from these values.
            double baseElevation = baseLevel.ProjectElevation; double baseOffset = ReadDouble(wall, BuiltInParameter.WALL_BASE_OFFSET, 0.0); bool flipped = false; try { flipped = wall.Flipped; } catch { }
            bool structural = ReadInteger(wall, BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT, 0) == 1; int locationLine = ReadInteger(wall, BuiltInParameter.WALL_KEY_REF_PARAM, -1); ElementId topConstraintId = ReadElementId(wall, BuiltInParameter.WALL_HEIGHT_TYPE);
            double topOffset = ReadDouble(wall, BuiltInParameter.WALL_TOP_OFFSET, 0.0); double height = ReadDouble(wall, BuiltInParameter.WALL_USER_HEIGHT_PARAM, 0.0);
            int roomBounding = ReadInteger(wall, BuiltInParameter.WALL_ATTR_ROOM_BOUNDING, 1); ElementId phaseDemolished = ReadElementId(wall, BuiltInParameter.PHASE_DEMOLISHED); ElementId phaseCreated = ReadElementId(wall, BuiltInParameter.PHASE_CREATED);
            string comments = ReadString(wall, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            // A workset id of −1 means "don't set one". It is used for non-workshared documents
            // and when the read fails.
            int worksetId = -1; try { if (doc.IsWorkshared && wall.WorksetId != null) worksetId = wall.WorksetId.IntegerValue; } catch { worksetId = -1; }
            var inserts = new List<InsertInfo>(); int insertsLeftAlone = 0; var voidCuts = new List<KeyValuePair<ElementId, double[]>>();
            // Each void cutting the wall is stored with its normalized range along the curve. If
            // the range can't be measured, −1..2 is stored, which overlaps every piece, so the cut
            // is offered to all of them.
            try { ICollection<ElementId> cutterIds = InstanceVoidCutUtils.GetCuttingVoidInstances(wall); if (cutterIds != null) foreach (ElementId cutterId in cutterIds) { double cutStart, cutEnd; if (!TryGetElementRange(doc.GetElement(cutterId), curve, out cutStart, out cutEnd)) { cutStart = -1; cutEnd = 2; } voidCuts.Add(new KeyValuePair<ElementId, double[]>(cutterId, new double[] { cutStart, cutEnd })); } } catch { }
            ICollection<ElementId> hostedIds = null; try { hostedIds = ((HostObject)wall).FindInserts(true, false, true, true); } catch { hostedIds = null; }
            // Any insert that isn't a FamilyInstance, or whose position and range can't be read,
            // refuses the whole wall. Inserts found on the wall but hosted by another element are
            // counted as left alone and aren't re-created.
            if (hostedIds != null) foreach (ElementId hostedId in hostedIds) { FamilyInstance instance = doc.GetElement(hostedId) as FamilyInstance; if (instance == null) { report.RefusedOtherInsert++; report.RefusedIds.Add(wallId); return result; } InsertInfo info = ReadInsert(instance, curve); if (info == null) { report.RefusedOtherInsert++; report.RefusedIds.Add(wallId); return result; } if (info.HostId == null || info.HostId == ElementId.InvalidElementId || ElementSelection.ToIdValue(info.HostId) != ElementSelection.ToIdValue(wallId)) { insertsLeftAlone++; continue; } inserts.Add(info); }
            // Tolerance is 0.5 mm expressed as a fraction of the curve length. For a 10 ft wall
            // that is about 0.00164/10 ≈ 0.000164. Starts and ends begin as copies of the piece
            // ranges and may later be widened for straddling inserts.
            StraddleMode straddle = options != null ? options.Straddle : StraddleMode.Refuse; double tolerance = 0.5 * Geometry2D.MmToFeet(1) / Math.Max(curve.Length, 1e-6); var starts = (from spec in pieces select spec.T0).ToList<double>(); var ends = (from spec in pieces select spec.T1).ToList<double>(); var plans = new List<InsertPlan>();
            // Each insert goes to the first piece that RangeMath.RangesOverlap accepts. If there
            // is none, the insert crosses a cut. Refuse mode or a curved wall refuses. Otherwise
            // the pieces the insert really overlaps are gathered, and at least two are needed.
            // Overhang picks the piece containing the insert point, or else the first touched
            // piece. Any other mode picks the touched piece with the lowest TopZ (NaN counts as
            // highest) and widens that piece's slice to cover the insert plus 10 mm, clamped to
            // 0..1. A plan records the target, its neighbours and the cut lines that must stay
            // clear later.
            foreach (var insert in inserts) { for (int i = 0; i < pieces.Count; i++) { if (RangeMath.RangesOverlap(insert.RangeStart, insert.RangeEnd, pieces[i].T0, pieces[i].T1, tolerance)) { insert.PieceIndex = i; break; } } if (insert.PieceIndex < 0) { if (straddle == StraddleMode.Refuse || !(curve is Line)) { report.RefusedInsertInCut++; report.RefusedIds.Add(wallId); return result; } var touched = new List<int>(); for (int j = 0; j < pieces.Count; j++) { if (insert.RangeEnd > pieces[j].T0 + tolerance && insert.RangeStart < pieces[j].T1 - tolerance) touched.Add(j); } if (touched.Count < 2) { report.RefusedInsertInCut++; report.RefusedIds.Add(wallId); return result; } int chosen; if (straddle == StraddleMode.Overhang) { double parameter = ParameterAlong(curve, insert.InsertPoint); chosen = touched.FirstOrDefault(index => parameter >= pieces[index].T0 - tolerance && parameter <= pieces[index].T1 + tolerance); if (!touched.Contains(chosen)) chosen = touched[0]; } else { chosen = touched.OrderBy(index => !double.IsNaN(pieces[index].TopZ) ? pieces[index].TopZ : double.MaxValue).First(); double margin = Geometry2D.MmToFeet(10) / Math.Max(curve.Length, 1e-6); starts[chosen] = Math.Max(0, Math.Min(starts[chosen], insert.RangeStart - margin)); ends[chosen] = Math.Min(1, Math.Max(ends[chosen], insert.RangeEnd + margin)); } insert.PieceIndex = chosen; var plan = new InsertPlan(); plan.Insert = insert; plan.TargetPieceIndex = chosen; plan.OtherPieceIndices = touched.Where(index => index != chosen).ToList<int>(); plan.CutLines = BuildCutLines(wall, curve, insert); if (plan.CutLines.Count == 0) { report.RefusedInsertInCut++; report.RefusedIds.Add(wallId); if (report.FirstError.Length == 0) report.FirstError = "အဝင်ပေါက် (" + DescribeElement(insert.Instance) + ") ကို ရိုက်နှက်ဖို့ ဖြတ်တဲ့အပိုင်းကို ဖန်တီးလို့မရ — တိုက်နှက်မှု မရှိဘဲ ဖောက်ထွင်း မကျော်ဖြတ်နိုင်။"; return result; } plans.Add(plan); } }
            using (SubTransaction sub = new SubTransaction(doc)) { sub.Start();
            try {
 // These counters are added to the report only after a commit, so a rolled-back attempt leaves
 // them out.
 int locationLineFailures = 0, topsConstrained = 0, topsRefused = 0, voidCutsRestored = 0, voidCutsLost = 0; var newWalls = new List<Wall>();
 // A slice that fails or is shorter than MinSegmentLength (50 mm) stores null instead of a wall,
 // which keeps newWalls aligned with piece indices. Height comes from the spec when positive,
 // otherwise from the original, with a floor of 1 mm. The slice is built at the base level's
 // elevation, and Wall.Create applies the base offset.
 for (int i = 0; i < pieces.Count; i++) { WallPieceSpec piece = pieces[i]; Curve pieceCurve = SliceCurve(curve, starts[i], ends[i], baseElevation); if (pieceCurve == null || pieceCurve.Length < MinSegmentLength) { newWalls.Add(null); continue; } double pieceHeight = piece.UnconnectedHeight > 0 ? piece.UnconnectedHeight : height; if (pieceHeight <= Geometry2D.MmToFeet(1)) pieceHeight = Geometry2D.MmToFeet(1); Wall newWall = Wall.Create(doc, pieceCurve, wallTypeId, baseLevelId, pieceHeight, baseOffset, flipped, structural); if (newWall == null) { newWalls.Add(null); continue; }
 // The location line is applied only if it was read from the original (≥ 0). Failures are counted,
 // not fatal.
 if (locationLine >= 0) { Parameter keyRef = newWall.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM); if (keyRef == null || keyRef.IsReadOnly) { locationLineFailures++; }
 else { try { keyRef.Set(locationLine); } catch { locationLineFailures++; } } }
 // A piece TopZ takes precedence over copying the original's top. The original's top constraint
 // and offset are copied only when the piece has neither a TopZ nor its own unconnected height.
 if (!double.IsNaN(piece.TopZ)) { if (SetWallLevelAndHeight(newWall, levels, piece.TopZ, pieceHeight)) topsConstrained++; else topsRefused++; }
 else if (piece.UnconnectedHeight <= 0 && topConstraintId != null && topConstraintId != ElementId.InvalidElementId) { SetElementId(newWall, BuiltInParameter.WALL_HEIGHT_TYPE, topConstraintId); SetDouble(newWall, BuiltInParameter.WALL_TOP_OFFSET, topOffset); }
 SetInteger(newWall, BuiltInParameter.WALL_ATTR_ROOM_BOUNDING, roomBounding); SetElementId(newWall, BuiltInParameter.PHASE_CREATED, phaseCreated); SetElementId(newWall, BuiltInParameter.PHASE_DEMOLISHED, phaseDemolished);
 if (!string.IsNullOrEmpty(comments)) SetString(newWall, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, comments);
 if (worksetId >= 0) SetInteger(newWall, BuiltInParameter.ELEM_PARTITION_PARAM, worksetId);
 newWalls.Add(newWall); }
 // An insert whose piece wasn't created would have no host, so that case also rolls back.
 if (newWalls.All(w => w == null)) { sub.RollBack(); report.RefusedCreate++; report.RefusedIds.Add(wallId); return new List<ElementId>(); }
 foreach (var insert in inserts) { if (newWalls[insert.PieceIndex] == null) { sub.RollBack(); report.RefusedCreate++; report.RefusedIds.Add(wallId); return new List<ElementId>(); } }
 // Regeneration can remove newly created walls, so each one is checked again for validity. Then
 // the same two conditions are checked as before.
 doc.Regenerate();
 for (int i = 0; i < newWalls.Count; i++) { Wall candidate = newWalls[i]; if (candidate != null) { bool valid; try { valid = candidate.IsValidObject && doc.GetElement(candidate.Id) != null; } catch { valid = false; } if (!valid) newWalls[i] = null; } }
 if (newWalls.All(w => w == null)) { sub.RollBack(); report.RefusedCreate++; report.RefusedIds.Add(wallId); report.Note("rozverigička nije pregenericičala widomine — nije podot od ogriza."); return new List<ElementId>(); }
 foreach (var insert in inserts) { if (newWalls[insert.PieceIndex] == null) { sub.RollBack(); report.RefusedCreate++; report.RefusedIds.Add(wallId); report.Note("Spojačka hugirza: pedrogriza vešker spinjagica, nije podot od ogriza."); return new List<ElementId>(); } }
 // Each straddle plan's target piece is joined to every other touched piece, so the stretched
 // piece can merge with the neighbours it overlaps. Join failures are ignored.
 foreach (var plan in plans) { foreach (int other in plan.OtherPieceIndices) { Wall target = newWalls[plan.TargetPieceIndex]; Wall neighbour = newWalls[other]; if (target != null && neighbour != null) { try { if (!JoinGeometryUtils.AreElementsJoined(doc, target, neighbour)) JoinGeometryUtils.JoinGeometry(doc, target, neighbour); } catch { } } } }
 // Every insert is re-created on its piece before the original is deleted. The first failure rolls
 // everything back, and only the first error text is kept in the report.
 foreach (var insert in inserts) { string error; if (!RehostInsert(doc, insert, newWalls[insert.PieceIndex], wallId, out error)) { sub.RollBack(); report.RefusedInsertFailed++; report.RefusedIds.Add(wallId); if (report.FirstError.Length == 0 && !string.IsNullOrEmpty(error)) report.FirstError = error; return new List<ElementId>(); } }
 try { doc.Delete(wallId); }
 catch (Exception deleteError) { sub.RollBack(); report.RefusedDelete++; report.RefusedIds.Add(wallId); if (report.FirstError.Length == 0) report.FirstError = ErrorMessages.SummarizeException(deleteError); return new List<ElementId>(); }

 // Each void that still exists is reapplied to every piece whose slice range overlaps the void's
 // stored range by a positive length. A cut that already exists counts as restored. Pieces that
 // can't take void cuts are skipped silently. An exception counts as lost.
 foreach (var cut in voidCuts) { Element cutter = null; try { cutter = doc.GetElement(cut.Key); } catch { } if (cutter == null) continue;
 for (int i = 0; i < pieces.Count; i++) { Wall pieceWall = newWalls[i]; if (pieceWall == null || !IntervalsOverlap(cut.Value[0], cut.Value[1], starts[i], ends[i])) continue; try { if (!InstanceVoidCutUtils.CanBeCutWithVoid(pieceWall)) continue; if (InstanceVoidCutUtils.InstanceVoidCutExists(pieceWall, cutter)) { voidCutsRestored++; continue; } InstanceVoidCutUtils.AddInstanceVoidCut(doc, pieceWall, cutter); voidCutsRestored++; } catch { voidCutsLost++; } } }

 // After regeneration, each cut line from a plan must pass through no piece. A probe that may hit
 // any piece refuses the wall. The report message differs depending on whether the blocking piece
 // is the plan's target or another piece. An unknown result counts as a hit.
 if (plans.Count > 0) { doc.Regenerate();
 foreach (var plan in plans) {
  string hitSide = null; for (int i = 0; i < newWalls.Count && hitSide == null; i++) { Wall pieceWall = newWalls[i]; if (pieceWall == null) continue; foreach (Line cutLine in plan.CutLines) if (MayIntersect(pieceWall, cutLine)) { hitSide = i == plan.TargetPieceIndex ? "поットхніц" : "пој"; break; } }
  if (hitSide != null) { sub.RollBack(); report.RefusedInsertInCut++; report.RefusedIds.Add(wallId); if (report.FirstError.Length == 0) report.FirstError = DescribeElement(plan.Insert.Instance) + " seizmičnog đubrišti se ољe " + hitSide + " seizmička — sied of neprebrijikog ovosamina đubrišti."; return new List<ElementId>(); } } }
 // Report totals are updated only after the commit succeeds. DoorsAcrossSplit counts the straddle
 // plans.
 sub.Commit();
 report.DoorsAcrossSplit += plans.Count; report.VoidCutsRestored += voidCutsRestored; report.VoidCutsLost += voidCutsLost;
 report.LocationLineNotSet += locationLineFailures; report.TopsConstrained += topsConstrained; report.TopRefused += topsRefused; foreach (Wall pieceWall in newWalls) { if (pieceWall != null) result.Add(pieceWall.Id); } report.WallsSplit++;
 report.PiecesCreated += result.Count; report.InsertsRehosted += inserts.Count; report.InsertsLeftAlone += insertsLeftAlone; report.CreatedIds.AddRange(result); return result; }
 catch (Exception ex) { try { sub.RollBack(); } catch { } report.RefusedCreate++; report.RefusedIds.Add(wallId); if (report.FirstError.Length == 0) report.FirstError = ErrorMessages.SummarizeException(ex); return new List<ElementId>(); } }
        }

        /// <summary>
        /// Returns a description of the first insert that isn't a FamilyInstance. SplitWall would
        /// refuse a wall with such an insert, so this lets a caller name it up front.
        /// </summary>
        public static bool TryGetNonFamilyInsertName(Wall wall, out string name) { name = ""; if (wall == null) return false; ICollection<ElementId> insertIds; try { insertIds = ((HostObject)wall).FindInserts(true, false, true, true); } catch { return false; } if (insertIds == null) return false; foreach (ElementId insertId in insertIds) { Element element = ((Element)wall).Document.GetElement(insertId); if (!(element is FamilyInstance)) { name = DescribeElement(element); return true; } } return false; }

        /// <summary>
        /// Returns one span per insert, with normalized start and end along the wall curve. Located
        /// spans are widened by ProbeSpacing (150 mm) on each side. On a 6 m wall (19.685 ft) the
        /// margin is 0.492/19.685 ≈ 0.025. Unlocated spans get −1..2, which covers the whole wall,
        /// with no margin.
        /// </summary>
        public static List<InsertSpan> GetInsertSpans(Wall wall)
        {
            var spans = new List<InsertSpan>(); if (wall == null) return spans; LocationCurve location = wall.Location as LocationCurve; Curve curve = location != null ? location.Curve : null; if (curve == null) return spans; ICollection<ElementId> insertIds; try { insertIds = ((HostObject)wall).FindInserts(true, false, true, true); } catch { return spans; } if (insertIds == null) return spans;
            double margin = ProbeSpacing / Math.Max(curve.Length, 1e-9);
            foreach (ElementId insertId in insertIds)
            {
                Element element = wall.Document.GetElement(insertId); var span = new InsertSpan { Label = DescribeElement(element) };
                // HostedOnWall is true only for family instances whose Host id equals this wall's
                // id. Any failure reading the host leaves it false.
                try { Element host = element is FamilyInstance ? ((FamilyInstance)element).Host : null; span.HostedOnWall = host != null && ElementSelection.ToIdValue(host.Id) == ElementSelection.ToIdValue(wall.Id); } catch { span.HostedOnWall = false; }
                double start = -1, end = 2; FamilyInstance instance = element as FamilyInstance; bool found;
                // Family instances are measured by solid geometry and then by bounding box. Other
                // inserts are measured by opening boundary and then by bounding box.
                if (instance != null) { InsertInfo info = ReadInsert(instance, curve); if (info != null) { start = info.RangeStart; end = info.RangeEnd; found = true; } else found = TryGetBoundingBoxRange(element, curve, out start, out end); }
                else { found = TryGetOpeningRange(element, curve, out start, out end) || TryGetBoundingBoxRange(element, curve, out start, out end); }
                if (found == false) { start = -1; end = 2; }
                span.Found = found; span.StartParameter = found ? start - margin : start; span.EndParameter = found ? end + margin : end; spans.Add(span);
            }
            return spans;
        }

        /// <summary>
        /// Keeps spans of inserts hosted on this wall, plus spans that couldn't be located. Located
        /// inserts hosted elsewhere are excluded.
        /// </summary>
        public static List<double[]> GetInsertRanges(Wall wall) { var ranges = new List<double[]>(); foreach (var span in GetInsertSpans(wall)) if (span.HostedOnWall || !span.Found) ranges.Add(new double[] { span.StartParameter, span.EndParameter }); return ranges; }

        /// <summary>
        /// Pieces shorter than this are not created.
        /// </summary>
        public static readonly double MinSegmentLength = Geometry2D.MmToFeet(50);
        /// <summary>
        /// Maximum horizontal drift allowed between an insert and its re-created copy.
        /// </summary>
        private static readonly double InsertPositionTolerance = Geometry2D.MmToFeet(10);
        /// <summary>
        /// Also the margin GetInsertSpans adds on each side of a located insert.
        /// </summary>
        public static readonly double ProbeSpacing = Geometry2D.MmToFeet(150);

        /// <summary>
        /// PieceIndex stays −1 until SplitWall assigns a piece. RangeStart and RangeEnd are
        /// normalized positions along the original curve.
        /// </summary>
        private sealed class InsertInfo { public FamilyInstance Instance; public FamilySymbol Symbol; public XYZ InsertPoint; public Level Level; public bool FacingFlipped, HandFlipped; public ElementId HostId = ElementId.InvalidElementId; public double RangeStart, RangeEnd; public int PieceIndex = -1; }
        /// <summary>
        /// CutLines are probes that passed through the insert's opening in the original wall. They
        /// must still pass clear of every piece after the split.
        /// </summary>
        private sealed class InsertPlan { public InsertInfo Insert; public int TargetPieceIndex; public List<int> OtherPieceIndices = new List<int>(); public List<Line> CutLines = new List<Line>(); }

        /// <summary>
        /// Builds a label from category and symbol or element name, joined by
        /// StringTable.CachedString983(). It falls back to whichever part is non-empty, then to the
        /// .NET type name.
        /// </summary>
        private static string DescribeElement(Element element) { if (element == null) return "(پینیکل)"; string category = ""; try { if (element.Category != null) category = element.Category.Name; } catch { } string name = ""; try { FamilyInstance instance = element as FamilyInstance; if (instance != null && instance.Symbol != null) name = instance.Symbol.Name; else name = element.Name; } catch { } if (category.Length > 0 && name.Length > 0) return category + StringTable.CachedString983() + name; if (category.Length > 0) return category; if (name.Length > 0) return name; return element.GetType().Name; }

        /// <summary>
        /// Only Opening elements are handled. Points come from the rectangle corners or from each
        /// boundary curve's endpoints.
        /// </summary>
        private static bool TryGetOpeningRange(Element element, Curve curve, out double start, out double end)
        {
            start = 0; end = 0; Opening opening = element as Opening; if (opening == null) return false;
            List<XYZ> points = new List<XYZ>();
            try
            {
                if (opening.IsRectBoundary) { var rect = opening.BoundaryRect; if (rect != null) foreach (XYZ corner in rect) if (corner != null) points.Add(new XYZ(corner.X, corner.Y, corner.Z)); }
                else { var boundary = opening.BoundaryCurves; if (boundary != null) foreach (Curve edge in boundary) if (edge != null) { points.Add(new XYZ(edge.GetEndPoint(0).X, edge.GetEndPoint(0).Y, edge.GetEndPoint(0).Z)); points.Add(new XYZ(edge.GetEndPoint(1).X, edge.GetEndPoint(1).Y, edge.GetEndPoint(1).Z)); } }
            }
            catch { return false; } if (points.Count == 0) return false;
            return TryProjectPoints(points, curve, out start, out end);
        }

        /// <summary>
        /// Only the four bottom corners are used. TryProjectPoints flattens every point to the
        /// curve's height, so the top corners would add nothing. The null view means model
        /// geometry.
        /// </summary>
        private static bool TryGetBoundingBoxRange(Element element, Curve curve, out double start, out double end)
        {
            start = 0; end = 0; if (element == null) return false; BoundingBoxXYZ box; try { box = element.get_BoundingBox(null); } catch { return false; }
            if (box == null) return false;
            var corners = new List<XYZ> { new XYZ(box.Min.X, box.Min.Y, box.Min.Z), new XYZ(box.Max.X, box.Min.Y, box.Min.Z), new XYZ(box.Min.X, box.Max.Y, box.Min.Z), new XYZ(box.Max.X, box.Max.Y, box.Min.Z) };
            return TryProjectPoints(corners, curve, out start, out end);
        }

        /// <summary>
        /// Uses fine detail so the measured range follows the real solids. Any failure yields
        /// whatever points were gathered so far.
        /// </summary>
        private static List<XYZ> CollectSolidPoints(FamilyInstance instance)
        {
            var points = new List<XYZ>();
            try
            {
                Options geometryOptions = new Options { ComputeReferences = false, IncludeNonVisibleObjects = false, DetailLevel = ViewDetailLevel.Fine };
                CollectSolidPoints(instance.get_Geometry(geometryOptions), points, 0);
            }
            catch { }
            return points;
        }

        private static void CollectSolidPoints(GeometryElement geometry, List<XYZ> points, int depth)
        {
            // Recursion stops below depth 3 nested instances, and once just over 20000 points are
            // gathered. The count is checked after each edge's pair of points, so it can overshoot
            // by one.
            if (geometry == null || depth > 3 || points.Count > 20000) return;
            foreach (GeometryObject geometryObject in geometry)
            {
                if (geometryObject is GeometryInstance geometryInstance) { GeometryElement nested = null; try { nested = geometryInstance.GetInstanceGeometry(); } catch { } CollectSolidPoints(nested, points, depth + 1); continue; }
                // Zero-volume solids are skipped. Only edge endpoints are taken, so a curved edge
                // contributes its two ends but not its bulge.
                Solid solid = geometryObject as Solid; if (solid == null) continue; double volume; try { volume = solid.Volume; } catch { continue; } if (volume <= 1e-9) continue;
                try { foreach (Edge edge in solid.Edges) { Curve edgeCurve = edge.AsCurve(); if (edgeCurve == null) continue; points.Add(edgeCurve.GetEndPoint(0)); points.Add(edgeCurve.GetEndPoint(1)); if (points.Count > 20000) return; } }
                catch { }
            }
        }

        private static bool TryGetElementRange(Element element, Curve curve, out double start, out double end)
        {
            start = 0; end = 0; if (element == null) return false;
            FamilyInstance instance = element as FamilyInstance;
            if (instance != null) { List<XYZ> points = CollectSolidPoints(instance); if (points.Count > 0 && TryProjectPoints(points, curve, out start, out end)) return true; }
            return TryGetBoundingBoxRange(element, curve, out start, out end);
        }

        /// <summary>
        /// Order of each pair doesn't matter, and overlap must be strictly positive. For [0, 0.5]
        /// and [0.5, 1] the low end is 0.5 and the high end is 0.5, so touching ranges don't
        /// overlap.
        /// </summary>
        private static bool IntervalsOverlap(double firstStart, double firstEnd, double secondStart, double secondEnd)
        {
            double low = Math.Max(Math.Min(firstStart, firstEnd), Math.Min(secondStart, secondEnd));
            return Math.Min(Math.Max(firstStart, firstEnd), Math.Max(secondStart, secondEnd)) > low;
        }

        /// <summary>
        /// Each point is dropped to the curve's start height, projected onto the curve, and
        /// normalized. The result is the min and max of those parameters. It returns false only if
        /// no point could be projected.
        /// </summary>
        private static bool TryProjectPoints(IList<XYZ> points, Curve curve, out double start, out double end)
        {
            start = 0; end = 0; double z = curve.GetEndPoint(0).Z; double min = double.MaxValue; double max = double.MinValue;
            foreach (XYZ point in points)
            {
                if (point == null) continue; IntersectionResult projection; try { projection = curve.Project(new XYZ(point.X, point.Y, z)); } catch { continue; } if (projection == null) continue;
                // NormalizedParameter clamps to 0..1, so ranges from here never extend past the
                // wall's ends.
                double t = NormalizedParameter(curve, projection.Parameter);
                if (t < min) min = t; if (t > max) max = t;
            }
            if (min > max) return false; start = min; end = max; return true;
        }

        /// <summary>
        /// Returns null unless the instance has a point location and a symbol, or if its range
        /// can't be measured from solids or bounding box. The captured flips, level and point are
        /// what RehostInsert reproduces.
        /// </summary>
        private static InsertInfo ReadInsert(FamilyInstance instance, Curve curve)
        {
            try { LocationPoint location = instance.Location as LocationPoint; if (location == null) return null;
                InsertInfo info = new InsertInfo { Instance = instance, Symbol = instance.Symbol, InsertPoint = location.Point, Level = instance.Document.GetElement(instance.LevelId) as Level, FacingFlipped = instance.FacingFlipped, HandFlipped = instance.HandFlipped };
                try { info.HostId = instance.Host != null ? instance.Host.Id : ElementId.InvalidElementId; } catch { info.HostId = ElementId.InvalidElementId; }
                if (info.Symbol == null) return null; double start, end; var points = CollectSolidPoints(instance);
                if (points.Count == 0 || !TryProjectPoints(points, curve, out start, out end)) { if (!TryGetBoundingBoxRange(instance, curve, out start, out end)) return null; } info.RangeStart = start; info.RangeEnd = end; return info; }
            catch { return null; }
        }
        /// <summary>
        /// Creates a new instance of the same symbol at the same point and level on the new host.
        /// It then matches flips, copies parameters and workset, and verifies the result. Returns
        /// false with a message on the first check that fails. Errors are returned rather than
        /// thrown so SplitWall can roll back.
        /// </summary>
        private static bool RehostInsert(Document doc, InsertInfo insert, Wall host, ElementId oldHostId, out string error)
        {
            error = "";
            try
            {
                // An inactive symbol must be activated, and the document regenerated, before
                // NewFamilyInstance can use it.
                if (!insert.Symbol.IsActive) { insert.Symbol.Activate(); doc.Regenerate(); }
                FamilyInstance created = doc.Create.NewFamilyInstance(insert.InsertPoint, insert.Symbol, host, insert.Level, StructuralType.NonStructural);
                if (created == null) { error = "နောက်ရိုက်ပြီးနောက် အင်္ဂါစာ ၁၁ မ္BODY်ာဟင。"; return false; }
                doc.Regenerate(); try { if (created.FacingFlipped != insert.FacingFlipped) created.flipFacing(); } catch { } try { if (created.HandFlipped != insert.HandFlipped) created.flipHand(); } catch { }
                var copyResult = ParameterCopier.CopyParameters(insert.Instance, created);
                var mismatches = ParameterCopier.FindMismatches(created, copyResult);
                // Mismatches from the first comparison are rechecked by parameter name. Only those
                // still different fail the rehost, and at most four are listed in the error.
                if (mismatches.Count > 0) mismatches = ParameterCopier.CompareNamedParameters(insert.Instance, created, mismatches);
                if (mismatches.Count > 0) { error = "prebitliv velikanlerinze names " + string.Join(StringTable.CachedString716(), mismatches.Take(4)); return false; }
                try { if (doc.IsWorkshared) { Parameter sourceWorkset = insert.Instance.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM); Parameter targetWorkset = created.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM); if (sourceWorkset != null && targetWorkset != null && !targetWorkset.IsReadOnly && targetWorkset.AsInteger() != sourceWorkset.AsInteger()) targetWorkset.Set(sourceWorkset.AsInteger()); } } catch { }
                doc.Regenerate(); LocationPoint location = created.Location as LocationPoint;
                if (location == null) { error = "sto part of the mat's domoverity is no place."; return false; }
                // Drift is measured in plan only, ignoring Z. For the message, feet are converted
                // to millimetres by 304.8.
                double drift = Math.Sqrt((location.Point.X - insert.InsertPoint.X) * (location.Point.X - insert.InsertPoint.X) + (location.Point.Y - insert.InsertPoint.Y) * (location.Point.Y - insert.InsertPoint.Y));
                if (drift > InsertPositionTolerance) { error = "mask part " + Math.Round(drift * 304.8) + " mm with domovine."; return false; }
                if (created.Host == null) {
                    string placement = ""; try { if (insert.Symbol != null && insert.Symbol.Family != null) placement = ", rod: " + insert.Symbol.Family.FamilyPlacementType.ToString() + StringTable.StringAt434(); } catch { }
                    error = "of the MEG managed " + DescribeElement(insert.Instance) + " to be viable; he does not." + placement;
                    return false; }
                // A new instance that ended up on the old wall gets its own message, separate from
                // one that landed on some other element.
                if (created.Host.Id != host.Id) { bool onOldHost = oldHostId != null && created.Host.Id == oldHostId;
                    error = onOldHost ? "ne ide on bid gol." : "разга is polling on wall" + DescribeElement(created.Host) + StringTable.StringAt698() + ElementSelection.ToIdText(created.Host.Id) + "]" + " instead of on wall " + ElementSelection.ToIdText(host.Id) + StringTable.StringAt434(); return false; } return true; } catch (Exception ex) { error = ErrorMessages.SummarizeException(ex); return false; } }

        /// <summary>
        /// Parameters are normalized 0..1, and the result is placed at height z. Lines are rebuilt
        /// from their flattened end points; a slice under 0.0001 ft returns null. Arcs are rebuilt
        /// through their start, mid and end. Other curves are cloned and bound by mapping the
        /// normalized range linearly onto the raw parameters, then shifted so the start sits at z.
        /// Any exception returns null.
        /// </summary>
        private static Curve SliceCurve(Curve curve, double startParameter, double endParameter, double z)
        {
            try { XYZ startPoint = curve.Evaluate(startParameter, true); XYZ endPoint = curve.Evaluate(endParameter, true);
                if (curve is Line) { var start = new XYZ(startPoint.X, startPoint.Y, z); var end = new XYZ(endPoint.X, endPoint.Y, z); if (start.DistanceTo(end) < 0.0001) return null; return Line.CreateBound(start, end); }
                XYZ midPoint = curve.Evaluate((startParameter + endParameter) * 0.5, true);
                if (curve is Arc) return Arc.Create(new XYZ(startPoint.X, startPoint.Y, z), new XYZ(endPoint.X, endPoint.Y, z), new XYZ(midPoint.X, midPoint.Y, z));
                double rawStart = curve.GetEndParameter(0), rawEnd = curve.GetEndParameter(1);
                Curve slice = curve.Clone(); slice.MakeBound(rawStart + startParameter * (rawEnd - rawStart), rawStart + endParameter * (rawEnd - rawStart));
                return slice.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, z - slice.GetEndPoint(0).Z))); } catch { return null; }
        }

        /// <summary>
        /// Returns −1 when projection fails. In the Overhang branch, −1 matches no piece, so the
        /// first touched piece is used.
        /// </summary>
        private static double ParameterAlong(Curve curve, XYZ point)
        {
            try { IntersectionResult projection = curve.Project(point); return projection == null ? -1 : NormalizedParameter(curve, projection.Parameter); } catch { return -1; }
        }

        /// <summary>
        /// Only straight walls get probes. Along the insert's range, every 25 mm at the insert's
        /// mid-height, a horizontal line is laid across the wall, extending wall width plus 1 ft to
        /// each side. It is kept only where it definitely misses the original wall's solids, i.e.
        /// passes through the insert's opening. Any failure returns an empty list, which SplitWall
        /// treats as a refusal.
        /// </summary>
        private static List<Line> BuildCutLines(Wall wall, Curve curve, InsertInfo insert)
        {
            var lines = new List<Line>();
            try
            {
                Line axis = curve as Line;
                if (axis == null || insert == null || insert.Instance == null) return lines;
                BoundingBoxXYZ box = insert.Instance.get_BoundingBox(null); if (box == null) return lines;
                double midZ = (box.Min.Z + box.Max.Z) * 0.5;
                XYZ direction = axis.Direction; XYZ normal = new XYZ(-direction.Y, direction.X, 0).Normalize();
                double halfLength = wall.Width + 1.0, curveLength = curve.Length; if (curveLength < 1e-6) return lines;
                double step = Geometry2D.MmToFeet(25) / curveLength, start = Math.Max(0, insert.RangeStart), end = Math.Min(1, insert.RangeEnd);
                for (double t = start; t <= end + 1e-12; t += step)
                {
                    XYZ onCurve = curve.Evaluate(Math.Min(t, 1), true); XYZ center = new XYZ(onCurve.X, onCurve.Y, midZ);
                    Line probe = Line.CreateBound(center - normal * halfLength, center + normal * halfLength);
                    if (IntersectsSolid(wall, probe) == false) lines.Add(probe);
                }
            }
            catch { lines.Clear(); }
            return lines;
        }

        /// <summary>
        /// Returns true if any inside segment of the probe is longer than 1 mm. Returns false if
        /// there are solids and none is hit. Returns null when geometry is missing, has no solid
        /// with volume, or intersection throws. Only top-level solids are examined; nested
        /// instances are not.
        /// </summary>
        private static bool? IntersectsSolid(Element element, Line probe)
        {
            GeometryElement geometry; try { geometry = element.get_Geometry(new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine }); } catch { return null; }
            if (geometry == null) return null; SolidCurveIntersectionOptions intersectionOptions = new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside };
            bool anySolid = false;
            foreach (GeometryObject geometryObject in geometry)
            {
                Solid solid = geometryObject as Solid; if (solid == null || solid.Volume <= 1e-9) continue; anySolid = true;
                try
                {
                    SolidCurveIntersection hit = solid.IntersectWithCurve(probe, intersectionOptions); if (hit == null) continue;
                    for (int i = 0; i < hit.SegmentCount; i++) if (hit.GetCurveSegment(i).Length > Geometry2D.MmToFeet(1)) return true;
                }
                catch { return null; }
            }
            return anySolid ? (bool?)false : (bool?)null;
        }
        /// <summary>
        /// An unknown result counts as a possible hit, so the straddle check in SplitWall refuses
        /// rather than assumes the opening is clear.
        /// </summary>
        private static bool MayIntersect(Element element, Line probe) { bool? hit = IntersectsSolid(element, probe); return hit != false; }
        /// <summary>
        /// Maps a raw curve parameter to 0..1 and clamps it. A zero-length parameter range returns
        /// 0.
        /// </summary>
        private static double NormalizedParameter(Curve curve, double parameter)
        {
            double start = curve.GetEndParameter(0); double end = curve.GetEndParameter(1);
            if (System.Math.Abs(end - start) < 1e-12) return 0; return Math.Max(0, Math.Min(1, (parameter - start) / (end - start)));
        }
 
        /// <summary>
        /// These readers return the given fallback, an invalid id or an empty string when the
        /// parameter is missing or the read throws. SplitWall relies on this to treat absent values
        /// as defaults.
        /// </summary>
        private static ElementId ReadElementId(Element element, BuiltInParameter builtIn) { try { Parameter parameter = element.get_Parameter(builtIn); return parameter == null ? ElementId.InvalidElementId : parameter.AsElementId() ?? ElementId.InvalidElementId; } catch { return ElementId.InvalidElementId; } }
        private static double ReadDouble(Element element, BuiltInParameter builtIn, double fallback) { try { Parameter parameter = element.get_Parameter(builtIn); return parameter != null ? parameter.AsDouble() : fallback; } catch { return fallback; } }
        private static int ReadInteger(Element element, BuiltInParameter builtIn, int fallback) { try { Parameter parameter = element.get_Parameter(builtIn); return parameter != null ? parameter.AsInteger() : fallback; } catch { return fallback; } }
        private static string ReadString(Element element, BuiltInParameter builtIn) { try { Parameter parameter = element.get_Parameter(builtIn); return parameter == null ? "" : parameter.AsString() ?? ""; } catch { return ""; } }
        private static void SetInteger(Element element, BuiltInParameter builtIn, int value) { try { Parameter parameter = element.get_Parameter(builtIn); if (parameter != null && !parameter.IsReadOnly) parameter.Set(value); } catch { } }
        private static void SetDouble(Element element, BuiltInParameter builtIn, double value) { try { Parameter parameter = element.get_Parameter(builtIn); if (parameter != null && !parameter.IsReadOnly) parameter.Set(value); } catch { } }
        /// <summary>
        /// Null and invalid ids are skipped, so an unset phase or top constraint on the original is
        /// never written to a piece.
        /// </summary>
        private static void SetElementId(Element element, BuiltInParameter builtIn, ElementId value) { if (value == null || value == ElementId.InvalidElementId) return; try { Parameter parameter = element.get_Parameter(builtIn); if (parameter != null && !parameter.IsReadOnly) parameter.Set(value); } catch { } }
        private static void SetString(Element element, BuiltInParameter builtIn, string value) { try { Parameter parameter = element.get_Parameter(builtIn); if (parameter != null && !parameter.IsReadOnly) parameter.Set(value ?? ""); } catch { } }

        /// <summary>
        /// Found is false when the range is the −1..2 placeholder. StartParameter and EndParameter
        /// include the ProbeSpacing margin only when Found is true.
        /// </summary>
        public sealed class InsertSpan { public string Label = ""; public double StartParameter, EndParameter; public bool Found, HostedOnWall; }
    }
}
