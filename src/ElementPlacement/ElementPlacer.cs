/*
 * Recreates selected elements of a source document inside a target document. PlaceElements first
 * reads each selected element through 读取源元素信息 into a PlacementItem whose coordinates are already
 * mapped by the given transform. It then builds three target lookups once: types keyed by family
 * and type name, levels sorted by elevation, and system types keyed by classification. Inside one
 * transaction with WarningSuppressor attached, each item gets its own sub-transaction covering
 * type match, length check, creation, parameter copy, regeneration, position check and optional
 * workset copy, and a failed step rolls back that item only. Counts, id pairs and capped messages
 * are collected in a PlacementResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace ElementPlacement
{
    /// <summary>
    /// 克隆模型到目标项目的核心逻辑
    /// </summary>
    public class ElementPlacer
    {
        /// <summary>
        /// Used as the short-curve tolerance when the application value can't be read, and in both
        /// branches of 验证中心线是否匹配 as the position tolerance; multiplied by MillimetersPerFoot it
        /// gives exactly 1 mm.
        /// </summary>
        private const double TargetShortCurveToleranceFallback = 0.0032808398950131233;
        /// <summary>
        /// Converts internal foot lengths to millimetres for the too-short message only, e.g. 0.002
        /// ft × 304.8 ≈ 0.61 mm.
        /// </summary>
        private const double MillimetersPerFoot = 304.8;

        /// <summary>
        /// 克隆结果信息
        /// </summary>
        public class PlacementResult
        {
            /// <summary>
            /// Each item that reaches the sub-transaction loop raises exactly one of the created,
            /// unmatched, too-short, not-created or verification-failed counters, and
            /// CreatedLineCount and CreatedPointCount split CreatedCount into curves and points.
            /// Ids dropped while reading raise none, so TotalCount can exceed their sum.
            /// </summary>
            private int _totalCount;
            private int _createdCount;
            private int _createdLineCount;
            private int _createdPointCount;
            private int _verificationFailedCount;
            private int _notCreatedCount;
            private int _tooShortCount;
            private int _unmatchedTypeCount;
            /// <summary>
            /// Set when reading yields no items, when the outer commit fails, or when an exception
            /// escapes the loop; per-item failures never set it.
            /// </summary>
            private string _fatalError;
            /// <summary>
            /// Filled only for committed sub-transactions, and cleared again if the outer commit
            /// fails.
            /// </summary>
            private readonly List<ElementId> _createdElementIds = new List<ElementId>();
            private readonly List<KeyValuePair<ElementId, ElementId>> _sourceToCreatedPairs = new List<KeyValuePair<ElementId, ElementId>>();
            /// <summary>
            /// Keyed by source category name, ignoring case.
            /// </summary>
            private readonly Dictionary<string, int> _createdCountsByCategory = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Holds at most 40 lines, because 记录结果 drops any beyond that.
            /// </summary>
            private readonly List<string> _messages = new List<string>();

            public int TotalCount { get => _totalCount; set => _totalCount = value; }
            public int CreatedCount { get => _createdCount; set => _createdCount = value; }
            public int CreatedLineCount { get => _createdLineCount; set => _createdLineCount = value; }
            public int CreatedPointCount { get => _createdPointCount; set => _createdPointCount = value; }
            public int VerificationFailedCount { get => _verificationFailedCount; set => _verificationFailedCount = value; }
            public int NotCreatedCount { get => _notCreatedCount; set => _notCreatedCount = value; }
            public int TooShortCount { get => _tooShortCount; set => _tooShortCount = value; }
            public int UnmatchedTypeCount { get => _unmatchedTypeCount; set => _unmatchedTypeCount = value; }
            public List<ElementId> CreatedElementIds => _createdElementIds;
            public List<KeyValuePair<ElementId, ElementId>> SourceToCreatedPairs => _sourceToCreatedPairs;
            public Dictionary<string, int> CreatedCountsByCategory => _createdCountsByCategory;
            public List<string> Messages => _messages;
            public string FatalError { get => _fatalError; set => _fatalError = value; }
        }

        /// <summary>
        /// 源元素信息
        /// </summary>
        private class PlacementItem
        {
            public ElementId SourceElementId;
            /// <summary>
            /// Already in target coordinates; set only when the source location curve is a straight
            /// Line.
            /// </summary>
            public XYZ StartPoint;
            public XYZ EndPoint;
            /// <summary>
            /// Set for point-located elements, in target coordinates.
            /// </summary>
            public XYZ PointLocation;
            /// <summary>
            /// The source instance transform composed with the placement transform. It is null for
            /// non-instances or when composing throws, and then 复制定位参数 skips alignment.
            /// </summary>
            public Transform InstanceTransform;
            public bool IsCurve;
            /// <summary>
            /// Diameter and offsets are zero when the parameter is missing, non-numeric or
            /// unreadable, and 设置参数值 never writes zero back.
            /// </summary>
            public double Diameter;
            public double FirstOffset;
            public double SecondOffset;
            public string CategoryName = StringTable.cv();
            public string TypeName = StringTable.cv();
            public string SystemName = StringTable.cv();
            public string WorksetName = StringTable.cv();
            /// <summary>
            /// Stays invalid until 匹配目标类型 writes the matched target type here during placement.
            /// </summary>
            public ElementId TypeId = ElementId.InvalidElementId;
        }

        /// <summary>
        /// 克隆期间自动删除警告
        /// </summary>
        private class WarningSuppressor : IFailuresPreprocessor
        {
            /// <summary>
            /// Deletes every warning-severity failure so it doesn't interrupt the transaction;
            /// other severities are left untouched. An exception while deleting is swallowed, and
            /// processing continues either way.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor f)
            {
                try
                {
                    foreach (FailureMessageAccessor m in f.GetFailureMessages().Where(msg => msg.GetSeverity() == FailureSeverity.Warning).ToList())
                    {
                        f.DeleteWarning(m);
                    }
                }
                catch { }
                return FailureProcessingResult.Continue;
            }
        }

        /// <summary>
        /// 克隆模型核心逻辑
        /// 按族名与类型名匹配目标项目中的类型，在目标项目中重建源项目中的构件
        /// </summary>
        public PlacementResult PlaceElements(Document 目标文档, Document 源文档, ICollection<ElementId> 选中源元素集合, 
            Transform 坐标变换, bool 同步工作集)
        {
            PlacementResult 结果 = new PlacementResult();

            // Null documents or an empty selection return an empty result, with TotalCount still
            // zero and no FatalError.
            if (源文档 == null || 目标文档 == null || 选中源元素集合 == null || 选中源元素集合.Count == 0)
            {
                return 结果;
            }

            // A null transform means source coordinates are used unchanged.
            if (坐标变换 == null)
            {
                坐标变换 = Transform.Identity;
            }

            结果.TotalCount = 选中源元素集合.Count;

            try
            {
                // 目标文档级元数据预取
                double 目标短曲线公差;
                // Read once and compared against every curve's length; if reading fails, the fixed
                // 1 mm constant is used instead.
                try { 目标短曲线公差 = 目标文档.Application.ShortCurveTolerance; }
                catch { 目标短曲线公差 = TargetShortCurveToleranceFallback; }

                List<PlacementItem> 源信息列表 = new List<PlacementItem>();

                // All source data is gathered before the target transaction opens. Ids that can't
                // be read are dropped silently and counted in no counter.
                foreach (ElementId 源元素Id in 选中源元素集合)
                {
                    PlacementItem 信息 = 读取源元素信息(源文档, 源元素Id, 坐标变换);
                    if (信息 != null) 源信息列表.Add(信息);
                }

                if (源信息列表.Count == 0)
                {
                    结果.FatalError = StringTable.GetCachedString2354();
                    return 结果;
                }

                // Built once before the transaction and shared by every item in the loop.
                Dictionary<string, ElementId> 目标类型索引 = 构建目标类型索引(目标文档);
                List<Level> 目标标高列表 = 收集目标标高(目标文档);
                Dictionary<string, ElementId> 目标管道管理器索引 = 构建目标管道管理器索引(目标文档);

                // All items share this one transaction, so the successful placements persist only
                // if its final commit succeeds.
                using (Transaction main = new Transaction(目标文档, StringTable.GetCachedString2355()))
                {
                    main.Start();

                    // Attached to the outer transaction so warnings raised by the placements below
                    // are deleted instead of holding up the commit.
                    FailureHandlingOptions opts = main.GetFailureHandlingOptions();
                    opts.SetFailuresPreprocessor(new WarningSuppressor());
                    main.SetFailureHandlingOptions(opts);

                    foreach (PlacementItem 信息 in 源信息列表)
                    {
                        // Each item gets its own sub-transaction so a rollback discards only that
                        // item's element and parameter changes.
                        SubTransaction sub = new SubTransaction(目标文档);
                        try
                        {
                            sub.Start();

                            // On success this also stores the matched type id in the item, and
                            // both placement methods read it from there.
                            if (!匹配目标类型(信息, 目标类型索引))
                            {
                                sub.RollBack();
                                结果.UnmatchedTypeCount++;
                                记录结果(结果, 信息, StringTable.GetCachedString2356() + 信息.TypeName + StringTable.CachedString989());
                                continue;
                            }

                            // Only straight curves are checked. With the fallback tolerance, a
                            // 0.002 ft run (about 0.61 mm) is under 0.00328 ft and is skipped
                            // without anything being created.
                            if (信息.IsCurve && 信息.StartPoint.DistanceTo(信息.EndPoint) < 目标短曲线公差)
                            {
                                sub.RollBack();
                                结果.TooShortCount++;
                                记录结果(结果, 信息, (信息.StartPoint.DistanceTo(信息.EndPoint) * MillimetersPerFoot).ToString(StringTable.GetCachedString2357())
                                    + StringTable.GetCachedString2358() + StringTable.GetCachedString2359()
                                    + (目标短曲线公差 * MillimetersPerFoot).ToString(StringTable.GetCachedString2357()) + StringTable.GetCachedString2360());
                                continue;
                            }

                            // Straight curves become pipes or ducts; everything else is placed as
                            // a family instance.
                            Element 新元素 = 信息.IsCurve
                                ? 放置管道或风管(目标文档, 信息, 目标标高列表, 目标管道管理器索引)
                                : 放置其他构件(目标文档, 信息, 目标标高列表);

                            if (新元素 == null)
                            {
                                sub.RollBack();
                                结果.NotCreatedCount++;
                                记录结果(结果, 信息, StringTable.GetCachedString2361());
                                continue;
                            }

                            // Parameters are set before regeneration so that the position check
                            // sees the element with its diameters and offsets applied.
                            复制实例参数(新元素, 信息);
                            目标文档.Regenerate();

                            // A created element that ended up away from the source geometry is
                            // rolled back rather than kept in the wrong place.
                            if (!验证中心线是否匹配(新元素, 信息))
                            {
                                sub.RollBack();
                                结果.VerificationFailedCount++;
                                记录结果(结果, 信息, StringTable.GetCachedString2362());
                                continue;
                            }

                            // Workset copying runs after verification and swallows its own
                            // failures, so it can never make an item roll back.
                            if (同步工作集)
                            {
                                复制工作集(目标文档, 新元素, 信息);
                            }

                            sub.Commit();
                            结果.CreatedCount++;
                            if (信息.IsCurve)
                            {
                                结果.CreatedLineCount++;
                            }
                            else
                            {
                                结果.CreatedPointCount++;
                            }
                            结果.CreatedElementIds.Add(新元素.Id);
                            结果.SourceToCreatedPairs.Add(new KeyValuePair<ElementId, ElementId>(信息.SourceElementId, 新元素.Id));
                            string 分类名 = 信息.CategoryName;
                            结果.CreatedCountsByCategory[分类名] = 结果.CreatedCountsByCategory.TryGetValue(分类名, out int 已有数) ? 已有数 + 1 : 1;
                        }
                        catch (Exception e)
                        {
                            // Rolls back only a sub-transaction that is still open; if Start
                            // itself threw, there is nothing to undo.
                            try { if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack(); } catch { }
                            结果.NotCreatedCount++;
                            记录结果(结果, 信息, e.Message);
                        }
                        finally
                        {
                            // Disposed on every path, including after a commit or rollback.
                            try { sub.Dispose(); } catch { }
                        }
                    }

                    // A failed outer commit means nothing created survives. Success counts and ids
                    // are reset, while failure counters and messages are kept.
                    if (main.Commit() != TransactionStatus.Committed)
                    {
                        结果.FatalError = StringTable.GetCachedString2363();
                        结果.CreatedCount = 0;
                        结果.CreatedLineCount = 0;
                        结果.CreatedPointCount = 0;
                        结果.CreatedElementIds.Clear();
                        结果.SourceToCreatedPairs.Clear();
                        结果.CreatedCountsByCategory.Clear();
                    }
                }
            }
            catch (Exception e)
            {
                // Catches failures outside the per-item handling, such as starting the
                // transaction; counts gathered so far are left as they are.
                结果.FatalError = e.Message;
            }

            return 结果;
        }

        #region 源元素信息采集

        /// <summary>
        /// Returns null for missing elements, for elements whose location is neither a straight
        /// line nor a point, and for any other exception. Individual failures on category, type,
        /// parameter or workset reads only leave defaults in place.
        /// </summary>
        private static PlacementItem 读取源元素信息(Document 源文档, ElementId 源元素Id,
            Transform 坐标变换)
        {
            try
            {
                Element 源元素 = 源文档.GetElement(源元素Id);
                if (源元素 == null) return null;

                PlacementItem 信息 = new PlacementItem();
                信息.SourceElementId = 源元素Id;

                try { 信息.CategoryName = (源元素.Category != null) ? 源元素.Category.Name : StringTable.cv(); } catch { }

                try
                {
                    ElementType 类型 = 源文档.GetElement(源元素.GetTypeId()) as ElementType;
                    // Uses the same family-and-type pairing as 构建目标类型索引, so 匹配目标类型 can look the
                    // result up directly.
                    if (类型 != null) 信息.TypeName = 获取成对名(类型.FamilyName, 类型.Name);
                }
                catch { }

                if (string.IsNullOrEmpty(信息.TypeName)) return null;

                LocationCurve 定位曲线 = 源元素.Location as LocationCurve;
                if (定位曲线 != null)
                {
                    // Arcs and other non-line curves leave IsCurve false, and since they have no
                    // point location they are rejected below.
                    Line 直线 = 定位曲线.Curve as Line;
                    if (直线 != null)
                    {
                        信息.IsCurve = true;
                        信息.StartPoint = 坐标变换.OfPoint(直线.GetEndPoint(0));
                        信息.EndPoint = 坐标变换.OfPoint(直线.GetEndPoint(1));
                    }
                }

                LocationPoint 定位点 = 源元素.Location as LocationPoint;
                if (定位点 != null)
                {
                    信息.PointLocation = 坐标变换.OfPoint(定位点.Point);
                    Instance 实例 = 源元素 as Instance;
                    if (实例 != null)
                    {
                        // The placement transform is applied after the instance's own transform,
                        // so the instance frame ends up in target coordinates.
                        try { 信息.InstanceTransform = 坐标变换.Multiply(实例.GetTransform()); } catch { }
                    }
                }
                else if (!信息.IsCurve)
                {
                    return null;
                }

                // Pipe diameter is tried first; a non-positive result falls back to the general
                // curve diameter parameter.
                信息.Diameter = 读取参数值(源元素, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                if (信息.Diameter <= 0) 信息.Diameter = 读取参数值(源元素, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
                信息.FirstOffset = 读取参数值(源元素, BuiltInParameter.RBS_START_OFFSET_PARAM);
                信息.SecondOffset = 读取参数值(源元素, BuiltInParameter.RBS_END_OFFSET_PARAM);

                try
                {
                    Parameter 系统类型参数 = 源元素.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
                    // A null string from the parameter keeps the default name.
                    if (系统类型参数 != null && 系统类型参数.HasValue) 信息.SystemName = 系统类型参数.AsString() ?? StringTable.cv();
                }
                catch { }
                try { 信息.WorksetName = 源文档.GetWorksetTable().GetWorkset(源元素.WorksetId).Name; }
                catch { }

                return 信息;
            }
            catch { return null; }
        }

        #endregion

        #region 放置构件

        /// <summary>
        /// Creates a pipe or duct between the stored endpoints on the level nearest the start
        /// point's Z, passing the invalid id when the target has no levels. Returns null when the
        /// matched type is neither a pipe type nor a duct type.
        /// </summary>
        private static Element 放置管道或风管(Document 目标文档, PlacementItem 信息,
            List<Level> 目标标高列表, Dictionary<string, ElementId> 目标管道管理器索引)
        {
            Level 标高 = 查找最接近标高(目标标高列表, 信息.StartPoint.Z);
            ElementId 标高Id = (标高 != null) ? 标高.Id : ElementId.InvalidElementId;
            ElementType 系统类型 = 目标文档.GetElement(信息.TypeId) as ElementType;
            if (系统类型 == null) return null;

            // Uses the system type whose classification matches. Otherwise it takes the first
            // indexed one of the same kind, or InvalidElementId if the target has none.
            ElementId 系统类型Id = 查找管理器或借用类型(目标管道管理器索引, 信息.SystemName, 系统类型);

            if (系统类型 is PipeType)
            {
                return Pipe.Create(目标文档, 系统类型Id, 信息.TypeId, 标高Id,
                    信息.StartPoint, 信息.EndPoint);
            }
            if (系统类型 is DuctType)
            {
                return Duct.Create(目标文档, 系统类型Id, 信息.TypeId, 标高Id,
                    信息.StartPoint, 信息.EndPoint);
            }
            return null;
        }

        /// <summary>
        /// Places a non-structural family instance at the stored point, on the nearest level when
        /// one exists, then aligns it through 复制定位参数.
        /// </summary>
        private static Element 放置其他构件(Document 目标文档, PlacementItem 信息,
            List<Level> 目标标高列表)
        {
            FamilySymbol 符号 = 目标文档.GetElement(信息.TypeId) as FamilySymbol;
            if (符号 == null) return null;

            if (!符号.IsActive)
            {
                // A symbol must be active before instances of it are created, and the regeneration
                // makes the activation take effect first.
                符号.Activate();
                目标文档.Regenerate();
            }

            Level 标高 = 查找最接近标高(目标标高列表, 信息.PointLocation.Z);

            FamilyInstance 实例 = (标高 != null)
                ? 目标文档.Create.NewFamilyInstance(信息.PointLocation, 符号, 标高, StructuralType.NonStructural)
                : 目标文档.Create.NewFamilyInstance(信息.PointLocation, 符号, StructuralType.NonStructural);

            if (实例 == null) return null;

            // Regenerated so the new instance has a current location before 复制定位参数 changes it.
            目标文档.Regenerate();
            复制定位参数(目标文档, 实例, 信息);
            return 实例;
        }

        #endregion

        #region 定位参数与微调

        /// <summary>
        /// Applies the composed transform through InstanceAligner. Afterwards the location point is
        /// moved back onto the stored point if it is more than 1e-9 ft away. Returns early when
        /// there is no transform or when alignment reports false.
        /// </summary>
        private static void 复制定位参数(Document 目标文档, Element 目标元素, PlacementItem 信息)
        {
            if (信息.InstanceTransform == null) return;
            try
            {
              if (!InstanceAligner.AlignInstance(目标文档, 目标元素, 信息.InstanceTransform)) return;

                目标文档.Regenerate();

                LocationPoint 目标定位点 = 目标元素.Location as LocationPoint;
                if (目标定位点 != null && 信息.PointLocation != null)
                {
                    if (目标定位点.Point.DistanceTo(信息.PointLocation) > 1e-09)
                    {
                        目标定位点.Point = 信息.PointLocation;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the diameter to both diameter parameters so whichever one the target element has
        /// receives it. 设置参数值 skips missing, read-only or non-double parameters.
        /// </summary>
        private static void 复制实例参数(Element 目标元素, PlacementItem 信息)
        {
            try
            {
                设置参数值(目标元素, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, 信息.Diameter);
                设置参数值(目标元素, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, 信息.Diameter);
                // Curve endpoints already carry the transformed heights, so offsets are not
                // written to pipes or ducts.
                if (!信息.IsCurve)
                {
                    设置参数值(目标元素, BuiltInParameter.RBS_START_OFFSET_PARAM, 信息.FirstOffset);
                    设置参数值(目标元素, BuiltInParameter.RBS_END_OFFSET_PARAM, 信息.SecondOffset);
                }
            }
            catch { }
        }

        /// <summary>
        /// Compares endpoints in both directions, so a curve drawn reversed still passes. For
        /// example, source A→B against created B→A gives a large 直连 but a 反连 near zero. The worse
        /// endpoint of the better pairing must lie within the fixed 0.00328 ft, not the application
        /// tolerance.
        /// </summary>
        private static bool 验证中心线是否匹配(Element 目标元素, PlacementItem 信息)
        {
            try
            {
              if (信息.IsCurve)
              {
                LocationCurve 目标定位曲线 = 目标元素.Location as LocationCurve;
                if (目标定位曲线 == null || 目标定位曲线.Curve == null) return false;
                XYZ 目标起点 = 目标定位曲线.Curve.GetEndPoint(0);
                XYZ 目标终点 = 目标定位曲线.Curve.GetEndPoint(1);
                double 直连 = Math.Max(信息.StartPoint.DistanceTo(目标起点), 信息.EndPoint.DistanceTo(目标终点));
                double 反连 = Math.Max(信息.StartPoint.DistanceTo(目标终点), 信息.EndPoint.DistanceTo(目标起点));
                return Math.Min(直连, 反连) <= TargetShortCurveToleranceFallback;
              }
              else
              {
                LocationPoint 定位点 = 目标元素.Location as LocationPoint;
                if (定位点 == null || 定位点.Point == null) return false;
                return 定位点.Point.DistanceTo(信息.PointLocation) <= TargetShortCurveToleranceFallback;
              }
            }
            catch { return false; }
        }

        #endregion

        #region 工作集

        /// <summary>
        /// Moves the element to the target user workset whose name equals the source name, ignoring
        /// case. Does nothing when the target is not workshared or has no such workset.
        /// </summary>
        private static void 复制工作集(Document 目标文档, Element 目标元素, PlacementItem 信息)
        {
            if (string.IsNullOrEmpty(信息.WorksetName)) return;
            try
            {
                if (!目标文档.IsWorkshared) return;
                目标文档.GetWorksetTable();
                FilteredWorksetCollector 收集器 = new FilteredWorksetCollector(目标文档);
                Workset 匹配工作集 = 收集器.OfKind(WorksetKind.UserWorkset)
                    .FirstOrDefault(工作集 => string.Equals(工作集.Name, 信息.WorksetName, StringComparison.OrdinalIgnoreCase));
                if (匹配工作集 == null) return;
                Parameter 工作集参数 = 目标元素.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                if (工作集参数 != null && !工作集参数.IsReadOnly) 工作集参数.Set(匹配工作集.Id.IntegerValue);
            }
            catch { }
        }

        #endregion

        #region 目标级索引构建

        /// <summary>
        /// Keys every element type by its family-and-type name, ignoring case; when two types share
        /// a key, the first one the collector returns is kept.
        /// </summary>
        private static Dictionary<string, ElementId> 构建目标类型索引(Document 目标文档)
        {
            Dictionary<string, ElementId> 索引 = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (ElementType 类型 in new FilteredElementCollector(目标文档).WhereElementIsElementType().OfType<ElementType>())
                {
                    try
                    {
                        string 成对名 = 获取成对名(类型.FamilyName, 类型.Name);
                        if (!string.IsNullOrEmpty(成对名) && !索引.ContainsKey(成对名))
                            索引[成对名] = 类型.Id;
                    }
                    catch { }
                }
            }
            catch { }
            return 索引;
        }

        private static bool 匹配目标类型(PlacementItem 信息, Dictionary<string, ElementId> 目标类型索引)
        {
            ElementId 匹配Id;
            if (目标类型索引.TryGetValue(信息.TypeName, out 匹配Id))
            {
                信息.TypeId = 匹配Id;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sorted ascending by project elevation, so an equal-distance tie in 查找最接近标高 goes to the
        /// lower level.
        /// </summary>
        private static List<Level> 收集目标标高(Document 目标文档)
        {
            try
            {
                return new FilteredElementCollector(目标文档).OfClass(typeof(Level)).Cast<Level>().OrderBy(标高 => 标高.ProjectElevation).ToList();
            }
            catch { return new List<Level>(); }
        }

        /// <summary>
        /// Picks the level with the smallest absolute elevation difference. The strict comparison
        /// keeps the earlier level on ties, e.g. levels at 0 and 10 ft with Z 5 return the 0 ft
        /// level. Returns null for an empty list.
        /// </summary>
        private static Level 查找最接近标高(List<Level> 标高列表, double 目标Z)
        {
            Level 最佳 = null;
            double 最小差距 = double.MaxValue;
            foreach (Level l in 标高列表)
            {
                try
                {
                    double 差 = Math.Abs(l.ProjectElevation - 目标Z);
                    if (差 < 最小差距) { 最小差距 = 差; 最佳 = l; }
                }
                catch { }
            }
            return 最佳;
        }

        /// <summary>
        /// Keys piping and mechanical system types by their classification text. Piping types are
        /// added first, so a mechanical type whose classification text is already present is left
        /// out.
        /// </summary>
        private static Dictionary<string, ElementId> 构建目标管道管理器索引(Document 目标文档)
        {
            Dictionary<string, ElementId> 索引 = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (PipingSystemType 管道系统 in new FilteredElementCollector(目标文档).OfClass(typeof(PipingSystemType)).Cast<PipingSystemType>())
                {
                    try
                    {
                        string 分类 = 管道系统.SystemClassification.ToString();
                        if (!索引.ContainsKey(分类)) 索引[分类] = 管道系统.Id;
                    }
                    catch { }
                }
            }
            catch { }
            try
            {
                foreach (MechanicalSystemType 风管系统 in new FilteredElementCollector(目标文档).OfClass(typeof(MechanicalSystemType)).Cast<MechanicalSystemType>())
                {
                    try
                    {
                        string 分类 = 风管系统.SystemClassification.ToString();
                        if (!索引.ContainsKey(分类)) 索引[分类] = 风管系统.Id;
                    }
                    catch { }
                }
            }
            catch { }
            return 索引;
        }

        /// <summary>
        /// Picks the system type for a new curve. After the StringTable replacement, the source
        /// classification matches a key when either text contains the other, ignoring case, and the
        /// first matching entry in dictionary order is returned.
        /// </summary>
        private static ElementId 查找管理器或借用类型(Dictionary<string, ElementId> 管理器索引,
            string 源系统分类名, ElementType 系统类型)
        {
            if (!string.IsNullOrEmpty(源系统分类名))
            {
                foreach (KeyValuePair<string, ElementId> kv in 管理器索引)
                {
                    if (kv.Key.IndexOf(源系统分类名.Replace(StringTable.StringAt698(), StringTable.cv()), StringComparison.OrdinalIgnoreCase) >= 0
                        || 源系统分类名.Replace(StringTable.StringAt698(), StringTable.cv()).IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return kv.Value;
                    }
                }
            }
            // The fallback keeps the kind consistent: duct types get the first mechanical system
            // type, pipe types the first non-mechanical one, and the invalid id is returned when
            // none of that kind exists.
            if (管理器索引.Count > 0) return 管理器索引.Values.FirstOrDefault(id => (系统类型.Document.GetElement(id) is MechanicalSystemType) == (系统类型 is DuctType)) ?? ElementId.InvalidElementId;
            return ElementId.InvalidElementId;
        }

        #endregion

        #region 命名辅助

        /// <summary>
        /// Source names and target index keys are built by this one method, so the two always use
        /// the same separator.
        /// </summary>
        private static string 获取成对名(string 族名, string 类型名)
        {
            return 族名 + StringTable.CachedString983() + 类型名;
        }

        #endregion

        #region 参数辅助

        /// <summary>
        /// Returns 0 for missing, valueless, non-double or unreadable parameters, and callers treat
        /// 0 as no value.
        /// </summary>
        private static double 读取参数值(Element 元素, BuiltInParameter 参数值)
        {
            try
            {
                Parameter 参数 = 元素.get_Parameter(参数值);
                if (参数 == null || !参数.HasValue) return 0;
                if (参数.StorageType != StorageType.Double) return 0;
                return 参数.AsDouble();
            }
            catch { return 0; }
        }

        private static void 设置参数值(Element 元素, BuiltInParameter 参数值, double 数值)
        {
            // Non-positive values are never written, so parameters read as 0 leave the target's
            // own values in place.
            if (数值 <= 0) return;
            try
            {
                Parameter 参数 = 元素.get_Parameter(参数值);
                if (参数 == null || 参数.IsReadOnly || 参数.StorageType != StorageType.Double) return;
                参数.Set(数值);
            }
            catch { }
        }

        #endregion

        #region 记录辅助

        private static void 记录结果(PlacementResult 结果, PlacementItem 信息, string 原因)
        {
            // Caps the list at 40 messages; later failures are still counted but not described.
            if (结果.Messages.Count >= 40) return;
            结果.Messages.Add($"{信息.CategoryName}{StringTable.CachedString981()}{ElementSelection.ToIdText(信息.SourceElementId)}{StringTable.GetStringAt1420()}{原因}");
        }

        #endregion
    }
}
