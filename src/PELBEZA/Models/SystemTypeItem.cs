/*
 * Wraps one Revit element type as a bindable row that proposes a new name built from a discipline
 * code, the chosen category's code and an owner code, and reports whether the current name already
 * fits. The constructor reads the type mark, a material and a dimension from the Revit type once.
 * Each of these reads works through a chain of fallbacks that catches any exception and ends in
 * the XXX or XXXX placeholders or NONE. NewName, the compliance flags and StatusText are worked
 * out on each read from that captured data, the selected category and the two code-provider
 * delegates. Setting IsIncluded or SelectedCategory raises change notifications for the properties
 * derived from them, so a bound list refreshes its status and name columns.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    public class SystemTypeItem : INotifyPropertyChanged
    {
        /// <summary>
        /// New items start included, so StatusText reports their mapping state rather than Skipped
        /// until the user opts out.
        /// </summary>
        private bool _isIncluded = true;
        /// <summary>
        /// Null means unmapped; IsMapped, NewName and the compliance checks all depend on this.
        /// </summary>
        private CategoryMapping _selectedCategory;
        /// <summary>
        /// Invoked on every NewName read rather than captured once, so a changed discipline or
        /// owner code shows up the next time NewName is read; this class raises no PropertyChanged
        /// for such changes.
        /// </summary>
        private readonly Func<string> _disciplineCodeProvider;
        private readonly Func<string> _ownerCodeProvider;

        /// <summary>
        /// Placeholder for a value that could not be read: used for the type mark, for the material
        /// (also whenever the extended convention is off) and for the dimensions of unsupported
        /// kinds.
        /// </summary>
        public const string DimensionUnknown = "XXX";
        /// <summary>
        /// Placeholder dimension for curtain walls, which have no layer thickness to report;
        /// MaterialUnresolved also treats it as unresolved.
        /// </summary>
        public const string DimensionNotApplicable = "XXXX";

        /// <summary>
        /// Captured at construction; the name, mark, material and dimension properties below are
        /// snapshots and do not follow later edits to the type.
        /// </summary>
        public ElementType RevitType { get; }
        public ElementId   TypeId    { get; }
        public string SystemKind   { get; }
        public string OriginalName { get; }
        public string TypeMark     { get; }
        public string Material     { get; }
        public string Dimensions   { get; }

        /// <summary>
        /// True when the type is mapped and its name already matches the new
        /// name, or, under the extended convention, matches it apart from the
        /// one segment that is ignored in the comparison.
        /// </summary>
        public bool IsQaCompliant
        {
            get
            {
                // Unmapped types have no NewName to compare against, so they never count as
                // compliant.
                if (!IsMapped) return false;
                if (IsAlreadyCompliant) return true;
                // The relaxed segment comparison applies only to extended names; a
                // plain-convention name must match NewName exactly.
                return UsesExtendedConvention &&
                       TypeItem.NamesMatchIgnoringSegment(OriginalName, NewName, 2, 6);
            }
        }

        public bool IsIncluded
        {
            get => _isIncluded;
            // StatusText is raised too because its first check is IsIncluded.
            set { _isIncluded = value; OnPropertyChanged(nameof(IsIncluded)); OnPropertyChanged(nameof(StatusText)); }
        }

        public CategoryMapping SelectedCategory
        {
            get => _selectedCategory;
            // Each property derived from the category is announced again, so bindings on the
            // proposed name and the status refresh together.
            set { _selectedCategory = value; OnPropertyChanged(nameof(SelectedCategory)); OnPropertyChanged(nameof(NewName)); OnPropertyChanged(nameof(IsMapped)); OnPropertyChanged(nameof(StatusText)); }
        }

        public bool IsMapped => SelectedCategory != null;

        /// <summary>
        /// The comparison is ordinal, so names that differ only by letter case are not treated as
        /// already correct.
        /// </summary>
        public bool IsAlreadyCompliant => IsMapped && string.Equals(OriginalName, NewName, StringComparison.Ordinal);

        public bool HasInvalidSeparator
        {
            get
            {
                // Extended names contain several hyphens by design, so this check only applies to
                // the plain convention.
                if (UsesExtendedConvention) return false;
                // A name without any hyphen cannot have a misplaced separator and is simply
                // wrapped by NewName.
                if (string.IsNullOrEmpty(OriginalName) || !OriginalName.Contains("-")) return false;
                if (IsAlreadyCompliant) return false;
                // Splitting on '-' gives four parts only when there are exactly three hyphens:
                // "A-B-C-D" passes, while "Wall-200" (two parts) or "A-B-C-D-E" (five parts) is
                // flagged.
                return OriginalName.Split('-').Length != 4;
            }
        }

        public string StatusText
        {
            get
            {
                // Order matters: an excluded item reads Skipped even if it is already correct, and
                // an already-correct name is never flagged for its hyphens.
                if (!IsIncluded)        return "Skipped";
                if (IsAlreadyCompliant)  return "Already Correct";
                if (HasInvalidSeparator) return "⚠ Contains '-' — fix in Fine Tuning first";
                if (!IsMapped)           return "Unmapped";
                return "Mapped";
            }
        }

        /// <summary>
        /// True when the new name carries Type Mark, material and dimensions
        /// segments between the category code and the owner code.
        /// </summary>
        public bool UsesExtendedConvention { get; }

        /// <summary>
        /// The two booleans choose the naming convention and whether the material comes from the
        /// architectural lookup. When usesExtendedConvention is false the architectural flag has no
        /// effect, because the material is then fixed to XXX.
        /// </summary>
        public SystemTypeItem(ElementType elementType, string systemKind,
                              Func<string> disciplineCodeProvider, Func<string> ownerCodeProvider,
                              bool usesExtendedConvention = false, bool architectural = false)
        {
            RevitType    = elementType;
            TypeId       = elementType.Id;
            SystemKind   = systemKind;
            // Read once; IsAlreadyCompliant and NewName compare against this value, not against
            // the type's current name.
            OriginalName = elementType.Name;
            UsesExtendedConvention = usesExtendedConvention;
            TypeMark     = ReadTypeMark(elementType);

            // Only the extended convention reads a material from Revit
            // (XXX when not determinable); otherwise it stays XXX.
            Material   = !usesExtendedConvention ? DimensionUnknown
                       : architectural           ? ReadArchitecturalMaterial(elementType, systemKind)
                       : ReadMaterial(elementType);
            // Dimensions are read under both conventions but only appear in NewName under the
            // extended one.
            Dimensions = ReadDimensions(elementType, systemKind);

            _disciplineCodeProvider = disciplineCodeProvider;
            _ownerCodeProvider      = ownerCodeProvider;
        }

        // ── Type Mark ───────────────────────────────────────────────────────────────

        private static string ReadTypeMark(ElementType et)
        {
            try
            {
                // The built-in Type Mark parameter is tried first; after Trim, a whitespace-only
                // value is treated as missing.
                var builtIn = et.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
                if (builtIn != null)
                {
                    var builtInValue = builtIn.AsString()?.Trim();
                    if (!string.IsNullOrEmpty(builtInValue)) return builtInValue;
                }

                // Fall back to any parameter named "Type Mark".
                foreach (Parameter p in et.Parameters)
                {
                    try
                    {
                        // Parameters without a definition are skipped instead of failing the whole
                        // lookup.
                        if (p?.Definition == null) continue;
                        if (string.Equals(p.Definition.Name, "Type Mark", StringComparison.OrdinalIgnoreCase))
                        {
                            var foundValue = p.AsString()?.Trim();
                            if (!string.IsNullOrEmpty(foundValue)) return foundValue;
                        }
                    }
                    catch
                    {
                        // try the next parameter
                    }
                }
            }
            catch
            {
                // fall through to XXX
            }
            // Reached when no non-empty mark is found or when the parameter access throws.
            return DimensionUnknown;
        }

        // ── Material — extended convention only ───────────────────────────────────
        //
        // Priority:
        //   1. The type's compound-structure core / structure layer material.
        //   2. The type's "Structural Material" parameter.
        //   3. Any other material parameter on the type.
        //   4. The built-in material parameter.
        //   5. The type's own material ids (a known material name wins).
        //   6. The material parameters of the first instance of this type.
        //   7. XXX — not determinable.

        private static string ReadMaterial(ElementType et)
        {
            try
            {
                // Every step below looks up materials by id in the type's own document.
                var doc = et.Document;

                // 1. Compound structure.
                var fromLayer = ReadCompoundStructureMaterial(et, doc);
                // A null result means there is no compound structure or no layer material, so the
                // parameter-based steps are tried next.
                if (fromLayer != null) return fromLayer;

                // 2. "Structural Material".
                try
                {
                    var structural = et.LookupParameter("Structural Material");
                    // Only an element-id parameter can point at a material; other storage types
                    // are ignored rather than parsed.
                    if (structural != null && structural.HasValue && structural.StorageType == StorageType.ElementId)
                    {
                        var mat = doc.GetElement(structural.AsElementId()) as Material;
                        if (mat != null) return MapMaterial(mat.Name);
                    }
                }
                catch
                {
                    // fall through
                }

                // 3. Any material parameter set directly on the type.
                var fromType = FindMaterialInParams(et.Parameters, doc);
                if (fromType != null) return fromType;

                // 4. Built-in material parameter.
                var materialParam = et.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
                // An invalid id means the parameter exists but is not set.
                if (materialParam != null && materialParam.HasValue && materialParam.AsElementId() != ElementId.InvalidElementId)
                {
                    var mat = doc.GetElement(materialParam.AsElementId()) as Material;
                    if (mat != null) return MapMaterial(mat.Name);
                }

                // 5. The type's material ids.
                var ids = et.GetMaterialIds(false);
                // Passing false asks Revit for the non-paint materials of the type.
                if (ids != null && ids.Count > 0)
                {
                    string first = null;
                    foreach (ElementId id in ids)
                    {
                        var mat = doc.GetElement(id) as Material;
                        if (mat == null) continue;
                        // The first resolvable material is kept as a fallback while the loop looks
                        // for one with a known name. If the ids give an unknown material followed
                        // by a known one, the known one is returned.
                        if (first == null) first = MapMaterial(mat.Name);
                        if (TypeItem.IsKnownMaterialName(mat.Name)) return MapMaterial(mat.Name);
                    }
                    if (first != null) return first;
                }

                // 6. Some types keep their parameters on the instance, not the
                //    type: search the first instance of this type.
                var instance = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .FirstOrDefault(e =>
                    {
                        // Elements whose GetTypeId throws count as non-matches, so the scan
                        // carries on. The scan walks the document's non-type elements until it
                        // reaches the first instance of this type.
                        try { return e.GetTypeId() == et.Id; }
                        catch { return false; }
                    });
                // A type with no placed instance falls through to XXX.
                if (instance != null)
                {
                    var fromInst = FindMaterialInParams(instance.Parameters, doc);
                    if (fromInst != null) return fromInst;
                }
            }
            catch
            {
                // fall through to XXX
            }

            // 7. Not determinable.
            return DimensionUnknown;
        }

        private static string ReadCompoundStructureMaterial(ElementType et, Document doc)
        {
            try
            {
                // Only host-object types such as wall, floor, roof and ceiling types carry a
                // compound structure; any other type returns null at once.
                if (!(et is HostObjAttributes host)) return null;
                var cs = host.GetCompoundStructure();
                if (cs == null) return null;

                var materialId = ElementId.InvalidElementId;
                // -1 stands for "no core layer"; it also covers a failed GetFirstCoreLayerIndex
                // call.
                int coreIndex = -1;
                try { coreIndex = cs.GetFirstCoreLayerIndex(); }
                catch { }
                if (coreIndex >= 0)
                {
                    try { materialId = cs.GetMaterialId(coreIndex); }
                    catch { }
                }

                // No core material: first structure layer with a material.
                if (materialId == ElementId.InvalidElementId)
                {
                    // Only layers whose function is Structure count here; the next loop drops that
                    // restriction.
                    for (int i = 0; i < cs.LayerCount; i++)
                    {
                        try
                        {
                            if (cs.GetLayerFunction(i) != MaterialFunctionAssignment.Structure) continue;
                            var id = cs.GetMaterialId(i);
                            if (id != ElementId.InvalidElementId) { materialId = id; break; }
                        }
                        catch
                        {
                            // next layer
                        }
                    }
                }

                // Still none: first layer with any material.
                if (materialId == ElementId.InvalidElementId)
                {
                    // Last resort: the first layer in order that has any material, whatever its
                    // function.
                    for (int i = 0; i < cs.LayerCount; i++)
                    {
                        try
                        {
                            var id = cs.GetMaterialId(i);
                            if (id != ElementId.InvalidElementId) { materialId = id; break; }
                        }
                        catch
                        {
                            // next layer
                        }
                    }
                }

                // An id that does not resolve to a Material yields null, and ReadMaterial then
                // moves on to its parameter steps.
                if (materialId != ElementId.InvalidElementId)
                {
                    var mat = doc.GetElement(materialId) as Material;
                    if (mat != null) return MapMaterial(mat.Name);
                }
            }
            catch
            {
                // fall through
            }
            return null;
        }

        // "Structural Material" wins outright; otherwise the first parameter
        // whose name contains "material".
        private static string FindMaterialInParams(ParameterSet parameters, Document doc)
        {
            // Holds the mapped material of the first parameter whose name contains "material". It
            // is used only if no Structural Material parameter turns up later in the set.
            string fallback = null;
            foreach (Parameter p in parameters)
            {
                try
                {
                    // Only element-id parameters that are set can reference a material.
                    if (p == null || p.StorageType != StorageType.ElementId || !p.HasValue) continue;
                    var id = p.AsElementId();
                    if (id == null || id == ElementId.InvalidElementId) continue;
                    var mat = doc.GetElement(id) as Material;
                    if (mat == null) continue;
                    var name = p.Definition?.Name ?? "";
                    // Returning here means Structural Material wins even when it comes after
                    // another material parameter in the set.
                    if (string.Equals(name, "Structural Material", StringComparison.OrdinalIgnoreCase))
                        return MapMaterial(mat.Name);
                    // The name is lowercased first so the substring test ignores case; a name like
                    // "Finish Material" qualifies.
                    if (name.ToLowerInvariant().Contains("material") && fallback == null)
                        fallback = MapMaterial(mat.Name);
                }
                catch
                {
                    // try next
                }
            }
            return fallback;
        }

        /// <summary>
        /// Every material name, whichever step found it, passes through the shared mapping in
        /// TypeItem.
        /// </summary>
        private static string MapMaterial(string name) => TypeItem.MapMaterial(name);

        /// <summary>
        /// True for the curtain-wall placeholder and for the NONE returned by
        /// ReadArchitecturalMaterial; the XXX placeholder does not count.
        /// </summary>
        public bool MaterialUnresolved => Material == DimensionNotApplicable || Material == "NONE";

        // Architectural types resolve their material through the material
        // lookup rather than the generic material mapping.
        private static string ReadArchitecturalMaterial(ElementType et, string systemKind)
        {
            try
            {
                // A curtain-wall name or a layer material comes first; only when neither exists
                // are the type's material ids and parameters consulted.
                var domain = ArchitecturalMaterialName(et, systemKind);
                if (!string.IsNullOrWhiteSpace(domain))
                    return ElementPlacement.MaterialLookup.ResolveMaterial(domain);
                var assembly = FirstMaterialName(et);
                if (!string.IsNullOrWhiteSpace(assembly))
                    return ElementPlacement.MaterialLookup.ResolveMaterial(assembly);
            }
            catch
            {
                // fall through to NONE
            }
            // Reached when neither source gives a name or when resolving throws; unlike XXX, this
            // NONE makes MaterialUnresolved true.
            return "NONE";
        }

        private static string ArchitecturalMaterialName(ElementType et, string systemKind)
        {
            // Curtain walls have no layers to read, so they get a fixed material.
            if (et is WallType w)
            {
                try
                {
                    // The Kind check sits in its own try block, so a failure here still falls back
                    // to the layer lookup.
                    if (w.Kind == WallKind.Curtain)
                        return "Curtain Walls";
                }
                catch
                {
                    // fall through
                }
            }

            // Otherwise the first layer of the assembly that carries a material.
            return FirstLayerMaterialName(et);
        }

        /// <summary>
        /// The material of the first compound-structure layer that has a named
        /// material. Never inspects layer functions, widths, or core vs non-core.
        /// </summary>
        private static string FirstLayerMaterialName(ElementType et)
        {
            try
            {
                if (!(et is HostObjAttributes host)) return null;
                var cs = host.GetCompoundStructure();
                if (cs == null) return null;
                var doc = et.Document;
                // Layers are visited in the order GetLayers returns them, and the first one whose
                // material has a non-blank name wins. A layer whose id does not resolve to a
                // Material is skipped.
                var layers = cs.GetLayers();
                for (int i = 0; i < layers.Count; i++)
                {
                    try
                    {
                        var mat = doc.GetElement(layers[i].MaterialId) as Material;
                        if (mat != null && !string.IsNullOrWhiteSpace(mat.Name))
                            return mat.Name;
                    }
                    catch
                    {
                        // try the next layer in this same assembly
                    }
                }
            }
            catch
            {
                // fall through
            }
            return null;
        }

        private static string ThickestLayerMaterialName(
            ElementType et,
            Func<MaterialFunctionAssignment, string, bool> matches)
        {
            try
            {
                if (!(et is HostObjAttributes host))
                    return null;
                var cs = host.GetCompoundStructure();
                if (cs == null)
                    return null;
                var doc = et.Document;
                double best = 0.0;
                string bestName = null;
                for (int i = 0; i < cs.LayerCount; i++)
                {
                    try
                    {
                        var mat = doc.GetElement(cs.GetMaterialId(i)) as Material;
                        if (mat == null)
                            continue;
                        var mn = mat.Name ?? "";
                        MaterialFunctionAssignment fn;
                        try { fn = cs.GetLayerFunction(i); }
                        catch { fn = MaterialFunctionAssignment.None; }
                        if (!matches(fn, mn))
                            continue;
                        var w = cs.GetLayerWidth(i);
                        if (w > best)
                        {
                            best = w;
                            bestName = mn;
                        }
                    }
                    catch
                    {
                        // next layer
                    }
                }
                return bestName;
            }
            catch
            {
                return null;
            }
        }

        private static string FirstMaterialName(ElementType et)
        {
            try
            {
                var doc = et.Document;
                // Material ids are tried first; parameter values are used only if no id gives a
                // usable name.
                var ids = et.GetMaterialIds(false);
                // An exception in this id loop also skips the parameter search, because only the
                // outer catch covers it.
                if (ids != null)
                    foreach (ElementId id in ids)
                        if (doc.GetElement(id) is Material m
                            && !string.IsNullOrWhiteSpace(m.Name))
                            return m.Name;
                foreach (Parameter p in et.Parameters)
                {
                    try
                    {
                        if (p == null || p.StorageType != StorageType.ElementId || !p.HasValue)
                            continue;
                        // An ordinal search on the lowercased name gives a case-insensitive match
                        // for any parameter whose name contains "material".
                        if ((p.Definition?.Name ?? "").ToLowerInvariant().IndexOf("material", StringComparison.Ordinal) < 0)
                            continue;
                        // A blank name returned here is rejected by the whitespace check in
                        // ReadArchitecturalMaterial, which then returns NONE.
                        if (doc.GetElement(p.AsElementId()) is Material m)
                            return m.Name;
                    }
                    catch
                    {
                        // try next
                    }
                }
            }
            catch
            {
                // No material data.
            }
            return null;
        }

        // ── Dimensions ────────────────────────────────────────────────────────────
        //
        //   • Wall Types: curtain walls → XXXX; otherwise the thickest wall-finish
        //     layer, then the wall width parameter, then width/thickness params.
        //   • Floor / Roof / Ceiling Types: for ceilings the thickest gypsum
        //     layer first; then the thickest substantial finish layer, then the
        //     total compound width, then thickness params.
        //   • All other types keep XXX.

        // Keyword sets: they decide which layer supplies the dimension; they do
        // not decide the material name.
        private static readonly string[] WallFinishKeywords = new[] {
            "wood", "timber", "parquet",
            "granite", "marble", "porcelain", "ceramic"
        };
        /// <summary>
        /// Used only for ceilings, where the thickest board layer is preferred over any other
        /// finish.
        /// </summary>
        private static readonly string[] GypsumKeywords = new[] {
            "gypsum board", "gypsumboard", "gyp board", "gypboard", "plasterboard", "drywall"
        };
        // Boards always count as a substantial finish.
        private static readonly string[] BoardKeywords = new[] {
            "gypsum board", "gypsumboard", "gyp board", "gypboard", "plasterboard", "drywall",
            "cement board", "cementboard", "fibre board", "fiber board"
        };
        // Negligible coatings excluded from SUBSTANTIAL-finish detection only.
        private static readonly string[] NegligibleFinishKeywords = new[] {
            "paint", "epoxy", "coating", "primer", "sealer",
            "varnish", "lacquer", "plaster", "render", "stucco", "acrylic", "skim"
        };
        /// <summary>
        /// Checked last in IsSubstantialFinish. Entries shared with NegligibleFinishKeywords, such
        /// as plaster and render, never match here because the negligible check runs first.
        /// </summary>
        private static readonly string[] SubstantialFinishKeywords = new[] {
            "wood", "timber", "parquet", "laminate",
            "granite", "marble", "porcelain", "ceramic", "tile", "terrazzo", "stone", "gravel",
            "screed", "carpet", "vinyl", "linoleum", "rubber",
            "gypsum", "plaster", "render", "cement board", "finish"
        };

        private static string ReadDimensions(ElementType et, string systemKind)
        {
            try
            {
                // Kind names are compared exactly and with case; any other value, including null,
                // yields XXX.
                if (systemKind == "Wall Types")
                    return WallDimension(et);
                if (systemKind == "Floor Types" || systemKind == "Roof Types" ||
                    systemKind == "Ceiling Types")
                    return LayeredDimension(et, systemKind == "Ceiling Types");
            }
            catch
            {
                // No layer data → XXX.
            }
            return DimensionUnknown;
        }

        private static string WallDimension(ElementType et)
        {
            if (et is WallType wallType)
            {
                try
                {
                    // Curtain walls report XXXX instead of a measured width.
                    if (wallType.Kind == WallKind.Curtain)
                        return DimensionNotApplicable;
                }
                catch
                {
                    // fall through
                }
            }

            // For walls the layer function is ignored and only the material name decides. For
            // example, layers of 0.05 ft Wood and 0.6 ft Concrete give 0.05 × 304.8 = 15.24,
            // rounded to 15mm, so a wood-finished wall reports its finish, not its full width.
            var finish = ThickestLayerMm(et, (fn, name) => ContainsAny(name, WallFinishKeywords));
            if (finish.HasValue) return $"{finish.Value}mm";

            // The built-in wall width comes before the parameters matched by name; both are
            // converted from Revit's internal feet to millimetres.
            var width = GetMmBip(et, BuiltInParameter.WALL_ATTR_WIDTH_PARAM)
                        ?? GetMmByName(et, "Width", "Thickness", "Wall Thickness");
            if (!width.HasValue) return DimensionUnknown;
            return $"{width.Value}mm";
        }

        private static string LayeredDimension(ElementType et, bool isCeiling)
        {
            if (isCeiling)
            {
                // For ceilings a board layer wins even when a thicker substantial finish exists.
                var gypsum = ThickestLayerMm(et, (fn, name) => ContainsAny(name, GypsumKeywords));
                if (gypsum.HasValue) return $"{gypsum.Value}mm";
            }

            var finish = ThickestLayerMm(et, IsSubstantialFinish);
            if (finish.HasValue) return $"{finish.Value}mm";

            // With no qualifying finish layer the whole assembly width is used, then thickness
            // parameters for types without a compound structure.
            var total = GetCompoundThicknessMm(et)
                        ?? GetMmByName(et, "Default Thickness", "Thickness");
            if (!total.HasValue) return DimensionUnknown;
            return $"{total.Value}mm";
        }

        private static bool IsSubstantialFinish(MaterialFunctionAssignment function, string materialName)
        {
            // Board keywords come first because names like plasterboard also contain the
            // negligible keyword plaster.
            if (ContainsAny(materialName, BoardKeywords)) return true;
            if (ContainsAny(materialName, NegligibleFinishKeywords)) return false;
            // A structural layer counts only when its material is a board, so a concrete slab is
            // not reported as the finish.
            if (function == MaterialFunctionAssignment.Structure) return false;
            // Finish layers count whatever their material, as long as it is not a negligible
            // coating.
            if (function == MaterialFunctionAssignment.Finish1 || function == MaterialFunctionAssignment.Finish2) return true;
            return ContainsAny(materialName, SubstantialFinishKeywords);
        }

        private static bool ContainsAny(string text, string[] keywords)
        {
            // Blank names never match, so layers without a material cannot pass a keyword test.
            if (string.IsNullOrWhiteSpace(text)) return false;
            var lower = text.ToLowerInvariant();
            foreach (var keyword in keywords)
                if (lower.Contains(keyword)) return true;
            return false;
        }

        private static int? ThickestLayerMm(ElementType et, Func<MaterialFunctionAssignment, string, bool> matches)
        {
            try
            {
                if (!(et is HostObjAttributes host)) return null;
                var cs = host.GetCompoundStructure();
                if (cs == null) return null;
                var doc = et.Document;
                // Starts at zero, so only layers with a positive width can be chosen; with no
                // match the method returns null.
                double best = 0.0;
                for (int i = 0; i < cs.LayerCount; i++)
                {
                    try
                    {
                        var name = (doc.GetElement(cs.GetMaterialId(i)) as Material)?.Name ?? "";
                        MaterialFunctionAssignment fn;
                        try { fn = cs.GetLayerFunction(i); }
                        catch { fn = MaterialFunctionAssignment.None; }
                        if (!matches(fn, name)) continue;
                        var w = cs.GetLayerWidth(i);
                        if (w > best) best = w;
                    }
                    catch
                    {
                        // next layer
                    }
                }
                if (best <= 0.0) return null;
                // Revit stores lengths in feet, and 304.8 converts them to millimetres. A width of
                // 0.001 ft rounds to 0mm and is rejected below.
                int mm = (int)Math.Round(best * 304.8);
                return mm <= 0 ? (int?)null : mm;
            }
            catch
            {
                return null;
            }
        }

        private static int? GetCompoundThicknessMm(ElementType et)
        {
            try
            {
                if (!(et is HostObjAttributes host)) return null;
                var cs = host.GetCompoundStructure();
                if (cs == null) return null;
                var width = cs.GetWidth();
                // A total width that is not positive gives null, so the caller falls back to
                // thickness parameters.
                return width > 0.0 ? (int)Math.Round(width * 304.8) : (int?)null;
            }
            catch
            {
                return null;
            }
        }

        private static int? GetMmBip(ElementType et, BuiltInParameter bip)
        {
            try
            {
                var p = et.get_Parameter(bip);
                // Only double parameters are accepted; a parameter that is not set gives null.
                if (p == null || !p.HasValue || p.StorageType != StorageType.Double) return null;
                var value = p.AsDouble();
                return value > 0.0 ? (int)Math.Round(value * 304.8) : (int?)null;
            }
            catch
            {
                return null;
            }
        }

        private static int? GetMmByName(ElementType et, params string[] names)
        {
            try
            {
                // Parameters are visited in the set's order, and the first one matching any given
                // name with a positive value wins. So the order of the names argument does not
                // rank Width above Thickness.
                foreach (Parameter p in et.Parameters)
                {
                    try
                    {
                        if (p == null || p.StorageType != StorageType.Double || !p.HasValue) continue;
                        var paramName = p.Definition?.Name ?? "";
                        foreach (var name in names)
                        {
                            if (!string.Equals(paramName, name, StringComparison.OrdinalIgnoreCase)) continue;
                            var value = p.AsDouble();
                            // A matching parameter with a zero or negative value is skipped, and
                            // the search continues.
                            if (value > 0.0) return (int)Math.Round(value * 304.8);
                        }
                    }
                    catch
                    {
                        // try next
                    }
                }
            }
            catch
            {
                // fall through
            }
            return null;
        }

        public string NewName
        {
            get
            {
                // IsAlreadyCompliant and StatusText rely on this null to treat the item as
                // unmapped.
                if (!IsMapped) return null;
                if (UsesExtendedConvention)
                    return $"{_disciplineCodeProvider()}-{SelectedCategory.Code}-{TypeMark}-{Material}-{Dimensions}-{_ownerCodeProvider()}";

                var prefix = _disciplineCodeProvider() + "-" + SelectedCategory.Code + "-";
                var suffix = "-" + _ownerCodeProvider();
                // An original that already carries this prefix and suffix is kept unchanged, so
                // renaming it again gives the same name. The length check stops a short name whose
                // prefix and suffix overlap from passing: with prefix A-B- and suffix -C, the name
                // A-B-C matches both ends but has 5 characters against the 6 required, so it is
                // wrapped.
                if (OriginalName.StartsWith(prefix, StringComparison.Ordinal) &&
                    OriginalName.EndsWith(suffix, StringComparison.Ordinal) &&
                    OriginalName.Length >= prefix.Length + suffix.Length)
                    return OriginalName;
                // Example: discipline A, category B, owner C and original name Basic 200 give
                // A-B-Basic 200-C.
                return prefix + OriginalName + suffix;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling member's name when none is passed, though the
        /// setters here always pass one.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            // The null-conditional call skips raising the event when nothing is subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
