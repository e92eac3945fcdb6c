/*
 * Holds the logic shared by the code checks, parameterised by a rule key that selects a CodeRule
 * from the ruleset. TryValidateCode is the gate used by IsConfigured, DescribeRule and
 * RunCodeCheck. RunCodeCheck compiles the rule's format, walks the elements in scope, and reads
 * the rule's parameter through a ParameterFilter. It reports each element whose value is unbound,
 * unreadable, blank or unmatched, groups rows into findings by kind of problem, and records its
 * progress in a caller-owned RunState. TryFixCode later re-reads one reported element and writes
 * the repaired value only if the value is still the one reported.
 */
using App.Resources;
using Autodesk.Revit.DB;
using ElementPlacement;
using PELBEZA.Models;
using System;
using System.Collections.Generic;
using System.Linq;

#nullable enable
namespace WallSplitting;

/// <summary>
///     Shared implementation of the cost code and activity id checks.
/// </summary>
/// <remarks>
///     Reads the rule's parameter off each element in scope, lets the compiled code format decide whether
///     that value matches, and reports each element that does not. What differs between the checks is the
///     rule they run against and the strings the report reads.
/// </remarks>
internal static class CodeCheckHelpers
{
    internal const string RepairCodeKey = "code.repair";
    /// <summary>
    /// Empty category list that the code checks return as ApplicableCategories.
    /// </summary>
    internal static readonly BuiltInCategory[] NoCategories = new BuiltInCategory[0];
    /// <summary>
    /// Returned whenever family and type names cannot be found, and also stored in the type cache.
    /// Many rows can therefore share this one instance.
    /// </summary>
    private static readonly string[] BlankFamilyAndType = new string[] { StringTable.FallbackText(), StringTable.FallbackText() };

    /// <summary>
    /// Fails at the first of three stages: the ruleset has no rule for the key, the rule is not
    /// configured, or its format does not compile. Each failure yields a reason built around the
    /// subject text.
    /// </summary>
    internal static bool TryValidateCode(string ruleKey, string subject, AuditRuleset ruleset, out string reason)
    {
        CodeRule rule = ruleset == null ? null : ruleset.Code(ruleKey);
        if (rule == null)
        {
            reason = StringTable.GetTableString3974() + subject + StringTable.GetTableString3975();
            return false;
        }

        if (!rule.IsConfigured)
        {
            // The ?? operator binds looser than +, so a non-null NotConfiguredReason is used
            // whole. The concatenated text is used only when that reason is null.
            reason = rule.NotConfiguredReason ?? StringTable.GetTableString3976() + subject + StringTable.GetTableString3977();
            return false;
        }

        List<string> errors;
        // The compiled format is discarded here; only the error list decides. Only the first error
        // reaches the reason.
        rule.Format.Compile(out errors);
        if (errors.Count > 0)
        {
            reason = StringTable.GetTableString3976() + subject + StringTable.GetTableString3978() + errors[0];
            return false;
        }

        reason = null;
        return true;
    }

    /// <summary>
    /// Builds the one-line description. The subject is the rule title, then the rule key, or
    /// string-table text when the rule is missing. An invalid rule yields a prefixed reason. A
    /// valid one describes the parameter, the section count and the mask, and adds the processed
    /// count once a run has completed.
    /// </summary>
    internal static string DescribeRule(string ruleKey, AuditRuleset ruleset, RunState state)
    {
        CodeRule rule = ruleset == null ? null : ruleset.Code(ruleKey);
        string subject = rule != null ? (rule.Title ?? ruleKey) : StringTable.StringAt559();

        string reason;
        if (!TryValidateCode(ruleKey, subject, ruleset, out reason))
        {
            return StringTable.GetTableString3979() + reason;
        }

        // Type-owned parameters get a different lead-in than instance parameters.
        string parameterText = (rule.Parameter.Owner == ParamOwner.Type ? StringTable.GetTableString3980() : StringTable.StringAt598()) + rule.Parameter.Name + StringTable.StringAt598();
        string mask = rule.Format.MaskText;
        string formatText = rule.Format.SectionCount.ToString() + StringTable.GetTableString3981() + (string.IsNullOrWhiteSpace(mask) ? StringTable.FallbackText() : StringTable.StringAt696() + mask + StringTable.StringAt697());

        // RunCodeCheck also sets Completed when it stops early for budget. In that case
        // ProcessedCount holds the number reached, not the total.
        if (state != null && state.Completed)
        {
            // The plural suffix is added unless exactly one element was processed. For example, 1
            // gets none and 0 or 2 get it.
            return StringTable.GetTableString3982() + parameterText + StringTable.GetString2898() + state.ProcessedCount.ToString(StringTable.CachedString955()) + StringTable.GetTableString3983() + (state.ProcessedCount == 1 ? StringTable.FallbackText() : StringTable.GetString2895()) + StringTable.GetTableString3984() + formatText + StringTable.StringAt434();
        }

        return StringTable.GetTableString3985() + parameterText + StringTable.GetTableString3986() + formatText + StringTable.StringAt434();
    }

