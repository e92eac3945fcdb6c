/*
 * Shows a dialog that turns picked floors, from this model or from a loaded link, into ceilings,
 * and for local floors can delete the originals. The constructor fills the combo boxes from the
 * document and restores earlier choices from a shared FloorToCeilingState. Picking floors closes
 * the window with PickRequested set, so that the caller can reopen it with the new picks.
 * Convert_Click reads each floor's boundary, trying in turn its upward faces, a horizontal section
 * and its sketch. It then cleans the boundary loops, creates every ceiling inside one transaction
 * and reports what was made, skipped or kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Display;

namespace PELBEZA.UI
{
    // Turns the picked floors, from this model or from a link, into ceilings and,
    // for local floors, optionally deletes the originals.
    public partial class FloorToCeilingWindow : Window
    {
        /// <summary>
        /// May be null; each list built in the constructor is then left empty rather than filled
        /// from a collector.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Choices and picks are written back into this object, so the instance the caller passed
        /// in carries them from one opening of the window to the next.
        /// </summary>
        private readonly FloorToCeilingState _state;

        // Filled in the constructor from the current document.
        private List<CeilingType> _ceilingTypes;
        /// <summary>
        /// Sorted by ProjectElevation. Entry k of LevelCombo, for k ≥ 1, is _levels[k - 1], because
        /// entry 0 is the default choice.
        /// </summary>
        private List<Level> _levels;
        /// <summary>
        /// Only links whose document is loaded are listed, so each entry here can be read from.
        /// </summary>
        private List<RevitLinkInstance> _links;
        /// <summary>
        /// Stays false while the constructor sets the controls, so ChangeSource and ChangeLink do
        /// nothing until it ends.
        /// </summary>
        private bool _isInitialized;

        // Length unit of the project, used to read the offset box.
        private ForgeTypeId _lengthUnit = UnitTypeId.Millimeters;
        /// <summary>
        /// Matches the millimetre default above, so the hint shows a correct unit when the project
        /// units cannot be read.
        /// </summary>
        private string _unitLabel = "Millimeters";

        /// <summary>
        /// Set only by Pick_Click. DialogResult is not set on that path, so this flag is what
        /// separates a pick request from a cancel.
        /// </summary>
        public bool PickRequested { get; private set; }

        public FloorToCeilingWindow(Document doc, FloorToCeilingState state)
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            LogoImage.Source = LoadLogo();
            WindowFit.ToScreen(this);

            _doc = doc;
            _state = state ?? new FloorToCeilingState();

            _ceilingTypes = _doc == null
                ? new List<CeilingType>()
                : new FilteredElementCollector(doc).OfClass(typeof(CeilingType)).Cast<CeilingType>()
                    .OrderBy(t => t.FamilyName).ThenBy(t => t.Name).ToList();
            CeilingTypeCombo.ItemsSource = _ceilingTypes.Select(
                t => t.FamilyName + " : " + t.Name).ToList();
            // A saved index that no longer fits the list, for example after a type was deleted,
            // falls back to the first type.
            if (_ceilingTypes.Count > 0)
                CeilingTypeCombo.SelectedIndex = Clamp(_state.CeilingType, _ceilingTypes.Count);

            _levels = _doc == null
                ? new List<Level>()
                : new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                    .OrderBy(l => l.ProjectElevation).ToList();

            _links = _doc == null
                ? new List<RevitLinkInstance>()
                : new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()
                    .Where(l => l.GetLinkDocument() != null).OrderBy(l => l.Name).ToList();
            LinkCombo.ItemsSource = _links.Select(l => l.Name).ToList();
            // FindIndex returns -1 when the saved link is gone, and Math.Max turns that into the
            // first link.
            var foundLink = _links.FindIndex(l => l.Id == _state.LinkId);
            if (_links.Count > 0)
            {
                LinkCombo.SelectedIndex = Math.Max(0, foundLink);
                // The saved link may have been unloaded or deleted since the last run.
                if (foundLink < 0)
                {
                    _state.LinkId = _links[0].Id;
                    // Floor ids from the old link mean nothing in another link's document, so they
                    // are dropped.
                    _state.LinkedFloorIds.Clear();
                }
            }
            else
            {
                SourceLinkRadio.IsEnabled = false;
                SourceLinkRadio.ToolTip = "This model has no loaded Revit link.";
                // Forces a local source, so that Picked and ShowSource do not point at a link that
                // does not exist.
                _state.FromLink = false;
            }

            RoomBoundCombo.ItemsSource = new List<string> { "Yes (recommended)", "No" };
            RoomBoundCombo.SelectedIndex = Clamp(_state.RoomBound, 2);

            DisposeCombo.ItemsSource = new List<string> { "Delete the original floor (recommended)", "Keep the original floor" };
            DisposeCombo.SelectedIndex = Clamp(_state.Dispose, 2);

            MeasureCombo.ItemsSource = new List<string> { "Top face", "Underside" };
            MeasureCombo.SelectedIndex = Clamp(_state.Measure, 2);

            OffsetBox.Text = _state.Offset;
            if (_doc != null)
            {
                try
                {
                    // If any step throws, the unit stays in millimetres and the label set earlier
                    // is kept.
                    _lengthUnit = doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
                    _unitLabel = LabelUtils.GetLabelForUnit(_lengthUnit);
                }
                catch { _lengthUnit = UnitTypeId.Millimeters; }
            }

            SourceHostRadio.IsChecked = !_state.FromLink;
            SourceLinkRadio.IsChecked = _state.FromLink;
            // Called before the radio handlers below are attached, so the panels show the restored
            // source once, without a handler firing.
            ShowSource(_state.Level);

            SourceHostRadio.Checked += (s, e) => ChangeSource(false);
            SourceLinkRadio.Checked += (s, e) => ChangeSource(true);
            LinkCombo.SelectionChanged += (s, e) => ChangeLink();
            DisposeCombo.SelectionChanged += (s, e) => UpdateButtons();

            _isInitialized = true;
        }

        /// <summary>
        /// Returns the index only when it lies in [0, count); otherwise it returns 0. For example,
        /// Clamp(5, 2) is 0 and Clamp(1, 2) is 1.
        /// </summary>
        private static int Clamp(int index, int count)
        {
            return index >= 0 && index < count ? index : 0;
        }

        /// <summary>
        /// Loads the logo from a Resources folder next to the running assembly. It returns null
        /// when the file is missing or anything fails, so the window opens without a logo.
        /// </summary>
        private static System.Windows.Media.ImageSource LoadLogo()
        {
            try
            {
                var assemblyDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "";
                var logoPath = Path.Combine(assemblyDir, "Resources", "logo_full_2000_transparent.png");
                return File.Exists(logoPath) ? new System.Windows.Media.Imaging.BitmapImage(new Uri(logoPath)) : null;
            }
            catch { return null; }
        }

        // The floors the picks will be taken from - either set, so switching keeps both.
        private List<ElementId> Picked { get { return _state.FromLink ? _state.LinkedFloorIds : _state.LocalFloorIds; } }

        /// <summary>
        /// Both pick lists are kept, so switching back shows the earlier local or linked picks
        /// again.
        /// </summary>
        private void ChangeSource(bool fromLink)
        {
            if (!_isInitialized) return;
            _state.FromLink = fromLink;
            ShowSource(LevelCombo.SelectedIndex);
        }

        /// <summary>
        /// A negative index occurs when the combo has no selection, and the handler then does
        /// nothing.
        /// </summary>
        private void ChangeLink()
        {
            if (!_isInitialized || LinkCombo.SelectedIndex < 0) return;
            // Floor ids are per model, so a different link means a fresh pick.
            _state.LinkId = _links[LinkCombo.SelectedIndex].Id;
            _state.LinkedFloorIds.Clear();
            UpdateButtons();
        }

        /// <summary>
        /// Changes the panels, texts and level list to match the current source, then updates the
        /// buttons from that source's picks.
        /// </summary>
        private void ShowSource(int levelIndex)
        {
            var linked = _state.FromLink;
            LinkPanel.Visibility = MeasurePanel.Visibility = linked ? Visibility.Visible : Visibility.Collapsed;
            DisposePanel.Visibility = linked ? Visibility.Collapsed : Visibility.Visible;

            OffsetTitle.Text = linked ? "OFFSET FROM THE LINKED FLOOR" : "HEIGHT OFFSET FROM LEVEL  (OPTIONAL)";
            OffsetHint.Text = (linked ? "Added to the floor face above. Positive is up, negative is down, blank is 0." : "Leave blank to keep each floor's own offset.") + " Units: " + _unitLabel + ".";

            // What "level" means differs: for a local floor the default is the floor's
            // own level; for a linked one it is the nearest level of this model.
            var items = new List<string> { linked ? "Nearest level below each ceiling" : "Same as each floor's level" };
            // The level names follow the default entry, and so are shifted down by one.
            items.AddRange(_levels.Select(l => l.Name));
            LevelCombo.ItemsSource = items;
            // The list has one more entry than there are levels for either source, so a level
            // chosen before a source switch stays chosen.
            LevelCombo.SelectedIndex = Clamp(levelIndex, items.Count);
            UpdateButtons();
        }

        /// <summary>
        /// The Convert button is enabled only when the current source has at least one pick. Its
        /// caption follows the source and the dispose choice: index 1 means the floors are kept.
        /// </summary>
        private void UpdateButtons()
        {
            var picked = Picked.Count;
            SelInfo.Text = picked == 0 ? "No floors picked yet." : picked + " floor(s) picked.";
            PickButton.Content = picked == 0 ? "Pick floors" : "Pick again";
            ConvertButton.IsEnabled = picked > 0;
            ConvertButton.Content = _state.FromLink ? "Create Ceilings"
                : DisposeCombo.SelectedIndex == 1 ? "Convert"
                : "Convert & Delete Floors";
        }

        /// <summary>
        /// Copies every choice into the state, so the window can be rebuilt with the same settings
        /// after the user picks floors.
        /// </summary>
        private void Save()
        {
            _state.CeilingType = CeilingTypeCombo.SelectedIndex;
            _state.Level = LevelCombo.SelectedIndex;
            _state.RoomBound = RoomBoundCombo.SelectedIndex;
            _state.Dispose = DisposeCombo.SelectedIndex;
            _state.Measure = MeasureCombo.SelectedIndex;
            _state.Offset = OffsetBox.Text ?? string.Empty;
        }

        /// <summary>
        /// Saves before closing, because the window is rebuilt from _state after the pick.
        /// </summary>
        private void Pick_Click(object sender, RoutedEventArgs e)
        {
            Save();
            PickRequested = true;
            Close();
        }

        /// <summary>
        /// Setting DialogResult closes a modal window that reports false.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; }

        /// <summary>
        /// Checks the inputs, confirms any deletion, and then converts all picked floors in one
        /// transaction. A failure on one floor is counted and noted, and the loop goes on with the
        /// next floor.
        /// </summary>
        private void Convert_Click(object sender, RoutedEventArgs e)
        {
            if (_ceilingTypes.Count == 0)
            {
                MessageBox.Show("This project has no Ceiling type to create with.", "PELBEZA — ARCH");
                return;
            }

            // A linked floor is never touched: its geometry is read, moved onto this
            // model's coordinates, and turned into a ceiling here.
            var fromLink = _state.FromLink;
            RevitLinkInstance link = null;
            var source = _doc;
            // For local floors the identity leaves the geometry where it is.
            var toHost = Transform.Identity;
            if (fromLink)
            {
                link = _links[Math.Max(0, LinkCombo.SelectedIndex)];
                source = link.GetLinkDocument();
                if (source == null)
                {
                    MessageBox.Show("That link is no longer loaded.", "PELBEZA — ARCH");
                    return;
                }
                toHost = link.GetTotalTransform();
                // The transformed Z axis must stay within about 0.8° of vertical, or the flattened
                // floor faces would not match the link.
                if (Math.Abs(toHost.BasisZ.Normalize().Z) < 0.9999)
                {
                    MessageBox.Show("That link is tilted, so its floors are not flat in this model.", "PELBEZA — ARCH");
                    return;
                }
                if (_levels.Count == 0)
                {
                    MessageBox.Show("This project has no level to put a ceiling on.", "PELBEZA — ARCH");
                    return;
                }
            }
            // Ids that no longer resolve to a Floor in the source document are dropped, and when
            // none remain the user is asked to pick.
            var floors = Picked.Select(id => source.GetElement(id)).OfType<Floor>().ToList();
            if (floors.Count == 0) { MessageBox.Show("Pick the floors first.", "PELBEZA — ARCH"); return; }

            double? offset = null;
            var offsetText = (OffsetBox.Text ?? string.Empty).Trim();
            if (offsetText.Length > 0)
            {
                double value;
                // Parsed with the current culture's number format; a value that does not parse
                // stops the whole run.
                if (!double.TryParse(offsetText, out value))
                {
                    MessageBox.Show("Height offset must be a number (or leave it blank).", "PELBEZA — ARCH");
                    return;
                }
                // Converts from the project unit to Revit's internal feet. For example, 150 typed
                // in a millimetre project becomes 150 / 304.8 ≈ 0.492 ft.
                offset = UnitUtils.ConvertToInternalUnits(value, _lengthUnit);
            }

            var type = _ceilingTypes[Math.Max(0, CeilingTypeCombo.SelectedIndex)];
            // Linked floors are never deleted, whatever the dispose box says.
            var deleteFloors = !fromLink && DisposeCombo.SelectedIndex != 1;
            var roomBounding = RoomBoundCombo.SelectedIndex != 1;
            var measureBottom = MeasureCombo.SelectedIndex == 1;
            var levelElevations = _levels.Select(l => l.ProjectElevation).ToList();

            // Cancelling the warning returns before the transaction starts, so nothing changes.
            if (deleteFloors && MessageBox.Show(
                $"Convert {floors.Count} floor(s) to ceilings and DELETE the {floors.Count} " +
                "original floor(s)?\n\nAnything hosted on them goes too.\n\nIt is one undo step if you change your mind.",
                "PELBEZA — ARCH",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;

            // Entry 0 of the level box means no fixed level.
            var pickedLevel = LevelCombo.SelectedIndex > 0 && LevelCombo.SelectedIndex - 1 < _levels.Count
                ? _levels[LevelCombo.SelectedIndex - 1] : null;

            // skipped counts boundaries that could not be read; refused counts floors with no
            // usable level or thickness and ceilings Revit would not create; kept counts ceilings
            // made whose floor could not be deleted.
            int made = 0, skipped = 0, refused = 0, kept = 0;
            var notes = new List<string>();
            // Only the first five notes are kept, so a large run yields a short summary.
            void Note(string text) { if (notes.Count < 5) notes.Add(text); }
            // All ceilings and deletions share this one transaction, which is why the warning can
            // speak of a single undo step.
            using (var tx = new Transaction(_doc, "PELBEZA - Floors to Ceilings"))
            {
                tx.Start();
                foreach (var floor in floors)
                {
                    // Linked: the height is the floor face moved into this model plus
                    // the typed offset, measured from the chosen or nearest level.
                    Level level;
                    double heightAboveLevel;
                    if (fromLink)
                    {
                        var floorLevel = source.GetElement(floor.LevelId) as Level;
                        if (floorLevel == null)
                        {
                            refused++;
                            Note($"Floor {floor.Id}: it has no level in the link, so its height is unknown.");
                            continue;
                        }
                        // The top face height in the link's own coordinates: the level's elevation
                        // plus the floor's height above that level, with 0 when the parameter is
                        // absent.
                        var topZ = floorLevel.ProjectElevation + (floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.AsDouble() ?? 0);
                        var thickness = floor.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM)?.AsDouble() ?? 0;
                        // A missing or zero thickness is refused only when the underside is asked
                        // for; measuring the top face does not use it.
                        if (measureBottom && thickness <= 0)
                        {
                            refused++;
                            Note($"Floor {floor.Id}: no thickness to find its underside from.");
                            continue;
                        }
                        // Only the Z of a point straight above the link's origin is moved. For
                        // example, a top at 10 ft in a link raised 3 ft gives 13 ft, which
                        // LevelMath then adjusts for the chosen face and the offset.
                        var atHost = LevelMath.FloorHostFace(toHost.OfPoint(new XYZ(0, 0, topZ)).Z, thickness, measureBottom, offset ?? 0);
                        // NearestLevel returns an index into levelElevations, which is in the same
                        // order as _levels.
                        level = pickedLevel ?? _levels[LevelMath.NearestLevel(levelElevations, atHost)];
                        // For example, a face at 13 ft over a level at 10 ft gives 3 ft above that
                        // level.
                        heightAboveLevel = atHost - level.ProjectElevation;
                    }
                    else
                    {
                        // May be null when the floor's own level cannot be read; the create call
                        // then falls back to floor.LevelId.
                        level = pickedLevel ?? source.GetElement(floor.LevelId) as Level;
                        // A typed offset replaces each floor's own height above level; a blank box
                        // keeps it, and a missing parameter gives 0.
                        heightAboveLevel = offset ?? (floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.AsDouble() ?? 0);
                    }

                    // Any failure on this floor only loses this one.
                    IList<CurveLoop> loops;
                    string fallback;
                    try
                    {
                        // Loops are flattened to the level's elevation, or to 0 when there is no
                        // level.
                        loops = FloorLoops(floor, fromLink ? toHost : Transform.Identity,
                            level?.ProjectElevation ?? 0, out fallback);
                    }
                    catch (Exception ex)
                    {
                        skipped++;
                        Note($"Floor {floor.Id}: could not read its boundary — {ErrorFormatter.Lines(ex)}");
                        continue;
                    }
                    if (loops == null || loops.Count == 0)
                    {
                        skipped++;
                        Note($"Floor {floor.Id}: it has no solid shape to take a boundary from.");
                        continue;
                    }

                    Ceiling ceiling;
                    try
                    {
                        ceiling = Ceiling.Create(_doc, loops, type.Id, level?.Id ?? floor.LevelId);
                    }
                    catch (Exception ex)
                    {
                        refused++;
                        Note($"Floor {floor.Id}: Revit refused to create the ceiling — {ErrorFormatter.Lines(ex)}");
                        continue;
                    }
                    if (fallback != null) Note($"Floor {floor.Id}: {fallback}");

                    var heightParam = ceiling.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM);
                    // A parameter that is missing or read-only is left alone, and the ceiling
                    // keeps the height given by its type and level.
                    if (heightParam != null && !heightParam.IsReadOnly) heightParam.Set(heightAboveLevel);
                    var roomBoundParam = ceiling.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING);
                    if (roomBoundParam != null && !roomBoundParam.IsReadOnly)
                    {
                        // A failure here is swallowed, so a ceiling that cannot change this
                        // setting is still counted as made.
                        try { roomBoundParam.Set(roomBounding ? 1 : 0); }
                        catch { }
                    }

                    if (deleteFloors)
                    {
                        // Deleting inside the same transaction also removes anything hosted on the
                        // floor, as the warning said.
                        try { _doc.Delete(floor.Id); }
                        catch (Exception ex)
                        {
                            kept++;
                            Note($"Floor {floor.Id}: made the ceiling, but Revit refused to delete " +
                                 $"the original floor — {ErrorFormatter.Lines(ex)}");
                        }
                    }
                    // Reached even when deletion failed, so made also includes the kept floors.
                    made++;
                }
                tx.Commit();
            }

            // link is set whenever fromLink is true, so link.Name is safe to read here.
            var done = new List<string> { fromLink
                ? $"Created {made} ceiling(s) from floors in {link.Name}. The link was not changed."
                : $"Converted {made} floor(s) to ceilings." };
            // For example, 2 boundary failures and 1 refusal give "Skipped 3 (2 boundary could not
            // be read, 1 could not be created)."
            if (skipped + refused > 0)
            {
                var why = new List<string>();
                if (skipped > 0) why.Add($"{skipped} boundary could not be read");
                if (refused > 0) why.Add($"{refused} could not be created");
                done.Add("Skipped " + (skipped + refused) + " (" + string.Join(", ", why) + ").");
            }
            if (kept > 0) done.Add($"{kept} original floor(s) could not be deleted and are still in the model.");
            if (notes.Count > 0) done.Add("\n" + string.Join("\n", notes));

            MessageBox.Show(string.Join("\n", done), "PELBEZA — ARCH", MessageBoxButton.OK, MessageBoxImage.Information);
            // Closes the window as completed only after the transaction has been committed.
            DialogResult = true;
        }

        // The floor's boundary is taken from its upward faces first, then from a
        // horizontal section through its solids, and last from its sketch.
        private static IList<CurveLoop> FloorLoops(Floor floor, Transform toHost, double levelZ, out string fallback)
        {
            // Stays null unless the sketch fallback is used; the caller then adds it as a note.
            fallback = null;
            var options = new Options { DetailLevel = ViewDetailLevel.Fine };
            // Only solids with positive volume are used. Each is moved into host coordinates
            // first, so all later steps work in this model's space.
            var solids = (floor.get_Geometry(options)?.OfType<Solid>() ?? Enumerable.Empty<Solid>())
                .Where(s => s.Volume > 0)
                .Select(s => SolidUtils.CreateTransformed(s, toHost))
                .ToList();
            if (solids.Count == 0) return null;

            // Edges shorter than this make Ceiling.Create reject the loops.
            var tolerance = 2 * floor.Document.Application.ShortCurveTolerance;
            // An empty list from TopFaceLoops is returned as it is, because it does not throw. The
            // caller then treats the floor as having no shape.
            try { return Tidy(TopFaceLoops(solids, levelZ), tolerance); } catch { /* fall through */ }
            // SectionLoops returns null when its area check fails, and that also leads to the
            // sketch.
            try { var sections = SectionLoops(solids, levelZ); if (sections != null) return Tidy(sections, tolerance); } catch { /* fall through */ }
            // Set before SketchLoops runs, so the note is shown even if the sketch gives the final
            // loops.
            fallback = "its top faces could not be merged, so the ceiling follows the floor's sketch; shafts and openings in that floor may be covered — please check it.";
            return SketchLoops(floor, toHost, levelZ);
        }

        /// <summary>
        /// Short edges are removed before touching loops are separated, so the vertex moves work on
        /// clean corners. If a rebuilt loop throws on Append, the exception reaches FloorLoops,
        /// which moves on to its next method.
        /// </summary>
        private static IList<CurveLoop> Tidy(IList<CurveLoop> loops, double minLength)
        {
            return SeparateTouching(DropShortEdges(loops, minLength), minLength);
        }

        // Where a vertex of a loop touches a larger loop, that vertex is pushed off by
        // twice the tolerance so the two loops no longer meet.
        private static IList<CurveLoop> SeparateTouching(IList<CurveLoop> loops, double minLength)
        {
            // With a single loop there is nothing for it to touch.
            if (loops.Count < 2) return loops;
            var curves = loops.Select(l => l.ToList()).ToList();
            // Areas are computed once, before any vertex moves. Their signs give each loop's
            // direction: positive means counterclockwise in plan.
            var area = curves.Select(SignedArea).ToList();
            var reach = 2 * minLength;
            for (var li = 0; li < curves.Count; li++)
            {
                for (var ci = 0; ci < curves[li].Count; ci++)
                {
                    var point = curves[li][ci].GetEndPoint(0);
                    // Only a loop with a larger absolute area counts, so the smaller of two
                    // touching loops is the one that moves.
                    var touches = Enumerable.Range(0, curves.Count).Any(oj => oj != li
                        && Math.Abs(area[oj]) > Math.Abs(area[li])
                        && curves[oj].Any(c => c.Distance(point) < minLength));
                    if (!touches) continue;
                    // The previous edge ends at this vertex, and both edges must move together to
                    // keep the loop closed.
                    var prev = (ci + curves[li].Count - 1) % curves[li].Count;
                    // Unit directions from near the end of the previous edge and to near the start
                    // of this edge are added, giving an averaged tangent at the vertex.
                    var inward = (point - curves[li][prev].Evaluate(0.99, true)).Normalize()
                        + (curves[li][ci].Evaluate(0.01, true) - point).Normalize();
                    // A quarter turn to the left of the tangent. For a counterclockwise loop, that
                    // side is the loop's own interior.
                    var normal = new XYZ(-inward.Y, inward.X, 0);
                    // The tangents cancel at a spike that turns back on itself, and such a vertex
                    // is left where it is.
                    if (normal.GetLength() < 1e-6) continue;
                    // The area sign flips the direction for clockwise loops, so the vertex always
                    // moves 2 × minLength into the region its own loop encloses.
                    normal = normal.Normalize() * (area[li] > 0 ? reach : -reach);
                    curves[li][prev] = WithEnd(curves[li][prev], 1, point + normal);
                    curves[li][ci] = WithEnd(curves[li][ci], 0, point + normal);
                }
            }
            // Later vertices in the same loop see the edges already moved, because curves[li] is
            // changed in place.
            return curves.Select(cs => { var l = new CurveLoop(); foreach (var c in cs) l.Append(c); return l; }).ToList();
        }

        /// <summary>
        /// Shoelace formula over the tessellated points. For example, the unit square (0,0), (1,0),
        /// (1,1), (0,1) gives sums 0 + 1 + 1 + 0 = 2, which halves to an area of 1.
        /// </summary>
        private static double SignedArea(List<Curve> curves)
        {
            // The last point of each curve is the first point of the next, so it is dropped to
            // avoid counting it twice.
            var points = curves.SelectMany(c => c.Tessellate().Take(c.Tessellate().Count - 1)).ToList();
            double area = 0;
            for (var i = 0; i < points.Count; i++)
            {
                var j = (i + 1) % points.Count;
                area += points[i].X * points[j].Y - points[j].X * points[i].Y;
            }
            return area / 2;
        }

        // Moves one end of an edge; an arc keeps passing through its old midpoint, and
        // becomes a line where that is not possible.
        private static Curve WithEnd(Curve c, int end, XYZ p)
        {
            // end 0 replaces the start point and end 1 replaces the end point; the other point is
            // kept.
            var start = end == 0 ? p : c.GetEndPoint(0);
            var stop = end == 1 ? p : c.GetEndPoint(1);
            // Arc.Create throws when the three points cannot form an arc, for example when they
            // are collinear, and a line is then used instead.
            if (c is Arc) try { return Arc.Create(start, stop, c.Evaluate(0.5, true)); } catch { /* fall through */ }
            return Line.CreateBound(start, stop);
        }

        /// <summary>
        /// Removes edges shorter than minLength one at a time, then removes spikes. It drops any
        /// loop that still has a short edge or fewer than two curves. Such loops are left out
        /// without a note.
        /// </summary>
        private static IList<CurveLoop> DropShortEdges(IList<CurveLoop> loops, double minLength)
        {
            var result = new List<CurveLoop>();
            foreach (var loop in loops)
            {
                var curves = loop.ToList();
                // Stops at three curves, because a loop cannot shrink below a triangle by
                // absorbing edges.
                while (curves.Count >= 3)
                {
                    var i = curves.FindIndex(c => c.Length < minLength);
                    if (i < 0) break;
                    var before = (i + curves.Count - 1) % curves.Count;
                    var after = (i + 1) % curves.Count;
                    var start = curves[i].GetEndPoint(0);
                    var stop = curves[i].GetEndPoint(1);
                    // Absorb a sliver by stretching a neighbour over it, preferring a
                    // neighbour that is a line.
                    if (curves[before] is Line) curves[before] = WithEnd(curves[before], 1, stop);
                    else if (curves[after] is Line) curves[after] = WithEnd(curves[after], 0, start);
                    else
                    {
                        // Two arcs: both meet at the sliver's midpoint.
                        var junction = curves[i].Evaluate(0.5, true);
                        // Both arcs are reshaped through their old midpoints by WithEnd, or they
                        // become lines.
                        curves[before] = WithEnd(curves[before], 1, junction);
                        curves[after] = WithEnd(curves[after], 0, junction);
                    }
                    // The neighbours now meet at the sliver's ends or its midpoint, so removing it
                    // keeps the loop closed.
                    curves.RemoveAt(i);
                }
                DropSpikes(curves, minLength);
                // A loop that has shrunk this far no longer encloses an area.
                if (curves.Count < 2) continue;
                if (curves.Any(c => c.Length < minLength)) continue;
                var rebuilt = new CurveLoop();
                foreach (var c in curves) rebuilt.Append(c);
                result.Add(rebuilt);
            }
            return result;
        }

        // Two straight edges that double back on each other are merged into one.
        private static void DropSpikes(List<Curve> curves, double minLength)
        {
            // Scans pairs of neighbouring edges and wraps from the last edge to the first. After
            // each change the scan starts again from the beginning.
            var i = 0;
            while (curves.Count >= 3 && i < curves.Count)
            {
                var j = (i + 1) % curves.Count;
                // Only two lines that point in near opposite directions, with a dot product of
                // -0.9999 or less, count as a spike. Arcs are never merged here.
                if (!(curves[i] is Line first && curves[j] is Line second && first.Direction.DotProduct(second.Direction) <= -0.9999)) { i++; continue; }
                var start = first.GetEndPoint(0);
                var stop = second.GetEndPoint(1);
                // For example, A→B followed by B→C, where C lies back between A and B, becomes the
                // single line A→C.
                if (start.DistanceTo(stop) >= minLength)
                    curves[i] = Line.CreateBound(start, stop);
                else
                {
                    // Nothing left of the spike: the previous edge is carried on to
                    // the start of the edge after it.
                    var before = (i + curves.Count - 1) % curves.Count;
                    // The previous edge is stretched to where the edge after the spike begins, so
                    // the loop stays closed once both spike edges are gone.
                    curves[before] = WithEnd(curves[before], 1, curves[(j + 1) % curves.Count].GetEndPoint(0));
                    curves[i] = null;
                }
                // Removing j before the nulls keeps index j pointing at the right edge. The null
                // marker then removes edge i.
                curves.RemoveAt(j);
                curves.RemoveAll(c => c == null);
                // Indices have shifted after the removals, so the scan starts again from the first
                // edge.
                i = 0;
            }
        }

        // The loops of every upward face; several faces are merged through a boolean
        // union of thin extrusions and the top faces of the result.
        private static IList<CurveLoop> TopFaceLoops(List<Solid> solids, double levelZ)
        {
            // Each entry holds the loops of one upward face, already flattened to levelZ.
            var faces = new List<List<CurveLoop>>();
            foreach (var solid in solids)
                foreach (Face face in solid.Faces)
                {
                    var box = face.GetBoundingBox();
                    // A face counts as upward when its normal at the middle of its UV box has a Z
                    // above 0.05. Vertical and downward faces are skipped.
                    if (face.ComputeNormal((box.Min + box.Max) / 2).Z < 0.05) continue;
                    faces.Add(face.GetEdgesAsCurveLoops().Select(l => Flatten(l, levelZ)).ToList());
                }

            // With one upward face its loops are used as they are, and with none the list is
            // empty.
            if (faces.Count < 2) return faces.SelectMany(f => f).ToList();
            Solid union = null;
            foreach (var loops in faces)
            {
                // Each face becomes a slab 1 ft high, so overlapping or touching faces join when
                // they are unioned.
                var ceilingSolid = GeometryCreationUtilities.CreateExtrusionGeometry(loops, XYZ.BasisZ, 1);
                union = union == null ? ceilingSolid : BooleanOperationsUtils.ExecuteBooleanOperation(union, ceilingSolid, BooleanOperationsType.Union);
            }
            // Only the union's top faces, 1 ft above levelZ, are kept, and flattening them puts
            // their loops back at levelZ.
            return union.Faces.OfType<PlanarFace>().Where(f => f.FaceNormal.Z > 0.99)
                .SelectMany(f => f.GetEdgesAsCurveLoops()).Select(l => Flatten(l, levelZ)).ToList();
        }

        // Cuts each solid halfway between its lowest point and the lowest point of its
        // upward faces and takes the cut faces as the boundary. The result is only used
        // when the cut area matches the upward area within 2%; otherwise null.
        private static IList<CurveLoop> SectionLoops(List<Solid> solids, double levelZ)
        {
            // Gathers the cut faces of every solid. A single solid that fails any check makes the
            // whole result null.
            var all = new List<CurveLoop>();
            foreach (var solid in solids)
            {
                // min becomes the lowest point of the whole solid; max, despite its name, becomes
                // the lowest point on any upward face.
                double min = double.MaxValue, max = double.MaxValue, upwardArea = 0;
                foreach (Face face in solid.Faces)
                {
                    var box = face.GetBoundingBox();
                    var normalZ = face.ComputeNormal((box.Min + box.Max) / 2).Z;
                    foreach (CurveLoop loop in face.GetEdgesAsCurveLoops())
                        foreach (Curve curve in loop)
                            foreach (XYZ point in curve.Tessellate())
                            {
                                min = Math.Min(min, point.Z);
                                if (normalZ >= 0.05) max = Math.Min(max, point.Z);
                            }
                    // Face area times the normal's Z roughly gives the area a sloped face covers
                    // in plan.
                    if (normalZ >= 0.05) upwardArea += face.Area * normalZ;
                }
                // There must be some depth between the bottom and the lowest upward face for a cut
                // to fall inside the solid.
                if (max <= min) return null;
                // The plane's normal points down, so the part below the plane is kept, and its cut
                // face on top faces up.
                var cut = BooleanOperationsUtils.CutWithHalfSpace(solid, Plane.CreateByNormalAndOrigin(-XYZ.BasisZ, new XYZ(0, 0, (min + max) / 2)));
                // Only the faces of the cut that lie on the plane count, which leaves out the
                // solid's other upward faces.
                var caps = cut == null ? null : cut.Faces.OfType<PlanarFace>().Where(f => f.FaceNormal.Z > 0.99 && Math.Abs(f.Origin.Z - (min + max) / 2) < 1e-6).ToList();
                if (caps == null || caps.Count == 0) return null;
                // For example, an upward area of 100 sq ft with cut faces of 97 sq ft differs by
                // 3, more than 2, and the method returns null.
                if (Math.Abs(caps.Sum(f => f.Area) - upwardArea) > 0.02 * upwardArea) return null;
                all.AddRange(caps.SelectMany(f => f.GetEdgesAsCurveLoops()).Select(l => Flatten(l, levelZ)));
            }
            return all;
        }

        private static IList<CurveLoop> SketchLoops(Floor floor, Transform toHost, double levelZ)
        {
            // A host floor's sketch is in its own model coordinates; a linked floor's,
            // in the link's, so it is carried over like everything else.
            var sketch = floor.Document.GetElement(floor.SketchId) as Sketch;
            // With no sketch the floor gets no boundary, and the caller skips it.
            if (sketch == null) return null;
            var loops = new List<CurveLoop>();
            foreach (CurveArray profile in sketch.Profile)
            {
                var loop = new CurveLoop();
                // Each sketch curve is moved with the same transform as the solids, so all three
                // methods give loops in host coordinates.
                foreach (Curve c in profile) loop.Append(c.CreateTransformed(toHost));
                loops.Add(Flatten(loop, levelZ));
            }
            return loops;
        }

        // Puts every curve of the loop at height z; a sloped face is projected.
        private static CurveLoop Flatten(CurveLoop loop, double z)
        {
            // Builds a new loop and leaves the input loop unchanged.
            var flat = new CurveLoop();
            foreach (Curve c in loop)
            {
                XYZ start = c.GetEndPoint(0), stop = c.GetEndPoint(1), mid = c.Evaluate(0.5, true);
                // A curve whose ends and midpoint lie at one height is only moved vertically, so
                // its exact shape is kept.
                if (Math.Abs(start.Z - stop.Z) < 1e-9 && Math.Abs(start.Z - mid.Z) < 1e-9)
                {
                    flat.Append(c.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, z - start.Z))));
                    continue;
                }
                // Drops a point straight down or up onto height z, keeping X and Y.
                Func<XYZ, XYZ> onTheLevel = p => new XYZ(p.X, p.Y, z);
                if (c is Line) flat.Append(Line.CreateBound(onTheLevel(start), onTheLevel(stop)));
                else
                {
                    // A sloped arc is replaced by the arc through its projected start, end and
                    // midpoint.
                    var arc = Arc.Create(onTheLevel(start), onTheLevel(stop), onTheLevel(mid));
                    // The arc is kept only if the projected quarter points lie within 0.002 ft of
                    // it; otherwise the curve is replaced by lines.
                    if (new[] { 0.25, 0.75 }.All(t => arc.Distance(onTheLevel(c.Evaluate(t, true))) < 0.002)) flat.Append(arc);
                    else
                    {
                        // A curve that is not one arc becomes lines along its tessellation.
                        var points = c.Tessellate();
                        // Each pair of neighbouring tessellation points becomes one line, so the
                        // polyline follows the curve's plan shape.
                        for (var n = 0; n + 1 < points.Count; n++)
                            flat.Append(Line.CreateBound(onTheLevel(points[n]), onTheLevel(points[n + 1])));
                    }
                }
            }
            return flat;
        }
    }
}
