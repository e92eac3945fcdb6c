/*
 * Builds floors, and optionally fills beneath them, from a set of Revit walls chosen before the
 * window opens. The constructor loads floor types and materials and reads the project's length
 * unit. It then runs Recompute, which asks EnclosureBuilder for enclosure rows using the current
 * edge mode and offset. Both grids show the same _rows list: the first tab's settings rebuild the
 * list, and the Fill tab's settings only re-resolve fill data on the existing rows. Create_Click
 * makes one floor per ticked row in one transaction, then can chain into CreateFillNow, which
 * writes the fills in a second transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using PELBEZA.Models;
using Alignment;
using WallSplitting;

namespace PELBEZA.UI
{
    // Floor-from-walls dialog: pick the walls in Revit, pick a floor type, preview the
    // detected enclosure loop(s), confirm -> one floor per ticked loop.
    //
    // The boundary is taken at the wall centrelines by default.
    //
    // A second tab covers the space below the new floor and fills it.
    public partial class FloorFromWallsWindow : Window
    {
        private readonly Document _doc;
        /// <summary>
        /// Never null: the constructor swaps a null argument for an empty list, so the count and
        /// the enclosure build can use it without checks.
        /// </summary>
        private readonly List<Wall> _walls;
        /// <summary>
        /// Both type combos are built from this list in the same order, so a combo's SelectedIndex
        /// is an index straight into it.
        /// </summary>
        private List<FloorType> _floorTypes;
        /// <summary>
        /// The material combo holds one extra leading entry, so combo index i maps to _materials[i
        /// - 1].
        /// </summary>
        private List<Material> _materials = new List<Material>();
        /// <summary>
        /// Shared by both grids; Recompute replaces the list, while ResolveFill only changes fill
        /// fields on the rows already in it.
        /// </summary>
        private List<EnclosureRow> _rows = new List<EnclosureRow>();
        /// <summary>
        /// UpdateReport reads this report before ResolveFill hands it to FloorFiller, so the
        /// first-tab text shows only what the enclosure pass recorded.
        /// </summary>
        private EnclosureReport _report = new EnclosureReport();
        /// <summary>
        /// The project's display unit for lengths, used to turn typed offsets into internal feet;
        /// it stays millimetres when no document is open or the lookup fails.
        /// </summary>
        private ForgeTypeId _lengthUnit = UnitTypeId.Millimeters;
        /// <summary>
        /// Internal feet; zero while the box is empty or its text does not parse.
        /// </summary>
        private double _edgeOffsetFeet;
        private double _fillOffsetFeet;
        /// <summary>
        /// Setting ItemsSource and SelectedIndex in the constructor can fire the change handlers
        /// before every combo is filled; they return early until this is set.
        /// </summary>
        private bool _isInitialized;

        private WallEdgeMode Mode
        {
            get
            {
                // Indices follow the order of the EdgeCombo list built in the constructor; no
                // selection (-1) falls back to centrelines.
                switch (EdgeCombo.SelectedIndex)
                {
                    case 1: return WallEdgeMode.InnerFaces;
                    case 2: return WallEdgeMode.OuterFaces;
                    default: return WallEdgeMode.Centrelines;
                }
            }
        }

        public FloorFromWallsWindow(Document doc, List<Wall> walls)
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            WindowFit.ToScreen(this);
            _doc = doc;
            _walls = walls ?? new List<Wall>();

            SelInfo.Text = _walls.Count + " wall(s) selected.";

            // Only valid types are kept, ordered by family then name, and both combos are
            // projected from this same ordered list.
            _floorTypes = _doc != null
                ? new FilteredElementCollector(_doc).OfClass(typeof(FloorType)).Cast<FloorType>().Where(t => t.IsValidObject)
                    .OrderBy(t => t.FamilyName).ThenBy(t => t.Name).ToList()
                : new List<FloorType>();
            FloorTypeCombo.ItemsSource = _floorTypes.Select(t => t.FamilyName + " : " + t.Name).ToList();
            if (_floorTypes.Count > 0) FloorTypeCombo.SelectedIndex = 0;

            EdgeCombo.ItemsSource = new List<string>
            {
                "Wall centrelines — always builds; trim the sketch later if needed",
                "Inner faces — fill the clear space (reads wall faces)",
                "Outer faces — cover the walls (reads wall faces)"
            };
            EdgeCombo.SelectedIndex = 0;

            // --- Fill tab ---
            FillTypeCombo.ItemsSource = _floorTypes.Select(t => t.FamilyName + " : " + t.Name).ToList();
            if (_floorTypes.Count > 0) FillTypeCombo.SelectedIndex = 0;

            _materials = _doc != null
                ? new FilteredElementCollector(_doc).OfClass(typeof(Material)).Cast<Material>()
                    .OrderBy(m => m.Name).ToList()
                : new List<Material>();
            // Index 0 stands for keeping the copied type's material; CreateFillNow turns it into
            // InvalidElementId.
            var matItems = new List<string> { "(keep the copied type's material)" };
            matItems.AddRange(_materials.Select(m => m.Name));
            FillMaterialCombo.ItemsSource = matItems;
            FillMaterialCombo.SelectedIndex = 0;

            FillTopCombo.ItemsSource = new List<string>
            {
                "Underside of the floor above",
                "The wall top (overlaps the floor)"
            };
            FillTopCombo.SelectedIndex = 0;

            if (_doc != null)
            {
                try
                {
                    // If anything here throws, the unit falls back to millimetres and the labels
                    // keep their XAML text.
                    _lengthUnit = _doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
                    string label = "EDGE OFFSET IN (" + LabelUtils.GetLabelForUnit(_lengthUnit).ToUpperInvariant() + ")";
                    OffsetLabel.Text = label;
                    FillOffsetLabel.Text = label;
                }
                catch { _lengthUnit = UnitTypeId.Millimeters; }
            }

            // The flag is set before the single Recompute so that call fills both tabs with the
            // defaults.
            _isInitialized = true;
            Recompute();
        }

        private void Edge_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;
            Recompute();
        }

        private void Offset_Changed(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized) return;
            double feet = 0;
            string t = (OffsetBox.Text ?? string.Empty).Trim();
            double shown;
            // With millimetres as the unit, typing 100 gives 100 / 304.8 ≈ 0.328 ft; if conversion
            // throws, the raw number is taken as feet.
            if (t.Length > 0 && double.TryParse(t, out shown))
            {
                try { feet = UnitUtils.ConvertToInternalUnits(shown, _lengthUnit); }
                catch { feet = shown; }
            }
            // An edit that leaves the value the same, such as 100 to 100.0, skips the rebuild.
            if (Math.Abs(feet - _edgeOffsetFeet) < 1e-9) return;
            _edgeOffsetFeet = feet;
            Recompute();
        }

        private void Recompute()
        {
            // A fresh report per pass keeps refusals from an earlier mode or offset out of the
            // summary.
            _report = new EnclosureReport();
            _rows = _doc != null
                ? EnclosureBuilder.BuildEnclosures(_doc, _walls, Mode, _edgeOffsetFeet, _report)
                : new List<EnclosureRow>();
            // Clearing first makes the grid rebind even when the same list instance is assigned
            // again.
            EnclosureGrid.ItemsSource = null;
            EnclosureGrid.ItemsSource = _rows;
            UpdateReport();
            // Fill resolution runs last because it works on the rows just built.
            ResolveFill();
        }

        private FloorFiller.FillMode FillMode
        {
            // Index 1 measures up to the wall top; any other index searches for the floor above.
            get { return FillTopCombo.SelectedIndex == 1 ? FloorFiller.FillMode.Direct : FloorFiller.FillMode.SearchFloors; }
        }

        private void FillTop_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;
            ResolveFill();
        }

        private void FillOffset_Changed(object sender, TextChangedEventArgs e)
        {
            if (!_isInitialized) return;
            double feet = 0;
            string t = (FillOffsetBox.Text ?? string.Empty).Trim();
            double shown;
            if (t.Length > 0 && double.TryParse(t, out shown))
            {
                try { feet = UnitUtils.ConvertToInternalUnits(shown, _lengthUnit); }
                catch { feet = shown; }
            }
            if (Math.Abs(feet - _fillOffsetFeet) < 1e-9) return;
            _fillOffsetFeet = feet;
            ResolveFill();
        }

        private void ResolveFill()
        {
            if (_doc != null)
            {
                // Notes are cleared first so a note from an earlier fill mode or offset does not
                // stay on a row.
                foreach (EnclosureRow r in _rows) r.FillNote = string.Empty;
                FloorFiller.FillEnclosureRows(_doc, _rows, FillMode, _fillOffsetFeet, _report);
            }

            FillGrid.ItemsSource = null;
            FillGrid.ItemsSource = _rows;

            if (_rows.Count == 0)
            {
                FillReportText.Text = _doc == null ? "No document — nothing to fill." : "No enclosure detected, so there is no bay to fill. Fix that on the first tab.";
                return;
            }
            // For example, four bays where one has no depth reads "3 of 4 bay(s) have depth to
            // fill."
            int withDepth = _rows.Count(r => r.FillDepth > 0);
            FillReportText.Text = withDepth + " of " + _rows.Count + " bay(s) have depth to fill."
                + (FillMode == FloorFiller.FillMode.Direct
                    ? "\n\nTop of fill is the WALL TOP, so each fill overlaps the step-1 floor by that floor's thickness and both report the volume. Switch to the floor underside if these quantities are going into a takeoff."
                    : string.Empty);
        }

        private void CreateFill_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null) { DialogResult = false; return; }
            // A null result means nothing was attempted, so the window stays open; true or false
            // closes it.
            bool? created = CreateFillNow();
            if (created.HasValue) DialogResult = created.Value;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Draw_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null) return;
            // Rows without a loop are skipped; if none has one, the report's last boundary is
            // drawn instead so a partial ring can be inspected.
            var loops = new List<System.Collections.Generic.IEnumerable<Curve>>();
            foreach (EnclosureRow r in _rows)
                if (r.Loop != null) loops.Add(r.Loop);
            if (loops.Count == 0 && _report.LastBoundary != null && _report.LastBoundary.Count > 0)
                loops.Add(_report.LastBoundary);
            if (loops.Count == 0)
            {
                MessageBox.Show("Nothing was assembled, so there is nothing to draw.", "PELBEZA — ARCH");
                return;
            }
            int n = 0;
            using (Transaction t = new Transaction(_doc, "PELBEZA - Draw floor boundary"))
            {
                t.Start();
                // The count is summed across every loop for the message below.
                foreach (var loop in loops) n += EnclosureBuilder.DrawModelCurves(_doc, loop);
                t.Commit();
            }
            // One transaction, so a single Ctrl+Z puts the model back.
            MessageBox.Show(n + " model line(s) drawn at the floor elevation. Look at where the boundary meets itself, then delete them — one Ctrl+Z.",
                "PELBEZA — Draw Boundary");
        }

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null) { DialogResult = false; return; }
            if (_floorTypes.Count == 0)
            {
                MessageBox.Show("This project has no Floor type to create with.", "PELBEZA — ARCH");
                return;
            }
            // Only rows that are ticked and have a loop are built.
            var ticked = _rows.Where(r => r.Include && r.Loop != null).ToList();
            if (ticked.Count == 0)
            {
                MessageBox.Show("Nothing is ticked to fill.", "PELBEZA — ARCH");
                return;
            }
            // Math.Max turns an empty selection (-1) into the first type.
            FloorType type = _floorTypes[Math.Max(0, FloorTypeCombo.SelectedIndex)];
            // A separate report keeps creation results apart from the detection report shown on
            // the first tab.
            EnclosureReport rep = new EnclosureReport();
            using (Transaction t = new Transaction(_doc, "PELBEZA - Floor from Walls"))
            {
                t.Start();
                foreach (EnclosureRow r in ticked)
                {
                    try
                    {
                        // FloorLoop is used when present; otherwise the row's detected loop is
                        // used.
                        var floorLoops = new List<CurveLoop> { r.FloorLoop ?? r.Loop };
                        Floor f = Floor.Create(_doc, floorLoops, type.Id, r.TopLevelId);
                        if (f == null) { rep.FloorRefused++; continue; }
                        // Set the height offset from the level when the top is off the level.
                        double off = r.TopZ - r.LevelZ;
                        // Offsets under 0.5 mm are ignored; a top 150 mm above its level sets the
                        // height-above-level parameter to that difference in feet.
                        if (Math.Abs(off) > Geometry2D.MmToFeet(0.5))
                        {
                            var hao = f.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
                            // A failed set leaves the floor at its level rather than dropping it.
                            if (hao != null && !hao.IsReadOnly) { try { hao.Set(off); } catch { } }
                        }
                        // Mark the floor as structural.
                        var st = f.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
                        // The structural flag is set only when the parameter exists and is
                        // writable; failures are ignored.
                        if (st != null && !st.IsReadOnly) { try { st.Set(1); } catch { } }
                        rep.FloorsCreated++;
                    }
                    catch (Exception ex)
                    {
                        // One failed row is counted and noted, the loop moves on, and the
                        // transaction still commits the floors that succeeded.
                        rep.FloorRefused++;
                        rep.Note(ErrorMessages.SummarizeException(ex));
                    }
                }
                t.Commit();
            }
            // With nothing created, the summary is shown and the window closes with false.
            if (rep.FloorsCreated == 0)
            {
                MessageBox.Show(rep.Summary(), "PELBEZA — Floor from Walls");
                DialogResult = false;
                return;
            }
            var next = MessageBox.Show(
                rep.Summary()
                + "\n\nCreate the fill under the new floor(s) now — same walls, same bays?"
                + "\n\nYes — create it now with the Fill tab's settings."
                + "\nNo — open the Fill tab so you can adjust the fill first."
                + "\nCancel — done for now.",
                "PELBEZA — Floor from Walls", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (next == MessageBoxResult.Cancel)
            {
                // Floors were created, so Cancel still closes with a true result.
                DialogResult = true;
                return;
            }
            // The fill rows are refreshed against the model as it stands after the commit, before
            // either the tab switch or the immediate fill.
            ResolveFill();
            if (next == MessageBoxResult.No)
            {
                // Switching to the Fill tab keeps the window open for adjustment.
                MainTabs.SelectedIndex = 1;
                return;
            }
            bool? fill = CreateFillNow();
            // Floors exist, so any attempted fill closes with true even if no fill was made; a
            // null result leaves the window open.
            if (fill.HasValue) DialogResult = true;
        }

        private bool? CreateFillNow()
        {
            if (_floorTypes.Count == 0)
            {
                MessageBox.Show("This project has no Floor type to copy the fill type from.", "PELBEZA — ARCH");
                return null;
            }
            // A bay needs its fill tick, a loop, and positive depth; rows with zero depth are
            // never sent to CreateFills.
            List<EnclosureRow> ticked = _rows.Where(r => r.FillInclude && r.Loop != null && r.FillDepth > 0).ToList();
            if (ticked.Count == 0)
            {
                MessageBox.Show("No bay is ticked with a depth to fill.", "PELBEZA — ARCH");
                return null;
            }

            FloorType type = _floorTypes[Math.Max(0, FillTypeCombo.SelectedIndex)];
            // Combo index 3 selects _materials[2]; index 0 or an index past the list gives
            // InvalidElementId.
            ElementId matId = FillMaterialCombo.SelectedIndex > 0 && FillMaterialCombo.SelectedIndex - 1 < _materials.Count
                ? _materials[FillMaterialCombo.SelectedIndex - 1].Id
                : ElementId.InvalidElementId;

            EnclosureReport rep = new EnclosureReport();
            using (Transaction t = new Transaction(_doc, "PELBEZA - Fill Under Floor"))
            {
                t.Start();
                FloorFiller.CreateFills(_doc, ticked, type, matId, rep);
                t.Commit();
            }
            MessageBox.Show(rep.Summary(), "PELBEZA — Fill Under Floor");
            // True only when at least one fill was created; the early returns above give null.
            return rep.FillsCreated > 0;
        }

        private void UpdateReport()
        {
            // Rows are empty with no refusal, so the text explains the likely cause instead of
            // showing a zero count.
            if (_rows.Count == 0 && !_report.AnyRefusal)
            {
                ReportText.Text = _doc == null ? "No document — nothing to detect."
                    : "No enclosure found. Open ends are bridged automatically, so this means the selection branches — a corner with three or more walls meeting it is dropped, because there is no single ring through it.";
                return;
            }
            string head = _rows.Count + " enclosure(s) found.";
            // Refusals are appended after the count so skipped walls or loops are explained
            // alongside what was found.
            ReportText.Text = _report.AnyRefusal ? head + "\n\n" + _report.Summary() : head;
        }
    }
}