    internal static void RunCodeCheck(string ruleKey, string checkName, string subject, AuditContext context, AuditSectionWriter writer, RunState state)
    {
        if (context == null || context.Doc == null || writer == null)
        {
            return;
        }

        // Reset first, so a cancelled or unconfigured run leaves Completed false and Describe
        // falls back to its generic text.
        state.Completed = false;
        state.ProcessedCount = 0;

        // When the context carries no rules, the defaults are used. A missing rule for the key is
        // caught by TryValidateCode before rule is dereferenced.
        AuditRuleset ruleset = context.Rules ?? AuditRuleset.Defaults();
        CodeRule rule = ruleset.Code(ruleKey);

        string reason;
        if (!TryValidateCode(ruleKey, subject, ruleset, out reason))
        {
            writer.MarkNotConfigured(reason);
            return;
        }

        List<string> formatErrors;
        // Compiled again to obtain the matcher, and its own validity flag is checked as a second
        // guard.
        CompiledCodeFormat format = rule.Format.Compile(out formatErrors);
        if (!format.IsValid)
        {
            writer.MarkNotConfigured(StringTable.GetTableString3976() + subject + StringTable.GetTableString3987() + (format.Errors.Count > 0 ? format.Errors[0] : StringTable.GetTableString3988()));
            return;
        }

        // The ruleset is given the check name and the rule's own severity, and its answer applies
        // to every row of this run.
        AuditSeverity severity = ruleset.SeverityFor(checkName, rule.Severity);
        string parameterName = rule.Parameter.Name;
        string mask = rule.Format.MaskText;
        ParameterFilter filter = new ParameterFilter(context.Doc, rule.Parameter);

        // When the parameter is bound to no categories, no element is scanned. A single Parameter
        // row is reported instead. Its element id is zero, which AddRow accepts for Parameter
        // subjects. The run counts as completed with ProcessedCount 0.
        if (!filter.IsBoundToCategories)
        {
            AuditFinding finding = writer.GetOrAddFinding(StringTable.GetTableString3989(), StringTable.StringAt598() + parameterName + StringTable.GetTableString3990(), SubjectKind.Parameter, severity);
            AuditRow parameterRow = new AuditRow
            {
                Subject = SubjectKind.Parameter,
                SubjectText = parameterName,
                Subject2 = parameterName,
                State = FindingState.NotBound,
                Severity = severity,
                Confidence = MatchConfidence.Category,
                ExpectedValue = mask,
                Reason = StringTable.StringAt598() + parameterName + StringTable.GetTableString3991() + subject + StringTable.GetTableString3992(),
                IsEditable = true
            };
            parameterRow.ApplyDefaultInclusion();
            writer.AddRow(finding, parameterRow);
            writer.AddNote(StringTable.GetTableString3993() + parameterName + StringTable.GetTableString3994());
            state.Completed = true;
            return;
        }

        // Cloned so that the category override below changes only the copy, not the caller's
        // scope.
        AuditScope scope = (context.Scope ?? new AuditScope()).Clone();
        if (rule.Categories != null && rule.Categories.Count > 0)
        {
            // Categories listed on the rule replace the scope's categories entirely rather than
            // narrowing them.
            scope.Categories = rule.Categories
                .Select(category => new CategoryScope { BuiltInCategory = category.BuiltInCategory, Display = category.Display })
                .ToList();
            writer.AddNote(StringTable.GetTableString3995() + scope.Categories.Count.ToString(StringTable.CachedString955()) + StringTable.GetString2874() + (scope.Categories.Count == 1 ? StringTable.GetStringAt1478() : StringTable.GetString2875()) + StringTable.GetTableString3996());
        }

        AuditScopeStats stats;
        List<Element> elements = ElementScope.CollectInScopeElements(context.Doc, scope, out stats);
        // Elements the scope collector skipped are summarised in one note, one stats line per part
        // joined by a separator.
        if (stats.TotalSkipped > 0)
        {
            writer.AddNote(StringTable.GetTableString3997() + string.Join(StringTable.CachedString716(), stats.Lines().ToArray()) + StringTable.StringAt434());
        }

        if (rule.Parameter.Owner == ParamOwner.Type)
        {
            writer.AddNote(StringTable.StringAt598() + parameterName + StringTable.GetTableString3998());
        }

        // entriesByValue memoises the match and repair for each trimmed value, compared ordinally,
        // so values differing only in case are matched separately. The other two caches hold name
        // lookups keyed by element id value and live only for this run.
        Dictionary<string, CodeCheckEntry> entriesByValue = new Dictionary<string, CodeCheckEntry>(StringComparer.Ordinal);
        Dictionary<long, string[]> typeNames = new Dictionary<long, string[]>();
        Dictionary<long, string> levelNames = new Dictionary<long, string>();
        int total = elements.Count;
        int processed = 0;

        foreach (Element element in elements)
        {
            // Cancellation is checked before each element and leaves Completed false.
            if (context.ShouldCancel != null && context.ShouldCancel())
            {
                writer.MarkCancelled();
                return;
            }

            // Running over budget marks the section skipped but sets Completed with the partial
            // count. Describe can then report, for example, 1200 of 5000 processed.
            if (context.OverBudget)
            {
                writer.MarkSkipped(StringTable.GetTableString3999() + processed.ToString(StringTable.CachedString955()) + StringTable.StringAt661() + total.ToString(StringTable.CachedString955()) + StringTable.GetString3161());
                state.Completed = true;
                state.ProcessedCount = processed;
                return;
            }

            // Progress is reported at 0, 500, 1000 and so on, before the counter moves. The final
            // call after the loop reports the full total.
            if (processed % 500 == 0)
            {
                context.Progress(subject, 0, 0, processed, total);
            }

            processed++;

            // An element that passes the filter is reported as NotBound with fallback Where text,
            // and its value is never read.
            if (filter.PassesFilter(element))
            {
                AddElementRow(writer, context.Doc, element, typeNames, levelNames, StringTable.GetTableString4000(), StringTable.StringAt598() + parameterName + StringTable.GetTableString4001(), FindingState.NotBound, severity, parameterName, mask, null, StringTable.FallbackText(), StringTable.StringAt598() + parameterName + StringTable.GetTableString4002() + subject + StringTable.GetTableString4003(), null, null, null);
                continue;
            }

            ParameterReadResult read = filter.ReadValue(element);
            // A parameter that cannot be read gives a NotBound row whose Where text comes from the
            // read result.
            if (!read.Found)
            {
                AddElementRow(writer, context.Doc, element, typeNames, levelNames, StringTable.GetTableString4000(), StringTable.StringAt598() + parameterName + StringTable.GetTableString4001(), FindingState.NotBound, severity, parameterName, mask, null, read.Reason, StringTable.StringAt598() + parameterName + StringTable.GetTableString4004() + subject + StringTable.StringAt434(), null, null, null);
            }
            else if (string.IsNullOrWhiteSpace(read.Value))
            {
                // A blank value shares its finding key with the Empty outcome of DescribeMismatch,
                // so both land in one finding.
                AddElementRow(writer, context.Doc, element, typeNames, levelNames, StringTable.EmptyCodeFindingKey(), StringTable.GetTableString4005() + subject, FindingState.Empty, severity, parameterName, mask, StringTable.FallbackText(), read.Reason, StringTable.StringAt598() + parameterName + StringTable.GetTableString4006() + (string.IsNullOrWhiteSpace(mask) ? StringTable.FallbackText() : StringTable.GetTableString4007() + mask + StringTable.StringAt434()), null, null, null);
            }
            else
            {
                // Trimmed before caching and matching, so " AB-12 " and "AB-12" share one entry.
                // The trimmed text becomes the row's FoundValue, which TryFixCode later compares
                // against.
                string value = read.Value.Trim();
                CodeCheckEntry entry;
                if (!entriesByValue.TryGetValue(value, out entry))
                {
                    entry = MatchValue(format, value);
                    entriesByValue[value] = entry;
                }

                // Values that match produce no row at all.
                if (!entry.MatchResult.IsMatch)
                {
                    string findingKey;
                    string findingTitle;
                    FindingState findingState;
                    // The finding key depends on the kind of mismatch. Rows therefore group by
                    // problem kind and, for section errors, by section index.
                    DescribeMismatch(entry.MatchResult, subject, out findingKey, out findingTitle, out findingState);
                    AddElementRow(writer, context.Doc, element, typeNames, levelNames, findingKey, findingTitle, findingState, severity, parameterName, mask, value, read.Reason, entry.MatchResult.Headline, entry.RepairedValue, entry.RepairNote, entry.MatchResult);
                }
            }
        }

        context.Progress(subject, 0, 0, total, total);
        state.Completed = true;
        state.ProcessedCount = total;
    }

