/*
 * Assigns a reference level to elements that have none and then puts each element back at the
 * height it had before. HostToModelLevels first reads all Level elements sorted by elevation. It
 * then filters the given ids, keeping only elements with no level parameter or LevelId whose Z can
 * be read, and records that Z. Inside one transaction, where WarningSwallower deletes warnings,
 * each candidate gets the nearest level at or below its Z written into its first writable level
 * parameter. After a regeneration, the new Z is compared with the recorded one, and any change
 * beyond the tolerance is undone through LevelOffset, an offset parameter or a vertical move.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alignment
{
    /// <summary>
    /// Hosts elements without a reference level onto real model levels,
    /// keeping their height unchanged through offset compensation.
    /// </summary>
    public class ElementStats
    {
        // Tolerance: raw Z delta <= 1 mm (in feet) => treat as aligned (avoid rounding/unit issues)
        private const double ZTolerance = 0.0032808398950131233;

        /// <summary>
        /// Reference-level parameters, checked in this order.
        /// </summary>
        private static readonly Autodesk.Revit.DB.BuiltInParameter[] LevelParameters = new[]
        {
            Autodesk.Revit.DB.BuiltInParameter.RBS_START_LEVEL_PARAM,
            Autodesk.Revit.DB.BuiltInParameter.SCHEDULE_LEVEL_PARAM,
            Autodesk.Revit.DB.BuiltInParameter.FAMILY_LEVEL_PARAM,
            Autodesk.Revit.DB.BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM
        };

        /// <summary>
        /// Offset parameters used to compensate the height change after re-hosting.
        /// </summary>
        private static readonly Autodesk.Revit.DB.BuiltInParameter[] OffsetParameters = new[]
        {
            Autodesk.Revit.DB.BuiltInParameter.INSTANCE_SCHEDULE_OFFSET_PARAM,
            Autodesk.Revit.DB.BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM
        };

        /// <summary>
        /// Modeled-level hosting.
        ///
        /// Rule:
        /// 1) Take only elements that have no reference level yet (neither a level parameter nor a valid LevelId)
        ///    and whose Z can be determined.
        /// 2) Find the matching real model level (by ProjectElevation, nearest <= eleZ).
        /// 3) Set the reference-level parameter to that level.
        /// 4) After regeneration, if the element's Z changed beyond tolerance, compensate the change
        ///    (MEP curve level offset, an offset parameter, or a vertical move).
        /// </summary>
        public AlignmentResult HostToModelLevels(Autodesk.Revit.DB.Document doc, System.Collections.Generic.ICollection<Autodesk.Revit.DB.ElementId> elementIds)
        {
            AlignmentResult result = new AlignmentResult();
            // A null document or a null or empty id collection returns a result with all counts at
            // zero and no ErrorMessage.
            if (doc == null || elementIds == null || elementIds.Count == 0) return result;

            System.Collections.Generic.List<Autodesk.Revit.DB.Level> levels;
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Autodesk.Revit.DB.ElementId, double>> candidates;
            try
            {
                // Ascending ProjectElevation order is what lets FindLevelAtOrBelow stop at the
                // first level above Z. The list is read once, before any transaction, and reused
                // for every candidate.
                levels = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Level))
                    .Cast<Autodesk.Revit.DB.Level>()
                    .OrderBy(level => level.ProjectElevation)
                    .ToList();
            }
            catch
            {
                // A failure while collecting levels returns the empty result without setting
                // ErrorMessage.
                return result;
            }

            if (levels.Count == 0)
            {
                // Returning here, before any element is inspected, leaves ScannedCount at zero.
                result.ErrorMessage = App.Resources.StringTable.GetCachedString2138();
                return result;
            }

            candidates = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Autodesk.Revit.DB.ElementId, double>>();

            // This scan only reads and runs outside the transaction. An exception on one element
            // skips that element. Duplicate ids are not merged, so each occurrence becomes its own
            // candidate.
            foreach (Autodesk.Revit.DB.ElementId id in elementIds)
            {
                try
                {
                    Autodesk.Revit.DB.Element element = doc.GetElement(id);
                    if (element == null) continue;

                    if (HasReferenceLevel(element)) continue;

                    System.Nullable<double> z = GetElementZ(element);
                    if (z == null) continue;

                    result.ScannedCount = result.ScannedCount + 1;
                    // This Z is the pre-hosting height that compensation measures against. It is
                    // read by the same GetElementZ rule as the later reading, so the two values
                    // are comparable.
                    candidates.Add(new System.Collections.Generic.KeyValuePair<Autodesk.Revit.DB.ElementId, double>(id, z.Value));
                }
                catch
                {
                }
            }

            if (candidates.Count == 0)
            {
                return result;
            }

            // All level assignments and compensations for every candidate share this single
            // transaction.
            using (Autodesk.Revit.DB.Transaction transaction = new Autodesk.Revit.DB.Transaction(doc, App.Resources.StringTable.GetCachedString2139()))
            {
                transaction.Start();

                Autodesk.Revit.DB.FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
                // The preprocessor is set before any change is made, so warnings raised by the
                // level writes, offset edits and moves are deleted during failure processing.
                // Errors are left in place.
                options.SetFailuresPreprocessor((Autodesk.Revit.DB.IFailuresPreprocessor)new WarningSwallower());
                transaction.SetFailureHandlingOptions(options);

                try
                {
                    System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Autodesk.Revit.DB.ElementId, double>> offsetPairs = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Autodesk.Revit.DB.ElementId, double>>();

                    foreach (System.Collections.Generic.KeyValuePair<Autodesk.Revit.DB.ElementId, double> kvp in candidates)
                    {
                        Autodesk.Revit.DB.Element el;
                        // The element is fetched again by id rather than carried over from the
                        // scan phase.
                        try { el = doc.GetElement(kvp.Key); } catch { continue; }
                        if (el == null) continue;

                        // With levels at 0, 10 and 20 and a recorded Z of 15, this returns the
                        // level at 10.
                        Autodesk.Revit.DB.Level real = FindLevelAtOrBelow(levels, kvp.Value);
                        if (real == null)
                        {
                            CountUnhandled(el, result);
                            continue;
                        }

                        // The parameter written is the first writable one in LevelParameters
                        // order.
                        Autodesk.Revit.DB.Parameter refLevelParam = GetWritableLevelParameter(el);
                        if (refLevelParam == null)
                        {
                            CountUnhandled(el, result);
                            continue;
                        }

                        bool setOk;
                        // A false return and an exception are treated alike: the element counts as
                        // unhandled and is left out of compensation.
                        try { setOk = refLevelParam.Set(real.Id); } catch { setOk = false; }

                        if (!setOk)
                        {
                            CountUnhandled(el, result);
                            continue;
                        }

                        result.HostedCount = result.HostedCount + 1;
                        // The dictionary compares names case-insensitively, so level names that
                        // differ only in case share one tally.
                        result.LevelCounts[real.Name] = result.LevelCounts.TryGetValue(real.Name, out int _) ? result.LevelCounts[real.Name] + 1 : 1;

                        // Only successfully re-hosted elements, paired with their original Z, go
                        // on to compensation.
                        offsetPairs.Add(kvp);
                    }

                    if (offsetPairs.Count > 0)
                    {
                        // Regenerating lets location and bounding box reflect the new level before
                        // newZ is read. Without it, the reading might still show the old height.
                        doc.Regenerate();

                        foreach (System.Collections.Generic.KeyValuePair<Autodesk.Revit.DB.ElementId, double> kvp in offsetPairs)
                        {
                            try
                            {
                                Autodesk.Revit.DB.Element el = doc.GetElement(kvp.Key);
                                System.Nullable<double> newZ = GetElementZ(el);
                                if (newZ == null) continue;

                                // For example, a recorded Z of 12.0 and a new Z of 14.0 give a
                                // delta of 2.0, meaning the element rose by 2.0 after re-hosting.
                                double delta = newZ.Value - kvp.Value;
                                // A change within about 1 mm needs no compensation, and the
                                // element is not counted in OffsetAdjustedCount.
                                if (Math.Abs(delta) <= ElementStats.ZTolerance) continue;

                                // For MEP curves, use MEPCurve.LevelOffset directly.
                                Autodesk.Revit.DB.MEPCurve mep = el as Autodesk.Revit.DB.MEPCurve;
                                // With a delta of 2.0 and a LevelOffset of 0, the offset becomes
                                // -2.0, which brings the curve back to its recorded height.
                                if (mep != null)
                                {
                                    // delta > 0 means element moved up -> decrease LevelOffset
                                    mep.LevelOffset = mep.LevelOffset - delta;
                                }
                                else
                                {
                                    // For other elements, the first writable double offset
                                    // parameter is tried. If none accepts the value, the element
                                    // is moved by -delta along Z instead.
                                    if (!TryAdjustOffsetParameter(el, delta))
                                    {
                                        Autodesk.Revit.DB.ElementTransformUtils.MoveElement(doc, el.Id, new Autodesk.Revit.DB.XYZ(0, 0, -delta));
                                    }
                                }

                                // The count rises once for whichever path ran without throwing.
                                // The resulting height is not measured again.
                                result.OffsetAdjustedCount = result.OffsetAdjustedCount + 1;
                            }
                            catch
                            {
                            }
                        }

                        // A second regeneration applies the compensations before commit.
                        doc.Regenerate();
                    }

                    // When the commit does not succeed, the hosting counts and LevelCounts are
                    // reset. ScannedCount, UnhandledCount and UnhandledCategoryCounts keep their
                    // values.
                    if (transaction.Commit() != Autodesk.Revit.DB.TransactionStatus.Committed)
                    {
                        result.ErrorMessage = App.Resources.StringTable.GetCachedString2140();
                        result.HostedCount = 0;
                        result.OffsetAdjustedCount = 0;
                        result.LevelCounts.Clear();
                    }
                }
                catch (System.Exception ex)
                {
                    try
                    {
                        // Rollback happens only while the transaction is still open. Its own
                        // failure is ignored, so the original exception's message is the one
                        // reported.
                        if (transaction.HasStarted() && !transaction.HasEnded()) transaction.RollBack();
                    }
                    catch
                    {
                    }

                    // This applies the same reset as a failed commit, with the exception text as
                    // the message.
                    result.ErrorMessage = ex.Message;
                    result.HostedCount = 0;
                    result.OffsetAdjustedCount = 0;
                    result.LevelCounts.Clear();
                }
            }

            return result;
        }

        /// <summary>
        /// Find nearest real level with ProjectElevation <= eleZ.
        /// If no such level exists, return the lowest level.
        /// </summary>
        private static Autodesk.Revit.DB.Level FindLevelAtOrBelow(System.Collections.Generic.List<Autodesk.Revit.DB.Level> levels, double z)
        {
            // This holds the highest level seen so far that is not above Z.
            Autodesk.Revit.DB.Level found = null;
            foreach (Autodesk.Revit.DB.Level level in levels)
            {
                double elevation;
                // A level whose elevation cannot be read is skipped without ending the scan.
                try { elevation = level.ProjectElevation; }
                catch { continue; }

                // The tolerance counts a level just above Z as at or below it. With Z 9.999 and a
                // level at 10, 10 <= 10.0023 holds, so the level at 10 is chosen.
                if (elevation <= z + ElementStats.ZTolerance) found = level;
                else break;
            }

            // When every level is above Z, the lowest level is returned. Null results only from an
            // empty list.
            return found ?? levels.FirstOrDefault();
        }

        /// <summary>
        /// Reference-level checker.
        /// Uses INSTANCE parameters first, then falls back to Element.LevelId (if valid).
        /// </summary>
        private static bool HasReferenceLevel(Autodesk.Revit.DB.Element element)
        {
            // 1) Param-based checks
            foreach (Autodesk.Revit.DB.BuiltInParameter builtIn in ElementStats.LevelParameters)
            {
                try
                {
                    // Only ElementId-valued parameters are considered; parameters with other
                    // storage types are skipped.
                    Autodesk.Revit.DB.Parameter p = element.get_Parameter(builtIn);
                    if (p == null || p.StorageType != Autodesk.Revit.DB.StorageType.ElementId) continue;

                    Autodesk.Revit.DB.ElementId id = p.AsElementId();
                    // A valid id in any one of the listed parameters is enough to treat the
                    // element as already hosted.
                    if (id != null && id != Autodesk.Revit.DB.ElementId.InvalidElementId)
                        return true;
                }
                catch
                {
                }
            }

            // 2) Fallback LevelId
            try
            {
                // The LevelId fallback covers elements that carry a level without exposing any of
                // the listed parameters.
                Autodesk.Revit.DB.ElementId levelId = element.LevelId;
                if (levelId != null && levelId != Autodesk.Revit.DB.ElementId.InvalidElementId)
                    return true;
            }
            catch
            {
            }

            // Reaching here means no listed parameter and no LevelId held a valid id, so the
            // element becomes a hosting candidate.
            return false;
        }

        /// <summary>
        /// First writable reference-level parameter of the element, or null.
        /// </summary>
        private static Autodesk.Revit.DB.Parameter GetWritableLevelParameter(Autodesk.Revit.DB.Element element)
        {
            foreach (Autodesk.Revit.DB.BuiltInParameter builtIn in ElementStats.LevelParameters)
            {
                try
                {
                    Autodesk.Revit.DB.Parameter p = element.get_Parameter(builtIn);
                    // A parameter that is read-only or not ElementId-valued is skipped in favour
                    // of the next one in order.
                    if (p != null && p.StorageType == Autodesk.Revit.DB.StorageType.ElementId && !p.IsReadOnly)
                        return p;
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Adjust the first writable offset parameter by delta (Z change caused by re-hosting).
        /// Sets (current - delta), so that the element returns to its original height.
        /// </summary>
        private static bool TryAdjustOffsetParameter(Autodesk.Revit.DB.Element element, double delta)
        {
            // INSTANCE_SCHEDULE_OFFSET_PARAM is tried before INSTANCE_FREE_HOST_OFFSET_PARAM. If
            // Set returns false, the search moves on to the next parameter instead of stopping.
            foreach (Autodesk.Revit.DB.BuiltInParameter builtIn in ElementStats.OffsetParameters)
            {
                try
                {
                    Autodesk.Revit.DB.Parameter param = element.get_Parameter(builtIn);
                    if (param == null) continue;
                    if (param.StorageType != Autodesk.Revit.DB.StorageType.Double) continue;
                    if (param.IsReadOnly) continue;

                    // Both the offset and delta are raw internal values. For example, an offset of
                    // 1.5 with a delta of 0.5 becomes 1.0.
                    if (param.Set(param.AsDouble() - delta))
                        return true;
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Raw model Z of element (no unit conversion).
        /// </summary>
        private static System.Nullable<double> GetElementZ(Autodesk.Revit.DB.Element element)
        {
            try
            {
                // A point-based element's Z is the Z of its location point.
                Autodesk.Revit.DB.LocationPoint lp = element.Location as Autodesk.Revit.DB.LocationPoint;
                if (lp != null) return lp.Point.Z;

                Autodesk.Revit.DB.LocationCurve lc = element.Location as Autodesk.Revit.DB.LocationCurve;
                // A curve-based element's Z is taken from its start point only, so on a sloped
                // curve it is the height at that end.
                if (lc != null && lc.Curve != null) return lc.Curve.GetEndPoint(0).Z;

                Autodesk.Revit.DB.BoundingBoxXYZ bbox = element.get_BoundingBox(null);
                // Passing null asks for the model bounding box. With Min.Z 3 and Max.Z 7, the Z is
                // 5.
                if (bbox != null) return (bbox.Min.Z + bbox.Max.Z) * 0.5;
            }
            catch
            {
            }

            // Null means no usable location or bounding box, or an exception. Such elements are
            // never candidates, and after hosting they skip compensation.
            return null;
        }

        /// <summary>
        /// Count unsuccessful elements into aggregated stats.
        /// If the category name is unavailable, a placeholder name is used.
        /// </summary>
        private static void CountUnhandled(Autodesk.Revit.DB.Element element, AlignmentResult result)
        {
            // This runs once per failed candidate. Each handled candidate lands in either this
            // count or HostedCount, never both.
            result.UnhandledCount = result.UnhandledCount + 1;

            string categoryName;
            // The placeholder name is used both when Category is null and when reading it throws.
            try { categoryName = element.Category?.Name ?? App.Resources.StringTable.CachedString992(); }
            catch { categoryName = App.Resources.StringTable.CachedString992(); }

            // Category tallies use a case-insensitive comparer, like LevelCounts.
            result.UnhandledCategoryCounts[categoryName] = result.UnhandledCategoryCounts.TryGetValue(categoryName, out int _) ? result.UnhandledCategoryCounts[categoryName] + 1 : 1;
        }

        /// <summary>
        /// Tallies for one call. HostedCount plus UnhandledCount never exceeds ScannedCount,
        /// because a candidate whose element vanished is counted in neither.
        /// </summary>
        public class AlignmentResult
        {
            /// <summary>
            /// 已扫描的图元数量
            /// </summary>
            public int ScannedCount { get; set; }

            /// <summary>
            /// 已成功调整的图元数量
            /// </summary>
            public int HostedCount { get; set; }

            /// <summary>
            /// 属于此过滤器但无法处理标高的图元数量
            /// </summary>
            public int UnhandledCount { get; set; }

            /// <summary>
            /// 已补偿高度变化的图元数量
            /// </summary>
            public int OffsetAdjustedCount { get; set; }

            /// <summary>
            /// 失败原因。为空则成功。
            /// </summary>
            public string ErrorMessage { get; set; }

            /// <summary>
            /// Maps each level name to how many elements were hosted onto it. It is cleared when
            /// the transaction fails.
            /// </summary>
            public System.Collections.Generic.Dictionary<string, int> LevelCounts { get; } = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Maps each category name to how many elements could not be hosted. It is kept even
            /// when the transaction fails.
            /// </summary>
            public System.Collections.Generic.Dictionary<string, int> UnhandledCategoryCounts { get; } = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A failure preprocessor that deletes warning-severity messages during failure processing.
        /// </summary>
        private class WarningSwallower : Autodesk.Revit.DB.IFailuresPreprocessor
        {
            public Autodesk.Revit.DB.FailureProcessingResult PreprocessFailures(Autodesk.Revit.DB.FailuresAccessor failuresAccessor)
            {
                foreach (Autodesk.Revit.DB.FailureMessageAccessor message in failuresAccessor.GetFailureMessages())
                {
                    try
                    {
                        // Only warnings are deleted. Errors stay for default handling, and a
                        // failure to delete one message does not stop the loop.
                        if (message.GetSeverity() == Autodesk.Revit.DB.FailureSeverity.Warning)
                            failuresAccessor.DeleteWarning(message);
                    }
                    catch
                    {
                    }
                }

                // Continue lets processing go on with whatever failures remain.
                return Autodesk.Revit.DB.FailureProcessingResult.Continue;
            }
        }

    }
}
