/*
 * Builds a per-wall confirmation table for cutting selected walls wherever columns or structural
 * walls pass through them, and then applies the chosen cuts in one transaction. BuildSplitRows
 * collects obstacle candidates once, from the host or from a linked source. For each wall it finds
 * the obstacle ranges along the location curve as normalized 0..1 parameters, merges them, and
 * takes the gaps between them as the pieces to keep. Each row records hits, notes and blocking
 * reasons. Obstacle solids are computed lazily and cached on each candidate, so every wall in one
 * call shares them. ApplySplits passes the pieces of the rows that are included and not blocked to
 * WallSplitter2.SplitWall, and reports failures and rollback state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alignment;
using App.Resources;
using Autodesk.Revit.DB;
using ElementPlacement;
using PELBEZA.Models;

namespace WallSplitting
{
    /// <summary>
    /// Settings for one BuildSplitRows call, which chooses the obstacle source, the categories to
    /// scan and the matching tolerance.
    /// </summary>
    public sealed class SplitOptions
    {
        // 指定校核源只在该源自身内取样；缺省时使用当前主体
        public ModelSourceChoice Source;
        /// <summary>
        /// A length in the document's internal units. It pads box overlap tests, widens the
        /// near-edge search band and, divided by the wall length, becomes the merge gap for
        /// obstruction ranges. BuildSplitRows clamps negative values to zero.
        /// </summary>
        public double Tolerance;
        /// <summary>
        /// Adds structural columns and architectural columns to the scanned categories. If this and
        /// IncludeWalls are both false, no candidates are collected and every wall gets a no-hit
        /// row.
        /// </summary>
        public bool IncludeStructuralElements = true;
        public bool IncludeWalls = true;
    }

    public static class WallSplitter3
    {
        // 一次性缓存校核源的可相交范围，避免逐墙重复扫描同一文档
        private sealed class SplitCandidate
        {
            /// <summary>
            /// The obstacle element as it lives in its own document, which is the link document
            /// when a linked source is chosen.
            /// </summary>
            public Element Element;
            public string Label;
            /// <summary>
            /// Already mapped into host coordinates by TransformBox, so it can be compared directly
            /// with a host wall's bounding box.
            /// </summary>
            public BoundingBoxXYZ Box;
            /// <summary>
            /// Stays null until the first wall whose box overlaps this candidate, then holds the
            /// host-space solids for all later walls.
            /// </summary>
            public List<Solid> Solids;
            /// <summary>
            /// Maps the source document into the host and is applied when the solids are built.
            /// </summary>
            public Transform Transform;
        }

        /// <summary>
        /// Returns an empty list when a linked source has no document, when no category is enabled
        /// or when the collector throws. Host walls whose ids are in excludedIds are skipped.
        /// </summary>
        private static List<SplitCandidate> CollectCandidates(Document document, SplitOptions options, HashSet<long> excludedIds)
        {
            List<SplitCandidate> candidates = new List<SplitCandidate>();
            ModelSourceChoice source = options.Source;
            // A null Source or a host source scans the current document. A linked source uses its
            // LinkDocument, and the null check below covers a link with no document.
            Document sourceDocument = source == null || source.IsHost ? document : source.LinkDocument;
            if ((object)sourceDocument == null)
                return candidates;
            // Host elements need no mapping. A linked source with a null Transform is treated as
            // coincident with the host.
            Transform transform = source == null || source.IsHost
                ? Transform.Identity
                : (source.Transform ?? Transform.Identity);
            List<BuiltInCategory> categories = new List<BuiltInCategory>();
            if (options.IncludeStructuralElements)
            {
                categories.Add(BuiltInCategory.OST_StructuralColumns);
                categories.Add(BuiltInCategory.OST_Columns);
            }
            if (options.IncludeWalls)
            {
                categories.Add(BuiltInCategory.OST_Walls);
            }
            if (categories.Count == 0)
                return candidates;
            IList<Element> elements;
            try
            {
                elements = new FilteredElementCollector(sourceDocument)
                    .WherePasses(new ElementMulticategoryFilter(categories))
                    .WhereElementIsNotElementType()
                    .ToElements();
            }
            catch
            {
                return candidates;
            }
            foreach (Element element in elements)
            {
                if ((object)element == null)
                    continue;
                bool isWall = element is Wall;
                // Only walls from the host are filtered here. Walls in the batch are skipped so
                // that selected walls never obstruct each other, and only walls marked
                // structurally significant are kept. Walls from a link pass without either check.
                if (isWall && (source == null || source.IsHost))
                {
                    if (excludedIds.Contains(ElementSelection.ToIdValue(element.Id)))
                        continue;
                    // If the parameter is missing or reading it throws, the value stays 0 and the
                    // wall is skipped.
                    int structural = 0;
                    try
                    {
                        Parameter parameter = element.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT);
                        if ((object)parameter != null)
                            structural = parameter.AsInteger();
                    }
                    catch
                    {
                    }
                    // 仅采纳原生结构墙类型，不用启发式猜测
                    if (structural != 1)
                        continue;
                }
                BoundingBoxXYZ box;
                try
                {
                    // Passing a null view asks for the model bounding box. An element without one
                    // is dropped, because it could never pass the overlap test.
                    box = element.get_BoundingBox(null);
                }
                catch
                {
                    box = null;
                }
                if ((object)box == null)
                    continue;
                // Solids are left null here so that geometry is only extracted for candidates that
                // some wall actually overlaps.
                candidates.Add(new SplitCandidate
                {
                    Element = element,
                    Label = isWall ? StringTable.GetString2946() : StringTable.NonWallLabel(),
                    Box = TransformBox(box, transform),
                    Transform = transform
                });
            }
            return candidates;
        }

        /// <summary>
        /// Returns an axis-aligned box in the target space that encloses the source box after the
        /// link transform is combined with the box's own transform. It maps all eight corners and
        /// takes their extent. Under rotation the result grows: a unit square rotated 45° about its
        /// corner spans X from about -0.707 to 0.707.
        /// </summary>
        internal static BoundingBoxXYZ TransformBox(BoundingBoxXYZ box, Transform transform)
        {
            Transform total = transform.Multiply(box.Transform ?? Transform.Identity);
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double minZ = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            double maxZ = double.MinValue;
            // Each bit of the corner index picks Min or Max on one axis. For example, corner 5 is
            // binary 101 and gives Max.X, Min.Y and Max.Z.
            for (int corner = 0; corner < 8; corner++)
            {
                XYZ local = new XYZ(
                    (corner & 1) == 0 ? box.Min.X : box.Max.X,
                    (corner & 2) == 0 ? box.Min.Y : box.Max.Y,
                    (corner & 4) == 0 ? box.Min.Z : box.Max.Z);
                XYZ point = total.OfPoint(local);
                if (point.X < minX)
                    minX = point.X;
                if (point.X > maxX)
                    maxX = point.X;
                if (point.Y < minY)
                    minY = point.Y;
                if (point.Y > maxY)
                    maxY = point.Y;
                if (point.Z < minZ)
                    minZ = point.Z;
                if (point.Z > maxZ)
                    maxZ = point.Z;
            }
            return new BoundingBoxXYZ
            {
                Min = new XYZ(minX, minY, minZ),
                Max = new XYZ(maxX, maxY, maxZ)
            };
        }

        /// <summary>
        /// Tests each axis separately, with both intervals widened by the tolerance, so touching
        /// boxes count as overlapping. For example, with first Max.X = 10, second Min.X = 10.2 and
        /// tolerance 0.25, the test is 10 &gt;= 9.95, which is true.
        /// </summary>
        private static bool BoxesOverlap(
            BoundingBoxXYZ first,
            BoundingBoxXYZ second,
            double tolerance)
        {
            return first.Min.X <= second.Max.X + tolerance
                && first.Max.X >= second.Min.X - tolerance
                && first.Min.Y <= second.Max.Y + tolerance
                && first.Max.Y >= second.Min.Y - tolerance
                && first.Min.Z <= second.Max.Z + tolerance
                && first.Max.Z >= second.Min.Z - tolerance;
        }

        /// <summary>
        /// Returns an empty list if geometry extraction throws or yields nothing. Otherwise it
        /// gathers every non-empty solid, including those inside instances, already moved by the
        /// given transform.
        /// </summary>
        private static List<Solid> GetSolids(Element element, Transform transform)
        {
            List<Solid> solids = new List<Solid>();
            GeometryElement geometry = null;
            try
            {
                geometry = element.get_Geometry(new Options
                {
                    // 用于布尔相交，粗网格会扩大误接
                    DetailLevel = ViewDetailLevel.Fine,
                    ComputeReferences = false,
                    IncludeNonVisibleObjects = false
                });
            }
            catch
            {
                geometry = null;
            }
            if ((object)geometry == null)
                return solids;
            CollectSolids(geometry, transform, solids);
            return solids;
        }

        /// <summary>
        /// Walks the geometry recursively. Solids are kept, instances are expanded through their
        /// instance geometry, and every other kind of object is ignored.
        /// </summary>
        private static void CollectSolids(
            GeometryElement geometry,
            Transform transform,
            List<Solid> solids)
        {
            foreach (GeometryObject geometryObject in geometry)
            {
                Solid solid = geometryObject as Solid;
                if ((object)solid != null)
                {
                    double volume = 0.0;
                    try
                    {
                        // If reading the volume throws, the volume stays 0 and the solid is
                        // skipped by the next check.
                        volume = solid.Volume;
                    }
                    catch
                    {
                    }
                    // 空体或开放面不形成实体遮挡证据
                    if (volume <= 1E-09)
                        continue;
                    try
                    {
                        // With an identity transform the solid is added as is. Otherwise a
                        // transformed copy is made, and a solid whose copy fails is dropped.
                        solids.Add(transform.IsIdentity
                            ? solid
                            : SolidUtils.CreateTransformed(solid, transform));
                    }
                    catch
                    {
                    }
                    continue;
                }
                GeometryInstance instance = geometryObject as GeometryInstance;
                if ((object)instance == null)
                    continue;
                GeometryElement instanceGeometry = null;
                try
                {
                    // Instance geometry is expanded through GetInstanceGeometry, and the same
                    // outer transform is applied on the recursive call.
                    instanceGeometry = instance.GetInstanceGeometry();
                }
                catch
                {
                    instanceGeometry = null;
                }
                if ((object)instanceGeometry != null)
                    CollectSolids(instanceGeometry, transform, solids);
            }
        }

        /// <summary>
        /// Returns null when the wall has no solid with positive volume. When two solids have equal
        /// volume, the first one found is kept.
        /// </summary>
        private static Solid GetLargestSolid(Wall wall)
        {
            Solid largest = null;
            double largestVolume = 0.0;
            foreach (Solid solid in GetSolids(wall, Transform.Identity))
            {
                double volume = 0.0;
                try
                {
                    volume = solid.Volume;
                }
                catch
                {
                }
                if (volume > largestVolume)
                {
                    largestVolume = volume;
                    largest = solid;
                }
            }
            return largest;
        }

        /// <summary>
        /// Returns merged obstruction intervals in normalized curve parameters. otherHits and
        /// wallHits count candidates with at least one usable range, not solids. usedBoundary
        /// reports whether any range came from the near-edge fallback instead of a true
        /// intersection.
        /// </summary>
        private static List<RangeMath.Interval> FindObstructions(
            Wall wall,
            Curve curve,
            List<SplitCandidate> candidates,
            double tolerance,
            out int otherHits,
            out int wallHits,
            out bool usedBoundary)
        {
            otherHits = 0;
            wallHits = 0;
            usedBoundary = false;
            List<RangeMath.Interval> ranges = new List<RangeMath.Interval>();
            BoundingBoxXYZ wallBox;
            try
            {
                wallBox = wall.get_BoundingBox(null);
            }
            catch
            {
                wallBox = null;
            }
            // Without a box, the wall cannot be screened against candidates, so it reports no
            // obstructions.
            if ((object)wallBox == null)
                return ranges;
            // The length is clamped so that the tolerance-to-fraction division at the end never
            // divides by zero.
            double length = Math.Max(curve.Length, 1e-06);
            double halfWidth = 0.0;
            try
            {
                // If Width throws, halfWidth stays 0 and the near-edge band narrows to the
                // tolerance alone.
                halfWidth = wall.Width * 0.5;
            }
            catch
            {
            }
            Solid wallSolid = null;
            foreach (SplitCandidate candidate in candidates)
            {
                if (!BoxesOverlap(wallBox, candidate.Box, tolerance))
                    continue;
                if (candidate.Solids == null)
                    candidate.Solids = GetSolids(candidate.Element, candidate.Transform);
                if (candidate.Solids.Count == 0)
                    continue;
                // The wall's own solid is extracted at most once per wall, and only after some
                // candidate has overlapped and yielded solids. If it stays null, every range comes
                // from the near-edge fallback.
                if ((object)wallSolid == null)
                    wallSolid = GetLargestSolid(wall);
                bool hit = false;
                foreach (Solid solid in candidate.Solids)
                {
                    double start = 0, end = 0;
                    // The Boolean intersection comes first. The projection of nearby edges is used
                    // only when the intersection fails, so a zero-volume intersection, which
                    // TryIntersectRange reports as success with start = end = 0, gets no fallback.
                    bool intersected = (object)wallSolid != null
                        && TryIntersectRange(wallSolid, solid, curve, out start, out end);
                    bool boundary = false;
                    if (!intersected)
                    {
                        if (!TryProjectNearEdges(
                                solid, curve, wallBox,
                                halfWidth + tolerance,
                                out start,
                                out end))
                            continue;
                        boundary = true;
                    }
                    // This drops empty ranges, including the zero-volume intersection case.
                    if (end <= start)
                        continue;
                    ranges.Add(new RangeMath.Interval(start, end));
                    if (boundary)
                        usedBoundary = true;
                    hit = true;
                }
                if (!hit)
                    continue;
                // 参数语义只在该 cohort 有实体候选时计数
                if (candidate.Label == StringTable.GetString2946())
                    wallHits++;
                else
                    otherHits++;
            }
            // The tolerance is converted from length to a parameter fraction. For example, a
            // tolerance of 0.1 on a 20-unit wall merges ranges closer than 0.005.
            return RangeMath.MergeRanges(ranges, tolerance / length);
        }

        /// <summary>
        /// Returns false when the Boolean operation throws, returns null or has an unreadable
        /// volume, which lets the caller try the near-edge fallback. A near-empty intersection
        /// returns true with an empty range. Otherwise the range spans the projected edges of the
        /// intersection solid.
        /// </summary>
        private static bool TryIntersectRange(Solid wallSolid, Solid obstacle, Curve curve,
            out double start, out double end)
        {
            start = 0;
            end = 0;
            Solid intersection;
            try
            {
                intersection = BooleanOperationsUtils.ExecuteBooleanOperation(
                    wallSolid, obstacle, BooleanOperationsType.Intersect);
            }
            catch
            {
                return false;
            }
            if ((object)intersection == null)
                return false;
            double volume = 0;
            try
            {
                volume = intersection.Volume;
            }
            catch
            {
                return false;
            }
            if (volume <= 1e-09)
            {
                start = end = 0;
                return true;
            }
            return TryProjectEdges(intersection, curve, out start, out end) && end > start;
        }

        // 按实体边顶点投影到中心线
        private static bool TryProjectNearEdges(
            Solid solid,
            Curve curve,
            BoundingBoxXYZ wallBox,
            double maxDistance,
            out double start,
            out double end)
        {
            // Sentinel values, so that the first accepted point sets both ends of the range.
            start = double.MaxValue;
            end = double.MinValue;
            // Each edge point is moved to the elevation of the curve start before projecting, so
            // the height of the point does not add to the projection distance.
            double elevation = curve.GetEndPoint(0).Z;
            int count = 0;
            foreach (Edge edge in solid.Edges)
            {
                IList<XYZ> points;
                try
                {
                    points = edge.Tessellate();
                }
                catch
                {
                    continue;
                }
                if (points == null)
                    continue;
                foreach (XYZ point in points)
                {
                    // 相邻 Revit 实体常只共用面而留下亚毫米 Z 缝；门窗、孔洞和外露遮挡体
                    // 的高度跨度远大于该余量，否则会把真实对位边界排除掉。
                    if (point.Z < wallBox.Min.Z - 0.001 || point.Z > wallBox.Max.Z + 0.001)
                        continue;
                    IntersectionResult projection;
                    try
                    {
                        projection = curve.Project(new XYZ(point.X, point.Y, elevation));
                    }
                    catch
                    {
                        continue;
                    }
                    // maxDistance is half the wall width plus the tolerance, so only points inside
                    // the wall's thickness band around the centreline count.
                    if ((object)projection == null || projection.Distance > maxDistance)
                        continue;
                    double t = NormalizedParameter(curve, projection.Parameter);
                    if (t < start)
                        start = t;
                    if (t > end)
                        end = t;
                    count++;
                }
            }
            // 单个实体顶点往往不是面上的真实边界；至少两点支持才视为有实体证据
            return count >= 2 && end > start;
        }

        /// <summary>
        /// Projects every tessellated edge point of the solid onto the curve, with no distance or
        /// height filter. It needs at least two projected points. The range can still be empty,
        /// which the caller checks.
        /// </summary>
        private static bool TryProjectEdges(Solid solid, Curve curve, out double start, out double end)
        {
            start = double.MaxValue;
            end = double.MinValue;
            // As in the near-edge version, points are flattened to the elevation of the curve
            // start before projecting.
            double elevation = curve.GetEndPoint(0).Z;
            int count = 0;
            foreach (Edge edge in solid.Edges)
            {
                IList<XYZ> points;
                try
                {
                    points = edge.Tessellate();
                }
                catch
                {
                    continue;
                }
                if (points == null)
                    continue;
                foreach (XYZ point in points)
                {
                    IntersectionResult projection;
                    try
                    {
                        projection = curve.Project(new XYZ(point.X, point.Y, elevation));
                    }
                    catch
                    {
                        continue;
                    }
                    if ((object)projection == null)
                        continue;
                    double t = NormalizedParameter(curve, projection.Parameter);
                    if (t < start)
                        start = t;
                    if (t > end)
                        end = t;
                    count++;
                }
            }
            return count >= 2;
        }

        /// <summary>
        /// Maps a raw curve parameter to 0..1 and clamps it. For example, with end parameters 0 and
        /// 20, a parameter of 5 gives 0.25 and a parameter of 25 gives 1. A curve with equal end
        /// parameters maps everything to 0.
        /// </summary>
        private static double NormalizedParameter(Curve curve, double parameter)
        {
            double startParameter = curve.GetEndParameter(0);
            double endParameter = curve.GetEndParameter(1);
            if (Math.Abs(endParameter - startParameter) < 1e-12)
                return 0.0;
            return Math.Max(0, Math.Min(1, (parameter - startParameter) / (endParameter - startParameter)));
        }

        // 预置可逐条调整的拆分确认表
        public static List<StructureSplitRow> BuildSplitRows(
            Document document,
            IList<Wall> walls,
            SplitOptions options,
            WallSplitReport report)
        {
            List<StructureSplitRow> rows = new List<StructureSplitRow>();
            // With a null document, wall list or options, no rows are produced.
            if ((object)document == null || walls == null || options == null)
                return rows;
            if (report == null)
                report = new WallSplitReport();
            // All selected walls are excluded from the candidates, so a wall never obstructs
            // itself or another wall in the same batch.
            HashSet<long> selectedIds = new HashSet<long>(
                walls.Where(item => item != null).Select(item => ElementSelection.ToIdValue(item.Id)));
            // Candidates are collected once and shared across every wall, so their lazily built
            // solids are reused.
            List<SplitCandidate> candidates = CollectCandidates(document, options, selectedIds);
            double tolerance = Math.Max(0.0, options.Tolerance);

            foreach (Wall wall in walls)
            {
                if ((object)wall == null)
                    continue;
                StructureSplitRow row = new StructureSplitRow { WallId = wall.Id };
                string typeName = StringTable.UnknownText();
                try
                {
                    typeName = wall.WallType == null ? StringTable.UnknownText() : wall.WallType.Name;
                }
                catch
                {
                }
                // The display text combines the type name, which falls back to the unknown text,
                // with the element id.
                row.WallText = typeName + StringTable.CachedString1210() + ElementSelection.ToIdText(wall.Id) + StringTable.StringAt697();

                try
                {
                    Parameter baseParameter = wall.get_Parameter(
                        BuiltInParameter.WALL_BASE_CONSTRAINT);
                    Level level = baseParameter == null
                        ? null
                        : document.GetElement(baseParameter.AsElementId()) as Level;
                    // A missing base constraint, or one that is not a Level, shows the unknown
                    // text instead of failing the row.
                    row.LevelName = level == null ? StringTable.UnknownText() : level.Name;
                }
                catch
                {
                    row.LevelName = StringTable.UnknownText();
                }

                LocationCurve location = wall.Location as LocationCurve;
                Curve curve = location == null ? null : location.Curve;
                // A wall without a bound location curve cannot be parameterized, so its row is
                // blocked with unknown counts and no pieces.
                if (curve == null || !curve.IsBound)
                {
                    row.Blocked = true;
                    row.Note = StringTable.NoCurveNote();
                    row.HitsText = StringTable.UnknownText();
                    row.PiecesText = StringTable.UnknownText();
                    rows.Add(row);
                    continue;
                }

                row.LengthFeet = curve.Length;
                List<RangeMath.Interval> obstructions = FindObstructions(
                    wall, curve, candidates, tolerance,
                    out int otherHits, out int wallHits, out bool usedBoundary);
                // The total counts distinct obstacle candidates. The text below gives separate
                // counts for other elements and walls, using singular or plural forms.
                row.Hits = otherHits + wallHits;
                List<string> hitParts = new List<string>();
                if (otherHits > 0)
                    hitParts.Add(otherHits.ToString() + (otherHits == 1 ? StringTable.OtherHitSingular() : StringTable.OtherHitPlural()));
                if (wallHits > 0)
                    hitParts.Add(wallHits.ToString() + (wallHits == 1 ? StringTable.WallHitSingular() : StringTable.WallHitPlural()));
                row.HitsText = hitParts.Count > 0
                    ? string.Join(StringTable.CachedString716(), hitParts)
                    : StringTable.GetString2974();

                // With no obstructions there is nothing to cut. The row is left unblocked but
                // unchecked, so a user can see it but it is not applied by default.
                if (obstructions.Count == 0)
                {
                    row.PiecesText = StringTable.CachedString2021();
                    row.Note = StringTable.NoHitsNote();
                    row.Include = false;
                    rows.Add(row);
                    continue;
                }

                // The pieces come from the gaps that RangeMath.FindGaps finds between the merged
                // obstructions. The minimum piece length, WallSplitter2.MinSegmentLength, is
                // converted to a fraction of this wall's length, and dropped reports how many gaps
                // fell under it.
                List<RangeMath.Interval> pieces = RangeMath.FindGaps(
                    obstructions,
                    WallSplitter2.MinSegmentLength / Math.Max(curve.Length, 1e-06),
                    out int dropped);
                row.Dropped = dropped;
                // Piece bounds stay normalized, and UnconnectedHeight is left at 0 for every
                // piece.
                row.Pieces = pieces
                    .Select(piece => new WallPieceSpec
                    {
                        T0 = piece.Start,
                        T1 = piece.End,
                        UnconnectedHeight = 0
                    })
                    .ToList();
                row.PiecesText = pieces.Count.ToString();
                List<string> notes = new List<string>();
                // Obstructions that leave no piece long enough block the row.
                if (pieces.Count == 0)
                {
                    row.Blocked = true;
                    notes.Add(StringTable.NoPiecesNote());
                }
                if (dropped > 0)
                {
                    notes.Add(dropped.ToString() + StringTable.DroppedPrefix()
                        + SkirtingRowBuilder.FormatLength(document, WallSplitter2.MinSegmentLength) + StringTable.DroppedSuffix());
                }
                if (usedBoundary)
                    notes.Add(StringTable.BoundaryFallbackNote());

                bool hasNonFamilyInsert = false;
                try
                {
                    // The arguments ask for rectangular openings, embedded walls and shared
                    // embedded inserts, but not shadows. The first insert that is not a family
                    // instance blocks the row. If the query throws, the row is not blocked on this
                    // ground.
                    IList<ElementId> inserts = wall.FindInserts(true, false, true, true);
                    if (inserts != null)
                    {
                        foreach (ElementId insertId in inserts)
                        {
                            if (document.GetElement(insertId) as FamilyInstance == null)
                            {
                                hasNonFamilyInsert = true;
                                break;
                            }
                        }
                    }
                }
                catch
                {
                }
                if (hasNonFamilyInsert)
                {
                    row.Blocked = true;
                    notes.Add(StringTable.NonFamilyInsertNote());
                }

                // Each entry is a start and end pair that is compared with the normalized piece
                // bounds.
                List<double[]> openings = WallSplitter2.GetInsertRanges(wall);
                if (openings.Count > 0)
                {
                    // 开口落在自身切开范围内时由新墙吸入；只有最终无法落到几何内
                    // 的开口才是按钮前必须先完成的无效状态
                    int uncovered = 0;
                    for (int i = 0; i < openings.Count; i++)
                    {
                        double openingStart = openings[i][0], openingEnd = openings[i][1];
                        bool covered = false;
                        for (int j = 0; j < pieces.Count; j++)
                        {
                            // An opening counts as covered if it overlaps any kept piece within
                            // half a millimetre, converted to a curve fraction. On a 10-foot wall
                            // that is about 0.00164 / 10, or 0.000164.
                            if (RangeMath.RangesOverlap(openingStart, openingEnd, pieces[j].Start, pieces[j].End,
                                0.5 * Geometry2D.MmToFeet(1.0)
                                / Math.Max(curve.Length, 1e-06)))
                            {
                                covered = true;
                                break;
                            }
                        }
                        if (!covered)
                            uncovered++;
                    }
                    if (uncovered > 0)
                    {
                        row.Blocked = true;
                        notes.Add(uncovered.ToString() + StringTable.UncoveredOpeningsNote());
                    }
                    else
                        notes.Add(openings.Count.ToString() + StringTable.AbsorbedOpeningsNote());
                }

                try
                {
                    // Walls inside a group are blocked, and so are pinned walls below. If reading
                    // either property throws, it is ignored.
                    if (wall.GroupId != null
                        && wall.GroupId != ElementId.InvalidElementId)
                    {
                        row.Blocked = true;
                        notes.Add(StringTable.GroupedNote());
                    }
                }
                catch
                {
                }
                try
                {
                    if (wall.Pinned)
                    {
                        row.Blocked = true;
                        notes.Add(StringTable.PinnedNote());
                    }
                }
                catch
                {
                }

                // Notes are joined into one cell. Include starts as the opposite of Blocked, so
                // every blocking check above must run before this line.
                row.Note = string.Join(StringTable.CachedString784(), notes);
                row.Include = !row.Blocked;
                rows.Add(row);
            }
            return rows;
        }

        // 一次事务内完成整批拆分
        public static WallSplitReport ApplySplits(
            Document document,
            IList<StructureSplitRow> rows)
        {
            // A fresh report is returned even when the arguments are null or nothing is selected,
            // so callers always get a report.
            WallSplitReport report = new WallSplitReport();
            if ((object)document == null || rows == null)
                return report;
            // Only rows that are checked, unblocked and have at least one piece are applied.
            List<StructureSplitRow> selected = rows
                .Where(row => row != null && row.Include && !row.Blocked
                    && row.Pieces.Count > 0)
                .ToList();
            if (selected.Count == 0)
                return report;

            // The collector is installed as the failures preprocessor, so warnings and errors
            // raised during the transaction are gathered instead of shown. Clearing after rollback
            // discards failures left by a rolled-back transaction.
            WallSplitter.FailureCollector collector = new WallSplitter.FailureCollector();
            using (Transaction transaction = new Transaction(document, StringTable.SplitTransactionName()))
            {
                transaction.Start();
                FailureHandlingOptions failureOptions
                    = transaction.GetFailureHandlingOptions();
                failureOptions.SetFailuresPreprocessor(collector);
                failureOptions.SetClearAfterRollback(true);
                transaction.SetFailureHandlingOptions(failureOptions);
                foreach (StructureSplitRow row in selected)
                {
                    // A wall that no longer resolves in the document is skipped silently.
                    Wall wall = document.GetElement(row.WallId) as Wall;
                    if (wall == null)
                        continue;
                    try
                    {
                        WallSplitter2.SplitWall(
                            document, wall,
                            row.Pieces,
                            report,
                            null,
                            null);
                    }
                    catch (Exception ex)
                    {
                        // A failure on one wall is counted and recorded, and the loop goes on with
                        // the remaining walls in the same transaction. Only the first exception
                        // message is kept.
                        report.RefusedCreate++;
                        report.RefusedIds.Add(row.WallId);
                        if (report.FirstError.Length == 0)
                            report.FirstError = ErrorMessages.SummarizeException(ex);
                    }
                }
                // If the commit does not succeed, every created element is gone, so the created
                // ids are cleared and the report is marked as rolled back.
                if (transaction.Commit() != TransactionStatus.Committed)
                {
                    report.RolledBack = true;
                    report.CreatedIds.Clear();
                }
            }
            foreach (string warning in collector.Warnings)
                report.Warnings.Add(warning);
            // Collected errors are appended to the same Warnings list as warnings.
            foreach (string error in collector.Errors)
                report.Warnings.Add(error);
            // The rollback note is added only when the transaction rolled back and the collector
            // recorded errors.
            if (report.RolledBack && collector.Errors.Count > 0)
                report.Note(StringTable.RolledBackNote());
            return report;
        }
    }
}
