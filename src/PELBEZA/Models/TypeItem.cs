using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using ElementPlacement;

namespace PELBEZA.Models
{
    /// <summary>
    /// Represents a Revit FamilySymbol (Type) shown in the Family
    /// Renaming view. Works like ViewItem but at the Family Type
    /// level: IsIncluded checkbox, SelectedCategory mapping, NewName
    /// computed from convention, StatusText shows state.
    ///
    /// Convention:
    ///   {Discipline}-{Category}-{TypeName}-{OwnershipCode}
    /// Extended convention:
    ///   {Discipline}-{Category}-{TypeMark}-{Material}-{Dimensions}-{OwnershipCode}
    /// </summary>
    public class TypeItem : INotifyPropertyChanged
    {
        public Family ParentFamily { get; }
        public FamilySymbol RevitType { get; }
        public ElementId TypeId { get; }
        public string ParentFamilyName { get; }
        public string OriginalName { get; }  // type name only

        // ── Convention-specific identifiers (extracted from the symbol) ─
        // TypeMark → the "Type Mark" built-in parameter (BuiltInParameter.ALL_MODEL_TYPE_MARK).
        //            Placeholder if unset.
        // Material → functional category of the type's structural Material parameter
        //            (concrete / steel / wood / aluminium / brick / glass / masonry).
        // Dimensions → nominal size parameters, chosen by category; placeholder
        //            when nothing matches.
        public string TypeMark   { get; }
        public string Material   { get; }
        public string Dimensions { get; }

        // PELBEZA Ownership Code — user-supplied, part of convention.
        // Stored as a provider delegate so the TypeItem always reads
        // whatever the window currently has (no stale-string coupling).
        private readonly Func<string> _ownerCodeProvider;

        // Number of '-' separated segments in a name that already has the
        // {Discipline}-{Category}-{Name}-{Ownership} shape. If the source name has EXACTLY this many
        // segments, any remaining non-compliance is a segment mismatch, not a separator problem.
        // Any other count means the name still uses the wrong character and should be fixed
        // in Fine Tuning first.
        private const int ExpectedMepSegmentCount = 4;

        // Source provider for the current Discipline code, read through a delegate so the
        // active window-level selection is always used.
        private readonly Func<string> _disciplineCodeProvider;

        // ── Status helpers (match ViewItem's pattern) ──────────────────
        public bool IsMapped
        {
            // NewName is null whenever this is false, so every status check below tests IsMapped
            // before it uses NewName.
            get => SelectedCategory != null;
        }
        /// <summary>
        /// Ordinal comparison, so a name that differs only in letter case still counts as needing a
        /// rename.
        /// </summary>
        public bool IsAlreadyCompliant =>
            IsMapped && string.Equals(OriginalName, NewName, StringComparison.Ordinal);

