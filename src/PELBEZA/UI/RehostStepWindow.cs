using System;
using System.Windows;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElementPlacement;
using Alignment;

namespace PELBEZA.UI
{
    // ─────────────────────────────────────────────────────────────────────
    // The walkthrough.
    //
    // Guided rehost is not one long run — it is a conversation, and the
    // conversation is this panel.
    //
    // PELBEZA performs ONE step per button press and then stops:
    //
    //     STAGE FIRST   the first group is staged automatically when the
    //                      walkthrough opens. After that, staging is the
    //                      second half of "Next" (below).
    //
    //     NEXT          VerifyThenStage — re-check the group just worked,
    //                      requeue anything the model undid, then stage the
    //                      NEXT group.
    //
    //     SKIP          SkipThenStage — move on without touching the
    //                                  current group; it is left exactly
    //                                  as it is.
    //
    //     STOP          Finish          — leave the scratch view and tidy
    //                      up. Closing the panel by hand runs it too.
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>The next step the walkthrough wants doing.</summary>
    public sealed class RehostStepRequest
    {
        /// <summary>What to do.</summary>
        public RehostStepAction Action { get; set; }
    }

    /// <summary>What came back from doing it.</summary>
    public sealed class RehostStepReply
    {
        /// <summary>The action that was performed, echoed back.</summary>
        public RehostStepAction Action { get; set; }

        /// <summary>True when the action was carried out.</summary>
        public bool Ok { get; set; }

        /// <summary>True once every group has been worked through.</summary>
        public bool Done { get; set; }

        /// <summary>The line to show, or the reason nothing happened.</summary>
        public string Line { get; set; }

        /// <summary>The one line that says where we are now.</summary>
        public string HeaderLine { get; set; }

        /// <summary>The hint shown underneath the header.</summary>
        public string HintLine { get; set; }

        /// <summary>Fixtures checked against their host in THIS press.</summary>
        public int Verified { get; set; }

        /// <summary>Fixtures whose host changed after placement, in THIS press.</summary>
        public int Requeued { get; set; }

        /// <summary>Groups still waiting, counting any requeued from this press.</summary>
        public int Remaining { get; set; }

        /// <summary>Fixtures verified across the whole run.</summary>
        public int VerifiedTotal { get; set; }

        /// <summary>Why the request could not be carried out, or null/blank.</summary>
        public string Error { get; set; }
    }

    /// <summary>
    /// Carries out the walkthrough one step at a time, ON Revit's own
    /// thread.
    ///
    /// The panel raises <see cref="Autodesk.Revit.UI.ExternalEvent"/>s and
    /// this is the handler. Revit runs an external event only when the
    /// application is idle — not while a dialog is open and not while
    /// another command is running.
    ///
    /// The model is only ever changed inside a transaction opened here,
    /// one for staging a group and one for finishing.
    /// </summary>
    public sealed class RehostStepHandler : IExternalEventHandler
    {
        private readonly Document _doc;
        private readonly RehostPlan _plan;
        /// <summary>
        /// Null options become a fresh ReportSettings.
        /// </summary>
        private readonly ReportSettings _options;

        private readonly object _gate = new object();
        /// <summary>
        /// Indexes into plan.Records(), starting in plan order. The head is staged next, and
        /// requeued groups are appended at the end.
        /// </summary>
        private readonly System.Collections.Generic.List<int> _queue = new System.Collections.Generic.List<int>();
        /// <summary>
        /// Numbers of groups already requeued, which limits each group to one extra pass, each with
        /// the fixtures its first check already counted.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, int> _requeuedOnce = new System.Collections.Generic.Dictionary<int, int>();

        /// <summary>
        /// This is -1 until the first group is staged. Verify and skip touch no group while it is
        /// negative.
        /// </summary>
        private int _cursor = -1;
        private int _verifiedTotal = 0;

        private RehostStepRequest _pending;
        /// <summary>
        /// Claimed by TrySetRequest and released in Execute, or by CancelRequest when Revit refuses
        /// the raised event, so at most one request is pending or running.
        /// </summary>
        private bool _inFlight;

        /// <summary>Raised, on Revit's thread, when a step has finished.</summary>
        public event EventHandler<RehostStepReply> Finished;

        /// <summary>The plan being walked through.</summary>
        public RehostPlan Plan { get { return _plan; } }

