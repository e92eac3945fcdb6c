/*
 * Parks one audit action from the window and runs it later on Revit's API thread through an
 * external event. TrySetRequest parks a request and marks it in flight under a lock; Execute takes
 * it out, checks that the active document is still the one the handler was built for, dispatches
 * on the action and raises Finished with the reply. Abandon clears that state when the event
 * cannot be raised, so a new request can be parked. The in-flight flag is cleared before Finished
 * fires, so a listener may park the next request from inside its handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alignment;
using Audit.Checks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CadWallImport;
using ElementPlacement;
using PELBEZA.Models;
using WallSplitting;

namespace PELBEZA.UI
{
    /// <summary>
    /// Carries out the audit window's model actions on Revit's thread: select, isolate, reset the
    /// isolation, apply fixes, keep or clear the project rules and the Power BI export. One request
    /// at a time; every request gets exactly one Finished reply.
    /// </summary>
    public sealed class AuditEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// The document the handler was built for; while another document is active, every request
        /// is answered with an error.
        /// </summary>
        private readonly Document _doc;
        private readonly object _gate = new object();
        /// <summary>
        /// _pending and _inFlight are only touched under _gate, since the window parks requests
        /// while Execute runs on Revit's thread.
        /// </summary>
        private AuditRequest _pending;
        private bool _inFlight;

        /// <summary>Raised, on Revit's thread, when an action has finished.</summary>
        public event EventHandler<AuditReply> Finished;

        public AuditEventHandler(Document doc)
        {
            _doc = doc;
        }

        /// <summary>Parks a request. False while another is parked or running.</summary>
        public bool TrySetRequest(AuditRequest request)
        {
            lock (_gate)
            {
                // A null request is refused, so a parked request is never null.
                if (_inFlight || request == null) return false;
                _pending = request;
                _inFlight = true;
                return true;
            }
        }

        /// <summary>Drops the parked request, after Revit refused to raise the event.</summary>
        public void Abandon()
        {
            lock (_gate)
            {
                _pending = null;
                _inFlight = false;
            }
        }

        public string GetName() => "PELBEZA — Audit";

        public void Execute(UIApplication app)
        {
            AuditRequest request;
            lock (_gate)
            {
                request = _pending;
                _pending = null;
            }
            // An event raised with nothing parked only releases the in-flight flag; it returns
            // before the try, so Finished is not raised.
            if (request == null)
            {
                lock (_gate) { _inFlight = false; }
                return;
            }

            var reply = new AuditReply { Action = request.Action };
            try
            {
                var uidoc = app == null ? null : app.ActiveUIDocument;
                // These early returns still pass through finally, so the error reply reaches
                // Finished like any other reply.
                if (uidoc == null || uidoc.Document == null)
                {
                    reply.Error = "No document is open.";
                    return;
                }
                if (!SameDocument(uidoc.Document, _doc))
                {
                    reply.Error = "The active document has changed. Close this panel and run the audit again in the model you want.";
                    return;
                }
                Run(uidoc, request, reply);
            }
            catch (Exception ex)
            {
                // Any exception from the action becomes the reply's error text instead of leaving
                // Execute.
                reply.Error = ErrorMessages.SummarizeException(ex);
            }
            finally
            {
                lock (_gate) { _inFlight = false; }
                // The delegate is copied to a local before the null check, and exceptions thrown
                // by a listener are swallowed so they cannot escape into Revit.
                var handler = Finished;
                if (handler != null)
                {
                    try { handler(this, reply); }
                    catch { }
                }
            }
        }

        private void Run(UIDocument uidoc, AuditRequest request, AuditReply reply)
        {
            Document doc = uidoc.Document;
            switch (request.Action)
            {
                case AuditAction.Show:
                    {
                        SelectionOutcome shown = ElementSelection.SelectElements(uidoc, Ids(request));
                        if (shown.Succeeded) reply.Line = shown.Message; else reply.Error = shown.Message;
                        break;
                    }
                case AuditAction.Isolate:
                    {
                        // Ids whose element has since been deleted are dropped first; isolating
                        // changes the view, so it needs its own transaction.
                        List<ElementId> ids = Ids(request).Where(id => doc.GetElement(id) != null).ToList();
                        View view = doc.ActiveView;
                        if (view == null) { reply.Error = "There is no active view to isolate in."; return; }
                        if (ids.Count == 0) { reply.Error = "None of those elements is in the model any more."; return; }
                        using (var t = new Transaction(doc, "PELBEZA — Isolate audit rows"))
                        {
                            t.Start();
                            view.IsolateElementsTemporary(ids);
                            t.Commit();
                        }
                        // The selection is set after the commit, so the isolated elements also
                        // become the selection.
                        uidoc.Selection.SetElementIds(ids);
                        reply.Line = "Isolated " + ids.Count + " element(s) in " + view.Name + ".";
                        break;
                    }
                case AuditAction.ResetIsolation:
                    {
                        View view = doc.ActiveView;
                        if (view == null) { reply.Error = "There is no active view."; return; }
                        using (var t = new Transaction(doc, "PELBEZA — Reset isolation"))
                        {
                            t.Start();
                            // Only the temporary hide/isolate mode is turned off; other temporary
                            // view modes stay as they are.
                            view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                            t.Commit();
                        }
                        reply.Line = "Isolation reset in " + view.Name + ".";
                        break;
                    }
                case AuditAction.ApplyFixes:
                    ApplyFixes(doc, request, reply);
                    break;
                case AuditAction.SaveProjectRules:
                    {
                        string failure;
                        bool ok;
                        using (var t = new Transaction(doc, "PELBEZA — Save audit rules"))
                        {
                            t.Start();
                            // The save time is stored as a UTC round-trip ("o") timestamp; a
                            // failed write rolls back, so nothing half-written stays in the model.
                            ok = RulesetStorage.WriteRuleset(doc, request.RulesJson, DateTime.UtcNow.ToString("o"), out failure);
                            if (ok) t.Commit(); else t.RollBack();
                        }
                        if (ok) reply.Line = "The rules are saved into this model."; else reply.Error = failure;
                        break;
                    }
                case AuditAction.ClearProjectRules:
                    {
                        string failure;
                        bool ok;
                        using (var t = new Transaction(doc, "PELBEZA — Clear audit rules"))
                        {
                            t.Start();
                            // As with saving, a failed clear rolls back and its failure text
                            // becomes the reply's error.
                            ok = RulesetStorage.ClearRuleset(doc, out failure);
                            if (ok) t.Commit(); else t.RollBack();
                        }
                        if (ok) reply.Line = "This model no longer carries its own rules."; else reply.Error = failure;
                        break;
                    }
                case AuditAction.RunPowerBiExport:
                    RunPowerBiExport(uidoc, request, reply);
                    break;
            }
        }

        /// <summary>All fixes go in one transaction; a row its check refuses is noted and left alone.</summary>
        private static void ApplyFixes(Document doc, AuditRequest request, AuditReply reply)
        {
            // Null rows or checks count as empty, so such a request rolls back and replies "Fixed
            // 0 row(s)."
            var rows = request.Rows ?? new List<AuditRow>();
            var checks = request.Checks ?? new Dictionary<string, IAuditCheck>();
            var fix = new AuditFixContext { Doc = doc, Rules = request.Rules };
            int refused = 0;
            using (var t = new Transaction(doc, "PELBEZA — Apply audit fixes"))
            {
                t.Start();
                foreach (AuditRow row in rows)
                {
                    IAuditCheck check;
                    string reason;
                    // A row is refused when it is null, has no check key, or its key matches no
                    // check in the request's dictionary.
                    if (row == null || row.CheckKey == null || !checks.TryGetValue(row.CheckKey, out check))
                    {
                        refused++;
                        reply.Notes.Add("No check offers a fix for " + (row == null ? "a row" : row.SubjectText));
                        continue;
                    }
                    if (check.TryFix(fix, row, out reason)) reply.Fixed_++;
                    else
                    {
                        refused++;
                        if (!string.IsNullOrWhiteSpace(reason)) reply.Notes.Add(row.SubjectText + ": " + reason);
                    }
                }
                // With no row fixed the transaction rolls back, so a run of refusals leaves no
                // change in the model.
                if (reply.Fixed_ > 0) t.Commit(); else t.RollBack();
            }
            // Notes the checks left on the shared fix context come after the per-row notes.
            reply.Notes.AddRange(fix.Notes);
            // For example 5 rows with 3 fixed and 2 refused give "Fixed 3 row(s), 2 refused.";
            // with no refusals the line ends after the fixed count.
            reply.Line = "Fixed " + reply.Fixed_ + " row(s)" + (refused > 0 ? ", " + refused + " refused." : ".");
        }

        /// <summary>Runs the audit and writes the Power BI workbook into the runs folder.</summary>
        private static void RunPowerBiExport(UIDocument uidoc, AuditRequest request, AuditReply reply)
        {
            // The folder is checked before the audit runs, so a missing folder costs no audit
            // time.
            if (string.IsNullOrWhiteSpace(request.PbiFolder) || !Directory.Exists(request.PbiFolder))
            {
                reply.Error = "The runs folder does not exist.";
                return;
            }
            List<IAuditCheck> checks = AuditChecks3.BuiltInChecks();
            // The audit runs again here with the built-in checks and the request's rules,
            // reporting progress through request.OnProgress.
            AuditReport report = new AuditRunner().Run(uidoc.Document, uidoc, request.Rules, checks, null, request.OnProgress);
            PbiRun run = PbiRunBuilder.Build(report, request.RulesetTitle, request.AddinVersion);
            // The file name is built from the ruleset title and the local time, and the workbook
            // goes straight into the runs folder.
            string path = System.IO.Path.Combine(request.PbiFolder, PbiExcelWriter.BuildFileName(request.RulesetTitle, DateTime.Now));
            PbiExcelWriter.WriteWorkbook(run, path);
            reply.Path = path;
            reply.Line = "Exported " + run.Checks.Count + " check(s) and " + run.Elements.Count + " element row(s) to "
                + System.IO.Path.GetFileName(path) + ".";
        }

        private static List<ElementId> Ids(AuditRequest request)
        {
            // Raw id values become ElementIds; a null list gives an empty one.
            return (request.IdValues ?? new List<long>()).Select(ElementSelection.ToElementId).ToList();
        }

        private static bool SameDocument(Document a, Document b)
        {
            if (a == null || b == null) return false;
            // Any exception from the comparison counts as a different document.
            try { return a.Equals(b); }
            catch { return false; }
        }
    }
}
