/*
 * A dialog that turns each picked floor into a ceiling. The constructor fills the option lists
 * from the document, and Convert_Click reads the chosen options back by list position. For each
 * floor, FloorLoops rebuilds the floor's sketch loops at the target level's elevation.
 * Convert_Click then creates the ceiling from those loops, sets its offset and room-bounding
 * value, and deletes the floor if asked. All floors go through one transaction, and the per-floor
 * failure counts and notes are shown in one summary message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Alignment;
using Autodesk.Revit.DB;

namespace PELBEZA.UI
{
    /// <summary>
    /// Converts the picked floors to ceilings.
    /// </summary>
    public partial class FloorToCeilingWindow : Window
    {
        private readonly Document _doc;
        private readonly List<Floor> _floors;
        /// <summary>
        /// Same order as CeilingTypeCombo's items, so the combo's SelectedIndex indexes straight
        /// into this list.
        /// </summary>
        private List<CeilingType> _ceilingTypes;
        /// <summary>
        /// LevelCombo has an extra first entry, so combo index i maps to _levels[i - 1].
        /// </summary>
        private List<Level> _levels;
        /// <summary>
        /// The unit the user types the offset in; millimeters when the document's unit cannot be
        /// read.
        /// </summary>
        private ForgeTypeId _lengthUnit;

        public FloorToCeilingWindow(Document doc, List<Floor> floors)
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            WindowFit.ToScreen(this);
            _doc = doc;
            // A null list becomes empty, so the count label and the conversion loop still run and
            // simply do nothing.
            _floors = floors ?? new List<Floor>();

            SelInfo.Text = _floors.Count + " floor(s) selected.";

            _ceilingTypes = _doc == null ? new List<CeilingType>() :
                new FilteredElementCollector(doc).OfClass(typeof(CeilingType)).Cast<CeilingType>()
                .OrderBy(t => t.FamilyName).ThenBy(t => t.Name).ToList();
            // Built from the same sorted list, so item order matches _ceilingTypes one for one.
            CeilingTypeCombo.ItemsSource = _ceilingTypes
                .Select(t => t.FamilyName + " : " + t.Name).ToList();
            // With no types the combo is left with no selection; Convert_Click stops early on the
            // empty list.
            if (_ceilingTypes.Count > 0) CeilingTypeCombo.SelectedIndex = 0;

            _levels = _doc == null ? new List<Level>() :
                new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation).ToList();
            var levelItems = new List<string>();
            // This placeholder takes index 0 and shifts every real level up by one.
            levelItems.Add("Same as each floor's level");
            levelItems.AddRange(_levels.Select(l => l.Name));
            LevelCombo.ItemsSource = levelItems;
            LevelCombo.SelectedIndex = 0;

            RoomBoundCombo.ItemsSource = new List<string> { "Yes (recommended)", "No" };
            RoomBoundCombo.SelectedIndex = 0;

            DisposeCombo.ItemsSource = new List<string>
            {
                "Delete the original floor (recommended)",
                "Keep the original floor"
            };
            DisposeCombo.SelectedIndex = 0;
            // The handler is wired before the first update, so the button label tracks every later
            // change.
            DisposeCombo.SelectionChanged += (s, args) => UpdateConvertButtonLabel();
            UpdateConvertButtonLabel();

            if (_doc != null)
            {
                try
                {
                    // Uses the project's display unit for length, so an entered offset means what
                    // the user sees elsewhere in the project. On failure the hint text keeps
                    // whatever it had before.
                    _lengthUnit = doc.GetUnits()
                        .GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
                    string label = LabelUtils.GetLabelForUnit(_lengthUnit);
                    OffsetHint.Text = "Leave blank to keep each floor's own offset. "
                        + "Units: " + label + ".";
                }
                catch { _lengthUnit = UnitTypeId.Millimeters; }
            }
            else _lengthUnit = UnitTypeId.Millimeters;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void UpdateConvertButtonLabel()
        {
            // Only index 1 means keep. Any other index, including -1 for no selection, shows the
            // delete label, the same test Convert_Click uses for dispose.
            ConvertButton.Content = DisposeCombo.SelectedIndex == 1
                ? "Convert" : "Convert & Delete Floors";
        }

        private void Convert_Click(object sender, RoutedEventArgs e)
        {
            if (_ceilingTypes.Count == 0)
            {
                MessageBox.Show("This project has no Ceiling type to create with.",
                    "PELBEZA — ARCH");
                return;
            }

            // Math.Max turns a missing selection (-1) into the first type.
            CeilingType type = _ceilingTypes[Math.Max(0, CeilingTypeCombo.SelectedIndex)];
            bool dispose = DisposeCombo.SelectedIndex != 1;          // 0 = delete original
            bool roomBounding = RoomBoundCombo.SelectedIndex != 1;   // 0 = Yes

            if (dispose)
            {
                // The conversion is a set of new ceilings plus deleting the old floors —
                // say so before we do it. Undo still restores both in one step.
                if (MessageBox.Show(
                        $"Convert {_floors.Count} floor(s) to ceilings and DELETE the "
                        + $"{_floors.Count} original floor(s)?\n\nAnything hosted on them "
                        + "goes too.\n\nIt is one undo step if you change your mind.",
                        "PELBEZA — ARCH", MessageBoxButton.OKCancel, MessageBoxImage.Warning)
                    != MessageBoxResult.OK)
                    return;
            }

            // Level choice. Index 0 = each floor's own level.
            Level forcedLevel = LevelCombo.SelectedIndex > 0
                && LevelCombo.SelectedIndex - 1 < _levels.Count
                ? _levels[LevelCombo.SelectedIndex - 1] : null;

            // Height offset: blank = keep each floor's own. Entered = measured off its level.
            double? offsetInternal = null;
            // Blank or whitespace text means no offset, so each floor keeps its own.
            string txt = (OffsetBox.Text ?? string.Empty).Trim();
            if (txt.Length > 0)
            {
                // Parsing follows the current culture's number format.
                if (!double.TryParse(txt, out double offsetNum))
                {
                    MessageBox.Show("Height offset must be a number (or leave it blank).",
                        "PELBEZA — ARCH");
                    return;
                }
                // The value is converted to Revit's internal feet, e.g. 300 millimeters becomes
                // about 0.984. If conversion throws, the raw number is used as if already
                // internal.
                try { offsetInternal = UnitUtils.ConvertToInternalUnits(offsetNum, _lengthUnit); }
                catch { offsetInternal = offsetNum; }
            }

            int converted = 0;
            int readFailed = 0;
            int createFailed = 0;
            int deleteFailed = 0;
            var notes = new List<string>();

            // Only the first few problems are listed in the summary.
            void Note(string text)
            {
                // Only the first five problems get a note; the counters still count every failure.
                if (notes.Count < 5) notes.Add(text);
            }

            // A single transaction makes every creation and deletion one undo step. Per-floor
            // failures are caught, so one bad floor does not abort the rest.
            using (var t = new Transaction(_doc, "PELBEZA - Floors to Ceilings"))
            {
                t.Start();
                foreach (Floor floor in _floors)
                {
                    // A forced level overrides every floor's own level.
                    ElementId levelId = forcedLevel?.Id ?? floor.LevelId;

                    IList<CurveLoop> loops;
                    try { loops = FloorLoops(_doc, floor, levelId); }
                    catch (Exception ex) { readFailed++; Note($"Floor {floor.Id}: could not read "
                        + $"its boundary — {ErrorMessages.SummarizeException(ex)}"); continue; }
                    // Null means the floor has no sketch; empty means no curve in any loop could
                    // be moved.
                    if (loops == null || loops.Count == 0)
                    {
                        readFailed++;
                        Note($"Floor {floor.Id}: could not read its boundary sketch.");
                        continue;
                    }

                    Ceiling ceiling;
                    try { ceiling = Ceiling.Create(_doc, loops, type.Id, levelId); }
                    catch (Exception ex)
                    {
                        createFailed++;
                        Note($"Floor {floor.Id}: Revit refused to create the ceiling "
                            + $"— {ErrorMessages.SummarizeException(ex)}");
                        continue;
                    }

                    // An entered offset applies to every floor. Otherwise the floor's own height
                    // above its level is reused, or 0 if that parameter is missing. With a forced
                    // level, that floor offset is measured from the forced level instead.
                    double offset = offsetInternal
                        ?? floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)
                               ?.AsDouble() ?? 0.0;
                    Parameter ceilOffset = ceiling.get_Parameter(
                        BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);
                    if (ceilOffset != null && !ceilOffset.IsReadOnly) ceilOffset.Set(offset);

                    Parameter roomBound = ceiling.get_Parameter(
                        BuiltInParameter.WALL_ATTR_ROOM_BOUNDING);
                    if (roomBound != null && !roomBound.IsReadOnly)
                    {
                        // A failure here is swallowed; the ceiling stays and still counts as
                        // converted.
                        try { roomBound.Set(roomBounding ? 1 : 0); } catch { }
                    }

                    if (dispose)
                    {
                        // A floor that could not be deleted is reported, so it is never
                        // silently left behind.
                        try { _doc.Delete(floor.Id); }
                        catch (Exception ex)
                        {
                            deleteFailed++;
                            Note($"Floor {floor.Id}: made the ceiling, but Revit refused to delete "
                                + $"the original floor — {ErrorMessages.SummarizeException(ex)}");
                        }
                    }
                    // Counted even when deleting the floor failed, since the ceiling now exists.
                    converted++;
                }
                // Commits whatever succeeded, even if some floors failed.
                t.Commit();
            }

            var sb = new System.Collections.Generic.List<string>();
            sb.Add($"Converted {converted} floor(s) to ceilings.");
            // Skipped counts only floors with no ceiling; failed deletions are reported
            // separately.
            if (readFailed + createFailed > 0)
            {
                var bits = new System.Collections.Generic.List<string>();
                if (readFailed > 0) bits.Add($"{readFailed} boundary could not be read");
                if (createFailed > 0) bits.Add($"{createFailed} refused by Revit");
                sb.Add($"Skipped {readFailed + createFailed} ({string.Join(", ", bits)}).");
            }
            if (deleteFailed > 0)
                sb.Add($"{deleteFailed} original floor(s) could not be deleted and are still "
                    + "in the model.");
            // The leading newline sets the notes apart as their own block.
            if (notes.Count > 0) sb.Add("\n" + string.Join("\n", notes));
            MessageBox.Show(string.Join("\n", sb), "PELBEZA — ARCH",
                MessageBoxButton.OK, MessageBoxImage.Information);
            // Closes the dialog as accepted even when nothing was converted.
            DialogResult = true;
        }

        /// <summary>
        /// Read the floor's own boundary sketch (found via SketchId) and move each of its
        /// curves onto the target level's elevation.
        /// </summary>
        private static IList<CurveLoop> FloorLoops(Document doc, Floor floor, ElementId levelId)
        {
            // The floor's boundary comes from its sketch element; without one, null tells the
            // caller to skip it.
            if (doc.GetElement(floor.SketchId) is not Sketch sketch) return null;

            // A missing level gives elevation 0.
            double levelZ = (doc.GetElement(levelId) as Level)?.ProjectElevation ?? 0.0;
            var loops = new List<CurveLoop>();
            foreach (CurveArray ca in sketch.Profile)
            {
                var loop = new CurveLoop();
                foreach (Curve c in ca)
                {
                    try
                    {
                        // Move each curve so it sits at the target level's elevation.
                        double curveZ = c.GetEndPoint(0).Z;
                        // Each curve is shifted by its own start point's height, e.g. a curve
                        // starting at Z 10 with the level at 12 moves up 2. A curve whose
                        // endpoints differ in Z keeps that difference.
                        Curve lifted = c.CreateTransformed(
                            Transform.CreateTranslation(new XYZ(0, 0, levelZ - curveZ)));
                        loop.Append(lifted);
                    }
                    catch { }
                }
                // Loops with no usable curves are dropped, so the result holds only non-empty
                // loops.
                if (loop.NumberOfCurves() > 0) loops.Add(loop);
            }
            return loops;
        }
    }
}