    /// <summary>
    /// Repairs are only attempted for values that fail to match. A repair is kept only if it is
    /// non-blank and differs ordinally from the input, so a repair that returns the same text
    /// proposes no fix.
    /// </summary>
    private static CodeCheckEntry MatchValue(CompiledCodeFormat format, string value)
    {
        CodeCheckEntry entry = new CodeCheckEntry { MatchResult = format.Match(value) };
        if (entry.MatchResult.IsMatch)
        {
            return entry;
        }

        string repaired;
        string note;
        if (format.TryRepair(value, out repaired, out note) && !string.IsNullOrWhiteSpace(repaired) && !string.Equals(repaired, value, StringComparison.Ordinal))
        {
            entry.RepairedValue = repaired;
            entry.RepairNote = note;
        }

        return entry;
    }

    /// <summary>
    /// NotInVocabulary and the default case are keyed by the lowest issue index. For example,
    /// issues at sections 3 and 1 both produce a key ending in 1. WrongSectionCount is keyed by the
    /// number of sections found, and its title pluralises unless exactly one was found.
    /// </summary>
    private static void DescribeMismatch(CodeMatchResult result, string subject, out string findingKey, out string findingTitle, out FindingState state)
    {
        switch (result.Outcome)
        {
            case CodeMatchOutcome.NotInVocabulary:
            {
                int index = FirstIssueIndex(result);
                findingKey = StringTable.GetTableString4008() + index.ToString();
                findingTitle = StringTable.GetTableString4009() + index.ToString() + StringTable.GetTableString4010();
                state = FindingState.NotInVocabulary;
                return;
            }
            case CodeMatchOutcome.WrongSectionCount:
                findingKey = StringTable.GetTableString4011() + result.FoundSections.ToString();
                findingTitle = result.FoundSections.ToString() + StringTable.GetTableString4012() + (result.FoundSections == 1 ? StringTable.FallbackText() : StringTable.GetString2895()) + StringTable.GetTableString4013() + result.ExpectedSections.ToString();
                state = FindingState.Malformed;
                return;
            case CodeMatchOutcome.PatternTimeout:
                findingKey = StringTable.GetTableString4014();
                findingTitle = StringTable.GetTableString4015();
                state = FindingState.Unmeasurable;
                return;
            case CodeMatchOutcome.Empty:
                findingKey = StringTable.EmptyCodeFindingKey();
                findingTitle = StringTable.GetTableString4005() + subject;
                state = FindingState.Empty;
                return;
            default:
            {
                int index = FirstIssueIndex(result);
                findingKey = StringTable.GetTableString4016() + index.ToString();
                findingTitle = StringTable.GetTableString4009() + index.ToString() + StringTable.GetTableString4017();
                state = FindingState.Malformed;
                return;
            }
        }
    }

