/*
 * Runs two MEP connector checks over a Revit document in one WPF window. The first tab runs
 * DisconnectedFinder when the window opens and on Rescan, keeps the full result in _all, and
 * rebuilds _view from the category, severity and search filters; selecting, isolating and
 * exporting all work from _view. The second tab runs ConnectorMatcher only when its scan button is
 * pressed, and keeps its rows in _pairAll and in the filtered, gap-sorted _pairView, with the tick
 * state stored on each row. Connecting sends every ticked row in _pairAll back to the matcher,
 * including rows the current filter hides, and then reruns the first-tab scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClosedXML.Excel;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Alignment;
using CadWallImport;
using ElementPlacement;
using PELBEZA.Models;

// QA/QC for MEP connector joints. The first tab finds loose ends, the second finds near-miss
// connector pairs and closes the ticked ones. Every filter below is display only.

namespace PELBEZA.UI
{
    public partial class DisconnectedMepWindow : Window
    {
        /// <summary>
        /// These are the index-0 entries of the two pair filters. ApplyPairFilter compares the
        /// selected text against them to mean "no filter", so each must match its list item
        /// exactly.
        /// </summary>
        private const string AnyStatus = "Everything";
        private const string AnyDomain = "All domains";

        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        /// <summary>
        /// This single finder instance is reused by every Load, including each Rescan and the
        /// reload after connecting.
        /// </summary>
        private readonly DisconnectedFinder _service = new DisconnectedFinder();

        /// <summary>
        /// _all holds the full loose-end scan and is replaced on every Load. The tiles read it, so
        /// filtering never changes their numbers.
        /// </summary>
        private List<DisconnectedItem> _all = new List<DisconnectedItem>();
        /// <summary>
        /// _view is the filtered subset that the grid, the button captions, Select, Isolate and
        /// Export all read.
        /// </summary>
        private List<DisconnectedItem> _view = new List<DisconnectedItem>();
        /// <summary>
        /// _init and _pairInit stay false while combo boxes are refilled. Setting ItemsSource and
        /// SelectedIndex raises SelectionChanged, and these flags stop that from running a filter
        /// pass on half-built lists.
        /// </summary>
        private bool _init;
        private bool _pairInit;
        /// <summary>
        /// This is true while code ticks or unticks many rows in a loop. PairRow_Changed then skips
        /// its per-row button refresh, and a single UpdatePairButtons call runs after the loop.
        /// </summary>
        private bool _bulkTicking;

        // The pass that finds the pairs.
        private readonly ConnectorMatcher _pairs = new ConnectorMatcher();
        /// <summary>
        /// _pairAll is replaced by each pair scan, and after connecting it is trimmed rather than
        /// rescanned. _pairView is its filtered copy, sorted by gap.
        /// </summary>
        private List<ConnectorPairRow> _pairAll = new List<ConnectorPairRow>();
        private List<ConnectorPairRow> _pairView = new List<ConnectorPairRow>();

        // Where range tick-selection starts.
        private ConnectorPairRow _tickAnchor;

        /// <summary>
        /// With a null UIDocument, _doc stays null and Load is skipped, so the window opens with
        /// empty tiles and an empty grid.
        /// </summary>
        public DisconnectedMepWindow(UIDocument uidoc)
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            _uidoc = uidoc;
            _doc = uidoc != null ? uidoc.Document : null;
            if (_doc != null) Load();
        }

        private void Load()
        {
            // Load clears _init first so that refilling CategoryFilter and SeverityFilter below
            // does not trigger ApplyFilter until both lists are in place.
            _init = false;

            bool scanFailed = false;
            // If the scan throws, _all becomes empty, so every tile shows 0 and the grid is empty
            // rather than showing a partial result.
            try { _all = _service.FindDisconnected(_doc); }
            catch (Exception ex)
            {
                _all = new List<DisconnectedItem>();
                scanFailed = true;
                // The scan is read-only — this check never modifies the model.
                Notifier.ShowError("Disconnected MEP", "The scan stopped partway. Nothing in the model was read-modified — this check never writes.", ex, _doc);
            }

            TileTotal.Text    = _all.Count.ToString();
            TileOpen.Text     = _all.Sum(i => i.OpenEnds).ToString();
            TileCritical.Text = _all.Count(i => i.Severity == "Critical").ToString();
            TileHigh.Text     = _all.Count(i => i.Severity == "High").ToString();
            TileMedium.Text   = _all.Count(i => i.Severity == "Medium").ToString();

            var cats = new List<string> { "All categories" };
            // Categories are distinct and sorted, and blank ones are dropped. "All categories"
            // stays at index 0, which ApplyFilter treats as no filter.
            cats.AddRange(_all.Select(i => i.Category).Where(s => !string.IsNullOrEmpty(s)).Distinct().OrderBy(s => s));
            CategoryFilter.ItemsSource = cats;
            CategoryFilter.SelectedIndex = 0;

            SeverityFilter.ItemsSource = new List<string> { "All", "Critical", "High", "Medium" };
            SeverityFilter.SelectedIndex = 0;

            HintText.Text = scanFailed
                ? "The scan stopped partway — see the message for why."
                : (_all.Count == 0 ? "No open connectors found — every pipe/duct/fitting/accessory end is joined. 🎉"
                                   : "Tip: click rows to select in the model, or use the buttons.");
            // ApplyFilter is called directly once _init is true, because the SelectedIndex changes
            // above were ignored.
            _init = true;
            ApplyFilter();
        }

        private void Filter_Changed(object sender, SelectionChangedEventArgs e) { if (_init) ApplyFilter(); }
        private void Filter_Changed(object sender, TextChangedEventArgs e) { if (_init) ApplyFilter(); }

        private void ApplyFilter()
        {
            // Index 0 ("All categories" or "All") yields null, which skips that filter. Picking
            // "High", for example, sits at index 2 and keeps only rows whose Severity is exactly
            // "High".
            string cat = CategoryFilter.SelectedIndex > 0 ? CategoryFilter.SelectedItem as string : null;
            string sev = SeverityFilter.SelectedIndex > 0 ? SeverityFilter.SelectedItem as string : null;
            string q = (SearchBox.Text ?? "").Trim();

            IEnumerable<DisconnectedItem> f = _all;
            if (cat != null) f = f.Where(i => i.Category == cat);
            if (sev != null) f = f.Where(i => i.Severity == sev);
            // The search is a case-insensitive substring match against Name or TypeName, with null
            // treated as empty. For example, "elbow" matches a type named "Long Radius Elbow".
            if (q.Length > 0) f = f.Where(i => (i.Name ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                                            || (i.TypeName ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
            _view = f.ToList();

            // The grid is cleared and then given the fresh _view list, so it rebinds from scratch
            // on every filter pass.
            Grid.ItemsSource = null;
            Grid.ItemsSource = _view;
            ShownText.Text = $"Showing {_view.Count} of {_all.Count}";
            SelectAllButton.Content = $"Select Shown in Model ({_view.Count})";
            IsolateButton.Content = $"Isolate in View ({_view.Count})";
        }

        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clicking rows selects their elements in Revit. An empty grid selection returns early
            // and leaves the Revit selection as it was, and errors from the API call are
            // swallowed.
            var ids = Grid.SelectedItems.Cast<object>().OfType<DisconnectedItem>().Select(i => i.Id).ToList();
            if (ids.Count == 0) return;
            try { _uidoc.Selection.SetElementIds(ids); } catch { }
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            var ids = _view.Select(i => i.Id).ToList();
            // Every shown row is selected, not only the rows highlighted in the grid.
            if (ids.Count == 0) { MessageBox.Show("Nothing to select.", "PELBEZA — QA/QC"); return; }
            try { _uidoc.Selection.SetElementIds(ids); } catch { }
            HintText.Text = $"Selected {ids.Count} element(s) in the model.";
        }

        private void Isolate_Click(object sender, RoutedEventArgs e)
        {
            var ids = _view.Select(i => i.Id).ToList();
            if (ids.Count == 0) { MessageBox.Show("Nothing to isolate.", "PELBEZA — QA/QC"); return; }
            // Isolating more than 200 elements asks for confirmation first, and Cancel stops
            // before anything is touched.
            if (ids.Count > 200 && MessageBox.Show($"Isolate {ids.Count:N0} element(s) in the active view?", "PELBEZA — QA/QC",
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;

            var view = _doc.ActiveView;
            // A missing active view or a view template cannot take a temporary isolate, so the
            // method stops here.
            if (view == null || view.IsTemplate) { MessageBox.Show("Open a graphical view first.", "PELBEZA — QA/QC"); return; }
            try
            {
                // Revit requires an open transaction for this view change. The isolate is
                // temporary, so it is undone with Revit's own reset rather than by this window.
                using (var tx = new Transaction(_doc, "PELBEZA - Isolate Disconnected MEP")) { tx.Start(); view.IsolateElementsTemporary(ids); tx.Commit(); }
                try { _uidoc.Selection.SetElementIds(ids); } catch { }
                HintText.Text = $"Isolated {ids.Count} element(s) in '{view.Name}'. Reset with Revit's temporary-hide/isolate toggle.";
            }
            catch (Exception ex) { MessageBox.Show("Could not isolate:\n" + ex.Message, "PELBEZA — QA/QC", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Rescan reruns the whole Load, which resets the filters to their index-0 entries.
        /// </summary>
        private void Rescan_Click(object sender, RoutedEventArgs e) => Load();

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // Only the filtered rows are exported, so an active filter limits the workbook.
            if (_view.Count == 0) { MessageBox.Show("Nothing to export (with the current filter).", "PELBEZA — QA/QC"); return; }
            // The default file name carries a timestamp, so repeated exports do not overwrite one
            // another unless the user picks the same name.
            var dlg = new Microsoft.Win32.SaveFileDialog { Title = "Export Disconnected MEP", Filter = "Excel Workbook (*.xlsx)|*.xlsx", FileName = $"PELBEZA_DisconnectedMEP_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx" };
            if (dlg.ShowDialog() != true) return;
            try
            {
                using (var wb = new XLWorkbook())
                {
                    var ws = wb.Worksheets.Add("Disconnected MEP");
                    string[] headers = { "Criticality", "ElementId", "Category", "Name", "Type", "Open Ends", "Level" };
                    // Row 1 holds the styled headers, and data starts at row 2 in the same column
                    // order as the headers array.
                    for (int i = 0; i < headers.Length; i++) { var cell = ws.Cell(1, i + 1); cell.Value = headers[i]; cell.Style.Font.Bold = true; cell.Style.Fill.BackgroundColor = XLColor.FromArgb(31, 42, 55); cell.Style.Font.FontColor = XLColor.White; }
                    int r = 2;
                    foreach (var it in _view)
                    {
                        // The ElementId is written as text.
                        ws.Cell(r, 1).Value = it.Severity; ws.Cell(r, 2).Value = it.Id.ToString(); ws.Cell(r, 3).Value = it.Category; ws.Cell(r, 4).Value = it.Name;
                        ws.Cell(r, 5).Value = it.TypeName; ws.Cell(r, 6).Value = it.OpenEnds; ws.Cell(r, 7).Value = it.Level;
                        r++;
                    }
                    ws.Columns().AdjustToContents(); wb.SaveAs(dlg.FileName);
                }
                MessageBox.Show("Exported.\n\n" + dlg.FileName, "PELBEZA — QA/QC", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show("Export failed:\n" + ex.Message, "PELBEZA — QA/QC", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        // ----------------- connector connector -----------------

        private ConnectorMatchOptions ReadOptions() => new ConnectorMatchOptions
        {
            ClearanceMm = ReadNumber(ClearanceBox, 25, 0.5, 2000),
            MaxMisalignDeg = ReadNumber(MisalignBox, 15, 0, 90),
            AllowRotate = RotateCheck.IsChecked == true,
            RequireSizeMatch = SameSizeCheck.IsChecked == true,
            IncludeEquipment = EquipmentCheck.IsChecked == true,
            ActiveViewOnly = ActiveViewCheck.IsChecked == true,
        };

        // Clamps and writes back so the text box always shows what the engine actually uses.
        private static double ReadNumber(TextBox box, double fallback, double min, double max)
        {
            // The value is clamped between min and max, and the result is written back to the box.
            // With the clearance box, "abc" falls back to 25, "5000" becomes 2000 and "0" becomes
            // 0.5.
            double d;
            if (!double.TryParse((box.Text ?? "").Trim(), out d)) d = fallback;
            d = Math.Max(min, Math.Min(max, d));
            box.Text = d.ToString("0.##");
            return d;
        }

        private void PairScan_Click(object sender, RoutedEventArgs e)
        {
            // The options are read once here for this scan. PairApply_Click reads them again, so
            // edits made after scanning affect the connect step.
            var options = ReadOptions();
            Mouse.OverrideCursor = Cursors.Wait;
            // If FindMatches throws, _pairAll keeps its previous rows and the grid is left as it
            // was. The cursor is still restored by the finally block.
            try { _pairAll = _pairs.FindMatches(_doc, options); }
            catch (Exception ex)
            {
                // The scan is read-only — this check never modifies the model.
                Notifier.ShowError("Disconnected MEP", "The scan stopped partway. Nothing in the model was read-modified — this check never writes.", ex, _doc);
                return;
            }
            finally { Mouse.OverrideCursor = null; }

            _bulkTicking = true;
            // Each row starts ticked only if CanApply is true. The handler is attached here so
            // that later single-row tick changes refresh the buttons.
            foreach (var row in _pairAll) { row.IsSelected = row.CanApply; row.PropertyChanged += PairRow_Changed; }
            _bulkTicking = false;

            _pairInit = false;
            // These statuses are compared against each row's Tone in ApplyPairFilter.
            var statuses = new List<string> { AnyStatus, "Ready", "Check", "Manual" };
            PairStatusFilter.ItemsSource = statuses;
            PairStatusFilter.SelectedIndex = 0;

            var domains = new List<string> { AnyDomain };
            // The domain list is built only from domains present in this scan.
            domains.AddRange(_pairAll.Select(p => p.Domain).Distinct().OrderBy(s => s));
            PairDomainFilter.ItemsSource = domains;
            PairDomainFilter.SelectedIndex = 0;
            _pairInit = true;

            ApplyPairFilter();

            // Rows that are not CanApply are counted as "need a look" in the status line.
            int ready = _pairAll.Count(p => p.CanApply);
            PairStatusText.Text = _pairAll.Count == 0
                ? $"No open connector is within {options.ClearanceMm:0.##} mm of another one."
                : $"{_pairAll.Count:N0} near miss(es) · {ready:N0} ready to connect · {_pairAll.Count - ready:N0} need a look.";
            PairHint.Visibility = _pairAll.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (_pairAll.Count == 0)
                PairHint.Text = $"Nothing found within {options.ClearanceMm:0.##} mm.\n\n" +
                                "Widen the clearance, or raise the max misalignment if the ends are close but pointing different ways.";
        }

        private void PairFilter_Changed(object sender, SelectionChangedEventArgs e) { if (_pairInit) ApplyPairFilter(); }
        private void PairFilter_Changed(object sender, TextChangedEventArgs e) { if (_pairInit) ApplyPairFilter(); }

        private void ApplyPairFilter()
        {
            // Unlike the first tab, this compares the selected text against the sentinels instead
            // of checking the index.
            string status = PairStatusFilter.SelectedItem as string;
            string domain = PairDomainFilter.SelectedItem as string;
            string q = (PairSearchBox.Text ?? "").Trim();

            IEnumerable<ConnectorPairRow> f = _pairAll;
            if (!string.IsNullOrEmpty(status) && status != AnyStatus) f = f.Where(p => p.Tone == status);
            // A row is kept only if it passes every active filter at once.
            if (!string.IsNullOrEmpty(domain) && domain != AnyDomain) f = f.Where(p => p.Domain == domain);

            // Searching matches the element Ids too — paste one from a QA/QC report and find its pair.
            if (q.Length > 0) f = f.Where(p => p.PairText.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                                            || p.IdText.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);

            // Closest first.
            _pairView = f.OrderBy(p => p.GapMm).ToList();

            PairGrid.ItemsSource = null;
            PairGrid.ItemsSource = _pairView;
            PairShownText.Text = $"Showing {_pairView.Count} of {_pairAll.Count}";
            UpdatePairButtons();
        }

        /// <summary>
        /// This reads from _pairAll, not _pairView, so a row ticked and then hidden by a filter is
        /// still shown and connected.
        /// </summary>
        private List<ConnectorPairRow> TickedPairs() => _pairAll.Where(p => p.IsSelected).ToList();

        private void PairRow_Changed(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_bulkTicking) return;
            UpdatePairButtons();
        }

        private void UpdatePairButtons()
        {
            // The tick count spans all rows, while Export is enabled by the filtered count alone.
            int ticked = _pairAll.Count(p => p.IsSelected);
            PairApplyButton.IsEnabled = ticked > 0;
            PairApplyButton.Content = ticked > 0 ? $"⇥ Connect ticked ({ticked})" : "⇥ Connect ticked";
            PairShowButton.IsEnabled = ticked > 0;
            PairExportButton.IsEnabled = _pairView.Count > 0;
        }

        private void TickReady_Click(object sender, RoutedEventArgs e)
        {
            _bulkTicking = true;
            // Only shown rows change. Shown rows that are not ready are unticked, and ticks on
            // hidden rows are left as they were.
            foreach (var p in _pairView) p.IsSelected = p.CanApply;
            _bulkTicking = false;
            UpdatePairButtons();
        }

        private void Untick_Click(object sender, RoutedEventArgs e)
        {
            _bulkTicking = true;
            // This clears ticks on every row, including rows the filter hides.
            foreach (var p in _pairAll) p.IsSelected = false;
            _bulkTicking = false;
            UpdatePairButtons();
        }

        private void PairGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // GridCheckBoxes.Toggle gets a getter and a setter for IsSelected, plus the anchor by
            // ref so the anchor can persist between clicks. The buttons refresh only when Toggle
            // returns true.
            if (GridCheckBoxes.Toggle(PairGrid, e, p => p.IsSelected, (p, v) => p.IsSelected = v, ref _tickAnchor)) UpdatePairButtons();
        }

        private void PairGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var rows = PairGrid.SelectedItems.Cast<object>().OfType<ConnectorPairRow>().ToList();
            if (rows.Count == 0) return;
            // Both elements of each highlighted pair are selected, and Distinct removes shared
            // ones. For example, pairs (A,B) and (B,C) select A, B and C.
            var ids = rows.SelectMany(r => new[] { r.ElementA, r.ElementB }).Distinct().ToList();
            try { _uidoc.Selection.SetElementIds(ids); } catch { }
            UpdatePairButtons();
        }

        private void PairShow_Click(object sender, RoutedEventArgs e)
        {
            var ticked = TickedPairs();
            if (ticked.Count == 0) return;
            var ids = ticked.SelectMany(r => new[] { r.ElementA, r.ElementB }).Distinct().ToList();
            // The status line shows whatever message ElementSelection returns.
            PairStatusText.Text = ElementSelection.SelectElements(_uidoc, ids).Message;
        }

        private void PairApply_Click(object sender, RoutedEventArgs e)
        {
            var ticked = TickedPairs();
            if (ticked.Count == 0) return;

            // Be loud about everything before the model changes.
            int attempting = ticked.Count(p => !p.CanApply);
            // These counts fill the confirmation text. Max cannot throw here because the empty
            // case returned above.
            int moves = ticked.Count(p => p.Plan == JoinPlan.MoveElement);
            int stretches = ticked.Count(p => p.Plan == JoinPlan.StretchEnd);
            double widest = ticked.Max(p => p.GapMm);

            var msg = $"Connect {ticked.Count:N0} pair(s)?\n\n" +
                      $"{moves:N0} will be closed by moving a whole element into place.\n" +
                      $"{stretches:N0} will be closed by pulling the open end of a run over — the far end doesn't move.\n" +
                      $"The widest gap being closed is {widest:0.#} mm." +
                      (RotateCheck.IsChecked == true ? "\n\nElements that need turning will be rotated so the connectors face each other."
                                                     : "") +
                      (attempting > 0 ? $"\n\n⚠ {attempting:N0} of them are NOT marked ready — they have a size mismatch or nothing safe to move. They will be attempted and reported, not skipped silently."
                                      : "") +
                      "\n\nThis is one Undo step in Revit. Anything that can't be joined leaves nothing moved.";

            // Anything other than OK stops before the model is touched.
            if (MessageBox.Show(msg, "Confirm — connect open ends", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;

            Mouse.OverrideCursor = Cursors.Wait;
            ConnectorConnectResult result;
            try
            {
                // Options are read fresh at this point, so the rotate checkbox that the message
                // described and the values passed to ConnectAll come from the same moment.
                result = _pairs.ConnectAll(_doc, ticked, ReadOptions());
            }
            catch (Exception ex)
            {
                MessageBox.Show("Connecting failed:\n\n" + ex.Message, "PELBEZA — QA/QC", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            finally { Mouse.OverrideCursor = null; }

            // Rows that were attempted leave the list unless they now carry Issue text. Rows that
            // were not ticked stay listed untouched.
            var attempted = new HashSet<ConnectorPairRow>(ticked);
            _pairAll = _pairAll.Where(p => !attempted.Contains(p) || !string.IsNullOrEmpty(p.Issue)).ToList();
            // Every remaining row is unticked, so a second Connect press cannot resend the same
            // pairs.
            _bulkTicking = true; foreach (var p in _pairAll) p.IsSelected = false; _bulkTicking = false;
            ApplyPairFilter();

            PairStatusText.Text = $"Connected {result.Connected:N0} · moved {result.Moved:N0} · stretched {result.Stretched:N0} · rotated {result.Rotated:N0}" +
                                  (result.Failed > 0 ? $" · {result.Failed:N0} left alone" : "");

            string report = $"Connected: {result.Connected:N0}\n" +
                            $"Elements moved: {result.Moved:N0}\n" +
                            $"Run ends stretched: {result.Stretched:N0}\n" +
                            $"Elements rotated: {result.Rotated:N0}";
            // Warnings are listed only when something failed.
            if (result.Failed > 0)
            {
                report += $"\n\nLeft alone: {result.Failed:N0} — nothing was moved for these.";
                if (result.Warnings.Count > 0) report += "\n  " + string.Join("\n  ", result.Warnings);
            }

            // The report shows a warning icon when nothing connected, and an information icon
            // otherwise.
            MessageBox.Show(report, "PELBEZA — QA/QC", MessageBoxButton.OK,
                result.Connected == 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);

            // The loose-end tab is rescanned to reflect the joins. The pair tab is not rescanned,
            // so it only shows the trimmed list.
            Load();
        }

        private void PairExport_Click(object sender, RoutedEventArgs e)
        {
            if (_pairView.Count == 0) { MessageBox.Show("Nothing to export (with the current filter).", "PELBEZA — QA/QC"); return; }
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export near misses",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = $"PELBEZA_NearMisses_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
            };

            // The order of these headers matches the column numbers written in the loop below.
            string[] headers = { "Status", "Plan", "Domain", "Gap mm", "Off axis mm", "Misalign deg",
                                 "Category A", "Name A", "Id A", "Size A",
                                 "Category B", "Name B", "Id B", "Size B", "Level", "Note" };
            // The export goes to the path chosen in the dialog, and Cancel or closing the dialog
            // writes nothing.
            if (dlg.ShowDialog() != true) return;
            try
            {
                using (var wb = new XLWorkbook())
                {
                    var ws = wb.Worksheets.Add("Near misses");
                    for (int i = 0; i < headers.Length; i++) { var cell = ws.Cell(1, i + 1); cell.Value = headers[i]; cell.Style.Font.Bold = true; cell.Style.Fill.BackgroundColor = XLColor.FromArgb(31, 42, 55); cell.Style.Font.FontColor = XLColor.White; }
                    int r = 2;
                    foreach (var p in _pairView)
                    {
                        ws.Cell(r, 1).Value = p.Tone; ws.Cell(r, 2).Value = p.PlanText; ws.Cell(r, 3).Value = p.Domain;
                        // Gap, off-axis and misalignment are rounded to 2 decimals in the sheet,
                        // so 12.3456 is written as 12.35.
                        ws.Cell(r, 4).Value = Math.Round(p.GapMm, 2); ws.Cell(r, 5).Value = Math.Round(p.LateralMm, 2);
                        ws.Cell(r, 6).Value = Math.Round(p.MisalignDeg, 2);
                        ws.Cell(r, 7).Value = p.CategoryA; ws.Cell(r, 8).Value = p.NameA; ws.Cell(r, 9).Value = p.IdA; ws.Cell(r, 10).Value = p.SizeA;
                        ws.Cell(r, 11).Value = p.CategoryB; ws.Cell(r, 12).Value = p.NameB; ws.Cell(r, 13).Value = p.IdB; ws.Cell(r, 14).Value = p.SizeB;
                        // A null Issue is written as an empty cell.
                        ws.Cell(r, 15).Value = p.Level; ws.Cell(r, 16).Value = p.Issue ?? "";
                        r++;
                    }
                    ws.Columns().AdjustToContents(); wb.SaveAs(dlg.FileName);
                }
                MessageBox.Show("Exported.\n\n" + dlg.FileName, "PELBEZA — QA/QC", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show("Export failed:\n" + ex.Message, "PELBEZA — QA/QC", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }
}