        /// <summary>
        /// Loose QA check: a mapped item that is already compliant, or — for the extended
        /// convention — whose original and new names have six segments and agree in every
        /// segment except the third (the Type Mark).
        /// </summary>
        public bool IsQaCompliant
        {
            get
            {
                if (!IsMapped) return false;
                if (IsAlreadyCompliant) return true;
                // Index 2 is the Type Mark segment. A Type Mark containing '-' splits into extra
                // segments, so such names fail the six-part check and pass only through the exact
                // equality above.
                return UsesExtendedConvention && NamesMatchIgnoringSegment(OriginalName, NewName, 2, 6);
            }
        }
        // True if both names split on '-' into exactly `segmentCount` parts AND agree in
        // every segment that isn't the one at `ignoreIndex`.
        internal static bool NamesMatchIgnoringSegment(string a, string b, int ignoreIndex, int segmentCount)
        {
            // A null name on either side gives false rather than throwing. Split keeps empty
            // parts, so "A--B" has three segments, one of them empty.
            var sa = a?.Split('-');
            var sb = b?.Split('-');
            if (sa == null || sb == null) return false;
            // Both names must have exactly segmentCount parts. With 6, "D-C-M1-STL-900mm-AB" and
            // "D-C-M2-STL-900mm-AB" match, but adding a seventh part to either makes them differ.
            if (sa.Length != segmentCount || sb.Length != segmentCount) return false;
            for (int i = 0; i < segmentCount; i++)
            {
                if (i == ignoreIndex) continue;
                if (!string.Equals(sa[i], sb[i], StringComparison.Ordinal)) return false;
            }
            return true;
        }
        // Treat any pre-existing '-' in the original type name as "needs manual work"
        // so the user has to handle it before applying, instead of silently producing
        // doubled separators.
        public bool HasInvalidSeparator
        {
            get
            {
                // Extended naming conventions allow dashes in the Family Type
                // segments so names like `SINK-1-4` or `STOVE-2-1` can stand on their own.
                if (UsesExtendedConvention) return false;

                // A name without any '-' never needs separator work.
                if (string.IsNullOrEmpty(OriginalName) || !OriginalName.Contains("-"))
                    return false;
                // If this type is already correctly named PELBEZA-style, the '-' separators
                // are required by the convention — don't mark it as incomplete.
                if (IsAlreadyCompliant)
                    return false;

                // If the source name has EXACTLY the expected number of segments, the type
                // already has a convention-compatible shape, and any mismatch against NewName
                // is a segment-content issue rather than a separator bug. Any other segment
                // count still gets flagged so the user is nudged to fix the separator first.
                int segCount = OriginalName.Split('-').Length;
                // "M-PL-Pump-AB" has 4 parts and is not flagged, while "Pump-2" (2 parts) and
                // "A-B-C-D-E" (5) are. The flag does not depend on mapping, so an unmapped type
                // can still show the warning.
                return segCount != ExpectedMepSegmentCount;
            }
        }
        public bool IsIncluded
        {
            get => _isIncluded;
            set
            {
                _isIncluded = value;
                // StatusText is derived from IsIncluded, so bound status cells need their own
                // notification.
                OnPropertyChanged(nameof(IsIncluded));
                OnPropertyChanged(nameof(StatusText));
            }
        }