        /// <summary>The options the whole run shares.</summary>
        public ReportSettings Options { get { return _options; } }

        /// <summary>
        /// The view that was active when the walkthrough opened — put back
        /// when it finishes.
        /// </summary>
        public ElementId PreviousViewId { get; set; }

        public RehostStepHandler(Document doc, RehostPlan plan, ReportSettings options)
        {
            _doc = doc;
            _plan = plan;
            _options = options ?? new ReportSettings();

            if (plan != null)
            {
                // Without a plan the queue stays empty, so the first staging press finishes
                // straight away.
                for (int i = 0; i < plan.Records.Count; i++) _queue.Add(i);
            }
        }

        /// <summary>
        /// Offers a request to the walkthrough.
        /// </summary>
        /// <param name="request">What to do next.</param>
        /// <returns>
        /// True when the walkthrough had no step in flight and the request
        /// was queued — raise exactly one <see cref="Autodesk.Revit.UI.ExternalEvent"/>
        /// straight after. False when a step is still running or waiting in
        /// Revit's queue: the message was NOT delivered and must not be
        /// re-raised until <see cref="Finished"/> says the reply has come.
        /// </returns>
        /// <remarks>
        /// Checking and setting as one step closes the window for two raised
        /// events overwriting each other's request.
        /// </remarks>
        public bool TrySetRequest(RehostStepRequest request)
        {
            lock (_gate)
            {
                if (_inFlight) return false;

                _pending = request;
                _inFlight = true;
                return true;
            }
        }

        /// <summary>
        /// Withdraws a request whose external event Revit would not take,
        /// freeing the in-flight slot for the next press.
        /// </summary>
        internal void CancelRequest()
        {
            lock (_gate)
            {
                _pending = null;
                _inFlight = false;
            }
        }

        public string GetName() => "PELBEZA — Rehost walkthrough";

        public void Execute(UIApplication app)
        {
            RehostStepRequest request;

            lock (_gate)
            {
                request = _pending;
                _pending = null;
            }

            var reply = new RehostStepReply();

            if (request == null)
            {
                lock (_gate) { _inFlight = false; }
                return;
            }

            reply.Action = request.Action;

            try
            {
                var uidoc = app == null ? null : app.ActiveUIDocument;

                if (uidoc == null || uidoc.Document == null)
                {
                    // Returning here still runs the finally block, so the panel always gets this
                    // error as a reply.
                    reply.Error = "No document is open — the walkthrough cannot continue.";
                    return;
                }

                if (!SameDocument(uidoc.Document, _doc))
                {
                    reply.Error = "The active document has changed. Close this panel and run Rehost again in the model you want.";
                    return;
                }

                Run(uidoc, request, reply);
            }
            catch (Exception ex)
            {
                // Notifier failures are swallowed so they cannot stop the reply below.
                reply.Error = ErrorMessages.SummarizeException(ex);

                try { Notifier.ShowError("Rehost", "The walkthrough step failed.", ex, _doc); }
                catch { }
            }
            finally
            {
                // One request, one reply — always, even on an unexpected
                // throw, so the panel can never be left waiting.
                lock (_gate) { _inFlight = false; }

                // Filled in after the in-flight slot is released. Both counts are changed only by
                // Run on Revit's thread.
                reply.VerifiedTotal = _verifiedTotal;
                reply.Remaining = RemainingCount();

                var handler = Finished;
                if (handler != null)
                {
                    // A subscriber's exception is swallowed so it never escapes into Revit's
                    // external event.
                    try { handler(this, reply); }
                    catch { }
                }
            }
        }

        // ─── the walkthrough ────────────────────────────────────────────

