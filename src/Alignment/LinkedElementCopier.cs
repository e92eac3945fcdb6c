using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using CadWallImport;
using ElementPlacement;
using PELBEZA.Models;
using WallSplitting;

namespace Alignment
{
    /// <summary>
    /// Copies elements from a linked model into the host model and reports on the result.
    /// </summary>
    public class LinkedElementCopier
    {
        /// <summary>
        /// Both arrays are empty, so IsExtraModelCategory and IsExcludedCategory return false for
        /// every category, and the copyable rule reduces to a Model-type category with a name on an
        /// element that is not view-specific. Adding entries here widens or narrows every filter
        /// that goes through IsCopyableElement or EnumerateModelElements.
        /// </summary>
        private static readonly BuiltInCategory[] ExtraModelCategories = new BuiltInCategory[] { };
        private static readonly BuiltInCategory[] ExcludedCategories = new BuiltInCategory[] { };
        /// <summary>
        /// HasCategoryNamed and ContainsBuiltInCategory both test against this list. The first
        /// resolves each entry to a Category and compares names. The second casts an element's
        /// category id value to BuiltInCategory and looks it up by value. An entry added here
        /// therefore affects both checks.
        /// </summary>
        internal static readonly BuiltInCategory[] FlaggedCategories = new BuiltInCategory[]
        {
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_FlexDuctCurves,
            BuiltInCategory.OST_DuctTerminal,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_FabricationDuctwork,
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_FabricationPipework,
            BuiltInCategory.OST_Sprinklers,
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_ConduitFitting,
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_CableTrayFitting
        };

        public const int MaxSearchDepth = 6;
        public const int TimeoutMs = 60000;
        public const string OffendersSettingKey = "copyFromLinkOffenders";
        public const string MissingSettingKey = "copyFromLinkMissing";
        public const string FailedSettingKey = "copyFromLinkFailed";

        public LinkedElementCopier()
        {
        }

