/*
 * Classifies pipe or duct instances by their geometric elevation against a chosen level and then
 * retypes them, or re-hosts them onto the level their geometry belongs to, inside a Revit
 * transaction. The constructor loads levels and curve types once, and Rebuild then collects the
 * wanted elements into ElemRow records that drive the grid, the counters and every action. The
 * assign and split actions both go through CommitTypeChange, and both level-fix buttons go through
 * FixLevels. Each committed action replaces the single undo list that UndoButton_Click replays in
 * its own transaction. A _loading flag stops selection-change handlers from rebuilding while
 * combos are being filled in code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using ElementPlacement;
using Microsoft.Win32;

namespace PELBEZA.UI
{
    /// <summary>
    /// Justification of a routing network: compare every Pipe / Duct (and every fitting) against a chosen
    /// level's elevation, then swap every element's TYPE in the running project accordingly — e.g. so that
    /// below-ground geometry carries the underground-rated type and above-ground geometry the standard one.
    ///
    /// One panel, driven by <see cref="DisciplineSpec"/>: the same tab logic that
    /// retypes pipes retypes ducts, because both MEP types share the same base class and the same routing
    /// preferences — only the categories, the type classes and the wording differ.
    /// </summary>
    public partial class JustificationPanel : UserControl
    {
        /// <summary>Everything that differs between Pipework and Ductwork.</summary>
        public class DisciplineSpec
        {
            public string Name;          // "Pipework" / "Ductwork"
            public string TypeNoun;      // "pipe type" / "duct type"
            public string CurveNoun;     // "pipe" / "duct"
            public string CurveLabelPlural;
            /// <summary>
            /// Collected with OfClass and then cast to MEPCurveType in LoadStaticInputs, so this
            /// must be a class deriving from MEPCurveType.
            /// </summary>
            public Type TypeClass;
            /// <summary>
            /// Used both to collect elements and to set ElemRow.IsCurve, and only rows with IsCurve
            /// get the chosen type directly in CommitTypeChange.
            /// </summary>
            public BuiltInCategory[] CurveCategories;
            /// <summary>
            /// Only rows in this category can be retyped through Routing Preferences; rows in the
            /// accessory or extra category are always skipped by CommitTypeChange.
            /// </summary>
            public BuiltInCategory FittingCategory;
            public BuiltInCategory AccessoryCategory;
            /// <summary>
            /// INVALID means the discipline has no extra category: ApplySpecLabels leaves its
            /// checkbox as the markup defines it and WantedCategories never adds it.
            /// </summary>
            public BuiltInCategory ExtraCategory = BuiltInCategory.INVALID;
            public string ExtraLabel = "";
            /// <summary>
            /// A category missing from this map falls back to the Revit category name in
            /// CategoryLabel.
            /// </summary>
            public Dictionary<BuiltInCategory, string> Labels = new Dictionary<BuiltInCategory, string>();

            /// <summary>
            /// Leaves ExtraCategory at INVALID, so pipework has no extra category and collects only
            /// curves, fittings and accessories.
            /// </summary>
            public static DisciplineSpec Pipes()
            {
                return new DisciplineSpec
                {
                    Name = "Pipework",
                    TypeNoun = "pipe type",
                    CurveNoun = "pipe",
                    CurveLabelPlural = "Pipes",
                    TypeClass = typeof(PipeType),
                    CurveCategories = new[] { BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexPipeCurves },
                    FittingCategory = BuiltInCategory.OST_PipeFitting,
                    AccessoryCategory = BuiltInCategory.OST_PipeAccessory,
                    Labels = new Dictionary<BuiltInCategory, string>
                    {
                        { BuiltInCategory.OST_PipeCurves,      "Pipe" },
                        { BuiltInCategory.OST_FlexPipeCurves,  "Flex pipe" },
                        { BuiltInCategory.OST_PipeFitting,     "Fitting" },
                        { BuiltInCategory.OST_PipeAccessory,   "Accessory" }
                    }
                };
            }

            /// <summary>
            /// Adds air terminals as the extra category; they are listed and counted, but as
            /// neither curves nor the fitting category they are skipped when types are changed.
            /// </summary>
            public static DisciplineSpec Ducts()
            {
                return new DisciplineSpec
                {
                    Name = "Ductwork",
                    TypeNoun = "duct type",
                    CurveNoun = "duct",
                    CurveLabelPlural = "Ducts",
                    TypeClass = typeof(DuctType),
                    CurveCategories = new[] { BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FlexDuctCurves },
                    FittingCategory = BuiltInCategory.OST_DuctFitting,
                    AccessoryCategory = BuiltInCategory.OST_DuctAccessory,
                    ExtraCategory = BuiltInCategory.OST_DuctTerminal,
                    ExtraLabel = "Air terminals",
                    Labels = new Dictionary<BuiltInCategory, string>
                    {
                        { BuiltInCategory.OST_DuctCurves,      "Duct" },
                        { BuiltInCategory.OST_FlexDuctCurves,  "Flex duct" },
                        { BuiltInCategory.OST_DuctFitting,     "Fitting" },
                        { BuiltInCategory.OST_DuctAccessory,   "Accessory" },
                        { BuiltInCategory.OST_DuctTerminal,    "Air terminal" }
                    }
                };
            }
        }

        #region Small helper types

        /// <summary>
        /// One item per project level for both level combos; the fix combo also holds one IsAuto
        /// item that has no Id, Name or Elevation.
        /// </summary>
        public class LevelItem
        {
            public string Name { get; set; }
            public string Display { get; set; }
            public ElementId Id { get; set; }
            public double Elevation { get; set; }
            public bool IsAuto { get; set; }  // sentinel: "(auto) = level the geometry belongs to"
        }

        public class TypeItem
        {
            public string Name { get; set; }
            public ElementId Id { get; set; }
        }

        public class ElemRow
        {
            public ElementId ElementId;
            public long Id { get; set; }
            public string Category { get; set; }
            public double Z;                 // geometric elevation, decimal feet
            public string Zone { get; set; } // "Underground" / "Above ground"
            public string SystemType { get; set; }
            public string CurrentType { get; set; }
            public string RealElevText { get; set; }   // metres, what the user reasons in
            public string DeltaSelText { get; set; }   // metres from the selected comparison level
            public string RefLevelName { get; set; }
            public string OffRefText { get; set; }     // metres between the geometry and the hosting level
            public ElementId RefLevelId;
            /// <summary>
            /// InvalidElementId when the project has no levels; FindLevel then returns null and
            /// FixLevels counts the row under "no matching level".
            /// </summary>
            public ElementId SuggestedLevelId;
            public string LevelCheck { get; set; }
            /// <summary>
            /// True when a suggested level exists and the hosting level is missing from the level
            /// list or differs from the suggestion.
            /// </summary>
            public bool LevelMismatch { get; set; }
            public bool Fixable;             // the element actually exposes a settable level
            public bool IsCurve;
            public bool IsFitting;
        }

        /// <summary>
        /// A retype fills only OldType, and a level fix fills OldLevel plus OldOffset for curves;
        /// undo acts only on the ids that are set and valid.
        /// </summary>
        private class UndoEntry
        {
            public ElementId Id;
            public ElementId OldType;
            public ElementId OldLevel;       // null / invalid when the type was all that changed
            public double OldOffset;
            public bool HasOffset;
        }

        #endregion

        #region Fields

        private readonly Document _doc;
        private readonly DisciplineSpec _spec;
        private List<LevelItem> _levels = new List<LevelItem>();
        private List<ElemRow> _rows = new List<ElemRow>();
        /// <summary>
        /// Holds only the last committed action on this panel; it is replaced after each successful
        /// commit and cleared after an undo.
        /// </summary>
        private List<UndoEntry> _undo = new List<UndoEntry>();

        // Levels whose offset is ≤ this (decimal feet) are the same level for comparison/fix purposes.
        // MoveElement/ChangeType round-trips leave a few hundredths of a millimetre of residue, so the
        // tolerance must comfortably exceed that while staying far below any real level spacing.
        private const double Tol = 0.0032808398950131233; // 1 mm, decimal feet

        private const double Ft2M = 0.3048;                // decimal feet → metres
        /// <summary>
        /// Custom numeric format with explicit signs: 1.5 renders "+1.5", -0.25 renders "-0.25",
        /// and zero renders "0" with no sign.
        /// </summary>
        private const string Signed = "+0.###;-0.###;0";
        private const string ZoneUnder = "Underground";
        private const string ZoneAbove = "Above ground";
        /// <summary>
        /// The first item in the type filter combo; while it is selected, ApplyFilterAndCounts does
        /// not filter by current type.
        /// </summary>
        private const string AllTypes = "All types (used)";
        private const string AllSystems = "All systems (used)";
        /// <summary>
        /// Display text of the IsAuto fix target; FixLevels tests IsAuto rather than this text.
        /// </summary>
        private const string AutoLevel = "(auto)  the level the geometry belongs to";
        /// <summary>
        /// While true, the selection-change handlers return without rebuilding, so combos can be
        /// filled or reselected in code without triggering Rebuild or ApplyFilterAndCounts.
        /// </summary>
        private bool _loading;

        /// <summary>
        /// Tried in this order before the by-name lookup in LevelParamOf; the first one stored as
        /// an element id (and writable, when asked) wins.
        /// </summary>
        private static readonly BuiltInParameter[] LevelParamCandidates =
        {
            BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM,
            BuiltInParameter.FABRICATION_PART_LEVEL
        };

        #endregion

        #region Construction

        /// <summary>
        /// The inputs are loaded under _loading, so the initial combo selections cause no rebuild,
        /// and then Rebuild runs once if a document exists.
        /// </summary>
        public JustificationPanel(UIDocument uiDoc, DisciplineSpec spec)
        {
            InitializeComponent();
            // A null UIDocument leaves the panel with no document; no levels or types are loaded
            // and no elements are collected.
            _doc = uiDoc != null ? uiDoc.Document : null;
            // A null spec makes the panel behave as the pipework panel.
            _spec = spec ?? DisciplineSpec.Pipes();
            _loading = true;
            ApplySpecLabels();
            LoadStaticInputs();
            _loading = false;
            // Rebuild needs the level selection and the checkbox states, so it runs only after the
            // labels and static inputs are in place.
            if (_doc != null) Rebuild();
        }

        /// <summary>
        /// The two disciplines share this panel, so every noun, category list and label is configured here.
        /// </summary>
        private void ApplySpecLabels()
        {
            IncludeCurvesCheck.Content = _spec.CurveLabelPlural;
            // The extra checkbox is made visible only for a discipline that has an extra category.
            if (_spec.ExtraCategory != BuiltInCategory.INVALID)
            {
                IncludeExtraCheck.Content = _spec.ExtraLabel;
                IncludeExtraCheck.Visibility = System.Windows.Visibility.Visible;
            }
            AssignHeaderText.Text = "ASSIGN SELECTED TO A " + _spec.TypeNoun.ToUpperInvariant();
            AssignToLabel.Text = "to " + _spec.TypeNoun + ":";
            SplitHeaderText.Text = "OR SPLIT BY THE SELECTED LEVEL (all project " + _spec.TypeNoun + "s)";
            RetypeFittingsCheck.Content = "Also retype fittings — swap each elbow / tee / cross / transition to the family "
                + "type set in that " + _spec.TypeNoun + "'s Routing Preferences (accessories are never retyped)";
            FixHelpText.Text = "The geometry never moves: after the level swap the Offset is recalculated so the element "
                + "stays exactly where it is. A " + _spec.CurveNoun + " drawn at −9.000 m but hosted on Level 3 gets re-hosted "
                + "onto the lowest level at or below it.";
        }

        /// <summary>Stable data — populated once, survives every Refresh.</summary>
        private void LoadStaticInputs()
        {
            // Without a document every list stays empty, so the combos have no items and the
            // action buttons stay disabled.
            if (_doc == null)
            {
                _levels = new List<LevelItem>();
            }
            else
            {
                // Levels are sorted by ascending ProjectElevation; SuggestLevel depends on this
                // order to pick the highest level at or below an element.
                _levels = new FilteredElementCollector(_doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.ProjectElevation)
                    .Select(l => new LevelItem { Id = l.Id, Name = l.Name, Elevation = l.ProjectElevation,
                                                 Display = l.Name + "   (" + (l.ProjectElevation * Ft2M).ToString("0.###") + " m)" })
                    .ToList();
            }
            LevelCombo.ItemsSource = _levels;
            // Picks the level nearest zero, not the lowest: with levels at -3 m and +4 m, |-3| is
            // less than |4|, so the -3 m level is selected.
            if (_levels.Count > 0)
            {
                // Start on the level closest to elevation zero.
                LevelCombo.SelectedItem = _levels.OrderBy(l => Math.Abs(l.Elevation)).First();
            }

            // Fixing lists the same levels plus an "(auto)" option at the front.
            var fixTargets = new List<LevelItem>
            {
                new LevelItem { IsAuto = true, Display = AutoLevel }
            };
            // Copies of the level items with a "force →" prefix; IsAuto stays false on these, so
            // FixLevels re-hosts onto that exact level.
            fixTargets.AddRange(_levels.Select(l => new LevelItem
            {
                Id = l.Id, Name = l.Name, Elevation = l.Elevation, Display = "force → " + l.Display
            }));
            FixLevelCombo.ItemsSource = fixTargets;
            // Index 0 is the "(auto)" entry, so a fix re-hosts each element onto its own suggested
            // level unless the user picks a level.
            FixLevelCombo.SelectedIndex = 0;

            // Lists every type of the discipline's type class in the project, sorted by name,
            // whether or not any element uses it.
            var types = _doc == null ? new List<TypeItem>() : new FilteredElementCollector(_doc)
                .OfClass(_spec.TypeClass)
                .Cast<MEPCurveType>()
                .OrderBy(t => t.Name)
                .Select(t => new TypeItem { Id = t.Id, Name = t.Name })
                .ToList();
            AssignTypeCombo.ItemsSource = types;
            // Each type combo gets its own copy of the list rather than sharing one list instance.
            UndergroundTypeCombo.ItemsSource = types.ToList();
            AboveTypeCombo.ItemsSource = types.ToList();
        }

        #endregion

        #region Analysis

        /// <summary>Geometric elevation (decimal feet) of an element, or null if not determinable.</summary>
        private static double? ElemZ(Element el)
        {
            // Null means the element has no measurable elevation, and Rebuild then leaves it out
            // of the rows.
            if (el == null) return null;
            // A curve's elevation is the mean of its two end points: ends at Z = 2 ft and Z = 4 ft
            // give 3 ft.
            if (el.Location is LocationCurve lc && lc.Curve != null)
                return (lc.Curve.GetEndPoint(0).Z + lc.Curve.GetEndPoint(1).Z) / 2.0;
            if (el.Location is LocationPoint lp && lp.Point != null) return lp.Point.Z;
            // Elements with neither a curve nor a point location fall back to the vertical centre
            // of their model bounding box, or null if they have none.
            var bb = el.get_BoundingBox(null);
            return bb == null ? (double?)null : (bb.Min.Z + bb.Max.Z) / 2.0;
        }

        /// <summary>
        /// Highest candidate level at or below the element's geometric elevation.  Falls back to the lowest
        /// level if the element sits below everything, so nothing is ever left unassigned.
        /// </summary>
        private LevelItem SuggestLevel(double z)
        {
            if (_levels.Count == 0) return null;
            LevelItem below = null;
            // Levels at 0, 10 and 20 ft with z = 9.999: 10 <= 9.999 + Tol holds, so the 10 ft
            // level is the last match; z = -5 matches nothing and falls back to the first (lowest)
            // level.
            foreach (var l in _levels)
                if (l.Elevation <= z + Tol) below = l;   // ascending order → last match is the highest
            return below ?? _levels[0];
        }

        private LevelItem FindLevel(ElementId id)
        {
            // Returns null for an invalid id and for any id that is not one of the levels loaded
            // at construction.
            if (id == null || id.Equals(ElementId.InvalidElementId)) return null;
            return _levels.FirstOrDefault(l => l.Id.Equals(id));
        }

        /// <summary>
        /// A level parameter of the element stored as an element id; when <paramref name="writableOnly"/> is set,
        /// only one that can be written.
        /// </summary>
        private static Parameter LevelParamOf(Element el, bool writableOnly)
        {
            // The fixed built-in parameters are tried first, and only an element-id parameter
            // (writable, when writableOnly is set) qualifies.
            foreach (var bip in LevelParamCandidates)
            {
                Parameter p = el.get_Parameter(bip);
                if (p != null && p.StorageType == StorageType.ElementId && (!writableOnly || !p.IsReadOnly))
                    return p;
            }
            // By-name fallback: "Reference Level" is looked up before "Level", and the same
            // storage and writability checks apply.
            Parameter byName = el.LookupParameter("Reference Level") ?? el.LookupParameter("Level");
            if (byName != null && byName.StorageType == StorageType.ElementId && (!writableOnly || !byName.IsReadOnly))
                return byName;
            return null;
        }

        /// <summary>The element's hosting level: a curve's reference level, else its level parameter, else its LevelId.</summary>
        private static ElementId RefLevelIdOf(Element el)
        {
            if (el is MEPCurve c)
            {
                // Reading ReferenceLevel can throw, and a failure just moves on to the level
                // parameter and then to LevelId.
                try { var l = c.ReferenceLevel; if (l != null) return l.Id; } catch { }
            }
            Parameter p = LevelParamOf(el, false);
            if (p != null)
            {
                ElementId lid = p.AsElementId();
                if (lid != null && !lid.Equals(ElementId.InvalidElementId)) return lid;
            }
            // LevelId is the last resort; if reading it throws, the element is treated as having
            // no hosting level.
            try { return el.LevelId; } catch { return ElementId.InvalidElementId; }
        }

        private static bool CanSetLevel(Element el)
        {
            // Every MEPCurve counts as settable because FixLevels re-hosts curves through
            // ReferenceLevel; other elements need a writable level parameter.
            return el is MEPCurve || LevelParamOf(el, true) != null;
        }

        private List<BuiltInCategory> WantedCategories()
        {
            var list = new List<BuiltInCategory>();
            // Both curve categories (rigid and flexible) are added together under the one curves
            // checkbox.
            if (IncludeCurvesCheck.IsChecked == true) list.AddRange(_spec.CurveCategories);
            if (IncludeFittingsCheck.IsChecked == true) list.Add(_spec.FittingCategory);
            if (IncludeAccessoriesCheck.IsChecked == true) list.Add(_spec.AccessoryCategory);
            if (_spec.ExtraCategory != BuiltInCategory.INVALID)
                if (IncludeExtraCheck.IsChecked == true) list.Add(_spec.ExtraCategory);
            return list;
        }

        /// <summary>Collects the wanted element instances (element instances only — never types).</summary>
        private IEnumerable<Element> CollectElements()
        {
            var cats = WantedCategories();
            // With no category ticked, the result is empty, so Rebuild produces no rows and every
            // count is zero.
            if (cats.Count == 0 || _doc == null) return new List<Element>();

            FilteredElementCollector coll;
            // Active-view scope is used only when the checkbox is ticked and a view is active; if
            // the view-scoped collector cannot be built, the whole document is collected instead.
            if (ActiveViewCheck.IsChecked == true && _doc.ActiveView != null)
            {
                try { coll = new FilteredElementCollector(_doc, _doc.ActiveView.Id); }
                catch { coll = new FilteredElementCollector(_doc); }
            }
            else coll = new FilteredElementCollector(_doc);

            // ElementMulticategoryFilter matches any of the ticked categories, and
            // WhereElementIsNotElementType keeps only placed instances.
            return coll.WherePasses(new ElementMulticategoryFilter(cats))
                       .WhereElementIsNotElementType()
                       .ToElements();
        }

        private static BuiltInCategory BicOf(Element el)
        {
            // Elements without a category, or whose category cannot report a built-in value, map
            // to INVALID, which matches no spec category or label.
            if (el.Category == null) return BuiltInCategory.INVALID;
            try { return el.Category.BuiltInCategory; } catch { return BuiltInCategory.INVALID; }
        }

        private string CategoryLabel(Element el)
        {
            string label;
            if (_spec.Labels.TryGetValue(BicOf(el), out label)) return label;
            return el.Category == null ? "(none)" : el.Category.Name;
        }

        /// <summary>
        /// System (pipe system type / duct system type) of an element, so a model can be split per system.
        /// Curves expose it directly; fittings/accessories do not, so fall back to their connectors.
        /// </summary>
        private string SystemTypeName(Element el)
        {
            // A curve reports its system directly; a curve with no system falls through to the
            // connector search below, which applies only to family instances.
            if (el is MEPCurve mc && mc.MEPSystem != null) return SystemLabel(mc.MEPSystem);

            if (el is FamilyInstance fi && fi.MEPModel != null)
            {
                try
                {
                    var cm = fi.MEPModel.ConnectorManager;
                    if (cm != null)
                        foreach (Connector conn in cm.Connectors)
                        {
                            MEPSystem sys = conn.MEPSystem; // same System base class for pipe and duct systems
                            if (sys != null) return SystemLabel(sys);
                        }
                }
                catch { }
            }
            return "(unassigned)";
        }

        private string SystemLabel(MEPSystem sys)
        {
            // The system's type name is preferred; the system's own name is used only when the
            // type name is empty or missing.
            Element symbol = _doc.GetElement(sys.GetTypeId());
            if (symbol != null && symbol.Name != null && symbol.Name.Length > 0) return symbol.Name;
            return (sys.Name != null && sys.Name.Length > 0) ? sys.Name : "(unassigned)";
        }

        private string CurrentTypeName(Element el)
        {
            Element symbol = _doc.GetElement(el.GetTypeId());
            // An element whose type cannot be found gets an empty name, which RefillFilter leaves
            // out of the type filter.
            return symbol == null ? "" : symbol.Name;
        }

        private void Rebuild()
        {
            // With no comparison level selected, elevation zero is used as the dividing line.
            double selZ = LevelCombo.SelectedItem is LevelItem li ? li.Elevation : 0;

            _rows = new List<ElemRow>();
            foreach (Element el in CollectElements())
            {
                double? z = ElemZ(el);
                // Elements without an elevation get no row, so they are not counted and no action
                // touches them.
                if (z == null) continue;

                BuiltInCategory bic = BicOf(el);
                ElementId refId = RefLevelIdOf(el);
                LevelItem refLev = FindLevel(refId);
                LevelItem sugLev = SuggestLevel(z.Value);

                bool canSet = CanSetLevel(el);
                // No suggestion means no levels exist, which is reported as its own status rather
                // than as a mismatch.
                bool isMismatch = sugLev != null && (refLev == null || !refLev.Id.Equals(sugLev.Id));
                string check;
                if (sugLev == null) check = "no levels in model";
                else if (!isMismatch) check = "OK";
                else check = "→ " + sugLev.Name + (canSet ? "" : "  (read-only)");

                _rows.Add(new ElemRow
                {
                    ElementId = el.Id,
                    Id = ElementSelection.ToIdValue(el.Id),
                    Z = z.Value,
                    Category = CategoryLabel(el),
                    Zone = z.Value < selZ ? ZoneUnder : ZoneAbove,
                    SystemType = SystemTypeName(el),
                    CurrentType = CurrentTypeName(el),
                    RealElevText = (z.Value * Ft2M).ToString("0.###"),
                    DeltaSelText = ((z.Value - selZ) * Ft2M).ToString(Signed),
                    RefLevelName = refLev != null ? refLev.Name : "(none)",
                    OffRefText = refLev != null ? ((z.Value - refLev.Elevation) * Ft2M).ToString(Signed) : "—",
                    RefLevelId = refId,
                    SuggestedLevelId = sugLev != null ? sugLev.Id : ElementId.InvalidElementId,
                    LevelCheck = check,
                    LevelMismatch = isMismatch,
                    Fixable = canSet,
                    IsCurve = _spec.CurveCategories.Contains(bic),
                    IsFitting = bic == _spec.FittingCategory
                });
            }

            // Refilling ItemsSource raises SelectionChanged on the filter combos; the flag stops
            // Filter_Changed from running early, and the filter is applied once below.
            _loading = true;
            RefillFilter(SystemTypeFilterCombo, AllSystems, _rows.Select(r => r.SystemType));
            RefillFilter(UsedTypeFilterCombo, AllTypes, _rows.Select(r => r.CurrentType));
            _loading = false;

            ApplyFilterAndCounts();
        }

        private static void RefillFilter(System.Windows.Controls.ComboBox combo, string allLabel, IEnumerable<string> values)
        {
            // The previous choice is kept when that value still exists among the rebuilt rows;
            // otherwise the combo falls back to its "All" entry.
            var previous = combo.SelectedItem as string;
            var items = new List<string> { allLabel };
            // Empty names are dropped and duplicates removed, so each distinct value appears once,
            // sorted alphabetically after the "All" entry.
            items.AddRange(values.Where(s => !string.IsNullOrEmpty(s)).Distinct().OrderBy(s => s));
            combo.ItemsSource = items;
            combo.SelectedItem = (previous != null && items.Contains(previous)) ? previous : allLabel;
        }

        private void ApplyFilterAndCounts()
        {
            string sysF = SystemTypeFilterCombo.SelectedItem as string;
            string curF = UsedTypeFilterCombo.SelectedItem as string;

            IEnumerable<ElemRow> shown = _rows;
            // The filters narrow only the grid; the counters below and the split action still use
            // every row in _rows.
            if (!string.IsNullOrEmpty(sysF) && sysF != AllSystems) shown = shown.Where(r => r.SystemType == sysF);
            if (!string.IsNullOrEmpty(curF) && curF != AllTypes) shown = shown.Where(r => r.CurrentType == curF);
            if (MismatchOnlyCheck.IsChecked == true) shown = shown.Where(r => r.LevelMismatch);

            // Rebuild the grid from scratch: nulling ItemsSource first makes WPF discard the old auto-generated
            // columns, otherwise the second/third Rebuild leaves stale columns bound to properties that no
            // longer exist and they render empty.
            ItemsGrid.ItemsSource = null;
            // Zone strings sort alphabetically, so "Above ground" rows come before "Underground"
            // rows, then by system name, then by rising elevation.
            ItemsGrid.ItemsSource = shown
                .OrderBy(r => r.Zone).ThenBy(r => r.SystemType).ThenBy(r => r.Z)
                .ToList();

            // Counts are taken over all collected rows, not over the filtered grid.
            int total = _rows.Count;
            int under = _rows.Count(r => r.Zone == ZoneUnder);
            int above = total - under;
            int mismatch = _rows.Count(r => r.LevelMismatch);
            int mismatchFixable = _rows.Count(r => r.LevelMismatch && r.Fixable);

            TotalCountText.Text = "Total: " + total;
            UndergroundCountText.Text = "Underground: " + under;
            AboveCountText.Text = "Above: " + above;
            MismatchCountText.Text = "Wrong level: " + mismatch;
            MismatchPillText.Text = mismatch == 1 ? "1 wrong" : mismatch + " wrong";
            // The split button needs at least one row, a comparison level and both type choices.
            ApplyByLevelButton.IsEnabled = total > 0
                && LevelCombo.SelectedItem is LevelItem
                && UndergroundTypeCombo.SelectedItem is TypeItem
                && AboveTypeCombo.SelectedItem is TypeItem;
            FixMismatchedButton.IsEnabled = mismatchFixable > 0;
            FixMismatchedButton.Content = mismatchFixable > 0 ? "Fix All Wrong (" + mismatchFixable + ")" : "Fix All Wrong";

            UpdateSelectionState();
        }

        private void UpdateSelectionState()
        {
            int n = ItemsGrid.SelectedItems != null ? ItemsGrid.SelectedItems.Count : 0;
            SelectedCountText.Text = n == 1 ? "1 selected" : (n + " selected");
            AssignSelectedButton.IsEnabled = n > 0 && AssignTypeCombo.SelectedItem is TypeItem;
            // Fixing the selection needs at least one selected row and at least one level; a
            // forced target is not checked here.
            FixSelectedButton.IsEnabled = n > 0 && _levels.Count > 0;
        }

        #endregion

        #region UI events

        /// <summary>
        /// Changing the comparison level or the scope recollects elements, because zones and the
        /// element set depend on them.
        /// </summary>
        private void Level_Changed(object sender, SelectionChangedEventArgs e) { if (!_loading) Rebuild(); }
        private void Scope_Changed(object sender, RoutedEventArgs e) { if (!_loading) Rebuild(); }
        /// <summary>
        /// Filter and type changes only re-filter the existing rows and refresh the counts, without
        /// collecting elements again.
        /// </summary>
        private void Filter_Changed(object sender, SelectionChangedEventArgs e) { if (!_loading) ApplyFilterAndCounts(); }
        private void FilterCheck_Changed(object sender, RoutedEventArgs e) { if (!_loading) ApplyFilterAndCounts(); }
        private void ModType_Changed(object sender, SelectionChangedEventArgs e) { if (!_loading) ApplyFilterAndCounts(); }
        private void AssignType_Changed(object sender, SelectionChangedEventArgs e) { if (!_loading) UpdateSelectionState(); }
        private void FixTarget_Changed(object sender, SelectionChangedEventArgs e) { if (!_loading) UpdateSelectionState(); }
        /// <summary>
        /// Not guarded by _loading, so the selection count also follows the grid being refilled
        /// from code.
        /// </summary>
        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e) { UpdateSelectionState(); }
        private void RefreshButton_Click(object sender, RoutedEventArgs e) { Rebuild(); }

        #endregion

        #region Actions

        private List<ElemRow> SelectedRows()
        {
            // Copies the selected items into a new list, keeping only ElemRow objects, so later
            // changes to the grid selection do not alter the rows being processed.
            return ItemsGrid.SelectedItems == null
                ? new List<ElemRow>()
                : new List<object>(ItemsGrid.SelectedItems.Cast<object>()).OfType<ElemRow>().ToList();
        }

        /// <summary>
        /// Sets the chosen type on every selected curve; selected fittings follow that type's Routing Preferences
        /// when that option is on, and accessories and other elements are left untouched.
        /// </summary>
        private void AssignSelectedButton_Click(object sender, RoutedEventArgs e)
        {
            var rows = SelectedRows();
            if (rows.Count == 0)
            {
                System.Windows.MessageBox.Show("Select one or more rows in the list first.", "Assign to selected", System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            TypeItem target = AssignTypeCombo.SelectedItem as TypeItem;
            if (target == null)
            {
                System.Windows.MessageBox.Show("Choose a " + _spec.TypeNoun + " to assign.", "Assign to selected", System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // These counts only build the confirmation text; CommitTypeChange decides row by row
            // again what is actually changed.
            int curveCount = rows.Count(r => r.IsCurve);
            int fittingCount = rows.Count(r => r.IsFitting);
            // Everything that is neither a curve nor a fitting, such as accessories and air
            // terminals, falls into this count.
            int otherCount = rows.Count - curveCount - fittingCount;
            bool retypeFit = RetypeFittingsCheck.IsChecked == true;

            string breakdown = curveCount + " " + _spec.CurveNoun + "(s) → " + target.Name;
            if (fittingCount > 0) breakdown += Environment.NewLine + fittingCount + " fitting(s) → "
                + (retypeFit ? "matching type from that " + _spec.TypeNoun + "'s Routing Preferences" : "left untouched");
            if (otherCount > 0) breakdown += Environment.NewLine + otherCount + " accessory/other → left untouched";
            var confirm = System.Windows.MessageBox.Show(
                "Assign the " + rows.Count + " selected element(s):" + Environment.NewLine + Environment.NewLine + breakdown
                + Environment.NewLine + Environment.NewLine + "You can Undo immediately afterwards.",
                "Confirm assignment", System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != System.Windows.MessageBoxResult.Yes) return;

            // The same target type is returned for every row; fittings then look up their part in
            // that type's Routing Preferences.
            CommitTypeChange(rows, row => target.Id, "PELBEZA - Assign " + rows.Count + " element(s) to " + target.Name);
        }

        /// <summary>
        /// Splits every collected element by its real elevation against the selected level: below it gets the
        /// underground type, on or above it the standard type.
        /// </summary>
        private void ApplyByLevelButton_Click(object sender, RoutedEventArgs e)
        {
            LevelItem level = LevelCombo.SelectedItem as LevelItem;
            TypeItem underType = UndergroundTypeCombo.SelectedItem as TypeItem;
            TypeItem aboveType = AboveTypeCombo.SelectedItem as TypeItem;
            if (level == null || underType == null || aboveType == null)
            {
                System.Windows.MessageBox.Show("Choose a level to compare against and both " + _spec.TypeNoun + "s first.", "Justification", System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Zones were fixed by the last Rebuild against the level selected at that time, and
            // changing the level combo triggers a rebuild.
            int underCount = _rows.Count(r => r.Zone == ZoneUnder);
            int aboveCount = _rows.Count - underCount;
            // Counts every non-curve row, so accessories and terminals are included in this line
            // of the confirmation text.
            int fittingCount = _rows.Count(r => !r.IsCurve);
            bool retypeFit = RetypeFittingsCheck.IsChecked == true;

            var confirm = System.Windows.MessageBox.Show(
                "Split all " + _rows.Count + " " + _spec.Name.ToLowerInvariant() + " element(s) in this discipline by real geometry against \u201c" + level.Display + "\u201d (the filters above do not narrow this):"
                + Environment.NewLine + Environment.NewLine + "\u2022 " + underCount + " underground (below it)   →   " + underType.Name
                + Environment.NewLine + "\u2022 " + aboveCount + " above / on it   →   " + aboveType.Name + Environment.NewLine
                + (fittingCount > 0 ? "\u2022 " + fittingCount + " fitting/accessory   →   " + (retypeFit ? "routing-preference match" : "left untouched") + Environment.NewLine : "")
                + Environment.NewLine + (ActiveViewCheck.IsChecked == true ? "Scope: active view only." : "Scope: whole project.")
                + Environment.NewLine + Environment.NewLine + "You can Undo immediately afterwards.",
                "Confirm split by level", System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != System.Windows.MessageBoxResult.Yes) return;

            // Acts on all of _rows, ignoring the grid filters; each row's target depends on the
            // zone assigned in Rebuild.
            CommitTypeChange(_rows, row => row.Zone == ZoneUnder ? underType.Id : aboveType.Id,
                "PELBEZA - Justification (" + _spec.TypeNoun + " by real elevation)");
        }

        /// <summary>
        /// One transaction applying a per-row target: curves get the chosen type directly; fittings, when enabled,
        /// get the part listed in that type's <strong>Routing Preferences</strong> for their part type; everything
        /// else is left untouched.
        /// Failures are counted, not fatal; a summary tells the user exactly what was left behind.
        /// </summary>
        private void CommitTypeChange(List<ElemRow> rows, Func<ElemRow, ElementId> curveTargetFor, string txName)
        {
            // The checkbox is read once, before the transaction, so every row in this commit is
            // handled with the same setting.
            bool retypeFittings = RetypeFittingsCheck.IsChecked == true;
            var newUndo = new List<UndoEntry>();
            // changed counts successful type swaps; already counts rows with the target type or,
            // for fittings, the target family; skipped counts missing, untouched or failed
            // elements; noMatch counts fittings with no routing part.
            int changed = 0, already = 0, skipped = 0, noMatch = 0;

            // All changes share one transaction: per-element failures are counted and skipped, and
            // only an exception outside the per-element catch rolls everything back.
            using (var tx = new Transaction(_doc, txName))
            {
                tx.Start();
                try
                {
                    foreach (var row in rows)
                    {
                        Element el = _doc.GetElement(row.ElementId);
                        // The element may have been deleted since the last Rebuild; it is then
                        // counted as skipped.
                        if (el == null) { skipped++; continue; }

                        ElementId target;
                        if (row.IsCurve)
                        {
                            target = curveTargetFor(row);           // pipe OR duct: both are MEPCurves
                        }
                        else if (row.IsFitting && retypeFittings)
                        {
                            // The fitting's target is derived from the curve type this row would
                            // get: for example, in a split, an underground fitting looks up the
                            // underground type's rules.
                            target = FittingTypeFor(el, curveTargetFor(row));
                            if (target == null || target.Equals(ElementId.InvalidElementId)) { noMatch++; continue; }
                            // A fitting already in the target part's family is counted as correct
                            // even if its exact type differs, and it is not changed.
                            if (SameFamily(el, target)) { already++; continue; }   // already in the target's family
                        }
                        else
                        {
                            // This also covers fittings when the retype-fittings option is off.
                            skipped++;                              // accessory / family instance: leave untouched
                            continue;
                        }

                        ElementId oldType = el.GetTypeId();
                        // Counted as already correct when the element already has the target type,
                        // so it adds no undo entry.
                        if (oldType != null && oldType.Equals(target)) { already++; continue; }

                        try
                        {
                            // An undo entry is added only after ChangeTypeId succeeds, so undo
                            // never touches an element that failed to change.
                            el.ChangeTypeId(target);
                            newUndo.Add(new UndoEntry { Id = el.Id, OldType = oldType });
                            changed++;
                        }
                        catch { skipped++; }
                    }
                    // The transaction is committed even when some elements were skipped; the
                    // summary below reports them.
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    // After a rollback the method returns before _undo is replaced, so the
                    // previous undo list stays valid.
                    tx.RollBack();
                    System.Windows.MessageBox.Show("Rolled back due to an error:" + Environment.NewLine + ex.Message, "Action failed", System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // The undo list holds only this commit's changes, and the button is enabled only when
            // something changed.
            _undo = newUndo;
            UndoButton.IsEnabled = newUndo.Count > 0;
            string extra = (skipped > 0 ? " · skipped " + skipped : "") + (noMatch > 0 ? " · no routing match " + noMatch : "");
            StatusText.Text = "Changed " + changed + " · already correct " + already + extra;
            // The rows are rebuilt so the grid shows the new current types and the filters reflect
            // the types now in use.
            Rebuild();

            System.Windows.MessageBox.Show(
                "Done." + Environment.NewLine + Environment.NewLine
                + "Changed: " + changed + Environment.NewLine
                + "Already correct: " + already + (skipped > 0 ? Environment.NewLine + "Skipped (not a " + _spec.CurveNoun + " / not retyped): " + skipped : "")
                + (noMatch > 0 ? Environment.NewLine + "Fittings with no routing-preference match: " + noMatch : ""),
                "Applied", System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>True when the fitting already belongs to the family of the target symbol.</summary>
        private bool SameFamily(Element fitting, ElementId targetSymbolId)
        {
            // False when the fitting is not a family instance or the target id is not a family
            // symbol, so such fittings go on to the type comparison.
            var fi = fitting as FamilyInstance;
            var target = _doc.GetElement(targetSymbolId) as FamilySymbol;
            if (fi == null || fi.Symbol == null || target == null) return false;
            Family a = fi.Symbol.Family, b = target.Family;
            return a != null && b != null && a.Id.Equals(b.Id);
        }

        /// <summary>
        /// The first part listed in the pipe's / duct's own <strong>Routing Preferences</strong> (type-level) under
        /// the rule groups that match the fitting's part type.
        /// </summary>
        private ElementId FittingTypeFor(Element fitting, ElementId curveTypeId)
        {
            // Returns invalid when the curve type is missing, and CommitTypeChange then counts the
            // fitting under "no routing match".
            var curveType = _doc.GetElement(curveTypeId) as MEPCurveType; // PipeType and DuctType both derive from it
            if (curveType == null) return ElementId.InvalidElementId;

            RoutingPreferenceManager mgr = null;
            // A curve type whose manager cannot be read, or is null, has no routing part for any
            // fitting.
            try { mgr = curveType.RoutingPreferenceManager; } catch { }
            if (mgr == null) return ElementId.InvalidElementId;

            // The groups are tried in the order GroupsFor yields them; a part type with no groups
            // gives no match.
            foreach (RoutingPreferenceRuleGroupType grp in GroupsFor(PartTypeOf(fitting)))
            {
                if (grp == RoutingPreferenceRuleGroupType.Undefined) continue;
                int n;
                // A group whose rule count cannot be read is skipped and the next group is tried.
                try { n = mgr.GetNumberOfRules(grp); } catch { continue; }
                for (int i = 0; i < n; i++)
                {
                    RoutingPreferenceRule rule = null;
                    try { rule = mgr.GetRule(grp, i); } catch { }
                    if (rule == null) continue;

                    // The first rule with a valid part wins; size criteria are not evaluated.
                    ElementId part = rule.MEPPartId;
                    if (part != null && !part.Equals(ElementId.InvalidElementId)) return part;
                }
            }
            return ElementId.InvalidElementId;
        }

        /// <summary>The fitting's part type: MechanicalFitting.PartType if available, else the family's part type parameter.</summary>
        private static PartType PartTypeOf(Element el)
        {
            // Non-family elements get a part-type value of -1, which matches no case in GroupsFor
            // and so no rule group.
            var fi = el as FamilyInstance;
            if (fi == null) return (PartType)(-1);

            // The fitting's own PartType is preferred; if reading it throws, the family parameter
            // below is used instead.
            if (fi.MEPModel is MechanicalFitting mf)
                try { return mf.PartType; } catch { }

            if (fi.Symbol != null && fi.Symbol.Family != null)
            {
                Parameter p = fi.Symbol.Family.get_Parameter((BuiltInParameter)(-1114206L)); // FAMILY_CONTENT_PART_TYPE
                // The family parameter is used only when it holds an integer; otherwise the
                // fitting falls back to -1 as well.
                if (p != null && p.StorageType == StorageType.Integer) return (PartType)p.AsInteger();
            }
            return (PartType)(-1);
        }

        /// <summary>Which Routing Preference rule groups a part type's standard family is listed under.</summary>
        private static IEnumerable<RoutingPreferenceRuleGroupType> GroupsFor(PartType pt)
        {
            // Maps integer part-type values to rule groups; values not listed yield nothing, so
            // those fittings are counted as having no routing match.
            switch ((int)pt)
            {
                case 5: yield return RoutingPreferenceRuleGroupType.Elbows; break;
                case 6: case 10: case 11: case 21: case 22: case 24: case 25: yield return RoutingPreferenceRuleGroupType.Junctions; break;
                case 8: case 26: yield return RoutingPreferenceRuleGroupType.Crosses; break;
                // This case yields four transition groups in turn, and FittingTypeFor takes a part
                // from the first of them that has a valid rule.
                case 7: yield return RoutingPreferenceRuleGroupType.Transitions; yield return RoutingPreferenceRuleGroupType.TransitionsRectangularToRound; yield return RoutingPreferenceRuleGroupType.TransitionsRectangularToOval; yield return RoutingPreferenceRuleGroupType.TransitionsOvalToRound; break;
                case 13: yield return RoutingPreferenceRuleGroupType.Unions; break;
                case 60: yield return RoutingPreferenceRuleGroupType.MechanicalJoints; break;
                case 9: case 53: yield return RoutingPreferenceRuleGroupType.Caps; break;
                default: yield break;   // other part types have no rule group: left untouched
            }
        }

        /// <summary>
        /// Corrects the recorded placement level without touching the geometry. Re-hosting alone would drag
        /// an underground pipe's elevation up with its level, so the <strong>level offset is recalculated</strong>
        /// against the new host in the same transaction, hence one undo.
        /// </summary>
        private void FixSelectedButton_Click(object sender, RoutedEventArgs e)
        {
            // Uses the selected rows whether or not they are mismatched; FixLevels skips rows
            // already on the destination level.
            var rows = SelectedRows();
            if (rows.Count == 0)
            {
                System.Windows.MessageBox.Show("Select one or more rows in the list first.", "Fix reference level", System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            FixLevels(rows, "PELBEZA - Fix reference level (selected " + _spec.Name.ToLowerInvariant() + ")");
        }

        /// <summary>Fixes every listed element whose recorded level disagrees with its geometry and can be re-hosted.</summary>
        private void FixMismatchedButton_Click(object sender, RoutedEventArgs e)
        {
            // Takes only rows that are both mismatched and fixable, from all collected rows rather
            // than only the filtered grid.
            var rows = _rows.Where(r => r.LevelMismatch && r.Fixable).ToList();
            if (rows.Count == 0)
            {
                System.Windows.MessageBox.Show("Every listed element is already hosted on the level its geometry belongs to.", "Fix reference level", System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            FixLevels(rows, "PELBEZA - Fix reference level (all wrong " + _spec.Name.ToLowerInvariant() + ")");
        }

        private void FixLevels(List<ElemRow> rows, string txName)
        {
            // A missing selection is treated the same as the "(auto)" entry.
            LevelItem target = FixLevelCombo.SelectedItem as LevelItem;
            bool auto = target == null || target.IsAuto;

            var plan = new List<KeyValuePair<ElemRow, LevelItem>>();
            int skipped = 0, already = 0, noLevel = 0;
            foreach (var row in rows)
            {
                // In auto mode each row goes to its own suggested level; a forced target sends
                // every row to the same level.
                LevelItem dest = auto ? FindLevel(row.SuggestedLevelId) : FindLevel(target.Id);
                // Rows are checked in this order: no destination found, already hosted there, then
                // level not settable.
                if (dest == null) { noLevel++; continue; }
                if (row.RefLevelId != null && row.RefLevelId.Equals(dest.Id)) { already++; continue; }
                if (!row.Fixable) { skipped++; continue; }
                plan.Add(new KeyValuePair<ElemRow, LevelItem>(row, dest));
            }

            if (plan.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    "Nothing to re-host." + Environment.NewLine + Environment.NewLine +
                    "Already on the right level: " + already +
                    (skipped > 0 ? Environment.NewLine + "Level is read-only: " + skipped : "") +
                    (noLevel > 0 ? Environment.NewLine + "No matching level found: " + noLevel : ""),
                    "Fix reference level", System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Groups the plan by destination level, largest group first, and shows at most eight
            // lines.
            string preview = string.Join(Environment.NewLine, plan
                .GroupBy(p => p.Value.Name)
                .OrderByDescending(g => g.Count())
                .Select(g => "• " + g.Count() + " → " + g.Key)
                .Take(8));
            // With more distinct destinations than eight, an ellipsis line marks the ones left
            // out: 10 destinations give 8 lines plus "• …".
            if (plan.Select(p => p.Value.Name).Distinct().Count() > 8) preview += Environment.NewLine + "• …";

            var confirm = System.Windows.MessageBox.Show(
                "Re-host " + plan.Count + " element(s) onto the level their geometry belongs to:" + Environment.NewLine + Environment.NewLine + preview
                + Environment.NewLine + Environment.NewLine + "The geometry does not move — the Offset is recalculated against the new level."
                + (already > 0 ? Environment.NewLine + Environment.NewLine + already + " already correct." : "")
                + (skipped > 0 ? Environment.NewLine + skipped + " have a read-only level and are skipped." : "")
                + Environment.NewLine + Environment.NewLine + "You can Undo immediately afterwards.",
                "Confirm reference level fix", System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != System.Windows.MessageBoxResult.Yes) return;

            var newUndo = new List<UndoEntry>();
            // Element ids paired with their elevation before re-hosting; only elements with a
            // known elevation are listed here for correction and checking.
            var regen = new List<KeyValuePair<ElementId, double>>();
            int fixed_ = 0, failed = 0, offsetFixed = 0, verifyFailed = 0;

            using (var tx = new Transaction(_doc, txName))
            {
                tx.Start();
                try
                {
                    foreach (var p in plan)
                    {
                        // An element deleted since the last Rebuild counts as failed.
                        Element el = _doc.GetElement(p.Key.ElementId);
                        if (el == null) { failed++; continue; }

                        // Elevation BEFORE any move: re-hosting alone drags the geometry up with the new
                        // level, so the offset is recalculated after the host has been swapped.
                        double? zBefore = ElemZ(el);

                        // The hosting level is read from the element itself at this moment rather
                        // than from the row, so undo restores the level it really had.
                        var u = new UndoEntry { Id = el.Id, OldLevel = RefLevelIdOf(el) };
                        try
                        {
                            // Curves are re-hosted through ReferenceLevel; other elements have
                            // their writable level parameter set instead.
                            if (el is MEPCurve curve)
                            {
                                var lvl = _doc.GetElement(p.Value.Id) as Level;
                                if (lvl == null) { failed++; continue; }
                                u.OldOffset = curve.LevelOffset;   // saved BEFORE changing the level
                                u.HasOffset = true;
                                // The level is swapped here, but the offset is corrected later,
                                // after regeneration shows how far the geometry moved.
                                curve.ReferenceLevel = lvl;
                            }
                            else
                            {
                                Parameter lp = LevelParamOf(el, true);
                                // A parameter that is missing or whose Set returns false counts as
                                // failed, and no undo entry is added for it.
                                if (lp == null || !lp.Set(p.Value.Id)) { failed++; continue; }
                            }
                            newUndo.Add(u);
                            // Undo entries are kept for elements without a known elevation, but
                            // those elements are left out of the offset correction.
                            if (zBefore != null) regen.Add(new KeyValuePair<ElementId, double>(el.Id, zBefore.Value));
                            fixed_++;
                        }
                        catch { failed++; }
                    }

                    // The correction runs only when at least one re-hosted element had a known
                    // elevation.
                    if (regen.Count > 0)
                    {
                        // The host change must be reflected in the geometry before the offset is corrected.
                        _doc.Regenerate();
                        // Compares each element's regenerated elevation to its elevation before
                        // re-hosting and moves it back by the difference.
                        foreach (var pair in regen)
                        {
                            Element el = _doc.GetElement(pair.Key);
                            double? zNow = ElemZ(el);
                            if (zNow == null) continue;
                            // A curve at -9 ft with offset -19 ft on a 10 ft level, re-hosted to a
                            // 0 ft level, moves to -19 ft if its offset is kept; dz is -10, so the
                            // offset becomes -19 - (-10) = -9 and the curve returns to -9 ft.
                            double dz = zNow.Value - pair.Value;
                            if (Math.Abs(dz) <= Tol) continue; // geometry did not move: nothing to correct
                            try
                            {
                                // Curves are corrected through LevelOffset; other elements are
                                // moved vertically by -dz.
                                var c2 = el as MEPCurve;
                                if (c2 != null) c2.LevelOffset = c2.LevelOffset - dz;
                                else ElementTransformUtils.MoveElement(_doc, el.Id, new XYZ(0, 0, -dz));
                                // A failed correction is not counted here, and the check that
                                // follows then reports that element if it is still off.
                                offsetFixed++;
                            }
                            catch { }
                        }
                        // A second regeneration makes the corrected elevations readable before
                        // they are checked.
                        _doc.Regenerate();
                        foreach (var pair in regen)
                        {
                            double? zFinal = ElemZ(_doc.GetElement(pair.Key));
                            // Elements still more than Tol away from their original elevation are
                            // counted for the warning shown after the commit.
                            if (zFinal != null && Math.Abs(zFinal.Value - pair.Value) > Tol) verifyFailed++;
                        }
                    }
                    // The fix is committed even when some elements could not be restored to their
                    // elevation; the count is reported so the user can undo.
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    tx.RollBack();
                    System.Windows.MessageBox.Show("Rolled back due to an error:" + Environment.NewLine + ex.Message, "Fix failed", System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // Undo entries from this fix replace any earlier list, including entries from a type
            // change.
            _undo = newUndo;
            UndoButton.IsEnabled = newUndo.Count > 0;
            StatusText.Text = "Re-hosted " + fixed_ + (offsetFixed > 0 ? " · offset corrected " + offsetFixed : "")
                              + (failed > 0 ? " · failed " + failed : "")
                              + (verifyFailed > 0 ? " · CHECK " + verifyFailed : "");
            // Rebuild recomputes the hosting levels, offsets and mismatch flags from the changed
            // model.
            Rebuild();

            System.Windows.MessageBox.Show(
                "Done." + Environment.NewLine + Environment.NewLine +
                "Re-hosted: " + fixed_ + Environment.NewLine +
                "Offset corrected to keep geometry: " + offsetFixed +
                (already > 0 ? Environment.NewLine + "Already correct: " + already : "") +
                (skipped > 0 ? Environment.NewLine + "Read-only level, skipped: " + skipped : "") +
                (failed > 0 ? Environment.NewLine + "Failed: " + failed : "") +
                (verifyFailed > 0 ? Environment.NewLine + Environment.NewLine + "⚠ " + verifyFailed + " element(s) could not be put back on their original elevation — review them or press Undo." : ""),
                "Reference levels fixed", System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>Undo restores the type AND, where a level fix was applied, the recorded level host.</summary>
        private void UndoButton_Click(object sender, RoutedEventArgs e)
        {
            // With an empty list, nothing is opened, so no transaction is created.
            if (_undo.Count == 0) { System.Windows.MessageBox.Show("Nothing to undo on this tab.", "Undo", System.Windows.MessageBoxButton.OK, MessageBoxImage.Information); return; }

            int restored = 0, failed = 0, needsLevel = 0;
            using (var tx = new Transaction(_doc, "PELBEZA - Undo Justification (" + _spec.Name + ")"))
            {
                tx.Start();
                try
                {
                    foreach (var u in _undo)
                    {
                        try
                        {
                            Element el = _doc.GetElement(u.Id);
                            if (el == null) { failed++; continue; }
                            // The type is restored only when the entry recorded one and the
                            // element no longer has it, so level-fix entries leave types alone.
                            if (u.OldType != null && !u.OldType.Equals(ElementId.InvalidElementId)
                                && !el.GetTypeId().Equals(u.OldType))
                                el.ChangeTypeId(u.OldType);
                            // The level is restored only for entries recorded by a level fix.
                            if (u.OldLevel != null && !u.OldLevel.Equals(ElementId.InvalidElementId))
                            {
                                var curve = el as MEPCurve;
                                if (curve != null)
                                {
                                    var lvl = _doc.GetElement(u.OldLevel) as Level;
                                    // A level that no longer exists is not restored, but the saved
                                    // offset is still applied.
                                    if (lvl != null) curve.ReferenceLevel = lvl;
                                    if (u.HasOffset)
                                    {
                                        // A failed offset write is counted separately: the level
                                        // is back, but the elevation may be wrong, and the row
                                        // still counts as restored.
                                        try { curve.LevelOffset = u.OldOffset; } catch { needsLevel++; }
                                    }
                                }
                                else
                                {
                                    // Non-curves have no saved offset, so the elevation is held
                                    // instead by moving the element back to where it was before
                                    // the level was set.
                                    Parameter lp = LevelParamOf(el, true);
                                    if (lp != null)
                                    {
                                        // Elevation read before restoring the level; after
                                        // regeneration, any change larger than Tol is reversed
                                        // with a vertical move.
                                        double? zPrev = ElemZ(el);
                                        lp.Set(u.OldLevel);
                                        if (zPrev != null)
                                        {
                                            // Regenerated once per element, because the move needs
                                            // that element's elevation after its level has
                                            // changed.
                                            _doc.Regenerate();
                                            double? zNow = ElemZ(el);
                                            if (zNow != null && Math.Abs(zNow.Value - zPrev.Value) > Tol)
                                                ElementTransformUtils.MoveElement(_doc, el.Id, new XYZ(0, 0, zPrev.Value - zNow.Value));
                                        }
                                    }
                                }
                            }
                            // Counted as restored once no exception was thrown, even when a level
                            // or offset could not be applied.
                            restored++;
                        }
                        catch { failed++; }
                    }
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    tx.RollBack();
                    System.Windows.MessageBox.Show("Undo rolled back:" + Environment.NewLine + ex.Message, "Undo failed", System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            // Undo is single-step: the list is cleared, so a second press reports there is nothing
            // to undo.
            _undo = new List<UndoEntry>();
            UndoButton.IsEnabled = false;
            StatusText.Text = "Undo complete — restored " + restored + (failed > 0 ? ", failed " + failed : "")
                              + (needsLevel > 0 ? ", CHECK " + needsLevel + " (offset not restored)" : "");
            // Rebuild refreshes the rows so the grid shows the restored types, levels and offsets.
            Rebuild();

            // A level restored WITHOUT its offset leaves the element at the wrong elevation — say so
            // instead of reporting a plain success.
            System.Windows.MessageBox.Show(
                "Undo complete." + Environment.NewLine + Environment.NewLine + "Restored: " + restored
                + (failed > 0 ? Environment.NewLine + "Failed: " + failed : "")
                + (needsLevel > 0 ? Environment.NewLine + Environment.NewLine + "⚠ " + needsLevel + " element(s) had their level restored but not their offset, so their elevation is still wrong — review them." : ""),
                "Undo Justification (" + _spec.Name + ")", System.Windows.MessageBoxButton.OK,
                failed > 0 || needsLevel > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        #endregion
    }
}
