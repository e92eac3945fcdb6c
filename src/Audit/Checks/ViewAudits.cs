/*
 * Builds audit report rows for Revit elements and views, runs view, sheet, schedule and parameter
 * checks that write into an AuditSectionWriter, and loads expected values and parameter names from
 * a Model Checker XML file into ModelCheckerRules. Each check method takes an AuditContext for its
 * document and rules. It gets or adds one finding in the writer's current section through
 * AuditRowFactory.GetFinding, adds rows for the elements it flags, and ends by setting a count
 * override on the writer. Revit property reads are wrapped one by one in try/catch, so a failing
 * read leaves a field unset or skips one element instead of aborting the check. The rules loader
 * filters the XML once into a list of checks, and every lookup helper searches that list by a name
 * attribute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using ElementPlacement;
using PELBEZA.Models;
using WallSplitting;

namespace Audit.Checks
{
    /// <summary>
    /// Shared helpers that turn elements or bare ids into AuditRow objects and attach them to a
    /// writer's finding; the view and element checks below all build their rows through these.
    /// </summary>
    public static class AuditRowFactory
    {
        /// <summary>
        /// Fills a row from the element's id, category, type, level and workset, with each read
        /// guarded on its own, so a row is still returned when some of them throw. For SubjectText,
        /// when the type gives neither a family nor a type name, the element name takes the family
        /// slot and also serves as the fallback. Example: category "Walls" with no readable type
        /// gives JoinSubject("Walls", name, null, name), which is "Walls" and the name joined by
        /// the separator string.
        /// </summary>
        public static AuditRow CreateElementRow(Document document, Element element)
        {
            long idValue = ElementSelection.ToIdValue(element.Id);
            AuditRow row = new AuditRow
            {
                Subject = PELBEZA.Models.SubjectKind.Element,
                ElemIdValue = idValue,
                ElemIdText = ElementSelection.ToIdText(element.Id),
                Severity = AuditSeverity.Info,
                Confidence = MatchConfidence.Category,
                Where = StringTable.StringAt4321()
            };
            // Category is read inside its own try because the getter can throw for some elements;
            // on failure the category name stays unset.
            Category category = null;
            try { category = element.Category; } catch { }
            if (category != null)
            {
                try { row.CategoryName = category.Name; } catch { }
            }
            try
            {
                // When the type id does not resolve to an ElementType, family and type names stay
                // unset, and the subject text falls back to the element name below.
                ElementType elementType = document.GetElement(element.GetTypeId()) as ElementType;
                if (elementType != null)
                {
                    row.FamilyName = elementType.FamilyName;
                    row.TypeName = elementType.Name;
                }
            }
            catch { }
            try
            {
                // Only a Level resolved from LevelId fills LevelName; elements without a level
                // keep it unset.
                Level level = document.GetElement(element.LevelId) as Level;
                if (level != null)
                    row.LevelName = level.Name;
            }
            catch { }
            try
            {
                // A failure inside the workset lookup leaves WorksetName unset and does not affect
                // the other fields.
                row.WorksetName = ElementScope.GetWorksetName(document, element);
            }
            catch { }
            row.SubjectText = string.IsNullOrWhiteSpace(row.FamilyName) && string.IsNullOrWhiteSpace(row.TypeName)
                ? JoinSubject(row.CategoryName, GetElementName(element), null, GetElementName(element))
                : JoinSubject(row.CategoryName, row.FamilyName, row.TypeName, GetElementName(element));
            return row;
        }

        /// <summary>
        /// Builds a row for a subject that is not read from an Element, so only the id and the
        /// given texts are filled. The id text uses invariant culture so it does not depend on the
        /// current culture, and a null subjectText is replaced by StringTable.cv().
        /// </summary>
        public static AuditRow CreateRow(SubjectKind subject, long idValue, string subjectText, string measuredText)
        {
            return new AuditRow
            {
                Subject = subject,
                ElemIdValue = idValue,
                ElemIdText = idValue.ToString(System.Globalization.CultureInfo.InvariantCulture),
                SubjectText = subjectText ?? StringTable.cv(),
                MeasuredText = measuredText,
                Severity = AuditSeverity.Info,
                Where = StringTable.StringAt4321()
            };
        }

        /// <summary>
        /// Looks up or adds the finding through GetOrAddFinding, passing a fixed key string, the
        /// title of the writer's current section, the given subject and Info severity.
        /// </summary>
        public static AuditFinding GetFinding(AuditSectionWriter writer, SubjectKind subject)
        {
            AuditSection section = writer.GetSection();
            return writer.GetOrAddFinding(StringTable.StringAt4322(), section.Title, subject, AuditSeverity.Info);
        }

        /// <summary>
        /// seenIds removes duplicates: HashSet.Add returns false for an id already present, so an
        /// element reached twice gives one row. Callers report seenIds.Count, which counts distinct
        /// elements found whatever AddRow does with the row.
        /// </summary>
        public static void AddElementRow(AuditSectionWriter writer, AuditFinding finding, HashSet<long> seenIds, Document document, Element element)
        {
            long idValue = ElementSelection.ToIdValue(element.Id);
            if (!seenIds.Add(idValue))
                return;
            writer.AddRow(finding, CreateElementRow(document, element));
        }

        /// <summary>
        /// Keeps the non-blank parts in category, family, type order and joins them with a
        /// separator; fallback is used only when all three are blank. Example: ("Doors", "  ",
        /// "900x2100", x) keeps two parts, "Doors" and "900x2100".
        /// </summary>
        public static string JoinSubject(string categoryName, string familyName, string typeName, string fallback)
        {
            List<string> parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(categoryName))
                parts.Add(categoryName);
            if (!string.IsNullOrWhiteSpace(familyName))
                parts.Add(familyName);
            if (!string.IsNullOrWhiteSpace(typeName))
                parts.Add(typeName);
            if (parts.Count <= 0)
                return fallback ?? StringTable.cv();
            return string.Join(StringTable.CachedString983(), parts);
        }

        /// <summary>
        /// A null Name or a throwing getter both give StringTable.cv(), so callers never get null
        /// from here.
        /// </summary>
        public static string GetElementName(Element element)
        {
            try { return element.Name ?? StringTable.cv(); }
            catch { return StringTable.cv(); }
        }

        /// <summary>
        /// Compares the numeric value of the category id with the enum value cast to long, since
        /// built-in category ids carry the BuiltInCategory number. A null category or any exception
        /// gives false.
        /// </summary>
        public static bool IsInCategory(Element element, BuiltInCategory builtInCategory)
        {
            try
            {
                Category category = element.Category;
                return category != null && ElementSelection.ToIdValue(category.Id) == (long)builtInCategory;
            }
            catch { return false; }
        }
    }

    /// <summary>Сбор элементов модели для проверок.</summary>
    public static class ElementCache
    {
        /// <summary>
        /// Guards the three cache fields below, which are only read or written together under this
        /// lock.
        /// </summary>
        static readonly object SyncRoot = new object();
        static object cachedRules;
        static Document cachedDocument;
        static List<Element> cachedElements;

        /// <summary>
        /// The cached list is returned only when the rules object and the Document are the same
        /// instances as on the last scan (reference equality), so a new rules object forces a
        /// rescan. Changes in the model under the same document and rules are not seen until
        /// ClearCache runs. Callers get the cached list instance itself.
        /// </summary>
        public static List<Element> GetCachedElements(AuditContext context)
        {
            lock (SyncRoot)
            {
                if (cachedElements != null && ReferenceEquals(cachedRules, context.Rules) && ReferenceEquals(cachedDocument, context.Doc))
                    return cachedElements;

                List<Element> elements = new();
                // Only non-type elements are scanned, and an element whose Category is null or
                // throws is left out.
                foreach (Element element in new FilteredElementCollector(context.Doc).WhereElementIsNotElementType())
                {
                    Category category = null;
                    try { category = element.Category; } catch { }
                    if (category != null)
                        elements.Add(element);
                }

                // The fields are set only after the list is complete, and inside the lock, so no
                // caller sees a partly built list.
                cachedElements = elements;
                cachedRules = context.Rules;
                cachedDocument = context.Doc;
                return elements;
            }
        }

        /// <summary>
        /// Resetting all three fields makes the next GetCachedElements call rebuild the list.
        /// </summary>
        public static void ClearCache()
        {
            lock (SyncRoot)
            {
                cachedElements = null;
                cachedRules = null;
                cachedDocument = null;
            }
        }
    }

    /// <summary>
    /// View, sheet, schedule and parameter checks; each public method fills the writer's current
    /// section and sets its count override.
    /// </summary>
    public static class ViewAudits
    {
        /// <summary>
        /// Built-in parameters addressed by raw enum values: ReportEmptyParameter tests the first
        /// one, and CheckEmptyParameterPairs reads the other two together.
        /// </summary>
        const BuiltInParameter EmptyValueParameter = (BuiltInParameter)(-1140324);
        const BuiltInParameter FirstPairParameter = (BuiltInParameter)(-1140104);
        const BuiltInParameter SecondPairParameter = (BuiltInParameter)(-1140103);

        /// <summary>
        /// View types that CollectViews skips, in addition to templates and views with no category.
        /// </summary>
        static readonly ViewType[] ExcludedViewTypes =
        {
            ViewType.ProjectBrowser,
            ViewType.SystemBrowser,
            ViewType.Undefined,
            ViewType.DrawingSheet,
            ViewType.Schedule,
            ViewType.Legend
        };

        /// <summary>
        /// Categories scanned by CheckPrimaryCategories for the empty parameter.
        /// </summary>
        static readonly BuiltInCategory[] PrimaryCategories =
        {
            BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_FurnitureSystems,
            BuiltInCategory.OST_AreaSchemeLines,
            BuiltInCategory.OST_Sheets,
            BuiltInCategory.OST_Viewports,
            BuiltInCategory.OST_Views,
            BuiltInCategory.OST_Viewers
        };

        /// <summary>
        /// Categories scanned by CheckSecondaryCategories; the multicategory filter matches
        /// elements in any listed category.
        /// </summary>
        static readonly BuiltInCategory[] SecondaryCategories =
        {
            BuiltInCategory.OST_ElectricalEquipment,
            BuiltInCategory.OST_ElectricalFixtures,
            BuiltInCategory.OST_ElectricalCircuit,
            BuiltInCategory.OST_FabricationDuctwork,
            BuiltInCategory.OST_FabricationDuctworkInsulation,
            BuiltInCategory.OST_FabricationDuctworkLining,
            BuiltInCategory.OST_FabricationHangers,
            BuiltInCategory.OST_FabricationPipework,
            BuiltInCategory.OST_FabricationPipeworkInsulation,
            BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeInsulations,
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_FlexDuctCurves,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_MechanicalEquipmentSet,
            BuiltInCategory.OST_LightingDevices,
            BuiltInCategory.OST_LightingFixtures,
            BuiltInCategory.OST_LightingFixtures,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_SecurityDevices,
            BuiltInCategory.OST_ElectricalFixtures,
            BuiltInCategory.OST_ElectricalEquipment
        };

        /// <summary>
        /// Categories scanned by CheckEmptyParameterPairs.
        /// </summary>
        static readonly BuiltInCategory[] ManufacturerCategories =
        {
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_FlexDuctCurves,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_MechanicalEquipmentSet,
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeInsulations,
            BuiltInCategory.OST_LightingDevices,
            BuiltInCategory.OST_LightingFixtures,
            BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_SecurityDevices,
            BuiltInCategory.OST_ElectricalFixtures,
            BuiltInCategory.OST_ElectricalEquipment
        };

        /// <summary>
        /// Base list for the view counts and reports: non-template views whose type is not excluded
        /// and whose category is set. A view whose properties throw is skipped.
        /// </summary>
        static List<View> CollectViews(Document document)
        {
            List<View> views = new();
            foreach (View view in new FilteredElementCollector(document).OfClass(typeof(View)))
            {
                try
                {
                    if (view.IsTemplate || Array.IndexOf(ExcludedViewTypes, view.ViewType) >= 0)
                        continue;
                    if (view.Category == null)
                        continue;
                    views.Add(view);
                }
                catch { }
            }
            return views;
        }

        /// <summary>
        /// Collects the ViewId of every viewport as a long; a view placed on several sheets is
        /// stored once.
        /// </summary>
        static HashSet<long> CollectPlacedViewIds(Document document)
        {
            HashSet<long> viewIds = new();
            foreach (Element element in new FilteredElementCollector(document).OfClass(typeof(Viewport)))
            {
                Viewport viewport = (Viewport)element;
                try { viewIds.Add(ElementSelection.ToIdValue(viewport.ViewId)); } catch { }
            }
            return viewIds;
        }

        /// <summary>
        /// Rewrites the enum name with a regex pattern and replacement taken from StringTable; the
        /// result labels views in rows and subject texts.
        /// </summary>
        public static string FormatViewType(ViewType viewType)
        {
            return Regex.Replace(viewType.ToString(), StringTable.StringAt4323(), StringTable.StringAt698());
        }

        /// <summary>
        /// CreateRow fills id and subject, then MeasuredText is cleared. CategoryName gets a fixed
        /// string only when a family or type name is given; with both null it stays null.
        /// </summary>
        static AuditRow CreateViewRow(View view, string familyName, string typeName, string subjectText)
        {
            AuditRow row = AuditRowFactory.CreateRow(SubjectKind.Element, ElementSelection.ToIdValue(view.Id), subjectText, StringTable.cv());
            row.MeasuredText = null;
            row.CategoryName = familyName == null && typeName == null ? null : StringTable.StringAt4188();
            row.FamilyName = familyName;
            row.TypeName = typeName;
            return row;
        }

        /// <summary>
        /// Uses the ViewFamilyType family name when it resolves and is not blank; otherwise, or
        /// when the lookup throws, falls back to the formatted view type.
        /// </summary>
        static string GetViewFamilyName(Document document, View view)
        {
            try
            {
                ViewFamilyType viewFamilyType = document.GetElement(view.GetTypeId()) as ViewFamilyType;
                if (viewFamilyType != null && !string.IsNullOrWhiteSpace(viewFamilyType.FamilyName))
                    return viewFamilyType.FamilyName;
            }
            catch { }
            return FormatViewType(view.ViewType);
        }

        /// <summary>
        /// Counts the views from CollectViews and adds no rows.
        /// </summary>
        public static void CountViews(AuditContext context, AuditSectionWriter writer)
        {
            writer.SetCountOverride(CollectViews(context.Doc).Count);
        }

        /// <summary>
        /// Counts schedules except templates, titleblock revision schedules and internal keynote
        /// schedules; a schedule whose flags throw is not counted.
        /// </summary>
        public static void CountSchedules(AuditContext context, AuditSectionWriter writer)
        {
            int count = 0;
            foreach (ViewSchedule schedule in new FilteredElementCollector(context.Doc).OfClass(typeof(ViewSchedule)))
            {
                try
                {
                    if (schedule.IsTemplate || schedule.IsTitleblockRevisionSchedule || schedule.IsInternalKeynoteSchedule)
                        continue;
                    count++;
                }
                catch { }
            }
            writer.SetCountOverride(count);
        }

        /// <summary>
        /// Counts sheets except placeholder sheets; a sheet whose flag throws is not counted.
        /// </summary>
        public static void CountSheets(AuditContext context, AuditSectionWriter writer)
        {
            int count = 0;
            foreach (ViewSheet sheet in new FilteredElementCollector(context.Doc).OfClass(typeof(ViewSheet)))
            {
                try
                {
                    if (sheet.IsPlaceholder)
                        continue;
                    count++;
                }
                catch { }
            }
            writer.SetCountOverride(count);
        }

        /// <summary>
        /// Lists template views only, with the formatted view type as type name. The count rises
        /// only when writer.AddRow returns true, so it matches the rows the writer accepted, while
        /// ReportUntemplatedViews counts every match.
        /// </summary>
        public static void CountViewTemplates(AuditContext context, AuditSectionWriter writer)
        {
            AuditFinding finding = AuditRowFactory.GetFinding(writer, SubjectKind.Element);
            int count = 0;
            foreach (View view in new FilteredElementCollector(context.Doc).OfClass(typeof(View)))
            {
                try
                {
                    if (!view.IsTemplate)
                        continue;
                    if (writer.AddRow(finding, CreateViewRow(view, StringTable.StringAt4324(), FormatViewType(view.ViewType), view.Name)))
                        count++;
                }
                catch { }
            }
            writer.SetCountOverride(count);
        }

        /// <summary>
        /// A null or invalid ViewTemplateId means no template; an exception also gives false, so
        /// that view is treated as untemplated.
        /// </summary>
        static bool HasViewTemplate(View view)
        {
            try
            {
                return view.ViewTemplateId != null && view.ViewTemplateId != ElementId.InvalidElementId;
            }
            catch { return false; }
        }

        /// <summary>
        /// Adds a row for each view from CollectViews that has no template and counts it whatever
        /// AddRow returns.
        /// </summary>
        public static void ReportUntemplatedViews(AuditContext context, AuditSectionWriter writer)
        {
            AuditFinding finding = AuditRowFactory.GetFinding(writer, SubjectKind.Element);
            int count = 0;
            foreach (View view in CollectViews(context.Doc))
            {
                if (!HasViewTemplate(view))
                {
                    count++;
                    writer.AddRow(finding, CreateViewRow(view, null, FormatViewType(view.ViewType),
                        view.Name));
                }
            }
            writer.SetCountOverride(count);
        }

        /// <summary>
        /// Views from CollectViews whose id is in no viewport are reported, with subject text built
        /// as view family name, separator, view name. Family and type are passed as null, so
        /// CategoryName stays null.
        /// </summary>
        public static void ReportViewsNotInViewports(AuditContext context, AuditSectionWriter writer)
        {
            HashSet<long> placedIds = CollectPlacedViewIds(context.Doc);
            AuditFinding finding = AuditRowFactory.GetFinding(writer, SubjectKind.Element);
            int count = 0;
            foreach (View view in CollectViews(context.Doc))
            {
                if (placedIds.Contains(ElementSelection.ToIdValue(view.Id)))
                    continue;
                count++;
                writer.AddRow(finding, CreateViewRow(view, null, null,
                    GetViewFamilyName(context.Doc, view) + StringTable.GetStringAt1606() + view.Name));
            }
            writer.SetCountOverride(count);
        }

        /// <summary>
        /// Counts views that are placed in a viewport and have no template. Example: 10 views, 6
        /// placed, 2 of those with templates, gives 4.
        /// </summary>
        public static void CountPlacedViews(AuditContext context, AuditSectionWriter writer)
        {
            HashSet<long> placedIds = CollectPlacedViewIds(context.Doc);
            writer.SetCountOverride(CollectViews(context.Doc).Count(view => placedIds.Contains(ElementSelection.ToIdValue(view.Id)) && !HasViewTemplate(view)));
        }

        /// <summary>
        /// Scans every non-template view, not only CollectViews, for a case-insensitive substring
        /// match on the trimmed rules text, or on StringTable.cE() when rules or text are missing.
        /// The count override is 0 and the check passes when at least one view matches. The note
        /// shows up to three names and then how many more there are: with 5 matches it lists three
        /// and adds 2.
        /// </summary>
        public static void CheckNavisworksViews(AuditContext context, AuditSectionWriter writer)
        {
            ModelCheckerRules rules = context.Rules == null ? null : context.Rules.ModelChecker;
            string marker = rules == null || string.IsNullOrWhiteSpace(rules.NavisworksViewText) ? StringTable.cE() : rules.NavisworksViewText.Trim();
            List<string> matches = new();
            foreach (View view in new FilteredElementCollector(context.Doc).OfClass(typeof(View)))
            {
                try
                {
                    if (view.IsTemplate)
                        continue;
                    string viewName = view.Name ?? StringTable.cv();
                    if (viewName.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                        matches.Add(view.Name);
                }
                catch { }
            }
            writer.SetCountOverride(0);
            writer.SetValuePassed(matches.Count > 0);
            writer.AddNote(matches.Count == 0
                ? StringTable.StringAt4326() + marker + StringTable.StringAt4327()
                : StringTable.StringAt4325() + string.Join(StringTable.CachedString716(), matches.Take(3)) + (matches.Count > 3 ? StringTable.CachedString764() + (matches.Count - 3).ToString() + StringTable.CachedString775() : StringTable.cv()) + StringTable.StringAt434());
        }

        /// <summary>
        /// Returns the trimmed AsString text, or AsValueString when that is null, else
        /// StringTable.cv(). hasParameter lets callers tell a missing parameter from an empty
        /// value. An exception after the parameter was found leaves hasParameter true.
        /// </summary>
        static string ReadParameterText(Element element, BuiltInParameter builtInParameter, out bool hasParameter)
        {
            hasParameter = false;
            try
            {
                Parameter parameter = element.get_Parameter(builtInParameter);
                if (parameter == null)
                    return StringTable.cv();
                hasParameter = true;
                return (parameter.AsString() ?? parameter.AsValueString() ?? StringTable.cv()).Trim();
            }
            catch { return StringTable.cv(); }
        }

        /// <summary>
        /// Flags elements in the given categories that have the parameter and whose trimmed text
        /// has length zero; elements lacking the parameter are never flagged. The count is the
        /// number of distinct elements flagged.
        /// </summary>
        static void ReportEmptyParameter(AuditContext context, AuditSectionWriter writer, BuiltInCategory[] categories)
        {
            AuditFinding finding = AuditRowFactory.GetFinding(writer, SubjectKind.Element);
            HashSet<long> seenIds = new();
            ElementMulticategoryFilter filter = new(categories.ToList());
            foreach (Element element in new FilteredElementCollector(context.Doc).WherePasses(filter).WhereElementIsNotElementType())
            {
                string value = ReadParameterText(element, EmptyValueParameter, out bool hasParameter);
                if (hasParameter && value.Length == 0)
                    AuditRowFactory.AddElementRow(writer, finding, seenIds, context.Doc, element);
            }
            writer.SetCountOverride(seenIds.Count);
        }

        /// <summary>
        /// Runs the empty-parameter check over PrimaryCategories.
        /// </summary>
        public static void CheckPrimaryCategories(AuditContext context, AuditSectionWriter writer)
        {
            ReportEmptyParameter(context, writer, PrimaryCategories);
        }

        /// <summary>
        /// Runs the empty-parameter check over SecondaryCategories.
        /// </summary>
        public static void CheckSecondaryCategories(AuditContext context, AuditSectionWriter writer)
        {
            ReportEmptyParameter(context, writer, SecondaryCategories);
        }

        /// <summary>
        /// Skips elements that have neither parameter and elements where both texts are non-empty.
        /// Any other element is flagged. Example: first "ABC" and second present as "  " trims to
        /// length zero and gives a row.
        /// </summary>
        public static void CheckEmptyParameterPairs(AuditContext context, AuditSectionWriter writer)
        {
            AuditFinding finding = AuditRowFactory.GetFinding(writer, SubjectKind.Element);
            HashSet<long> seenIds = new();
            ElementMulticategoryFilter filter = new(ManufacturerCategories.ToList());
            foreach (Element element in new FilteredElementCollector(context.Doc).WherePasses(filter).WhereElementIsNotElementType())
            {
                string firstValue = ReadParameterText(element, FirstPairParameter, out bool hasFirst);
                string secondValue = ReadParameterText(element, SecondPairParameter, out bool hasSecond);
                if (!hasFirst && !hasSecond)
                    continue;
                if (firstValue.Length != 0 && secondValue.Length != 0)
                    continue;
                AuditRowFactory.AddElementRow(writer, finding, seenIds, context.Doc, element);
            }
            writer.SetCountOverride(seenIds.Count);
        }
    }

    /// <summary>Разбор Revit Model Checker (.xml): PBP/SP, Datum и обязательные параметры.</summary>
    public static class ModelCheckerRulesLoader
    {
        /// <summary>
        /// XDocument.Load throws on an unreadable or malformed file, and nothing here catches it.
        /// Every value that is read appends a message to messages, and SourceFile keeps only the
        /// file name, not the path.
        /// </summary>
        public static ModelCheckerRules LoadRules(string path, out List<string> messages)
        {
            messages = new List<string>();
            XDocument document = XDocument.Load(path);

            ModelCheckerRules rules = new()
            {
                SourceFile = Path.GetFileName(path)
            };

            // Keeps check elements nested under containers whose attribute does not contain a
            // given substring, matched case-insensitively, and only those whose other attribute
            // equals a given value. All the lookups below search this one list.
            List<XElement> checks = document.Descendants(StringTable.StringAt4328()).Where(element => ((string)element.Attribute(StringTable.GetCachedString4613()) ?? StringTable.cv()).IndexOf(StringTable.GetCachedString4614(), StringComparison.OrdinalIgnoreCase) < 0).Descendants(StringTable.Bn()).Where(element => string.Equals((string)element.Attribute(StringTable.GetCachedString4615()), StringTable.GetCachedString4616(), StringComparison.OrdinalIgnoreCase)).ToList();

            // Each expected value is found by check name and criterion type; the SP reads reuse
            // the PBP criterion type names for north-south, east-west and elevation, and each
            // value stays null when not found or unparsable.
            rules.PbpNorthSouth = ReadExpectedValue(checks, StringTable.GetTableString4062(), StringTable.StringAt4329(), messages);
            rules.PbpEastWest = ReadExpectedValue(checks, StringTable.StringAt4066(), StringTable.StringAt4330(), messages);
            rules.PbpElevation = ReadExpectedValue(checks, StringTable.StringAt4069(), StringTable.StringAt4331(), messages);
            rules.PbpAngle = ReadExpectedValue(checks, StringTable.StringAt4072(), StringTable.StringAt4332(), messages);
            rules.SpNorthSouth = ReadExpectedValue(checks, StringTable.StringAt4075(), StringTable.StringAt4329(), messages);
            rules.SpEastWest = ReadExpectedValue(checks, StringTable.StringAt4078(), StringTable.StringAt4330(), messages);
            rules.SpElevation = ReadExpectedValue(checks, StringTable.StringAt4081(), StringTable.StringAt4331(), messages);

            // The Navisworks text is set only when the matching criterion's value attribute is not
            // blank; otherwise CheckNavisworksViews uses its own default marker.
            XElement navisworksRule = FindRuleElement(checks, StringTable.StringAt4208(), element => (string)element.Attribute(StringTable.StringAt4337()) == StringTable.GetCachedString4617());
            if (navisworksRule != null && !string.IsNullOrWhiteSpace((string)navisworksRule.Attribute(StringTable.StringAt4333())))
            {
                rules.NavisworksViewText = ((string)navisworksRule.Attribute(StringTable.StringAt4333())).Trim();
                messages.Add(StringTable.StringAt4334() + rules.NavisworksViewText + StringTable.CachedString989());
            }

            // The datum criterion must match two attributes, and only a non-blank value sets
            // DatumWorksetName.
            XElement datumRule = FindRuleElement(checks, StringTable.StringAt4149(), element => (string)element.Attribute(StringTable.CachedString800()) == StringTable.GetStringAt1542() && (string)element.Attribute(StringTable.StringAt4337()) == StringTable.StringAt439());
            if (datumRule != null && !string.IsNullOrWhiteSpace((string)datumRule.Attribute(StringTable.StringAt4333())))
            {
                rules.DatumWorksetName = ((string)datumRule.Attribute(StringTable.StringAt4333())).Trim();
                messages.Add(StringTable.StringAt4335() + rules.DatumWorksetName + StringTable.CachedString989());
            }

            // Each parameter name is tried under a primary and an alternate check name;
            // ElementIdParameter has no alternate.
            rules.BoqCodeParameter = ReadParameterName(checks, StringTable.StringAt4215(), StringTable.StringAt4219(), messages);
            rules.ActivityIdParameter = ReadParameterName(checks, StringTable.StringAt4222(), StringTable.StringAt4225(), messages);
            rules.ElementIdParameter = ReadParameterName(checks, StringTable.StringAt4228(), null, messages);
            rules.MaterialBoqParameter = ReadParameterName(checks, StringTable.StringAt4231(), StringTable.StringAt4234(), messages);
            rules.ExtraOverParameter = ReadParameterName(checks, StringTable.StringAt4237(), StringTable.StringAt4240(), messages);
            rules.DescriptionParameter = ReadParameterName(checks, StringTable.StringAt4243(), StringTable.StringAt4246(), messages);

            // Makes sure callers always get at least one message, even when nothing was read.
            if (messages.Count == 0)
                messages.Add(StringTable.StringAt4336());

            return rules;
        }

        /// <summary>
        /// Tries the primary name and then the alternate, skipping a null name, and returns the
        /// first non-empty trimmed parameter name. The message always carries primaryName, even
        /// when the alternate matched. StringTable.cv() is returned when neither yields a name.
        /// </summary>
        static string ReadParameterName(List<XElement> checks, string primaryName, string alternateName, List<string> messages)
        {
            foreach (string checkName in new[] { primaryName, alternateName })
            {
                if (checkName == null)
                    continue;
                XElement criterion = FindRuleElement(checks, checkName, element => (string)element.Attribute(StringTable.CachedString800()) == StringTable.GetStringAt1618() && (string)element.Attribute(StringTable.StringAt4337()) != StringTable.GetCachedString4618());
                string parameterName = criterion == null ? null : ((string)criterion.Attribute(StringTable.StringAt4337()) ?? StringTable.cv()).Trim();
                if (!string.IsNullOrEmpty(parameterName))
                {
                    messages.Add(primaryName + StringTable.StringAt4338() + parameterName + StringTable.CachedString989());
                    return parameterName;
                }
            }
            return StringTable.cv();
        }

        /// <summary>
        /// Returns a single fixed string when rules are null or not set. Otherwise it builds one
        /// line each for the source file, each expected value that is present, the Navisworks text,
        /// a datum workset when one is set, and the non-blank parameter names. The lines are joined
        /// with a separator string.
        /// </summary>
        public static string DescribeRules(ModelCheckerRules rules)
        {
            if (rules == null || !rules.IsSet)
                return StringTable.StringAt4339();
            List<string> lines = new();
            if (!string.IsNullOrEmpty(rules.SourceFile))
                lines.Add(StringTable.StringAt4340() + rules.SourceFile + StringTable.StringAt434());

            AppendExpected(lines, StringTable.StringAt4341(), rules.PbpNorthSouth);
            AppendExpected(lines, StringTable.StringAt4342(), rules.PbpEastWest);
            AppendExpected(lines, StringTable.StringAt4343(), rules.PbpElevation);
            AppendExpected(lines, StringTable.StringAt4344(), rules.PbpAngle);
            AppendExpected(lines, StringTable.StringAt4345(), rules.SpNorthSouth);
            AppendExpected(lines, StringTable.StringAt4342(), rules.SpEastWest);
            AppendExpected(lines, StringTable.StringAt4343(), rules.SpElevation);

            // This line is added even when NavisworksViewText is null, since string concatenation
            // turns null into an empty string.
            lines.Add(StringTable.StringAt4346() + rules.NavisworksViewText + StringTable.StringAt4347());
            if (!string.IsNullOrEmpty(rules.DatumWorksetName))
                lines.Add(StringTable.StringAt4348() + rules.DatumWorksetName + StringTable.StringAt4347());

            List<string> parameterNames = new[]
            {
                rules.BoqCodeParameter,
                rules.ActivityIdParameter,
                rules.ElementIdParameter,
                rules.MaterialBoqParameter,
                rules.ExtraOverParameter,
                rules.DescriptionParameter
            }.Where(name => !string.IsNullOrWhiteSpace(name)).ToList();

            if (parameterNames.Count > 0)
                lines.Add(StringTable.StringAt4349() + string.Join(StringTable.CachedString716(), parameterNames) + StringTable.StringAt434());

            return string.Join(StringTable.CachedString784(), lines);
        }

        /// <summary>
        /// Skips missing values. The value is formatted with a format string from StringTable and
        /// invariant culture, so the decimal separator does not follow the current culture.
        /// </summary>
        static void AppendExpected(List<string> lines, string label, McExpectedValue expected)
        {
            if (expected == null)
                return;
            lines.Add(label + (expected.MustEqual ? StringTable.StringAt4351() : StringTable.StringAt4350()) + expected.Value.ToString(StringTable.GetTableString3937(), System.Globalization.CultureInfo.InvariantCulture) + StringTable.StringAt434());
        }

        /// <summary>
        /// Finds the first check whose name attribute equals targetName, compared ordinally and
        /// case-sensitively, then its first criterion child that passes the predicate; a missing
        /// check or criterion gives null.
        /// </summary>
        static XElement FindRuleElement(List<XElement> checks, string targetName, System.Func<XElement, bool> predicate)
        {
            XElement check = checks.FirstOrDefault(element => string.Equals((string)element.Attribute(StringTable.GetCachedString4619()), targetName, System.StringComparison.Ordinal));
            return check?.Elements(StringTable.StringAt4352()).FirstOrDefault(predicate);
        }

        /// <summary>
        /// Returns null when the check, the criterion or a parsable value is missing; parsing uses
        /// NumberStyles.Float with invariant culture, so "12.5" parses and "12,5" does not.
        /// MustEqual is true only when the check flag and the criterion flag differ: check flag set
        /// and criterion flag unset gives true, and both set gives false.
        /// </summary>
        static McExpectedValue ReadExpectedValue(List<XElement> checks, string elementName, string expectedTypeName, List<string> messages)
        {
            XElement check = checks.FirstOrDefault(element => string.Equals((string)element.Attribute(StringTable.GetCachedString4619()), elementName, System.StringComparison.Ordinal));
            if (check == null)
                return null;
            XElement criterion = check.Elements(StringTable.StringAt4352()).FirstOrDefault(element => (string)element.Attribute(StringTable.StringAt4337()) == expectedTypeName);
            if (criterion == null)
                return null;
            if (!double.TryParse((string)criterion.Attribute(StringTable.StringAt4333()), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value))
                return null;
            bool checkFlag = string.Equals((string)check.Attribute(StringTable.StringAt4353()), StringTable.StringAt4354(), System.StringComparison.OrdinalIgnoreCase);
            bool criterionFlag = string.Equals((string)criterion.Attribute(StringTable.StringAt4355()), StringTable.StringAt4356(), System.StringComparison.OrdinalIgnoreCase);
            McExpectedValue expected = new() { Value = value, MustEqual = !(checkFlag == criterionFlag) };
            messages.Add(elementName + StringTable.D() + (expected.MustEqual ? StringTable.StringAt4358() : StringTable.StringAt4357()) + value.ToString(StringTable.GetTableString3937(), System.Globalization.CultureInfo.InvariantCulture));
            return expected;
        }
    }
}
