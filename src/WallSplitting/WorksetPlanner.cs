/*
 * Builds a per-element workset assignment plan from a list of WorksetDefinition rules, then
 * applies the chosen rows to the model. PlanAssignments picks candidate elements by the categories
 * of non-manual definitions, or links and imports when any link rule exists. CreateRow fills each
 * row's names, level, system classification and current workset. Matches tests every non-manual
 * definition in list order; the first hit sets the target and more than one hit marks the row
 * ambiguous. BuildReport turns included rows into (element id, workset id) pairs for
 * WorksetMapService.Apply and collects warnings. The only shared state is the static, read-only
 * ClassificationAliases table.
 */
using System.Linq;
using App.Resources;
using Updater;

namespace WallSplitting;

/// <summary>
/// 工作集分類規劃：把 WorksetDefinition（分類庫）套到模型的 building element 上，
/// 回傳逐元件的「待確認分類計畫」，並可把勾選的計畫套用到模型。
///
/// 規則：只處理有工作集參數、非元素型別的元素；每個元素依序比對所有非手動庫，
/// 取第一個命中者為目標 workset，命中多於一個時標為 ambiguous；無命中 → 未分類，不亂丟。
/// </summary>
public class WorksetPlanner
{
    /// <summary>
    /// Keeps only letters and digits, lowercased, then maps the result through
    /// ClassificationAliases so spelling variants compare equal; for example "Supply Air" becomes
    /// "supplyair" before the alias lookup.
    /// </summary>
    private static string NormalizeClassification(string text)
    {
        // Blank input returns StringTable.cv() directly and skips the alias lookup.
        if (string.IsNullOrWhiteSpace(text)) return StringTable.cv();
        var builder = new System.Text.StringBuilder(text.Length);
        foreach (var ch in text)
        {
            if (char.IsLetterOrDigit(ch)) builder.Append(char.ToLowerInvariant(ch));
        }
        var key = builder.ToString();
        // The lookup is ordinal on the already-normalized key, so an alias key can only be found
        // if it is itself in lowercase letter-and-digit form.
        return ClassificationAliases.TryGetValue(key, out var alias) ? alias : key;
    }

