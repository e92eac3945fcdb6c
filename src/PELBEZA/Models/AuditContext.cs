/*
 * Carries the state that one audit run shares across its checks: the document, scope, rules and
 * envelope, cancellation and progress callbacks, and a clock with a time budget and a row cap.
 * Checks poll Cancelled and OverBudget, and Progress packs its counters into an AuditProgress for
 * the handler. AuditFixContext holds the document and rules with a list of non-blank notes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PELBEZA.Models
{
    public sealed class AuditContext
    {
        public Document Doc { get; set; }
        public UIDocument UiDoc { get; set; }
        public AuditScope Scope { get; set; }
        public AuditRuleset Rules { get; set; }
        public ModelEnvelope Envelope { get; set; }
        public Func<bool> ShouldCancel { get; set; }
        public Action<AuditProgress> OnProgress { get; set; }
        public Stopwatch Clock { get; set; }
        public TimeSpan Budget { get; set; } = TimeSpan.FromMinutes(3);
        public int RowCap { get; set; } = 5000;

        public bool Cancelled
        {
            // With no callback set, the run is never reported as cancelled.
            get { return ShouldCancel != null && ShouldCancel(); }
        }

        public bool OverBudget
        {
            // A missing clock or a zero or negative budget turns the limit off; otherwise the
            // default budget trips after three minutes.
            get { return Clock != null && Budget > TimeSpan.Zero && Clock.Elapsed > Budget; }
        }

        public void Progress(string title, int index, int total, int done, int doneTotal)
        {
            // Copying the delegate first ensures that the handler tested for null is the one
            // invoked.
            Action<AuditProgress> handler = OnProgress;
            if (handler == null) return;
            handler(new AuditProgress
            {
                CheckTitle = title,
                Index = index,
                Total = total,
                Done = done,
                DoneTotal = doneTotal,
            });
        }
    }

    public struct AuditProgress
    {
        public string CheckTitle;
        public int Index;
        public int Total;
        public int Done;
        public int DoneTotal;

        public string Text
        {
            get
            {
                string text = CheckTitle ?? "";
                // With DoneTotal 0 only the title shows. A Done of 1234 out of 5000 reads "1,234
                // of 5,000" in a culture whose group separator is a comma.
                if (DoneTotal > 0)
                    text += "  " + Done.ToString("N0") + " of " + DoneTotal.ToString("N0");
                return text;
            }
        }
    }

    public sealed class AuditFixContext
    {
        public Document Doc { get; set; }
        public AuditRuleset Rules { get; set; }
        public List<string> Notes { get; set; } = new List<string>();

        public void Note(string s)
        {
            // Blank or whitespace notes are dropped.
            if (string.IsNullOrWhiteSpace(s)) return;
            Notes.Add(s);
        }
    }
}