    /// <summary>
    /// Returns the smallest section index among the issues, or 0 when there are none.
    /// </summary>
    private static int FirstIssueIndex(CodeMatchResult result)
    {
        if (result.Issues == null || result.Issues.Count == 0)
        {
            return 0;
        }

        int lowest = int.MaxValue;
        foreach (CodeSectionIssue issue in result.Issues)
        {
            if (issue.Index < lowest)
            {
                lowest = issue.Index;
            }
        }

        return lowest != int.MaxValue ? lowest : 0;
    }

    /// <summary>
    /// Adds one element row under the finding for findingKey. Editability and the locking user come
    /// from the element's workset. With a proposed value, the row gets a fix id and the repair note
    /// as evidence. Otherwise, when more than one issue exists, the issues are joined into the
    /// evidence.
    /// </summary>
    private static void AddElementRow(AuditSectionWriter writer, Document doc, Element element, Dictionary<long, string[]> typeNames, Dictionary<long, string> levelNames, string findingKey, string findingTitle, FindingState state, AuditSeverity severity, string parameterName, string expectedValue, string foundValue, string where, string reason, string proposedValue, string evidence, CodeMatchResult matchResult)
    {
        AuditFinding finding = writer.GetOrAddFinding(findingKey, findingTitle, SubjectKind.Element, severity);
        string lockedBy;
        bool editable = ElementScope.CanEditWorkset(element, out lockedBy);
        string[] familyAndType = GetFamilyAndTypeNames(doc, element, typeNames);

        AuditRow row = new AuditRow
        {
            Subject = SubjectKind.Element,
            ElemIdValue = ElementSelection.ToIdValue(element.Id),
            ElemIdText = ElementSelection.ToIdText(element.Id),
            SubjectText = GetElementLabel(element),
            Subject2 = parameterName,
            CategoryName = GetCategoryName(element),
            FamilyName = familyAndType[0],
            TypeName = familyAndType[1],
            LevelName = GetLevelName(doc, element, levelNames),
            WorksetName = ElementScope.GetWorksetName(doc, element),
            Severity = severity,
            State = state,
            Confidence = MatchConfidence.Category,
            Reason = reason,
            FoundValue = foundValue,
            ExpectedValue = expectedValue,
            Where = where,
            IsEditable = editable,
            LockedBy = lockedBy
        };

        if (!string.IsNullOrEmpty(proposedValue))
        {
            row.FixId = StringTable.GetTableString4018();
            row.ProposedValue = proposedValue;
            row.Evidence = evidence;
        }
        else if (matchResult != null && matchResult.Issues != null && matchResult.Issues.Count > 1)
        {
            row.Evidence = string.Join(StringTable.GetString2631(), matchResult.Issues.Select(issue => issue.ToString()).ToArray());
        }

        row.ApplyDefaultInclusion();
        writer.AddRow(finding, row);
    }