    /// <summary>MEP 系統分類（Piping / Mechanical，各用自己的 TypeId 參數）。</summary>
    public string GetSystemName(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Element element)
    {
        // Sources are tried in order and the first non-blank one wins: the system classification
        // parameter, then the piping and duct system type parameters, then the element's
        // connectors.
        if (element == null) return StringTable.cv();
        var classification = GetParameterText(element, Autodesk.Revit.DB.BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
        if (!string.IsNullOrWhiteSpace(classification)) return classification;

        Autodesk.Revit.DB.BuiltInParameter[] systemTypeParams =
        {
            Autodesk.Revit.DB.BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM,
            Autodesk.Revit.DB.BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM,
        };
        foreach (var builtIn in systemTypeParams)
        {
            // An exception on one parameter is swallowed and the loop moves on to the next
            // parameter.
            try
            {
                var parameter = element.get_Parameter(builtIn);
                if (parameter == null) continue;
                // An ElementId-valued parameter is resolved to its system type, and that type's
                // SystemClassification enum name is returned; any other type falls through to the
                // parameter's own text.
                if (parameter.StorageType == Autodesk.Revit.DB.StorageType.ElementId)
                {
                    var systemType = doc.GetElement(parameter.AsElementId());
                    if (systemType is Autodesk.Revit.DB.Plumbing.PipingSystemType
                        pt) return pt.SystemClassification.ToString();
                    if (systemType is Autodesk.Revit.DB.Mechanical.MechanicalSystemType
                        mt) return mt.SystemClassification.ToString();
                }

                var text = parameter.AsValueString();
                if (string.IsNullOrWhiteSpace(text)) text = parameter.AsString();
                if (!string.IsNullOrWhiteSpace(text)) return text;
            }
            catch { }
        }
        // Reached only when no parameter produced text.
        return this.GetConnectedSystemClassification(doc, element);
    }

    /// <summary>
    /// Finds a connector manager on a FamilyInstance's MEPModel or on an MEPCurve, then returns the
    /// classification of the first connector whose system type is a piping or mechanical system
    /// type. Every other case, including exceptions, ends in StringTable.cv().
    /// </summary>
    private string GetConnectedSystemClassification(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Element element)
    {
        try
        {
            Autodesk.Revit.DB.ConnectorManager? manager = null;
            if (element is Autodesk.Revit.DB.FamilyInstance fi && fi.MEPModel != null)
                manager = fi.MEPModel.ConnectorManager;
            else if (element is Autodesk.Revit.DB.MEPCurve mc)
                manager = mc.ConnectorManager;
            if (manager == null) return StringTable.cv();
            foreach (Autodesk.Revit.DB.Connector connector in manager.Connectors)
            {
                try
                {
                    var system = connector.MEPSystem;
                    if (system == null) continue;
                    var systemType = doc.GetElement(system.GetTypeId());
                    if (systemType is Autodesk.Revit.DB.Plumbing.PipingSystemType
                        pt) return pt.SystemClassification.ToString();
                    if (systemType is Autodesk.Revit.DB.Mechanical.MechanicalSystemType
                        mt) return mt.SystemClassification.ToString();
                }
                catch { }
            }
        }
        catch { }
        return StringTable.cv();
    }

    /// <summary>
    /// Prefers the formatted value string and falls back to the raw string; a missing parameter or
    /// an exception yields StringTable.cv().
    /// </summary>
    private static string GetParameterText(
        Autodesk.Revit.DB.Element element,
        Autodesk.Revit.DB.BuiltInParameter builtIn)
    {
        try
        {
            var parameter = element.get_Parameter(builtIn);
            if (parameter == null) return StringTable.cv();
            var text = parameter.AsValueString();
            if (string.IsNullOrWhiteSpace(text)) text = parameter.AsString();
            return text ?? StringTable.cv();
        }
        catch
        {
            return StringTable.cv();
        }
    }

    /// <summary>
    /// 建立分類計畫。targetNameOf 把命中的庫轉成目標 workset 名稱，
    /// worksetNames / worksetIds 用來對照現有與目標 workset。
    /// 只涵蓋「非手動指派」的庫；link 與匯入 CAD 只有在有 link 規則的庫時才處理。
    /// </summary>
    public (System.Collections.Generic.List<PELBEZA.Models.WorksetAssignmentRow> rows,
            PELBEZA.Models.AssignmentPlanSummary summary)
        PlanAssignments(
            Autodesk.Revit.DB.Document doc,
            System.Collections.Generic.IList<PELBEZA.Models.WorksetDefinition> definitions,
            System.Func<PELBEZA.Models.WorksetDefinition, string> targetNameOf,
            System.Collections.Generic.Dictionary<int, string> worksetNames,
            System.Collections.Generic.Dictionary<string, int> worksetIds)
    {
        var rows = new System.Collections.Generic.List<PELBEZA.Models.WorksetAssignmentRow>();
        var summary = new PELBEZA.Models.AssignmentPlanSummary();
        // A null document or an empty definition list gives an empty row list and a zeroed
        // summary.
        if (doc == null || definitions == null || definitions.Count == 0) return (rows, summary);

        // Manual-only definitions take no part in category scoping or matching.
        var autoDefinitions = definitions.Where(d => !d.IsManualOnly).ToList();
        var categoryIds = new System.Collections.Generic.HashSet<int>();
        foreach (var definition in autoDefinitions)
            foreach (var category in definition.Categories) categoryIds.Add((int)category);
        bool hasLinkRule = autoDefinitions.Any(d => d.IsLinkRule);

        var usedDefinitions = new System.Collections.Generic.HashSet<PELBEZA.Models.WorksetDefinition>();
        // Walks every non-type element in the document; the filters below narrow it down.
        var elements =
            new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .WhereElementIsNotElementType();
        foreach (var element in elements)
        {
            try
            {
                if (element == null) continue;
                // The workset parameter is the test for a workset-bearing element; anything
                // without it is skipped.
                var worksetParam = element.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ELEM_PARTITION_PARAM);
                if (worksetParam == null) continue; // not building element

                // Links and imports bypass the category scope, but only when some non-manual
                // definition is a link rule.
                bool isLinkOrImport = element is Autodesk.Revit.DB.RevitLinkInstance
                    || element is Autodesk.Revit.DB.ImportInstance;
                if (!isLinkOrImport)
                {
                    Autodesk.Revit.DB.Category? category;
                    // Reading Category can throw; such an element is skipped instead of ending the
                    // whole scan.
                    try { category = element.Category; }
                    catch { continue; }
                    if (category == null) continue;
                    if (!categoryIds.Contains(category.Id.IntegerValue)) continue;
                }
                else if (!hasLinkRule)
                {
                    continue;
                }

                // The row is built before matching because Matches reads its SystemName,
                // FamilyName, TypeName and CategoryName.
                var row = this.CreateRow(doc, element, worksetNames);
                PELBEZA.Models.WorksetDefinition? match = null;
                string reason = StringTable.cv();
                int matchCount = 0;
                // Every candidate is tested so that matches can be counted, but only the first hit
                // in definition order is kept. If definitions A and B both match, A becomes the
                // target, matchCount is 2 and the row is flagged ambiguous.
                foreach (var candidate in autoDefinitions)
                {
                    if (!this.Matches(doc, element, row, candidate, isLinkOrImport, out var candidateReason)) continue;
                    matchCount++;
                    if (match == null)
                    {
                        match = candidate;
                        reason = candidateReason;
                    }
                }
                if (match == null)
                {
                    // Unmatched links and imports are dropped without counting them as
                    // unclassified.
                    if (!isLinkOrImport) summary.UnclassifiedInScope++;
                    continue;
                }
                usedDefinitions.Add(match);
                row.TargetWorkset = targetNameOf.Invoke(match);
                row.Confidence = match.Confidence;
                row.Reason = reason;
                row.IsAmbiguous = matchCount > 1;
                row.IsEditable = !worksetParam.IsReadOnly;
                // When the target name is not in worksetIds, TargetWorksetIdValue keeps whatever
                // value the row already held.
                if (worksetIds.TryGetValue(row.TargetWorkset, out var targetId))
                    row.TargetWorksetIdValue = targetId;

                // Keyword 信賴度永不自動勾選；鎖定或已在正確 workset 時也不勾。
                row.IsIncluded =
                    match.Confidence != PELBEZA.Models.MatchConfidence.Keyword && row.IsEditable && !row.IsAlreadyCorrect;

                // Locked, already-correct and matched are exclusive buckets; Ambiguous is counted
                // on top of whichever bucket applies.
                if (!row.IsEditable) summary.Locked++;
                else if (row.IsAlreadyCorrect) summary.AlreadyCorrect++;
                else summary.Matched++;
                if (row.IsAmbiguous) summary.Ambiguous++;
                rows.Add(row);
            }
            catch
            {
            }
        }

        // usedDefinitions only ever holds non-manual definitions, so every manual-only definition
        // is counted here as empty.
        summary.EmptyWorksets = definitions.Count(d => !usedDefinitions.Contains(d));
        // Rows are ordered case-insensitively by target workset, then category, then family.
        return (
            rows.OrderBy(r => r.TargetWorkset, System.StringComparer.OrdinalIgnoreCase)
              .ThenBy(r => r.CategoryName, System.StringComparer.OrdinalIgnoreCase)
              .ThenBy(r => r.FamilyName, System.StringComparer.OrdinalIgnoreCase)
              .ToList(),
            summary);
    }

