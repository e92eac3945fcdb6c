/*
 * Collects a model source and an attach target for a fixed list of walls, describes the planned
 * run in ReportText, and on confirmation passes the walls and both choices to
 * WallSplitter.SplitWalls. The constructor fills both combos before setting _isInitialized, so the
 * SelectionChanged events raised by that setup are ignored; it then builds the report once itself.
 * Attach stays disabled unless there is a document, at least one wall, and the chosen source is
 * the host or a loaded link. After a run the created and refused ids are exposed to the caller,
 * and the dialog result is true only when the run was not rolled back.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.DB;
using PELBEZA.Models;
using Alignment;
using WallSplitting;

namespace PELBEZA.UI
{
    /// <summary>
    /// Split the selected walls where the height above them changes and raise
    /// every piece to the underside of what is above it.
    /// </summary>
    public partial class WallAttachWindow : Window
    {
        readonly Document _doc;
        readonly List<Wall> _walls;
        /// <summary>
        /// Stays false while the constructor sets SelectedIndex, because that raises Option_Changed
        /// before the window is fully set up.
        /// </summary>
        bool _isInitialized;

        /// <summary>
        /// These start empty and are replaced only after SplitWalls returns, so a caller reading
        /// them after Cancel or a failed run gets empty lists.
        /// </summary>
        public List<ElementId> CreatedIds { get; private set; }
        public List<ElementId> RefusedIds { get; private set; }

        List<ModelSourceChoice> _sources = new List<ModelSourceChoice>();
        List<AttachTargetChoice> _targets = new List<AttachTargetChoice>();

        public WallAttachWindow(Document doc, List<Wall> walls)
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            WindowFit.ToScreen(this);
            _doc = doc;
            // A null list is treated as empty, so the Count checks below see zero instead of
            // throwing.
            _walls = walls ?? new List<Wall>();
            CreatedIds = new List<ElementId>();
            RefusedIds = new List<ElementId>();

            _sources = WallSplitter.GetModelSources(_doc);
            _targets = WallSplitter.GetAttachTargets();
            SourceCombo.ItemsSource = _sources;
            SourceCombo.SelectedIndex = 0;
            TargetCombo.ItemsSource = _targets;
            TargetCombo.SelectedIndex = 0;

            // A null document wins over the wall count, matching the order of checks in
            // UpdateReport.
            SelInfo.Text = _doc == null ? "No document open." : _walls.Count + " wall(s) selected.";
            UpdateReport();
            _isInitialized = true;
        }

        void Option_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;
            UpdateReport();
        }

        ModelSourceChoice Source => SourceCombo.SelectedItem as ModelSourceChoice;
        AttachTargetChoice Target => TargetCombo.SelectedItem as AttachTargetChoice;

        void UpdateReport()
        {
            ModelSourceChoice src = Source;
            AttachTargetChoice tgt = Target;

            // A missing document is checked before the source, so with no document the link
            // message never shows.
            if (_doc == null || _walls.Count == 0)
            {
                ReportText.Text = _doc == null ? "No document, nothing to attach." : "No walls selected.";
                AttachButton.IsEnabled = false;
                return;
            }

            // Linked stock must be loaded or there is nothing to find - say so up front
            // rather than letting the scan quietly turn up empty.
            if (src != null && !src.IsHost && !src.IsLoaded)
            {
                ReportText.Text = "That link is not loaded, so nothing in it can be found. Load it, or pick another.";
                AttachButton.IsEnabled = false;
                return;
            }

            // This text is also shown again in the confirmation box, so it must describe the run
            // that Attach_Click will perform.
            ReportText.Text = "Will scan " + _walls.Count + " wall(s) for " +
                              (tgt != null ? tgt.Label.ToLowerInvariant() : "targets") + " in " +
                              (src != null ? src.Label : "this model") + ", split each wall where " +
                              "the height above it changes, and raise every piece to its own underside.";
            AttachButton.IsEnabled = true;
        }

        void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        void Attach_Click(object sender, RoutedEventArgs e)
        {
            // With no document there is nothing to run, so the window closes with false.
            if (_doc == null) { DialogResult = false; return; }

            ModelSourceChoice src = Source;
            AttachTargetChoice tgt = Target;
            // With no target chosen the click does nothing and the window stays open.
            if (tgt == null) return;

            MessageBoxResult confirm = MessageBox.Show(
                ReportText.Text + "\n\nContinue?",
                "PELBEZA — Attach to Above", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.OK) return;

            WallSplitReport report;
            try { report = WallSplitter.SplitWalls(_doc, _walls, new SyncChoices { ModelSource = src, AttachTarget = tgt }); }
            catch (Exception ex) { Notifier.ShowError("Attach to Above", ErrorMessages.SummarizeException(ex), ex, _doc); return; }

            CreatedIds = new List<ElementId>(report.CreatedIds);
            RefusedIds = new List<ElementId>(report.RefusedIds);
            // Walls split and walls raised in place both count as attached: for example 3 split
            // plus 2 raised of 6 selected reads "Attached 5 of 6 wall(s).".
            MessageBox.Show(report.Summary(
                "Attached " + (report.WallsSplit + report.WallsRaisedInPlace) + " of " + _walls.Count + " wall(s)."),
                "PELBEZA — Attach to Above");

            // A rolled-back run still copies the ids above but closes with false.
            DialogResult = !report.RolledBack;
        }
    }
}
