/*
 * Applies a solved planar alignment to one Revit link instance inside a single named transaction.
 * Apply checks the solution and resolves the link from its numeric id text. It unpins the link if
 * needed, rotates it about a vertical axis through the solver's pivot, then moves it by the
 * solver's translation plus an optional elevation offset, regenerates and commits. A private
 * failure preprocessor attached to the transaction collects Revit warnings and errors, which are
 * copied into the result's warnings once the transaction has finished.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Line = Autodesk.Revit.DB.Line;

namespace Alignment
{
    /// <summary>
    /// 将求解得到的旋转、平移（以及可选的标高偏移）应用到链接模型实例。
    /// 全部修改在一个 Transaction 中完成；链接被锁定时先解锁；失败时回滚并在结果中记录原因。
    /// </summary>
    public static class AlignmentApplier
    {
        public static PELBEZA.Models.AlignmentResult Apply(
            Document document,
            string linkIdText,
            PELBEZA.Models.AlignmentSolver.Result solution,
            bool applyElevation,
            Action<string> log)
        {
            PELBEZA.Models.AlignmentResult result = new PELBEZA.Models.AlignmentResult();

            // A missing document, or a solution not marked Ok, ends here before any transaction is
            // opened, so the model is untouched.
            if (document == null || solution == null || !solution.Ok)
            {
                result.RolledBack = true;
                result.Failures.Add(App.Resources.StringTable.GetStringAt1690());
                return result;
            }

            RevitLinkInstance link = null;
            // A null, empty or non-numeric id makes long.Parse throw; that is swallowed, so it
            // gives the same not-found result as an id naming no element or a non-link element.
            try { link = document.GetElement(global::ElementPlacement.ElementSelection.ToElementId(long.Parse(linkIdText))) as RevitLinkInstance; } catch { }
            if (link == null)
            {
                result.RolledBack = true;
                result.Failures.Add(App.Resources.StringTable.GetStringAt1691());
                return result;
            }

            FailureCollector collector = new FailureCollector();

            bool wasPinned = false;
            bool unpinned = false;

            using (Transaction transaction = new Transaction(document, App.Resources.StringTable.GetStringAt1692()))
            {
                transaction.Start();

                FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
                // The preprocessor is attached before any change so that failures raised during
                // Commit reach the collector.
                options.SetFailuresPreprocessor(collector);
                // Failures are cleared after a rollback so they are not posted again once the
                // transaction ends; their text is still held by the collector.
                options.SetClearAfterRollback(true);
                transaction.SetFailureHandlingOptions(options);

                try
                {
                    // If reading Pinned throws, the link is treated as unpinned and no unpin is
                    // attempted.
                    try { wasPinned = link.Pinned; } catch { }
                    if (wasPinned)
                    {
                        if (log != null) log(App.Resources.StringTable.GetStringAt1693());
                        try
                        {
                            link.Pinned = false;
                            unpinned = true;
                        }
                        catch (System.Exception ex)
                        {
                            // The transaction is rolled back here because returning would
                            // otherwise leave it open; no rotation or move has happened yet.
                            transaction.RollBack();
                            result.RolledBack = true;
                            result.Failures.Add(App.Resources.StringTable.GetStringAt1694() + ex.Message + App.Resources.StringTable.GetStringAt1695());
                            return result;
                        }
                    }

                    List<ElementId> ids = new List<ElementId>
                    {
                        link.Id
                    };

                    // Angles under 1e-9 radians skip the rotation call. Rotation runs before the
                    // move so the solver's pivot is used where it was given; moving first would
                    // give a different end position.
                    if (System.Math.Abs(solution.AngleRadians) > 1e-9)
                    {
                        if (log != null) log(App.Resources.StringTable.GetStringAt1696() + solution.AngleDegrees.ToString(App.Resources.StringTable.GetStringAt1697()) + App.Resources.StringTable.GetStringAt1698());
                        XYZ pivot = new XYZ(solution.PivotX, solution.PivotY, 0.0);
                        Line axis = Line.CreateBound(pivot, pivot + XYZ.BasisZ);
                        ElementTransformUtils.RotateElements(document, ids, axis, solution.AngleRadians);
                    }

                    // The elevation offset only takes part when applyElevation is true; otherwise
                    // the move is purely horizontal and LevelsShifted stays 0.
                    double elevationDelta = applyElevation ? solution.ElevationDeltaFeet : 0.0;
                    if (System.Math.Abs(solution.TranslateX) > 1e-9
                        || System.Math.Abs(solution.TranslateY) > 1e-9
                        || System.Math.Abs(elevationDelta) > 1e-9)
                    {
                        if (log != null) log(App.Resources.StringTable.GetStringAt1699());
                        ElementTransformUtils.MoveElements(document, ids, new XYZ(solution.TranslateX, solution.TranslateY, elevationDelta));
                    }

                    // The counts are set before the commit and are reset to zero if the commit or
                    // any step fails.
                    result.GridsMoved = 1;
                    result.LevelsShifted = System.Math.Abs(elevationDelta) > 1e-9 ? 1 : 0;

                    try { document.Regenerate(); } catch { }

                    TransactionStatus status = transaction.Commit();
                    // Any status other than Committed means the changes did not commit, so the
                    // result is marked rolled back and the counts are cleared.
                    if (status != TransactionStatus.Committed)
                    {
                        result.RolledBack = true;
                        result.GridsMoved = 0;
                        result.LevelsShifted = 0;
                        result.Failures.Add(App.Resources.StringTable.GetStringAt1700() + status.ToString() + App.Resources.StringTable.CachedString867());
                    }
                }
                catch (System.Exception ex)
                {
                    result.Failures.Add(ex.GetType().Name + App.Resources.StringTable.GetStringAt1420() + ex.Message);
                    result.RolledBack = true;
                    result.GridsMoved = 0;
                    result.LevelsShifted = 0;
                    // The rollback is guarded because the exception may come from Commit, after
                    // which the transaction has already ended.
                    try { if (transaction.HasStarted() && !transaction.HasEnded()) transaction.RollBack(); } catch { }
                }
                finally
                {
                    // After a commit or any rollback the transaction has ended, so this block does
                    // nothing. A rollback already restores the pin, while after a successful
                    // commit the link stays unpinned, for which a warning is added below.
                    if (unpinned && transaction.HasStarted() && !transaction.HasEnded())
                    {
                        try { link.Pinned = true; } catch { }
                    }
                }
            }

            // Warning texts and prefixed error texts from the collector all become result
            // warnings, even when the transaction was rolled back.
            foreach (string message in collector.Messages)
                result.Warnings.Add(message);
            if (!result.RolledBack && wasPinned)
                result.Warnings.Add(App.Resources.StringTable.GetStringAt1701());

            return result;
        }

        /// <summary>
        /// 收集事务中的失败信息：警告记录后删除，错误加前缀后记录（不重复）。
        /// </summary>
        private sealed class FailureCollector : IFailuresPreprocessor
        {
            /// <summary>
            /// Messages keeps first-seen order and holds each text once; Apply reads it only after
            /// the transaction has ended.
            /// </summary>
            public readonly List<string> Messages = new List<string>();

            /// <summary>
            /// Revit calls this during the transaction's failure processing. Warnings are deleted
            /// so they do not hold up the commit; errors are only recorded and left unresolved, and
            /// returning Continue leaves them to Revit's standard handling.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                foreach (FailureMessageAccessor failure in failuresAccessor.GetFailureMessages())
                {
                    string description;
                    // If the description cannot be read, a fixed fallback text stands in, so the
                    // failure is still recorded.
                    try { description = failure.GetDescriptionText(); } catch { description = App.Resources.StringTable.GetCachedString4418(); }

                    if (failure.GetSeverity() == FailureSeverity.Warning)
                    {
                        if (!Messages.Contains(description)) Messages.Add(description);
                        failuresAccessor.DeleteWarning(failure);
                    }
                    else
                    {
                        // Errors get a prefix so they stay distinct from warning texts in the
                        // shared list. The Contains check stores repeated failures with the same
                        // text only once.
                        string error = App.Resources.StringTable.GetCachedString4419() + description;
                        if (!Messages.Contains(error)) Messages.Add(error);
                    }
                }
                return FailureProcessingResult.Continue;
            }
        }
    }
}
