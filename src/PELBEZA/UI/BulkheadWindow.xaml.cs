/*
 * Builds bulkhead walls along the edges of the selected ceilings, each wall rising to the nearest
 * chosen structure found beside or above the edge. The constructor fills the combos from the
 * document's wall types, the fixed location options, the model sources and the attach targets, and
 * reads the project length unit that TryLen converts from. Create_Click opens one transaction
 * group holding a temporary scan view and a wall transaction. For each ceiling, CeilingFaces reads
 * the bottom face's edges, CurveSampler splits each edge using heights probed by HigherAt, and
 * ShiftedSub gives each segment's wall curve. Skips and failures are counted by reason and
 * reported in one message box, and a refused commit rolls the whole group back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using CadWallImport;
using ElementPlacement;
using Alignment;
using WallSplitting;
using PELBEZA.Models;

namespace PELBEZA.UI;

public partial class BulkheadWindow : Window
{
    /// <summary>
    /// May be null; the constructor then skips the wall type query and keeps millimetres, while
    /// Create_Click uses it for the transaction group, the intersector and wall creation.
    /// </summary>
    private readonly Document _doc;
    private readonly List<Ceiling> _ceilings;
    /// <summary>
    /// Index-aligned with WallTypeCombo's items, so the combo's SelectedIndex picks the WallType
    /// directly in Create_Click.
    /// </summary>
    private List<WallType> _wallTypes;
    /// <summary>
    /// Unit the user types lengths in; TryLen converts from it to internal feet. Millimetres when
    /// there is no document or the unit lookup throws.
    /// </summary>
    private ForgeTypeId _lengthUnit;

    // Where to look and what to take the bulkhead up to.
    private List<ModelSourceChoice> _sources;
    /// <summary>
    /// Bound to SourceCombo and TargetCombo as objects, so Create_Click reads the chosen entries
    /// back through SelectedItem.
    /// </summary>
    private List<AttachTargetChoice> _targets;

    // (label, WallLocationLine value) — the first entry is the default.
    private static readonly (string, int)[] Locations =
    {
        ("Finish Face: Exterior (recommended)", 2), // WallLocationLine.FinishFaceExterior
        ("Wall Centerline", 0), // WallLocationLine.WallCenterline
        ("Core Centerline", 1), // WallLocationLine.CoreCenterline
        ("Finish Face: Interior", 3), // WallLocationLine.FinishFaceInterior
        ("Core Face: Exterior", 4), // WallLocationLine.CoreExterior
        ("Core Face: Interior", 5), // WallLocationLine.CoreInterior
    };

    public BulkheadWindow(Document doc, List<Ceiling> ceilings)
    {
        InitializeComponent();
        Icon = AppIcon.Source;
        WindowFit.ToScreen(this);

        _doc = doc;
        // A null list is treated as empty, so the count, the label and the ceiling loop never see
        // null.
        _ceilings = ceilings ?? new List<Ceiling>();
        SelInfo.Text = _ceilings.Count + " ceiling(s) selected.";
        if(_ceilings.Count == 0)
            SelInfo.Text =
                "Nothing selected — pick ceilings in the model, close this and run the tool again.";

        _wallTypes = new List<WallType>();
        if(_doc != null)
        {
            // Basic wall types only, sorted by name; the fallback below lists every wall type when
            // the document has no basic ones.
            _wallTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(WallType)).Cast<WallType>()
                .Where(t => t.Kind == WallKind.Basic)
                .OrderBy(t => t.Name)
                .ToList();
            // Fall back to every wall type rather than an empty list.
            if(_wallTypes.Count == 0)
                _wallTypes = new FilteredElementCollector(doc)
                    .OfClass(typeof(WallType)).Cast<WallType>()
                    .OrderBy(t => t.Name).ToList();
        }

        // Names are shown in the same order as _wallTypes, so the selected index maps straight
        // back to the type.
        WallTypeCombo.ItemsSource = _wallTypes.Select(t => t.Name).ToList();
        if(_wallTypes.Count > 0) WallTypeCombo.SelectedIndex = 0;

        LocationCombo.ItemsSource = Locations.Select(l => l.Item1).ToList();
        LocationCombo.SelectedIndex = 0;
        RoomBoundCombo.ItemsSource = new List<string> { "Yes (recommended)", "No" };
        RoomBoundCombo.SelectedIndex = 0;

        _sources = WallSplitter.GetModelSources(_doc);
        _targets = WallSplitter.GetAttachTargets();
        SourceCombo.ItemsSource = _sources;
        SourceCombo.SelectedIndex = 0;
        TargetCombo.ItemsSource = _targets;
        TargetCombo.SelectedIndex = 0;

        // Creating needs at least one ceiling; with none, only Cancel is useful.
        CreateButton.IsEnabled = _ceilings.Count > 0;

        // Without a document, millimetres are kept and UnitHint is left as it is.
        if(_doc == null) { _lengthUnit = UnitTypeId.Millimeters; return; }
        try
        {
            // The project's length format, so the base offset and top gap are read in the unit the
            // project displays.
            _lengthUnit = doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
            UnitHint.Text = "Base lifts the wall off the lower ceiling; top gap stops it short of " +
                "the higher ceiling. Units: " + LabelUtils.GetLabelForUnit(_lengthUnit) + ".";
        }
        catch
        {
            _lengthUnit = UnitTypeId.Millimeters;
        }
    }

    /// <summary>
    /// Reads a text box as a length and returns it in feet. Blank is valid and gives zero;
    /// non-numeric text returns false so Create_Click can stop. With millimetres, "300" gives 300 /
    /// 304.8 ≈ 0.984 ft. If the conversion throws, the typed number is taken as feet unchanged.
    /// </summary>
    private bool TryLen(System.Windows.Controls.TextBox box, out double feet)
    {
        feet = 0.0;
        string s = (box.Text ?? string.Empty).Trim();
        if(s.Length == 0) return true;
        double v;
        if(!double.TryParse(s, out v)) return false;
        try { feet = UnitUtils.ConvertToInternalUnits(v, _lengthUnit); }
        catch { feet = v; }
        return true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the window and returns false from ShowDialog.
        DialogResult = false;
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        // Also covers an empty wall type list, where SelectedIndex is -1.
        if(WallTypeCombo.SelectedIndex < 0 || WallTypeCombo.SelectedIndex >= _wallTypes.Count)
        {
            MessageBox.Show("Choose a wall type.", "PELBEZA — ARCH",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        WallType wt = _wallTypes[WallTypeCombo.SelectedIndex];

        // Math.Max turns a missing selection (-1) into the first, default entry; Item2 is the
        // integer later written to the wall's location line parameter.
        int location = Locations[Math.Max(0, LocationCombo.SelectedIndex)].Item2;
        double half = wt.Width / 2.0;

        double baseOffset, topGap;
        if(!TryLen(BaseOffsetBox, out baseOffset) || !TryLen(TopGapBox, out topGap))
        {
            MessageBox.Show("Base offset and top gap must be numbers (or left blank).", "PELBEZA — ARCH");
            return;
        }

        // Only an explicit "No" (index 1) turns room bounding off; no selection leaves it on.
        bool roomBound = RoomBoundCombo.SelectedIndex != 1;

        // Shift of the location line from the ceiling edge, along the edge's
        // outward direction: exterior faces move in by half the wall width,
        // interior faces move out by half, centerlines stay on the edge.
        double shift = 0.0;
        // A wall 0.5 ft wide gives half = 0.25, so both exterior options give shift -0.25, both
        // interior options +0.25, and the centerlines 0.
        switch(location)
        {
            case 2: // WallLocationLine.FinishFaceExterior
            case 4: // WallLocationLine.CoreExterior
                shift = -half;
                break;
            case 3: // WallLocationLine.FinishFaceInterior
            case 5: // WallLocationLine.CoreInterior
                shift = half;
                break;
            default: // WallLocationLine.WallCenterline / CoreCenterline
                shift = 0.0;
                break;
        }

        ModelSourceChoice source = SourceCombo.SelectedItem as ModelSourceChoice;
        AttachTargetChoice target = TargetCombo.SelectedItem as AttachTargetChoice;
        if(source == null || target == null)
        {
            MessageBox.Show("Choose where to look and what to take the bulkhead up to.", "PELBEZA — ARCH");
            return;
        }
        // A link source has to be loaded before anything in it can be probed.
        if(!source.IsHost && !source.IsLoaded)
        {
            MessageBox.Show("That link is not loaded, so nothing in it can be found. " +
                    "Reload it in Manage Links, or pick another.", "PELBEZA — ARCH",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Target category ids in the numeric form ElementSelection.ToIdValue gives, passed down to
        // MeasureHitHeight with every probe.
        HashSet<long> catIds = new HashSet<long>(
            target.Categories.Select(c =>
                ElementSelection.ToIdValue(new ElementId(c))));
        // Report counters: failed counts segments whose creation threw, noBoundary edges with no
        // segments, tooThin and tooShort skipped segments, badGeometry skipped ceilings.
        int failed = 0;
        string firstFailure = null;
        int noBoundary = 0, tooThin = 0, tooShort = 0, badGeometry = 0;
        List<ElementId> created = new List<ElementId>();
        // Installed below as the transaction's failures preprocessor; its Errors and Warnings
        // lists feed the final message.
        WallSplitter.FailureCollector pre = new WallSplitter.FailureCollector();
        bool rolledBack = false;

        // The group ends either assimilated into one undo step or rolled back entirely, scan view
        // included.
        using(TransactionGroup tg = new TransactionGroup(_doc, "PELBEZA - Ceiling Bulkheads"))
        {
            tg.Start();

            // A 3D view showing only the categories asked for; the same view
            // serves the host model and every link.
            string viewNote;
            View3D work = WallSplitter.CreateScanView(_doc, target.Categories, source, out viewNote);
            // Without a view nothing can be probed, so the group is rolled back and the reason
            // returned in viewNote is shown.
            if(work == null)
            {
                try { tg.RollBack(); }
                catch { }
                MessageBox.Show(viewNote, "PELBEZA — ARCH");
                return;
            }

            // Host and linked models need different intersector setups; one
            // intersector then serves every ceiling.
            Autodesk.Revit.DB.ReferenceIntersector ri;
            // Host source: hits are filtered by the target categories. Link source: the
            // intersector targets the link instance and looks inside links; category matching is
            // then left to the catIds passed with each probe.
            if(source.IsHost)
            {
                ElementFilter filter = new ElementMulticategoryFilter(target.Categories);
                ri = new ReferenceIntersector(filter, FindReferenceTarget.Face, work);
                ri.FindReferencesInRevitLinks = false;
            }
            else
            {
                ri = new ReferenceIntersector(new List<ElementId> { source.LinkInstanceId },
                    FindReferenceTarget.Face, work);
                ri.FindReferencesInRevitLinks = true;
            }

            using(Transaction t = new Transaction(_doc, "PELBEZA - Ceiling Bulkheads"))
            {
                t.Start();
                FailureHandlingOptions fho = t.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(pre);
                // Failures raised during a rollback are cleared instead of being kept for display.
                fho.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(fho);

                foreach(Ceiling c in _ceilings)
                {
                    // Footprint edges, flat bottom, top and plan centre, all
                    // read from the ceiling's geometry.
                    List<Curve> edges;
                    double cbz;
                    double ctz;
                    XYZ cc;
                    // A ceiling without a bounding box, geometry or downward planar face is
                    // counted once as unreadable and skipped.
                    if(!CeilingFaces(c, out edges, out cbz, out ctz, out cc))
                    {
                        badGeometry += 1;
                        continue;
                    }

                    // The level's ProjectElevation is the wall's zero offset.
                    Level level = _doc.GetElement(c.LevelId) as Level;
                    if(level == null) { badGeometry += 1; continue; }
                    // The wall's base offset below is computed relative to this elevation.
                    double lz = level.ProjectElevation;

                    foreach(Curve rawEdge in edges)
                    {
                        // Start-to-end chord flattened to plan; for a curved edge this is the
                        // chord, not the tangent. Edges with no length in plan are skipped.
                        XYZ dir = rawEdge.GetEndPoint(1) - rawEdge.GetEndPoint(0);
                        dir = new XYZ(dir.X, dir.Y, 0.0);
                        if(dir.GetLength() < 0.000001) continue;
                        dir = dir.Normalize();
                        // Perpendicular to the edge in plan, pointing away from the ceiling's
                        // material: the edges follow the downward face, so seen from above the
                        // ceiling lies to the right of every edge, inner loops included.
                        XYZ outward = new XYZ(-dir.Y, dir.X, 0.0);

                        // Local copies captured by the sampling lambda below.
                        double bZ = cbz;
                        double tZ = ctz;
                        XYZ nn = outward;
                        // SampleCurve calls HigherAt along the edge and returns segments with
                        // Start, End and a height Value; an empty result counts the edge as having
                        // nothing found.
                        List<CurveSegment> segs = CurveSampler.SampleCurve(rawEdge,
                            pt => HigherAt(_doc, ri, source, catIds, pt, nn, bZ, tZ));
                        if(segs.Count == 0)
                        {
                            noBoundary += 1;
                            continue;
                        }

                        foreach(CurveSegment sg in segs)
                        {
                            try
                            {
                                // Bottom at 9 ft, base offset 0.5, top gap 0.1 and Value 12 give
                                // lower 9.5 and height 12 - 9.5 - 0.1 = 2.4 ft; heights of 0.001
                                // ft or less count as too thin.
                                double lower = cbz + baseOffset;
                                double wallHeight = sg.Value - lower - topGap;
                                if(wallHeight <= 0.001) { tooThin += 1; continue; }

                                Curve sub = ShiftedSub(rawEdge, sg.Start, sg.End, outward, shift, lz);
                                // A null curve or one under 0.02 ft counts as too short.
                                if(sub == null || sub.Length < 0.02)
                                {
                                    tooShort += 1;
                                    continue;
                                }

                                // Height overload: baseOffset and height are both
                                // relative to the level.
                                Wall w = Wall.Create(_doc, sub, wt.Id, c.LevelId,
                                    wallHeight, lower - lz, false, false);
                                // Recorded before the parameter sets, so the count after commit
                                // sees this wall even if those sets are refused.
                                created.Add(w.Id);
                                // Location line and room bounding; a refusal
                                // here leaves the wall as created.
                                try
                                {
                                    Parameter plp = w.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM);
                                    if(plp != null && !plp.IsReadOnly) plp.Set(location);
                                }
                                catch { }
                                try
                                {
                                    Parameter rbp = w.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING);
                                    if(rbp != null && !rbp.IsReadOnly) rbp.Set(roomBound ? 1 : 0);
                                }
                                catch { }
                            }
                            catch(Exception ex)
                            {
                                // Any exception while creating or shaping this segment counts
                                // once; only the first message is kept for the report.
                                failed += 1;
                                if(firstFailure == null) firstFailure = ErrorMessages.SummarizeException(ex);
                            }
                        }
                    }
                }

                // Anything but a clean commit means Revit rolled the run back.
                if(t.Commit() != TransactionStatus.Committed) rolledBack = true;
            }

            // Rolling back the group also discards the scan view; on success the view is deleted
            // first, so only the walls remain in the assimilated undo step.
            if(rolledBack)
            {
                try { tg.RollBack(); }
                catch { }
            }
            else
            {
                WallSplitter.DeleteScanView(_doc, work, true);
                tg.Assimilate();
            }
        }

        // Count the walls that still exist after the commit.
        int kept = 0;
        // Walls Revit deleted while resolving failures at commit no longer resolve to valid
        // elements; only live ones are kept.
        if(!rolledBack)
        {
            foreach(ElementId wid in created)
            {
                Element w = null;
                try { w = _doc.GetElement(wid); }
                catch { w = null; }
                if(w != null && w.IsValidObject) kept += 1;
            }
        }
        // 10 created with 8 still valid gives taken = 2; after a rollback nothing is reported as
        // taken.
        int taken = rolledBack ? 0 : created.Count - kept;

        string where = source.IsHost ? "this model" : source.Label;

        List<string> notes = new List<string>();
        if(failed > 0)
            notes.Add("Refused by Revit: " + failed + (firstFailure != null ? " (" + firstFailure + ")" : ""));
        if(taken > 0)
            notes.Add("Removed again by Revit while it finished the run: " + taken);
        if(tooThin > 0)
            notes.Add("Too short vertically (base offset + top gap leave no height): " + tooThin);
        if(tooShort > 0)
            notes.Add("Too short along the edge to build: " + tooShort);
        if(badGeometry > 0)
            notes.Add("Ceiling geometry unreadable: " + badGeometry);
        if(noBoundary > 0)
            notes.Add("Edges with nothing found beside or above them: " + noBoundary +
                "  (searched for " + target.Label.ToLowerInvariant() + " in " + where +
                ". If what is above is in a linked model, pick that link; if it is a " +
                "slab or a beam, pick a wider option.)");

        string msg;
        // Message priority: rollback, then walls kept with any notes, then notes alone, then a
        // plain nothing-found message.
        if(rolledBack)
        {
            msg = "Created 0 bulkhead wall(s). Revit refused the run, so nothing was changed.";
            // At most the first three recorded errors are listed.
            if(pre.Errors.Count > 0)
                msg += "\n\n" + string.Join("\n", pre.Errors.Take(3));
        }
        else if(kept > 0)
        {
            msg = "Created " + kept + " bulkhead wall(s), aligned to the ceiling edges." +
                (notes.Count > 0 ? "\n\n" + string.Join("\n", notes) : "");
        }
        else if(notes.Count > 0)
        {
            msg = "Created 0 bulkhead wall(s).\n\n" + string.Join("\n", notes);
        }
        else
        {
            msg = "Nothing was found beside or above the selected ceiling(s) (searched for " +
                target.Label.ToLowerInvariant() + " in " + where + ").";
        }
        // Warnings the failure collector recorded and dismissed.
        if(!rolledBack && pre.Warnings.Count > 0)
        {
            // At most four warning kinds are listed; six give four lines and "...and 2 more."
            msg += "\n\nRevit warnings, recorded and dismissed (" + pre.Warnings.Count + " kind(s)):\n  - "
                + string.Join("\n  - ", pre.Warnings.Take(4))
                + (pre.Warnings.Count > 4 ? "\n  ...and " + (pre.Warnings.Count - 4) + " more." : "");
        }
        MessageBox.Show(msg, "PELBEZA — ARCH",
            MessageBoxButton.OK, rolledBack ? MessageBoxImage.Warning : MessageBoxImage.Information);
        // The dialog closes as accepted whatever the outcome, once the report has been shown.
        DialogResult = true;
    }

    // Height of the nearest structure above a point on a ceiling edge. Two
    // samples: one just outside the edge, measured up from the ceiling bottom,
    // and one on the edge, measured up from the ceiling top. Of the hits above
    // the ceiling bottom, the lower one wins; NaN when neither finds anything.
    private static double HigherAt(Document doc, ReferenceIntersector ri, ModelSourceChoice source,
        HashSet<long> catIds, XYZ pt, XYZ outward, double bottomZ, double topZ)
    {
        // NaN means no valid hit yet.
        double best = double.NaN;
        // 0.16 ft out from the edge in plan; the z is left at 0 because MeasureHitHeight is given
        // the height to measure from.
        XYZ beside = new XYZ(pt.X + outward.X * 0.16, pt.Y + outward.Y * 0.16, 0.0);
        XYZ onEdge = new XYZ(pt.X, pt.Y, 0.0);
        double besideZ = WallSplitter.MeasureHitHeight(doc, ri, source, catIds, beside, bottomZ);
        double overZ = WallSplitter.MeasureHitHeight(doc, ri, source, catIds, onEdge, topZ);
        // Hits at or within 0.001 ft of the ceiling bottom are discarded. With bottom 9, besideZ
        // 12 and overZ 11, the result is 11; with besideZ NaN and overZ 12, it is 12.
        foreach(double z in new[] { besideZ, overZ })
        {
            if(double.IsNaN(z) || z <= bottomZ + 0.001) continue;
            if(double.IsNaN(best) || z < best) best = z;
        }
        return best;
    }

    // The bulkhead curve over [t0, t1] of the ceiling edge, moved along `n`
    // (the edge's outward direction) by `shift` so the chosen location line
    // lands where it should, and laid flat at z = lz (walls are level-relative;
    // the caller passes base offset + height).
    private static Curve ShiftedSub(Curve edge, double t0, double t1, XYZ n, double shift, double lz)
    {
        // t0 and t1 are normalized parameters along the edge.
        XYZ p0 = edge.Evaluate(t0, true);
        // Evaluated with normalized parameters, so t0 and t1 run from 0 to 1 along the edge.
        XYZ p1 = edge.Evaluate(t1, true);
        // A line is rebuilt from its shifted end points; an end-to-end distance under 0.0001 ft
        // returns null, which the caller counts as too short.
        if(edge is Line)
        {
            XYZ a = new XYZ(p0.X + n.X * shift, p0.Y + n.Y * shift, lz);
            XYZ b = new XYZ(p1.X + n.X * shift, p1.Y + n.Y * shift, lz);
            if(a.DistanceTo(b) < 0.0001) return null;
            return Line.CreateBound(a, b);
        }
        // Curved edges: bound a clone of the edge, then move it sideways and down to lz.
        try
        {
            // Normalized t values are mapped onto raw parameters: s = 0, e = 10, t0 = 0.2 and t1 =
            // 0.5 bound the piece to [2, 5].
            double s = edge.GetEndParameter(0);
            double e = edge.GetEndParameter(1);
            Curve piece = edge.Clone();
            piece.MakeBound(s + t0 * (e - s), s + t1 * (e - s));
            // The bottom face is horizontal, so its edges are flat and lifting by lz minus the
            // start point's z puts the whole piece at lz.
            return piece.CreateTransformed(
                Transform.CreateTranslation(new XYZ(n.X * shift, n.Y * shift, lz - piece.GetEndPoint(0).Z))
            );
        }
        catch
        {
            // A curve that can't be bounded or moved returns null and is counted as too short.
            return null;
        }
    }

    // The ceiling's lowest downward-facing planar face gives the edges and the
    // bottom; the bounding box gives the top and the plan centre.
    private static bool CeilingFaces(Ceiling c, out List<Curve> edges, out double bottomZ,
        out double topZ, out XYZ center)
    {
        edges = null;
        bottomZ = 0.0;
        topZ = 0.0;
        center = XYZ.Zero;

        // The model bounding box; a ceiling without one can't be read.
        BoundingBoxXYZ bb = c.get_BoundingBox(null);
        if(bb == null) return false;
        topZ = bb.Max.Z;
        // Plan midpoint of the bounding box, with z left at 0.
        center = new XYZ((bb.Min.X + bb.Max.X) * 0.5, (bb.Min.Y + bb.Max.Y) * 0.5, 0.0);

        // No references, visible geometry only, medium detail.
        Options opt = new Options
        {
            ComputeReferences = false,
            IncludeNonVisibleObjects = false,
            DetailLevel = ViewDetailLevel.Medium
        };
        GeometryElement geo = c.get_Geometry(opt);
        if(geo == null) return false;

        PlanarFace lowest = null;
        double lowestZ = double.MaxValue;
        foreach(GeometryObject obj in geo)
        {
            Solid solid = obj as Solid;
            if(solid == null || solid.Faces.IsEmpty) continue;
            foreach(Face face in solid.Faces)
            {
                PlanarFace pf = face as PlanarFace;
                // A normal with Z below -0.99 picks near-horizontal downward faces; among several,
                // the lowest origin wins and ties keep the first found.
                if(pf != null && pf.FaceNormal.Z < -0.99 && pf.Origin.Z < lowestZ)
                {
                    lowestZ = pf.Origin.Z;
                    lowest = pf;
                }
            }
        }
        if(lowest == null) return false;

        bottomZ = lowestZ;
        edges = new List<Curve>();
        // Outer and inner loops are both taken; an edge that can't be turned into a curve is
        // skipped silently.
        foreach(EdgeArray loop in lowest.EdgeLoops)
        {
            foreach(Edge edge in loop)
            {
                try { edges.Add(edge.AsCurveFollowingFace(lowest)); }
                catch { }
            }
        }
        // True only when at least one edge curve was read.
        return edges.Count > 0;
    }
}