    /// <summary>
    /// 單一庫的命中判斷。link 規則只看 link / 匯入 CAD（link 名比對 keywords）；
    /// 非 link 看 Revit 類別，再看 MEP 分類或 keywords。命中時回傳理由字串；不命中回 false。
    /// </summary>
    private bool Matches(
        Autodesk.Revit.DB.Document doc,
        Autodesk.Revit.DB.Element element,
        PELBEZA.Models.WorksetAssignmentRow row,
        PELBEZA.Models.WorksetDefinition definition,
        bool isLinkOrImport,
        out string reason)
    {
        reason = StringTable.cv();
        // A link-rule definition can only match a link or import, and a non-link definition never
        // matches one.
        if (definition.IsLinkRule)
        {
            if (!isLinkOrImport) return false;
            // A definition whose LinkRule equals this StringTable value matches any ImportInstance
            // and ignores its keywords.
            if (definition.LinkRule == StringTable.aJJ())
            {
                // 這種 link 規則只看是不是匯入的 CAD（ImportInstance）
                if (!(element is Autodesk.Revit.DB.ImportInstance)) return false;
                reason = StringTable.aJj();
                return true;
            }
            if (!(element is Autodesk.Revit.DB.RevitLinkInstance)) return false;
            // The link's element name is lowercased to suit ContainsKeyword, which lowercases only
            // the keyword.
            var linkName = GetElementName(element).ToLowerInvariant();
            foreach (var keyword in definition.Keywords)
            {
                if (!ContainsKeyword(linkName, keyword)) continue;
                reason = StringTable.aJK() + keyword + StringTable.StringAt598();
                return true;
            }
            return false;
        }
        if (isLinkOrImport) return false;
        int categoryId;
        try
        {
            // A null category fails the pattern and counts as no match.
            if (element.Category is not { } catCk) return false;
            categoryId = catCk.Id.IntegerValue;
        }
        catch
        {
            return false;
        }
        if (!System.Linq.Enumerable.Any(definition.Categories, c => (int)c == categoryId)) return false;
        // Classification lists take precedence: when a definition has any, its keywords are never
        // consulted.
        if (definition.Classifications.Count > 0)
        {
            // An element with no resolved system name cannot satisfy a classification rule.
            if (string.IsNullOrWhiteSpace(row.SystemName)) return false;
            var normalizedSystem = NormalizeClassification(row.SystemName);
            foreach (var classification in definition.Classifications)
            {
                if (NormalizeClassification(classification) != normalizedSystem) continue;
                reason = row.SystemName;
                return true;
            }
            return false;
        }
        if (definition.Keywords.Count > 0)
        {
            // Family and type names are joined into one lowercased string and searched by plain
            // substring, without the word-boundary rule that link names get.
            var haystack = (row.FamilyName + StringTable.StringAt698() + row.TypeName).ToLowerInvariant();
            foreach (var keyword in definition.Keywords)
            {
                if (!haystack.Contains(keyword.ToLowerInvariant())) continue;
                reason = StringTable.aJk() + keyword + StringTable.StringAt598();
                return true;
            }
            return false;
        }
        // A definition with neither classifications nor keywords matches every element of its
        // categories, and the category name becomes the reason.
        reason = row.CategoryName;
        return true;
    }