        /// <summary>
        /// Builds one LinkedModelInfo per RevitLinkInstance. Unloaded links are kept with IsLoaded
        /// false and a null LinkDocument rather than being dropped, so a caller can list them but
        /// must check LinkDocument before copying.
        /// </summary>
        public List<LinkedModelInfo> GetLinkedModels(Document document)
        {
            List<LinkedModelInfo> models = new List<LinkedModelInfo>();
            // A null document, like a failing collector below, gives an empty list instead of an
            // exception.
            if (document == null)
            {
                return models;
            }
            IList<Element> links;
            try
            {
                // Only link instances are collected, not link types, so two placements of the same
                // link file appear as two entries with their own transforms.
                links = new FilteredElementCollector(document).OfClass(typeof(RevitLinkInstance)).ToElements();
            }
            catch
            {
                return models;
            }
            foreach (Element element in links)
            {
                RevitLinkInstance link = element as RevitLinkInstance;
                if (link == null)
                {
                    continue;
                }
                Document linkDocument = null;
                try
                {
                    // GetLinkDocument can throw or return null for a link that is not loaded.
                    // Either way linkDocument stays null, and the entry is still added.
                    linkDocument = link.GetLinkDocument();
                }
                catch
                {
                }
                // DocumentTitle falls back to the default text when the link is not loaded, so
                // later record names never receive a null title from here.
                LinkedModelInfo info = new LinkedModelInfo
                {
                    InstanceId = link.Id,
                    Name = GetElementName(link),
                    IsLoaded = linkDocument != null,
                    LinkDocument = linkDocument,
                    DocumentTitle = linkDocument?.Title ?? StringTable.DefaultText()
                };
                // A transform that cannot be read becomes identity, so callers can apply
                // info.Transform without a null check. RunCopy still adds its own null guard.
                try
                {
                    info.Transform = link.GetTotalTransform() ?? Transform.Identity;
                }
                catch
                {
                    info.Transform = Transform.Identity;
                }
                models.Add(info);
            }
            // Sorting descending on the bool places loaded links (true) first. Within each group,
            // DisplayText is compared case-insensitively.
            return models
                .OrderByDescending(model => model.IsLoaded)
                .ThenBy(model => model.DisplayText, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Element.Name can throw for some element kinds. Both a throw and a null name become the
        /// default text, so the result can be stored without checks.
        /// </summary>
        private static string GetElementName(Element element)
        {
            try
            {
                return element.Name ?? StringTable.DefaultText();
            }
            catch
            {
                return StringTable.DefaultText();
            }
        }

        /// <summary>
        /// Reuses host elements that LinkStorage has recorded as coming from links, and copies
        /// nothing itself. It maps the chosen link sources onto those host elements, recreates the
        /// link's connector joints between them, and renames systems. Errors end up in
        /// result.Message and are not thrown.
        /// </summary>
        public CopyResult CopyFromLink(Document document, LinkedModelInfo link, ICollection<ElementId> sourceIds, Transform transform)
        {
            CopyResult result = new CopyResult();
            // Any missing input, or an empty selection, returns with only Message set, so every
            // count stays zero.
            if (document == null || link?.LinkDocument == null || sourceIds == null || sourceIds.Count == 0)
            {
                result.Message = StringTable.CachedString2035();
                return result;
            }
            List<ElementId> linkedIds;
            int total, unused;
            try
            {
                // Only the returned list of recorded host ids is used. The two out counts are
                // written into locals, and unused is later overwritten by RenameSystems.
                linkedIds = LinkStorage.CollectLinkedElements(document, out total, out unused);
            }
            catch (Exception ex)
            {
                result.Message = StringTable.CachedString2036() + ex.Message;
                return result;
            }
            result.LinkedElementCount = linkedIds.Count;
            // With no recorded host elements there is nothing to map or pair against, so the
            // method stops with LinkedElementCount left at zero.
            if (linkedIds.Count == 0)
            {
                result.Message = StringTable.CachedString2037();
                return result;
            }
            // A null transform means the sources are read in link coordinates unchanged.
            transform = transform ?? Transform.Identity;
            try
            {
                List<ElementId> sources = sourceIds.ToList();
                // BuildMapping pairs each link source with a recorded host element under the
                // transform. Its ElementPairs are passed to RunPairing below, which uses them to
                // locate the host side of each link connection.
                ElementPairBuffer mapping = ElementCopier.BuildMapping(link.LinkDocument, sources, document, linkedIds, transform);
                result.MappedPairCount = mapping.ElementPairs.Count;
                // Connections are read from the link, so they describe the joints between the
                // sources as they were modelled there, placed through the same transform as the
                // mapping.
                List<PlacementLink> connections = ConnectorPairFinder.FindConnections(link.LinkDocument, sources, transform);
                result.ConnectionCount = connections.Count;
                // The system name map is built from the link before pairing changes the host, and
                // is applied by RenameSystems at the end.
                Dictionary<string, string> systemNames = SystemRenamer.BuildNameMap(link.LinkDocument, sources, transform);
                // RunPairing tries to reproduce each link connection between the mapped host
                // elements. Its statistics are kept whole in Plan, and selected counts are copied
                // into the result.
                ConnectorPairFinder.PairingStatistics stats = new ConnectorPairFinder().RunPairing(document, linkedIds, connections, mapping.ElementPairs);
                result.Plan = stats;
                // The pairing counts joints made by this pass as AlreadyConnectedCount and joints
                // already in place as ConnectedCount; the result holds the total and those in place.
                result.ConnectedCount = stats.ConnectedCount + stats.AlreadyConnectedCount;
                result.AlreadyConnectedCount = stats.ConnectedCount;
                result.ExtendedCount = stats.ExtendedCount;
                result.UnresolvedCount = stats.UnresolvedCount;
                // CopiedIds are the host elements the pairing touched, not elements created by a
                // copy, because this method creates none.
                result.CopiedIds = stats.TouchedElementIds.ToList();
                int renamed;
                // An empty set of existing systems is passed, whereas RunCopy passes the systems
                // present before its copy. The conflict count lands in unused and is not reported.
                List<SystemRenameRow> rows = new SystemRenamer().RenameSystems(document, new HashSet<ElementId>(), linkedIds, systemNames, out renamed, out unused);
                result.RenamedSystemCount = renamed;
                result.RenameRowCount = rows.Count;
                result.RenameRows = rows;
            }
            catch (Exception ex)
            {
                // An exception after mapping leaves the counts already set in place, so a partly
                // filled result can carry a message.
                result.Message = ex.Message;
            }
            return result;
        }

        private static bool IsExtraModelCategory(Category category)
        {
            return IsInCategories(category, ExtraModelCategories);
        }

        private static bool IsExcludedCategory(Category category)
        {
            return IsInCategories(category, ExcludedCategories);
        }

        /// <summary>
        /// Compares the category's ElementId with an ElementId built from each BuiltInCategory. A
        /// null category, a null id or any exception counts as not listed, so a failure can never
        /// add an element to a category list.
        /// </summary>
        private static bool IsInCategories(Category category, BuiltInCategory[] categories)
        {
            try
            {
                ElementId categoryId = category?.Id;
                if (categoryId == null)
                {
                    return false;
                }
                foreach (BuiltInCategory builtInCategory in categories)
                {
                    if (categoryId == new ElementId(builtInCategory))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Counts elements that pass the copyable rule, grouped by category name. The dictionary
        /// ignores case, so names that differ only in case share one entry. The list is sorted by
        /// name in the same case-insensitive way.
        /// </summary>
        public List<CheckFilterItem> GetCategoryCounts(Document document)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (Element element in EnumerateModelElements(document))
            {
                // EnumerateModelElements has already skipped elements whose category is null or
                // has an empty name, so Category is present here.
                string name = element.Category.Name;
                int count;
                // TryGetValue starts a new name at 1 and increments an existing one. Example:
                // three ducts and one pipe give Duct 3 and Pipe 1.
                counts[name] = counts.TryGetValue(name, out count) ? count + 1 : 1;
            }
            return counts
                .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                .Select(pair => new CheckFilterItem { Name = pair.Key, Count = pair.Value })
                .ToList();
        }

        /// <summary>
        /// Resolves each FlaggedCategories entry to its Category in this document and returns true
        /// as soon as one of those names is in names. The set's own comparer decides case
        /// sensitivity. Entries the document cannot resolve are skipped, so a document lacking such
        /// categories returns false.
        /// </summary>
        public static bool HasCategoryNamed(Document document, HashSet<string> names)
        {
            if (document == null || names == null)
            {
                return false;
            }
            foreach (BuiltInCategory builtInCategory in FlaggedCategories)
            {
                try
                {
                    Category category = Category.GetCategory(document, builtInCategory);
                    if (category != null && names.Contains(category.Name))
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true as soon as one id belongs to an element whose category is in
        /// FlaggedCategories. Missing elements, elements with no category, and any exception are
        /// skipped, so the method only errs toward false.
        /// </summary>
        public static bool ContainsBuiltInCategory(Document document, ICollection<ElementId> ids)
        {
            if (document == null || ids == null || ids.Count == 0)
            {
                return false;
            }
            foreach (ElementId id in ids)
            {
                try
                {
                    Category category = document.GetElement(id)?.Category;
                    if (category == null)
                    {
                        continue;
                    }
                    // The category id's numeric value is cast straight to BuiltInCategory. A
                    // custom category value matches no entry, and Array.IndexOf then returns -1.
                    BuiltInCategory builtInCategory = (BuiltInCategory)ElementSelection.ToIdValue(category.Id);
                    if (Array.IndexOf(FlaggedCategories, builtInCategory) >= 0)
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the ids of copyable model elements whose category name is in names, using that
        /// set's comparer. names must not be null once the document yields any element, because it
        /// is dereferenced for each one.
        /// </summary>
        public List<ElementId> GetIdsByCategoryName(Document document, HashSet<string> names)
        {
            return EnumerateModelElements(document)
                .Where(element => names.Contains(element.Category.Name))
                .Select(element => element.Id)
                .ToList();
        }

        /// <summary>
        /// Grows a seed selection along element connections through
        /// ConnectorHelpers.CollectNeighborhood, limited by maxDepth and maxCount and filtered by
        /// IsCopyableElement. The additions are then tallied by category, and the added categories
        /// missing from tickedCategories are listed so the caller can see what the expansion pulled
        /// in beyond the chosen filter.
        /// </summary>
        public NetworkExpansion ExpandNetwork(Document document, HashSet<string> tickedCategories, List<ElementId> seeds, int maxDepth, int maxCount)
        {
            // Seeds records the count before expansion. A null list gives zero.
            NetworkExpansion expansion = new NetworkExpansion { Seeds = seeds?.Count ?? 0 };
            if (document == null || seeds == null || seeds.Count == 0)
            {
                // With nothing to expand, Ids is the same seed list instance, or a new empty list
                // when seeds is null. Added and HitCap keep their defaults.
                expansion.Ids = seeds ?? new List<ElementId>();
                return expansion;
            }
            int added;
            bool hitCap;
            // hitCap reports whether maxCount stopped the expansion before the network was
            // exhausted, and added is the helper's own count of new elements.
            HashSet<ElementId> found = ConnectorHelpers.CollectNeighborhood(document, seeds, maxDepth, maxCount, IsCopyableElement, out added, out hitCap);
            expansion.Added = added;
            expansion.HitCap = hitCap;
            expansion.Ids = found.ToList();
            // Seeds are left out of AddedByCategory so the tally describes only what the expansion
            // added. Example: seeds {A, B} and found {A, B, C duct, D duct, E fitting} give duct 2
            // and fitting 1.
            HashSet<ElementId> seedSet = new HashSet<ElementId>(seeds);
            foreach (ElementId id in found)
            {
                if (seedSet.Contains(id))
                {
                    continue;
                }
                try
                {
                    string name = document.GetElement(id)?.Category?.Name;
                    if (string.IsNullOrEmpty(name))
                    {
                        continue;
                    }
                    int count;
                    // Elements without a category name are skipped, so the category tallies can
                    // sum to less than added.
                    expansion.AddedByCategory[name] = expansion.AddedByCategory.TryGetValue(name, out count) ? count + 1 : 1;
                }
                catch
                {
                }
            }
            // Untick reporting runs only when a ticked set is given. It uses that set's comparer
            // and sorts the result case-insensitively.
            if (tickedCategories != null)
            {
                expansion.UntickedCategories.AddRange(expansion.AddedByCategory.Keys
                    .Where(name => !tickedCategories.Contains(name))
                    .OrderBy(name => name, StringComparer.OrdinalIgnoreCase));
            }
            return expansion;
        }

        /// <summary>
        /// Applies the same test as EnumerateModelElements to one element: a named category that is
        /// Model type or listed as extra, on an element that is not view-specific and whose
        /// category is not excluded. Any exception means not copyable, so unreadable elements are
        /// never selected.
        /// </summary>
        private static bool IsCopyableElement(Element element)
        {
            try
            {
                Category category = element?.Category;
                if (category == null || string.IsNullOrEmpty(category.Name))
                {
                    return false;
                }
                return (category.CategoryType == CategoryType.Model || IsExtraModelCategory(category)) && !element.ViewSpecific && !IsExcludedCategory(category);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lazily yields the non-type elements of a document that pass the copyable rule. As an
        /// iterator, the collector runs only when enumeration starts. Each element's category read
        /// and rule check is guarded separately, so one element that throws is skipped instead of
        /// ending the sequence.
        /// </summary>
        private static IEnumerable<Element> EnumerateModelElements(Document document)
        {
            if (document == null)
            {
                yield break;
            }
            IList<Element> elements = null;
            try
            {
                // A failing collector leaves elements null, and the sequence then ends empty
                // without an error.
                elements = new FilteredElementCollector(document).WhereElementIsNotElementType().ToElements();
            }
            catch
            {
            }
            if (elements == null)
            {
                yield break;
            }
            foreach (Element element in elements)
            {
                Category category;
                // Reading Category can throw for some elements, and such elements are skipped
                // rather than stopping the enumeration.
                try
                {
                    category = element.Category;
                }
                catch
                {
                    continue;
                }
                if (category == null || string.IsNullOrEmpty(category.Name))
                {
                    continue;
                }
                bool include;
                try
                {
                    // The rule is evaluated inside a try because CategoryType and ViewSpecific are
                    // live API reads that can throw.
                    include = (category.CategoryType == CategoryType.Model || IsExtraModelCategory(category)) && !element.ViewSpecific && !IsExcludedCategory(category);
                }
                catch
                {
                    continue;
                }
                if (!include)
                {
                    continue;
                }
                yield return element;
            }
        }

        /// <summary>
        /// Both a null result and an exception count as absent, so deleted ids and invalid ids are
        /// treated alike. Later steps use this to prune ElementIds after deletions.
        /// </summary>
        private static bool ElementExists(Document document, ElementId id)
        {
            try
            {
                return document.GetElement(id) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the sources into the host in batches and then processes the copies, returning
        /// every figure and message in one ReportState. The first phase runs inside a
        /// TransactionGroup: one Transaction per batch, then an optional workset pass, then
        /// Assimilate if anything was copied or RollBack if not. The second phase runs only when
        /// copies exist. Each of its steps is wrapped on its own, so a failing step adds a label
        /// and the following steps still run on whatever state the earlier ones left.
        /// </summary>
        public ReportState RunCopy(Document document, LinkedModelInfo link, List<ElementId> sourceIds, bool useLinkTransform, bool assignWorksets = false, bool allowSystemMismatch = false, bool checkParameters = false, bool copyParameters = false, bool cleanupClashes = true, bool alignConnectors = true, int groupSize = 0, ICollection<ElementId> isolatedIds = null, int splitLimit = 0, bool compareConnections = false, bool preserveConnections = true, bool swapTypes = false)
        {
            // ScanIndex holds the requested source count even when the method returns early.
            ReportState report = new ReportState { ScanIndex = sourceIds?.Count ?? 0 };
            // Missing inputs return one label and an otherwise empty report, with IsValid left
            // false.
            if (document == null || link?.LinkDocument == null || sourceIds == null || sourceIds.Count == 0)
            {
                report.Labels.Add(StringTable.CachedString1868());
                return report;
            }
            // With useLinkTransform false the sources are copied at their link coordinates. The
            // transform chosen here is used by every later mapping, key and comparison in the run.
            Transform transform = useLinkTransform ? (link.Transform ?? Transform.Identity) : Transform.Identity;
            // The placement check only makes sense when the link's own transform is applied, so it
            // is skipped otherwise.
            if (useLinkTransform)
            {
                try
                {
                    // Up to 200 points sampled from the sources are compared between the two
                    // documents. A description label is added only when placement is aligned and
                    // IsDistanceOnly is false.
                    List<XYZ> samples = LocationTransforms.SampleElementPoints(link.LinkDocument, sourceIds, 200);
                    report.Parameters = LocationTransforms.CompareDocumentPlacement(document, link.LinkDocument, transform, samples);
                    if (report.Parameters.IsAligned && !report.Parameters.IsDistanceOnly)
                    {
                        report.Labels.Add(report.Parameters.BuildDescription);
                    }
                }
                catch (Exception ex)
                {
                    report.Labels.Add(StringTable.CachedString2038() + ex.Message);
                }
            }
            // The shared-site transform is optional. When it cannot be built it stays null and is
            // passed as null to the comparisons and to dimension creation.
            Transform siteTransform = null;
            try
            {
                LocationTransforms.TransformResult site = LocationTransforms.BuildSiteTransform(document);
                if (site.IsValid)
                {
                    siteTransform = site.SharedTransform;
                }
            }
            catch
            {
            }
            CopyPasteOptions options = new CopyPasteOptions();
            // On duplicate type names the host's own types are used, so copied elements take the
            // host definition of a clashing type.
            options.SetDuplicateTypeNamesHandler(new DuplicateTypeHandler());
            // One handler serves every transaction of this run. Its Records therefore accumulate
            // across all batches and the workset pass, and its Blocked list and loop flags span
            // the whole run.
            CopyFailureHandler failureHandler = new CopyFailureHandler(allowSystemMismatch, report);
            // RecordStep adds a progress marker to the report. Several follow at fixed points
            // below.
            report.RecordStep(StringTable.CachedString2039());
            // The host's systems are captured before any copy, so the renaming step near the end
            // receives the pre-copy set.
            HashSet<ElementId> existingSystems = SystemRenamer.GetMepSystemIds(document);
            // The system names and connections are read from the link before copying, with the
            // same transform used for the copy, so their keys can be matched against the copies
            // later.
            Dictionary<string, string> systemNames = SystemRenamer.BuildNameMap(link.LinkDocument, sourceIds, transform);
            List<PlacementLink> connections = ConnectorPairFinder.FindConnections(link.LinkDocument, sourceIds, transform);
            report.RecordStep(StringTable.CachedString2040());
            // Level first holds the count of all link connections. After copying it is overwritten
            // with the pending subset that is actually retried.
            report.Level = connections.Count;
            // Source bounds in host coordinates, computed now for the clearance analysis that runs
            // after copying.
            ClearanceResolver.BoundingBox sourceBounds = ClearanceResolver.ComputeBounds(link.LinkDocument, sourceIds, transform);
            // Starts as every requested source. It is replaced by only the committed sources once
            // the batches are done.
            List<ElementId> copiedSources = sourceIds;
            // Nulls and repeated ids are removed from isolatedIds, and PassCount records how many
            // remain.
            List<ElementId> isolated = isolatedIds == null
                ? new List<ElementId>()
                : isolatedIds.Where(id => id != null).Distinct().ToList();
            report.PassCount = isolated.Count;
            // GroupElements splits the sources into batches by groupSize, with the isolated ids
            // and splitLimit taken into account. Its group count, description, split element count
            // and split count are stored in SkippedCount, SourcePath, ProcessedCount and
            // TotalCount respectively.
            CadWallImport.ElementGrouper.GroupingResult grouping = CadWallImport.ElementGrouper.GroupElements(link.LinkDocument, sourceIds, groupSize, isolated, splitLimit);
            report.SkippedCount = grouping.Groups.Count;
            report.SourcePath = grouping.Describe();
            report.ProcessedCount = grouping.SplitElementCount;
            report.TotalCount = grouping.SplitCount;
            // Snapshot of every non-type host id before copying. AddNewRoutingElements later
            // compares against it to find routing elements created by any later step.
            HashSet<long> existingIds = CollectExistingIds(document);

            // Every batch commits inside this group, so the whole copy can still be undone as one
            // unit after the loop.
            using (TransactionGroup group = new TransactionGroup(document, StringTable.CachedString2041()))
            {
                // Nothing in the group is final until the IsValid check below chooses Assimilate
                // or RollBack.
                group.Start();
                // Collects source ids, not host ids, for batches whose transaction committed.
                List<ElementId> copied = new List<ElementId>();
                int batchIndex = 0;
                foreach (List<ElementId> batch in grouping.Groups)
                {
                    batchIndex++;
                    // Snapshot of ElementIds and RetryCount before the batch. RestoreCopiedState
                    // uses it to remove exactly this batch's additions when the batch does not
                    // commit.
                    int idCount = report.ElementIds.Count;
                    int copiedCount = report.RetryCount;
                    // The whole batch is assumed committed unless bisection below replaces it with
                    // the copyable subset.
                    List<ElementId> committed = batch;
                    // Resets the handler's call counter and marks where this batch's failure
                    // records start, so EndBatch(false) flags only them.
                    failureHandler.BeginBatch();
                    // The transaction name carries the batch number and the number of batches.
                    using (Transaction transaction = new Transaction(document, StringTable.CachedString2042() + batchIndex + StringTable.StringAt641() + grouping.Groups.Count))
                    {
                        try
                        {
                            transaction.Start();
                            // The failure preprocessor must be installed before the copy, because
                            // Commit is where the accumulated failures are processed.
                            FailureHandlingOptions handling = transaction.GetFailureHandlingOptions();
                            handling.SetFailuresPreprocessor(failureHandler);
                            // Failure messages of a rolled-back batch are cleared after the
                            // rollback.
                            handling.SetClearAfterRollback(true);
                            transaction.SetFailureHandlingOptions(handling);
                            try
                            {
                                // CopyBatch appends the new host ids to ElementIds before Commit.
                                // This is what lets the handler's AllFailingElementsCopied
                                // recognise elements from the current batch.
                                CopyBatch(link.LinkDocument, batch, document, transform, options, report);
                            }
                            catch (Exception ex)
                            {
                                // Bisection needs an open transaction for its SubTransaction
                                // trials. If the transaction has already ended, the exception goes
                                // to the outer catch and the whole batch counts as failed.
                                if (transaction.HasEnded() || transaction.GetStatus() != TransactionStatus.Started)
                                {
                                    throw;
                                }
                                // Each trial copy runs in a SubTransaction that is rolled back, so
                                // only the copyable subset is then copied for real.
                                List<ElementId> copyable = IsolateFailingElements(link.LinkDocument, batch, document, transform, options, report, ex);
                                // An empty subset means bisection found no single failing element,
                                // or none of the elements copied. Rethrowing sends the batch to
                                // the outer catch, which rolls it back and counts it.
                                if (copyable.Count == 0)
                                {
                                    throw;
                                }
                                // Drops anything the aborted attempt added to ElementIds before
                                // the subset is copied again. Without this, ids from the failed
                                // call could be counted twice.
                                RestoreCopiedState(report, idCount, copiedCount);
                                CopyBatch(link.LinkDocument, copyable, document, transform, options, report);
                                // From here on, only the subset counts as committed for this
                                // batch.
                                committed = copyable;
                            }
                            // Commit invokes the failure handler. If the handler chooses rollback,
                            // the status is not Committed and the batch's changes are gone.
                            if (transaction.Commit() == TransactionStatus.Committed)
                            {
                                // copied receives source ids, and only for committed batches. It
                                // feeds FailCount, workset assignment and the later mapping.
                                copied.AddRange(committed);
                            }
                            else
                            {
                                // A rejected commit undoes the batch's bookkeeping, marks its
                                // failure records as not committed, adds one to ErrorCount and
                                // adds the batch size to WarningCount. Example: a rejected batch
                                // of 25 raises ErrorCount by 1 and WarningCount by 25.
                                RestoreCopiedState(report, idCount, copiedCount);
                                failureHandler.EndBatch(false);
                                report.ErrorCount = report.ErrorCount + 1;
                                report.WarningCount = report.WarningCount + batch.Count;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Rollback is attempted only while the transaction is open. A rollback
                            // that throws is ignored, so the loop still goes on to the next batch.
                            try
                            {
                                if (transaction.HasStarted() && !transaction.HasEnded())
                                {
                                    transaction.RollBack();
                                }
                            }
                            catch
                            {
                            }
                            // The same accounting applies as for a rejected commit, so ErrorCount
                            // counts failed batches whichever way they failed.
                            RestoreCopiedState(report, idCount, copiedCount);
                            failureHandler.EndBatch(false);
                            report.ErrorCount = report.ErrorCount + 1;
                            report.WarningCount = report.WarningCount + batch.Count;
                            // The label gives the batch number, the batch count and the batch size
                            // before the exception text.
                            report.Labels.Add(StringTable.CachedString2043() + batchIndex + StringTable.StringAt661() + grouping.Groups.Count + StringTable.StringAt696() + batch.Count + StringTable.CachedString2044() + ex.Message);
                        }
                    }
                }
                // From here on, copiedSources holds only sources whose batch committed. It may be
                // a subset of sourceIds, or empty.
                copiedSources = copied;
                // IsValid means at least one host element was created. It decides between
                // Assimilate and RollBack and gates every later step.
                report.IsValid = report.ElementIds.Count > 0;
                // FailCount counts how many of the isolated ids ended up copied anyway.
                if (isolated.Count > 0)
                {
                    HashSet<ElementId> copiedSet = new HashSet<ElementId>(copied);
                    report.FailCount = isolated.Count(id => copiedSet.Contains(id));
                }
                // The workset pass runs inside the same group but in its own transaction, so a
                // failed pass is rolled back on its own and the copied elements stay.
                if (assignWorksets && report.IsValid)
                {
                    // IsComplete is set before the pass and cleared by ResetWorksetState if the
                    // pass fails.
                    report.IsComplete = true;
                    failureHandler.BeginBatch();
                    // While InFinalPass is true, a loop-limit hit sets FinalLoopLimitHit instead
                    // of LoopLimitHit, so the warning label at the end does not fire for the
                    // workset pass.
                    failureHandler.InFinalPass = true;
                    using (Transaction transaction = new Transaction(document, StringTable.CachedString2045()))
                    {
                        try
                        {
                            transaction.Start();
                            FailureHandlingOptions handling = transaction.GetFailureHandlingOptions();
                            handling.SetFailuresPreprocessor(failureHandler);
                            handling.SetClearAfterRollback(true);
                            transaction.SetFailureHandlingOptions(handling);
                            // AssignWorksets reads the copies from report.ElementIds and uses
                            // copiedSources to decide which link worksets are targets.
                            AssignWorksets(document, link.LinkDocument, transform, copiedSources, report);
                            // A rejected commit undoes the workset changes. The failure records
                            // are marked as not committed, and the workset counts are cleared with
                            // a label.
                            if (transaction.Commit() != TransactionStatus.Committed)
                            {
                                failureHandler.EndBatch(false);
                                ResetWorksetState(report, StringTable.CachedString2046());
                            }
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                if (transaction.HasStarted() && !transaction.HasEnded())
                                {
                                    transaction.RollBack();
                                }
                            }
                            catch
                            {
                            }
                            // An exception rolls back the pass in the same way and adds the
                            // exception text to the label.
                            failureHandler.EndBatch(false);
                            ResetWorksetState(report, StringTable.CachedString2047() + ex.Message);
                        }
                    }
                    // Reset so that any later transaction using this handler reports a loop-limit
                    // hit as LoopLimitHit again.
                    failureHandler.InFinalPass = false;
                }
                if (report.IsValid)
                {
                    // Assimilate merges all committed batch transactions and the workset pass into
                    // one undo step.
                    group.Assimilate();
                }
                else
                {
                    // RollBack undoes every committed transaction in the group, so an invalid run
                    // leaves the model unchanged.
                    group.RollBack();
                }
            }

            // After a rollback the id list, RetryCount and workset counts are cleared. The label
            // prefers the blocked-failure description when blocking failures occurred, and
            // otherwise uses the general error summary.
            if (!report.IsValid)
            {
                report.ElementIds.Clear();
                report.RetryCount = 0;
                ResetWorksetState(report, null);
                report.Labels.Add(failureHandler.HasBlocked ? failureHandler.DescribeBlocked() : StringTable.CachedString2048() + failureHandler.DescribeErrors());
            }
            else if (report.ErrorCount > 0)
            {
                // Partial success: the label gives the failed batches out of all batches and the
                // number of sources in them, followed by the blocked summary when there is one.
                report.Labels.Add(report.ErrorCount + StringTable.StringAt661() + grouping.Groups.Count + StringTable.CachedString2049() + report.WarningCount + StringTable.CachedString2050());
                string blocked = failureHandler.DescribeBlockedSummary();
                if (!string.IsNullOrEmpty(blocked))
                {
                    report.Labels.Add(blocked);
                }
            }
            // All failure records go to Failures and the blocked ones to PendingFailures. They
            // then drive the saved family names and LoadedCount.
            report.Failures.AddRange(failureHandler.Records);
            report.PendingFailures.AddRange(failureHandler.Blocked);
            // Saves family names from error records for LoadFailureNames to read back.
            SaveFailureFamilyNames(report);
            // LoadedCount sums the elements of resolved failures in committed batches, leaving out
            // records whose resolution text starts with the prefix that AutoResolvedElementCount
            // counts.
            report.LoadedCount = failureHandler.Records
                .Where(record => record.BatchCommitted && !string.IsNullOrEmpty(record.ResolutionApplied) && !record.ResolutionApplied.StartsWith(StringTable.GetCachedString4492()))
                .Sum(record => record.ElementCount);
            // LoopLimitHit is set only for batch transactions, because the workset pass sets
            // FinalLoopLimitHit instead.
            if (failureHandler.LoopLimitHit)
            {
                report.Labels.Add(StringTable.CachedString2051());
            }

            // Every step from here on needs live copies, so an invalid run skips all of them.
            if (report.IsValid && report.ElementIds.Count > 0)
            {
                try
                {
                    // Failure resolution during commit can delete copies, so ids that no longer
                    // resolve are removed. FirstRow records how many vanished, and RetryCount
                    // follows the new list size.
                    int missing = report.ElementIds.Count(id => !ElementExists(document, id));
                    if (missing > 0)
                    {
                        report.FirstRow = missing;
                        List<ElementId> remaining = report.ElementIds.Where(id => ElementExists(document, id)).ToList();
                        report.ElementIds.Clear();
                        report.ElementIds.AddRange(remaining);
                        report.RetryCount = remaining.Count;
                    }
                }
                catch
                {
                }
                // Geometry of the copies is cached before the type swap, pairing and parameter
                // steps, and MoveOverlappingElements uses it further down.
                ClearanceResolver resolver = new ClearanceResolver();
                try
                {
                    resolver.CacheGeometry(document, report.ElementIds);
                }
                catch
                {
                }
                // The mapping is built once and shared by type swap, parameter copy and connector
                // alignment.
                report.RecordStep(StringTable.CachedString2052());
                ElementPairBuffer pairs = null;
                // The mapping is built only when at least one of the three steps that need it is
                // enabled. Otherwise pairs stays null and those steps, plus the later retry, are
                // skipped.
                if (copyParameters | alignConnectors | swapTypes)
                {
                    try
                    {
                        // Sources are the committed source ids and targets are the copies still
                        // present.
                        pairs = ElementCopier.BuildMapping(link.LinkDocument, copiedSources, document, report.ElementIds, transform);
                        // pairs.Level is stored as the count matched by position, so the count
                        // matched by key is the remainder. Example: 120 pairs with Level 15 give
                        // PairsByKey 105 and PairsByPosition 15.
                        report.PairsByKey = pairs.ElementPairs.Count - pairs.Level;
                        report.PairsByPosition = pairs.Level;
                        report.UnpairedSources = pairs.StartIndex;
                    }
                    catch (Exception ex)
                    {
                        report.Labels.Add(StringTable.CachedString2053() + ex.Message);
                    }
                }
                report.RecordStep(StringTable.CachedString2054());
                // The type swap runs only with a non-empty mapping. Its result object is kept in
                // Mapping even when it reports an error.
                if (swapTypes && pairs != null && pairs.ElementPairs.Count > 0)
                {
                    try
                    {
                        // Types in the host are swapped for the mapped copies, matched through the
                        // pairs built above.
                        report.Mapping = new TypeSwapper().SwapElementTypes(document, link.LinkDocument, pairs, report.ElementIds);
                        if (!string.IsNullOrEmpty(report.Mapping.ErrorMessage()))
                        {
                            report.Labels.Add(StringTable.CachedString2055() + report.Mapping.ErrorMessage());
                        }
                    }
                    catch (Exception ex)
                    {
                        report.Labels.Add(StringTable.CachedString2056() + ex.Message);
                    }
                }
                List<PlacementLink> remainingConnections = null;
                try
                {
                    // Geometry keys are built for committed sources and for isolated sources with
                    // the same transform as the link connections, so they can be compared with
                    // each connection's Code and Note.
                    HashSet<string> copiedKeys = new HashSet<string>(StringComparer.Ordinal);
                    foreach (ElementId id in copiedSources)
                    {
                        try
                        {
                            Element element = link.LinkDocument.GetElement(id);
                            if (element == null)
                            {
                                continue;
                            }
                            string key = GeometryKey(element, transform);
                            if (key != null)
                            {
                                copiedKeys.Add(key);
                            }
                        }
                        catch
                        {
                        }
                    }
                    // Isolated keys are used only to exclude connections. An isolated source that
                    // also committed is still excluded here.
                    HashSet<string> isolatedKeys = new HashSet<string>(StringComparer.Ordinal);
                    foreach (ElementId id in isolated)
                    {
                        try
                        {
                            Element element = link.LinkDocument.GetElement(id);
                            if (element == null)
                            {
                                continue;
                            }
                            string key = GeometryKey(element, transform);
                            if (key != null)
                            {
                                isolatedKeys.Add(key);
                            }
                        }
                        catch
                        {
                        }
                    }
                    // A link connection is retried only when both its ends, Code and Note, are
                    // among the committed keys and neither is isolated. Example: a joint between a
                    // copied duct and an isolated fitting is left out.
                    List<PlacementLink> pending = connections
                        .Where(connection => copiedKeys.Contains(connection.Code) && copiedKeys.Contains(connection.Note) && !isolatedKeys.Contains(connection.Code) && !isolatedKeys.Contains(connection.Note))
                        .ToList();
                    // Level now holds the pending subset instead of the full connection count set
                    // before copying.
                    report.Level = pending.Count;
                    remainingConnections = pending;
                    // No mapping is passed to this first pairing. The later retry passes
                    // pairs.ElementPairs for the same pending connections.
                    ConnectorPairFinder.PairingStatistics stats = new ConnectorPairFinder().RunPairing(document, report.ElementIds, pending, null);
                    // The pairing statistics are stored field by field under the report's own
                    // field names. The display code reads them by those names, so a change here
                    // must be matched there.
                    report.Offset = stats.ConnectedCount;
                    report.Stride = stats.AlreadyConnectedCount;
                    report.Padding = stats.NoPeerCount;
                    report.Margin = stats.UnresolvedCount;
                    report.Gap = stats.FailedCount;
                    report.Checkpoint = stats.UnsupportedCount;
                    report.Found = stats.OutOfScopeCount;
                    report.Skipped = stats.ErrorCount;
                    report.NotFound = stats.NotFoundCount;
                    report.OutOfRange = stats.AmbiguousCount;
                    report.Ambiguous = stats.BlockedCount;
                    report.FirstPassBridged = stats.OutOfRangeCount;
                    // Elements changed by the pairing are collected into UniqueIds, which the
                    // retry below also adds to.
                    foreach (ElementId id in stats.ModifiedElementIds)
                    {
                        report.UniqueIds.Add(id);
                    }
                    // Failure records from the pairing join the copy failures in the same list.
                    report.Failures.AddRange(stats.FailureRecords);
                    if (!string.IsNullOrEmpty(stats.ErrorMessage))
                    {
                        report.Labels.Add(StringTable.CachedString2057() + stats.ErrorMessage);
                    }
                }
                catch (Exception ex)
                {
                    report.Labels.Add(StringTable.CachedString2058() + ex.Message);
                }
                // The level check runs over the copies still present. Per-level counts fill
                // ColumnAliases.
                if (checkParameters)
                {
                    try
                    {
                        var parameterStats = new ElementStats().HostToModelLevels(document, report.ElementIds);
                        report.Updated = parameterStats.ScannedCount;
                        report.Created = parameterStats.HostedCount;
                        foreach (KeyValuePair<string, int> pair in parameterStats.LevelCounts)
                        {
                            report.ColumnAliases[pair.Key] = pair.Value;
                        }
                        // Unhandled elements are summarised by category, largest count first, in
                        // one label.
                        if (parameterStats.UnhandledCount > 0)
                        {
                            report.Labels.Add(parameterStats.UnhandledCount.ToString(StringTable.CachedString955()) + StringTable.CachedString2059() + StringTable.CachedString2060()
                                + string.Join(StringTable.CachedString1875(), parameterStats.UnhandledCategoryCounts
                                    .OrderByDescending(pair => pair.Value)
                                    .Select(pair => pair.Key + StringTable.GetStringAt1420() + pair.Value.ToString(StringTable.CachedString955()))));
                        }
                        if (!string.IsNullOrEmpty(parameterStats.ErrorMessage))
                        {
                            report.Labels.Add(StringTable.CachedString2061() + parameterStats.ErrorMessage);
                        }
                    }
                    catch (Exception ex)
                    {
                        report.Labels.Add(StringTable.CachedString2062() + ex.Message);
                    }
                }
                // The parameter copy needs the mapping, so it is skipped when building the mapping
                // failed even though copyParameters is set.
                if (copyParameters && pairs != null)
                {
                    try
                    {
                        // The job result is kept in Job even when it reports an error message.
                        report.Job = new ElementCopier().CopyElements(document, link.LinkDocument, pairs);
                        if (!string.IsNullOrEmpty(report.Job.ErrorMessage))
                        {
                            report.Labels.Add(StringTable.CachedString2063() + report.Job.ErrorMessage);
                        }
                    }
                    catch (Exception ex)
                    {
                        report.Labels.Add(StringTable.CachedString2064() + ex.Message);
                    }
                }
                try
                {
                    // Uses the geometry cached before the intermediate steps. Its totals go into
                    // Inserted, Deleted, Merged and Renamed, and the per-category counts into
                    // TypeCodes.
                    ClearanceResolver.ResolveResult moved = resolver.MoveOverlappingElements(document);
                    report.Inserted = moved.Total;
                    report.Deleted = moved.Skipped;
                    report.Merged = moved.Moved;
                    report.Renamed = moved.Unmovable;
                    foreach (KeyValuePair<string, int> pair in moved.CategoryCounts)
                    {
                        report.TypeCodes[pair.Key] = pair.Value;
                    }
                    if (!string.IsNullOrEmpty(moved.Message))
                    {
                        report.Labels.Add(StringTable.CachedString2065() + moved.Message);
                    }
                }
                catch (Exception ex)
                {
                    report.Labels.Add(StringTable.CachedString2066() + ex.Message);
                }
                // Errors from the clearance analysis or deletion are ignored without a label, so
                // the copies are kept as they are.
                try
                {
                    // Compares the copies against the source bounds computed before copying.
                    // Clashing ids always go into PendingIds, but are deleted only when
                    // cleanupClashes is set.
                    ClearanceResolver.ClashReport clashes = ClearanceResolver.AnalyzeClearance(document, report.ElementIds, sourceBounds);
                    report.Mismatched = clashes.Clashing;
                    report.Ratio = clashes.MaxClearance;
                    report.Elapsed = clashes.Threshold;
                    report.PendingIds.AddRange(clashes.ElementIds);
                    foreach (KeyValuePair<string, int> pair in clashes.CategoryCounts)
                    {
                        report.Keywords[pair.Key] = pair.Value;
                    }
                    if (cleanupClashes && clashes.ElementIds.Count > 0)
                    {
                        string error;
                        // Flags receives the count DeleteElements reports as deleted.
                        report.Flags = ClearanceResolver.DeleteElements(document, clashes.ElementIds, out error);
                        if (!string.IsNullOrEmpty(error))
                        {
                            report.Labels.Add(StringTable.GetCachedString2067() + error);
                        }
                        if (report.Flags > 0)
                        {
                            List<ElementId> survivors = report.ElementIds.Where(id => ElementExists(document, id)).ToList();
                            // Version counts copies that vanished beyond the clashing ids
                            // themselves, for instance dependents removed with them. Example: 100
                            // copies, 90 survivors and 6 clashing ids give 4. Math.Max keeps the
                            // value from going negative.
                            report.Version = Math.Max(0, report.ElementIds.Count - survivors.Count - clashes.ElementIds.Count);
                            report.ElementIds.Clear();
                            report.ElementIds.AddRange(survivors);
                            report.RetryCount = survivors.Count;
                        }
                    }
                }
                catch
                {
                }
                try
                {
                    // Alignment needs the mapping, as the parameter copy does.
                    if (alignConnectors && pairs != null)
                    {
                        try
                        {
                            // PositiveInfinity passes no limit on displacement to the alignment.
                            ConnectorAligner.AlignmentStats aligned = new ConnectorAligner().AlignElements(document, link.LinkDocument, pairs, transform, report.ElementIds, preserveConnections, double.PositiveInfinity);
                            report.Phase = aligned.Processed;
                            report.Step = aligned.Candidates;
                            report.Batch = aligned.ParameterChanges;
                            report.Chunk = aligned.Coincident;
                            report.Scale = aligned.MaxDisplacement;
                            report.Slot = aligned.Moved;
                            report.Bucket = aligned.TotalLength;
                            report.Tier = aligned.Unresolved;
                            report.Cursor = aligned.Disconnected;
                            report.Lane = aligned.Reconnected;
                            report.Group = aligned.Connected;
                            report.Cluster = aligned.Rerouted;
                            report.Pool = aligned.Kept;
                            // Alignment messages go to Notes rather than Labels, and the
                            // per-category counts go to Counters.
                            report.Notes.AddRange(aligned.Messages);
                            foreach (KeyValuePair<string, int> pair in aligned.CategoryCounts)
                            {
                                report.Counters[pair.Key] = pair.Value;
                            }
                            if (!string.IsNullOrEmpty(aligned.ErrorMessage))
                            {
                                report.Labels.Add(StringTable.GetCachedString2068() + aligned.ErrorMessage);
                            }
                        }
                        catch (Exception ex)
                        {
                            report.Labels.Add(StringTable.GetCachedString2069() + ex.Message);
                        }
                    }
                    // Comparing connections is switched on whenever alignment runs, even if
                    // compareConnections is false.
                    bool compare = compareConnections | alignConnectors;
                    // Routing elements created by alignment are added to ElementIds before the
                    // comparison, so the comparison sees them.
                    AddNewRoutingElements(document, existingIds, report);
                    // The comparison matches the copies against all requested sourceIds, not only
                    // the committed ones.
                    report.Options = ElementComparer.CompareDocuments(document, report.ElementIds, link.LinkDocument, sourceIds, transform, copyParameters, compare, siteTransform);
                    // A second alignment pass runs only for pairs that the comparison still finds
                    // displaced, as selected by BuildMovedPairs.
                    if (alignConnectors)
                    {
                        ElementPairBuffer movedPairs = BuildMovedPairs(report.Options);
                        if (movedPairs.ElementPairs.Count > 0)
                        {
                            try
                            {
                                // Same arguments as the first pass, but with only the displaced
                                // pairs.
                                ConnectorAligner.AlignmentStats realigned = new ConnectorAligner().AlignElements(document, link.LinkDocument, movedPairs, transform, report.ElementIds, preserveConnections, double.PositiveInfinity);
                                report.Queue = realigned.ParameterChanges;
                                // Second-pass counts are added to the first-pass counts. Scale
                                // keeps the larger displacement, and Queue holds the second-pass
                                // parameter changes alone.
                                report.Step = report.Step + realigned.Candidates;
                                report.Batch = report.Batch + realigned.ParameterChanges;
                                report.Slot = report.Slot + realigned.Moved;
                                report.Bucket = report.Bucket + realigned.TotalLength;
                                report.Tier = report.Tier + realigned.Unresolved;
                                report.Cursor = report.Cursor + realigned.Disconnected;
                                report.Lane = report.Lane + realigned.Reconnected;
                                report.Group = report.Group + realigned.Connected;
                                report.Cluster = report.Cluster + realigned.Rerouted;
                                report.Pool = report.Pool + realigned.Kept;
                                report.Scale = Math.Max(report.Scale, realigned.MaxDisplacement);
                                // Only a pass that changed parameters can change what the
                                // comparison finds, so the comparison is redone only in that case.
                                if (realigned.ParameterChanges > 0)
                                {
                                    AddNewRoutingElements(document, existingIds, report);
                                    report.Options = ElementComparer.CompareDocuments(document, report.ElementIds, link.LinkDocument, sourceIds, transform, copyParameters, compare, siteTransform);
                                }
                            }
                            catch (Exception ex)
                            {
                                report.Labels.Add(StringTable.GetCachedString2070() + ex.Message);
                            }
                        }
                    }
                    report.RecordStep(StringTable.GetCachedString2071());
                    // The retry uses the mapping for the same pending connections after alignment
                    // may have moved elements. It needs both pending connections and a non-empty
                    // mapping.
                    if (remainingConnections != null && remainingConnections.Count > 0 && pairs != null && pairs.ElementPairs.Count > 0)
                    {
                        try
                        {
                            // The moved and large-move counts before the retry, compared after it
                            // to see whether the retry raised them.
                            int movedBefore = report.Options.MovedCount + report.Options.LargeMoveCount;
                            ConnectorPairFinder.PairingStatistics retry = new ConnectorPairFinder().RunPairing(document, report.ElementIds, remainingConnections, pairs.ElementPairs);
                            report.Attempts = retry.ConnectedCount;
                            report.BatchSize = retry.UnresolvedCount;
                            report.RetryNotFound = retry.NotFoundCount;
                            report.Weight = retry.AmbiguousCount;
                            report.Rank = retry.BlockedCount;
                            report.Score = retry.UnsupportedCount;
                            report.Sequence = retry.OutOfScopeCount;
                            report.RetryErrors = retry.ErrorCount;
                            report.Generation = retry.ExtendedCount;
                            foreach (ElementId id in retry.ModifiedElementIds)
                            {
                                report.UniqueIds.Add(id);
                            }
                            // IsEnabled marks that the retry ran. NameIndex and Messages are
                            // replaced, not merged, so they describe only this retry.
                            report.IsEnabled = true;
                            report.NameIndex.Clear();
                            foreach (KeyValuePair<string, int> pair in retry.FailureCounts)
                            {
                                report.NameIndex[pair.Key] = pair.Value;
                            }
                            report.Messages.Clear();
                            report.Messages.AddRange(retry.ReasonList);
                            // Only these two outcomes trigger a re-comparison. SettledJoints and
                            // BridgedJoints are set only in that case.
                            if (retry.AlreadyConnectedCount > 0 || retry.OutOfRangeCount > 0)
                            {
                                // Routing elements created by the retry are added before comparing
                                // again.
                                AddNewRoutingElements(document, existingIds, report);
                                report.Options = ElementComparer.CompareDocuments(document, report.ElementIds, link.LinkDocument, sourceIds, transform, copyParameters, compare, siteTransform);
                                int movedAfter = report.Options.MovedCount + report.Options.LargeMoveCount;
                                report.SettledJoints = retry.AlreadyConnectedCount;
                                report.BridgedJoints = retry.OutOfRangeCount;
                                // A label is added only when the retry raised the combined moved
                                // count. Example: 3 settled plus 2 bridged joints with moved 4
                                // before and 6 after give a label reporting 5, 4 and 6.
                                if (movedAfter > movedBefore)
                                {
                                    report.Labels.Add(StringTable.GetCachedString2072()
                                        + (retry.AlreadyConnectedCount + retry.OutOfRangeCount).ToString(StringTable.CachedString955())
                                        + StringTable.StringAt698() + StringTable.GetCachedString2073()
                                        + movedBefore.ToString(StringTable.CachedString955())
                                        + StringTable.StringAt698() + StringTable.GetCachedString2074()
                                        + movedAfter.ToString(StringTable.CachedString955())
                                        + StringTable.GetCachedString2075() + StringTable.GetCachedString2076());
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            report.Labels.Add(StringTable.GetCachedString2077() + ex.Message);
                        }
                    }
                    // Renaming runs after every step that can create or join systems.
                    report.RecordStep(StringTable.GetCachedString2078());
                    try
                    {
                        int renamed, conflicts;
                        // The pre-copy system set captured at the start is passed here, unlike
                        // CopyFromLink, which passes an empty set.
                        List<SystemRenameRow> rows = new SystemRenamer().RenameSystems(document, existingSystems, report.ElementIds, systemNames, out renamed, out conflicts);
                        report.RecordStep(StringTable.GetCachedString2079());
                        report.Column = renamed;
                        report.Width = conflicts;
                        report.SystemRenames.AddRange(rows);
                    }
                    catch (Exception ex)
                    {
                        report.Labels.Add(StringTable.GetCachedString2080() + ex.Message);
                    }
                    // Elements the comparison queued in PendingIds are deleted only when
                    // cleanupClashes is set.
                    if (cleanupClashes && report.Options.PendingIds.Count > 0)
                    {
                        DeleteRemovedElements(document, report);
                    }
                    // Stores the comparison's added ids for LoadSelectionIds, then appends the
                    // sources of failing copies to the saved missing list.
                    SaveAddedElementIds(report);
                    AddFailedToMissing(report, document, link, transform);
                }
                catch (Exception ex)
                {
                    report.Labels.Add(StringTable.GetCachedString2081() + ex.Message);
                }
                try
                {
                    // The routing comparison reads all requested sourceIds, not only the committed
                    // ones.
                    report.Settings = RoutingComparison.CompareDocuments(document, link.LinkDocument, sourceIds);
                }
                catch (Exception ex)
                {
                    report.Labels.Add(StringTable.GetCachedString2082() + ex.Message);
                }
                try
                {
                    // Dimensions are created only from comparison records. The site transform may
                    // be null here, and 5d, 8 and 40 are passed unchanged to CreateDimensions.
                    if (report.Options != null && report.Options.Records.Count > 0)
                    {
                        report.Families = DimensionCreator.CreateDimensions(report.Options.Records, siteTransform, 5d, 8, 40);
                    }
                }
                catch (Exception ex)
                {
                    report.Labels.Add(StringTable.GetCachedString2083() + ex.Message);
                }
                try
                {
                    // Connection analysis needs comparison records to know which copy matches
                    // which source.
                    if (report.Options != null && report.Options.Records.Count > 0)
                    {
                        List<KeyValuePair<ElementId, ElementId>> matched = new List<KeyValuePair<ElementId, ElementId>>();
                        List<ElementId> targets = new List<ElementId>();
                        foreach (ElementComparer.ElementRecord record in report.Options.Records)
                        {
                            // Records with a zero TypeKey have no matched host element and are
                            // skipped. Each other record becomes a pair of ElementKey and TypeKey,
                            // in the same order as the mapping pairs.
                            if (record.TypeKey == 0L)
                            {
                                continue;
                            }
                            try
                            {
                                ElementId target = ElementSelection.ToElementId(record.TypeKey);
                                matched.Add(new KeyValuePair<ElementId, ElementId>(ElementSelection.ToElementId(record.ElementKey), target));
                                targets.Add(target);
                            }
                            catch
                            {
                            }
                        }
                        // Link joints are read through the copy transform. Host joints among the
                        // matched targets are already in host coordinates, so identity is used for
                        // them.
                        report.Project = ConnectionAnalyzer.BuildReport(
                            ConnectionAnalyzer.FindConnectedPairs(link.LinkDocument, sourceIds, transform),
                            ConnectionAnalyzer.FindConnectedPairs(document, targets, Transform.Identity),
                            matched);
                    }
                }
                catch (Exception ex)
                {
                    report.Labels.Add(StringTable.GetCachedString2084() + ex.Message);
                }
                try
                {
                    // Height holds how many of the copies DisconnectedFinder reports. A failure
                    // leaves it unchanged.
                    report.Height = new DisconnectedFinder().FindDisconnected(document, report.ElementIds).Count;
                }
                catch
                {
                }
                // A link record holding the surviving copies is saved with the current local time
                // formatted as text and the link title. The save result sets IsDirty.
                report.IsDirty = LinkStorage.SaveLinkRecord(document, DateTime.Now.ToString(StringTable.CachedString899()), link.DocumentTitle ?? StringTable.DefaultText(), report.ElementIds);
            }
            return report;
        }

        /// <summary>
        /// Stores the comparison's AddedElementIds under the key LoadSelectionIds reads, which
        /// splits the text on commas. Nothing is written when there is no comparison, and a failing
        /// write is ignored.
        /// </summary>
        private static void SaveAddedElementIds(ReportState report)
        {
            try
            {
                if (report.Options == null)
                {
                    return;
                }
                UserSettings.SetValue(StringTable.GetCachedString2085(), string.Join(StringTable.CachedString785(), report.Options.AddedElementIds.Select(id => ElementSelection.ToIdText(id))));
            }
            catch
            {
            }
        }

        /// <summary>
        /// For each host element, finds the link element of the same category whose end points lie
        /// closest and within toleranceMeters. Returns pairs of link id and larger end error in
        /// millimetres, and counts host elements with no match in unmatched. Link elements are
        /// indexed by category id, each with two end points: a curve's ends, or a single point used
        /// twice.
        /// </summary>
        public static List<KeyValuePair<ElementId, double>> MatchToLinkElements(Document document, ICollection<ElementId> ids, Document linkDocument, Transform transform, double toleranceMeters, out int unmatched)
        {
            List<KeyValuePair<ElementId, double>> matches = new List<KeyValuePair<ElementId, double>>();
            unmatched = 0;
            // Missing inputs return an empty list with unmatched zero, even when ids is non-empty.
            if (document == null || linkDocument == null || ids == null || ids.Count == 0)
            {
                return matches;
            }
            // Host points are brought into link coordinates with the inverse transform, because
            // link elements are indexed without transformation.
            Transform inverse = (transform ?? Transform.Identity).Inverse;
            // Revit lengths are in feet, so the metre tolerance is divided by 0.3048. Example: 5 m
            // becomes about 16.4 ft.
            double tolerance = toleranceMeters / 0.3048;
            Dictionary<long, List<KeyValuePair<ElementId, XYZ[]>>> byCategory = new Dictionary<long, List<KeyValuePair<ElementId, XYZ[]>>>();
            // Only link elements passing the copyable rule are candidates.
            foreach (Element element in EnumerateModelElements(linkDocument))
            {
                try
                {
                    XYZ[] ends = GetEndPoints(element);
                    if (ends == null)
                    {
                        continue;
                    }
                    // Buckets are keyed by the numeric category id, so a host element only
                    // competes against link elements of the same category.
                    long category = ElementSelection.ToIdValue(element.Category.Id);
                    List<KeyValuePair<ElementId, XYZ[]>> list;
                    if (!byCategory.TryGetValue(category, out list))
                    {
                        list = new List<KeyValuePair<ElementId, XYZ[]>>();
                        byCategory[category] = list;
                    }
                    list.Add(new KeyValuePair<ElementId, XYZ[]>(element.Id, ends));
                }
                catch
                {
                }
            }
            foreach (ElementId id in ids)
            {
                try
                {
                    Element element = document.GetElement(id);
                    // GetEndPoints tolerates a null element, and the check below counts it as
                    // unmatched.
                    XYZ[] ends = GetEndPoints(element);
                    if (element == null || ends == null)
                    {
                        unmatched++;
                        continue;
                    }
                    // A host element without a category looks up the invalid id's value.
                    long category = ElementSelection.ToIdValue(element.Category != null ? element.Category.Id : ElementId.InvalidElementId);
                    List<KeyValuePair<ElementId, XYZ[]>> candidates;
                    if (!byCategory.TryGetValue(category, out candidates))
                    {
                        unmatched++;
                        continue;
                    }
                    // Both end points are brought into link coordinates before comparing.
                    XYZ[] local = new XYZ[] { inverse.OfPoint(ends[0]), inverse.OfPoint(ends[1]) };
                    ElementId best = null;
                    // bestSum starts at MaxValue, so the first candidate within tolerance is
                    // always taken.
                    double bestSum = double.MaxValue;
                    double bestMax = 0d;
                    foreach (KeyValuePair<ElementId, XYZ[]> candidate in candidates)
                    {
                        double maxEnd;
                        double sum = PairDistance(local, candidate.Value, out maxEnd);
                        // A candidate is taken when its worse end lies under the tolerance and its
                        // summed distance is strictly smaller than the best so far, so on ties the
                        // earlier candidate wins. Example: sums 0.2 and 0.2 keep the first.
                        if (!(maxEnd >= tolerance) && !(sum >= bestSum))
                        {
                            bestSum = sum;
                            bestMax = maxEnd;
                            best = candidate.Key;
                        }
                    }
                    if (best == null)
                    {
                        unmatched++;
                        continue;
                    }
                    // bestMax is in feet, and 304.8 converts it to millimetres. Example: 0.01 ft
                    // becomes 3.048 mm. The same link id may appear for several host elements.
                    matches.Add(new KeyValuePair<ElementId, double>(best, bestMax * 304.8));
                }
                catch
                {
                    unmatched++;
                }
            }
            return matches;
        }

        /// <summary>
        /// Curve elements give their two ends, and others give their anchor point twice, so
        /// PairDistance can compare points and curves alike. Returns null when no point can be
        /// found.
        /// </summary>
        private static XYZ[] GetEndPoints(Element element)
        {
            try
            {
                LocationCurve location = element?.Location as LocationCurve;
                if (location != null && location.Curve != null)
                {
                    return new XYZ[] { location.Curve.GetEndPoint(0), location.Curve.GetEndPoint(1) };
                }
                XYZ point = GetAnchorPoint(element);
                // A point element yields two identical ends, so its summed distance is twice its
                // point distance.
                return point == null ? null : new XYZ[] { point, point };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries both pairings of end points and keeps the one with the smaller total, so a
        /// reversed curve still matches. maxEnd is the larger single-end distance in the chosen
        /// pairing.
        /// </summary>
        private static double PairDistance(XYZ[] first, XYZ[] second, out double maxEnd)
        {
            double startToStart = first[0].DistanceTo(second[0]);
            double endToEnd = first[1].DistanceTo(second[1]);
            double startToEnd = first[0].DistanceTo(second[1]);
            double endToStart = first[1].DistanceTo(second[0]);
            // Example: first (0,0,0)-(10,0,0) and second (10,0,0)-(0,0,0). The straight pairing
            // sums 20 and the crossed pairing sums 0, so 0 is returned with maxEnd 0.
            if (startToStart + endToEnd <= startToEnd + endToStart)
            {
                maxEnd = Math.Max(startToStart, endToEnd);
                return startToStart + endToEnd;
            }
            maxEnd = Math.Max(startToEnd, endToStart);
            return startToEnd + endToStart;
        }

        /// <summary>
        /// Order of preference: the location point, then the start of a location curve, then the
        /// centre of the model bounding box. Returns null when none is available.
        /// </summary>
        private static XYZ GetAnchorPoint(Element element)
        {
            try
            {
                LocationPoint point = element?.Location as LocationPoint;
                if (point != null)
                {
                    return point.Point;
                }
                LocationCurve curve = element?.Location as LocationCurve;
                if (curve != null && curve.Curve != null)
                {
                    return curve.Curve.GetEndPoint(0);
                }
                // A null view asks for the model-space bounding box.
                BoundingBoxXYZ box = element?.get_BoundingBox(null);
                if (box != null)
                {
                    return (box.Min + box.Max) * 0.5;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Creates host elements from link sources through ElementPlacer instead of copying them.
        /// The created ids are appended to report.ElementIds, a link record is saved, parameters
        /// are optionally copied, and the new elements are reconnected using the link's
        /// connections. Every error becomes a label on report.
        /// </summary>
        public void PlaceFromLink(Document document, LinkedModelInfo link, ICollection<ElementId> sourceIds, bool useLinkTransform, bool verifyPlacement, bool copyParameters, ReportState report)
        {
            if (document == null || link?.LinkDocument == null || sourceIds == null || sourceIds.Count == 0)
            {
                return;
            }
            // Without a report there is nowhere to write results, so nothing is placed.
            if (report == null)
            {
                return;
            }
            try
            {
                // The transform is chosen as in RunCopy: the link's transform only when requested,
                // otherwise identity.
                Transform transform = useLinkTransform ? (link.Transform ?? Transform.Identity) : Transform.Identity;
                // verifyPlacement is passed through. Elements that fail verification are counted
                // in VerificationFailedCount.
                ElementPlacer.PlacementResult placed = new ElementPlacer().PlaceElements(document, link.LinkDocument, sourceIds, transform, verifyPlacement);
                report.Tag = placed.CreatedCount;
                report.Code = placed.CreatedLineCount;
                report.Mode = placed.CreatedPointCount;
                report.Kind = placed.VerificationFailedCount;
                // Bits sums every reason an element was not placed, plus verification failures,
                // which Kind also holds. Example: 2 not created, 1 too short, 0 unmatched and 3
                // failed verification give 6.
                report.Bits = placed.NotCreatedCount + placed.TooShortCount + placed.UnmatchedTypeCount + placed.VerificationFailedCount;
                report.Warnings.AddRange(placed.Messages);
                foreach (KeyValuePair<string, int> pair in placed.CreatedCountsByCategory)
                {
                    report.RenameMap[pair.Key] = pair.Value;
                }
                if (!string.IsNullOrEmpty(placed.FatalError))
                {
                    report.Labels.Add(StringTable.GetCachedString2086() + placed.FatalError);
                }
                // With nothing created, record saving, parameter copying and reconnection are all
                // skipped.
                if (placed.CreatedElementIds.Count == 0)
                {
                    return;
                }
                // The ids are appended, so they join whatever the report already held from an
                // earlier copy.
                report.ElementIds.AddRange(placed.CreatedElementIds);
                try
                {
                    // The record name uses a different time format than RunCopy and adds a suffix.
                    // Only the created ids are recorded.
                    LinkStorage.SaveLinkRecord(document, DateTime.Now.ToString(StringTable.CachedString1111()) + StringTable.GetCachedString2087(), link.DocumentTitle ?? StringTable.DefaultText(), placed.CreatedElementIds);
                }
                catch (Exception ex)
                {
                    report.Labels.Add(StringTable.GetCachedString2088() + ex.Message);
                }
                // Parameters are copied over the placer's own source-to-created pairs. No mapping
                // is built.
                if (copyParameters && placed.SourceToCreatedPairs.Count > 0)
                {
                    try
                    {
                        ElementPairBuffer buffer = new ElementPairBuffer();
                        buffer.ElementPairs.AddRange(placed.SourceToCreatedPairs);
                        // The CopyElements result is discarded here, whereas RunCopy keeps it in
                        // Job.
                        new ElementCopier().CopyElements(document, link.LinkDocument, buffer);
                    }
                    catch (Exception ex)
                    {
                        report.Labels.Add(StringTable.GetCachedString2089() + ex.Message);
                    }
                }
                try
                {
                    // The link's connected neighbours of the placed sources are added, so joints
                    // between placed elements and their neighbours are also read from the link.
                    HashSet<ElementId> sources = new HashSet<ElementId>(placed.SourceToCreatedPairs.Select(pair => pair.Key));
                    foreach (ElementId id in GetConnectedNeighbors(link.LinkDocument, sources))
                    {
                        sources.Add(id);
                    }
                    // Connections are read in the same transform used for placement.
                    List<PlacementLink> connections = ConnectorPairFinder.FindConnections(link.LinkDocument, sources, transform);
                    // No link joints means there is nothing to reconnect.
                    if (connections.Count == 0)
                    {
                        return;
                    }
                    // Pairing works against every id in report.ElementIds, which may include
                    // copies made earlier in the same report. As in RunCopy's first pairing, no
                    // mapping is passed.
                    ConnectorPairFinder.PairingStatistics stats = new ConnectorPairFinder().RunPairing(document, report.ElementIds, connections, null);
                    // Marker keeps only one statistic from the pairing.
                    report.Marker = stats.AlreadyConnectedCount;
                }
                catch (Exception ex)
                {
                    report.Labels.Add(StringTable.GetCachedString2090() + ex.Message);
                }
            }
            catch (Exception ex)
            {
                report.Labels.Add(StringTable.GetCachedString2091() + ex.Message);
            }
        }

        /// <summary>
        /// Returns the owners of elements joined to each input through its connectors. Reference
        /// connectors, system owners and the element itself are skipped. The list can repeat an id
        /// when several connectors lead to the same neighbour, and the caller adds the results into
        /// a HashSet.
        /// </summary>
        private static List<ElementId> GetConnectedNeighbors(Document document, ICollection<ElementId> ids)
        {
            List<ElementId> neighbors = new List<ElementId>();
            foreach (ElementId id in ids)
            {
                try
                {
                    Element element = document.GetElement(id);
                    if (element == null)
                    {
                        continue;
                    }
                    ConnectorManager manager = null;
                    // Curves expose their ConnectorManager directly. Family instances expose
                    // theirs through MEPModel, which can be null for non-MEP families.
                    MEPCurve curve = element as MEPCurve;
                    if (curve != null)
                    {
                        manager = curve.ConnectorManager;
                    }
                    else
                    {
                        FamilyInstance instance = element as FamilyInstance;
                        if (instance != null)
                        {
                            manager = instance.MEPModel?.ConnectorManager;
                        }
                    }
                    if (manager == null)
                    {
                        continue;
                    }
                    foreach (Connector connector in manager.Connectors)
                    {
                        // Unconnected connectors have no useful AllRefs, so they are skipped.
                        if (connector == null || !connector.IsConnected)
                        {
                            continue;
                        }
                        foreach (Connector other in connector.AllRefs)
                        {
                            // The self check compares numeric id values, so the element's own
                            // connector references are ignored.
                            if (other?.Owner != null && other.ConnectorType != ConnectorType.Reference && !(other.Owner is MEPSystem) && ElementSelection.ToIdValue(other.Owner.Id) != ElementSelection.ToIdValue(element.Id))
                            {
                                neighbors.Add(other.Owner.Id);
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            return neighbors;
        }

        /// <summary>
        /// Removes link sources that already have a host element of the same category and
        /// family-type key within 0.3 m of their transformed midpoint, and counts them in skipped.
        /// Host midpoints are bucketed into cubic cells with that same edge. Because the cell edge
        /// equals the match radius, searching a source's own cell and the 26 around it reaches
        /// every host point within the radius.
        /// </summary>
        public static List<ElementId> FilterAlreadyPresent(Document document, Document linkDocument, ICollection<ElementId> sourceIds, ICollection<ElementId> existingIds, Transform transform, out int skipped)
        {
            skipped = 0;
            List<ElementId> remaining = new List<ElementId>();
            // A null source list gives an empty list with skipped zero.
            if (sourceIds == null)
            {
                return remaining;
            }
            // With nothing to compare against, every source remains.
            if (document == null || linkDocument == null || existingIds == null || existingIds.Count == 0)
            {
                return sourceIds.ToList();
            }
            if (transform == null)
            {
                transform = Transform.Identity;
            }
            try
            {
                // 0.9842519685 ft is 0.3 m at 0.3048 m per foot. The same value serves as cell
                // edge and match radius.
                double cellSize = 0.9842519685039369;
                // Cell indices use Floor, so negative coordinates fall into the cell below.
                // Example: x = -0.1 ft gives index -1. Long indices are joined with a separator
                // into a string key.
                string CellKey(XYZ point, long dx, long dy, long dz)
                {
                    return ((long)Math.Floor(point.X / cellSize) + dx).ToString() + StringTable.CachedString990()
                        + ((long)Math.Floor(point.Y / cellSize) + dy).ToString() + StringTable.CachedString990()
                        + ((long)Math.Floor(point.Z / cellSize) + dz).ToString();
                }
                // Each entry holds the host midpoint, the numeric category id and the family-type
                // key.
                Dictionary<string, List<Tuple<XYZ, long, string>>> cells = new Dictionary<string, List<Tuple<XYZ, long, string>>>(StringComparer.Ordinal);
                foreach (ElementId id in existingIds)
                {
                    try
                    {
                        Element element = document.GetElement(id);
                        if (element == null)
                        {
                            continue;
                        }
                        XYZ point = GetMidPoint(element);
                        if (point == null)
                        {
                            continue;
                        }
                        // A category that cannot be read falls back to 0, which then only matches
                        // other elements whose category read also failed.
                        long category = 0L;
                        try
                        {
                            category = ElementSelection.ToIdValue(element.Category != null ? element.Category.Id : ElementId.InvalidElementId);
                        }
                        catch
                        {
                        }
                        string key = CellKey(point, 0, 0, 0);
                        List<Tuple<XYZ, long, string>> list;
                        if (!cells.TryGetValue(key, out list))
                        {
                            cells[key] = list = new List<Tuple<XYZ, long, string>>();
                        }
                        // Many host elements may share a cell. Each one is tested separately
                        // below.
                        list.Add(Tuple.Create(point, category, GetFamilyTypeKey(element)));
                    }
                    catch
                    {
                    }
                }
                foreach (ElementId id in sourceIds)
                {
                    bool found = false;
                    try
                    {
                        Element element = linkDocument.GetElement(id);
                        if (element == null)
                        {
                            remaining.Add(id);
                            continue;
                        }
                        // Sources without a midpoint cannot be tested and are kept.
                        XYZ local = GetMidPoint(element);
                        if (local == null)
                        {
                            remaining.Add(id);
                            continue;
                        }
                        // Host midpoints are stored untransformed while link midpoints are
                        // transformed, so both sides end up in host coordinates.
                        XYZ point = transform.OfPoint(local);
                        long category = 0L;
                        try
                        {
                            category = ElementSelection.ToIdValue(element.Category != null ? element.Category.Id : ElementId.InvalidElementId);
                        }
                        catch
                        {
                        }
                        string typeKey = GetFamilyTypeKey(element);
                        // The loops stop as soon as a match is found. Example: a match in the
                        // first neighbour cell ends the search after one cell.
                        for (int dx = -1; dx <= 1 && !found; dx++)
                        {
                            for (int dy = -1; dy <= 1 && !found; dy++)
                            {
                                for (int dz = -1; dz <= 1 && !found; dz++)
                                {
                                    List<Tuple<XYZ, long, string>> list;
                                    if (!cells.TryGetValue(CellKey(point, dx, dy, dz), out list))
                                    {
                                        continue;
                                    }
                                    foreach (Tuple<XYZ, long, string> entry in list)
                                    {
                                        // A match needs the same category value, the same
                                        // family-type key ignoring case, and a distance that does
                                        // not exceed the radius. A distance exactly equal to 0.3 m
                                        // is accepted.
                                        if (entry.Item2 == category && string.Equals(entry.Item3, typeKey, StringComparison.OrdinalIgnoreCase) && !(entry.Item1.DistanceTo(point) > 0.9842519685039369))
                                        {
                                            found = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                    // A source whose test threw keeps found false and is kept, so errors never
                    // remove a source.
                    if (found)
                    {
                        skipped++;
                    }
                    else
                    {
                        remaining.Add(id);
                    }
                }
            }
            catch
            {
                return sourceIds.ToList();
            }
            return remaining;
        }

        /// <summary>
        /// Builds family name, a separator and type name from the element's type. When the family
        /// name is empty, the type name is used alone. A missing type, or any failure, gives the
        /// default text.
        /// </summary>
        private static string GetFamilyTypeKey(Element element)
        {
            try
            {
                ElementType type = element.Document.GetElement(element.GetTypeId()) as ElementType;
                if (type == null)
                {
                    return StringTable.DefaultText();
                }
                string familyName = StringTable.DefaultText();
                try
                {
                    familyName = type.FamilyName ?? StringTable.DefaultText();
                }
                catch
                {
                }
                // An unreadable family name keeps the default text. Whether the separator form is
                // then used depends only on whether that text is empty.
                if (!string.IsNullOrEmpty(familyName))
                {
                    return familyName + StringTable.CachedString983() + type.Name;
                }
                return type.Name ?? StringTable.DefaultText();
            }
            catch
            {
                return StringTable.DefaultText();
            }
        }

        /// <summary>
        /// Finds elements that repeat an earlier element's category, type and midpoint rounded to
        /// the millimetre. The later ones are returned, and the first of each group is kept off the
        /// list. When a dictionary is given, the returned elements are also counted by category
        /// name.
        /// </summary>
        public static List<ElementId> DeduplicateElements(Document document, ICollection<ElementId> ids, Dictionary<string, int> duplicatesByCategory)
        {
            List<ElementId> duplicates = new List<ElementId>();
            if (document == null || ids == null || ids.Count == 0)
            {
                return duplicates;
            }
            // Keys are compared ordinally, because they are built only from numbers and a fixed
            // separator.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (ElementId id in ids)
            {
                try
                {
                    Element element = document.GetElement(id);
                    if (element == null)
                    {
                        continue;
                    }
                    // Elements without a midpoint are neither kept nor reported.
                    XYZ point = GetMidPoint(element);
                    if (point == null)
                    {
                        continue;
                    }
                    long category = 0L;
                    try
                    {
                        category = ElementSelection.ToIdValue(element.Category != null ? element.Category.Id : ElementId.InvalidElementId);
                    }
                    catch
                    {
                    }
                    long typeId = 0L;
                    try
                    {
                        typeId = ElementSelection.ToIdValue(element.GetTypeId());
                    }
                    catch
                    {
                    }
                    // 0.0032808399 ft is 1 mm, so each coordinate becomes whole millimetres.
                    // Math.Round uses banker's rounding at exact halves. Example: x = 1.0001 ft
                    // and 1.0002 ft both give 305, so two identical elements there share a key.
                    string key = category.ToString() + StringTable.CachedString771() + typeId.ToString() + StringTable.CachedString771()
                        + ((long)Math.Round(point.X / 0.0032808398950131233)).ToString() + StringTable.CachedString990()
                        + ((long)Math.Round(point.Y / 0.0032808398950131233)).ToString() + StringTable.CachedString990()
                        + ((long)Math.Round(point.Z / 0.0032808398950131233)).ToString();
                    // HashSet.Add returns false for a key already seen, which marks the current
                    // element as a duplicate. The first occurrence is never returned.
                    if (seen.Add(key))
                    {
                        continue;
                    }
                    duplicates.Add(id);
                    // An unreadable category name is counted under a fixed fallback name.
                    if (duplicatesByCategory != null)
                    {
                        string name = StringTable.DefaultText();
                        try
                        {
                            name = element.Category != null ? element.Category.Name : StringTable.CachedString992();
                        }
                        catch
                        {
                            name = StringTable.CachedString992();
                        }
                        int count;
                        duplicatesByCategory[name] = duplicatesByCategory.TryGetValue(name, out count) ? count + 1 : 1;
                    }
                }
                catch
                {
                }
            }
            return duplicates;
        }

        /// <summary>
        /// Returns the average of a curve's two ends, or the location point. Other location kinds,
        /// or failures, give null.
        /// </summary>
        private static XYZ GetMidPoint(Element element)
        {
            try
            {
                LocationCurve curve = element.Location as LocationCurve;
                if (curve != null && curve.Curve != null)
                {
                    // This is the chord midpoint, not the point at half the arc length, so an arc
                    // gives a point off the curve.
                    return (curve.Curve.GetEndPoint(0) + curve.Curve.GetEndPoint(1)) * 0.5;
                }
                LocationPoint point = element.Location as LocationPoint;
                if (point != null)
                {
                    return point.Point;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Reads back the ids stored by SaveAddedElementIds. Entries that do not parse are skipped.
        /// A failure part way through returns the ids read so far.
        /// </summary>
        public static List<ElementId> LoadSelectionIds()
        {
            List<ElementId> ids = new List<ElementId>();
            try
            {
                string stored = UserSettings.GetValue(StringTable.GetCachedString2085(), StringTable.DefaultText());
                if (string.IsNullOrEmpty(stored))
                {
                    return ids;
                }
                // Each part is trimmed, so spaces after the commas are accepted.
                foreach (string part in stored.Split(',', StringSplitOptions.None))
                {
                    ElementId id;
                    if (ElementSelection.TryParseElementId(part.Trim(), out id))
                    {
                        ids.Add(id);
                    }
                }
            }
            catch
            {
            }
            return ids;
        }

        /// <summary>
        /// Reads ids from the latest report file, keeps those still present in the host, maps them
        /// back to link sources within 5 m, and appends the new sources to the saved missing list.
        /// Returns how many were added. reportPath is set by the reader.
        /// </summary>
        public static int AddMissingFromReport(Document document, LinkedModelInfo link, bool useLinkTransform, out string reportPath, out int totalMissing)
        {
            reportPath = null;
            // totalMissing is read from the saved list first, so it is meaningful even on every
            // early return.
            totalMissing = LoadMissingIds().Count;
            if (document == null || link?.LinkDocument == null)
            {
                return 0;
            }
            try
            {
                // An empty report list, or no report file, ends here with nothing added.
                List<long> reportIds = ReportWriter.ReadLatestReportIds(out reportPath);
                if (reportIds.Count == 0)
                {
                    return 0;
                }
                // Report ids that no longer resolve in the host are dropped before matching.
                List<ElementId> present = new List<ElementId>();
                foreach (long value in reportIds)
                {
                    try
                    {
                        ElementId id = ElementSelection.ToElementId(value);
                        if (document.GetElement(id) != null)
                        {
                            present.Add(id);
                        }
                    }
                    catch
                    {
                    }
                }
                if (present.Count == 0)
                {
                    return 0;
                }
                // The transform is chosen as in RunCopy, so matching sees the same placement the
                // copy used.
                Transform transform = useLinkTransform ? (link.Transform ?? Transform.Identity) : Transform.Identity;
                int unmatched;
                // Several host elements can match one link element, so Distinct keeps each source
                // once.
                List<ElementId> sources = MatchToLinkElements(document, present, link.LinkDocument, transform, 5d, out unmatched)
                    .Select(pair => pair.Key)
                    .Distinct()
                    .ToList();
                if (sources.Count == 0)
                {
                    return 0;
                }
                int added;
                // totalMissing becomes the merged list size after appending.
                totalMissing = AppendMissingIds(sources, out added);
                return added;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Reads the saved missing list. Unparsable entries are skipped, and a failure returns what
        /// was read so far.
        /// </summary>
        public static List<ElementId> LoadMissingIds()
        {
            List<ElementId> ids = new List<ElementId>();
            try
            {
                string stored = UserSettings.GetValue(StringTable.GetCachedString2092(), StringTable.DefaultText());
                if (string.IsNullOrEmpty(stored))
                {
                    return ids;
                }
                foreach (string part in stored.Split(',', StringSplitOptions.None))
                {
                    ElementId id;
                    if (ElementSelection.TryParseElementId(part.Trim(), out id))
                    {
                        ids.Add(id);
                    }
                }
            }
            catch
            {
            }
            return ids;
        }

        /// <summary>
        /// Takes the host elements named in committed failure records of one severity text, keeps
        /// those still present, maps them back to link sources within 5 m, and appends those
        /// sources to the saved missing list. Every failure is swallowed, so this never stops
        /// RunCopy.
        /// </summary>
        private static void AddFailedToMissing(ReportState report, Document document, LinkedModelInfo link, Transform transform)
        {
            try
            {
                // Only records from committed batches count, because elements from rolled-back
                // batches no longer exist in the host.
                List<ElementId> failed = report.Failures
                    .Where(record => record.SeverityText == StringTable.GetStringAt1440() && record.BatchCommitted)
                    .SelectMany(record => record.ElementIds)
                    .Where(id => id != null)
                    .Distinct()
                    .ToList();
                if (failed.Count == 0)
                {
                    return;
                }
                // Elements deleted since the failure was recorded cannot be matched by position
                // and are dropped.
                List<ElementId> present = failed.Where(id => ElementExists(document, id)).ToList();
                if (present.Count == 0)
                {
                    return;
                }
                int unmatched;
                // The copy transform is used, so matching inverts the same placement.
                List<ElementId> sources = MatchToLinkElements(document, present, link.LinkDocument, transform, 5d, out unmatched)
                    .Select(pair => pair.Key)
                    .Distinct()
                    .ToList();
                if (sources.Count == 0)
                {
                    return;
                }
                // unmatched is reused here to receive the added count, which is not used.
                AppendMissingIds(sources, out unmatched);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Merges the saved list with the new ids, dropping repeats by numeric value and keeping
        /// saved ids first. The merged list is written back and its size returned, and added
        /// receives how many ids were new. Example: saved {5, 7} and new {7, 9} write {5, 7, 9},
        /// return 3 and set added to 1.
        /// </summary>
        private static int AppendMissingIds(IEnumerable<ElementId> ids, out int added)
        {
            added = 0;
            List<ElementId> all = new List<ElementId>();
            HashSet<long> seen = new HashSet<long>();
            // Repeats already present in the saved list are also removed on this rewrite.
            foreach (ElementId id in LoadMissingIds())
            {
                if (id != null && seen.Add(ElementSelection.ToIdValue(id)))
                {
                    all.Add(id);
                }
            }
            if (ids != null)
            {
                foreach (ElementId id in ids)
                {
                    if (id != null && seen.Add(ElementSelection.ToIdValue(id)))
                    {
                        all.Add(id);
                        added++;
                    }
                }
            }
            // The write happens even when nothing new was added.
            UserSettings.SetValue(StringTable.GetCachedString2092(), string.Join(StringTable.CachedString785(), all.Select(id => ElementSelection.ToIdText(id))));
            return all.Count;
        }

        /// <summary>
        /// Overwrites the missing-ids setting with the default text. A failing write is ignored.
        /// </summary>
        public static void ClearSavedIds()
        {
            try
            {
                UserSettings.SetValue(StringTable.GetCachedString2092(), StringTable.DefaultText());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Parses ids separated by commas, semicolons or whitespace and keeps each id once,
        /// provided it names a copyable element. Unparsable, missing and non-copyable entries add
        /// to rejected. A repeat of an accepted id is silently ignored and not counted.
        /// </summary>
        public static List<ElementId> SelectIdsFromText(Document document, string text, out int rejected)
        {
            List<ElementId> ids = new List<ElementId>();
            rejected = 0;
            if (document == null || string.IsNullOrWhiteSpace(text))
            {
                return ids;
            }
            // Commas and semicolons become spaces. Splitting on a null separator array splits on
            // whitespace, and empty entries are removed.
            string[] parts = text.Replace(',', ' ').Replace(';', ' ').Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            HashSet<long> seen = new HashSet<long>();
            foreach (string part in parts)
            {
                ElementId id;
                if (!ElementSelection.TryParseElementId(part.Trim(), out id))
                {
                    rejected++;
                }
                else if (seen.Add(ElementSelection.ToIdValue(id)))
                {
                    try
                    {
                        Element element = document.GetElement(id);
                        // The same copyable rule as ExpandNetwork applies, so view-specific
                        // elements are rejected.
                        if (element != null && IsCopyableElement(element))
                        {
                            ids.Add(id);
                        }
                        else
                        {
                            rejected++;
                        }
                    }
                    catch
                    {
                        rejected++;
                    }
                }
            }
            return ids;
        }

        /// <summary>
        /// Collects family keys from failure records of one severity text, extracts the family
        /// part, removes repeats case-insensitively, sorts, and stores the names joined with a
        /// separator. LoadFailureNames splits the stored text on '|'.
        /// </summary>
        private static void SaveFailureFamilyNames(ReportState report)
        {
            try
            {
                // ByFamily keys have the form category, separator, family type, so the names come
                // from the text after the category.
                List<string> names = report.Failures
                    .Where(record => record.SeverityText == StringTable.GetStringAt1440())
                    .SelectMany(record => record.ByFamily.Keys)
                    .Select(ExtractFamilyName)
                    .Where(name => !string.IsNullOrEmpty(name))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                UserSettings.SetValue(StringTable.GetCachedString2093(), string.Join(StringTable.CachedString771(), names));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the text after the first occurrence of the separator, trimmed. A key with no
        /// separator, which holds only a category, gives the default text.
        /// </summary>
        private static string ExtractFamilyName(string familyKey)
        {
            if (string.IsNullOrEmpty(familyKey))
            {
                return StringTable.DefaultText();
            }
            int index = familyKey.IndexOf(StringTable.CachedString982(), StringComparison.Ordinal);
            if (index >= 0)
            {
                // The extract starts three characters past the match, which is the separator's
                // length as used here.
                return familyKey.Substring(index + 3).Trim();
            }
            return StringTable.DefaultText();
        }

        /// <summary>
        /// Reads back the names SaveFailureFamilyNames stored. Blank entries are dropped, and a
        /// failure gives an empty list.
        /// </summary>
        public static List<string> LoadFailureNames()
        {
            try
            {
                string stored = UserSettings.GetValue(StringTable.GetCachedString2093(), StringTable.DefaultText());
                if (string.IsNullOrEmpty(stored))
                {
                    return new List<string>();
                }
                return stored.Split('|', StringSplitOptions.None).Where(name => !string.IsNullOrWhiteSpace(name)).ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Drops family instances whose family name and type name, joined as in GetFamilyTypeKey,
        /// appear in familyTypes, ignoring case. Elements that are not family instances are always
        /// kept. With no names given, the same list instance is returned unfiltered.
        /// </summary>
        public static List<ElementId> ExcludeFamilies(Document document, List<ElementId> ids, ICollection<string> familyTypes, out int excluded)
        {
            excluded = 0;
            if (document == null || ids == null || familyTypes == null || familyTypes.Count == 0)
            {
                return ids;
            }
            HashSet<string> names = new HashSet<string>(familyTypes, StringComparer.OrdinalIgnoreCase);
            List<ElementId> kept = new List<ElementId>(ids.Count);
            foreach (ElementId id in ids)
            {
                bool exclude = false;
                try
                {
                    FamilyInstance instance = document.GetElement(id) as FamilyInstance;
                    if (instance?.Symbol != null)
                    {
                        // Any read failure leaves exclude false, so the element is kept.
                        exclude = names.Contains(instance.Symbol.FamilyName + StringTable.CachedString983() + instance.Symbol.Name);
                    }
                }
                catch
                {
                }
                if (exclude)
                {
                    excluded++;
                }
                else
                {
                    kept.Add(id);
                }
            }
            return kept;
        }

        /// <summary>
        /// Copies one batch through ElementTransformUtils.CopyElements. The new host ids are
        /// appended to ElementIds and their count added to RetryCount, so the two change together
        /// and RestoreCopiedState can undo both.
        /// </summary>
        private static void CopyBatch(Document linkDocument, ICollection<ElementId> ids, Document document, Transform transform, CopyPasteOptions options, ReportState report)
        {
            // Exceptions are not caught here. RunCopy relies on them reaching its bisection logic.
            ICollection<ElementId> copied = ElementTransformUtils.CopyElements(linkDocument, ids, document, transform, options);
            if (copied == null)
            {
                return;
            }
            report.ElementIds.AddRange(copied);
            report.RetryCount = report.RetryCount + copied.Count;
        }

        /// <summary>
        /// Trims ElementIds back to the snapshot length and resets RetryCount to its snapshot
        /// value, removing only what was added after the snapshot. Example: 40 ids before a batch
        /// that added 10 return to 40.
        /// </summary>
        private static void RestoreCopiedState(ReportState report, int idCount, int copiedCount)
        {
            if (report.ElementIds.Count > idCount)
            {
                report.ElementIds.RemoveRange(idCount, report.ElementIds.Count - idCount);
            }
            report.RetryCount = copiedCount;
        }

        /// <summary>
        /// Builds a multi-line description of one host element. The lines cover its id, category
        /// and type, whether a link record lists it, its workset and system name, its worksharing
        /// creator and last editor, and its distance to the nearest link routing element. Sections
        /// that fail are left out, and a missing element gives a single sentence.
        /// </summary>
        public static string DescribeElement(Document document, ElementId id, LinkedModelInfo link, bool useLinkTransform)
        {
            if (document == null || id == null)
            {
                return StringTable.DefaultText();
            }
            Element element;
            try
            {
                element = document.GetElement(id);
            }
            catch
            {
                return StringTable.DefaultText();
            }
            if (element == null)
            {
                // A missing element gets a fixed sentence around its id instead of the full
                // description.
                return StringTable.GetCachedString2094() + ElementSelection.ToIdText(id) + StringTable.GetCachedString2095();
            }
            List<string> lines = new List<string>();
            string header = ElementSelection.ToIdText(id);
            try
            {
                // The header grows in stages, so a failure in the type lookup still keeps id and
                // category.
                header = header + StringTable.CachedString982() + (element.Category?.Name ?? StringTable.CachedString992());
            }
            catch
            {
            }
            try
            {
                FamilyInstance instance = element as FamilyInstance;
                string typeName;
                if (instance?.Symbol != null)
                {
                    // Family instances show family and type name, and other elements their own
                    // Name.
                    typeName = instance.Symbol.FamilyName + StringTable.CachedString983() + instance.Symbol.Name;
                }
                else
                {
                    typeName = element.Name ?? StringTable.DefaultText();
                }
                header = header + StringTable.CachedString982() + typeName;
            }
            catch
            {
            }
            lines.Add(header);
            // Every link record is scanned both for this id and for the lowest id recorded in any
            // record.
            long value = ElementSelection.ToIdValue(id);
            long lowest = long.MaxValue;
            string stamp = null;
            // LoadLinkRecords is not guarded, so an exception here escapes the method.
            foreach (LinkStorage.LinkRecord record in LinkStorage.LoadLinkRecords(document))
            {
                foreach (ElementId linkedId in record.ElementIds)
                {
                    long linkedValue = ElementSelection.ToIdValue(linkedId);
                    if (linkedValue < lowest)
                    {
                        lowest = linkedValue;
                    }
                    // The first record that lists the id supplies the name shown, and later
                    // records are ignored for the name.
                    if (linkedValue == value && stamp == null)
                    {
                        stamp = record.LinkName;
                    }
                }
            }
            // Four outcomes: listed in a record; an id below every recorded id; not listed but not
            // below the lowest; or no records at all.
            if (stamp != null)
            {
                lines.Add(StringTable.GetCachedString2096() + stamp + StringTable.StringAt434());
            }
            else if (lowest != long.MaxValue && value < lowest)
            {
                lines.Add(StringTable.GetCachedString2097());
                lines.Add(StringTable.GetCachedString2098() + lowest.ToString(StringTable.CachedString955()) + StringTable.GetCachedString2099() + StringTable.GetCachedString2100());
            }
            else if (lowest != long.MaxValue)
            {
                lines.Add(StringTable.GetCachedString2101());
            }
            else
            {
                lines.Add(StringTable.GetCachedString2102());
            }
            try
            {
                // The workset parameter's value string is shown as it is.
                string workset = element.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM)?.AsValueString();
                if (!string.IsNullOrEmpty(workset))
                {
                    lines.Add(StringTable.GetCachedString2103() + workset);
                }
            }
            catch
            {
            }
            try
            {
                string systemName = element.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM)?.AsString();
                if (!string.IsNullOrEmpty(systemName))
                {
                    lines.Add(StringTable.GetCachedString2104() + systemName);
                }
            }
            catch
            {
            }
            try
            {
                // The worksharing tooltip supplies creator and last-changed-by. Empty parts are
                // left out of the joined line.
                WorksharingTooltipInfo tooltip = WorksharingUtils.GetWorksharingTooltipInfo(document, id);
                if (tooltip != null)
                {
                    string creator = string.IsNullOrEmpty(tooltip.Creator) ? StringTable.DefaultText() : StringTable.GetCachedString2105() + tooltip.Creator;
                    string changedBy = string.IsNullOrEmpty(tooltip.LastChangedBy) ? StringTable.DefaultText() : StringTable.GetCachedString2106() + tooltip.LastChangedBy;
                    string history = string.Join(StringTable.CachedString716(), new string[] { creator, changedBy }.Where(part => part.Length > 0));
                    if (history.Length > 0)
                    {
                        lines.Add(history + StringTable.StringAt434());
                    }
                }
            }
            catch
            {
            }
            try
            {
                if (link?.LinkDocument != null)
                {
                    // The link transform is chosen as in the other methods, so distances match the
                    // placement the user chose.
                    Transform transform = useLinkTransform ? (link.Transform ?? Transform.Identity) : Transform.Identity;
                    List<XYZ> points = GetLocationPoints(element);
                    if (points.Count > 0)
                    {
                        // MaxValue means no link routing point lies within the search range, and a
                        // fixed text is shown instead of a distance.
                        double distance = NearestLinkDistance(link.LinkDocument, transform, points);
                        string text;
                        if (distance != double.MaxValue)
                        {
                            // The distance is in feet, and 0.3048 converts it to metres. Example:
                            // 10 ft reads as 3.048 m before formatting.
                            text = StringTable.GetCachedString2107() + (distance * 0.3048).ToString(StringTable.CachedString976()) + StringTable.GetCachedString2108();
                        }
                        else
                        {
                            text = StringTable.GetCachedString2109();
                        }
                        lines.Add(text);
                    }
                }
            }
            catch
            {
            }
            // Lines are joined with a fixed separator.
            return string.Join(StringTable.CachedString902(), lines);
        }

        /// <summary>
        /// Indexes the transformed location points of every link routing element into cubic cells,
        /// then searches outward from each query point shell by shell, up to the range limit.
        /// Returns the smallest distance in feet, or MaxValue when no link point is found within
        /// range. The index is rebuilt on each call.
        /// </summary>
        private static double NearestLinkDistance(Document linkDocument, Transform transform, List<XYZ> points)
        {
            // 16.4042 ft is 5 m, the cell edge. The loop below stops once ring * cellSize passes
            // 164.042 ft (50 m), so rings 0 to 10 are searched.
            double cellSize = 16.404199475065617;
            Dictionary<string, List<XYZ>> cells = new Dictionary<string, List<XYZ>>(StringComparer.Ordinal);
            foreach (ElementId id in new FilteredElementCollector(linkDocument).WhereElementIsNotElementType().ToElementIds())
            {
                Element element;
                try
                {
                    element = linkDocument.GetElement(id);
                }
                catch
                {
                    continue;
                }
                if (element == null || !IsRoutingCategory(element))
                {
                    continue;
                }
                foreach (XYZ point in GetLocationPoints(element))
                {
                    // Points are stored in host coordinates, so query points need no transform.
                    XYZ placed = transform.OfPoint(point);
                    string key = CellKey(placed, cellSize, 0, 0, 0);
                    List<XYZ> list;
                    if (!cells.TryGetValue(key, out list))
                    {
                        cells[key] = list = new List<XYZ>();
                    }
                    list.Add(placed);
                }
            }
            // A link with no routing points cannot give a distance.
            if (cells.Count == 0)
            {
                return double.MaxValue;
            }
            double nearest = double.MaxValue;
            foreach (XYZ point in points)
            {
                // Ring r covers the cells whose largest index offset on any axis is r. Ring 0 is
                // the query point's own cell.
                for (int ring = 0; ring * cellSize <= 164.04199475065616; ring++)
                {
                    for (int dx = -ring; dx <= ring; dx++)
                    {
                        for (int dy = -ring; dy <= ring; dy++)
                        {
                            for (int dz = -ring; dz <= ring; dz++)
                            {
                                // For ring > 0 only cells on the shell's surface are visited,
                                // because smaller rings already covered the inner ones. Example:
                                // ring 1 visits 26 cells and skips the centre.
                                if (ring > 0 && Math.Abs(dx) != ring && Math.Abs(dy) != ring && Math.Abs(dz) != ring)
                                {
                                    continue;
                                }
                                List<XYZ> list;
                                if (cells.TryGetValue(CellKey(point, cellSize, dx, dy, dz), out list))
                                {
                                    foreach (XYZ candidate in list)
                                    {
                                        nearest = Math.Min(nearest, point.DistanceTo(candidate));
                                    }
                                }
                            }
                        }
                    }
                    // After ring r, any unvisited cell is at least r*cellSize away along one axis,
                    // so a best distance no greater than that cannot be beaten. Example: a hit 3 m
                    // away after ring 1 (5 m) ends the search.
                    if (nearest < double.MaxValue && nearest <= ring * cellSize)
                    {
                        break;
                    }
                }
            }
            // nearest is shared across all query points, so the result is the closest over every
            // point of the element.
            return nearest;
        }

        /// <summary>
        /// Measures, for every host routing element, the distance from its location points to the
        /// nearest transformed link routing point. Each element gets a row, and elements are
        /// flagged by how their id relates to the link records. The cell edge equals the tolerance,
        /// so the 27-cell neighbourhood searched for each point reaches every link point within
        /// tolerance. Any exception stops the scan and puts its text in Summary, keeping the rows
        /// written so far.
        /// </summary>
        public static ProximityReport BuildProximityReport(Document document, LinkedModelInfo link, bool useLinkTransform, double toleranceMeters = 1d)
        {
            ProximityReport report = new ProximityReport();
            if (document == null || link?.LinkDocument == null)
            {
                report.Summary = StringTable.GetCachedString2110();
                return report;
            }
            try
            {
                // The transform is chosen as in the other methods.
                Transform transform = useLinkTransform ? (link.Transform ?? Transform.Identity) : Transform.Identity;
                // The tolerance in feet doubles as the cell edge. Example: 1 m gives about 3.28 ft
                // cells.
                double tolerance = toleranceMeters / 0.3048;
                HashSet<long> linkedIds = new HashSet<long>();
                Dictionary<long, string> stamps = new Dictionary<long, string>();
                long lowest = long.MaxValue;
                // Records are read once into a set of recorded ids, a map from id to record name,
                // and the lowest recorded id.
                foreach (LinkStorage.LinkRecord record in LinkStorage.LoadLinkRecords(document))
                {
                    foreach (ElementId id in record.ElementIds)
                    {
                        long value = ElementSelection.ToIdValue(id);
                        // The first record listing an id supplies its name, as in DescribeElement.
                        if (linkedIds.Add(value))
                        {
                            stamps[value] = record.LinkName;
                        }
                        if (value < lowest)
                        {
                            lowest = value;
                        }
                    }
                }
                // Candidates holds the lowest recorded id value, or 0 when nothing is recorded,
                // and Unmatched holds the number of distinct recorded ids.
                report.Candidates = lowest == long.MaxValue ? 0L : lowest;
                report.Unmatched = linkedIds.Count;
                Dictionary<string, List<XYZ>> cells = new Dictionary<string, List<XYZ>>(StringComparer.Ordinal);
                foreach (ElementId id in new FilteredElementCollector(link.LinkDocument).WhereElementIsNotElementType().ToElementIds())
                {
                    Element element;
                    try
                    {
                        element = link.LinkDocument.GetElement(id);
                    }
                    catch
                    {
                        continue;
                    }
                    if (element == null || !IsRoutingCategory(element))
                    {
                        continue;
                    }
                    foreach (XYZ point in GetLocationPoints(element))
                    {
                        XYZ placed = transform.OfPoint(point);
                        // CellKey here takes the tolerance as the cell size.
                        string key = CellKey(placed, tolerance, 0, 0, 0);
                        List<XYZ> list;
                        if (!cells.TryGetValue(key, out list))
                        {
                            cells[key] = list = new List<XYZ>();
                        }
                        list.Add(placed);
                    }
                }
                // No link routing points means there is nothing to measure against, and the
                // summary says so.
                if (cells.Count == 0)
                {
                    report.Summary = StringTable.GetCachedString2111();
                    return report;
                }
                foreach (ElementId id in new FilteredElementCollector(document).WhereElementIsNotElementType().ToElementIds())
                {
                    Element element;
                    try
                    {
                        element = document.GetElement(id);
                    }
                    catch
                    {
                        continue;
                    }
                    if (element == null || !IsRoutingCategory(element))
                    {
                        continue;
                    }
                    // Tolerance counts every host routing element examined, including those that
                    // get no row because they have no location points.
                    report.Tolerance = report.Tolerance + 1;
                    List<XYZ> points = GetLocationPoints(element);
                    if (points.Count == 0)
                    {
                        continue;
                    }
                    double nearest = double.MaxValue;
                    foreach (XYZ point in points)
                    {
                        // Only the 27 cells around the point are searched, so a nearest point
                        // outside them gives MaxValue, recorded as 999 m.
                        double distance = NearestInCells(cells, point, tolerance);
                        nearest = Math.Min(nearest, distance);
                        // One point within tolerance settles the element, so its other points are
                        // not measured.
                        if (nearest <= tolerance)
                        {
                            break;
                        }
                    }
                    // Distance is converted from feet to metres, with 999 marking nothing found
                    // nearby.
                    double distanceMeters = nearest == double.MaxValue ? 999d : nearest * 0.3048;
                    long value = ElementSelection.ToIdValue(id);
                    string origin;
                    bool flagged;
                    // Recorded copies, and later elements when records exist, are flagged when
                    // farther than tolerance. Elements with ids below the lowest recorded id, or
                    // any element when no records exist, are never flagged.
                    if (linkedIds.Contains(value))
                    {
                        string stamp;
                        origin = StringTable.GetCachedString2112() + (stamps.TryGetValue(value, out stamp) ? stamp : StringTable.StringAt672());
                        flagged = nearest > tolerance;
                    }
                    else if (lowest != long.MaxValue && value < lowest)
                    {
                        origin = StringTable.GetCachedString2113();
                        flagged = false;
                    }
                    else if (lowest != long.MaxValue)
                    {
                        origin = StringTable.GetCachedString2114();
                        flagged = nearest > tolerance;
                    }
                    else
                    {
                        origin = StringTable.GetCachedString2115();
                        flagged = false;
                    }
                    // The category, workset, family type and system name each fall back to a fixed
                    // text when their read fails.
                    string category = StringTable.CachedString992();
                    try
                    {
                        category = element.Category?.Name ?? category;
                    }
                    catch
                    {
                    }
                    string workset = StringTable.GetCachedString2116();
                    try
                    {
                        Parameter parameter = element.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                        if (parameter != null)
                        {
                            workset = parameter.AsValueString() ?? workset;
                        }
                    }
                    catch
                    {
                    }
                    string familyType = StringTable.DefaultText();
                    try
                    {
                        FamilyInstance instance = element as FamilyInstance;
                        if (instance?.Symbol != null)
                        {
                            familyType = instance.Symbol.FamilyName + StringTable.CachedString983() + instance.Symbol.Name;
                        }
                        else
                        {
                            familyType = element.Name ?? StringTable.DefaultText();
                        }
                    }
                    catch
                    {
                    }
                    string systemName = StringTable.DefaultText();
                    try
                    {
                        Parameter parameter = element.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM);
                        if (parameter != null)
                        {
                            systemName = parameter.AsString() ?? StringTable.DefaultText();
                        }
                    }
                    catch
                    {
                    }
                    XYZ first = points[0];
                    // Coordinates are the first location point converted from feet to millimetres
                    // and rounded to 0.1. Note and Extra hold Y and Z. MatchStatus depends only on
                    // the distance, not on the flag.
                    report.Rows.Add(new PlacementRow
                    {
                        ElementIdValue = ElementSelection.ToIdValue(id),
                        Category = category,
                        FamilyType = familyType,
                        Workset = workset,
                        SystemName = systemName,
                        X = Math.Round(first.X * 304.8, 1),
                        Note = Math.Round(first.Y * 304.8, 1),
                        Extra = Math.Round(first.Z * 304.8, 1),
                        DistanceMeters = Math.Round(distanceMeters, 2),
                        Origin = origin,
                        MatchStatus = nearest > tolerance ? StringTable.GetCachedString2118() : StringTable.GetCachedString2117()
                    });
                    // Flagged elements add to Pairs, raise MaxDistance, and are counted by
                    // category and by workset, the latter in TypeCounts.
                    if (flagged)
                    {
                        report.Pairs.Add(id);
                        report.MaxDistance = Math.Max(report.MaxDistance, distanceMeters);
                        int categoryCount, worksetCount;
                        report.CategoryCounts[category] = report.CategoryCounts.TryGetValue(category, out categoryCount) ? categoryCount + 1 : 1;
                        report.TypeCounts[workset] = report.TypeCounts.TryGetValue(workset, out worksetCount) ? worksetCount + 1 : 1;
                    }
                }
            }
            catch (Exception ex)
            {
                report.Summary = ex.Message;
            }
            return report;
        }

        /// <summary>
        /// Returns a curve's two ends or the single location point. Elements with other location
        /// kinds, or failing reads, give an empty list.
        /// </summary>
        private static List<XYZ> GetLocationPoints(Element element)
        {
            List<XYZ> points = new List<XYZ>();
            try
            {
                LocationCurve curve = element.Location as LocationCurve;
                if (curve != null && curve.Curve != null)
                {
                    points.Add(curve.Curve.GetEndPoint(0));
                    points.Add(curve.Curve.GetEndPoint(1));
                }
                else
                {
                    LocationPoint point = element.Location as LocationPoint;
                    if (point != null && point.Point != null)
                    {
                        points.Add(point.Point);
                    }
                }
            }
            catch
            {
            }
            return points;
        }

        /// <summary>
        /// Maps a point to integer cell indices per axis, plus optional offsets, joined by a
        /// separator. Floor places negative coordinates in the cell below. Example: x = -0.1 with
        /// cell 5 gives index -1.
        /// </summary>
        private static string CellKey(XYZ point, double cellSize, int dx = 0, int dy = 0, int dz = 0)
        {
            return ((int)Math.Floor(point.X / cellSize) + dx).ToString() + StringTable.CachedString771()
                + ((int)Math.Floor(point.Y / cellSize) + dy).ToString() + StringTable.CachedString771()
                + ((int)Math.Floor(point.Z / cellSize) + dz).ToString();
        }

        /// <summary>
        /// Returns the smallest distance from the point to any stored point in its own cell or the
        /// 26 around it, or MaxValue when those cells are empty. cellSize must equal the edge the
        /// cells were built with.
        /// </summary>
        private static double NearestInCells(Dictionary<string, List<XYZ>> cells, XYZ point, double cellSize)
        {
            double nearest = double.MaxValue;
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        List<XYZ> list;
                        if (cells.TryGetValue(CellKey(point, cellSize, dx, dy, dz), out list))
                        {
                            foreach (XYZ candidate in list)
                            {
                                nearest = Math.Min(nearest, point.DistanceTo(candidate));
                            }
                        }
                    }
                }
            }
            return nearest;
        }

        /// <summary>
        /// Returns every non-type host id value. A failure returns an empty set, which makes
        /// AddNewRoutingElements do nothing.
        /// </summary>
        private static HashSet<long> CollectExistingIds(Document document)
        {
            HashSet<long> ids = new HashSet<long>();
            try
            {
                foreach (ElementId id in new FilteredElementCollector(document).WhereElementIsNotElementType().ToElementIds())
                {
                    ids.Add(ElementSelection.ToIdValue(id));
                }
            }
            catch
            {
            }
            return ids;
        }

        /// <summary>
        /// Appends host routing elements created since the snapshot and not already listed,
        /// whatever step created them. RoutingElementsCreated accumulates the count over repeated
        /// calls.
        /// </summary>
        private static void AddNewRoutingElements(Document document, HashSet<long> existingIds, ReportState report)
        {
            // Without a snapshot every host routing element would look new, so the method returns
            // instead.
            if (existingIds == null || existingIds.Count == 0)
            {
                return;
            }
            try
            {
                // known starts with everything already listed, so repeated calls add each new
                // element once.
                HashSet<long> known = new HashSet<long>(report.ElementIds.Select(id => ElementSelection.ToIdValue(id)));
                List<ElementId> added = new List<ElementId>();
                foreach (ElementId id in new FilteredElementCollector(document).WhereElementIsNotElementType().ToElementIds())
                {
                    long value = ElementSelection.ToIdValue(id);
                    // Ids present before the copy or already in the report are skipped before any
                    // element lookup.
                    if (existingIds.Contains(value) || known.Contains(value))
                    {
                        continue;
                    }
                    Element element;
                    try
                    {
                        element = document.GetElement(id);
                    }
                    catch
                    {
                        continue;
                    }
                    // Only routing categories are added. New elements of other categories are
                    // ignored.
                    if (element != null && IsRoutingCategory(element))
                    {
                        added.Add(id);
                        known.Add(value);
                    }
                }
                if (added.Count == 0)
                {
                    return;
                }
                report.ElementIds.AddRange(added);
                report.RoutingElementsCreated = report.RoutingElementsCreated + added.Count;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tests the element's category by its raw numeric id value against a fixed list of fifteen
        /// values. A missing category or a failed read gives false.
        /// </summary>
        private static bool IsRoutingCategory(Element element)
        {
            try
            {
                Category category = element.Category;
                if (category == null)
                {
                    return false;
                }
                long id = ElementSelection.ToIdValue(category.Id);
                return id == -2008044L || id == -2008049L || id == -2008055L || id == -2008122L || id == -2008000L || id == -2008010L || id == -2008016L || id == -2008123L || id == -2008124L || id == -2008050L || id == -2008020L || id == -2008130L || id == -2008126L || id == -2008132L || id == -2008128L;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Selects matched comparison records that the comparison still counts as displaced, and
        /// returns them as source-to-copy pairs for a second alignment pass. Records without a
        /// match (TypeKey 0) are skipped.
        /// </summary>
        private static ElementPairBuffer BuildMovedPairs(ElementComparer.ComparisonReport comparison)
        {
            ElementPairBuffer buffer = new ElementPairBuffer();
            if (comparison == null)
            {
                return buffer;
            }
            foreach (ElementComparer.ElementRecord record in comparison.Records)
            {
                if (record.TypeKey == 0L)
                {
                    continue;
                }
                // A record is kept when MinDistance exceeds 0.5 or the absolute MaxDistance
                // exceeds 2. Example: MinDistance 0.3 with MaxDistance 2.5 is kept, while 0.3 with
                // 1.0 is not.
                if (!(record.MinDistance <= 0.5) || !(Math.Abs(record.MaxDistance) <= 2d))
                {
                    try
                    {
                        buffer.ElementPairs.Add(new KeyValuePair<ElementId, ElementId>(ElementSelection.ToElementId(record.ElementKey), ElementSelection.ToElementId(record.TypeKey)));
                    }
                    catch
                    {
                    }
                }
            }
            return buffer;
        }

        /// <summary>
        /// Deletes the comparison's pending ids that still exist, then prunes ElementIds to
        /// surviving elements. MaxDepth receives the deleted count and Tolerance the comparison's
        /// MaxDistance.
        /// </summary>
        private static void DeleteRemovedElements(Document document, ReportState report)
        {
            try
            {
                // Ids removed by earlier steps are filtered out first, so only live elements are
                // passed to DeleteElements.
                List<ElementId> pending = report.Options.PendingIds.Where(id => ElementExists(document, id)).ToList();
                if (pending.Count == 0)
                {
                    return;
                }
                string error;
                int deleted = ClearanceResolver.DeleteElements(document, pending, out error);
                if (!string.IsNullOrEmpty(error))
                {
                    report.Labels.Add(StringTable.GetCachedString2119() + error);
                    // An error from DeleteElements stops before the counts and list are updated,
                    // so ElementIds can still hold deleted ids.
                    return;
                }
                if (deleted <= 0)
                {
                    return;
                }
                report.MaxDepth = deleted;
                // Tolerance is overwritten only after a successful deletion.
                report.Tolerance = report.Options.MaxDistance;
                List<ElementId> remaining = report.ElementIds.Where(id => ElementExists(document, id)).ToList();
                report.ElementIds.Clear();
                report.ElementIds.AddRange(remaining);
                report.RetryCount = remaining.Count;
            }
            catch (Exception ex)
            {
                report.Labels.Add(StringTable.GetCachedString2119() + ex.Message);
            }
        }

        /// <summary>
        /// Clears the workset outcome: IsComplete, and the WorksetsKept, WorksetsCreated and
        /// LeftOnActiveWorkset counts. Passing null adds no label.
        /// </summary>
        private static void ResetWorksetState(ReportState report, string message)
        {
            report.IsComplete = false;
            report.WorksetsKept = 0;
            report.WorksetsCreated = 0;
            report.LeftOnActiveWorkset = 0;
            if (!string.IsNullOrEmpty(message))
            {
                report.Labels.Add(message);
            }
        }

        /// <summary>
        /// Splits a failed batch into copyable and failing ids by bisection, labels the failing
        /// ones by category with the largest count first, and returns the copyable ids.
        /// </summary>
        private List<ElementId> IsolateFailingElements(Document linkDocument, List<ElementId> batch, Document document, Transform transform, CopyPasteOptions options, ReportState report, Exception error)
        {
            List<ElementId> copyable = new List<ElementId>();
            List<ElementId> failing = new List<ElementId>();
            BisectCopyable(linkDocument, batch, document, transform, options, copyable, failing);
            // When bisection finds no failing element, the error is reported with the original
            // exception text and an empty list is returned, which makes RunCopy rethrow.
            if (failing.Count == 0)
            {
                report.Labels.Add(StringTable.CachedString1873() + error.Message);
                return new List<ElementId>();
            }
            // Category names are read from the link, because failing elements were never created
            // in the host.
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (ElementId id in failing)
            {
                string name;
                try
                {
                    name = linkDocument.GetElement(id)?.Category?.Name ?? StringTable.CachedString992();
                }
                catch
                {
                    name = StringTable.CachedString992();
                }
                int count;
                counts[name] = counts.TryGetValue(name, out count) ? count + 1 : 1;
            }
            // Categories are joined in descending count order, each with its count.
            report.Labels.Add(StringTable.CachedString1874() + string.Join(StringTable.CachedString1875(), counts
                .OrderByDescending(pair => pair.Value)
                .Select(pair => pair.Key + StringTable.GetStringAt1420() + pair.Value.ToString(StringTable.CachedString955()))));
            return copyable;
        }

        /// <summary>
        /// Recursively halves the list. A part that copies as a whole is accepted, and a single
        /// element that fails is recorded as failing. copyable keeps the original order. Example: 8
        /// ids with one bad id need 7 trials: 8, then 4 and 4, then 2 and 2 in the bad half, then 1
        /// and 1.
        /// </summary>
        private void BisectCopyable(Document linkDocument, List<ElementId> ids, Document document, Transform transform, CopyPasteOptions options, List<ElementId> copyable, List<ElementId> failing)
        {
            if (ids.Count == 0)
            {
                return;
            }
            // An empty part returns early above, so CanCopy is never asked about zero ids.
            if (CanCopy(linkDocument, ids, document, transform, options))
            {
                copyable.AddRange(ids);
                return;
            }
            // A single element that cannot be copied is where the recursion stops.
            if (ids.Count == 1)
            {
                failing.Add(ids[0]);
                return;
            }
            // The second half takes the odd element. Example: 5 ids split into 2 and 3.
            int half = ids.Count / 2;
            BisectCopyable(linkDocument, ids.GetRange(0, half), document, transform, options, copyable, failing);
            BisectCopyable(linkDocument, ids.GetRange(half, ids.Count - half), document, transform, options, copyable, failing);
        }

        /// <summary>
        /// Tries the copy inside a SubTransaction and rolls it back in both outcomes, so the trial
        /// leaves no copies in the host. Any exception means these ids cannot be copied together.
        /// Requires an open transaction on document.
        /// </summary>
        private static bool CanCopy(Document linkDocument, ICollection<ElementId> ids, Document document, Transform transform, CopyPasteOptions options)
        {
            // The SubTransaction is disposed in the finally block whether the trial passed or
            // failed.
            SubTransaction trial = new SubTransaction(document);
            try
            {
                trial.Start();
                ElementTransformUtils.CopyElements(linkDocument, ids, document, transform, options);
                // A successful trial is undone right away, because only its success matters.
                trial.RollBack();
                return true;
            }
            catch
            {
                try
                {
                    if (trial.HasStarted() && !trial.HasEnded())
                    {
                        trial.RollBack();
                    }
                }
                catch
                {
                }
                return false;
            }
            finally
            {
                try
                {
                    trial.Dispose();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Deletes the listed ids that still exist, in one transaction whose preprocessor deletes
        /// warnings. Returns the count Delete reports, which includes dependent elements, with a
        /// null message. On failure it returns 0 with an error text. An empty or fully missing list
        /// returns (0, null).
        /// </summary>
        public (int, string) CopyWithRollback(Document document, List<ElementId> ids)
        {
            if (ids == null || ids.Count == 0)
            {
                return (0, null);
            }
            // Ids already gone are dropped first, so Delete is never asked about missing ids.
            List<ElementId> existing = ids.Where(id => ElementExists(document, id)).ToList();
            if (existing.Count == 0)
            {
                return (0, null);
            }
            using (Transaction transaction = new Transaction(document, StringTable.GetCachedString2120()))
            {
                transaction.Start();
                FailureHandlingOptions handling = transaction.GetFailureHandlingOptions();
                // Only warnings are removed. Errors keep their default handling and can still
                // reject the commit.
                handling.SetFailuresPreprocessor(new WarningDeleter());
                transaction.SetFailureHandlingOptions(handling);
                try
                {
                    // The deleted ids are taken before Commit, but the count is returned only when
                    // the commit succeeds.
                    ICollection<ElementId> deleted = document.Delete(existing);
                    if (transaction.Commit() != TransactionStatus.Committed)
                    {
                        return (0, StringTable.GetCachedString2121());
                    }
                    // When Delete returns null, the number of ids requested is used instead.
                    return (deleted != null ? deleted.Count : existing.Count, null);
                }
                catch (Exception ex)
                {
                    try
                    {
                        if (transaction.HasStarted() && !transaction.HasEnded())
                        {
                            transaction.RollBack();
                        }
                    }
                    catch
                    {
                    }
                    return (0, ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns ok, a message and the link's user workset count. The host is checked first, then
        /// the link, then whether the link has any user worksets, each failing check giving its own
        /// message. Failed IsWorkshared reads count as not workshared.
        /// </summary>
        public static (bool, string, int) CheckWorkshared(Document document, Document linkDocument)
        {
            if (document == null || linkDocument == null)
            {
                return (false, StringTable.DefaultText(), 0);
            }
            bool hostWorkshared;
            try
            {
                hostWorkshared = document.IsWorkshared;
            }
            catch
            {
                hostWorkshared = false;
            }
            bool linkWorkshared;
            try
            {
                linkWorkshared = linkDocument.IsWorkshared;
            }
            catch
            {
                linkWorkshared = false;
            }
            // Example: a non-workshared host returns the host message even when the link is also
            // not workshared.
            if (!hostWorkshared)
            {
                return (false, StringTable.GetCachedString2122(), 0);
            }
            if (!linkWorkshared)
            {
                return (false, StringTable.GetCachedString2123(), 0);
            }
            int count = GetWorksetNamesById(linkDocument).Count;
            if (count == 0)
            {
                return (false, StringTable.GetCachedString2124(), 0);
            }
            return (true, StringTable.DefaultText(), count);
        }

        /// <summary>
        /// Preview of workset assignment without changing anything. LinkWorksetCount is the link's
        /// workset count. OnUserWorkset counts sources on a known user workset and NotOnUserWorkset
        /// counts the rest. ExistingWorksets counts names the host already has, and
        /// WorksetsToCreate lists names the host lacks.
        /// </summary>
        public ScanOptions BuildWorksetPlan(Document document, Document linkDocument, List<ElementId> sourceIds)
        {
            ScanOptions plan = new ScanOptions();
            (bool ok, string message, int count) = CheckWorkshared(document, linkDocument);
            // Counts stay zero when the check fails or when no sources are given, but Label still
            // carries the check's message.
            plan.IsEnabled = ok;
            plan.Label = message;
            plan.LinkWorksetCount = count;
            if (!ok || sourceIds == null)
            {
                return plan;
            }
            // Link workset ids are looked up by integer value.
            Dictionary<int, string> linkWorksets = GetWorksetNamesById(linkDocument);
            HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ElementId id in sourceIds)
            {
                try
                {
                    Element element = linkDocument.GetElement(id);
                    if (element == null)
                    {
                        continue;
                    }
                    string name;
                    // A source whose workset id is not among the link's user worksets counts as
                    // NotOnUserWorkset.
                    if (linkWorksets.TryGetValue(element.WorksetId.IntegerValue, out name))
                    {
                        used.Add(name);
                        plan.OnUserWorkset = plan.OnUserWorkset + 1;
                    }
                    else
                    {
                        plan.NotOnUserWorkset = plan.NotOnUserWorkset + 1;
                    }
                }
                catch
                {
                    plan.NotOnUserWorkset = plan.NotOnUserWorkset + 1;
                }
            }
            HashSet<string> hostNames = new HashSet<string>(GetWorksetsByName(document).Keys, StringComparer.OrdinalIgnoreCase);
            // Names are visited in sorted order, so WorksetsToCreate comes out sorted
            // case-insensitively.
            foreach (string name in used.OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
            {
                if (hostNames.Contains(name))
                {
                    plan.ExistingWorksets = plan.ExistingWorksets + 1;
                }
                else
                {
                    plan.WorksetsToCreate.Add(name);
                }
            }
            return plan;
        }

        /// <summary>
        /// Moves each copy onto the workset its source has in the link, matching copies to link
        /// elements by geometry key. Only worksets used by the committed sources are targets, and
        /// missing ones are created first. Runs inside the caller's open transaction.
        /// </summary>
        private void AssignWorksets(Document document, Document linkDocument, Transform transform, List<ElementId> sourceIds, ReportState report)
        {
            (bool ok, string message, int count) = CheckWorkshared(document, linkDocument);
            if (!ok)
            {
                if (!string.IsNullOrEmpty(message))
                {
                    report.Labels.Add(StringTable.GetCachedString2125() + message + StringTable.StringAt434());
                }
                return;
            }
            // The worksets used by the committed sources bound which worksets copies may be moved
            // to.
            HashSet<string> sourceWorksets = GetWorksetNames(linkDocument, sourceIds);
            if (sourceWorksets.Count == 0)
            {
                report.Labels.Add(StringTable.GetCachedString2126());
                return;
            }
            // unresolved, outside and the read-only count below together make up
            // LeftOnActiveWorkset.
            int unresolved = 0;
            int outside = 0;
            List<KeyValuePair<ElementId, string>> keyed = new List<KeyValuePair<ElementId, string>>();
            // The categories of the copies limit which link elements BuildWorksetMap indexes.
            HashSet<long> categories = new HashSet<long>();
            foreach (ElementId id in report.ElementIds)
            {
                try
                {
                    Element element = document.GetElement(id);
                    if (element == null)
                    {
                        continue;
                    }
                    try
                    {
                        if (element.Category != null)
                        {
                            categories.Add(ElementSelection.ToIdValue(element.Category.Id));
                        }
                    }
                    catch
                    {
                    }
                    // Copies are already in host coordinates, so identity is used. Link elements
                    // are keyed with the copy transform, so both keys describe the same host
                    // position.
                    string key = GeometryKey(element, Transform.Identity);
                    if (key == null)
                    {
                        unresolved++;
                        continue;
                    }
                    keyed.Add(new KeyValuePair<ElementId, string>(id, key));
                }
                catch
                {
                    unresolved++;
                }
            }
            // Keys shared by elements on different link worksets are left out of the map, and
            // copies with those keys count as unresolved.
            Dictionary<string, string> worksetByKey = BuildWorksetMap(linkDocument, transform, categories);
            if (worksetByKey.Count == 0)
            {
                // No usable link keys means every copy is counted as left on the active workset
                // and nothing is changed.
                report.LeftOnActiveWorkset = report.ElementIds.Count;
                report.Labels.Add(StringTable.GetCachedString2127());
                return;
            }
            List<KeyValuePair<ElementId, string>> targets = new List<KeyValuePair<ElementId, string>>();
            HashSet<string> neededWorksets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each copy falls into exactly one outcome: no link match (unresolved), a match on a
            // workset none of the sources used (outside), or a target.
            foreach (KeyValuePair<ElementId, string> pair in keyed)
            {
                string workset;
                if (!worksetByKey.TryGetValue(pair.Value, out workset))
                {
                    unresolved++;
                }
                else if (!sourceWorksets.Contains(workset))
                {
                    // Such a copy is left where it is.
                    outside++;
                }
                else
                {
                    targets.Add(new KeyValuePair<ElementId, string>(pair.Key, workset));
                    neededWorksets.Add(workset);
                }
            }
            // Worksets missing in the host are created here. Names that cannot be created are
            // missing from the map, and their copies count as unresolved below.
            Dictionary<string, WorksetId> worksets = EnsureWorksets(document, neededWorksets, report);
            int readOnly = 0;
            foreach (KeyValuePair<ElementId, string> target in targets)
            {
                try
                {
                    WorksetId worksetId;
                    if (!worksets.TryGetValue(target.Value, out worksetId))
                    {
                        unresolved++;
                        continue;
                    }
                    Element element = document.GetElement(target.Key);
                    if (element == null)
                    {
                        continue;
                    }
                    // A copy already on the target workset counts as kept, without a parameter
                    // write.
                    if (element.WorksetId.IntegerValue == worksetId.IntegerValue)
                    {
                        report.WorksetsKept = report.WorksetsKept + 1;
                        continue;
                    }
                    // The workset is changed by setting the partition parameter to the workset
                    // id's integer value. A missing or read-only parameter counts separately from
                    // other failures.
                    Parameter parameter = element.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                    if (parameter == null || parameter.IsReadOnly)
                    {
                        readOnly++;
                        continue;
                    }
                    // A successful set also counts in WorksetsKept, so that figure covers both
                    // unchanged and moved copies.
                    if (parameter.Set(worksetId.IntegerValue))
                    {
                        report.WorksetsKept = report.WorksetsKept + 1;
                    }
                    else
                    {
                        unresolved++;
                    }
                }
                catch
                {
                    unresolved++;
                }
            }
            // LeftOnActiveWorkset counts every element left without its workset: unmatched,
            // read-only or outside the sources' worksets.
            report.LeftOnActiveWorkset = unresolved + readOnly + outside;
            // One label per non-zero reason, each led by its count.
            if (outside > 0)
            {
                report.Labels.Add(outside.ToString(StringTable.CachedString955()) + StringTable.GetCachedString2128() + StringTable.GetCachedString2129());
            }
            if (readOnly > 0)
            {
                report.Labels.Add(readOnly.ToString(StringTable.CachedString955()) + StringTable.GetCachedString2130() + StringTable.GetCachedString2131());
            }
            if (unresolved > 0)
            {
                report.Labels.Add(unresolved.ToString(StringTable.CachedString955()) + StringTable.GetCachedString2132() + StringTable.GetCachedString2133());
            }
        }

        /// <summary>
        /// Returns the names of user worksets that hold at least one of the given elements. A
        /// non-workshared document, or null ids, gives an empty set.
        /// </summary>
        private static HashSet<string> GetWorksetNames(Document document, IEnumerable<ElementId> ids)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<int, string> worksets = GetWorksetNamesById(document);
            if (worksets.Count == 0 || ids == null)
            {
                return names;
            }
            foreach (ElementId id in ids)
            {
                try
                {
                    Element element = document.GetElement(id);
                    if (element == null)
                    {
                        continue;
                    }
                    string name;
                    if (worksets.TryGetValue(element.WorksetId.IntegerValue, out name))
                    {
                        names.Add(name);
                    }
                }
                catch
                {
                }
            }
            return names;
        }

        /// <summary>
        /// Maps each category name of copyable model elements to the sorted names of user worksets
        /// that hold its elements. A non-workshared document gives an empty map.
        /// </summary>
        public Dictionary<string, List<string>> GetWorksetCategoryNames(Document document)
        {
            Dictionary<string, List<string>> result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<int, string> worksets = GetWorksetNamesById(document);
            if (worksets.Count == 0)
            {
                return result;
            }
            Dictionary<string, HashSet<string>> byCategory = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (Element element in EnumerateModelElements(document))
            {
                try
                {
                    string workset;
                    // Elements on non-user worksets are skipped, so their categories can be absent
                    // from the result.
                    if (!worksets.TryGetValue(element.WorksetId.IntegerValue, out workset))
                    {
                        continue;
                    }
                    string category = element.Category.Name;
                    HashSet<string> names;
                    if (!byCategory.TryGetValue(category, out names))
                    {
                        byCategory[category] = names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    }
                    names.Add(workset);
                }
                catch
                {
                }
            }
            foreach (KeyValuePair<string, HashSet<string>> pair in byCategory)
            {
                result[pair.Key] = pair.Value.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
            }
            return result;
        }

        /// <summary>
        /// A case-insensitive set of the host's user workset names.
        /// </summary>
        public static HashSet<string> GetWorksetNameSet(Document document)
        {
            return new HashSet<string>(GetWorksetsByName(document).Keys, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps user workset names to ids, ignoring case. When two names differ only in case, the
        /// first one collected is kept.
        /// </summary>
        private static Dictionary<string, WorksetId> GetWorksetsByName(Document document)
        {
            Dictionary<string, WorksetId> worksets = new Dictionary<string, WorksetId>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (document == null || !document.IsWorkshared)
                {
                    return worksets;
                }
                foreach (Workset workset in new FilteredWorksetCollector(document).OfKind(WorksetKind.UserWorkset).ToWorksets())
                {
                    try
                    {
                        if (!worksets.ContainsKey(workset.Name))
                        {
                            worksets[workset.Name] = workset.Id;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return worksets;
        }

        /// <summary>
        /// Maps user workset integer ids to names. Worksets of other kinds are absent, so a lookup
        /// for them fails.
        /// </summary>
        private static Dictionary<int, string> GetWorksetNamesById(Document document)
        {
            Dictionary<int, string> worksets = new Dictionary<int, string>();
            try
            {
                if (document == null || !document.IsWorkshared)
                {
                    return worksets;
                }
                foreach (Workset workset in new FilteredWorksetCollector(document).OfKind(WorksetKind.UserWorkset).ToWorksets())
                {
                    try
                    {
                        worksets[workset.Id.IntegerValue] = workset.Name;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return worksets;
        }

        /// <summary>
        /// Returns the host's name-to-id map, including worksets created here. Blank names are
        /// skipped. A name that is not unique among all worksets is reported, not created.
        /// WorksetsCreated counts creations.
        /// </summary>
        private static Dictionary<string, WorksetId> EnsureWorksets(Document document, IEnumerable<string> names, ReportState report)
        {
            Dictionary<string, WorksetId> worksets = GetWorksetsByName(document);
            List<string> failures = new List<string>();
            foreach (string name in names)
            {
                // Blank names and names the host already has, ignoring case, are skipped.
                if (string.IsNullOrWhiteSpace(name) || worksets.ContainsKey(name))
                {
                    continue;
                }
                try
                {
                    // The check covers all worksets, not only user ones, so a name taken by
                    // another kind is reported rather than created.
                    if (!WorksetTable.IsWorksetNameUnique(document, name))
                    {
                        failures.Add(name);
                        continue;
                    }
                    // A created workset is added under the name Revit stores, so later lookups in
                    // the same map find it.
                    Workset workset = Workset.Create(document, name);
                    worksets[workset.Name] = workset.Id;
                    report.WorksetsCreated = report.WorksetsCreated + 1;
                }
                catch (Exception ex)
                {
                    failures.Add(name + StringTable.GetStringAt1420() + ex.Message);
                }
            }
            // Failures are reported in one label, joined by a separator.
            if (failures.Count > 0)
            {
                report.Labels.Add(StringTable.GetCachedString2134() + string.Join(StringTable.CachedString1875(), failures));
            }
            return worksets;
        }

        /// <summary>
        /// Maps geometry keys to link workset names for link model elements in the given categories
        /// on user worksets. A key that appears on two different worksets is removed and remembered
        /// as ambiguous, so later elements with that key cannot add it again.
        /// </summary>
        private Dictionary<string, string> BuildWorksetMap(Document linkDocument, Transform transform, HashSet<long> categories)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
            Dictionary<int, string> worksets = GetWorksetNamesById(linkDocument);
            if (worksets.Count == 0 || categories == null || categories.Count == 0)
            {
                return map;
            }
            // Example: key K on A, then K on B, then K on A. After the second element K becomes
            // ambiguous and stays out of the map.
            HashSet<string> ambiguous = new HashSet<string>(StringComparer.Ordinal);
            foreach (Element element in EnumerateModelElements(linkDocument))
            {
                try
                {
                    // A category read that fails skips the element.
                    if (!categories.Contains(ElementSelection.ToIdValue(element.Category.Id)))
                    {
                        continue;
                    }
                }
                catch
                {
                    continue;
                }
                string workset;
                try
                {
                    if (!worksets.TryGetValue(element.WorksetId.IntegerValue, out workset))
                    {
                        continue;
                    }
                }
                catch
                {
                    continue;
                }
                // Link elements are keyed with the copy transform, matching how the copies are
                // keyed with identity.
                string key = GeometryKey(element, transform);
                if (key == null || ambiguous.Contains(key))
                {
                    continue;
                }
                string existing;
                // The same key on the same workset, ignoring case, is a harmless repeat and
                // changes nothing.
                if (map.TryGetValue(key, out existing))
                {
                    if (!string.Equals(existing, workset, StringComparison.OrdinalIgnoreCase))
                    {
                        map.Remove(key);
                        ambiguous.Add(key);
                    }
                }
                else
                {
                    map[key] = workset;
                }
            }
            return map;
        }

        /// <summary>
        /// Every key in this class is built here, so copies, connections and worksets share one key
        /// format.
        /// </summary>
        private static string GeometryKey(Element element, Transform transform)
        {
            return GeometryKeys.BuildGeometryKey(element, transform);
        }

        /// <summary>
        /// Result of CopyFromLink. Message is set on early exit or failure, and the counts hold
        /// whatever was reached before that.
        /// </summary>
        public class CopyResult
        {
            public int LinkedElementCount { get; set; }

            public int MappedPairCount { get; set; }

            public int ConnectionCount { get; set; }

            public int ConnectedCount { get; set; }

            public int AlreadyConnectedCount { get; set; }

            public int ExtendedCount { get; set; }

            public int UnresolvedCount { get; set; }

            public int RenamedSystemCount { get; set; }

            public int RenameRowCount { get; set; }

            public string Message { get; set; }

            public ConnectorPairFinder.PairingStatistics Plan { get; set; }

            public List<SystemRenameRow> RenameRows { get; set; } = new List<SystemRenameRow>();

            public List<ElementId> CopiedIds { get; set; } = new List<ElementId>();
        }

        /// <summary>
        /// One host routing element row in a ProximityReport. X, Note and Extra hold the first
        /// location point in millimetres, and DistanceMeters holds the nearest link distance or
        /// 999.
        /// </summary>
        public class PlacementRow
        {
            public long ElementIdValue { get; set; }

            public string Category { get; set; } = StringTable.DefaultText();

            public string FamilyType { get; set; } = StringTable.DefaultText();

            public string Workset { get; set; } = StringTable.DefaultText();

            public string SystemName { get; set; } = StringTable.DefaultText();

            public double X { get; set; }

            public double Note { get; set; }

            public double Extra { get; set; }

            public double DistanceMeters { get; set; }

            public string MatchStatus { get; set; } = StringTable.DefaultText();

            public string Origin { get; set; } = StringTable.DefaultText();
        }

        /// <summary>
        /// Filled by BuildProximityReport: Pairs holds flagged ids, Candidates the lowest recorded
        /// id, Unmatched the recorded id count, and Tolerance the routing elements examined.
        /// CategoryCounts and TypeCounts hold flagged tallies by category and by workset.
        /// </summary>
        public class ProximityReport
        {
            public List<ElementId> Pairs { get; } = new List<ElementId>();

            public List<PlacementRow> Rows { get; } = new List<PlacementRow>();

            public string Matched { get; set; }

            public long Candidates { get; set; }

            public int Unmatched { get; set; }

            public int Tolerance { get; set; }

            public double MaxDistance { get; set; }

            public Dictionary<string, int> CategoryCounts { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            public Dictionary<string, int> TypeCounts { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            public string Summary { get; set; }
        }

        /// <summary>
        /// Resolves every duplicate type name during a copy in favour of the host's own type.
        /// </summary>
        private class DuplicateTypeHandler : IDuplicateTypeNamesHandler
        {
            public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
            {
                return DuplicateTypeAction.UseDestinationTypes;
            }
        }

        /// <summary>
        /// Failure preprocessor shared by every batch and the workset pass of one RunCopy. It
        /// records each failure, deletes warnings, rolls back on listed system and connector
        /// failures unless mismatches are allowed, and otherwise tries a resolution or rolls back.
        /// It gives up after 40 calls in one batch.
        /// </summary>
        private class CopyFailureHandler : IFailuresPreprocessor
        {
            /// <summary>
            /// These failures force rollback unless allowSystemMismatch is set. They are compared
            /// by Guid through ContainsDefinition.
            /// </summary>
            private static readonly FailureDefinitionId[] BlockingDefinitions = new FailureDefinitionId[]
            {
                BuiltInFailures.SystemsFailures.FamilyDoesntMatchSystemProperties,
                BuiltInFailures.SystemsFailures.FamilyDoesntMatchSystemPropertiesWasDisconnected,
                BuiltInFailures.FamilyFailures.FamilyDoesntMatchSystemPropertiesDisconnected,
                BuiltInFailures.ConnectorFailures.NetworkValidityError,
                BuiltInFailures.ConnectorFailures.RbsNetworkValidityError,
                BuiltInFailures.ConnectorFailures.ElementsNeedToBeDisconnected
            };

            /// <summary>
            /// Tried in this order. The first type that is offered, permitted and not yet attempted
            /// is used.
            /// </summary>
            private static readonly FailureResolutionType[] PreferredResolutions = new FailureResolutionType[]
            {
                FailureResolutionType.UnlockConstraints,
                FailureResolutionType.FixElements,
                FailureResolutionType.SkipElements
            };

            /// <summary>
            /// Built once for the class. Names found here fill MemberName on records and decide
            /// which warnings keep their details.
            /// </summary>
            private static readonly Dictionary<Guid, string> DefinitionNames = BuildDefinitionNames();

            /// <summary>
            /// Warnings whose MemberName is in this set keep their element details. Other warnings
            /// are recorded with severity, description and Guid only.
            /// </summary>
            private static readonly HashSet<string> DetailedWarningNames = new HashSet<string>(StringComparer.Ordinal)
            {
                StringTable.GetCachedString4470(),
                StringTable.GetCachedString4471(),
                StringTable.GetCachedString4478(),
                StringTable.GetCachedString4479(),
                StringTable.GetCachedString4480(),
                StringTable.GetCachedString4481()
            };

            /// <summary>
            /// When true, blocking failures go through normal resolution instead of forcing
            /// rollback.
            /// </summary>
            private readonly bool allowSystemMismatch;
            private readonly ReportState report;
            /// <summary>
            /// Calls since BeginBatch. A commit that resolves failures calls the preprocessor
            /// again, so one transaction can make many calls.
            /// </summary>
            private int callCount;
            /// <summary>
            /// Index in Records where the current batch's records start. EndBatch(false) marks
            /// records from here on.
            /// </summary>
            private int batchStart;

            public CopyFailureHandler(bool allowSystemMismatch, ReportState report)
            {
                this.allowSystemMismatch = allowSystemMismatch;
                this.report = report;
            }

            public List<FailureRecord> Records { get; } = new List<FailureRecord>();

            public List<FailureRecord> Blocked { get; } = new List<FailureRecord>();

            public bool HasBlocked { get; private set; }

            public bool InFinalPass { get; set; }

            public bool LoopLimitHit { get; private set; }

            public bool FinalLoopLimitHit { get; private set; }

            /// <summary>
            /// Sums the element counts of records whose resolution text starts with the prefix that
            /// RunCopy's LoadedCount leaves out.
            /// </summary>
            public int AutoResolvedElementCount
            {
                get
                {
                    return Records
                        .Where(record => (record.ResolutionApplied ?? StringTable.DefaultText()).StartsWith(StringTable.GetCachedString4492()))
                        .Sum(record => record.ElementCount);
                }
            }

            /// <summary>
            /// Must be called before each transaction that uses this handler. Otherwise the 40-call
            /// limit and EndBatch would span earlier transactions.
            /// </summary>
            public void BeginBatch()
            {
                callCount = 0;
                batchStart = Records.Count;
            }

            /// <summary>
            /// Called with false after a rollback, to mark this batch's records as not committed.
            /// Passing true changes nothing.
            /// </summary>
            public void EndBatch(bool committed)
            {
                if (committed)
                {
                    return;
                }
                for (int i = batchStart; i < Records.Count; i++)
                {
                    Records[i].BatchCommitted = false;
                }
            }

            /// <summary>
            /// Matches by Guid. A null definition or an unreadable Guid gives false.
            /// </summary>
            private static bool ContainsDefinition(FailureDefinitionId[] definitions, FailureDefinitionId definition)
            {
                if (definition == null)
                {
                    return false;
                }
                Guid guid;
                try
                {
                    guid = definition.Guid;
                }
                catch
                {
                    return false;
                }
                foreach (FailureDefinitionId candidate in definitions)
                {
                    try
                    {
                        if (candidate != null && candidate.Guid == guid)
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }
                return false;
            }

            /// <summary>
            /// Records every message it reaches, then handles it by severity. Document corruption
            /// returns Continue at once. Warnings are deleted. Blocking definitions roll back
            /// unless allowed, and other errors get a resolution or force rollback. Resolved errors
            /// are applied together and the commit is retried, which calls this method again.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                int calls = ++callCount;
                // The 41st call in one batch rolls back and sets HasBlocked, ending the resolution
                // cycle. The flag set depends on InFinalPass.
                if (calls > 40)
                {
                    if (InFinalPass)
                    {
                        FinalLoopLimitHit = true;
                    }
                    else
                    {
                        LoopLimitHit = true;
                    }
                    HasBlocked = true;
                    return FailureProcessingResult.ProceedWithRollBack;
                }
                List<FailureMessageAccessor> toResolve = new List<FailureMessageAccessor>();
                bool rollBack = false;
                foreach (FailureMessageAccessor failure in failuresAccessor.GetFailureMessages())
                {
                    // Each message gets a record before its severity is examined, so even deleted
                    // warnings appear in Records.
                    FailureRecord record = CreateRecord(failuresAccessor, failure);
                    Records.Add(record);
                    FailureSeverity severity = GetSeveritySafe(failure);
                    // Returning here also skips recording any remaining messages in this call.
                    if (severity == FailureSeverity.DocumentCorruption)
                    {
                        return FailureProcessingResult.Continue;
                    }
                    // Warnings are removed and never cause a rollback. A failing delete is
                    // ignored.
                    if (severity == FailureSeverity.Warning)
                    {
                        try
                        {
                            failuresAccessor.DeleteWarning(failure);
                        }
                        catch
                        {
                        }
                        continue;
                    }
                    FailureDefinitionId definition = null;
                    try
                    {
                        definition = failure.GetFailureDefinitionId();
                    }
                    catch
                    {
                    }
                    // A blocking failure rolls back unless mismatches are allowed. Otherwise
                    // TryResolve picks a resolution, and DeleteElements is allowed only when every
                    // failing element is one of this run's copies.
                    if (ContainsDefinition(BlockingDefinitions, definition) && !allowSystemMismatch)
                    {
                        Blocked.Add(record);
                        HasBlocked = true;
                        rollBack = true;
                    }
                    else if (TryResolve(failuresAccessor, failure, record, AllFailingElementsCopied(failure)))
                    {
                        toResolve.Add(failure);
                    }
                    else
                    {
                        rollBack = true;
                    }
                }
                // One rollback reason outweighs any resolutions found in the same call.
                if (rollBack)
                {
                    return FailureProcessingResult.ProceedWithRollBack;
                }
                // Resolutions are applied only when no message forced rollback. An error applying
                // them rolls back.
                if (toResolve.Count > 0)
                {
                    try
                    {
                        failuresAccessor.ResolveFailures(toResolve);
                    }
                    catch
                    {
                        return FailureProcessingResult.ProceedWithRollBack;
                    }
                    // ProceedWithCommit makes Revit check again after the resolutions, which calls
                    // this method once more.
                    return FailureProcessingResult.ProceedWithCommit;
                }
                return FailureProcessingResult.Continue;
            }

            /// <summary>
            /// True only when the failure names at least one element and every one of them is in
            /// report.ElementIds. That list holds copies from earlier batches plus the current
            /// batch, since CopyBatch appends before Commit.
            /// </summary>
            private bool AllFailingElementsCopied(FailureMessageAccessor failure)
            {
                List<ElementId> copied = report?.ElementIds;
                if (copied == null || copied.Count == 0)
                {
                    return false;
                }
                // The set is rebuilt on every call from the current list, so it reflects ids
                // appended by the current batch.
                HashSet<ElementId> copiedSet = new HashSet<ElementId>(copied);
                try
                {
                    ICollection<ElementId> failing = failure.GetFailingElementIds();
                    if (failing == null || failing.Count == 0)
                    {
                        return false;
                    }
                    foreach (ElementId id in failing)
                    {
                        if (!copiedSet.Contains(id))
                        {
                            return false;
                        }
                    }
                }
                catch
                {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Tries the preferred types in order first. Failing those, it falls back to the
            /// failure's current resolution, provided that resolution is not Default, not yet
            /// attempted and permitted. DeleteElements is accepted only with ownsAllElements.
            /// ResolutionApplied records the chosen type, with marker texts for the fallback cases.
            /// </summary>
            private static bool TryResolve(FailuresAccessor accessor, FailureMessageAccessor failure, FailureRecord record, bool ownsAllElements)
            {
                IList<FailureResolutionType> attempted = null;
                try
                {
                    attempted = accessor.GetAttemptedResolutionTypes(failure);
                }
                catch
                {
                }
                record.ResolutionsOffered = DescribeResolutions(accessor, failure);
                // Any exception for one type moves on to the next type.
                foreach (FailureResolutionType type in PreferredResolutions)
                {
                    try
                    {
                        if (attempted != null && attempted.Contains(type))
                        {
                            continue;
                        }
                        if (!failure.HasResolutionOfType(type))
                        {
                            continue;
                        }
                        if (!accessor.IsFailureResolutionPermitted(failure, type))
                        {
                            continue;
                        }
                        failure.SetCurrentResolutionType(type);
                        record.ResolutionApplied = type.ToString();
                        return true;
                    }
                    catch
                    {
                    }
                }
                // The fallback uses whatever resolution is currently set on the failure.
                try
                {
                    if (!failure.HasResolutions())
                    {
                        return false;
                    }
                    FailureResolutionType current = failure.GetCurrentResolutionType();
                    // Default is refused, so a failure whose only setting is Default falls through
                    // to rollback.
                    if (current == FailureResolutionType.Default)
                    {
                        return false;
                    }
                    if (attempted != null && attempted.Contains(current))
                    {
                        return false;
                    }
                    if (!accessor.IsFailureResolutionPermitted(failure, current))
                    {
                        return false;
                    }
                    // Deleting elements is allowed only when all failing elements are this run's
                    // own copies.
                    if (current == FailureResolutionType.DeleteElements)
                    {
                        if (!ownsAllElements)
                        {
                            return false;
                        }
                        failure.SetCurrentResolutionType(current);
                        record.ResolutionApplied = StringTable.GetCachedString4465();
                        return true;
                    }
                    failure.SetCurrentResolutionType(current);
                    // Other fallback types are recorded as their name plus a marker text.
                    record.ResolutionApplied = current.ToString() + StringTable.GetCachedString4466();
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Lists every offered resolution type except Default, marking the types that are not
            /// permitted with a suffix. When none are offered, it reports whether resolution is
            /// permitted at all.
            /// </summary>
            private static string DescribeResolutions(FailuresAccessor accessor, FailureMessageAccessor failure)
            {
                List<string> offered = new List<string>();
                foreach (FailureResolutionType type in Enum.GetValues(typeof(FailureResolutionType)))
                {
                    try
                    {
                        if (type == FailureResolutionType.Default)
                        {
                            continue;
                        }
                        if (!failure.HasResolutionOfType(type))
                        {
                            continue;
                        }
                        bool permitted;
                        try
                        {
                            permitted = accessor.IsFailureResolutionPermitted(failure, type);
                        }
                        catch
                        {
                            permitted = false;
                        }
                        offered.Add(permitted ? type.ToString() : type.ToString() + StringTable.GetCachedString4467());
                    }
                    catch
                    {
                    }
                }
                // No offered types: the text says whether the accessor permits resolution at all.
                if (offered.Count == 0)
                {
                    bool permitted;
                    try
                    {
                        permitted = accessor.IsFailureResolutionPermitted();
                    }
                    catch
                    {
                        permitted = false;
                    }
                    if (!permitted)
                    {
                        return StringTable.GetCachedString4468();
                    }
                    return StringTable.GetString2974();
                }
                return string.Join(StringTable.CachedString716(), offered);
            }

            /// <summary>
            /// An unreadable severity is treated as Error, so the message goes through the
            /// resolve-or-rollback path.
            /// </summary>
            private static FailureSeverity GetSeveritySafe(FailureMessageAccessor failure)
            {
                try
                {
                    return failure.GetSeverity();
                }
                catch
                {
                    return FailureSeverity.Error;
                }
            }

            /// <summary>
            /// Fills severity, description, Guid and member name. Ordinary warnings stop there.
            /// Errors and listed warnings also get their failing elements and counts.
            /// </summary>
            private static FailureRecord CreateRecord(FailuresAccessor accessor, FailureMessageAccessor failure)
            {
                FailureRecord record = new FailureRecord();
                try
                {
                    record.SeverityText = failure.GetSeverity().ToString();
                }
                catch
                {
                }
                try
                {
                    record.Description = failure.GetDescriptionText() ?? StringTable.DefaultText();
                }
                catch
                {
                }
                try
                {
                    FailureDefinitionId definition = failure.GetFailureDefinitionId();
                    if (definition != null)
                    {
                        record.GuidText = definition.Guid.ToString();
                        record.MemberName = GetMemberName(definition);
                    }
                }
                catch
                {
                }
                // Warnings not in DetailedWarningNames return without element lists, which keeps
                // records of common warnings small.
                if (record.SeverityText == FailureSeverity.Warning.ToString() && !DetailedWarningNames.Contains(record.MemberName))
                {
                    return record;
                }
                Document document = null;
                try
                {
                    document = accessor.GetDocument();
                }
                catch
                {
                }
                ICollection<ElementId> failing = null;
                try
                {
                    failing = failure.GetFailingElementIds();
                }
                catch
                {
                }
                if (failing == null)
                {
                    return record;
                }
                // ElementCount holds the full number of failing elements even when the list below
                // is capped.
                record.ElementCount = failing.Count;
                foreach (ElementId id in failing)
                {
                    // At most 200 elements are described per record.
                    if (record.Elements.Count >= 200)
                    {
                        break;
                    }
                    string category = StringTable.CachedString992();
                    string familyType = StringTable.DefaultText();
                    try
                    {
                        Element element = document?.GetElement(id);
                        if (element != null)
                        {
                            try
                            {
                                category = element.Category?.Name ?? StringTable.CachedString992();
                            }
                            catch
                            {
                            }
                            familyType = GetFamilyTypeName(document, element);
                        }
                    }
                    catch
                    {
                    }
                    record.Elements.Add(category + StringTable.CachedString982() + familyType + StringTable.CachedString982() + ElementSelection.ToIdText(id));
                    record.ElementIds.Add(id);
                    // ByFamily keys are category, separator, family type, or the category alone
                    // when the type is empty. ExtractFamilyName later splits them back apart.
                    string familyKey = string.IsNullOrEmpty(familyType) ? category : category + StringTable.CachedString982() + familyType;
                    int count;
                    record.ByFamily[familyKey] = record.ByFamily.TryGetValue(familyKey, out count) ? count + 1 : 1;
                }
                return record;
            }

            /// <summary>
            /// Gives family and type name for family instances, the type element's Name for other
            /// typed elements, and the default text otherwise.
            /// </summary>
            private static string GetFamilyTypeName(Document document, Element element)
            {
                try
                {
                    FamilyInstance instance = element as FamilyInstance;
                    if (instance != null && instance.Symbol != null)
                    {
                        return instance.Symbol.FamilyName + StringTable.CachedString983() + instance.Symbol.Name;
                    }
                    ElementId typeId = element.GetTypeId();
                    if (typeId != null && typeId != ElementId.InvalidElementId)
                    {
                        return document?.GetElement(typeId)?.Name ?? StringTable.DefaultText();
                    }
                }
                catch
                {
                }
                return StringTable.DefaultText();
            }

            /// <summary>
            /// Register ignores null definitions and failures, so a definition that cannot be read
            /// is simply absent from the map.
            /// </summary>
            private static Dictionary<Guid, string> BuildDefinitionNames()
            {
                Dictionary<Guid, string> names = new Dictionary<Guid, string>();
                // Later registrations of the same Guid overwrite earlier ones.
                void Register(FailureDefinitionId definition, string name)
                {
                    try
                    {
                        if (definition != null)
                        {
                            names[definition.Guid] = name;
                        }
                    }
                    catch
                    {
                    }
                }
                Register(BuiltInFailures.SystemsFailures.FamilyDoesntMatchSystemProperties, StringTable.GetCachedString4469());
                Register(BuiltInFailures.SystemsFailures.FamilyDoesntMatchSystemPropertiesWasDisconnected, StringTable.GetCachedString4470());
                Register(BuiltInFailures.FamilyFailures.FamilyDoesntMatchSystemPropertiesDisconnected, StringTable.GetCachedString4471());
                Register(BuiltInFailures.SystemsFailures.MismatchSystemType, StringTable.GetCachedString4472());
                Register(BuiltInFailures.SystemsFailures.ElementsBelongToOtherSystem, StringTable.GetCachedString4473());
                Register(BuiltInFailures.SystemsFailures.AddingOtherConnectedMembersToSystem, StringTable.GetCachedString4474());
                Register(BuiltInFailures.ConnectorFailures.NetworkValidityError, StringTable.GetCachedString4475());
                Register(BuiltInFailures.ConnectorFailures.RbsNetworkValidityError, StringTable.GetCachedString4476());
                Register(BuiltInFailures.ConnectorFailures.ElementsNeedToBeDisconnected, StringTable.GetCachedString4477());
                Register(BuiltInFailures.ConnectorFailures.ElementsAreDisconnected, StringTable.GetCachedString4478());
                Register(BuiltInFailures.ConnectorFailures.DisconnectedElements, StringTable.GetCachedString4479());
                Register(BuiltInFailures.ConnectorFailures.ElementAssignedToDefaultSystem, StringTable.GetCachedString4480());
                Register(BuiltInFailures.ConnectorFailures.MultipleNetwork, StringTable.GetCachedString4481());
                return names;
            }

            /// <summary>
            /// Returns the registered name for the definition's Guid, or the default text when it
            /// is unknown or unreadable.
            /// </summary>
            private static string GetMemberName(FailureDefinitionId definition)
            {
                try
                {
                    string name;
                    if (definition != null && DefinitionNames.TryGetValue(definition.Guid, out name))
                    {
                        return name;
                    }
                }
                catch
                {
                }
                return StringTable.DefaultText();
            }

            /// <summary>
            /// Sums ByFamily counts over all blocked records, merging keys that differ only in
            /// case.
            /// </summary>
            private Dictionary<string, int> CountBlockedByFamily()
            {
                Dictionary<string, int> byFamily = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (FailureRecord record in Blocked)
                {
                    foreach (KeyValuePair<string, int> pair in record.ByFamily)
                    {
                        int count;
                        byFamily[pair.Key] = byFamily.TryGetValue(pair.Key, out count) ? count + pair.Value : pair.Value;
                    }
                }
                return byFamily;
            }

            /// <summary>
            /// The twelve largest entries, each written as key and count. The separator is also
            /// placed before the first entry. An empty map gives the default text.
            /// </summary>
            private static string DescribeTopFamilies(Dictionary<string, int> byFamily)
            {
                if (byFamily.Count == 0)
                {
                    return StringTable.DefaultText();
                }
                return StringTable.CachedString1875() + string.Join(StringTable.CachedString1875(), byFamily
                    .OrderByDescending(pair => pair.Value)
                    .Take(12)
                    .Select(pair => pair.Key + StringTable.GetStringAt1420() + pair.Value.ToString(StringTable.CachedString955())));
            }

            /// <summary>
            /// Describes blocked failures by total element count and top families. It is used as
            /// the sole label when the whole run rolled back.
            /// </summary>
            public string DescribeBlocked()
            {
                int elementCount = Blocked.Sum(record => record.ElementCount);
                string families = DescribeTopFamilies(CountBlockedByFamily());
                return elementCount.ToString(StringTable.CachedString955()) + StringTable.GetCachedString4482() + StringTable.GetCachedString4483() + families + StringTable.GetCachedString4484();
            }

            /// <summary>
            /// Returns null when no blocked elements exist, so RunCopy adds no label.
            /// </summary>
            public string DescribeBlockedSummary()
            {
                int elementCount = Blocked.Sum(record => record.ElementCount);
                if (elementCount == 0)
                {
                    return null;
                }
                string families = DescribeTopFamilies(CountBlockedByFamily());
                return elementCount.ToString(StringTable.CachedString955()) + StringTable.GetCachedString4485() + StringTable.GetCachedString4486() + families + StringTable.GetCachedString4487();
            }

            /// <summary>
            /// Groups error records by MemberName, or by the trimmed description when there is
            /// none, and keeps the five groups with the most elements. For each group it writes the
            /// record and element counts, the first record's description and offered resolutions,
            /// and the top four family keys.
            /// </summary>
            public string DescribeErrors()
            {
                List<FailureRecord> errors = Records.Where(record => record.SeverityText == StringTable.GetStringAt1440()).ToList();
                if (errors.Count == 0)
                {
                    return StringTable.GetCachedString4488();
                }
                // Ordering is by total elements, not record count. Example: one record with 30
                // elements ranks above three records with 5 each.
                IEnumerable<IGrouping<string, FailureRecord>> groups = errors
                    .GroupBy(record => !string.IsNullOrEmpty(record.MemberName) ? record.MemberName : (record.Description ?? StringTable.DefaultText()).Trim())
                    .OrderByDescending(group => group.Sum(record => record.ElementCount))
                    .Take(5);
                List<string> lines = new List<string>();
                foreach (IGrouping<string, FailureRecord> group in groups)
                {
                    FailureRecord first = group.First();
                    int elementCount = group.Sum(record => record.ElementCount);
                    lines.Add(group.Key + StringTable.GetStringAt1420() + group.Count().ToString(StringTable.CachedString955()) + StringTable.GetCachedString4489() + elementCount.ToString(StringTable.CachedString955()) + StringTable.CachedString1225());
                    if (!string.IsNullOrEmpty(first.Description))
                    {
                        lines.Add(StringTable.CachedString1176() + first.Description.Trim());
                    }
                    lines.Add(StringTable.GetCachedString4490() + (string.IsNullOrEmpty(first.ResolutionsOffered) ? StringTable.GetStringAt1431() : first.ResolutionsOffered));
                    // Family keys are merged across the group's records and summed before the top
                    // four are taken.
                    List<string> families = group
                        .SelectMany(record => record.ByFamily)
                        .GroupBy(pair => pair.Key)
                        .OrderByDescending(familyGroup => familyGroup.Sum(pair => pair.Value))
                        .Take(4)
                        .Select(familyGroup => familyGroup.Key + StringTable.GetStringAt1420() + familyGroup.Sum(pair => pair.Value).ToString(StringTable.CachedString955()))
                        .ToList();
                    if (families.Count > 0)
                    {
                        lines.Add(StringTable.CachedString1176() + string.Join(StringTable.CachedString982(), families));
                    }
                }
                return StringTable.GetCachedString4491() + string.Join(StringTable.CachedString1875(), lines);
            }
        }

        /// <summary>
        /// Preprocessor used by CopyWithRollback. It deletes every warning, always returns
        /// Continue, and leaves errors to default handling.
        /// </summary>
        private class WarningDeleter : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                foreach (FailureMessageAccessor failure in failuresAccessor.GetFailureMessages())
                {
                    if (failure.GetSeverity() == FailureSeverity.Warning)
                    {
                        failuresAccessor.DeleteWarning(failure);
                    }
                }
                return FailureProcessingResult.Continue;
            }
        }
    }
}
