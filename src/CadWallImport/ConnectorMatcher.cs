/*
 * Finds unconnected MEP end connectors in a Revit document that lie close enough to be joined,
 * proposes at most one partner for each, and can then make the joins. FindMatches calls
 * CollectFreeConnectors to snapshot every free end connector into ConnectorInfo records.
 * BuildCandidatePairs then uses a spatial hash to keep same-domain pairs from different elements
 * that fall within the clearance and angle limits. A greedy pass over the pairs, sorted by gap,
 * turns each accepted pair into a row whose plan is to move an element, stretch a line end, or
 * leave the join for manual handling. ConnectAll later receives those rows, re-reads the live
 * connectors by element id and connector id, and inside one transaction with a sub-transaction per
 * row moves, rotates or stretches one element before calling ConnectTo. The rows are the only
 * state carried between the two phases, so ConnectAll depends on the ids, MoveB and Plan set
 * during matching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CadWallImport
{
    /// <summary>
    /// Holds no instance state; FindMatches and ConnectAll are independent entry points, with the
    /// rows from the first passed into the second.
    /// </summary>
    public class ConnectorMatcher
    {
        // 英尺 -> 毫米 换算（Revit 内部单位为英尺）
        private const double MmPerFoot = 304.8;
        // 几何计算容差（英尺）：约 0.2 mm
        private const double ConnectTolerance = 1.0 / 1524.0;

        // 参与连接的内建类别
        private static readonly BuiltInCategory[] ConnectableCategories = new[]
        {
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_FlexDuctCurves,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_DuctTerminal,
            BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_CableTrayFitting,
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_ConduitFitting,
        };

        /// <summary>
        /// Appended to the scan list in CollectFreeConnectors only when options.IncludeEquipment is
        /// true.
        /// </summary>
        private static readonly BuiltInCategory[] EquipmentCategories = new[]
        {
            BuiltInCategory.OST_MechanicalEquipment,
        };

        // ------------------------------ 连接件扫描 ------------------------------

        private class ConnectorInfo
        {
            public string CategoryName = StringTable.EmptyText();   // Category name (localised display)
            /// <summary>
            /// Filled through GetElementName, so it is the empty text when the name is null or
            /// reading it throws.
            /// </summary>
            public string DisplayName = StringTable.EmptyText();
            public ElementId ElementRef;                              // Element ID
            public string LevelName = StringTable.EmptyText();       // Level name holding the element
            public int ConnectorId;                                   // Connector ID
            /// <summary>
            /// Connector origin in model coordinates (feet); records with a null origin or null
            /// normal are dropped during collection.
            /// </summary>
            public XYZ Origin;
            public XYZ Normal;                                        // 连接件坐标系的局部 +Z
            public Domain DomainKind;
            public ConnectorProfileType Shape;                        // Round or rectangular
            public double PrimarySize;                                // Width (ft); radius for round
            public double SecondarySize;                              // Height (ft); 0 for round
            /// <summary>
            /// Only End connectors in a supported domain are counted, and the same total is copied
            /// onto every free connector of the element, so AssignPlan can tell whether moving that
            /// element would pull on existing joints.
            /// </summary>
            public int ConnectedCount;                                // Number of connected end connectors of the element
            public bool HasGeometry;                                  // Element has a location line that can be stretched
            /// <summary>
            /// Set by the greedy pass in FindMatches; fresh records are built on every call, so the
            /// flag never carries over between calls.
            /// </summary>
            public bool IsPaired;                                     // Already used by a plan
            public string Size = StringTable.EmptyText();            // Size description
        }

        /// <summary>
        /// Restricts matching to piping, HVAC and cable tray/conduit connectors; End connectors in
        /// any other Domain value are neither collected nor counted as connected.
        /// </summary>
        private static bool IsSupportedDomain(Domain domain)
        {
            return domain == Domain.DomainPiping || domain == Domain.DomainHvac || domain == Domain.DomainCableTrayConduit;
        }

        /// <summary>
        /// Maps the three supported domains to display labels for the row's Domain column; rows are
        /// only built from connectors that passed IsSupportedDomain.
        /// </summary>
        private static string GetDomainLabel(Domain domain)
        {
            switch (domain)
            {
                case Domain.DomainPiping:
                    return StringTable.CachedString947();
                case Domain.DomainHvac:
                    return StringTable.HvacDomainText();
                case Domain.DomainCableTrayConduit:
                    return StringTable.CachedString948();
                default:
                    return StringTable.CachedString949();
            }
        }

        /// <summary>连接件扫描：收集文档内所有空闲的风/水/电连接件。</summary>
        private List<ConnectorInfo> CollectFreeConnectors(Document document, PELBEZA.Models.ConnectorMatchOptions options)
        {
            // Copies the static array so that appending equipment categories never changes the
            // shared field.
            var categories = new List<BuiltInCategory>(ConnectableCategories);
            if (options.IncludeEquipment)
            {
                categories.AddRange(EquipmentCategories);
            }

            FilteredElementCollector collector;
            // When restricted to the active view, a view for which the collector constructor
            // throws silently widens the scan to the whole document.
            if (options.ActiveViewOnly && document.ActiveView != null)
            {
                try
                {
                    collector = new FilteredElementCollector(document, document.ActiveView.Id);
                }
                catch
                {
                    collector = new FilteredElementCollector(document);
                }
            }
            else
            {
                collector = new FilteredElementCollector(document);
            }

            IList<Element> elements;
            // A failing filtered query yields an empty list, which FindMatches treats as nothing
            // to match.
            try
            {
                ElementMulticategoryFilter filter = new ElementMulticategoryFilter(categories);
                elements = collector.WherePasses(filter).WhereElementIsNotElementType().ToElements();
            }
            catch
            {
                return new List<ConnectorInfo>();
            }
            var result = new List<ConnectorInfo>();
            foreach (Element element in elements)
            {
                // Elements that are neither an MEPCurve nor a FamilyInstance with an MEP model
                // return null and are skipped.
                ConnectorManager manager = GetConnectorManager(element);
                if (manager == null)
                {
                    continue;
                }

                var freeConnectors = new List<ConnectorInfo>();
                // Tallied while enumerating, so the count is only final after the loop; this is
                // why it is written into the records afterwards rather than at creation.
                int connectedCount = 0;
                try
                {
                    foreach (Connector connector in manager.Connectors)
                    {
                        try
                        {
                            // Curve and other non-End connector types never become candidates and
                            // are not counted as connected.
                            if (connector.ConnectorType != ConnectorType.End)
                            {
                                continue;
                            }
                            if (!IsSupportedDomain(connector.Domain))
                            {
                                continue;
                            }
                            // Connected ends are tallied but not collected; only unconnected ends
                            // can be paired.
                            if (connector.IsConnected)
                            {
                                connectedCount++;
                                continue;
                            }
                            ConnectorInfo info = new ConnectorInfo
                            {
                                ElementRef = element.Id,
                                ConnectorId = connector.Id,
                                CategoryName = element.Category != null ? element.Category.Name : StringTable.EmptyText(),
                                DisplayName = GetElementName(element),
                                Origin = connector.Origin,
                                Normal = connector.CoordinateSystem != null ? connector.CoordinateSystem.BasisZ : null,
                                DomainKind = connector.Domain,
                                Shape = connector.Shape,
                                HasGeometry = GetLocationLine(element) != null
                            };
                            // Origin and the connector's local Z axis are both needed later for
                            // gap, misalignment and lateral offset, so a connector missing either
                            // is dropped.
                            if (info.Origin == null || info.Normal == null)
                            {
                                continue;
                            }
                            FillSize(connector, info);
                            freeConnectors.Add(info);
                        }
                        catch
                        {
                            // 单个连接件异常跳过
                        }
                    }
                }
                catch
                {
                    // 连接件枚举异常，跳过该构件
                }

                // Elements with no free connector are dropped before the level lookup, so
                // GetLevelName runs only for elements that contribute records.
                if (freeConnectors.Count == 0)
                {
                    continue;
                }

                string levelName = GetLevelName(document, element);
                foreach (ConnectorInfo info in freeConnectors)
                {
                    info.ConnectedCount = connectedCount;
                    info.LevelName = levelName;
                }
                result.AddRange(freeConnectors);
            }

            return result;
        }

        /// <summary>填入空闲件的尺寸字符串（圆件直径 / 矩形件宽 × 高）。</summary>
        private static void FillSize(Connector connector, ConnectorInfo info)
        {
            // If reading a dimension throws, Size is replaced by a fixed text and any dimension
            // not yet read stays 0, which SizesMatch then compares as it stands.
            try
            {
                // Round connectors keep the radius in PrimarySize and leave SecondarySize at 0,
                // while the text shows the diameter; for example, a radius of 0.25 ft gives 0.25 ×
                // 2 × 304.8 = 152.4 mm before formatting.
                if (connector.Shape == ConnectorProfileType.Round)
                {
                    info.PrimarySize = connector.Radius;
                    info.Size = StringTable.CachedString950() + (info.PrimarySize * 2.0 * MmPerFoot).ToString(StringTable.StringAt643());
                }
                else
                {
                    // Any shape other than round reads Width and Height; for example, 1.0 ft by
                    // 0.5 ft is shown as 304.8 and 152.4 mm joined by a separator text.
                    info.PrimarySize = connector.Width;
                    info.SecondarySize = connector.Height;
                    info.Size = (info.PrimarySize * MmPerFoot).ToString(StringTable.StringAt643())
                           + StringTable.CachedString951() + (info.SecondarySize * MmPerFoot).ToString(StringTable.StringAt643());
                }
            }
            catch
            {
                info.Size = StringTable.StringAt672();
            }
        }

        /// <summary>
        /// 依据选项生成同专业的对接建议：跨构件匹配，且不分构件类别一并枚举。
        /// </summary>
        public List<PELBEZA.Models.ConnectorPairRow> FindMatches(Document document, PELBEZA.Models.ConnectorMatchOptions options)
        {
            List<ConnectorInfo> connectors = CollectFreeConnectors(document, options);
            // Fewer than two free connectors cannot form a pair, so an empty list is returned.
            if (connectors.Count < 2)
            {
                return new List<PELBEZA.Models.ConnectorPairRow>();
            }

            // The clearance is floored at 0.1 mm and converted to feet; for example, ClearanceMm =
            // 5 gives 5 / 304.8 ≈ 0.0164 ft, while 0 or a negative value becomes 0.1 / 304.8 ft.
            double clearance = Math.Max(options.ClearanceMm, 0.1) / MmPerFoot;

            // Enumerate candidate pairs with a hash-grid broad phase, then filter
            // by domain, gap and alignment.
            List<ConnectorPair> pairs = BuildCandidatePairs(connectors, clearance, options);
            // Closest pairs come first, and ties go to the better-aligned pair, so the greedy pass
            // below favours the tightest fit for each connector.
            pairs.Sort((left, right) =>
            {
                int order = left.Gap.CompareTo(right.Gap);
                if (order == 0)
                {
                    return left.Misalignment.CompareTo(right.Misalignment);
                }

                return order;
            });

            // Greedy: each free end connects at most once
            var rows = new List<PELBEZA.Models.ConnectorPairRow>();
            // A connector taken by an earlier, closer pair blocks every later pair that uses it;
            // for example, if A–B is 2 mm and B–C is 3 mm, only A–B becomes a row and C stays
            // unmatched unless another pair involving C remains.
            foreach (ConnectorPair pair in pairs)
            {
                if (pair.First.IsPaired || pair.Second.IsPaired)
                {
                    continue;
                }

                pair.First.IsPaired = true;
                pair.Second.IsPaired = true;
                rows.Add(CreateRow(pair, options));
            }

            return rows;
        }

        /// <summary>
        /// Candidate pairs are generated from a 3D grid hash with cells at least as
        /// large as the tolerance, so the 27-cell neighborhood guarantees no pair
        /// within tolerance is missed.
        /// </summary>
        private List<ConnectorPair> BuildCandidatePairs(List<ConnectorInfo> connectors, double clearance, PELBEZA.Models.ConnectorMatchOptions options)
        {
            // Maps each integer cell coordinate to the indices of the connectors whose origin
            // falls inside that cell.
            var grid = new Dictionary<(int, int, int), List<int>>();
            // The cell edge is at least the clearance (and at least 1 mm), so two origins within
            // the clearance differ by at most one cell on each axis, and the 3×3×3 neighbourhood
            // search below finds them.
            double cellSize = Math.Max(clearance, 1.0 / MmPerFoot);
            for (int index = 0; index < connectors.Count; index++)
            {
                (int, int, int) cell = GetCell(connectors[index].Origin, cellSize);
                if (!grid.TryGetValue(cell, out List<int> bucket))
                {
                    grid[cell] = bucket = new List<int>();
                }

                bucket.Add(index);
            }

            var pairs = new List<ConnectorPair>();
            for (int index = 0; index < connectors.Count; index++)
            {
                ConnectorInfo current = connectors[index];
                (int, int, int) cell = GetCell(current.Origin, cellSize);
                int cellX = cell.Item1;
                int cellY = cell.Item2;
                int cellZ = cell.Item3;
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            if (!grid.TryGetValue((cellX + dx, cellY + dy, cellZ + dz), out List<int> neighbours))
                            {
                                continue;
                            }

                            foreach (int otherIndex in neighbours)
                            {
                                // Only indices greater than the current one are paired, so each
                                // unordered pair is produced once and a connector is never paired
                                // with itself.
                                if (otherIndex <= index)
                                {
                                    continue;
                                }

                                ConnectorInfo other = connectors[otherIndex];
                                // Connectors on the same element, or in different domains, are
                                // never proposed.
                                if (current.ElementRef == other.ElementRef || current.DomainKind != other.DomainKind)
                                {
                                    continue;
                                }

                                // The cell test is only a coarse filter; the exact distance
                                // between origins decides.
                                double gap = current.Origin.DistanceTo(other.Origin);
                                if (gap > clearance)
                                {
                                    continue;
                                }

                                double misalignment = GetMisalignment(current.Normal, other.Normal);
                                // MaxMisalignDeg is compared in degrees against GetMisalignment,
                                // where 0 means the two normals point straight at each other.
                                if (misalignment > options.MaxMisalignDeg)
                                {
                                    continue;
                                }

                                pairs.Add(new ConnectorPair
                                {
                                    First = current,
                                    Second = other,
                                    Gap = gap,
                                    Misalignment = misalignment,
                                    Lateral = GetLateralOffset(current, other)
                                });
                            }
                        }
                    }
                }
            }

            return pairs;
        }

        private static (int, int, int) GetCell(XYZ point, double cellSize)
        {
            // Floor rather than truncation keeps negative coordinates in the correct cell; for
            // example, with a 0.01 ft cell, X = -0.005 falls in cell -1 and X = 0.005 falls in
            // cell 0.
            return ((int)Math.Floor(point.X / cellSize), (int)Math.Floor(point.Y / cellSize), (int)Math.Floor(point.Z / cellSize));
        }

        /// <summary>连接件外法向夹角：两件外法向 180° 时为完美正对，偏差越大数值越大。</summary>
        private static double GetMisalignment(XYZ first, XYZ second)
        {
            // After normalising, the dot product is the cosine of the angle between the normals;
            // clamping it to [-1, 1] keeps Math.Acos from returning NaN when rounding pushes it
            // just outside that range.
            double dot = first.Normalize().DotProduct(second.Normalize());
            if (dot < -1.0)
            {
                dot = -1.0;
            }

            if (dot > 1.0)
            {
                dot = 1.0;
            }

            // Returns 180 minus the angle in degrees: opposite normals (dot = -1, angle 180°) give
            // 0, perpendicular normals give 90, and normals pointing the same way give 180.
            return 180d - Math.Acos(dot) * 180d / Math.PI;
        }

        /// <summary>
        /// One candidate join; Gap and Lateral are in feet and Misalignment in degrees, and the
        /// lengths are converted to millimetres only when the row is built.
        /// </summary>
        private class ConnectorPair
        {
            public ConnectorInfo First;
            public ConnectorInfo Second;
            public double Gap;
            public double Misalignment;
            public double Lateral;
        }

        /// <summary>
        /// 两连接件原点之差在首件法向垂直平面上的横向偏移。
        /// </summary>
        private static double GetLateralOffset(ConnectorInfo first, ConnectorInfo second)
        {
            try
            {
                XYZ offset = second.Origin - first.Origin;
                XYZ normal = first.Normal.Normalize();
                // Removes the part of the offset that lies along the first normal and measures
                // what remains; for example, normal (1,0,0) and offset (0.1,0.02,0) leave
                // (0,0.02,0), which is 0.02 ft.
                return (offset - normal.Multiply(offset.DotProduct(normal))).GetLength();
            }
            catch
            {
                // Any geometry exception reports zero offset instead of dropping the pair.
                return 0d;
            }
        }

        /// <summary>
        /// 尺寸匹配：区分圆/方并允许微小公差（≤1 mm 视为匹配）。
        /// </summary>
        private static bool SizesMatch(ConnectorInfo first, ConnectorInfo second)
        {
            if (first.Shape != second.Shape)
            {
                // Round and rectangular sections can never mechanically align.
                return false;
            }

            // Both dimensions must agree within 1 mm (1/304.8 ft); for round connectors
            // PrimarySize is the radius, so diameters may differ by up to 2 mm, and SecondarySize
            // is 0 on both.
            return Math.Abs(first.PrimarySize - second.PrimarySize) <= 1.0 / MmPerFoot
                && Math.Abs(first.SecondarySize - second.SecondarySize) <= 1.0 / MmPerFoot;
        }

        private PELBEZA.Models.ConnectorPairRow CreateRow(ConnectorPair pair, PELBEZA.Models.ConnectorMatchOptions options)
        {
            // Copies ids and display values from the snapshot; Level uses the first connector's
            // level unless it is empty, and gap and lateral offset are converted from feet to
            // millimetres (for example, 0.01 ft becomes 3.048 mm).
            var row = new PELBEZA.Models.ConnectorPairRow
            {
                ElementA = pair.First.ElementRef,
                ConnectorA = pair.First.ConnectorId,
                ElementB = pair.Second.ElementRef,
                ConnectorB = pair.Second.ConnectorId,
                IdA = ElementPlacement.ElementSelection.ToIdValue(pair.First.ElementRef),
                IdB = ElementPlacement.ElementSelection.ToIdValue(pair.Second.ElementRef),
                CategoryA = pair.First.CategoryName,
                CategoryB = pair.Second.CategoryName,
                NameA = pair.First.DisplayName,
                NameB = pair.Second.DisplayName,
                SizeA = pair.First.Size,
                SizeB = pair.Second.Size,
                Level = string.IsNullOrEmpty(pair.First.LevelName) ? pair.Second.LevelName : pair.First.LevelName,
                Domain = GetDomainLabel(pair.First.DomainKind),
                GapMm = pair.Gap * MmPerFoot,
                MisalignDeg = pair.Misalignment,
                LateralMm = pair.Lateral * MmPerFoot
            };
            // The plan is chosen before the issue checks, so a row that has a size or angle issue
            // still carries a plan and MoveB.
            AssignPlan(pair, row);

            // Only the first matching check sets an issue: a size mismatch wins over misalignment,
            // which wins over a manual plan; without rotation, misalignment of up to 1° is
            // accepted.
            if (options.RequireSizeMatch && SizesMatch(pair.First, pair.Second) == false)
            {
                row.Issue = StringTable.CachedString952();
            }
            else if (options.AllowRotate == false && pair.Misalignment > 1.0)
            {
                row.Issue = StringTable.CachedString953();
            }
            else if (row.Plan == PELBEZA.Models.JoinPlan.Manual)
            {
                row.Issue = StringTable.EmptyText();
            }

            return row;
        }

        /// <summary>
        /// 连接方案判定：无已连接端的构件优先整体移动；
        /// 否则有定位线的构件拉伸端点；都不满足时需手动处理。
        /// </summary>
        private static void AssignPlan(ConnectorPair pair, PELBEZA.Models.ConnectorPairRow row)
        {
            // A ConnectedCount of 0 means the element can move without pulling on joints. If B is
            // free it moves, unless ShouldMoveFirst prefers A; otherwise a free A moves. For
            // example, if A is free with no location line and B is free with one, ShouldMoveFirst
            // is true, this branch is skipped and A moves.
            if (pair.Second.ConnectedCount == 0 && !ShouldMoveFirst(pair))
            {
                row.MoveB = true;
                row.Plan = PELBEZA.Models.JoinPlan.MoveElement;
                return;
            }
            if (pair.First.ConnectedCount == 0)
            {
                row.MoveB = false;
                row.Plan = PELBEZA.Models.JoinPlan.MoveElement;
                return;
            }
            if (pair.Second.ConnectedCount == 0)
            {
                row.MoveB = true;
                row.Plan = PELBEZA.Models.JoinPlan.MoveElement;
                return;
            }

            // When both elements already have connected ends, stretching is tried instead,
            // preferring B; it needs a straight location line, which only MEPCurve elements can
            // provide here.
            if (pair.Second.HasGeometry)
            {
                row.MoveB = true;
                row.Plan = PELBEZA.Models.JoinPlan.StretchEnd;
                return;
            }
            if (pair.First.HasGeometry)
            {
                row.MoveB = false;
                row.Plan = PELBEZA.Models.JoinPlan.StretchEnd;
                return;
            }

            // Neither moving nor stretching is possible, and MoveB is not assigned on this path.
            row.Plan = PELBEZA.Models.JoinPlan.Manual;
        }

        /// <summary>
        /// A 无已连接端且无定位线、而 B 有定位线时，宜移动 A 而非 B。
        /// </summary>
        private static bool ShouldMoveFirst(ConnectorPair pair)
        {
            // Prefers moving a free element without a location line over moving a free element
            // that has one.
            return pair.First.ConnectedCount == 0 && !pair.First.HasGeometry && pair.Second.HasGeometry;
        }

        // ------------------------------ 对接执行 ------------------------------

        /// <summary>
        /// 为选中的行建立 Connector.ConnectTo 连接。
        /// 全部操作在一个事务内进行，每行使用独立子事务；预检须确认件未连接且两件足够接近，
        /// 否则该行的子事务回滚，不会留下悬挂移动。结果回填到各行的 Issue 列。
        /// </summary>
        public PELBEZA.Models.ConnectorConnectResult ConnectAll(Document document, List<PELBEZA.Models.ConnectorPairRow> rows, PELBEZA.Models.ConnectorMatchOptions options)
        {
            var result = new PELBEZA.Models.ConnectorConnectResult();
            // Null or empty input returns a result with no rows processed and no warnings added.
            if (rows == null || rows.Count == 0)
            {
                return result;
            }

            // 同类问题只报一次：失败原因 -> 次数（用于最终汇总）
            var failureCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            // Connect short gaps first.
            List<PELBEZA.Models.ConnectorPairRow> ordered = rows.OrderBy(row => row.GapMm).ToList();

            // One outer transaction holds all rows, and each row's edits live in its own
            // sub-transaction, so a failed row is rolled back without undoing rows that already
            // succeeded.
            using (Transaction transaction = new Transaction(document, StringTable.CachedString954()))
            {
                transaction.Start();

                // Warnings raised during the batch are dismissed.
                FailureHandlingOptions failureOptions = transaction.GetFailureHandlingOptions();
                failureOptions.SetFailuresPreprocessor(new FailureWarningRemover());
                // Warning-severity failures are deleted by the preprocessor, and failures are
                // cleared after a rollback so a failed row's messages do not remain pending.
                failureOptions.SetClearAfterRollback(true);
                transaction.SetFailureHandlingOptions(failureOptions);

                foreach (PELBEZA.Models.ConnectorPairRow row in ordered)
                {
                    SubTransaction subTransaction = new SubTransaction(document);
                    try
                    {
                        subTransaction.Start();
                        // TryConnect can report failure through its return value or by throwing;
                        // both paths roll back the sub-transaction and count one failure with its
                        // reason.
                        if (TryConnect(document, row, options, result, out string reason))
                        {
                            subTransaction.Commit();
                            result.Connected++;
                            row.Issue = StringTable.EmptyText();
                        }
                        else
                        {
                            subTransaction.RollBack();
                            result.Failed++;
                            row.Issue = reason;
                            failureCounts[reason] = failureCounts.TryGetValue(reason, out int count) ? count + 1 : 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // Rollback is attempted only while the sub-transaction is still open,
                            // since the exception may come before Start or after Commit or
                            // RollBack; errors from the rollback itself are swallowed.
                            if (subTransaction.HasStarted() == true && subTransaction.HasEnded() == false)
                            {
                                subTransaction.RollBack();
                            }
                        }
                        catch
                        {
                        }
                        result.Failed++;
                        row.Issue = ex.Message;
                        failureCounts[ex.Message] = failureCounts.TryGetValue(ex.Message, out int count) ? count + 1 : 1;
                    }
                    finally
                    {
                        try
                        {
                            // Runs for every row whatever happened, and disposal errors are
                            // ignored.
                            subTransaction.Dispose();
                        }
                        catch
                        {
                        }
                    }
                }

                // Commits even if every row failed; rolled-back rows leave no edits behind.
                transaction.Commit();
            }

            // 按次数汇总最常见的 8 类失败原因
            foreach (KeyValuePair<string, int> entry in failureCounts.OrderByDescending(item => item.Value).Take(8))
            {
                // Only the eight most frequent reasons become warnings, each written as its count,
                // a separator text and the reason.
                result.Warnings.Add(entry.Value.ToString(StringTable.CachedString955()) + StringTable.CachedString956() + entry.Key);
            }

            return result;
        }

        /// <summary>根据方案执行移动/拉伸并 ConnectTo；操作前再次确认件未连接且足够接近。</summary>
        private bool TryConnect(Document document, PELBEZA.Models.ConnectorPairRow row, PELBEZA.Models.ConnectorMatchOptions options, PELBEZA.Models.ConnectorConnectResult result, out string reason)
        {
            // An empty reason means success; every false return sets a specific reason, some with
            // a shortened exception message appended.
            reason = StringTable.EmptyText();

            // MoveB selects the moving element: true keeps A fixed as the anchor and moves or
            // stretches B, false does the reverse.
            Element anchorElement = document.GetElement(row.MoveB ? row.ElementA : row.ElementB);
            Element movingElement = document.GetElement(row.MoveB ? row.ElementB : row.ElementA);
            int anchorConnectorId = row.MoveB ? row.ConnectorA : row.ConnectorB;
            int movingConnectorId = row.MoveB ? row.ConnectorB : row.ConnectorA;
            // Elements deleted since matching are caught here.
            if (anchorElement == null || movingElement == null)
            {
                reason = StringTable.CachedString957();
                return false;
            }

            Connector anchorConnector = FindConnector(anchorElement, anchorConnectorId);
            Connector movingConnector = FindConnector(movingElement, movingConnectorId);
            if (anchorConnector == null || movingConnector == null)
            {
                reason = StringTable.CachedString958();
                return false;
            }
            // Re-checked because rows run one after another, and an earlier row in this batch may
            // already have connected one of these connectors.
            if (anchorConnector.IsConnected || movingConnector.IsConnected)
            {
                reason = StringTable.CachedString959();
                return false;
            }

            // The anchor stays where it is, so its origin is the point the moving connector must
            // reach.
            XYZ target = anchorConnector.Origin;

            if (row.Plan == PELBEZA.Models.JoinPlan.StretchEnd)
            {
                if (TryStretchEnd(document, movingElement, movingConnector.Origin, target, out reason) == false)
                {
                    return false;
                }
                // Counted only after TryStretchEnd succeeds.
                result.Stretched++;
            }
            else if (row.Plan == PELBEZA.Models.JoinPlan.MoveElement)
            {
                // Rotate first about the moving connector's origin, then move the
                // element so that its connector reaches the target point.
                if (options.AllowRotate && row.MisalignDeg > 0.01)
                {
                    if (TryRotateToFace(document, movingElement, movingConnector, anchorConnector))
                    {
                        result.Rotated++;
                    }
                    // Regenerates and re-reads both connectors so the target and the moving origin
                    // reflect the rotated geometry before the translation is computed.
                    document.Regenerate();
                    movingConnector = FindConnector(movingElement, movingConnectorId);
                    anchorConnector = FindConnector(anchorElement, anchorConnectorId);
                    if (movingConnector == null || anchorConnector == null)
                    {
                        reason = StringTable.CachedString960();
                        return false;
                    }
                    target = anchorConnector.Origin;
                }

                // The translation brings the moving origin onto the target; a delta within
                // ConnectTolerance is skipped and not counted as a move.
                XYZ delta = target - movingConnector.Origin;
                if (delta.GetLength() > ConnectTolerance)
                {
                    try
                    {
                        ElementTransformUtils.MoveElement(document, movingElement.Id, delta);
                    }
                    catch (Exception ex)
                    {
                        reason = StringTable.CachedString961() + ShortenMessage(ex.Message);
                        return false;
                    }
                    result.Moved++;
                }

                // Regenerates so the connector origins re-read below reflect the move.
                document.Regenerate();
            }
            else
            {
                // A Manual plan, or any other plan, performs no edit and fails with a reason.
                reason = StringTable.CachedString962();
                return false;
            }

            // 执行后再次确认两件已重合后再连接
            movingConnector = FindConnector(movingElement, movingConnectorId);
            anchorConnector = FindConnector(anchorElement, anchorConnectorId);
            // The connectors are looked up again by id after the edits, because the element
            // geometry has been regenerated.
            if (movingConnector == null || anchorConnector == null)
            {
                reason = StringTable.CachedString963();
                return false;
            }
            // For example, if a stretch left the ends 0.5 mm apart (≈0.00164 ft, above 1/1524 ≈
            // 0.000656 ft), the row fails here without calling ConnectTo.
            if (movingConnector.Origin.DistanceTo(anchorConnector.Origin) > ConnectTolerance)
            {
                reason = StringTable.CachedString964();
                return false;
            }

            try
            {
                movingConnector.ConnectTo(anchorConnector);
            }
            catch (Exception ex)
            {
                reason = StringTable.CachedString965() + ShortenMessage(ex.Message);
                return false;
            }

            // The connection is confirmed through IsConnected instead of relying on ConnectTo not
            // throwing; a false value fails the row, and its sub-transaction is rolled back.
            if (movingConnector.IsConnected == false)
            {
                reason = StringTable.CachedString966();
                return false;
            }

            return true;
        }

        /// <summary>
        /// 通过 ElementTransformUtils.RotateElement 绕移动件连接件原点旋转构件，
        /// 使两连接件法向反向共线。
        /// </summary>
        private static bool TryRotateToFace(Document document, Element element, Connector moving, Connector anchor)
        {
            try
            {
                // The target direction is the reversed anchor normal, so after the rotation the
                // two normals face each other.
                XYZ from = moving.CoordinateSystem.BasisZ.Normalize();
                XYZ to = anchor.CoordinateSystem.BasisZ.Normalize().Negate();
                double dot = from.DotProduct(to);
                if (dot < -1.0)
                {
                    dot = -1.0;
                }
                if (dot > 1.0)
                {
                    dot = 1.0;
                }
                // The angle is in radians; below 1e-6 there is nothing to rotate and false is
                // returned, so ConnectAll does not count a rotation.
                double angle = Math.Acos(dot);
                if (angle < 1e-6)
                {
                    return false;
                }
                // The cross product gives the axis that turns from onto to. When the two are
                // exactly opposite (angle π), its length vanishes and any perpendicular axis
                // works, so GetPerpendicular supplies one.
                XYZ axis = from.CrossProduct(to);
                if (axis.GetLength() < 1e-9)
                {
                    axis = GetPerpendicular(from);
                }
                axis = axis.Normalize();

                // An unbound line through the moving origin keeps that origin in place while the
                // normal turns; any exception returns false and the rotation is skipped.
                ElementTransformUtils.RotateElement(document, element.Id, Line.CreateUnbound(moving.Origin, axis), angle);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>与给定向量垂直的稳定向量（用于共线时的回退旋转轴）。</summary>
        private static XYZ GetPerpendicular(XYZ vector)
        {
            // Crossing with a nearly parallel reference would give a near-zero vector, so Z is
            // used unless the vector is mostly vertical (|Z| ≥ 0.9), in which case X is used; the
            // caller normalises the result.
            XYZ reference = Math.Abs(vector.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
            return vector.CrossProduct(reference);
        }

        /// <summary>
        /// 重设线构件的定位线：把靠近连接件的端点移到目标点，远端端点保持不动。
        /// </summary>
        private static bool TryStretchEnd(Document document, Element element, XYZ connectorPoint, XYZ target, out string reason)
        {
            reason = StringTable.EmptyText();

            // Only straight location lines of MEPCurve elements can be stretched; anything else
            // fails with a reason.
            Line line = GetLocationLine(element);
            if (line == null)
            {
                reason = StringTable.CachedString967();
                return false;
            }

            LocationCurve location = element.Location as LocationCurve;
            XYZ start = line.GetEndPoint(0);
            XYZ end = line.GetEndPoint(1);
            // The endpoint nearer the connector is replaced, and a tie picks the start; for
            // example, a line from (0,0,0) to (10,0,0) with the connector at (9.99,0,0) and target
            // (10.01,0,0) becomes (0,0,0)–(10.01,0,0).
            bool startIsNear = start.DistanceTo(connectorPoint) <= end.DistanceTo(connectorPoint);

            XYZ newStart = startIsNear ? target : start;  // new near end
            XYZ newEnd = startIsNear ? end : target;  // keep the distant end

            double shortTolerance;
            try
            {
                // Uses the application's short-curve tolerance, falling back to 1 mm in feet if it
                // cannot be read.
                shortTolerance = document.Application.ShortCurveTolerance;
            }
            catch
            {
                shortTolerance = 1.0 / MmPerFoot;
            }
            // Line.CreateBound rejects curves this short, so the row fails with a reason before
            // the attempt.
            if (newStart.DistanceTo(newEnd) <= shortTolerance)
            {
                reason = StringTable.CachedString968();
                return false;
            }

            try
            {
                // location is not null here, because GetLocationLine already obtained a line from
                // the same LocationCurve.
                location.Curve = Line.CreateBound(newStart, newEnd);
            }
            catch (Exception ex)
            {
                reason = StringTable.CachedString969() + ShortenMessage(ex.Message);
                return false;
            }

            // Regenerates so the connector origin reflects the new end before TryConnect's
            // distance check.
            document.Regenerate();
            return true;
        }

        /// <summary>
        /// MEPCurve elements expose the manager directly and family instances expose it through
        /// MEPModel, which may be null; any other element, or an exception, yields null.
        /// </summary>
        private static ConnectorManager GetConnectorManager(Element element)
        {
            try
            {
                if (element is MEPCurve curve)
                {
                    return curve.ConnectorManager;
                }
                if (element is FamilyInstance instance)
                {
                    return instance.MEPModel?.ConnectorManager;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Finds the connector by the id captured during matching by scanning the element's
        /// connectors; returns null if it is missing or enumeration throws.
        /// </summary>
        private static Connector FindConnector(Element element, int connectorId)
        {
            ConnectorManager manager = GetConnectorManager(element);
            if (manager == null)
            {
                return null;
            }

            try
            {
                foreach (Connector connector in manager.Connectors)
                {
                    if (connector.Id == connectorId)
                    {
                        return connector;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>只读取构件当前的定位线段，不提交任何修改。</summary>
        private static Line GetLocationLine(Element element)
        {
            try
            {
                // Non-MEPCurve elements report no line, so family instances never get HasGeometry
                // and are never stretched.
                if (element is MEPCurve == false)
                {
                    return null;
                }
                LocationCurve location = element.Location as LocationCurve;
                // A location curve that is not a straight Line, such as an arc, gives null.
                return location?.Curve as Line;
            }
            catch
            {
                return null;
            }
        }

        // ------------------------------ 辅助读取 ------------------------------

        /// <summary>构件名称。</summary>
        private static string GetElementName(Element element)
        {
            try
            {
                // A null name and an exception both give the empty text.
                return element.Name ?? StringTable.EmptyText();
            }
            catch
            {
                return StringTable.EmptyText();
            }
        }

        /// <summary>截取异常信息的首行并限制长度，避免异常堆栈塞进连接列。</summary>
        private static string ShortenMessage(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return StringTable.CachedString970();
            }

            // Keeps only the text before the first line break, but a message that starts with a
            // break (index 0) is kept whole; lines longer than 120 characters are cut to 117 and
            // followed by a suffix text.
            int lineBreak = message.IndexOfAny(new[] { '\r', '\n' });
            string firstLine = lineBreak > 0 ? message.Substring(0, lineBreak) : message;
            return firstLine.Length > 120 ? firstLine.Substring(0, 117) + StringTable.StringAt444() : firstLine;
        }

        /// <summary>构件所在标高名称：优先取 LevelId，否则取参照标高参数。</summary>
        private static string GetLevelName(Document document, Element element)
        {
            try
            {
                // A valid LevelId gives that level's name; otherwise the start-level parameter's
                // display value is used, and failures give the empty text.
                ElementId levelId = element.LevelId;
                if (levelId != null && levelId != ElementId.InvalidElementId)
                {
                    Level level = document.GetElement(levelId) as Level;
                    if (level != null)
                    {
                        return level.Name;
                    }
                }
                Parameter levelParameter = element.get_Parameter(BuiltInParameter.RBS_START_LEVEL_PARAM);
                if (levelParameter != null)
                {
                    return levelParameter.AsValueString() ?? StringTable.EmptyText();
                }
            }
            catch
            {
            }

            return StringTable.EmptyText();
        }

        /// <summary>
        /// Deletes every warning-severity failure so the batch commits without warning prompts;
        /// other severities are left in place, and processing continues.
        /// </summary>
        private class FailureWarningRemover : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                foreach (FailureMessageAccessor message in failuresAccessor.GetFailureMessages())
                {
                    if (message.GetSeverity() == FailureSeverity.Warning)
                    {
                        failuresAccessor.DeleteWarning(message);
                    }
                }

                return FailureProcessingResult.Continue;
            }
        }
    }
}