    /// <summary>
    /// Keywords longer than three characters match as plain substrings. Shorter ones must stand as
    /// whole tokens bounded by non-alphanumerics or string ends: "ce" matches in "b1 ce model"
    /// (space before index 3 and after index 5) but not in "device", where 'i' precedes it.
    /// </summary>
    private static bool ContainsKeyword(string text, string keyword)
    {
        keyword = (keyword ?? StringTable.cv()).ToLowerInvariant();
        if (keyword.Length == 0) return false;
        if (keyword.Length > 3) return text.Contains(keyword);
        for (int start = 0; start + keyword.Length <= text.Length; start++)
        {
            if (string.CompareOrdinal(text, start, keyword, 0, keyword.Length) != 0) continue;
            var boundaryBefore = start == 0 || !char.IsLetterOrDigit(text[start - 1]);
            var end = start + keyword.Length;
            var boundaryAfter = end >= text.Length || !char.IsLetterOrDigit(text[end]);
            if (boundaryBefore && boundaryAfter) return true;
        }
        return false;
    }

    /// <summary>
    /// Each lookup sits in its own try, so one failure leaves that field at its default while the
    /// remaining fields are still filled.
    /// </summary>
    private PELBEZA.Models.WorksetAssignmentRow CreateRow(
        Autodesk.Revit.DB.Document doc,
        Autodesk.Revit.DB.Element element,
        System.Collections.Generic.Dictionary<int, string> worksetNames)
    {
        var row = new PELBEZA.Models.WorksetAssignmentRow { ElemId = element.Id };
        try
        {
            row.CategoryName = element.Category?.Name ?? StringTable.cv();
        }
        catch
        {
        }

        try
        {
            if (doc.GetElement(element.GetTypeId()) is Autodesk.Revit.DB.ElementType elementType)
            {
                row.TypeName = elementType.Name ?? StringTable.cv();
                row.FamilyName = elementType.FamilyName ?? StringTable.cv();
            }
        }
        catch
        {
        }

        // When no element type supplied a name, the element's own name is used as the type name.
        if (string.IsNullOrEmpty(row.TypeName))
            row.TypeName = GetElementName(element);

        try
        {
            if (doc.GetElement(element.LevelId) is Autodesk.Revit.DB.Level level)
                row.LevelName = level.Name;
        }
        catch
        {
        }

        row.SystemName = this.GetSystemName(doc, element);
        // The current workset id comes from the element, and its name from worksetNames; an
        // unknown id gets StringTable.cv().
        row.CurrentWorksetIdValue = element.WorksetId.IntegerValue;
        worksetNames.TryGetValue(row.CurrentWorksetIdValue, out var currentName);
        row.CurrentWorkset = currentName ?? StringTable.cv();
        return row;
    }

