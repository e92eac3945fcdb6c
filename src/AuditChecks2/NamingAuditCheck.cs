/*
 * Run turns the enabled NamingRules flags into an ordered list of SchemaCheck records, each
 * pairing a schema target with a collector delegate. For each check it fetches the target's base
 * schema from NamingSchemaStore and gathers ElementEntry records through the collector. It then
 * parses every non-blank name and writes malformed or out-of-vocabulary rows through the
 * AuditSectionWriter. Cancellation and budget are polled before each check and before each name,
 * and the run stops at the first one that trips. Every exit after the checks are built stores a
 * summary in lastSummary, which Describe returns from then on instead of rebuilding its preview
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using App.Resources;
using ElementPlacement;
using WallSplitting;
using PELBEZA.Models;

namespace AuditChecks2
{
    /// <summary>
    /// Naming-schema compliance: checks the names of families, types, views, view templates, sheets, worksets, levels and materials
    /// against the project's published naming schema. A name that doesn't split into the schema's segments is reported as malformed;
    /// a segment value outside that segment's vocabulary is reported as not in vocabulary. Families and types can use the schema of
    /// their category's domain when one is published. The check only reads the document.
    /// </summary>
    public sealed class NamingAuditCheck : AuditCheckBase
    {
        /// <summary>
        /// Written only by SetSummary and never cleared on this instance. Once any Run has reached
        /// the check loop, Describe returns this text whatever ruleset it is later given.
        /// </summary>
        private string lastSummary;

        public override string Key { get { return StringTable.LoadString4855(); } }
        public override string Title { get { return StringTable.LoadString4856(); } }
        public override string Family { get { return StringTable.J(); } }

        /// <summary>
        /// Before any run, builds the same check list Run would use, with a default NamingRules
        /// when the ruleset or its Naming is null. It then lists the lowercased labels joined
        /// through JoinNames.
        /// </summary>
        public override string Describe(AuditRuleset? ruleset)
        {
            if (!string.IsNullOrEmpty(lastSummary))
            {
                return lastSummary;
            }
            List<SchemaCheck> checks = BuildChecks(ruleset == null || ruleset.Naming == null ? new NamingRules() : ruleset.Naming);
            if (checks.Count == 0)
            {
                return StringTable.LoadString4857();
            }
            return StringTable.GetTableString3985() + JoinNames(checks.Select((SchemaCheck check) => check.Label.ToLowerInvariant())) + StringTable.LoadString4858();
        }

        /// <summary>
        /// Fails first when no schema set is loaded, then when every check flag is off. Reason
        /// stays null only on success.
        /// </summary>
        public override bool IsConfigured(AuditRuleset? ruleset, out string reason)
        {
            reason = null;
            if (!NamingSchemaStore.IsLoaded)
            {
                reason = StringTable.LoadString4859();
                return false;
            }
            if (BuildChecks(ruleset == null || ruleset.Naming == null ? new NamingRules() : ruleset.Naming).Count == 0)
            {
                reason = StringTable.LoadString4860();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the document only; all output goes through result as findings, rows and notes,
        /// plus the summary kept in lastSummary.
        /// </summary>
        public override void Run(AuditContext ctx, AuditSectionWriter result)
        {
            Document doc = ctx == null ? null : ctx.Doc;
            if (doc == null)
            {
                result.MarkSkipped(StringTable.LoadString4861());
                return;
            }
            // Missing rules fall back to defaults, so the flags of a fresh NamingRules decide
            // which checks run.
            AuditRuleset auditRuleset = ctx.Rules ?? new AuditRuleset();
            NamingRules namingRules = auditRuleset.Naming ?? new NamingRules();
            // Severity is looked up by this check's Key, defaults to Warning, and is stamped on
            // every finding and row.
            AuditSeverity severity = auditRuleset.SeverityFor(Key, AuditSeverity.Warning);
            // Taken once as a snapshot; the same set feeds the meaning map below.
            NamingSchemaSet cachedNamingSet = NamingSchemaStore.Current;
            if (cachedNamingSet == null)
            {
                result.MarkNotConfigured(StringTable.LoadString4859());
                return;
            }
            List<SchemaCheck> checks = BuildChecks(namingRules);
            if (checks.Count == 0)
            {
                result.MarkNotConfigured(StringTable.LoadString4860());
                return;
            }
            Dictionary<string, string> meaningMap = null;
            try
            {
                // Any failure while building the category-code-to-domain map is swallowed. The run
                // then continues with an empty map, so LookupDomain returns null and every family
                // and type uses its base schema.
                meaningMap = NamingHelpers.BuildMeaningMap(cachedNamingSet);
            }
            catch
            {
            }
            if (meaningMap == null)
            {
                meaningMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            // Null means no category filter. Only the family and type collectors read it.
            HashSet<long> scopeIds = BuildScopeIds(ctx.Scope);
            List<string> examined = new List<string>();
            // flagged counts only rows that AddRow accepted, not rows the writer refuses.
            int namesChecked = 0;
            int flagged = 0;
            // Index i is the check's position and is passed to Progress as the outer counter.
            for (int i = 0; i < checks.Count; i++)
            {
                SchemaCheck target = checks[i];
                // Stopping here keeps results already written. asserted: true marks the summary as
                // coming from a run that did not finish.
                if (ctx.Cancelled)
                {
                    result.MarkCancelled();
                    SetSummary(examined, namesChecked, flagged, asserted: true);
                    return;
                }
                if (ctx.OverBudget)
                {
                    result.MarkSkipped(StringTable.LoadString4862() + target.Label.ToLowerInvariant() + StringTable.LoadString4863());
                    SetSummary(examined, namesChecked, flagged, asserted: true);
                    return;
                }
                // A target with no published schema gets a note and is skipped. Its label is then
                // absent from examined.
                NamingSchema baseSchema = NamingSchemaStore.GetSchema(target.Target);
                if (baseSchema == null)
                {
                    result.AddNote(StringTable.LoadString4864() + target.Target.ToString() + StringTable.LoadString4865() + target.Label.ToLowerInvariant() + StringTable.LoadString4866());
                    continue;
                }
                List<ElementEntry> prepared;
                string collectNote;
                try
                {
                    // A throwing collector only loses that one target: its message, shortened by
                    // Shorten, becomes a note and the loop moves on.
                    prepared = target.Collect(doc, scopeIds, out collectNote);
                }
                catch (Exception ex)
                {
                    result.AddNote(target.Label + StringTable.LoadString4867() + Shorten(ex.Message));
                    continue;
                }
                if (!string.IsNullOrEmpty(collectNote))
                {
                    result.AddNote(collectNote);
                }
                // An empty target is not added to examined, so the summary names only targets that
                // had at least one entry.
                if (prepared.Count == 0)
                {
                    continue;
                }
                int count = prepared.Count;
                // visited includes blank names.
                int visited = 0;
                int noSeparator = 0;
                foreach (ElementEntry entry in prepared)
                {
                    if (ctx.Cancelled)
                    {
                        result.MarkCancelled();
                        SetSummary(examined, namesChecked, flagged, asserted: true);
                        return;
                    }
                    if (ctx.OverBudget)
                    {
                        result.MarkSkipped(StringTable.GetTableString3999() + namesChecked.ToString(StringTable.CachedString955()) + StringTable.LoadString4868() + target.Label.ToLowerInvariant() + StringTable.LoadString4869());
                        SetSummary(examined, namesChecked, flagged, asserted: true);
                        return;
                    }
                    visited++;
                    // Progress is throttled to every 500th entry, for example at 500 and 1000 out
                    // of 1200. The call after the loop then reports the final 1200.
                    if (visited % 500 == 0)
                    {
                        ctx.Progress(Title, i, checks.Count, visited, count);
                    }
                    // Blank names are skipped before namesChecked is incremented, so they count as
                    // visited but not as checked.
                    if (string.IsNullOrWhiteSpace(entry.Name))
                    {
                        continue;
                    }
                    // Families and types swap in their category domain's schema when the meaning
                    // map maps the category name to a domain and the store has a schema for that
                    // target and domain. Otherwise they keep the base schema.
                    NamingSchema namingSchema = baseSchema;
                    if (target.UsesCategoryDomain)
                    {
                        string domain = LookupDomain(entry.CategoryName, meaningMap);
                        if (!string.IsNullOrEmpty(domain))
                        {
                            NamingSchema domainSchema = NamingSchemaStore.GetSchemaFor(target.Target, domain);
                            if (domainSchema != null)
                            {
                                namingSchema = domainSchema;
                            }
                        }
                    }
                    // A schema without a separator cannot split names. Such names count neither as
                    // checked nor as flagged; they are only tallied for one note per target.
                    if (string.IsNullOrEmpty(namingSchema.Separator))
                    {
                        noSeparator++;
                        continue;
                    }
                    namesChecked++;
                    // A name that does not parse yields a single malformed row, and its segments
                    // are not examined.
                    if (!namingSchema.TryParse(entry.Name, out var segmentValues))
                    {
                        // Counts parts with empty pieces kept: "A--B" with separator "-" gives 3.
                        // The count picks the singular text when it is 1.
                        int partCount = CountParts(entry.Name, namingSchema.Separator);
                        // The finding key combines a fixed prefix with the target, so every
                        // malformed name of one target collects under one finding.
                        AuditFinding finding = result.GetOrAddFinding(StringTable.GetTableString4011() + target.Target.ToString(), target.Label + StringTable.LoadString4870(), target.Subject, severity);
                        AuditRow row = CreateRow(doc, entry, target, namingSchema, severity, FindingState.Malformed);
                        row.FoundValue = entry.Name;
                        row.ExpectedValue = namingSchema.Pattern;
                        row.Reason = StringTable.StringAt598() + entry.Name + StringTable.GetString2633() + partCount + StringTable.LoadString4871() + ((partCount == 1) ? StringTable.cv() : StringTable.GetString2895()) + StringTable.LoadString4872() + namingSchema.Separator + StringTable.LoadString4873() + DescribeSchema(namingSchema) + StringTable.LoadString4874() + namingSchema.SegmentCount + StringTable.StringAt434();
                        if (result.AddRow(finding, row))
                        {
                            flagged++;
                        }
                        continue;
                    }
                    // Bounded by both the schema's segments and the parsed values. One name can
                    // produce several rows, one for each segment whose value is rejected.
                    for (int j = 0; j < namingSchema.Segments.Count && j < segmentValues.Count; j++)
                    {
                        NamingSegment namingSegment = namingSchema.Segments[j];
                        // Segments without a vocabulary accept any value.
                        if (!namingSegment.HasVocabulary || namingSegment.Accepts(segmentValues[j]))
                        {
                            continue;
                        }
                        // Prefers the segment's own positive Index, otherwise its 1-based
                        // position. For example, j = 2 with Index 0 gives segment 3.
                        int segmentNumber = ((namingSegment.Index > 0) ? namingSegment.Index : (j + 1));
                        string segmentName = (string.IsNullOrWhiteSpace(namingSegment.Name) ? (StringTable.LoadString4875() + segmentNumber) : namingSegment.Name);
                        // Keyed by target and segment number, so each failing segment gets its own
                        // finding with rows from every name that fails there.
                        AuditFinding finding2 = result.GetOrAddFinding(StringTable.GetTableString4008() + target.Target.ToString() + StringTable.CachedString990() + segmentNumber, target.Label + StringTable.GetStringAt1606() + segmentName + StringTable.LoadString4876(), target.Subject, severity);
                        AuditRow row2 = CreateRow(doc, entry, target, namingSchema, severity, FindingState.NotInVocabulary);
                        row2.Subject2 = segmentName;
                        row2.FoundValue = segmentValues[j];
                        row2.ExpectedValue = DescribeVocabulary(namingSegment);
                        row2.Evidence = entry.Name;
                        // A blank segment value gets a wording that omits the found value. Both
                        // wordings report the vocabulary size and the schema description.
                        row2.Reason = (string.IsNullOrWhiteSpace(segmentValues[j]) ? (StringTable.LoadString4877() + segmentNumber + StringTable.LoadString4878() + entry.Name + StringTable.LoadString4883() + DescribeSchema(namingSchema) + StringTable.LoadString4884() + namingSegment.Values.Count + StringTable.LoadString4885() + segmentName + StringTable.StringAt434()) : (StringTable.LoadString4877() + segmentNumber + StringTable.LoadString4878() + entry.Name + StringTable.LoadString4879() + segmentValues[j] + StringTable.LoadString4880() + namingSegment.Values.Count + StringTable.LoadString4881() + DescribeSchema(namingSchema) + StringTable.LoadString4882() + segmentName + StringTable.StringAt434()));
                        if (result.AddRow(finding2, row2))
                        {
                            flagged++;
                        }
                    }
                }
                // One note per target totals names skipped for a separator-less schema, rather
                // than one note per name.
                if (noSeparator > 0)
                {
                    result.AddNote(noSeparator.ToString(StringTable.CachedString955()) + StringTable.StringAt698() + target.Label.ToLowerInvariant() + StringTable.LoadString4886());
                }
                // Final progress for this target, also reached when visited is not a multiple of
                // 500.
                ctx.Progress(Title, i, checks.Count, visited, count);
                examined.Add(target.Label.ToLowerInvariant() + StringTable.StringAt696() + visited.ToString(StringTable.CachedString955()) + StringTable.StringAt697());
            }
            // Only the path that finishes every check stores a summary with asserted false.
            SetSummary(examined, namesChecked, flagged, asserted: false);
        }

        /// <summary>
        /// When nothing was examined and no name was checked, a fixed text is stored. Otherwise the
        /// text joins namesChecked, the examined list and flagged, with an extra suffix when
        /// asserted is true.
        /// </summary>
        private void SetSummary(List<string> examined, int namesChecked, int flagged, bool asserted)
        {
            if (examined.Count == 0 && namesChecked == 0)
            {
                lastSummary = StringTable.LoadString4887();
                return;
            }
            lastSummary = StringTable.GetTableString3982() + namesChecked.ToString(StringTable.CachedString955()) + StringTable.LoadString4888() + JoinNames(examined) + StringTable.LoadString4889() + flagged.ToString(StringTable.CachedString955()) + StringTable.LoadString4890() + (asserted ? StringTable.LoadString4891() : StringTable.StringAt434());
        }

        /// <summary>
        /// Order is fixed: families, types, views, view templates, sheets, worksets, levels,
        /// materials. Only families and types set UsesCategoryDomain, so only their names can
        /// switch to a domain schema.
        /// </summary>
        private static List<SchemaCheck> BuildChecks(NamingRules naming)
        {
            List<SchemaCheck> list = new List<SchemaCheck>();
            if (naming == null)
            {
                return list;
            }
            if (naming.CheckFamilies)
            {
                list.Add(new SchemaCheck
                {
                    Target = SchemaTarget.Families,
                    Label = StringTable.StringAt4212(),
                    Subject = SubjectKind.Type,
                    UsesCategoryDomain = true,
                    Collect = CollectFamilies
                });
            }
            if (naming.CheckTypes)
            {
                list.Add(new SchemaCheck
                {
                    Target = SchemaTarget.Types,
                    Label = StringTable.LoadString4892(),
                    Subject = SubjectKind.Type,
                    UsesCategoryDomain = true,
                    Collect = CollectTypes
                });
            }
            if (naming.CheckViews)
            {
                list.Add(new SchemaCheck
                {
                    Target = SchemaTarget.Views,
                    Label = StringTable.StringAt4188(),
                    Subject = SubjectKind.View,
                    Collect = CollectViews
                });
            }
            if (naming.CheckViewTemplates)
            {
                list.Add(new SchemaCheck
                {
                    Target = SchemaTarget.ViewTemplates,
                    Label = StringTable.LoadString4893(),
                    Subject = SubjectKind.View,
                    Collect = CollectViewTemplates
                });
            }
            if (naming.CheckSheets)
            {
                list.Add(new SchemaCheck
                {
                    Target = SchemaTarget.Sheets,
                    Label = StringTable.StringAt4193(),
                    Subject = SubjectKind.Sheet,
                    Collect = CollectSheets
                });
            }
            if (naming.CheckWorksets)
            {
                list.Add(new SchemaCheck
                {
                    Target = SchemaTarget.Worksets,
                    Label = StringTable.GetStringAt1711(),
                    Subject = SubjectKind.Workset,
                    Collect = CollectWorksets
                });
            }
            if (naming.CheckLevels)
            {
                list.Add(new SchemaCheck
                {
                    Target = SchemaTarget.Levels,
                    Label = StringTable.CachedString1844(),
                    Subject = SubjectKind.Element,
                    Collect = CollectLevels
                });
            }
            if (naming.CheckMaterials)
            {
                list.Add(new SchemaCheck
                {
                    Target = SchemaTarget.Materials,
                    Label = StringTable.GetString2641(),
                    Subject = SubjectKind.Element,
                    Collect = CollectMaterials
                });
            }
            return list;
        }

        /// <summary>
        /// Families with no readable category are counted rather than listed, and the count is
        /// returned as evidence. Both Name and FamilyName hold the family's own name.
        /// </summary>
        private static List<ElementEntry> CollectFamilies(Document doc, HashSet<long> scope, out string evidence)
        {
            evidence = null;
            List<ElementEntry> list = new List<ElementEntry>();
            int num = 0;
            FilteredElementCollector filteredElementCollector = new FilteredElementCollector(doc).OfClass(typeof(Family));
            foreach (Element item in filteredElementCollector)
            {
                Category category = SafeCategory(item);
                if (category == null)
                {
                    // Uncategorized families are counted before the scope test, so they are
                    // reported even when a scope is active.
                    num++;
                    continue;
                }
                if (!InScope(category, scope))
                {
                    continue;
                }
                string text = SafeName(item);
                list.Add(new ElementEntry
                {
                    Name = text,
                    Element = item,
                    CategoryName = category.Name,
                    FamilyName = text
                });
            }
            if (num > 0)
            {
                evidence = num.ToString(StringTable.CachedString955()) + StringTable.LoadString4894();
            }
            return list;
        }

        /// <summary>
        /// Covers every element type in the document, filtered by category and scope like families.
        /// Types without a category are counted into evidence.
        /// </summary>
        private static List<ElementEntry> CollectTypes(Document doc, HashSet<long> scope, out string evidence)
        {
            evidence = null;
            List<ElementEntry> list = new List<ElementEntry>();
            int num = 0;
            FilteredElementCollector filteredElementCollector = new FilteredElementCollector(doc).WhereElementIsElementType();
            foreach (Element item in filteredElementCollector)
            {
                Category category = SafeCategory(item);
                if (category == null)
                {
                    num++;
                    continue;
                }
                if (!InScope(category, scope))
                {
                    continue;
                }
                ElementType elementType = item as ElementType;
                string text = StringTable.cv();
                if (elementType != null)
                {
                    try
                    {
                        // A failure reading FamilyName leaves the fallback string from
                        // StringTable.cv().
                        text = elementType.FamilyName ?? StringTable.cv();
                    }
                    catch
                    {
                    }
                }
                string text2 = SafeName(item);
                list.Add(new ElementEntry
                {
                    Name = text2,
                    Element = item,
                    CategoryName = category.Name,
                    FamilyName = text,
                    TypeName = text2
                });
            }
            if (num > 0)
            {
                evidence = num.ToString(StringTable.CachedString955()) + StringTable.LoadString4895();
            }
            return list;
        }

        /// <summary>
        /// The scope argument exists only to match EntryCollector; views are collected in every
        /// category.
        /// </summary>
        private static List<ElementEntry> CollectViews(Document doc, HashSet<long> scope, out string evidence)
        {
            return CollectViewsCore(doc, templates: false, out evidence);
        }

        private static List<ElementEntry> CollectViewTemplates(Document doc, HashSet<long> scope, out string evidence)
        {
            return CollectViewsCore(doc, templates: true, out evidence);
        }

        /// <summary>
        /// A view whose IsTemplate throws is skipped outright. ViewSheet is excluded because sheets
        /// derive from View and have their own check.
        /// </summary>
        private static List<ElementEntry> CollectViewsCore(Document doc, bool templates, out string evidence)
        {
            evidence = null;
            List<ElementEntry> list = new List<ElementEntry>();
            FilteredElementCollector filteredElementCollector = new FilteredElementCollector(doc).OfClass(typeof(View));
            foreach (Element item in filteredElementCollector)
            {
                View view = item as View;
                if (view == null)
                {
                    continue;
                }
                bool flag;
                try
                {
                    flag = view.IsTemplate;
                }
                catch
                {
                    continue;
                }
                if (flag != templates || view is ViewSheet)
                {
                    continue;
                }
                Category category = SafeCategory(item);
                list.Add(new ElementEntry
                {
                    Name = SafeName(item),
                    Element = item,
                    CategoryName = ((category == null) ? StringTable.cv() : category.Name),
                    Evidence = SafeGet(() => view.ViewType.ToString())
                });
            }
            return list;
        }

        /// <summary>
        /// Sheets are not filtered by scope. The sheet number, behind a prefix, goes into Evidence.
        /// </summary>
        private static List<ElementEntry> CollectSheets(Document doc, HashSet<long> scope, out string evidence)
        {
            evidence = null;
            List<ElementEntry> list = new List<ElementEntry>();
            FilteredElementCollector filteredElementCollector = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet));
            foreach (Element item in filteredElementCollector)
            {
                ViewSheet viewSheet = item as ViewSheet;
                if (viewSheet != null)
                {
                    Category category = SafeCategory(item);
                    list.Add(new ElementEntry
                    {
                        Name = SafeName(item),
                        Element = item,
                        CategoryName = ((category == null) ? StringTable.cv() : category.Name),
                        Evidence = SafeGet(() => StringTable.LoadString5004() + viewSheet.SheetNumber)
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// LevelName repeats the level's name so rows carry it in that column too.
        /// </summary>
        private static List<ElementEntry> CollectLevels(Document doc, HashSet<long> scope, out string evidence)
        {
            evidence = null;
            List<ElementEntry> list = new List<ElementEntry>();
            FilteredElementCollector filteredElementCollector = new FilteredElementCollector(doc).OfClass(typeof(Level));
            foreach (Element item in filteredElementCollector)
            {
                string text = SafeName(item);
                Category category = SafeCategory(item);
                list.Add(new ElementEntry
                {
                    Name = text,
                    Element = item,
                    CategoryName = ((category == null) ? StringTable.cv() : category.Name),
                    LevelName = text
                });
            }
            return list;
        }

        /// <summary>
        /// Materials are taken regardless of scope or category; a missing category uses the cv()
        /// fallback.
        /// </summary>
        private static List<ElementEntry> CollectMaterials(Document doc, HashSet<long> scope, out string evidence)
        {
            evidence = null;
            List<ElementEntry> list = new List<ElementEntry>();
            FilteredElementCollector filteredElementCollector = new FilteredElementCollector(doc).OfClass(typeof(Material));
            foreach (Element item in filteredElementCollector)
            {
                Category category = SafeCategory(item);
                list.Add(new ElementEntry
                {
                    Name = SafeName(item),
                    Element = item,
                    CategoryName = ((category == null) ? StringTable.cv() : category.Name)
                });
            }
            return list;
        }

        /// <summary>
        /// A document that is not workshared yields no entries and a single evidence note. Only
        /// user worksets are listed, and they are not elements.
        /// </summary>
        private static List<ElementEntry> CollectWorksets(Document doc, HashSet<long> scope, out string evidence)
        {
            evidence = null;
            List<ElementEntry> list = new List<ElementEntry>();
            if (!doc.IsWorkshared)
            {
                evidence = StringTable.LoadString4896();
                return list;
            }
            FilteredWorksetCollector filteredWorksetCollector = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset);
            IList<Workset> list2 = filteredWorksetCollector.ToWorksets();
            foreach (Workset item in list2)
            {
                list.Add(new ElementEntry
                {
                    Name = item.Name,
                    Evidence = StringTable.GetString2662()
                });
            }
            return list;
        }

        /// <summary>
        /// Builds the common row; callers then set FoundValue, ExpectedValue, Reason and other
        /// fields. Confidence is always Category, and Where names the schema actually applied,
        /// which may be the domain schema.
        /// </summary>
        private static AuditRow CreateRow(Document doc, ElementEntry e, SchemaCheck q, NamingSchema schema, AuditSeverity sev, FindingState state)
        {
            AuditRow auditRow = new AuditRow
            {
                Subject = q.Subject,
                SubjectText = e.Name,
                Severity = sev,
                State = state,
                Confidence = MatchConfidence.Category,
                CategoryName = e.CategoryName,
                FamilyName = e.FamilyName,
                TypeName = e.TypeName,
                LevelName = e.LevelName,
                Evidence = e.Evidence,
                Where = StringTable.LoadString4897() + DescribeSchema(schema)
            };
            // Id, workset and lock owner are filled only for real elements; workset entries have
            // none.
            if (e.Element != null)
            {
                auditRow.ElemIdValue = ElementSelection.ToIdValue(e.Element.Id);
                auditRow.ElemIdText = ElementSelection.ToIdText(e.Element.Id);
                auditRow.WorksetName = ElementScope.GetWorksetName(doc, e.Element);
                // Editability and the holder of the lock both come from one CanEditWorkset call,
                // through the out parameter.
                auditRow.IsEditable = ElementScope.CanEditWorkset(e.Element, out string str);
                auditRow.LockedBy = str;
            }
            else
            {
                // Rows without an element are marked editable.
                auditRow.IsEditable = true;
            }
            // Called last, after State, Severity and IsEditable are set.
            auditRow.ApplyDefaultInclusion();
            return auditRow;
        }

        /// <summary>
        /// Turns an exception while reading Category into null, which the family and type
        /// collectors count as uncategorized.
        /// </summary>
        private static Category SafeCategory(Element el)
        {
            try
            {
                return el.Category;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A null scope lets every category through. A failure resolving the category id also
        /// counts as in scope, so the element is kept.
        /// </summary>
        private static bool InScope(Category category, HashSet<long> scope)
        {
            if (scope == null)
            {
                return true;
            }
            try
            {
                return scope.Contains(ElementSelection.ToIdValue(category.Id));
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Null stands for no filter: no scope, all categories chosen, or a category list that
        /// parses to nothing.
        /// </summary>
        private static HashSet<long> BuildScopeIds(AuditScope scope)
        {
            if (scope == null || scope.AllCategories)
            {
                return null;
            }
            List<BuiltInCategory> list = ElementScope.ParseCategories(scope.Categories);
            if (list.Count == 0)
            {
                return null;
            }
            HashSet<long> hashSet = new HashSet<long>();
            foreach (BuiltInCategory item in list)
            {
                // Each BuiltInCategory value equals its category's ElementId value in Revit, so
                // these longs match what InScope gets from ToIdValue.
                hashSet.Add((long)item);
            }
            return hashSet;
        }

        /// <summary>
        /// Any exception while reading the name returns the cv() fallback instead of failing the
        /// whole collection.
        /// </summary>
        private static string SafeName(Element el)
        {
            try
            {
                ElementType elementType = el as ElementType;
                if (elementType != null)
                {
                    return ((Element)elementType).Name ?? StringTable.cv();
                }
                return el.Name ?? StringTable.cv();
            }
            catch
            {
                return StringTable.cv();
            }
        }

        /// <summary>
        /// Trims the category name before lookup. A blank name or an empty map returns null, and
        /// the caller then keeps the base schema.
        /// </summary>
        private static string LookupDomain(string hostCode, Dictionary<string, string> codeToDomain)
        {
            if (string.IsNullOrWhiteSpace(hostCode) || codeToDomain.Count == 0)
            {
                return null;
            }
            if (!codeToDomain.TryGetValue(hostCode.Trim(), out string value))
            {
                return null;
            }
            return value;
        }

        /// <summary>
        /// Used only to word the malformed reason. If Split throws, the count falls back to 1.
        /// </summary>
        private static int CountParts(string name, string separator)
        {
            try
            {
                return name.Split(new string[1] { separator }, StringSplitOptions.None).Length;
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// Prefers the schema's source sheet, then its title, then its target, wrapped in fixed
        /// prefix and suffix strings.
        /// </summary>
        private static string DescribeSchema(NamingSchema schema)
        {
            if (schema == null)
            {
                return StringTable.LoadString4898();
            }
            if (!string.IsNullOrWhiteSpace(schema.SourceSheet))
            {
                return StringTable.GetTableString3976() + schema.SourceSheet + StringTable.LoadString4899();
            }
            if (!string.IsNullOrWhiteSpace(schema.Title))
            {
                return StringTable.GetTableString3976() + schema.Title + StringTable.LoadString4899();
            }
            return StringTable.GetTableString3976() + schema.Target.ToString() + StringTable.LoadString4899();
        }

        /// <summary>
        /// Shows at most the first six codes whose length is not zero. The trailing suffix is added
        /// when the segment holds more values than were shown; for example, ten values show six
        /// plus the suffix.
        /// </summary>
        private static string DescribeVocabulary(NamingSegment seg)
        {
            List<string> list = seg.Values.Select((SegmentValue v) => v?.Code ?? StringTable.cv()).Where((string c) => c.Length > 0).Take(6)
                .ToList();
            if (list.Count == 0)
            {
                return StringTable.cv();
            }
            string text = string.Join(StringTable.CachedString716(), list);
            if (seg.Values.Count <= list.Count)
            {
                return text;
            }
            return text + StringTable.LoadString4900();
        }

        /// <summary>
        /// Turns both a null result and an exception into the cv() fallback.
        /// </summary>
        private static string SafeGet(Func<string> get)
        {
            try
            {
                return get() ?? StringTable.cv();
            }
            catch
            {
                return StringTable.cv();
            }
        }

        /// <summary>
        /// Replaces newlines and trims. A message over 160 characters is cut to 157 plus a suffix;
        /// a 200-character message keeps its first 157.
        /// </summary>
        private static string Shorten(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return StringTable.cv();
            }
            s = s.Replace(Environment.NewLine, StringTable.StringAt698()).Trim();
            if (s.Length <= 160)
            {
                return s;
            }
            return s.Substring(0, 157) + StringTable.GetString2434();
        }

        /// <summary>
        /// Blank labels are dropped first. One label is returned unchanged; with more, all but the
        /// last are joined by one separator and the last is attached by another, so a, b, c become
        /// a, b, then the final joiner and c.
        /// </summary>
        internal static string JoinNames(IEnumerable<string> labels)
        {
            List<string> list = labels.Where((string l) => !string.IsNullOrWhiteSpace(l)).ToList();
            if (list.Count == 0)
            {
                return StringTable.LoadString4901();
            }
            if (list.Count == 1)
            {
                return list[0];
            }
            return string.Join(StringTable.CachedString716(), list.Take(list.Count - 1)) + StringTable.CachedString764() + list[list.Count - 1];
        }

        /// <summary>
        /// Signature shared by every collector; scope may be null, and evidence carries a note for
        /// the writer or null.
        /// </summary>
        private delegate List<ElementEntry> EntryCollector(Document doc, HashSet<long> scope, out string evidence);

        /// <summary>
        /// One enabled naming check: the schema target, a display label, the row subject kind,
        /// whether category domains apply, and its collector.
        /// </summary>
        private sealed class SchemaCheck
        {
            public SchemaTarget Target;
            public string Label;
            public SubjectKind Subject;
            public bool UsesCategoryDomain;
            public EntryCollector Collect;
        }

        /// <summary>
        /// One name to check plus the columns copied into its rows. Element is null for worksets,
        /// and FamilyName, TypeName and LevelName are set only by the collectors that know them.
        /// </summary>
        private sealed class ElementEntry
        {
            public string Name;
            public Element Element;
            public string CategoryName;
            public string FamilyName;
            public string TypeName;
            public string LevelName;
            public string Evidence;
        }
    }
}