        private void Run(UIDocument uidoc, RehostStepRequest request, RehostStepReply reply)
        {
            Document doc = uidoc.Document;

            // Finish does not verify the group staged last. It only leaves the scratch view and
            // resets.
            if (request.Action == RehostStepAction.Finish)
            {
                FinishUp(uidoc);
                reply.Ok = true;
                reply.Done = true;
                reply.Line = "Finished. " + _verifiedTotal + " fixture(s) verified on their new host.";
                return;
            }

            // ── close out the group that was just worked on ──
            //
            // Only the everyday button (VerifyThenStage) checks the previous
            // group; a StageFirst press has nothing to verify yet.
            if (request.Action == RehostStepAction.VerifyThenStage && _cursor >= 0)
            {
                ElementSet2 done = GroupAt(_cursor);
                if (done != null)
                {
                    MatchReport check = PlacementAnalyzer.BuildReport(doc, done);

                    // Example: 4 matched and 1 unmatched gives Verified 4, Requeued 1 and
                    // VerifiedTotal up by 4. The group's index goes to the back of the queue if it
                    // has not been retried before. Its second check adds only the newly verified.
                    _requeuedOnce.TryGetValue(done.Number, out int counted);
                    _verifiedTotal += check.MatchedCount - counted;
                    reply.Verified = check.MatchedCount;
                    reply.Requeued = check.UnmatchedCount;
                    reply.Line = check.BuildSummary;

                    // The first flagged check turns IsVerbose on for the rest of the run. The
                    // options object is shared, so every later staging sees it.
                    if (check.IsFlagged && !_options.IsVerbose)
                    {
                        _options.IsVerbose = true;
                        reply.Line += "  Hiding the link's floors from here on.";
                    }

                    // A group is requeued at most once, keyed by its Number. After a second failed
                    // check it is reported and left.
                    if (check.UnmatchedCount > 0 && !_requeuedOnce.ContainsKey(done.Number))
                    {
                        _requeuedOnce.Add(done.Number, check.MatchedCount);
                        _queue.Add(_cursor); // come back once it has been retried
                        reply.Line += "  It will come round again at the end.";
                    }
                    else if (check.UnmatchedCount > 0)
                    {
                        reply.Line += "  Already retried once — left as it is.";
                    }
                }
            }
            else if (request.Action == RehostStepAction.SkipThenStage && _cursor >= 0)
            {
                // Skipping neither verifies nor requeues the current group.
                reply.Line = "Skipped.";
            }

            // An empty queue finishes in the same press, appending the total to any verify summary
            // from above.
            if (_queue.Count == 0)
            {
                FinishUp(uidoc);
                reply.Ok = true;
                reply.Done = true;
                reply.Line = (reply.Line == null ? "" : reply.Line + "  ") +
                             "All groups done — " + _verifiedTotal + " fixture(s) verified.";
                return;
            }

            // ── stage the next group ──
            _cursor = _queue[0];
            _queue.RemoveAt(0);

            ElementSet2 group = GroupAt(_cursor);
            if (group == null)
            {
                reply.Error = "That group is no longer valid.";
                return;
            }

            PendingRecord result;
            // Commit only when ShowRehostView reports a selection. Otherwise the rollback leaves
            // the model as it was, and the result's label goes back as the error.
            using (var tx = new Transaction(doc, "PELBEZA - Rehost stage group " + group.Number))
            {
                tx.Start();
                result = ViewHelpers.ShowRehostView(doc, _plan, group, _options);

                if (result.IsSelected) tx.Commit();
                else tx.RollBack();
            }

            if (!result.IsSelected)
            {
                reply.Error = result.Label;
                return;
            }

            // Open the scratch view and select the group, so the designer
            // can see what is about to be touched.
            try
            {
                // This runs after the transaction has closed, because Revit will not change the
                // active view of a document while it is being modified. Failures here are ignored,
                // and the group stays staged either way.
                var view = doc.GetElement(result.SourceId) as View3D;
                if (view != null) uidoc.ActiveView = view;
            }
            catch { }

            try
            {
                uidoc.Selection.SetElementIds(group.GetElementIds);
            }
            catch { }

            reply.Ok = true;
            reply.HeaderLine = group.BuildMessage(_plan.Records.Count);
            reply.HintLine = group.GetStatusText();
        }

        // ─── clean-up ──────────────────────────────────────────────────

        private void FinishUp(UIDocument uidoc)
        {
            Document doc = uidoc.Document;

            // Views are switched and closed before the transaction opens, for the same reason.
            // ResetView then gets a transaction of its own.
            LeaveScratchView(uidoc);

            using (var tx = new Transaction(doc, "PELBEZA - Rehost finish"))
            {
                tx.Start();
                ViewHelpers.ResetView(doc);
                tx.Commit();
            }

            try { uidoc.Selection.SetElementIds(new Autodesk.Revit.DB.ElementId[0]); } catch { }
        }