        // Resolved from _mappings when the Family Categories checkboxes change.
        public CategoryMapping SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                _selectedCategory = value;
                OnPropertyChanged(nameof(SelectedCategory));
                // NewName, IsMapped and StatusText all read SelectedCategory, so each one is
                // raised for bindings that depend on it.
                OnPropertyChanged(nameof(NewName));
                OnPropertyChanged(nameof(IsMapped));
                OnPropertyChanged(nameof(StatusText));
            }
        }

        public string NewName
        {
            get
            {
                // Null, not empty, when unmapped; IsAlreadyCompliant relies on this.
                if (!IsMapped) return null;
                // The providers are invoked on every read, so the name reflects whatever
                // discipline and owner codes the window holds at that moment. Unresolved segments
                // appear as "XXX", so the name keeps its six-part shape.
                if (UsesExtendedConvention)
                {
                    // Extended convention: Type Mark + Material + Dimensions are already
                    // segments of the name. Discipline and Ownership are user-controlled.
                    // Category is the discriminator between Door/Window/Sofa/etc.
                    return $"{_disciplineCodeProvider()}-{SelectedCategory.Code}-{TypeMark}-{Material}-{Dimensions}-{_ownerCodeProvider()}";
                }
                // The length test below stops the prefix and suffix from overlapping. With
                // discipline "M", category "PL" and owner "AB", "M-PL-AB" starts with "M-PL-" and
                // ends with "-AB" but is 7 characters against the 8 required, so it becomes
                // "M-PL-M-PL-AB-AB".
                var prefix = _disciplineCodeProvider() + "-" + SelectedCategory.Code + "-";
                var suffix = "-" + _ownerCodeProvider();
                // If OriginalName already starts with the exact prefix AND ends with the ownership suffix,
                // it is already correctly named. Return it as is to prevent overlapping PELBEZA codes.
                if (OriginalName.StartsWith(prefix, StringComparison.Ordinal) && 
                    OriginalName.EndsWith(suffix, StringComparison.Ordinal) &&
                    OriginalName.Length >= prefix.Length + suffix.Length)
                {
                    return OriginalName;
                }
                // "Pump 50" with codes "M", "PL" and "AB" becomes "M-PL-Pump 50-AB".
                return prefix + OriginalName + suffix;
            }
        }

        // ── Backing fields ─────────────────────────────────────────────
        private bool _isIncluded = true;
        private CategoryMapping _selectedCategory;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Whether this family type follows the wide 6-segment "extended" convention
        /// (e.g., Door-DBC-W948-XXX-900x2100mm-HUS). Set by the caller at construction.
        /// </summary>
        public bool UsesExtendedConvention { get; }

        public TypeItem(FamilySymbol symbol,
                        Func<string> disciplineCodeProvider,
                        Func<string> ownerCodeProvider,
                        bool usesExtendedConvention = false,
                        bool architectural = false)
        {
            RevitType           = symbol;
            TypeId              = symbol.Id;
            // Captured once at construction; the item does not follow later renames of the symbol.
            OriginalName        = symbol.Name;
            UsesExtendedConvention = usesExtendedConvention;
            // symbol.Family is read under try, so a failure there still leaves a usable row.
            // ParentFamily is then null and ParentFamilyName is "", never null.
            try
            {
                ParentFamily       = symbol.Family;
                ParentFamilyName   = ParentFamily?.Name ?? "";
            }
            catch
            {
                ParentFamily = null;
                ParentFamilyName = "";
            }
            TypeMark = ReadTypeMark(symbol);
            // Material is only resolved for the extended convention. ReadMaterial may collect
            // every family instance in the document, and the four-part name never uses it.
            Material = usesExtendedConvention
                ? ReadMaterial(symbol, architectural)
                : TypeItem.PlaceholderSegment;
            Dimensions = ReadDimensions(symbol);
            // The providers are stored, not invoked, here. NewName calls them on every read, so
            // they must be non-null.
            _disciplineCodeProvider = disciplineCodeProvider;
            _ownerCodeProvider      = ownerCodeProvider;

        }

        /// <summary>
        /// Placeholder value emitted for any extended-convention segment that could not be
        /// resolved from the source symbol. Shared across Material, Dimensions, and TypeMark
        /// (the latter only fires if the Type Mark parameter is empty; <see cref="ReadTypeMark"/>
        /// otherwise returns the actual value).
        /// </summary>
        internal const string PlaceholderSegment = "XXX";

        /// <summary>
        /// Read the Type Mark parameter. Returns "XXX" when unset so the extended-convention name still
        /// resolves to a well-formed string (user can fill in by hand later).
        /// </summary>
        private static string ReadTypeMark(FamilySymbol symbol)
        {
            try
            {
                var p = symbol.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
                if (p != null)
                {
                    string v = p.AsString()?.Trim();
                    // A whitespace-only value trims to empty and falls through to the name scan.
                    if (!string.IsNullOrEmpty(v)) return v;
                }

                // Fallback: some loaded families store Type Mark under a different param handle.
                foreach (Parameter pr in symbol.Parameters)
                {
                    try
                    {
                        if (pr?.Definition == null) continue;
                        // Definition names compare case-insensitively. Only a non-empty value
                        // returns; otherwise scanning moves on to the next parameter.
                        if (string.Equals(pr.Definition.Name, "Type Mark", StringComparison.OrdinalIgnoreCase))
                        {
                            string v = pr.AsString()?.Trim();
                            if (!string.IsNullOrEmpty(v)) return v;
                        }
                    }
                    catch { }
                }
            }
            catch { }
            // Reached on any exception or when no value was found, so this method never returns
            // null or empty.
            return TypeItem.PlaceholderSegment;
        }

        /// <summary>
        /// Read the structural material of a family type and map its name to a
        /// functional category bucket. Unknown / unset → <see cref="PlaceholderSegment"/>.
        /// </summary>
        private static string ReadMaterial(FamilySymbol symbol, bool architectural)
        {
            try
            {
                // Strategies run in fixed order and the first resolved Material wins. The built-in
                // type slot (strategy 4) is consulted only after instance values.
                var doc = symbol.Document;

                // ── Strategy 1 (highest confidence): "Structural Material" param on the TYPE.
                // We also look at it on instances (strategy 3) because some
                // instance-based host types store the value there rather than on the type.
                try
                {
                    var smType = symbol.LookupParameter("Structural Material");
                    if (smType != null && smType.HasValue
                        && smType.StorageType == StorageType.ElementId)
                    {
                        // The id must reference a Material element; an id pointing at anything
                        // else falls through to the next strategy.
                        if (doc.GetElement(smType.AsElementId()) is Material m)
                            return MapEither(m.Name, architectural);
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[PELBEZA] Structural Material param read failed: {ex.Message}");
                }

                // ── Strategy 2: sweep parameters on TYPE for any Material-typed param.
                var fromTypeParams = FindMaterialInParams(symbol.Parameters, doc, architectural);
                if (fromTypeParams != null) return fromTypeParams;

                // ── Strategy 3: any placed instance that resolves to this type — its "Structural
                // Material" instance param, or any Material param on the instance.
                var instance = new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilyInstance))
                    .WhereElementIsNotElementType()
                    .Cast<FamilyInstance>()
                    .FirstOrDefault(fi =>
                    {
                        try { return fi.GetTypeId() == symbol.Id; }
                        catch { return false; }
                    });

                // Only the first matching instance returned by the collector is inspected; other
                // placements of the same type are ignored.
                if (instance != null)
                {
                    // Strategy 3a: Structural Material instance param.
                    try
                    {
                        var smInst = instance.LookupParameter("Structural Material");
                        if (smInst != null && smInst.HasValue
                            && smInst.StorageType == StorageType.ElementId)
                        {
                            if (doc.GetElement(smInst.AsElementId()) is Material m)
                                return MapEither(m.Name, architectural);
                        }
                    }
                    catch { }

                    var fromInstParams = FindMaterialInParams(instance.Parameters, doc, architectural);
                    if (fromInstParams != null) return fromInstParams;

                    // Strategy 3b: built-in structural-framing material slot on the instance.
                    var instMatParam = instance.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                    // Compared with InvalidElementId so that an empty slot falls through.
                    if (instMatParam != null && instMatParam.HasValue
                        && instMatParam.AsElementId() != ElementId.InvalidElementId
                        && doc.GetElement(instMatParam.AsElementId()) is Material instMat)
                    {
                        return MapEither(instMat.Name, architectural);
                    }
                }

                // ── Strategy 4: built-in structural-framing material slot on the TYPE.
                var mp = symbol.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                if (mp != null && mp.HasValue
                    && mp.AsElementId() != ElementId.InvalidElementId
                    && doc.GetElement(mp.AsElementId()) is Material m4)
                {
                    return MapEither(m4.Name, architectural);
                }

                // ── Strategy 5: geometry-derived fallback — materials assigned to the
                // symbol's geometry.
                var geoMat = ReadGeometryMaterial(symbol, doc, architectural);
                if (geoMat != null) return geoMat;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[PELBEZA] ReadMaterial failed for {symbol.Name}: {ex.Message}");
            }
            // Reached when no strategy resolved a material, or when one threw outside its own try.
            return PlaceholderSegment;
        }

        /// <summary>
        /// Look through an element's geometry for any sub-element that has a Material
        /// assignment. Returns the mapped label of the first recognised material, else the
        /// first material found, or null if none exist. Used as the last-resort material
        /// detection path.
        /// </summary>
        private static string ReadGeometryMaterial(Element el, Document doc, bool architectural)
        {
            try
            {
                // false excludes paint materials, so only materials assigned to the geometry
                // itself are counted.
                var matIds = el.GetMaterialIds(false);
                if (matIds == null || matIds.Count == 0) return null;

                // Take the first material that maps cleanly to a known bucket. If materials are
                // assigned but none recognise their names, we still return the first.
                string firstMapped = null;
                foreach (var mid in matIds)
                {
                    if (!(doc.GetElement(mid) is Material mat)) continue;
                    // firstMapped takes the first Material even when its name is unrecognised; in
                    // MEP mode MapMaterial turns that into "RCON".
                    if (firstMapped == null) firstMapped = MapEither(mat.Name, architectural);
                    // A later recognised name beats an earlier unrecognised one. Materials
                    // ["Default", "Steel S355"] give "STL".
                    if (IsKnownMaterialName(mat.Name))
                        return MapEither(mat.Name, architectural);
                }
                return firstMapped;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Scan a parameter set for any parameter whose definition says "Material" — e.g.
        /// "Structural Material", "Material", "Duct Material" — and resolve the referenced
        /// Material element's name through <see cref="MapEither"/>. Returns null when no
        /// material-typed parameter exists or none resolves. Case-insensitive on parameter names.
        /// </summary>
        private static string FindMaterialInParams(ParameterSet parameters, Document doc, bool architectural)
        {
            string fallback = null;
            foreach (Parameter p in parameters)
            {
                try
                {
                    // Only ElementId parameters with a value are considered, and the id must also
                    // resolve to a Material element.
                    if (p == null || p.StorageType != StorageType.ElementId || !p.HasValue) continue;
                    var matId = p.AsElementId();
                    if (matId == null || matId == ElementId.InvalidElementId) continue;

                    var m = doc.GetElement(matId) as Material;
                    if (m == null) continue;   // param references something else (e.g. structure)

                    string pName = p.Definition?.Name ?? "";
                    bool isMaterialParam = string.Equals(pName, "Structural Material",
                        StringComparison.OrdinalIgnoreCase);

                    // Prefer the literal "Structural Material" param over any other material-ish
                    // param (e.g. generic "Material", "Duct Material", "Pipe Material").
                    if (isMaterialParam) return MapEither(m.Name, architectural);

                    // Material references whose parameter name lacks "material" are ignored. Among
                    // the rest, only the first in parameter-set order is kept.
                    if (pName.ToLowerInvariant().Contains("material") && fallback == null)
                    {
                        fallback = MapEither(m.Name, architectural);
                    }
                }
                catch { }
            }
            // Null when nothing matched, letting the caller try its next strategy.
            return fallback;
        }

        /// <summary>
        /// Dispatch the material-name → bucket mapping through the architectural lookup
        /// (<see cref="MaterialLookup.ResolveMaterial"/>) when <paramref name="architectural"/> is true.
        /// Otherwise falls back to the MEP table in <see cref="MapMaterial"/>.
        /// </summary>
        private static string MapEither(string name, bool architectural)
        {

            // MapMaterial never returns null, so in MEP mode any resolved Material yields a bucket
            // code.
            if (!architectural) return MapMaterial(name);

            // Architectural: delegate to the material lookup.
            return MaterialLookup.ResolveMaterial(name);
        }


        /// <summary>
        /// Map a Revit material name to a short bucket code. Uses lowercase substring matching
        /// because material libraries vary between projects ("Concrete, Cast-in-Place gray" /
        /// "Concrete-48MPa" / "Concrete, Precast").
        /// </summary>
        internal static string MapMaterial(string name)
        {
            // Blank names and names that match no keyword both map to "RCON". Once a Material is
            // found, the MEP path never yields the placeholder.
            if (string.IsNullOrWhiteSpace(name)) return "RCON";
            string n = name.ToLowerInvariant();

            // Order matters here. "plain" is tested before bare "concrete", concrete before
            // masonry, and aluminium before metal, so "Concrete Block" gives "RCON", "Plain
            // Concrete" gives "PCON" and "Metal - Aluminum" gives "ALM".
            if (n.Contains("plain") && n.Contains("concrete")) return "PCON";
            if (n.Contains("concrete")) return "RCON";
            if (n.Contains("alumin")) return "ALM";
            // "Cast Iron" gives "STL".
            if (n.Contains("steel") || n.Contains("metal") || n.Contains("iron")) return "STL";
            if (n.Contains("timber") || n.Contains("wood")) return "TMB";
            if (n.Contains("brick") || n.Contains("block") || n.Contains("mason")) return "MAS";
            if (n.Contains("glass")) return "GLS";
            return "RCON";
        }

        /// <summary>
        /// Does the given material name match one of the hardcoded bucket keywords?
        /// Used by the geometry-fallback path to prefer meaningful materials over
        /// generic built-in placeholders like "Default Boundary", "Layer N", etc.
        /// </summary>
        internal static bool IsKnownMaterialName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            // Mirrors MapMaterial's keywords. A keyword added there but not here makes the
            // geometry fallback pass over a material MapMaterial would recognise.
            string n = name.ToLowerInvariant();
            return n.Contains("concrete") || n.Contains("steel") || n.Contains("metal")
                || n.Contains("iron") || n.Contains("timber") || n.Contains("wood")
                || n.Contains("alumin") || n.Contains("brick") || n.Contains("block")
                || n.Contains("mason") || n.Contains("glass");
        }

        /// <summary>
        /// Read the nominal dimension from the type's parameters. Different
        /// family categories name their size parameters differently, so we walk a
        /// category-based candidate list. Returns e.g. "900x2100mm" or "200mm",
        /// and "XXX" when the category is not handled or nothing reliable is available.
        /// </summary>
        private static string ReadDimensions(FamilySymbol symbol)
        {
            try
            {
                // Category-specific known params (most reliable signal).
                var cat = (BuiltInCategory)(-1L);
                // A type without a category throws here. cat then stays -1, matches no case, and
                // the placeholder is returned.
                try { cat = (BuiltInCategory)(long)(symbol.Category.Id.IntegerValue); }
                catch { }

                switch (cat)
                {
                    case BuiltInCategory.OST_StructuralColumns:
                        // Candidates are tried one at a time in this order, and the first two
                        // distinct values win. b=300, h=600 gives "300x600mm"; b=h=400 gives
                        // "400mm".
                        return TwoDim(symbol, "b", "h", "Width", "Depth", "d", "D",
                                      "Column Width", "Column Depth");

                    case BuiltInCategory.OST_StructuralFoundation:
                        return ThreeDim(symbol,
                            new[] { "Width", "w", "W", "Foundation Width" },
                            new[] { "Length", "l", "L", "Foundation Length" },
                            new[] { "Thickness", "h", "Depth", "Foundation Thickness" });

                    case BuiltInCategory.OST_StructuralFraming:
                        return ThreeDim(symbol,
                            new[] { "b", "Width", "Flange Width", "bf" },
                            new[] { "h", "Depth", "d", "Height", "Total Depth" },
                            new[] { "tw", "Web Thickness", "t", "Flange Thickness", "tf" });

                    case BuiltInCategory.OST_Doors:
                    case BuiltInCategory.OST_Windows:
                        return WidthHeight(symbol);

                    case BuiltInCategory.OST_Walls:
                        // With several names, OneDim takes whichever listed parameter GetMmByName
                        // meets first.
                        return OneDim(symbol, "Width", "Thickness", "Wall Thickness");

                    case BuiltInCategory.OST_Floors:
                        return OneDim(symbol, "Thickness", "Default Thickness");

                    case BuiltInCategory.OST_GenericModel:
                        return OneDim(symbol, "Width", "Depth", "Thickness", "Height");
                }

                // Every category not listed above always gets the placeholder.
                return PlaceholderSegment;   // unmapped category
            }
            catch { }
            return PlaceholderSegment;
        }

        /// <summary>Doors / windows: width and height from the built-in family
        /// size params first, then a named-parameter scan, then the rough opening size.</summary>
        private static string WidthHeight(FamilySymbol symbol)
        {
            // Each ?? step runs only when the previous one returned null, so the rough opening
            // size is the last resort.
            int? w = GetMmBip(symbol, BuiltInParameter.FAMILY_WIDTH_PARAM)
                  ?? GetMmBip(symbol, BuiltInParameter.DOOR_WIDTH)
                  ?? GetMmBip(symbol, BuiltInParameter.WINDOW_WIDTH)
                  ?? GetMmByName(symbol, new[] { "Width", "Door Width", "Window Width", "Leaf Width" })
                  ?? GetMmBip(symbol, BuiltInParameter.FAMILY_ROUGH_WIDTH_PARAM);
            int? h = GetMmBip(symbol, BuiltInParameter.FAMILY_HEIGHT_PARAM)
                  ?? GetMmBip(symbol, BuiltInParameter.DOOR_HEIGHT)
                  ?? GetMmBip(symbol, BuiltInParameter.WINDOW_HEIGHT)
                  ?? GetMmByName(symbol, new[] { "Height", "Door Height", "Window Height", "Leaf Height" })
                  ?? GetMmBip(symbol, BuiltInParameter.FAMILY_ROUGH_HEIGHT_PARAM);
            // Width alone and height alone both produce a bare "Nmm", so the result does not say
            // which dimension it is.
            if (w != null && h != null) return $"{w}x{h}mm";
            if (w != null)              return $"{w}mm";
            if (h != null)              return $"{h}mm";
            return PlaceholderSegment;
        }

        /// <summary>Query a BuiltInParameter and convert from Revit internal feet to mm.
        /// Returns null when the BIP is unset, not a Double, or value is unusable.</summary>
        private static int? GetMmBip(FamilySymbol symbol, BuiltInParameter bip)
        {
            try
            {
                var p = symbol.get_Parameter(bip);
                if (p == null || !p.HasValue || p.StorageType != StorageType.Double) return null;
                double feet = p.AsDouble();
                // Zero or negative lengths count as unset.
                if (feet <= 0) return null;
                // Revit stores lengths in feet; 3.0 ft × 304.8 = 914.4, which rounds to 914. A
                // positive value below about 0.0016 ft rounds to 0 and is also treated as unset.
                int mm = (int)Math.Round(feet * 304.8);
                return mm > 0 ? mm : (int?)null;
            }
            catch { return null; }
        }

        /// <summary>Return "1200mm" for the first name-list candidate that resolves.</summary>
        private static string OneDim(FamilySymbol symbol, params string[] names)
        {
            int? v = GetMmByName(symbol, names);
            if (v == null) return PlaceholderSegment;
            return $"{v}mm";
        }

        /// <summary>Return "AxBmm" from the first two distinct dims found among the
        /// candidates, "Amm" when only one is found.</summary>
        private static string TwoDim(FamilySymbol symbol, params string[] allCandidates)
        {
            int[] dims = CollectDistinctDims(symbol, allCandidates, 2);
            if (dims.Length == 0) return PlaceholderSegment;
            if (dims.Length == 1) return $"{dims[0]}mm";
            return $"{dims[0]}x{dims[1]}mm";
        }

        /// <summary>
        /// Emit "WxDxTmm" for a 3D section (framing, foundation). Width is required; depth
        /// is added when set; thickness only when it is set and differs from both width and
        /// depth. Equal width and depth collapse to a single "Wmm" segment.
        /// </summary>
        private static string ThreeDim(FamilySymbol symbol,
                                       string[] widthNames, string[] depthNames, string[] thickNames)
        {
            int? w = GetMmByName(symbol, widthNames);
            int? d = GetMmByName(symbol, depthNames);
            int? t = GetMmByName(symbol, thickNames);

            // Width is mandatory; without it, depth and thickness are not reported.
            if (w == null || w.Value <= 0) return PlaceholderSegment;

            // Only the width is set -> single segment
            if (d == null || d.Value <= 0) return $"{w.Value}mm";

            // All three set AND thickness is genuinely distinct -> full 3D signature
            if (t != null && t.Value > 0 && t.Value != w.Value && t.Value != d.Value)
                return $"{w.Value}x{d.Value}x{t.Value}mm";

            // Width and depth differ -> two segments
            if (w.Value != d.Value) return $"{w.Value}x{d.Value}mm";

            // Width and depth are equal -> single segment
            return $"{w.Value}mm";
        }

        /// <summary>Collect up to <paramref name="maxCount"/> distinct positive-mm dims from
        /// the named-parameter lists, in scan order. Drops duplicates so an RC column with
        /// both "b" and "Width" set to the same 700 mm reads as a single 700mm segment.</summary>
        private static int[] CollectDistinctDims(FamilySymbol symbol, string[] names, int maxCount)
        {
            var found = new List<int>();
            foreach (var n in names)
            {
                // Querying one name at a time makes the candidate order the priority here, unlike
                // a multi-name GetMmByName call.
                var v = GetMmByName(symbol, new[] { n });
                if (v == null || v.Value <= 0) continue;
                // Equal values from different parameters count once.
                if (found.Contains(v.Value)) continue;
                found.Add(v.Value);
                if (found.Count >= maxCount) break;
            }
            return found.ToArray();
        }

        /// <summary>
        /// Case-insensitive sweep of every parameter on the type; return the length-converted
        /// mm value of the first that matches one of the candidate names with a positive value.
        /// Null when nothing matches.
        /// </summary>
        private static int? GetMmByName(FamilySymbol symbol, string[] names)
        {
            try
            {
                foreach (Parameter p in symbol.Parameters)
                {
                    try
                    {
                        if (p == null || p.StorageType != StorageType.Double) continue;
                        // HasValue check is required — without it, extracting a double from an
                        // empty parameter returns 0.0 and "no value" is conflated with a value.
                        if (!p.HasValue) continue;
                        string defName = p.Definition?.Name ?? "";
                        // The outer loop walks parameters, so with several names the first
                        // matching parameter in the type's parameter order wins, not the first
                        // name in the list.
                        foreach (var name in names)
                        {
                            if (string.Equals(defName, name, StringComparison.OrdinalIgnoreCase))
                            {
                                double feet = p.AsDouble();
                                // A matching parameter with a non-positive value does not end the
                                // search; later parameters may still match.
                                if (feet > 0)
                                {
                                    // Rounded to the nearest millimetre: 0.65617 ft × 304.8 =
                                    // 199.9996, which gives 200.
                                    return (int)Math.Round(feet * 304.8);
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        public string StatusText
        {
            get
            {
                // Checks run in priority order. An excluded row reports "Skipped" whatever its
                // name state, and the separator warning outranks "Unmapped".
                if (!IsIncluded) return "Skipped";
                // Already correctly named items should be handled first.
                if (IsAlreadyCompliant) return "Already Correct";
                // If original name contains '-' but isn't already compliant, flag it
                // so the user knows to fix it in Fine Tuning first.
                if (HasInvalidSeparator)
                    return "⚠ Contains '-' — fix in Fine Tuning first";
                if (!IsMapped) return "Unmapped";
                return "Mapped";
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