    /// <summary>
    /// Lookup failures are swallowed. The blank pair is cached like a real result, so a failed type
    /// is not looked up again for later elements.
    /// </summary>
    private static string[] GetFamilyAndTypeNames(Document doc, Element element, Dictionary<long, string[]> cache)
    {
        ElementId typeId = null;
        try
        {
            typeId = element.GetTypeId();
        }
        catch
        {
        }

        if (typeId == null || typeId == ElementId.InvalidElementId)
        {
            return BlankFamilyAndType;
        }

        long key = ElementSelection.ToIdValue(typeId);
        string[] cached;
        if (cache.TryGetValue(key, out cached))
        {
            return cached;
        }

        // Starts from the blank pair, so a type that is not an ElementType or that throws still
        // yields two fallback strings.
        string[] names = BlankFamilyAndType;
        try
        {
            ElementType elementType = doc.GetElement(typeId) as ElementType;
            if (elementType != null)
            {
                names = new string[] { elementType.FamilyName ?? StringTable.FallbackText(), elementType.Name ?? StringTable.FallbackText() };
            }
        }
        catch
        {
        }

        cache[key] = names;
        return names;
    }

    /// <summary>
    /// Caches names by level id. A missing level or a non-Level element is cached as fallback text,
    /// but an exception returns fallback without caching.
    /// </summary>
    private static string GetLevelName(Document doc, Element element, Dictionary<long, string> cache)
    {
        try
        {
            ElementId levelId = element.LevelId;
            if (levelId == null || levelId == ElementId.InvalidElementId)
            {
                return StringTable.FallbackText();
            }

            long key = ElementSelection.ToIdValue(levelId);
            string cached;
            if (cache.TryGetValue(key, out cached))
            {
                return cached;
            }

            Level level = doc.GetElement(levelId) as Level;
            string name = level != null ? (level.Name ?? StringTable.FallbackText()) : StringTable.FallbackText();
            cache[key] = name;
            return name;
        }
        catch
        {
            return StringTable.FallbackText();
        }
    }

    /// <summary>
    /// Uses the element name when it is non-blank. Otherwise it builds category, separator and id
    /// text, trimmed so an empty category leaves no leading gap.
    /// </summary>
    private static string GetElementLabel(Element element)
    {
        try
        {
            string name = element.Name;
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name;
            }
        }
        catch
        {
        }

