/*
 * A WPF window that turns wall lines in a linked CAD drawing into Revit walls, taking elevation
 * tags from a DXF export of the same drawing. The constructor fills the pickers from the document
 * (CAD links, wall types, levels, footing and floor types) and reloads the layers of the last DXF
 * used. Preview checks the form, packs it into PlanOptions and asks CadWallImporter.BuildReport
 * for a plan whose rows are shown in a grid for ticking. Create hands the ticked rows, the chosen
 * types and the plan's elevation data to CadWallBuilder.BuildWalls. The field _plan links these
 * steps: ClearPlan drops it when an input changes, and a successful create drops it too, so
 * another Preview is needed before the next Create. Lengths in the text boxes are read and written
 * in the project's length unit and held in decimal feet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using PELBEZA.Models;
using Alignment;
using CadWallImport;
using ElementPlacement;

namespace PELBEZA.UI
{
    /// <summary>
    /// Builds walls off a <b>linked</b> AutoCAD drawing.
    ///
    /// <para>The geometry is read live from the link (so there is nothing to
    /// keep in sync); the elevations are read from a DXF of the same drawing,
    /// because Revit does not expose a DWG's text through its API.</para>
    /// </summary>
    public partial class CadToWallsWindow : Window
    {
        /// <summary>
        /// The active UI document, used by ShowSelected to select elements; it may be null, and the
        /// window then opens with empty pickers.
        /// </summary>
        private readonly UIDocument _uidoc;
        /// <summary>
        /// Taken from _uidoc, so it is null whenever _uidoc is null; Preview and Create return at
        /// once without a document.
        /// </summary>
        private readonly Document _doc;

        /// <summary>
        /// Bound directly to LinkPicker, so the picker's selected item is itself a CadLinkInfo.
        /// </summary>
        private List<CadLinkInfo>       _links      = new List<CadLinkInfo>();
        /// <summary>
        /// The wall, footing and floor type pickers are bound to lists of names, so these lists
        /// must keep the same order and the Selected… helpers map the picker's index back into
        /// them.
        /// </summary>
        private List<WallType>          _wallTypes  = new List<WallType>();
        private List<LevelItem>         _levels     = new List<LevelItem>();
        private List<WallFoundationType> _footingTypes = new List<WallFoundationType>();
        private List<FloorType>         _floorTypes = new List<FloorType>();

        /// <summary>
        /// The last successful preview, or null when nothing is previewed; Create reads its rows
        /// and elevation data from here.
        /// </summary>
        private ResultItem _plan;
        /// <summary>
        /// The project's display unit for lengths, used to convert between the text boxes and
        /// Revit's internal feet; millimetres when it cannot be read.
        /// </summary>
        private ForgeTypeId _lengthUnit;

        // suppress selection-changed side effects until the window is wired up
        private bool _isInitialized;
        /// <summary>
        /// Selection and check events can fire while the constructor sets defaults; the handlers
        /// return early on this flag, so those changes don't clear the plan or toggle panels before
        /// _isInitialized is set.
        /// </summary>
        private bool Suppress { get { return !_isInitialized; } }

        // ─── remembered paths ────────────────────────────────────────────

        private const string KeyCadDxf = "cadToWallsDxf";

        public CadToWallsWindow(UIDocument uidoc)
        {
            InitializeComponent();

            Icon = AppIcon.Source;
            WindowFit.ToScreen(this);

            _uidoc = uidoc;
            _doc   = uidoc?.Document;

            // Units are read first because every default length written to a box goes through
            // Format, which needs _lengthUnit.
            LoadUnits();
            // Without a document the lists stay empty and the pickers stay unbound.
            if (_doc != null)
            {
                LoadLinks();
                LoadWallTypes();
                LoadLevels();
                LoadFootingTypes();
                LoadFloorTypes();
            }

            // Default footing drop of 400 mm, shown in project units: "400" in a millimetre
            // project, "1.312" in a feet project.
            FootingDropBox.Text = Format(Geometry2D.MmToFeet(400));
            UpdateFootingPanel();
            UpdateFloorPanel();

            // When a DXF was picked in an earlier session, its path is restored and its layers
            // read, so the layer pickers fill without browsing again.
            string remembered = UserSettings.GetExistingFile(KeyCadDxf);
            if (!string.IsNullOrEmpty(remembered))
            {
                DxfPathBox.Text = remembered;
                LoadLayers(remembered);
            }

            // Set last so that the defaults above do not trigger the change handlers.
            _isInitialized = true;
        }

        // ─── setup ───────────────────────────────────────────────────────

        private void LoadUnits()
        {
            // With no document, _doc.GetUnits throws and the catch falls back to millimetres, so
            // _lengthUnit is always set after this block.
            try
            {
                var fo = _doc.GetUnits()
                             .GetFormatOptions(SpecTypeId.Length);
                _lengthUnit = fo.GetUnitTypeId();
            }
            catch
            {
                _lengthUnit = UnitTypeId.Millimeters;
            }

            string label;
            // The unit's label is only for the hint text; "mm" is used when no label can be got.
            try { label = LabelUtils.GetLabelForUnit(_lengthUnit); }
            catch { label = "mm"; }

            UnitHint.Text     = "In " + label + ". The sample drawing's walls are 300 mm.";
            // Default accepted thickness range, 60 to 600 mm, written in the project unit.
            MinThickBox.Text  = Format(Geometry2D.MmToFeet(60));
            MaxThickBox.Text  = Format(Geometry2D.MmToFeet(600));
            DatumBox.Text     = "0";
            LevelPrefixBox.Text = "CAD ";
            UpdatePrefixHint();

            // SelectedDatum reads the picker by index, so index 0 must stay the project base point
            // and index 1 the internal origin.
            DatumPicker.ItemsSource = new List<string>
            {
                "Project Base Point",
                "Revit internal origin"
            };
            DatumPicker.SelectedIndex = 0;
        }

        private CadElevationDatum SelectedDatum()
        {
            // Any index other than 1, including -1 for no selection, means the project base point.
            return DatumPicker.SelectedIndex == 1
                ? CadElevationDatum.InternalOrigin
                : CadElevationDatum.ProjectBasePoint;
        }

        private WallElevationMode SelectedMode()
        {
            // The null check covers a call before the radio button exists; anything but a ticked
            // ModeLevels means offset mode.
            return ModeLevels != null && ModeLevels.IsChecked == true
                ? WallElevationMode.CreateLevels
                : WallElevationMode.Offsets;
        }

        private void Mode_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            if (Suppress) return;

            // In create-levels mode the host level picker is hidden and the prefix box shown, and
            // the reverse in offset mode.
            bool createMode = SelectedMode() == WallElevationMode.CreateLevels;
            HostLevelPanel.Visibility  = createMode ? Visibility.Collapsed : Visibility.Visible;
            LevelPrefixPanel.Visibility = createMode ? Visibility.Visible  : Visibility.Collapsed;
            UpdatePrefixHint();
            // The mode changes how the plan's elevations are built, so the old preview is dropped.
            ClearPlan();
        }

        /// <summary>Shows the name a level gets from a tag with the current prefix.</summary>
        private void UpdatePrefixHint()
        {
            // Returns quietly when either control is null.
            if (LevelPrefixHint == null || LevelPrefixBox == null) return;
            // With the default prefix "CAD " the hint names the level "CAD +38.15".
            LevelPrefixHint.Text =
                "A tag reading \"T.O.W : 38.15\" makes a level called \""
                + LevelPrefixBox.Text + "+38.15\".";
        }

        /// <summary>Feet to a length box, in the project's own unit.</summary>
        private string Format(double feet)
        {
            try
            {
                // Example in a millimetre project: 0.19685 ft (60 mm) gives "60"; up to three
                // decimals are kept and trailing zeros dropped.
                double value = UnitUtils.ConvertFromInternalUnits(feet, _lengthUnit);
                return value.ToString("0.###");
            }
            catch
            {
                // If the conversion throws, the value is shown in whole millimetres whatever the
                // project unit.
                double mm = feet * 304.8;
                return mm.ToString("0");
            }
        }

        /// <summary>The value of a length box, in decimal feet.</summary>
        private bool TryLen(System.Windows.Controls.TextBox box, out double feet)
        {
            // Starts at 0 so every early return leaves feet defined.
            feet = 0;
            if (box == null) return false;
            string t = (box.Text ?? "").Trim();
            // An empty box succeeds as 0, so two empty thickness boxes fail the later
            // max-above-min check, while an empty minimum with a 600 mm maximum passes as 0 to
            // about 1.969 ft.
            if (t.Length == 0) return true; // 0 = no limit

            double value;
            // Text that does not parse in the current culture's number format is a failure,
            // leaving feet at 0.
            if (!double.TryParse(t, out value)) return false;

            // If the unit conversion throws, the number is taken as millimetres, matching the
            // fallback in Format.
            try { feet = UnitUtils.ConvertToInternalUnits(value, _lengthUnit); }
            catch { feet = value / 304.8; }
            return true;
        }

        private void LoadLinks()
        {
            _links = CadLinkService.GetCadLinks(_doc);

            LinkPicker.ItemsSource = _links;

            // A linked entry is preferred; if every entry is imported the first is still selected,
            // and Preview then refuses it with a message.
            var linked = _links.FirstOrDefault(l => l.IsLinked);
            if (linked != null) LinkPicker.SelectedItem = linked;
            else if (_links.Count > 0) LinkPicker.SelectedIndex = 0;

            // say so if there is nothing usable here, and why
            int imported = _links.Count(l => !l.IsLinked);
            // No message is written when all entries are linked.
            if (_links.Count == 0)
                LinkHint.Text = "No CAD drawings are placed in this model. Insert ▸ Link CAD first.";
            else if (imported > 0)
                LinkHint.Text = imported + " of these is imported rather than linked. This tool reads linked CAD.";
        }

        private void LoadWallTypes()
        {
            try
            {
                // Basic walls come first; other kinds such as curtain and stacked walls are left
                // out of this list.
                _wallTypes = new FilteredElementCollector(_doc)
                    .OfClass(typeof(WallType))
                    .Cast<WallType>()
                    .Where(t => t.Kind == WallKind.Basic)
                    .OrderBy(t => t.Name)
                    .ToList();

                // a project with no basic walls loaded — offer whatever is there
                if (_wallTypes.Count == 0)
                {
                    // Only when no basic type exists are all wall types offered, still sorted by
                    // name.
                    _wallTypes = new FilteredElementCollector(_doc)
                        .OfClass(typeof(WallType))
                        .Cast<WallType>()
                        .OrderBy(t => t.Name)
                        .ToList();
                }
            }
            catch { _wallTypes = new List<WallType>(); }

            // The picker shows names only; SelectedWallType maps the index back into _wallTypes.
            WallTypePicker.ItemsSource = _wallTypes.Select(t => t.Name).ToList();
            if (_wallTypes.Count > 0) WallTypePicker.SelectedIndex = 0;

            // Fills the width hint for the type just defaulted, since Suppress keeps Input_Changed
            // from doing it during construction.
            UpdateWidthHint();
        }

        private void LoadLevels()
        {
            // Any failure leaves the picker with an empty list rather than stopping the window
            // from opening.
            try { _levels = new LevelElementTools().GetLevelItems(_doc); }
            catch { _levels = new List<LevelItem>(); }

            LevelPicker.ItemsSource = _levels;

            // default to the level the active view sits on
            try
            {
                // GenLevel is null for views not tied to a level, such as 3D views, and the
                // fallback below then picks the first level.
                Level viewLevel = _doc.ActiveView == null ? null : _doc.ActiveView.GenLevel;
                if (viewLevel != null)
                {
                    // Matched by element id, so a level with the same name but a different id is
                    // not chosen.
                    var match = _levels.FirstOrDefault(l => l.Id == viewLevel.Id);
                    if (match != null) LevelPicker.SelectedItem = match;
                }
            }
            catch { }

            if (LevelPicker.SelectedItem == null && _levels.Count > 0)
                LevelPicker.SelectedIndex = 0;
        }

        private WallType SelectedWallType()
        {
            int i = WallTypePicker.SelectedIndex;
            // Returns null for no selection (-1) or for an index past the list, as when the list
            // is empty.
            if (i < 0 || i >= _wallTypes.Count) return null;
            return _wallTypes[i];
        }

        private void LoadFootingTypes()
        {
            try
            {
                // All wall foundation types, sorted by name, with no filtering by kind.
                _footingTypes = new FilteredElementCollector(_doc)
                    .OfClass(typeof(WallFoundationType))
                    .Cast<WallFoundationType>()
                    .OrderBy(t => t.Name)
                    .ToList();
            }
            catch { _footingTypes = new List<WallFoundationType>(); }

            FootingTypePicker.ItemsSource = _footingTypes.Select(t => t.Name).ToList();
            if (_footingTypes.Count > 0) FootingTypePicker.SelectedIndex = 0;

            // Warns up front, because Create refuses a ticked footing when this list is empty.
            FootingTypeHint.Text = _footingTypes.Count == 0
                ? "No wall foundation types are loaded in this project — load one (Insert ▸ Load Family) before ticking this."
                : "";
        }

        private WallFoundationType SelectedFootingType()
        {
            int i = FootingTypePicker.SelectedIndex;
            if (i < 0 || i >= _footingTypes.Count) return null;
            return _footingTypes[i];
        }

        private void UpdateFootingPanel()
        {
            // The options panel shows only while the footing box is ticked; the null check covers
            // calls before either control exists.
            if (FootingOptionsPanel == null || FootingCheck == null) return;
            FootingOptionsPanel.Visibility = FootingCheck.IsChecked == true
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void FootingCheck_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            if (Suppress) return;
            UpdateFootingPanel();
        }

        private void LoadFloorTypes()
        {
            try
            {
                _floorTypes = new FilteredElementCollector(_doc)
                    .OfClass(typeof(FloorType))
                    .Cast<FloorType>()
                    .OrderBy(t => t.Name)
                    .ToList();
            }
            catch { _floorTypes = new List<FloorType>(); }

            FloorTypePicker.ItemsSource = _floorTypes.Select(t => t.Name).ToList();
            if (_floorTypes.Count > 0) FloorTypePicker.SelectedIndex = 0;

            // Warns up front, because Create refuses ticked floors when this list is empty.
            FloorTypeHint.Text = _floorTypes.Count == 0
                ? "No floor types are loaded in this project — load one before ticking this."
                : "";
        }

        private FloorType SelectedFloorType()
        {
            int i = FloorTypePicker.SelectedIndex;
            if (i < 0 || i >= _floorTypes.Count) return null;
            return _floorTypes[i];
        }

        private void UpdateFloorPanel()
        {
            if (FloorOptionsPanel == null || FloorCheck == null) return;
            // The floor options panel shows only while the floor box is ticked.
            FloorOptionsPanel.Visibility = FloorCheck.IsChecked == true
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void FloorCheck_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            if (Suppress) return;
            UpdateFloorPanel();
        }

        private void UpdateWidthHint()
        {
            WallType wt = SelectedWallType();
            if (wt == null) { WidthHint.Text = ""; return; }

            // Width is in feet and always shown in whole millimetres, so 0.984 ft reads as 300 mm;
            // a width that cannot be read or is zero shows no hint.
            double width = 0;
            try { width = wt.Width; } catch { }

            WidthHint.Text = width > 0
                ? "This type is " + (width * 304.8).ToString("0") + " mm wide."
                : "";
        }

        /// <summary>
        /// Shared handler for form inputs: refreshes both hints and discards any preview, since the
        /// plan depends on every input.
        /// </summary>
        private void Input_Changed(object sender, EventArgs e)
        {
            if (Suppress) return;
            UpdateWidthHint();
            UpdatePrefixHint();
            ClearPlan();
        }

        /// <summary>
        /// Resets everything a preview filled in and disables Create until Preview runs again.
        /// </summary>
        private void ClearPlan()
        {
            _plan = null;
            RowsGrid.ItemsSource = null;
            CreateButton.IsEnabled = false;
            PlanText.Text = "Nothing previewed yet.";
            FitText.Text  = "Press Preview to line the DXF up with the CAD link.";
            StatusText.Text = "Inputs changed — press Preview again.";
        }

        // ─── picking the DXF ─────────────────────────────────────────────

        private void BrowseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title  = "Pick the DXF of the drawing that is linked here",
                Filter = "AutoCAD DXF (*.dxf)|*.dxf|All files (*.*)|*.*",
                CheckFileExists = true
            };

            // start in the remembered export folder, if it still exists
            string exportDir = UserSettings.GetExistingDirectory("exportDir");
            // Starts in the folder stored under "exportDir" when one is returned.
            if (!string.IsNullOrEmpty(exportDir)) dlg.InitialDirectory = exportDir;

            if (dlg.ShowDialog() != true) return;

            DxfPathBox.Text = dlg.FileName;
            // Saved at once, so the next opening of the window restores this path.
            UserSettings.SetFilePath(KeyCadDxf, dlg.FileName);
            ClearPlan();
            LoadLayers(dlg.FileName);
        }

        /// <summary>Read the DXF's layer table and default the two layer pickers.</summary>
        private void LoadLayers(string path)
        {
            // A failed read clears both layer pickers and shows the reader's message, leaving the
            // path box as it is.
            CadImportResult layers = CadReader.Read(path);
            if (!layers.Loaded)
            {
                GeometryLayerPicker.ItemsSource = null;
                TextLayerPicker.ItemsSource = null;
                Notifier.ShowWarning("CAD to Walls", layers.ErrorMessage, null, null);
                return;
            }

            GeometryLayerPicker.ItemsSource = layers.Layers;
            // The text picker gets its own copy of the list, so the two pickers do not share one
            // collection.
            TextLayerPicker.ItemsSource     = layers.Layers.ToList();

            // guess each layer from the wording of its name
            GeometryLayerPicker.SelectedItem = Guess(layers.Layers, "wall");
            TextLayerPicker.SelectedItem     = Guess(layers.Layers, "text");

            // The units part is added only when the DXF reports insertion units.
            StatusText.Text = layers.Layers.Count + " layer(s) in the DXF"
                + (string.IsNullOrEmpty(layers.InsertionUnits) ? "" : ", units " + layers.InsertionUnits)
                + ". Check the two layers, then press Preview.";
        }

        /// <summary>A layer whose name says what it is, if there is one.</summary>
        private static CadLayerItem Guess(List<CadLayerItem> layers, string word)
        {
            // Returns the first layer, in the DXF's order, whose name contains the word in any
            // case and whose Count is above zero; "A-WALL" matches "wall", and empty layers are
            // skipped.
            foreach (var l in layers)
                if (l.Name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0 && l.Count > 0)
                    return l;
            return null;
        }

        // ─── preview ─────────────────────────────────────────────────────

        private void PreviewButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_doc == null) return;

            var link    = LinkPicker.SelectedItem as CadLinkInfo;
            var geomLyr = GeometryLayerPicker.SelectedItem as CadLayerItem;
            var textLyr = TextLayerPicker.SelectedItem as CadLayerItem;

            // Each check shows one warning and returns on the first failure, so only one problem
            // is reported at a time.
            if (link == null)
            {
                Notifier.ShowWarning("CAD to Walls",
                    "Pick the CAD link first." + Environment.NewLine + Environment.NewLine +
                    "If the list is empty, the drawing is not linked into this model: " +
                    "Insert ▸ Link CAD.", null, null);
                return;
            }
            if (!link.IsLinked)
            {
                Notifier.ShowWarning("CAD to Walls",
                    "'" + link.Name + "' is an IMPORTED drawing, not a linked one." +
                    Environment.NewLine + Environment.NewLine +
                    "This tool reads a linked CAD file. Re-place it with Insert ▸ Link CAD.", null, null);
                return;
            }

            string dxf = (DxfPathBox.Text ?? "").Trim();
            if (dxf.Length == 0)
            {
                Notifier.ShowWarning("CAD to Walls",
                    "No DXF file selected." + Environment.NewLine + Environment.NewLine +
                    "Revit does not expose a DWG's text through its API, so the elevations " +
                    "have to come from a DXF of the same drawing. " +
                    "In AutoCAD: open the drawing that is linked here, run SAVEAS, choose " +
                    "'AutoCAD DXF (*.dxf)', and save it next to the DWG. Then pick that file here.", null, null);
                return;
            }

            if (geomLyr == null || textLyr == null)
            {
                Notifier.ShowWarning("CAD to Walls",
                    "Pick the geometry layer and the text layer.", null, null);
                return;
            }

            var level = LevelPicker.SelectedItem as LevelItem;
            // A host level is needed only in offset mode; in create-levels mode the levels come
            // from the tags.
            if (level == null && SelectedMode() == WallElevationMode.Offsets)
            {
                Notifier.ShowWarning("CAD to Walls", "Pick the level the walls will be hosted on.", null, null);
                return;
            }

            WallType wt = SelectedWallType();
            if (wt == null)
            {
                Notifier.ShowWarning("CAD to Walls", "Pick a wall type.", null, null);
                return;
            }

            double minFeet, maxFeet, datumFeet;
            // Both thickness values are read before the range is compared; the datum box may be
            // left empty for 0.
            if (!TryLen(MinThickBox, out minFeet) || !TryLen(MaxThickBox, out maxFeet))
            {
                Notifier.ShowWarning("CAD to Walls",
                    "The thickness range must be two numbers.", null, null);
                return;
            }
            if (!TryLen(DatumBox, out datumFeet))
            {
                Notifier.ShowWarning("CAD to Walls", "The datum offset must be a number.", null, null);
                return;
            }
            // Equal values also fail, so 600 and 600 are rejected as back to front.
            if (maxFeet <= minFeet)
            {
                Notifier.ShowWarning("CAD to Walls", "The thickness range is back to front.", null, null);
                return;
            }

            // Packs the form into PlanOptions: the link instance, the DXF path, the geometry and
            // text layer names, the wall type id, the host level id (invalid without one), the
            // datum offset in feet, the datum, the mode, the level prefix and the thickness range
            // in feet.
            var options = new PlanOptions
            {
                Document       = _doc,
                SourceId       = link.InstanceIdValue,
                ViewName       = dxf,
                LevelName      = geomLyr.Name,
                FamilyName     = textLyr.Name,
                BaseLevelId    = wt.Id,
                TopLevelId     = level == null ? ElementId.InvalidElementId : level.Id,
                HeightOffset   = datumFeet,
                ElevationDatum = SelectedDatum(),
                ElevationMode  = SelectedMode(),
                Title          = LevelPrefixBox.Text ?? "",
                MinRunLength   = minFeet,
                MaxRunLength   = maxFeet
            };

            ResultItem plan;
            try
            {
                // The wait cursor is reset in finally, so it clears whether the build succeeds or
                // throws.
                Mouse.OverrideCursor = Cursors.Wait;
                plan = CadWallImporter.BuildReport(options);
            }
            catch (Exception ex)
            {
                // A thrown build leaves no preview behind.
                ClearPlan();
                Notifier.ShowError("CAD to Walls",
                    ErrorMessages.SummarizeException(ex), ex, _doc);
                return;
            }
            finally { Mouse.OverrideCursor = null; }

            // A result that is not a summary carries only a message in Label; the plan is
            // discarded and the message shown.
            if (!plan.IsSummary)
            {
                ClearPlan();
                Notifier.ShowWarning("CAD to Walls", plan.Label, null, null);
                return;
            }

            _plan = plan;
            RowsGrid.ItemsSource = _plan.Rows;
            // Each row's Include change goes to RefreshCount, so the Create button's count follows
            // the ticks.
            foreach (var r in _plan.Rows)
                r.PropertyChanged += Row_PropertyChanged;

            // Rows arrive already ticked or unticked by the plan; only ticked rows count as ready.
            int ready = _plan.Rows.Count(x => x.Include);
            CreateButton.IsEnabled = ready > 0;
            CreateButton.Content   = "Create walls (" + ready + ")";

            var p = _plan.Summary;
            PlanText.Text =
                p.RowsBuilt + " wall(s) from " + p.RunsBuilt + " run(s)  ·  " +
                p.SegmentsRead + " line(s) read, " + p.PairsFound + " face pair(s)  ·  " +
                p.LabelsRead + " tag(s)" +
                (p.RunsWithNoLabel > 0 ? "  ·  " + p.RunsWithNoLabel + " wall(s) with NO tag" : "") +
                (p.LabelsNoWall > 0    ? "  ·  " + p.LabelsNoWall + " tag(s) found no wall" : "") +
                (p.CornersOpen > 0     ? "  ·  " + p.CornersOpen + " corner(s) left open" : "") +
                (p.UnpairedFaces > 0   ? "  ·  " + p.UnpairedFaces + " unpaired line(s)" : "") +
                (p.CenterlineOnlyRuns > 0 ? "  ·  " + p.CenterlineOnlyRuns + " single-line wall(s)" : "");

            // Example: 10 rows built, 7 ticked and 2 blocked gives "3 of these will NOT be built:
            // 2 cannot be…, 1 simply unticked"; Math.Max keeps the unticked count from going
            // negative.
            int notBuilt = p.RowsBuilt - ready;
            if (notBuilt > 0)
            {
                PlanText.Text += Environment.NewLine + notBuilt
                    + " of these will NOT be built: " + p.BlockedRows + " cannot be (no tag, too short, or upside-down tags)"
                    + (p.DuplicateRowsDropped > 0 ? ", of which " + p.DuplicateRowsDropped + " are duplicates of another row" : "")
                    + ", " + Math.Max(0, notBuilt - p.BlockedRows) + " simply unticked.";
            }

            // Added only when the plan carries level data, with the numbers of levels to create
            // and of levels reused.
            if (_plan.Level != null)
                PlanText.Text += "  ·  levels: " + _plan.Level.UnlinkedCount()
                    + " to create, " + _plan.Level.LinkedCount() + " reused";

            DatumHint.Text = "Measured " + _plan.Footer + ".";

            // Empty when the plan has no fit source; otherwise it shows whether the fit was a
            // manual calibration, how many points matched, the RMS and worst errors in
            // millimetres, and how layers were found.
            FitText.Text = _plan.Source == null ? ""
                : (_plan.Source.IsSecondary ? "Manual calibration. " : "")
                + _plan.Source.ToString() + "  ·  "
                + _plan.Source.WholeUnits + " of " + _plan.Source.FractionUnits + " points matched  ·  "
                + "RMS " + _plan.Source.WidthMillimeters.ToString("0.#") + " mm, worst "
                + _plan.Source.HeightMillimeters.ToString("0.#") + " mm"
                + (string.IsNullOrEmpty(_plan.Heading) ? "" : "  ·  layers via " + _plan.Heading);

            StatusText.Text = ready > 0
                ? "Check the rows, then press Create walls."
                : "Nothing is ticked — every row needs attention before it can be built.";
        }

        private void Row_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the Include property affects the count; other row changes are ignored.
            if (e.PropertyName == "Include") RefreshCount();
        }

        private void TickAll_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_plan == null) return;
            foreach (var r in _plan.Rows)
                if (r.Tone != CadRowTone.Blocked) r.Include = true;
            RefreshCount();
        }

        private void UntickAll_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_plan == null) return;
            // Untick all clears every row, blocked or not.
            foreach (var r in _plan.Rows) r.Include = false;
            RefreshCount();
        }

        private void RefreshCount()
        {
            // Redraws the grid so ticks set in code show at once.
            RowsGrid.Items.Refresh();
            int ready = _plan == null ? 0 : _plan.Rows.Count(x => x.Include);
            // With no plan the button stays disabled even if a count were left over.
            CreateButton.IsEnabled = ready > 0 && _plan != null;
            CreateButton.Content   = "Create walls (" + ready + ")";
        }

        private void Show_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ShowSelected();
        }

        private void RowsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ShowSelected();
        }

        /// <summary>
        /// Zoom to what the selected rows built; with nothing built, to the link
        /// itself so there is still somewhere useful to look.
        /// </summary>
        private void ShowSelected()
        {
            if (_uidoc == null) return;

            var ids = new List<ElementId>();
            foreach (var o in RowsGrid.SelectedItems)
            {
                // Created element ids of all selected rows are gathered into one selection.
                var row = (CadWallRow)o;
                foreach (long v in row.CreatedIdValues)
                    ids.Add(ElementSelection.ToElementId(v));
            }

            // With nothing created for the selection, the link instance itself is selected
            // instead.
            if (ids.Count == 0)
            {
                var link = LinkPicker.SelectedItem as CadLinkInfo;
                if (link == null) return;
                ids.Add(ElementSelection.ToElementId(link.InstanceIdValue));
            }

            ElementSelection.SelectElements(_uidoc, ids);
        }

        private void CreateButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_plan == null || _doc == null) return;
            // Wall type and level are read again from the pickers at click time, with the same
            // level rule as Preview.
            WallType wt = SelectedWallType();
            LevelItem level = LevelPicker.SelectedItem as LevelItem;
            if (wt == null) return;
            if (level == null && SelectedMode() == WallElevationMode.Offsets) return;

            bool wantFooting = FootingCheck.IsChecked == true;
            WallFoundationType footingType = SelectedFootingType();
            double footingDrop = 0;
            // Footing type and drop are checked only when a footing is wanted; an empty drop box
            // counts as 0 and a negative drop is refused.
            if (wantFooting)
            {
                if (footingType == null)
                {
                    Notifier.ShowError("CAD to Walls",
                        "Add a footing is ticked but no footing type is loaded. " +
                        "Load a Wall Foundation family first, or untick it.", null, _doc);
                    return;
                }
                if (!TryLen(FootingDropBox, out footingDrop) || footingDrop < 0)
                {
                    Notifier.ShowError("CAD to Walls",
                        "The footing drop isn't a valid length.", null, _doc);
                    return;
                }
            }

            bool wantFloors = FloorCheck.IsChecked == true;
            FloorType floorType = SelectedFloorType();
            // Floors need a loaded floor type; without one the create is refused before anything
            // runs.
            if (wantFloors && floorType == null)
            {
                Notifier.ShowError("CAD to Walls",
                    "Cap closed wall loops is ticked but no floor type is loaded. " +
                    "Load a Floor family first, or untick it.", null, _doc);
                return;
            }

            var mode = SelectedMode();

            // Counted again here because ticks can change after the preview.
            int ready = _plan.Rows.Count(x => x.Include);
            if (ready == 0) return;

            string baseDesc = mode == WallElevationMode.CreateLevels
                ? "on levels created per elevation"
                : "on level '" + (level == null ? "?" : level.Name) + "'";

            // Cancel or closing the box aborts before anything is written.
            if (MessageBox.Show(
                    "Create " + ready + " wall(s) of type '" + wt.Name + "' "
                    + baseDesc + "?" + Environment.NewLine + Environment.NewLine +
                    "This is one undo step.",
                    "PELBEZA — CAD to Walls",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Question) != MessageBoxResult.OK)
                return;

            CadImportSummary res;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // The ticked rows, the chosen types as ids (invalid when unused) and the plan's
                // elevation data go to the builder in one call, which the dialog above describes
                // as one undo step.
                res = CadWallBuilder.BuildWalls(
                    _doc,
                    _plan.Rows,
                    wt.Id,
                    level == null ? ElementId.InvalidElementId : level.Id,
                    false,
                    mode,
                    LevelPrefixBox.Text ?? "",
                    _plan.Elevation,
                    wantFooting,
                    footingDrop,
                    footingType == null ? ElementId.InvalidElementId : footingType.Id,
                    wantFloors,
                    floorType == null ? ElementId.InvalidElementId : floorType.Id);
            }
            catch (Exception ex)
            {
                Notifier.ShowError("CAD to Walls",
                    ErrorMessages.SummarizeException(ex), ex, _doc);
                return;
            }
            finally { Mouse.OverrideCursor = null; }

            if (res.IsEmpty)
            {
                // every row's status has been rewritten to explain why nothing
                // happened; show those rather than discarding them.
                RowsGrid.Items.Refresh();
                // Create stays enabled while rows are still ticked, so the user can retry after
                // reading the row statuses.
                CreateButton.IsEnabled = _plan.Rows.Count(x => x.Include) > 0;
                StatusText.Text = "Nothing was created — Revit rolled the transaction back. See the details.";
            }
            else
            {
                // the geometry behind this plan is now in the model; make the
                // user press Preview again rather than re-running a stale one.
                _plan = null;
                RowsGrid.ItemsSource = null;
                CreateButton.IsEnabled = false;
                PlanText.Text = "Nothing previewed yet.";
                FitText.Text  = "Press Preview to line the DXF up with the CAD link.";
                // The count shown here is taken from the result's LinkIndex.
                StatusText.Text = "Created " + res.LinkIndex + " wall(s). Press Preview to plan another run.";
            }

            // The report shows in both outcomes, built from the result and the number of rows that
            // were ticked.
            Notifier.ShowInfo("CAD to Walls", res.BuildReport(ready), null);
        }

        private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }
    }
}
