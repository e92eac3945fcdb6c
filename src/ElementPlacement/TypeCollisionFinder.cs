/*
 * Finds family types that a linked model's MEP instances share with the host model, matched by
 * family and type name, and grades each pair. FindTypeCollisions builds one TypeCollision per key
 * from the given link instances in the HVAC_BICS categories and counts how many instances use each
 * type. It then indexes the host FamilySymbols by the same key and, for each match, compares
 * connector signatures from ConnectorHelpers.DescribeConnectors and type parameter values through
 * ReadTypeValueDiffs. ClassifySeverity, SystemSigEqual and ConnTypeTokens turn the two signatures
 * into a severity. FindInstancesOfCollisions maps collisions back to element ids using the same
 * FamKey key, so both methods must build keys identically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PELBEZA.Models;

namespace ElementPlacement
{
    /// <summary>
    /// Wykrywa kolizje TYPÓW rodzin między modelem hosta a linkiem:
    /// typy (rodzina, typ) używane przez instancje linku z kategorii HVAC/MEP są parowane
    /// z typami hosta o tej samej nazwie. Dla par porównywane są sygnatury złączy
    /// oraz wartości parametrów TYPU.
    /// </summary>
    public class TypeCollisionFinder
    {
        /// <summary>
        /// Categories whose instances are considered; an instance in any other category is skipped
        /// in step 1.
        /// </summary>
        private static readonly BuiltInCategory[] HVAC_BICS = new BuiltInCategory[]
        {
            BuiltInCategory.OST_DuctTerminal, BuiltInCategory.OST_DuctAccessory, BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_FabricationDuctwork, BuiltInCategory.OST_FlexDuctCurves,
            BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctSystem,
            BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FabricationPipework,
            BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PipeSegments,
            BuiltInCategory.OST_CableTray, BuiltInCategory.OST_CableTrayFitting,
            BuiltInCategory.OST_Conduit, BuiltInCategory.OST_ConduitFitting,
            BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_ElectricalEquipment,
            BuiltInCategory.OST_ElectricalFixtures, BuiltInCategory.OST_PlumbingFixtures
        };

        /// <summary>
        /// Lista kolizji typów używanych przez podane instancje linku, które istnieją też w hoście.
        /// Pusta lista = brak kolizji lub brak danych wejściowych.
        /// </summary>
        public List<TypeCollision> FindTypeCollisions(Document hostDoc, Document linkDoc, List<ElementId> placementElementIds)
        {
            // Every early exit returns this empty list, so callers never get null.
            var results = new List<TypeCollision>();
            if (hostDoc == null || linkDoc == null || placementElementIds == null || placementElementIds.Count == 0)
                return results;

            // Category ids are converted to long values once, so each instance's category can be
            // tested with a set lookup; a category whose conversion throws is simply left out of
            // the set.
            var hvacCatIds = new HashSet<long>();
            foreach (BuiltInCategory bic in HVAC_BICS)
            {
                try { hvacCatIds.Add(ElementSelection.ToIdValue(new ElementId(bic))); } catch { }
            }

            // 1) Typy używane przez instancje linku w kategoriach HVAC.
            var exposedByKey = new Dictionary<string, Element>(StringComparer.Ordinal);
            // usageCount counts every qualifying instance per key, while exposedByKey and shell
            // keep only the first instance seen for that key; e.g. three instances of one type
            // give one entry with a count of 3.
            var usageCount = new Dictionary<string, int>(StringComparer.Ordinal);
            var shell = new Dictionary<string, TypeCollision>(StringComparer.Ordinal);
            foreach (ElementId placeId in placementElementIds)
            {
                try
                {
                    // Ids that don't resolve to a FamilyInstance with a symbol, or whose category
                    // is outside the set, are skipped; an exception for one id skips only that id.
                    FamilyInstance fi = linkDoc.GetElement(placeId) as FamilyInstance;
                    if (fi?.Symbol == null) continue;
                    Category cat = fi.Category;
                    if (cat == null || !hvacCatIds.Contains(ElementSelection.ToIdValue(cat.Id))) continue;
                    string key = FamKey(fi.Symbol.FamilyName, fi.Symbol.Name);
                    usageCount[key] = usageCount.TryGetValue(key, out int uc) ? uc + 1 : 1;
                    // Later instances of an already seen type only raise the count; the first
                    // instance is the one whose connectors and type are examined later.
                    if (exposedByKey.ContainsKey(key)) continue;
                    exposedByKey[key] = fi;
                    shell[key] = new TypeCollision
                    {
                        FamilyName = fi.Symbol.FamilyName ?? "",
                        TypeName = fi.Symbol.Name ?? "",
                        CategoryName = cat.Name ?? ""
                    };
                }
                catch { }
            }
            // With no qualifying link instances there is nothing to pair, so the host is not
            // queried.
            if (exposedByKey.Count == 0) return results;

            // 2) Host FamilySymbol index (1x).
            var hostTypeIdByKey = new Dictionary<string, ElementId>(StringComparer.Ordinal);
            // If collecting host symbols fails as a whole, the method returns an empty list rather
            // than partial results.
            try
            {
                foreach (Element el in new FilteredElementCollector(hostDoc).OfClass(typeof(FamilySymbol)).ToElements())
                {
                    try
                    {
                        FamilySymbol sym = el as FamilySymbol;
                        if (sym == null) continue;
                        string key = FamKey(sym.FamilyName, sym.Name);
                        // When several host symbols share a key, the first one collected wins.
                        if (!hostTypeIdByKey.ContainsKey(key)) hostTypeIdByKey[key] = sym.Id;
                    }
                    catch { }
                }
            }
            catch { return results; }

            // 3) Para link ↔ host po (rodzina,typ).
            foreach (KeyValuePair<string, Element> kv in exposedByKey)
            {
                // Link types with no same-named host type are not collisions and are dropped.
                if (!hostTypeIdByKey.TryGetValue(kv.Key, out ElementId hostTypeId)) continue;
                TypeCollision tc = shell[kv.Key];
                // usageCount is filled for each key before that key enters exposedByKey, so this
                // reads the real instance count.
                tc.Instances = usageCount.TryGetValue(kv.Key, out int inst) ? inst : 1;
                // The link signature is taken from the first link instance of the type, not from
                // the type itself.
                tc.LinkSignature = ConnectorHelpers.DescribeConnectors(kv.Value);

                // Host connectors are read from a placed instance, so a host type with no
                // instances can't produce a signature.
                Element hostInstance = HostInstanceOf(hostDoc, hostTypeId);
                if (hostInstance == null)
                {
                    // Typ w modelu hosta bez instancji — brak sygnatury do porównania,
                    // sprawdzamy tylko wartości parametrów TYPU.
                    tc.Severity = CollisionSeverity.Unknown;
                    // Severity stays Unknown here, while type values are still compared.
                    ReadTypeValueDiffs(linkDoc, kv.Value, hostDoc, hostTypeId, tc);
                    results.Add(tc);
                    continue;
                }
                tc.HostSignature = ConnectorHelpers.DescribeConnectors(hostInstance);
                // With both signatures present, ClassifySeverity returns Match, ShapeMismatch or
                // SystemMismatch, or Unknown when either signature is empty.
                tc.Severity = ClassifySeverity(tc.LinkSignature, tc.HostSignature);
                ReadTypeValueDiffs(linkDoc, kv.Value, hostDoc, hostTypeId, tc);
                results.Add(tc);
            }

            // SystemMismatch collisions come first, because true sorts above false in descending
            // order; each group is then ordered by instance count, e.g. counts 5 and 2 give 5
            // before 2.
            return results
                .OrderByDescending(c => c.Severity == CollisionSeverity.SystemMismatch)
                .ThenByDescending(c => c.Instances)
                .ToList();
        }

        /// <summary>First host instance of the host type, or null.</summary>
        private static Element HostInstanceOf(Document hostDoc, ElementId hostTypeId)
        {
            try
            {
                // FamilyInstanceFilter limits the collector to instances of the given symbol;
                // FirstElement returns null when there are none, and any exception also yields
                // null.
                return new FilteredElementCollector(hostDoc)
                    .WherePasses(new FamilyInstanceFilter(hostDoc, hostTypeId))
                    .WhereElementIsNotElementType()
                    .FirstElement();
            }
            catch { return null; }
        }

        /// <summary>
        /// Odczyt różnic wartości parametrów TYPU (typ instancji linku vs typ hosta).
        /// Brak typu po którejś stronie → TypeValuesUnchecked = true.
        /// </summary>
        private static void ReadTypeValueDiffs(Document linkDoc, Element linkInst, Document hostDoc, ElementId hostTypeId, TypeCollision tc)
        {
            Element linkType = null;
            Element hostType = null;
            // A type lookup that throws leaves its variable null, which then marks the values as
            // unchecked instead of failing the whole collision.
            try { linkType = linkDoc.GetElement(linkInst.GetTypeId()); } catch { }
            try { hostType = hostDoc.GetElement(hostTypeId); } catch { }
            if (linkType == null || hostType == null)
            {
                tc.TypeValuesUnchecked = true;
                return;
            }

            ParameterSet hostParams;
            // The loop walks the parameters of the link type and looks up each one's counterpart
            // on the host type, so parameters present only on the host never appear in the diff.
            try { hostParams = linkType.Parameters; }
            catch { tc.TypeValuesUnchecked = true; return; }
            if (hostParams == null)
            {
                tc.TypeValuesUnchecked = true;
                return;
            }

            foreach (Parameter lp in hostParams)
            {
                try
                {
                    // Parameters without storage, without a definition, or listed by
                    // IsCosmeticTypeParam are not compared.
                    if (lp.StorageType == StorageType.None) continue;
                    Definition definition = lp.Definition;
                    if (definition == null) continue;
                    if (IsCosmeticTypeParam(definition)) continue;

                    Parameter hp = MatchTypeParamByDefinition(lp, definition, hostType);
                    if (hp == null) continue;
                    // A host match with a different storage type is skipped rather than reported,
                    // since its values can't be compared directly.
                    if (hp.StorageType != lp.StorageType) continue;

                    bool lpHas, hpHas;
                    try { lpHas = lp.HasValue; } catch { lpHas = false; }
                    try { hpHas = hp.HasValue; } catch { hpHas = false; }
                    // Both sides empty counts as equal; one side empty is a difference that is
                    // handled below.
                    if (!lpHas && !hpHas) continue;

                    // ElementId values are compared by the name of the referenced element, because
                    // raw ids belong to their own document; an invalid id reads as (none) on that
                    // side.
                    if (lp.StorageType == StorageType.ElementId)
                    {
                        // Porównanie po nazwie wskazanego elementu; nierozwiązywalne = skip.
                        string linkName = ElementIdName(linkDoc, lp);
                        string hostName = ElementIdName(hostDoc, hp);
                        // A null name means the id could not be resolved or the read threw, and
                        // such parameters are left out of the diff.
                        if (linkName == null || hostName == null) continue;
                        if (string.Equals(linkName, hostName, StringComparison.Ordinal)) continue;
                        // Entries read as name: link value → host value.
                        tc.DifferingTypeValues.Add($"{definition.Name}: {linkName} → {hostName}");
                        continue;
                    }

                    if (!ValuesDiffer(lp, hp, lpHas, hpHas)) continue;
                    // Both sides are formatted by FormatParamValue, so a side without a value
                    // shows as (none).
                    tc.DifferingTypeValues.Add($"{definition.Name}: {FormatParamValue(lp, lpHas)} → {FormatParamValue(hp, hpHas)}");
                }
                catch { }
            }
        }

        /// <summary>
        /// Parametry pomijane przy porównaniu: workset, nazwy rodziny/typu i znacznik typu.
        /// </summary>
        private static bool IsCosmeticTypeParam(Definition definition)
        {
            // Only built-in parameters can be cosmetic; shared and project parameters always
            // return false.
            if (!(definition is InternalDefinition id)) return false;
            try
            {
                BuiltInParameter bip = id.BuiltInParameter;
                return bip == BuiltInParameter.ELEM_PARTITION_PARAM ||
                       bip == BuiltInParameter.SYMBOL_FAMILY_AND_TYPE_NAMES_PARAM ||
                       bip == BuiltInParameter.ALL_MODEL_FAMILY_NAME ||
                       bip == BuiltInParameter.ALL_MODEL_TYPE_NAME ||
                       bip == BuiltInParameter.ALL_MODEL_TYPE_MARK;
            }
            catch { return false; }
        }

        /// <summary>
        /// Dopasowanie parametru typu hosta: built-in po BuiltInParameter, shared po GUID,
        /// w ostatniej kolejności po nazwie — tylko gdy nazwa jest unikalna w typie hosta.
        /// </summary>
        private static Parameter MatchTypeParamByDefinition(Parameter linkParam, Definition defn, Element hostType)
        {
            // Lookup order is built-in id, then shared GUID, then unique name; a valid built-in id
            // returns its result directly, even null, without trying the other routes.
            if (defn is InternalDefinition internalDef)
            {
                BuiltInParameter bip;
                try { bip = internalDef.BuiltInParameter; }
                catch { bip = BuiltInParameter.INVALID; }
                if (bip != BuiltInParameter.INVALID)
                {
                    try { return hostType.get_Parameter(bip); }
                    catch { return null; }
                }
            }
            try
            {
                // For a shared parameter the GUID lookup is final: a host type without that GUID
                // yields null and there is no fallback to the name.
                if (linkParam.IsShared)
                    return hostType.get_Parameter(linkParam.GUID);
            }
            catch { return null; }
            if (string.IsNullOrEmpty(defn.Name)) return null;
            try
            {
                IList<Parameter> byName = hostType.GetParameters(defn.Name);
                // Zero or several host parameters with that name give null, so an ambiguous name
                // is never paired.
                return byName != null && byName.Count == 1 ? byName[0] : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// StorageType-aware diff: Integer/Double liczbowo, String porządkowo (ordinal).
        /// </summary>
        private static bool ValuesDiffer(Parameter lp, Parameter hp, bool lpHas, bool hpHas)
        {
            // This check runs before the switch, so a value paired with no value differs whatever
            // the storage type.
            if (lpHas != hpHas) return true; // jedno ma wartość, drugie nie — rozbieżność
            try
            {
                switch (lp.StorageType)
                {
                    case StorageType.Double:
                        // Doubles are compared on the raw AsDouble values with a tolerance of
                        // 1e-9; e.g. 0.5 and 0.5000000001 count as equal.
                        return Math.Abs(lp.AsDouble() - hp.AsDouble()) > 1e-9;
                    case StorageType.Integer:
                        return lp.AsInteger() != hp.AsInteger();
                    case StorageType.String:
                        return !string.Equals(lp.AsString() ?? "", hp.AsString() ?? "", StringComparison.Ordinal);
                    default:
                        // ElementId and other storage types land here and never count as a
                        // difference; ElementId values are compared by name before this method is
                        // called.
                        return false;
                }
            }
            catch { return false; }
        }

        /// <summary>Nazwa elementu wskazanego parametrem ElementId (np. material typu). null = nierozwiązywalne.</summary>
        private static string ElementIdName(Document doc, Parameter p)
        {
            try
            {
                ElementId id = p.AsElementId();
                // An unset id becomes (none) rather than null, so it can still be compared and
                // reported against a named element.
                if (id == null || id == ElementId.InvalidElementId) return "(none)";
                // Null here, from a null document or an id with no element in that document, tells
                // the caller to skip the parameter.
                return doc?.GetElement(id)?.Name;
            }
            catch { return null; }
        }

        private static string FormatParamValue(Parameter p, bool has)
        {
            if (!has) return "(none)";
            try
            {
                // The display string from AsValueString is preferred; raw values are used only
                // when it is empty or throws.
                string vs = p.AsValueString();
                if (!string.IsNullOrEmpty(vs)) return vs;
            }
            catch { }
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String: return p.AsString() ?? "";
                    case StorageType.Integer: return p.AsInteger().ToString();
                    // Raw doubles are printed with four decimals, e.g. 1 becomes 1.0000, using the
                    // current culture's decimal separator.
                    case StorageType.Double: return p.AsDouble().ToString("F4");
                }
            }
            catch { }
            // An empty string is returned when every route fails or the storage type has no case.
            return "";
        }

        /// <summary>
        /// Returns the ids (from the given list) of family instances in the document whose
        /// (family, type) key matches one of the collisions.
        /// </summary>
        public HashSet<ElementId> FindInstancesOfCollisions(Document hostDoc, List<ElementId> linkedHvacInputIds, IEnumerable<TypeCollision> collisions)
        {
            var yielded = new HashSet<ElementId>();
            if (hostDoc == null || linkedHvacInputIds == null || collisions == null) return yielded;

            // Collisions are reduced to a key set built with FamKey, so an instance matches when
            // its symbol's family and type names equal a collision's.
            var divergedKeys = new HashSet<string>(collisions.Select(tc => FamKey(tc.FamilyName, tc.TypeName)), StringComparer.Ordinal);
            if (divergedKeys.Count == 0) return yielded;

            foreach (ElementId id in linkedHvacInputIds)
            {
                try
                {
                    // Each id is looked up in hostDoc; ids that aren't family instances there, or
                    // that throw, are skipped, and only ids from the input list can be returned.
                    FamilyInstance fi = hostDoc.GetElement(id) as FamilyInstance;
                    if (fi?.Symbol == null) continue;
                    if (divergedKeys.Contains(FamKey(fi.Symbol.FamilyName, fi.Symbol.Name)))
                        yielded.Add(id);
                }
                catch { }
            }
            return yielded;
        }

        private static CollisionSeverity ClassifySeverity(string linkSig, string hostSig)
        {
            // Identical strings give Match; otherwise the connector-type tokens decide: equal
            // tokens mean only dimensions differ (ShapeMismatch), and different tokens mean
            // SystemMismatch.
            if (string.IsNullOrEmpty(linkSig) || string.IsNullOrEmpty(hostSig)) return CollisionSeverity.Unknown;
            if (string.Equals(linkSig, hostSig, StringComparison.Ordinal)) return CollisionSeverity.Match;
            return SystemSigEqual(linkSig, hostSig) ? CollisionSeverity.ShapeMismatch : CollisionSeverity.SystemMismatch;
        }

        /// <summary>connType[]+familyType match, dims ignored (both already sorted ordinally).</summary>
        private static bool SystemSigEqual(string a, string b)
        {
            // Example: "A/B/10;C/D/20" and "C/D/25;A/B/10" both reduce to [A/B, C/D], so the
            // result is true even though the strings differ.
            List<string> tokA = ConnTypeTokens(a);
            List<string> tokB = ConnTypeTokens(b);
            // A different number of connectors fails at once; otherwise the tokens are compared
            // pairwise in sorted order.
            if (tokA.Count != tokB.Count) return false;
            for (int i = 0; i < tokA.Count; i++)
                if (!string.Equals(tokA[i], tokB[i], StringComparison.Ordinal)) return false;
            return true;
        }

        /// <summary>Each "ct/ft/..." bundle → "ct/ft" token (split on ';', cut the rest).</summary>
        private static List<string> ConnTypeTokens(string sig)
        {
            var tok = new List<string>();
            foreach (string bundle in sig.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries))
            {
                // A bundle with fewer than two slash-separated parts is kept whole as its own
                // token.
                string[] parts = bundle.Split('/');
                tok.Add(parts.Length >= 2 ? parts[0] + "/" + parts[1] : bundle);
            }
            // Sorting makes the token list independent of the order of connectors in the
            // signature.
            tok.Sort(StringComparer.Ordinal);
            return tok;
        }

        /// <summary>
        /// FindTypeCollisions and FindInstancesOfCollisions both rely on this key to pair link
        /// types, host types and instances; string concatenation treats a null family or type name
        /// as empty.
        /// </summary>
        private static string FamKey(string family, string type)
        {
            return family + "" + type;
        }
    }
}
