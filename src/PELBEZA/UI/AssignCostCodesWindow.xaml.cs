/*
 * Turns a bridge workbook of cost codes into parameter values on MEP elements in the open Revit
 * model, and reports on the result. The bridge is read into one ElementCatalog; the user then
 * picks or creates a text parameter, which is bound across the target categories. Refresh scans
 * those categories and matches each element to a catalog entry. The scan fills _rows, and the
 * grid, the footer counts, the read-only dashboard and Apply all read _rows. Apply writes the
 * codes in one transaction and keeps a one-step undo snapshot, so the order is bridge, parameter,
 * Refresh, then Apply. A separate take-off export and a dashboard export write workbooks without
 * touching the model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alignment;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CadWallImport;
using ElementPlacement;
using Microsoft.Win32;
using WallSplitting;

namespace PELBEZA.UI
{
    public partial class AssignCostCodesWindow : Window
    {
        /// <summary>
        /// Used for selecting elements in the model; the document taken from it is the one every
        /// collector, transaction and export below works on.
        /// </summary>
        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        /// <summary>
        /// Passed on to ParameterPickerWindow and SharedParameterService when the cost-code
        /// parameter is created or bound.
        /// </summary>
        private readonly Autodesk.Revit.ApplicationServices.Application _app;

        /// <summary>
        /// The single catalog for this window's lifetime; loading another bridge file reads into
        /// this same object rather than a new one, and Match consults it for every scanned element.
        /// </summary>
        private readonly ElementCatalog _bridge = new ElementCatalog();
        /// <summary>
        /// The result of the last Refresh, replaced wholesale on each scan; the grid, UpdateFooter,
        /// the dashboard and Apply all work from it, so until Refresh has run they see nothing.
        /// </summary>
        private List<CostRow> _rows = new List<CostRow>();
        /// <summary>
        /// Which element value GetFamilyValue reads for the text channel; starts as "Type Name" and
        /// follows SourceCombo, but a change only affects the next Refresh.
        /// </summary>
        private string _sourceKey = "Type Name";
        /// <summary>
        /// Null until a parameter is chosen in the picker; while it is empty, Apply is disabled and
        /// refuses to run. It is also passed to the take-off export, possibly as null.
        /// </summary>
        private string _paramName;
        /// <summary>
        /// Set only after ReadWorkbook succeeds; Refresh refuses to scan without it and the footer
        /// text switches on it.
        /// </summary>
        private bool _bridgeLoaded;
        /// <summary>
        /// Whether the bridge's element ids may be trusted for this document, as decided by
        /// MatchesProject; it feeds FindElement, the id pill and the dashboard's Meta sheet.
        /// </summary>
        private bool _idMatchAllowed;

        /// <summary>
        /// The dashboard lines as last built by BuildDashboard; DashExport writes exactly these, so
        /// an empty list means the dashboard has not been built.
        /// </summary>
        private List<PELBEZA.Models.CostRollupRow> _rollup = new List<PELBEZA.Models.CostRollupRow>();

        // One-step undo snapshot: (ElementId, parameter name, previous value). We store the parameter NAME
        // rather than holding a Parameter reference, because parameters must not outlive a transaction.
        // Before we write, freeze each parameter's value; Undo writes the frozen string back. Replaced by a new Apply.
        private List<(ElementId Id, string Param, string Previous)> _undoSnapshot
            = new List<(ElementId, string, string)>();

        // Model take-off export path (set by Browse, else derived at export time).
        private string _exportPath;

        /// <summary>
        /// The window needs a live UIDocument; the document is derived from it rather than passed
        /// separately.
        /// </summary>
        public AssignCostCodesWindow(UIDocument uidoc,
                                     Autodesk.Revit.ApplicationServices.Application app)
        {
            InitializeComponent();
            // The app-wide icon source is reused so the window matches the rest of the tool.
            Icon = AppIcon.Source;
            _uidoc = uidoc;
            _doc = uidoc?.Document;
            _app = app;

            // The source choices come from ElementCatalog.ExcludedTerms; selecting the default
            // here raises SelectionChanged, which writes the same value back into _sourceKey.
            SourceCombo.ItemsSource = ElementCatalog.ExcludedTerms;
            SourceCombo.SelectedItem = _sourceKey;
        }

        // ============================================================
        // MODEL TAKE-OFF — one xlsx, written one-way; nothing in the model is changed.
        // ============================================================

        private void BrowseExportButton_Click(object sender, RoutedEventArgs e)
        {
            // The suggested name and folder come from the document, so a Browse on a saved model
            // starts beside its file.
            var dlg = new SaveFileDialog
            {
                Title = "Where should the model take-off be saved?",
                Filter = "Excel workbook (*.xlsx)|*.xlsx",
                FileName = DefaultExportName(),
                InitialDirectory = DefaultExportDir(),
                OverwritePrompt = true,
            };
            // ShowDialog returns a nullable bool, so comparing with true treats Cancel and a null
            // result alike and leaves the previous path untouched.
            if (dlg.ShowDialog() != true) return;
            // Remembered so ExportModelButton_Click writes here instead of deriving a default
            // path.
            _exportPath = dlg.FileName;
            ExportPathText.Text = _exportPath;
        }

        /// <summary>
        /// Builds the take-off: it reads entries from the model, writes them to one workbook and
        /// reports counts; the model is only read, so a failure leaves it as it was.
        /// </summary>
        private void ExportModelButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ExportStatusText.Text = "reading model...";
                // A blank source key falls back to "Type Name", the same default the window starts
                // with.
                string src = string.IsNullOrWhiteSpace(_sourceKey)
                    ? "Type Name" : _sourceKey;

                // The entries come from QuantityExporter for the current source key and parameter
                // name; the parameter name is null when none has been chosen yet.
                var rows = QuantityExporter.CollectEntries(_doc, src, _paramName);

                // With no entries, no file is written and the chosen path is left as it was.
                if (rows.Count == 0)
                {
                    ExportStatusText.Text = "nothing found";
                    MessageBox.Show(this,
                        "No MEP elements found in the categories QUANT reconciles.",
                        "PELBEZA — Model to QUANT",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                string path = _exportPath;
                // Without a Browse, the default is the model's folder plus a sanitised title, or
                // My Documents for an unsaved model.
                if (string.IsNullOrWhiteSpace(path))
                    path = System.IO.Path.Combine(DefaultExportDir(), DefaultExportName());

                QuantityExporter.ExportWorkbook(path, _doc, rows, src, _paramName);
                // Stored back so a second export reuses the same path and the text box shows where
                // the file went.
                _exportPath = path;
                ExportPathText.Text = path;

                // Rows with a non-blank Title are reported as carrying a fitting note.
                int words = rows.Count(r => !string.IsNullOrWhiteSpace(r.Title));
                // Each row may stand for several elements, so the element count adds both id lists
                // of every row rather than counting rows.
                int els = rows.Sum(r => r.ElementIds.Count + r.SecondaryElementIds.Count);
                // Only rows whose Reference is "m" add their Scale to the linear total, which the
                // message rounds to one decimal; for example, 12.34 and 7.8 give 20.1 m.
                double lenM = rows.Where(r => r.Reference == "m").Sum(r => r.Scale);
                ExportStatusText.Text = $"{rows.Count} rows / {els:N0} elements";

                // Yes opens Explorer with the new file selected; No simply closes the message.
                if (MessageBox.Show(this,
                    $"{rows.Count} model item(s) exported, covering {els:N0} element(s)." + Environment.NewLine
                    + Environment.NewLine + $"Runs split by size; {words} carry a fitting note." + Environment.NewLine
                    + $"{System.Math.Round(lenM, 1)} m linear." + Environment.NewLine + Environment.NewLine
                    + "Every element is listed with its Element Id and Unique Id on the 'Elements' sheet, so codes can come straight back to it."
                    + Environment.NewLine + Environment.NewLine + path + Environment.NewLine + Environment.NewLine
                    + "Open the containing folder?",
                    "PELBEZA — Model to QUANT", MessageBoxButton.YesNo, MessageBoxImage.Information)
                    == MessageBoxResult.Yes)
                {
                    // The workbook is already written by this point, so a failure to launch
                    // Explorer is ignored.
                    try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); }
                    catch { /* best effort */ }
                }
            }
            catch (Exception ex)
            {
                // Any failure in collecting or writing ends here; the status shows "failed" and
                // Notifier reports the exception together with the document.
                ExportStatusText.Text = "failed";
                Notifier.ShowError("5D — Model to QUANT",
                    "Could not write the model take-off. Nothing was changed in the model.", ex, _doc);
            }
        }

        /// <summary>
        /// Returns the saved model's folder if it still exists, else My Documents. An unsaved model
        /// has an empty PathName and so goes straight to My Documents.
        /// </summary>
        private string DefaultExportDir()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_doc?.PathName))
                {
                    string dir = System.IO.Path.GetDirectoryName(_doc.PathName);
                    if (!string.IsNullOrWhiteSpace(dir) && System.IO.Directory.Exists(dir)) return dir;
                }
            }
            catch { /* fall through */ }
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        /// <summary>
        /// Builds the file name from the document title; for example, a title of "Level 1: Plant"
        /// gives "Level 1_ Plant_QUANT_model.xlsx", because ':' is not allowed in file names.
        /// </summary>
        private string DefaultExportName()
        {
            string t = string.IsNullOrWhiteSpace(_doc?.Title) ? "model" : _doc.Title;
            // Each character Windows forbids in a file name is replaced with '_', one character at
            // a time.
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) t = t.Replace(c, '_');
            return t + "_QUANT_model.xlsx";
        }

        // ============================================================
        // ① LOAD THE BRIDGE
        // ============================================================
        private void BrowseBridgeButton_Click(object sender, RoutedEventArgs e)
        {
            // Any file type may be picked; ReadWorkbook decides whether it can be read.
            var dlg = new OpenFileDialog
            {
                Title = "Choose the QUANT 5D bridge file",
                Filter = "QUANT 5D bridge (*.xlsx)|*.xlsx|All files (*.*)|*.*"
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                // If ReadWorkbook throws, the flags and labels below are not touched, so the
                // previously loaded bridge's status stays on screen and the footer is not updated.
                _bridge.ReadWorkbook(dlg.FileName);
                _bridgeLoaded = true;
                // Decided once per load; Match passes this flag to every id lookup until another
                // bridge is loaded.
                _idMatchAllowed = _bridge.MatchesProject(_doc);
                BridgePathText.Text = System.IO.Path.GetFileName(dlg.FileName);
                CountText.Text = $"{_bridge.EntryCount} cost codes loaded";
                // The pill depends on both the catalog's contents and the flag just set, so it is
                // refreshed after both.
                UpdateIdMatchPill();

                // Until a parameter is chosen, the label suggests the bridge's Format as the name
                // to create; ChooseParamButton_Click offers the same name.
                if (string.IsNullOrEmpty(_paramName))
                {
                    _paramName = null;
                    ParamNameText.Text = "(target: create/choose '" + _bridge.Format + "')";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not read the bridge file:\n" + ex.Message,
                                "5D — bridge", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Reached only after a successful load, so the footer switches to its ready-to-write
            // wording.
            UpdateFooter();
        }

        /// <summary>
        /// The Element ID channel's status pill. Shown whenever a loaded bridge carries ids, so the two
        /// cases look different: id matching on (the bridge is from this file) versus off (another
        /// model's ids — matching by text instead). Hidden on a text-only bridge.
        /// </summary>
        private void UpdateIdMatchPill()
        {
            // A bridge without mappings hides the pill entirely rather than showing an off state.
            if (!_bridge.HasMappings)
            {
                IdMatchPill.Visibility = Visibility.Collapsed;
                return;
            }
            IdMatchPill.Visibility = Visibility.Visible;

            // The id-matched look is used when ids are allowed for this model or when the catalog
            // reports id entries; otherwise the warning look says matching falls back to text.
            if (_idMatchAllowed || _bridge.HasIdEntries)
            {
                IdMatchText.Text = $"{_bridge.MappedCount:N0} elements matched by id";
                IdMatchText.Foreground = (System.Windows.Media.Brush)FindResource("Accent");
                IdMatchPill.Background = (System.Windows.Media.Brush)FindResource("AccentSoft");
            }
            else
            {
                IdMatchText.Text = "ids are from another model — matching by text";
                // The warning foreground comes from BrushFor, and the matching softer background
                // from the converter set to "Background" mode, so the pill uses the same colours
                // as other warning displays.
                var conv = new PELBEZA.UI.HealthSeverityBrushConverter();
                IdMatchText.Foreground = PELBEZA.UI.HealthSeverityBrushConverter.BrushFor(
                    PELBEZA.Models.HealthSeverity.Warning);
                conv.Mode = "Background";
                IdMatchPill.Background = (System.Windows.Media.Brush)conv.Convert(
                    PELBEZA.Models.HealthSeverity.Warning, typeof(System.Windows.Media.Brush),
                    null, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        private void SourceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null or non-string selection leaves the key unchanged; rows already scanned keep
            // the SourceValue they were matched with until the next Refresh.
            if (SourceCombo.SelectedItem is string s) _sourceKey = s;
        }

        // ============================================================
        // ② CHOOSE PARAMETER   — ParameterPickerWindow, then bind to every MEP category
        // ============================================================
        private void ChooseParamButton_Click(object sender, RoutedEventArgs e)
        {
            // The picker is shown the first target category as its context; binding to the rest
            // happens after it returns.
            var cat = Category.GetCategory(_doc, ElementCatalog.TargetCategories[0]);
            // The bridge's Format is offered as the parameter name, or "QUANT_CostCode" when the
            // bridge gives none or none is loaded.
            string suggested = _bridge.Format ?? "QUANT_CostCode";

            var win = new ParameterPickerWindow(
                _doc,
                _app,
                cat,
                SpecTypeId.String.Text,
                "Choose (or create) the text parameter that will hold the QUANT cost code",
                "QUANT",
                suggested)
            {
                Owner = this
            };

            // Cancel leaves the previous parameter, bindings and grid as they were.
            if (win.ShowDialog() != true) return;
            _paramName = win.ResultParameterName;

            // Bind to the other MEP categories too, so the same name works everywhere.
            // Skip a category on failure, and tell the user plainly.
            BindToAllCategories(_paramName);

            ParamNameText.Text = _paramName;
            // Re-point an already-loaded model at the new parameter.
            RebindGrid();
            UpdateFooter();
        }

        /// <summary>
        /// Binds paramName to every target category that allows bound parameters, all in one
        /// transaction, and then checks the result on a sample element from each category.
        /// </summary>
        private void BindToAllCategories(string paramName)
        {
            List<Category> categories;
            try
            {
                // Categories that are missing from the document or refuse bound parameters are
                // dropped here, so they count as neither bound nor failed in the message.
                categories = ElementCatalog.TargetCategories
                    .Select(bic => Category.GetCategory(_doc, bic))
                    .Where(c => c != null && c.AllowsBoundParameters)
                    .ToList();
            }
            catch (Exception ex)
            {
                Notifier.ShowWarning("5D — Cost Codes",
                    "Could not read the MEP categories to bind '" + paramName + "' to.", ex, _doc);
                return;
            }

            var service = new SharedParameterService();
            // All bindings share one transaction; each category's exception is swallowed so one
            // refusal does not roll back the others.
            using (var tx = new Transaction(_doc, "PELBEZA - Bind Cost Code Parameter"))
            {
                tx.Start();
                foreach (Category category in categories)
                {
                    try { service.AddCategoryToBinding(_doc, _app, category, paramName, GroupTypeId.Data); }
                    catch { /* a category that refuses the binding is reported below */ }
                }
                tx.Commit();
            }

            // Check one element per category: if it does not carry the parameter, the binding did not take.
            var notBound = new List<string>();
            // The check looks at only the first instance in each category; a category with no
            // instances cannot be checked and is never listed as not bound.
            foreach (Category category in categories)
            {
                Element sample;
                try
                {
                    sample = new FilteredElementCollector(_doc)
                        .OfCategoryId(category.Id)
                        .WhereElementIsNotElementType()
                        .FirstElement();
                }
                catch
                {
                    sample = null;
                }
                if (sample != null && sample.LookupParameter(paramName) == null)
                    notBound.Add(category.Name);
            }

            // The warning lists at most 15 names; for example, 20 failures out of 25 categories
            // reads "bound to 5 of 25", names 15 and adds "… and 5 more".
            if (notBound.Count > 0)
            {
                MessageBox.Show(this,
                    $"'{paramName}' is bound to {categories.Count - notBound.Count} of {categories.Count} categories.\n\n"
                    + "Not bound:\n"
                    + string.Join("\n", notBound.Take(15))
                    + (notBound.Count > 15 ? $"\n… and {notBound.Count - 15} more" : "")
                    + "\n\nElements in those categories will be reported as skipped when you Assign Cost Codes.",
                    "PELBEZA — Cost Code Parameter", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ============================================================
        // ③ REFRESH — scan, match, bind the grid
        // ============================================================
        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Matching needs the catalog, so nothing is scanned and the previous rows stay until a
            // bridge is loaded.
            if (!_bridgeLoaded)
            {
                MessageBox.Show("Load the QUANT 5D bridge file first.", "5D",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Each Refresh starts from an empty list, so rows from a previous scan or bridge never
            // linger.
            _rows = new List<CostRow>();
            foreach (BuiltInCategory bic in ElementCatalog.TargetCategories)
            {
                // A category the model cannot collect is skipped.
                IList<Element> elements;
                try
                {
                    elements = new FilteredElementCollector(_doc)
                        .OfCategory(bic)
                        .WhereElementIsNotElementType()
                        .ToElements();
                }
                catch
                {
                    // A category the collector throws on contributes no rows; the other categories
                    // are still scanned.
                    continue;
                }

                foreach (Element el in elements)
                {
                    // Family and type names come from the symbol when the element is a
                    // FamilyInstance; otherwise both start empty.
                    var fi = el as FamilyInstance;
                    string family = fi?.Symbol?.Family?.Name ?? "";
                    string type   = fi?.Symbol?.Name ?? "";
                    // For other elements the type name is read from the element type, and the
                    // family name stays blank.
                    if (fi == null)
                    {
                        // System elements (ducts, pipes) are not FamilyInstance.
                        try { type = _doc.GetElement(el.GetTypeId())?.Name ?? ""; }
                        catch { /* leave blank */ }
                    }

                    // The text-channel value is read with the current source key, so changing
                    // SourceCombo after a scan has no effect until Refresh runs again.
                    string sourceValue = ElementCatalog.GetFamilyValue(_doc, el, _sourceKey);

                    // matchKind names the channel that matched, and is shown in the grid as
                    // MatchedBy.
                    CatalogEntry match = Match(el, sourceValue, out string matchKind);

                    // An unmatched element gets empty code, division and description, so Matched
                    // is false; IsIncluded starts true only for matched rows, so only they are
                    // ticked for writing.
                    _rows.Add(new CostRow
                    {
                        RevitElement = el,
                        CategoryName = el.Category?.Name ?? "",
                        FamilyName   = family,
                        TypeName     = type,
                        SourceValue  = sourceValue,
                        CostCode     = match?.Code        ?? "",
                        Division     = match?.Group       ?? "",
                        Description  = match?.Description ?? "",
                        MatchedBy    = matchKind,
                        LengthM      = LengthMetres(el),
                        IsIncluded   = match != null
                    });
                }
            }

            RebindGrid();
            UpdateFooter();

            // The dashboard reads the same scan.
            BuildDashboard();
        }

        /// <summary>
        /// Three channels, tried in order: Element ID (when the bridge carries ids), Type+Size (when it
        /// carries keyed entries), then text. The route names the channel that matched, or is empty.
        /// </summary>
        private CatalogEntry Match(Element el, string sourceText, out string route)
        {
            // The channels are tried in a fixed order and the first hit wins, so an id match
            // overrides any Type+Size or text entry that would also fit.
            if (_bridge.HasMappings)
            {
                // The allow flag is passed down, leaving the catalog to decide how ids from
                // another model are treated.
                var byId = _bridge.FindElement(el, _idMatchAllowed);
                if (byId != null)
                {
                    route = "Element ID";
                    return byId;
                }
            }

            if (_bridge.HasKeyedEntries)
            {
                // The keyed lookup uses QuantityExporter's display name and its per-category mark,
                // so it lines up with the names in the take-off workbook.
                var byTypeSize = _bridge.FindByFamilyAndType(
                    QuantityExporter.GetDisplayName(_doc, el),
                    QuantityExporter.GetMarkForCategory(el));
                if (byTypeSize != null)
                {
                    route = "Type+Size";
                    return byTypeSize;
                }
            }

            // Text matching uses the value read from _sourceKey; an empty value is passed through
            // as it is.
            var byText = _bridge.FindByName(sourceText);
            if (byText != null)
            {
                route = "Text";
                return byText;
            }

            // No channel matched: the route is empty and null is returned, which leaves the row
            // unpriced.
            route = "";
            return null;
        }

        /// <summary>
        /// Length comes from the curve-length parameter in internal feet, converted to metres; for
        /// example, 10 ft gives 3.048 m. Elements without the parameter, or that throw when it is
        /// read, count as 0.
        /// </summary>
        private static double LengthMetres(Element el)
        {
            try
            {
                Parameter p = el.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                if (p == null || !p.HasValue) return 0;
                return UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Meters);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// OrderByDescending on a bool puts true first, so matched rows lead, and within each block
        /// rows sort by category name.
        /// </summary>
        private void RebindGrid()
        {
            // Matched rows first, then by category.
            var ordered = _rows.OrderByDescending(r => r.Matched)
                               .ThenBy(r => r.CategoryName)
                               .ToList();
            // Clearing the source first makes the grid drop its old view before the new list is
            // bound.
            ItemsGrid.ItemsSource = null;
            ItemsGrid.ItemsSource = ordered;
        }

        // ============================================================
        // DASHBOARD — scanned → division or category → cost code. Read-only.
        // ============================================================

        private CostRow _tickAnchor;
        /// <summary>
        /// The anchor row is kept between clicks and passed to GridCheckBoxes.Toggle, which handles
        /// ticking the IsIncluded boxes.
        /// </summary>
        private void ItemsGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (GridCheckBoxes.Toggle(ItemsGrid, e, r => r.IsIncluded, (r, v) => r.IsIncluded = v,
                                      ref _tickAnchor))
            {
                // When Toggle returns true, the footer counts are refreshed so the Apply button
                // follows the ticks.
                UpdateFooter();
            }
        }

        /// <summary>
        /// Recomputes the scanned, matched and ready counts from _rows; only rows that are both
        /// matched and ticked count as ready.
        /// </summary>
        private void UpdateFooter()
        {
            int total = _rows.Count;
            int matched = _rows.Count(r => r.Matched);
            int ready = _rows.Count(r => r.IsIncluded && r.Matched);

            SummaryText.Text = $"{total} elements scanned";
            MatchedText.Text = $"{matched} matched to a cost code";
            FooterText.Text = _bridgeLoaded
                ? $"{ready} element(s) ready to write"
                : "Load the bridge, choose a parameter, then Refresh.";

            // Apply is enabled only when there is something to write and a parameter to write to.
            ApplyButton.IsEnabled = ready > 0 && !string.IsNullOrEmpty(_paramName);
        }

        /// <summary>Double-click a row to select its element in the model.</summary>
        private void ItemsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click reuses the Show in Model path with no event args; that handler reads
            // only the grid selection.
            ShowInModel_Click(sender, null);
        }

        private void ShowInModel_Click(object sender, RoutedEventArgs e)
        {
            // One ElementId per selected row — the selection is the reliable signal.
            var selectedIds = ItemsGrid.SelectedItems.Cast<object>()
                                       .OfType<CostRow>()
                                       .Select(r => r.Id)
                                       .ToList();
            if (selectedIds.Count == 0)
            {
                MessageBox.Show("Select one or more rows first.", "Show in Model",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The result message from ElementSelection is shown in the footer rather than in a
            // dialog.
            FooterText.Text = ElementSelection.SelectElements(_uidoc, selectedIds).Message;
        }

        /// <summary>
        /// Build / rebuild the 5D dashboard — every group as a proportion of the whole.
        /// Read-only: nothing is written to the model.
        /// </summary>
        private void DashRefresh_Click(object sender, RoutedEventArgs e)
        {
            // With no scan yet, a full Refresh is run instead; it builds the dashboard itself, or
            // asks for the bridge when none is loaded.
            if (_rows.Count == 0)
            {
                RefreshButton_Click(sender, e);
                return;
            }
            BuildDashboard();
        }

        /// <summary>
        /// Toggling the unpriced box or the grouping rebuilds the dashboard from the existing rows,
        /// with no rescan.
        /// </summary>
        private void Unpriced_Changed(object sender, RoutedEventArgs e) => BuildDashboard();
        private void GroupBy_Changed(object sender, SelectionChangedEventArgs e) => BuildDashboard();

        private void BuildDashboard()
        {
            // Both handlers above can fire while InitializeComponent is still building the window;
            // IsLoaded stops the build until the window is shown.
            if (!IsLoaded) return; // fired during InitializeComponent before the rows exist

            // A fresh list each build, so DashExport always writes the current view.
            _rollup = new List<PELBEZA.Models.CostRollupRow>();

            int scanned = _rows.Count;
            var priced   = _rows.Where(r => r.Matched).ToList();
            var unpriced = _rows.Where(r => !r.Matched).ToList();

            DashScannedText.Text  = $"{scanned:N0} scanned";
            DashPricedText.Text   = $"{priced.Count:N0} priced";
            DashUnpricedText.Text = $"{unpriced.Count:N0} unpriced";
            DashCodesText.Text    = $"{priced.Select(r => r.CostCode).Distinct().Count():N0} cost codes";
            DashLengthText.Text   = $"{_rows.Sum(r => r.LengthM):N0} m";

            // Coverage bands: 45 of 50 priced is 90% and shows Good, 30 of 50 is 60% and shows
            // Warning, and 29 of 50 is 58% and shows Critical.
            double pct = scanned == 0 ? 0 : 100.0 * priced.Count / scanned;
            DashPctText.Text = scanned == 0 ? "—" : $"{Math.Round(pct)}%";
            var level = pct >= 90 ? Models.HealthSeverity.Good
                      : pct >= 60 ? Models.HealthSeverity.Warning
                      : Models.HealthSeverity.Critical;
            DashPctText.Foreground = PELBEZA.UI.HealthSeverityBrushConverter.BrushFor(level);

            // With nothing scanned, the grid is cleared and the hint is shown; _rollup stays
            // empty, so export asks for a build.
            if (scanned == 0)
            {
                RollupGrid.ItemsSource = null;
                DashEmptyHint.Visibility = Visibility.Visible;
                DashShowButton.IsEnabled = false;
                return;
            }

            // Any choice other than "Cost code only" or "Category", including no selection, groups
            // by division.
            string mode = (GroupByCombo.SelectedItem as ComboBoxItem)?.Content as string ?? "Division";

            if (mode == "Cost code only")
                AddCodeRows(_rollup, priced, scanned, indent: false);
            else
                AddGroupedRows(_rollup, priced, scanned, byCategory: mode == "Category");

            // Unpriced lines are added only when the box is ticked and at least one element is
            // unpriced.
            if (ShowUnpricedCheck.IsChecked == true && unpriced.Count > 0)
                AddUnpriced(_rollup, unpriced, scanned);

            // The bar is relative to the largest line on this page, so the eye reads spread, not the raw %.
            int peak = _rollup.Count == 0 ? 0 : _rollup.Max(r => r.Elements);
            foreach (var r in _rollup)
                r.BarFraction = peak <= 0 ? 0 : (double)r.Elements / peak;

            RollupGrid.ItemsSource = null;
            RollupGrid.ItemsSource = _rollup;
            DashEmptyHint.Visibility = Visibility.Collapsed;
            // No line is selected after a rebind, so Show stays disabled until
            // Rollup_SelectionChanged enables it.
            DashShowButton.IsEnabled = false;
            DashFooterText.Text = $"{_rollup.Count:N0} line(s) · {priced.Count:N0} of {scanned:N0} elements priced · " +
                                  "read-only, the dashboard never writes to the model.";
        }

        /// <summary>
        /// For each division or category, a group line is added, followed by its cost-code lines,
        /// largest first. Percent is always taken over all scanned elements, not just the priced
        /// ones.
        /// </summary>
        private void AddGroupedRows(List<PELBEZA.Models.CostRollupRow> into, List<CostRow> priced, int scanned, bool byCategory)
        {
            // Blank names collect under "(no category)" or "(no division)" rather than under an
            // empty label.
            var groups = priced
                .GroupBy(r => byCategory
                    ? (string.IsNullOrWhiteSpace(r.CategoryName) ? "(no category)" : r.CategoryName)
                    : (string.IsNullOrWhiteSpace(r.Division)     ? "(no division)" : r.Division))
                .OrderByDescending(g => g.Count());

            foreach (var g in groups)
            {
                var row = new PELBEZA.Models.CostRollupRow
                {
                    Label    = g.Key,
                    Detail   = byCategory ? "category" : "division",
                    IsGroup  = true,
                    Elements = g.Count(),
                    LengthM  = g.Sum(r => r.LengthM),
                    Percent  = scanned == 0 ? 0 : 100.0 * g.Count() / scanned,
                };
                row.ElementIds.AddRange(g.Select(r => r.Id));
                into.Add(row);

                // Indented code lines under the group use only that group's rows, so their counts
                // add up to the group line's count.
                AddCodeRows(into, g.ToList(), scanned, indent: true);
            }
        }

        private void AddCodeRows(List<PELBEZA.Models.CostRollupRow> into, List<CostRow> rows, int scanned, bool indent)
        {
            // Rows reaching here are priced, so each key is a non-empty cost code; codes with the
            // most elements come first.
            var codes = rows.GroupBy(r => r.CostCode).OrderByDescending(g => g.Count());
            foreach (var g in codes)
            {
                var row = new PELBEZA.Models.CostRollupRow
                {
                    Label    = g.Key,
                    // The bridge's description for the code; the type name when the bridge has none.
                    Detail   = g.Select(r => r.Description).FirstOrDefault(d => !string.IsNullOrWhiteSpace(d))
                               ?? g.Select(r => r.TypeName).FirstOrDefault(t => !string.IsNullOrWhiteSpace(t))
                               ?? "",
                    IsGroup  = !indent,
                    Elements = g.Count(),
                    LengthM  = g.Sum(r => r.LengthM),
                    Percent  = scanned == 0 ? 0 : 100.0 * g.Count() / scanned,
                };
                row.ElementIds.AddRange(g.Select(r => r.Id));
                into.Add(row);
            }
        }

        /// <summary>
        /// Adds one total line for every unpriced element, then one line per category; the category
        /// lines are not marked as groups, so they export as "Code".
        /// </summary>
        private void AddUnpriced(List<PELBEZA.Models.CostRollupRow> into, List<CostRow> unpriced, int scanned)
        {
            // The gap gets its own grouped line and expands by category.
            var total = new PELBEZA.Models.CostRollupRow
            {
                Label    = "UNPRICED",
                Detail   = "no cost code matched",
                IsGroup  = true,
                Elements = unpriced.Count,
                LengthM  = unpriced.Sum(r => r.LengthM),
                Percent  = scanned == 0 ? 0 : 100.0 * unpriced.Count / scanned,
            };
            total.ElementIds.AddRange(unpriced.Select(r => r.Id));
            into.Add(total);

            var byCategory = unpriced
                .GroupBy(r => string.IsNullOrWhiteSpace(r.CategoryName) ? "(no category)" : r.CategoryName)
                .OrderByDescending(g => g.Count());

            foreach (var g in byCategory)
            {
                var row = new PELBEZA.Models.CostRollupRow
                {
                    Label    = g.Key,
                    Detail   = g.Select(r => r.TypeName).FirstOrDefault(t => !string.IsNullOrWhiteSpace(t)) ?? "",
                    Elements = g.Count(),
                    LengthM  = g.Sum(r => r.LengthM),
                    Percent  = scanned == 0 ? 0 : 100.0 * g.Count() / scanned,
                };
                row.ElementIds.AddRange(g.Select(r => r.Id));
                into.Add(row);
            }
        }

        private void Rollup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var r = RollupGrid.SelectedItem as PELBEZA.Models.CostRollupRow;
            // Show is enabled only for a line that actually holds element ids.
            DashShowButton.IsEnabled = r != null && r.ElementIds.Count > 0;
            if (r != null)
            {
                // Length is mentioned only above 0.05 m, so lines of fittings with zero length
                // read as a plain count.
                DashFooterText.Text = $"{r.Label} — {r.Elements:N0} element(s)" +
                    (r.LengthM > 0.05 ? $", {r.LengthM:N1} m" : "") + ". Press Show in Model to jump to them.";
            }
        }

        /// <summary>Select the rollup line's elements in the model.</summary>
        private void Rollup_MouseDoubleClick(object sender, MouseButtonEventArgs e) => DashShowInModel_Click(sender, null);

        private void DashShowInModel_Click(object sender, RoutedEventArgs e)
        {
            // The pattern check rejects both no selection and a line with no ids before anything
            // is selected in the model.
            if (RollupGrid.SelectedItem is not PELBEZA.Models.CostRollupRow row || row.ElementIds.Count == 0)
            {
                MessageBox.Show("Select a line in the dashboard first.", "Show in Model",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            DashFooterText.Text = ElementSelection.SelectElements(_uidoc, row.ElementIds).Message;
        }

        /// <summary>
        /// Export the dashboard to an Excel workbook — the rollup lines on one sheet, and a Meta sheet
        /// recording the project, the time and the match counts.
        /// </summary>
        private void DashExport_Click(object sender, RoutedEventArgs e)
        {
            // Exports what is on screen; an empty _rollup means BuildDashboard has not produced
            // lines yet.
            if (_rollup.Count == 0)
            {
                MessageBox.Show("Build the dashboard first.", "Nothing to export",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var dlg = new SaveFileDialog
            {
                Title = "Export 5D Dashboard",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = $"PELBEZA_5D_Dashboard_{DateTime.Now:yyyyMMdd_HHmm}.xlsx"
            };
            if (dlg.ShowDialog() != true) return;

            try
            {
                using (var wb = new ClosedXML.Excel.XLWorkbook())
                {
                    var sheet = wb.Worksheets.Add("Dashboard");
                    string[] headers = { "Line", "Description", "Elements", "Length (m)", "Share %", "Level" };
                    for (int c = 0; c < headers.Length; c++)
                    {
                        sheet.Cell(1, c + 1).Value = headers[c];
                        sheet.Cell(1, c + 1).Style.Font.Bold = true;
                    }
                    // Data starts on row 2 under the bold header row, in the same order as the
                    // on-screen rollup.
                    int r = 2;
                    foreach (var row in _rollup)
                    {
                        sheet.Cell(r, 1).Value = row.Label;
                        sheet.Cell(r, 2).Value = row.Detail;
                        sheet.Cell(r, 3).Value = row.Elements;
                        // Length and share are rounded to one decimal; element counts are written
                        // as they are.
                        sheet.Cell(r, 4).Value = Math.Round(row.LengthM, 1);
                        sheet.Cell(r, 5).Value = Math.Round(row.Percent, 1);
                        sheet.Cell(r, 6).Value = row.IsGroup ? "Group" : "Code";
                        // Group lines are bolded across the whole row so they stand out from their
                        // code lines.
                        if (row.IsGroup) sheet.Row(r).Style.Font.Bold = true;
                        r++;
                    }
                    sheet.SheetView.FreezeRows(1);
                    sheet.Columns().AdjustToContents();

                    var meta = wb.Worksheets.Add("Meta");
                    // A local helper writes one key/value pair per row of the Meta sheet.
                    void M(int row, string k, string v) { meta.Cell(row, 1).Value = k; meta.Cell(row, 2).Value = v; }
                    meta.Cell(1, 1).Value = "key"; meta.Cell(1, 2).Value = "value";
                    meta.Cell(1, 1).Style.Font.Bold = true; meta.Cell(1, 2).Style.Font.Bold = true;
                    M(2, "project", _doc.Title ?? "");
                    M(3, "exported", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                    M(4, "scanned", _rows.Count.ToString());
                    // Counts are taken from _rows at export time, which is the same scan the
                    // dashboard was built from unless Refresh has run since.
                    M(5, "priced", _rows.Count(x => x.Matched).ToString());
                    M(6, "idMatching", _idMatchAllowed ? "on (bridge came from this model)" : "off");
                    meta.Columns().AdjustToContents();

                    // Any ClosedXML or file error, such as the file being open elsewhere, is
                    // caught below and reported with its message.
                    wb.SaveAs(dlg.FileName);
                }
                MessageBox.Show("Wrote:\n" + dlg.FileName, "Dashboard exported",
                                MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not write the dashboard:\n" + ex.Message,
                                "Export failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ============================================================
        // ④ ASSIGN COST CODES — one transaction, rolled back on error
        // ============================================================
        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // Writes the code of each ticked, matched row into the chosen parameter, in one
            // transaction, and records each replaced value for Undo.
            if (string.IsNullOrEmpty(_paramName))
            {
                MessageBox.Show("Choose the target cost-code parameter first.", "5D",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var ready = _rows.Where(r => r.IsIncluded && r.Matched).ToList();
            if (ready.Count == 0)
            {
                MessageBox.Show("Nothing matched is selected to write.", "5D",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Preflight the actual target, per category, before anything is asked of the user.
            // Nothing is written when the parameter is missing; the message names the categories.
            var groups = ready.GroupBy(r => r.RevitElement.Category?.Name ?? "(no category)");
            var mismatched = groups.Where(g => g.First().RevitElement.LookupParameter(_paramName) == null)
                                   .Select(g => g.Key).ToList();
            if (mismatched.Count > 0)
            {
                MessageBox.Show(this,
                    "'" + _paramName + "' is not on:\n\n"
                    + string.Join("\n", mismatched) + "\n\n"
                    + "Choose the parameter again (② Choose Cost-Code Parameter) so it binds to these "
                    + "categories, then Refresh before trying again.",
                    "PELBEZA — Assign Cost Codes", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Confirmation comes after the preflight, so the user is asked only when the write can
            // proceed.
            var confirm = MessageBox.Show(
                $"This will write cost codes into '{_paramName}' on {ready.Count} element(s).\n\nContinue?",
                "Confirm — Assign Cost Codes",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            // Snapshot each target parameter's prior value as we write. Held as a local until the transaction commits.
            var snapshot = new List<(ElementId Id, string Param, string Previous)>();

            // Each row lands in exactly one of these counters, so together they add up to
            // ready.Count.
            int written = 0, skippedMissing = 0, skippedReadonly = 0, skippedType = 0, failed = 0;

            using (var tx = new Transaction(_doc, "PELBEZA - Assign Cost Codes"))
            {
                tx.Start();
                try
                {
                    foreach (var row in ready)
                    {
                        // The checks run in order: missing, read-only, then non-text; only a
                        // writable string parameter is set.
                        Parameter p = row.RevitElement.LookupParameter(_paramName);
                        if (p == null)
                        {
                            skippedMissing++;
                        }
                        else if (p.IsReadOnly)
                        {
                            skippedReadonly++;
                        }
                        else if (p.StorageType != StorageType.String)
                        {
                            skippedType++;
                        }
                        else
                        {
                            // A null previous value is stored as an empty string, so Undo writes
                            // back empty text rather than null.
                            string before = p.AsString() ?? "";
                            // Only values that Set accepted are recorded, so Undo never touches
                            // elements this Apply did not change.
                            if (p.Set(row.CostCode))
                            {
                                snapshot.Add((row.Id, _paramName, before));
                                written++;
                            }
                            else
                                failed++;
                        }
                    }
                    // Commit happens only after every row has been tried; a row that is skipped or
                    // refused does not stop the others.
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // Any exception rolls back every write; the local snapshot is thrown away and
                    // the previous undo snapshot stays armed.
                    tx.RollBack();
                    Notifier.ShowError("5D — Assign Cost Codes",
                        "Rolled back due to an error. Nothing was written.", ex, _doc);
                    return;
                }
            }

            // Only arm Undo once the values are actually committed.
            _undoSnapshot = snapshot;
            // A new Apply replaces the earlier snapshot, so only the latest Apply can be undone;
            // an Apply that wrote nothing disables Undo.
            UndoButton.IsEnabled = snapshot.Count > 0;

            int notWritten = skippedMissing + skippedReadonly + skippedType + failed;
            // Only the non-zero reasons appear, one per line; the null entries are filtered out
            // before joining.
            string detail = string.Join("\n", new[]
            {
                skippedMissing > 0 ? $"  {skippedMissing} — '{_paramName}' is not on that category" : null,
                skippedReadonly > 0 ? $"  {skippedReadonly} — '{_paramName}' is read-only there" : null,
                skippedType > 0 ? $"  {skippedType} — '{_paramName}' is not a text parameter" : null,
                failed > 0 ? $"  {failed} — Revit refused the value" : null
            }.Where(s => s != null));

            MessageBox.Show(
                $"Written: {written}" + (notWritten > 0 ? "\n\nNot written:\n" + detail : ""),
                "Cost codes assigned", MessageBoxButton.OK,
                notWritten > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        // ============================================================
        // UNDO — restore the frozen previous values, one transaction
        // ============================================================
        private void UndoButton_Click(object sender, RoutedEventArgs e)
        {
            // Restores each recorded previous value in one transaction; items that cannot be
            // restored are kept so a later Undo can try them again.
            if (_undoSnapshot.Count == 0)
            {
                MessageBox.Show("Nothing to undo.", "Undo",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var confirm = MessageBox.Show(
                $"This will restore {_undoSnapshot.Count} parameter value(s).\n\nContinue?",
                "Confirm Undo", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            // Each snapshot item ends up in exactly one counter; every non-restored item is also
            // added to remaining.
            int restored = 0, skippedGone = 0, skippedNoParam = 0, skippedReadonly = 0, failed = 0;
            var remaining = new List<(ElementId Id, string Param, string Previous)>();
            System.Exception firstFailure = null;

            using (var tx = new Transaction(_doc, "PELBEZA - Undo Assign Cost Codes"))
            {
                tx.Start();
                try
                {
                    foreach (var item in _undoSnapshot)
                    {
                        // Each item has its own try, so an error on one element is counted and the
                        // loop carries on within the same transaction.
                        try
                        {
                            Element el = _doc.GetElement(item.Id);
                            if (el == null)
                            {
                                // Element was deleted since — nothing to restore.
                                skippedGone++;
                                remaining.Add(item);   // keep it: re-checked next Undo, harmless
                                continue;
                            }
                            // The parameter is looked up again by name, since the snapshot holds
                            // no Parameter objects.
                            Parameter p = el.LookupParameter(item.Param);
                            if (p == null)
                            {
                                skippedNoParam++;
                                remaining.Add(item);
                                continue;
                            }
                            if (p.IsReadOnly)
                            {
                                skippedReadonly++;
                                remaining.Add(item);
                                continue;
                            }
                            p.Set(item.Previous);
                            restored++;
                        }
                        catch (System.Exception itemEx)
                        {
                            failed++;
                            if (firstFailure == null) firstFailure = itemEx;
                            remaining.Add(item);
                        }
                    }
                    // The outer catch handles failures outside the per-item tries, such as Commit
                    // itself.
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // The rollback leaves the snapshot untouched, so the same Undo can be tried
                    // again.
                    tx.RollBack();
                    Notifier.ShowError("5D — Undo Assign Cost Codes",
                        "Undo was rolled back. Nothing was restored.", ex, _doc);
                    return;
                }
            }

            // Keep anything we could not restore, in case one step failed transiently.
            _undoSnapshot = remaining;
            UndoButton.IsEnabled = remaining.Count > 0;

            // Only the first exception is shown in detail; the count says how many items failed.
            if (failed > 0 && firstFailure != null)
            {
                Notifier.ShowWarning("5D — Undo Assign Cost Codes",
                    $"{failed} value(s) could not be restored because Revit raised an error.",
                    firstFailure, _doc);
            }

            // The four counts together equal remaining.Count, and the message lists only the
            // non-zero ones.
            int notRestored = skippedGone + skippedNoParam + skippedReadonly + failed;
            string detail = string.Join("\n", new[]
            {
                skippedGone > 0     ? $"  {skippedGone} — element no longer exists" : null,
                skippedNoParam > 0  ? $"  {skippedNoParam} — parameter no longer on the element" : null,
                skippedReadonly > 0 ? $"  {skippedReadonly} — parameter is read-only" : null,
                failed > 0          ? $"  {failed} — Revit raised an error (see the log)" : null
            }.Where(s => s != null));

            MessageBox.Show(
                (notRestored > 0 ? $"Undo finished with {notRestored} not restored." : "Undo complete.") +
                $"\n\nRestored: {restored}" +
                (notRestored > 0 ? "\nNot restored:\n" + detail : ""),
                "Undo done", MessageBoxButton.OK,
                notRestored > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        /// <summary>One row of the grid. DataGrid binds properties, not fields, and needs INPC for IsIncluded
        /// to move when a checkbox is toggled.</summary>
        private class CostRow : System.ComponentModel.INotifyPropertyChanged
        {
            /// <summary>
            /// Id is read through RevitElement, so each row must have its element set before it is
            /// shown or selected.
            /// </summary>
            public ElementId Id => RevitElement.Id;
            /// <summary>The element's own Id, as text, for the table.</summary>
            public string ElementIdText => ElementSelection.ToIdText(Id);
            /// <summary>
            /// A public field rather than a property, so the grid cannot bind to it; code reads it
            /// for matching, writing and preflight.
            /// </summary>
            public Element RevitElement;
            public string CategoryName { get; set; }
            public string FamilyName { get; set; }
            public string TypeName { get; set; }
            public string SourceValue { get; set; }
            public string CostCode { get; set; }
            public string Division { get; set; }
            public string Description { get; set; }
            public string MatchedBy { get; set; } = "";
            public double LengthM { get; set; }
            /// <summary>
            /// Matched depends on CostCode alone, so a row whose code was blanked counts as
            /// unmatched everywhere it is used.
            /// </summary>
            public bool Matched => !string.IsNullOrEmpty(CostCode);
            /// <summary>
            /// The grid shows a check mark for matched rows and a dash for the rest.
            /// </summary>
            public string MatchText => Matched ? "\u2713" : "—";

            private bool _isIncluded;
            /// <summary>
            /// IsIncluded is the only member that raises change notification, so only the tick box
            /// follows changes made in code.
            /// </summary>
            public bool IsIncluded
            {
                get => _isIncluded;
                // The event fires on every set, even when the value does not change.
                set { _isIncluded = value; OnPropertyChanged(nameof(IsIncluded)); }
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
                => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }
}