        return (GetCategoryName(element) + StringTable.StringAt698() + ElementSelection.ToIdText(element.Id)).Trim();
    }

    private static string GetCategoryName(Element element)
    {
        try
        {
            Category category = element.Category;
            return category != null ? (category.Name ?? StringTable.FallbackText()) : StringTable.FallbackText();
        }
        catch
        {
            return StringTable.FallbackText();
        }
    }

    /// <summary>
    /// Guards run in order: inputs present, rule found and configured, format valid, row tied to an
    /// element, element still exists, parameter readable, value unchanged since the audit, repair
    /// possible, and repair equal to any proposal. Only then is the value written. Unlike
    /// RunCodeCheck, null rules are not replaced by defaults here, so they fail the fix.
    /// </summary>
    internal static bool TryFixCode(string ruleKey, AuditFixContext context, AuditRow row, out string message)
    {
        message = null;
        if (context == null || context.Doc == null || row == null)
        {
            message = StringTable.GetTableString4019();
            return false;
        }

        CodeRule rule = context.Rules == null ? null : context.Rules.Code(ruleKey);
        if (rule == null || !rule.IsConfigured)
        {
            message = StringTable.GetTableString4020();
            return false;
        }

        List<string> formatErrors;
        CompiledCodeFormat format = rule.Format.Compile(out formatErrors);
        if (!format.IsValid)
        {
            message = StringTable.GetTableString4021() + (format.Errors.Count > 0 ? format.Errors[0] : StringTable.GetTableString3988());
            return false;
        }

        if (row.ElemIdValue == 0L)
        {
            message = StringTable.GetTableString4022();
            return false;
        }

        Element element = null;
        try
        {
            element = context.Doc.GetElement(ElementSelection.ToElementId(row.ElemIdValue));
        }
        catch
        {
        }

        if (element == null)
        {
            message = StringTable.GetTableString4023();
            return false;
        }

        ParameterFilter filter = new ParameterFilter(context.Doc, rule.Parameter);
        ParameterReadResult read = filter.ReadValue(element);
        if (!read.Found)
        {
            message = StringTable.StringAt598() + rule.Parameter.Name + StringTable.GetTableString4024();
            return false;
        }

        string current = (read.Value ?? StringTable.FallbackText()).Trim();
        string reported = (row.FoundValue ?? StringTable.FallbackText()).Trim();
        // The current value is compared ordinally after trimming. If someone edited the parameter
        // since the audit, the fix is refused rather than applied to a different value.
        if (!string.Equals(current, reported, StringComparison.Ordinal))
        {
            message = StringTable.GetTableString4025() + (current.Length == 0 ? StringTable.GetTableString4026() : current) + StringTable.GetTableString4027() + (reported.Length == 0 ? StringTable.GetTableString4026() : reported) + StringTable.GetTableString4028();
            return false;
        }

        string repaired;
        string note;
        // The repair is recomputed from the current value instead of trusting the row.
        if (!format.TryRepair(current, out repaired, out note) || string.IsNullOrWhiteSpace(repaired))
        {
            message = StringTable.GetTableString4029() + current + StringTable.GetTableString4030();
            return false;
        }

        // A row that carries a proposal must get exactly that value. A row without one accepts
        // whatever the repair produces.
        if (!string.IsNullOrEmpty(row.ProposedValue) && !string.Equals(repaired, row.ProposedValue, StringComparison.Ordinal))
        {
            message = StringTable.GetTableString4031() + repaired + StringTable.GetTableString4032() + row.ProposedValue + StringTable.GetTableString4028();
            return false;
        }

        string setError;
        if (!filter.TrySetValue(element, repaired, out setError))
        {
            message = setError ?? StringTable.GetTableString4033();
            return false;
        }

        // The fix is logged through the context with the element id and the old and new values.
        // The repair note is added only when it is non-blank.
        context.Note(StringTable.StringAt598() + rule.Parameter.Name + StringTable.GetTableString4034() + ElementSelection.ToIdText(element.Id) + StringTable.GetString3250() + current + StringTable.GetTableString4035() + repaired + StringTable.StringAt598() + (string.IsNullOrWhiteSpace(note) ? StringTable.FallbackText() : StringTable.StringAt696() + note + StringTable.StringAt697()));
        return true;
    }

    /// <summary>
    /// The cached outcome for one trimmed value. The repair fields stay null when no usable repair
    /// exists.
    /// </summary>
    private struct CodeCheckEntry
    {
        public CodeMatchResult MatchResult;
        public string RepairedValue;
        public string RepairNote;
    }
}