        /// <summary>
        /// Puts the designer back where they were and closes the scratch
        /// view the walkthrough opened. The view that was active when the
        /// walkthrough started is what they get back.
        /// </summary>
        private void LeaveScratchView(UIDocument uidoc)
        {
            Document doc = uidoc.Document;

            // The scratch view is taken to be the first 3D view ViewHelpers finds.
            View3D scratch = ViewHelpers.FindFirst3DView(doc);

            try
            {
                // The view they had open going in, if it still exists…
                View back = null;
                if (PreviousViewId != null && PreviousViewId != ElementId.InvalidElementId)
                {
                    var prev = doc.GetElement(PreviousViewId) as View;
                    // Templates are skipped, so a template id falls through to the fallback below.
                    if (prev != null && !prev.IsTemplate) back = prev;
                }

                // …otherwise any other open view.
                if (back == null && scratch != null)
                {
                    foreach (UIView uv in uidoc.GetOpenUIViews())
                    {
                        // Ids are compared by value, not as ElementId instances.
                        if (ElementSelection.ToIdValue(uv.ViewId) != ElementSelection.ToIdValue(scratch.Id))
                        {
                            var v = doc.GetElement(uv.ViewId) as View;
                            if (v != null) { back = v; break; }
                        }
                    }
                }

                // Switching first means another view is active by the time the scratch view is
                // closed below.
                if (back != null) uidoc.ActiveView = back;
            }
            catch { }

            // Without a 3D view there is nothing to close.
            if (scratch == null) return;

            try
            {
                foreach (UIView uv in uidoc.GetOpenUIViews())
                {
                    if (ElementSelection.ToIdValue(uv.ViewId) == ElementSelection.ToIdValue(scratch.Id))
                    {
                        try { uv.Close(); }
                        catch { }
                    }
                }
            }
            catch { }
        }

        // ─── plumbing ──────────────────────────────────────────────────

        private ElementSet2 GroupAt(int index)
        {
            // An out-of-range index or a missing plan gives null, which Run reports as an invalid
            // group.
            if (_plan == null || index < 0 || index >= _plan.Records.Count) return null;
            return _plan.Records[index];
        }

        private int RemainingCount()
        {
            lock (_gate) { return _queue.Count; }
        }

        private static bool SameDocument(Document a, Document b)
        {
            if (a == null || b == null) return false;
            // A document that throws on comparison counts as a different one.
            try { return a.Equals(b); }
            catch { return false; }
        }
    }

    /// <summary>
    /// The walkthrough's small control panel — docked bottom-right and
    /// non-modal, so Revit stays usable while it is open.
    /// </summary>
    public partial class RehostStepWindow : Window
    {
        private readonly RehostStepHandler _handler;
        private readonly ExternalEvent _event;
        private readonly DispatcherTimer _watchdog;

        private bool _busy;
        private bool _finished;
        /// <summary>
        /// Set last, so handlers that fire before construction completes do nothing.
        /// </summary>
        private bool _isInitialized;

        public RehostStepWindow(UIDocument uidoc, RehostPlan plan, ReportSettings options)
        {
            InitializeComponent();
            Icon = AppIcon.Source;

            // Without a document or plan there is no handler. Loaded disables the buttons, and
            // closing needs no Finish step.
            if (uidoc != null && plan != null)
            {
                _handler = new RehostStepHandler(uidoc.Document, plan, options);
                _handler.Finished += HandlerFinished;

                // ExternalEvent.Create has to run inside a Revit API context, so this window must
                // be built while one is active.
                _event = ExternalEvent.Create(_handler);

                // Recorded before the first staging switches to the scratch view, so finishing can
                // come back to it.
                try { if (uidoc.ActiveView != null) _handler.PreviousViewId = uidoc.ActiveView.Id; }
                catch { }

                HeaderText.Text = plan.Records.Count == 0
                    ? "Nothing to do"
                    : plan.Records.Count + (plan.Records.Count == 1 ? " group" : " groups") + " to work through";
            }

            _watchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _watchdog.Tick += WatchdogTick;

            PlaceBottomRight();

            _isInitialized = true;
        }

        private void PlaceBottomRight()
        {
            try
            {
                var area = SystemParameters.WorkArea;
                // The panel sits 24 px in from the work area's corner. A work area ending at 1920
                // × 1040 gives Left 1476 and Top 796.
                Left = area.Right - Width - 24;
                Top = area.Bottom - Height - 24;
            }
            catch { }
        }