    /// <summary>
    /// Name access can throw on some elements, so any failure becomes StringTable.cv().
    /// </summary>
    private static string GetElementName(Autodesk.Revit.DB.Element element)
    {
        try
        {
            return element.Name ?? StringTable.cv();
        }
        catch
        {
            return StringTable.cv();
        }
    }

    /// <summary>
    /// 把已勾選且需要移動的分類計畫交給 WorksetMapService 套用，
    /// 傳回 (修改個數, 警告訊息清單, 被改動元件的 ElemId 清單)。
    /// </summary>
    public (int modified, System.Collections.Generic.List<string> warnings, System.Collections.Generic.List<long>
        elemIds)
        BuildReport(
            Autodesk.Revit.DB.Document doc,
            System.Collections.Generic.IList<PELBEZA.Models.WorksetAssignmentRow> rows)
    {
        var warnings = new System.Collections.Generic.List<string>();
        int skippedMissing = 0, skippedLocked = 0;
        var pairs = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<long, int>>();
        // Only rows that are both included and not already correct are considered.
        foreach (var r in rows.Where(b => b.IsIncluded && !b.IsAlreadyCorrect))
        {
            // A negative target id is counted as missing before the lock check. A row with a null
            // ElemId is skipped without being counted.
            if (r.TargetWorksetIdValue < 0) { skippedMissing++; continue; }
            if (!r.IsEditable) { skippedLocked++; continue; }
            if (r.ElemId == null) continue;
            pairs.Add(new System.Collections.Generic.KeyValuePair<long, int>(
                global::ElementPlacement.ElementSelection.ToIdValue(r.ElemId), r.TargetWorksetIdValue));
        }

        // All pairs go to WorksetMapService.Apply in one call with null as its third argument.
        var tr = WorksetMapService.Apply(doc, pairs, null);

        // Warnings are added in a fixed order: rollback, then missing targets, then locked rows,
        // then refusal reasons.
        if (tr.RolledBack)
            warnings.Add(StringTable.aJL());
        if (skippedMissing > 0)
            warnings.Add(skippedMissing.ToString(StringTable.CachedString955()) + StringTable.aJl());
        if (skippedLocked > 0)
            warnings.Add(skippedLocked.ToString(StringTable.CachedString955()) + StringTable.aJM());
        // Only the ten most frequent refusal reasons are reported, each as its count followed by
        // the reason key.
        foreach (var o in tr.Refused.OrderByDescending(k => k.Value).Take(10))
            warnings.Add(o.Value.ToString(StringTable.CachedString955()) + StringTable.aJm() + o.Key);

        // The third value returned is the id list Apply reports as RefusedIds.
        return (tr.Moved, warnings, tr.RefusedIds);
    }

    /// <summary>
    /// Keys are compared ordinally against NormalizeClassification's normalized text; several
    /// entries map a key to itself.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> ClassificationAliases =
        new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            { StringTable.aJN(), StringTable.aJn() },
            { StringTable.aJO(), StringTable.aJo() },
            { StringTable.aJP(), StringTable.aJp() },
            { StringTable.aJQ(), StringTable.aJq() },
            { StringTable.aJR(), StringTable.aJr() },
            { StringTable.aJS(), StringTable.aJs() },
            { StringTable.aJT(), StringTable.aJt() },
            { StringTable.aJU(), StringTable.aJu() },
            { StringTable.aJV(), StringTable.aJV() },
            { StringTable.aJv(), StringTable.aJv() },
            { StringTable.aJW(), StringTable.aJW() },
            { StringTable.aJw(), StringTable.aJw() },
            { StringTable.aJX(), StringTable.aJX() },
        };
}