        // ─── staging ────────────────────────────────────────────────────

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            if (_handler == null) { SetButtons(false); return; }

            // Stage the first group straight away — nothing has been placed
            // yet, so there is nothing to verify first.
            Raise(RehostStepAction.StageFirst);
        }

        private void Raise(RehostStepAction action)
        {
            if (!_isInitialized) return;
            if (_busy || _handler == null || _event == null) return;

            // Set the request AND claim the in-flight slot together, and only
            // raise when we won it, so a second click cannot overwrite a
            // request that is still queued.
            if (!_handler.TrySetRequest(new RehostStepRequest { Action = action })) return;

            // _busy and the disabled buttons block further clicks until Apply or the watchdog
            // clears them.
            _busy = true;
            SetButtons(false);
            ResultText.Text = "Working…";

            var status = _event.Raise();
            if (status != ExternalEventRequest.Accepted)
            {
                _handler.CancelRequest();
                _busy = false;
                SetButtons(true);
                ResultText.Text = "Revit would not take the request (" + status +
                    "). Close any open dialog and try again.";
                return;
            }

            // Restarting gives each raised step a full 30 seconds before the watchdog speaks.
            _watchdog.Stop();
            _watchdog.Start();
        }

        private void HandlerFinished(object sender, RehostStepReply reply)
        {
            // On Revit's thread — hand it back to the dialog's.
            try { Dispatcher.BeginInvoke(new Action(() => Apply(reply))); }
            catch { }
        }

        private void Apply(RehostStepReply reply)
        {
            _watchdog.Stop();
            _busy = false;

            if (reply == null) { SetButtons(true); return; }

            if (!string.IsNullOrEmpty(reply.Error))
            {
                ResultText.Text = reply.Error;
                SetButtons(true);
                return;
            }

            ResultText.Text = string.IsNullOrEmpty(reply.Line)
                ? "Ready — do the step above in Revit, then press Next."
                : reply.Line;

            if (!string.IsNullOrEmpty(reply.HeaderLine)) HeaderText.Text = reply.HeaderLine;
            if (!string.IsNullOrEmpty(reply.HintLine)) HintText.Text = reply.HintLine;

            if (reply.Done)
            {
                // Set before Close, so Window_Closing lets this close through instead of raising
                // Finish again.
                _finished = true;
                SetButtons(false);
                HintText.Text = "Done — this panel will close.";
                Close();
                return;
            }

            SetButtons(true);
        }

        private void WatchdogTick(object sender, EventArgs e)
        {
            _watchdog.Stop();
            if (!_busy) return;

            // A dialog in Revit leaves an ExternalEvent waiting. The step
            // will still run once the dialog closes, so don't throw the
            // work away — just say so.
            _busy = false;
            SetButtons(true);
            ResultText.Text = "Revit has not run the step yet — a dialog may be open in Revit. " +
                              "Close it, then press Next again.";
        }

        private void SetButtons(bool enabled)
        {
            NextButton.IsEnabled = enabled;
            SkipButton.IsEnabled = enabled;
            StopButton.IsEnabled = enabled;
        }

        // ─── buttons ───────────────────────────────────────────────────

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            Raise(RehostStepAction.VerifyThenStage);
        }

        private void Skip_Click(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            Raise(RehostStepAction.SkipThenStage);
        }

        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;

            // Stop always runs the Finish step, which closes the scratch
            // view and tidies up, rather than just closing the panel.
            Raise(RehostStepAction.Finish);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // If the designer has just closed the window by hand, still run
            // the Finish step. Closing must never be the way a scratch view
            // gets left behind.
            if (_finished || _handler == null || _event == null) return;

            // A close while a step is running is refused outright.
            if (_busy) { e.Cancel = true; return; }

            // The close is cancelled and Finish is raised. Its Done reply then closes the panel
            // through Apply.
            e.Cancel = true;
            Raise(RehostStepAction.Finish);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            try { if (_watchdog != null) _watchdog.Stop(); }
            catch { }

            // Once unhooked, a reply that arrives after closing no longer reaches this panel.
            try { if (_handler != null) _handler.Finished -= HandlerFinished; }
            catch { }

            try { if (_event != null) _event.Dispose(); }
            catch { }
        }
    }
}
