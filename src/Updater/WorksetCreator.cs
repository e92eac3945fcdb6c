/*
 * Creates Revit worksets from a list of workset definitions and reports one WorksetResult per
 * definition. CreateWorksets checks the document and opens one transaction. For each definition it
 * builds a name with JoinNonEmptyParts, then records the existing workset, creates one under that
 * name, or searches for a free suffixed name when duplicates are allowed. FindWorksetIdByName,
 * GetWorksetIdsByName and GetWorksetNamesById read user worksets through a
 * FilteredWorksetCollector and turn read errors into -1 or partial maps. ClassifyByTitle maps a
 * document title to a LicenseStrings value using substring and whole-token tests.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using Autodesk.Revit.DB;
using WorksetDefinition = PELBEZA.Models.WorksetDefinition;

namespace Updater
{
    public class WorksetCreator
    {
        public enum WorksetStatus
        {
            Created,
            Existing,
            Renamed,
            Failed
        }

        public class WorksetResult
        {
            public string Description { get; set; } = LicenseStrings.cv();
            public string WorksetName { get; set; } = LicenseStrings.cv();
            public WorksetStatus Status { get; set; }
            /// <summary>
            /// -1 means no workset id is known. It stays there for Failed results, for an exhausted
            /// suffix search, and when FindWorksetIdByName finds no match.
            /// </summary>
            public int WorksetId { get; set; } = -1;
            public string Message { get; set; } = LicenseStrings.cv();

            public string StatusLabel
            {
                get
                {
                    // Failed and any value not listed fall to the default label.
                    switch (Status)
                    {
                        case WorksetStatus.Created: return LicenseStrings.RN();
                        case WorksetStatus.Existing: return LicenseStrings.arx();
                        case WorksetStatus.Renamed: return LicenseStrings.arX();
                        default: return LicenseStrings.arw();
                    }
                }
            }
        }

        /// <summary>
        /// Null parts become cv() before trimming, and parts left empty after Trim are dropped, so
        /// no separator is doubled. For example, project "P", discipline "  " and descriptor "Desc
        /// " join to "P", the Fm() separator, then "Desc".
        /// </summary>
        public static string JoinNonEmptyParts(string project, string discipline, string descriptor)
        {
            var subject = new[] { project, discipline, descriptor }
                .Select(value => (value ?? LicenseStrings.cv()).Trim())
                .Where(value => value.Length > 0);

            return string.Join(LicenseStrings.Fm(), subject);
        }

        public List<WorksetResult> CreateWorksets(
            Document? doc,
            IList<WorksetDefinition>? schemeWorksets,
            string project,
            string discipline,
            string confirmationCode,
            bool allowSuffixedDuplicate,
            out string? operationError)
        {
            operationError = null;
            var outcomes = new List<WorksetResult>();

            // Each guard below sets operationError and returns the empty list before any
            // transaction is opened.
            if (doc == null)
            {
                operationError = LicenseStrings.gN();
                return outcomes;
            }

            if (!doc.IsWorkshared)
            {
                operationError = LicenseStrings.qj();
                return outcomes;
            }

            if (schemeWorksets == null || schemeWorksets.Count == 0)
            {
                operationError = LicenseStrings.aky();
                return outcomes;
            }

            // All creations share one transaction. Each definition has its own try block, so an
            // exception marks only that result Failed and the loop goes on. Commit runs even when
            // some results failed.
            using (var transaction = new Transaction(doc, LicenseStrings.akZ()))
            {
                transaction.Start();

                foreach (var sw in schemeWorksets)
                {
                    var requested = JoinNonEmptyParts(project, discipline, sw.Description);
                    var outcome = new WorksetResult
                    {
                        Description = sw.Description,
                        WorksetName = requested
                    };

                    try
                    {
                        var isUnique = WorksetTable.IsWorksetNameUnique(doc, requested);

                        // When the name is taken and duplicates are not allowed, no workset is
                        // created. The id comes from a case-insensitive search of user worksets
                        // and is -1 if nothing matches.
                        if (!isUnique && !allowSuffixedDuplicate)
                        {
                            outcome.Status = WorksetStatus.Existing;
                            outcome.WorksetId = FindWorksetIdByName(doc, requested);
                            outcomes.Add(outcome);
                            continue;
                        }

                        var targetName = requested;
                        var wasSuffixed = false;
                        if (!isUnique)
                        {
                            // The confirmation code and the gl() separator are put in front of the
                            // description inside the last name part. If that name is also taken,
                            // numbered names follow from 2 up to 99, such as
                            // code+gl()+desc+gl()+2, then +3, so at most 98 numbered candidates
                            // are tried.
                            targetName = JoinNonEmptyParts(project, discipline,
                                confirmationCode + LicenseStrings.gl() + sw.Description);
                            wasSuffixed = true;
                            var tries = 2;
                            while (!WorksetTable.IsWorksetNameUnique(doc, targetName) && tries < 100)
                            {
                                targetName = JoinNonEmptyParts(project, discipline,
                                    confirmationCode + LicenseStrings.gl() + sw.Description + LicenseStrings.gl() + (tries++));
                            }

                            // After all candidates are used up, the result is Existing with the
                            // last name tried, and WorksetId stays -1.
                            if (!WorksetTable.IsWorksetNameUnique(doc, targetName))
                            {
                                outcome.Status = WorksetStatus.Existing;
                                outcome.WorksetName = targetName;
                                outcomes.Add(outcome);
                                continue;
                            }
                        }

                        var newWorkset = Workset.Create(doc, targetName);

                        outcome.WorksetName = targetName;
                        outcome.WorksetId = newWorkset.Id.IntegerValue;
                        outcome.Status = wasSuffixed
                            ? WorksetStatus.Renamed
                            : WorksetStatus.Created;
                        outcomes.Add(outcome);
                    }
                    catch (Exception ex)
                    {
                        outcome.Status = WorksetStatus.Failed;
                        outcome.Message = ex.Message;
                        outcomes.Add(outcome);
                    }
                }

                transaction.Commit();
            }

            return outcomes;
        }

        /// <summary>
        /// Searches only user worksets, compares names ignoring case and returns the first match.
        /// Both a miss and any exception give -1.
        /// </summary>
        private static int FindWorksetIdByName(Document doc, string name)
        {
            try
            {
                var collector = new FilteredWorksetCollector(doc);
                var user = collector.OfKind(WorksetKind.UserWorkset).ToWorksets();
                var found = user.FirstOrDefault(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase));
                return found?.Id.IntegerValue ?? -1;
            }
            catch
            {
                return -1;
            }
        }

        public Dictionary<string, int> GetWorksetIdsByName(Document doc)
        {
            // Keys ignore case, so names that differ only in case share one key and the last
            // workset read wins. A failing workset is skipped, and a failing collector leaves the
            // map with whatever was already added.
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var collector = new FilteredWorksetCollector(doc);
                var user = collector.OfKind(WorksetKind.UserWorkset).ToWorksets();
                foreach (var ws in user)
                {
                    try
                    {
                        map[ws.Name] = ws.Id.IntegerValue;
                    }
                    catch
                    {
                        /* skip worksets we can't read */
                    }
                }
            }
            catch
            {
            }

            return map;
        }

        public Dictionary<int, string> GetWorksetNamesById(Document doc)
        {
            // Ids come from IntegerValue. Any exception leaves a partial or empty map instead of
            // being thrown.
            var map = new Dictionary<int, string>();
            try
            {
                var collector = new FilteredWorksetCollector(doc);
                var user = collector.OfKind(WorksetKind.UserWorkset).ToWorksets();
                foreach (var ws in user)
                {
                    try
                    {
                        map[ws.Id.IntegerValue] = ws.Name;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return map;
        }

        /// <summary>
        /// A null doc uses cv() as its title, and an exception while reading Title returns cv().
        /// The title is lowercased first, and both Contains and WholeTokenMatch compare
        /// case-sensitively, so only lowercase tokens can match.
        /// </summary>
        public static string ClassifyByTitle(Document? doc)
        {
            string title;
            try
            {
                title = (doc?.Title ?? LicenseStrings.cv()).ToLowerInvariant();
            }
            catch
            {
                return LicenseStrings.cv();
            }

            if (title.Length == 0) return LicenseStrings.cv();

            // Checks run in this order and the first hit wins, so a title holding tokens from two
            // groups gets the earlier group's value.
            if (title.Contains(LicenseStrings.aaI()) || title.Contains(LicenseStrings.zq())) return LicenseStrings.fZ();
            if (title.Contains(LicenseStrings.akR()) || title.Contains(LicenseStrings.akq())) return LicenseStrings.GA();
            if (title.Contains(LicenseStrings.aai()) ||
                title.Contains(LicenseStrings.akz()) ||
                title.Contains(LicenseStrings.aLA()) ||
                WholeTokenMatch(title, LicenseStrings.aks()) ||
                WholeTokenMatch(title, LicenseStrings.akS()))
            {
                return LicenseStrings.GB();
            }
            if (title.Contains(LicenseStrings.aaJ())) return LicenseStrings.fw();
            if (title.Contains(LicenseStrings.zn())) return LicenseStrings.aDS();
            if (title.Contains(LicenseStrings.akl())) return LicenseStrings.CX();

            return LicenseStrings.cv();
        }

        /// <summary>
        /// Splits on '-', '_', space and '.' and needs an exact part match, so a short token
        /// matches "abc-def" as the part "def" but not inside "abcdef".
        /// </summary>
        private static bool WholeTokenMatch(string title, string token)
        {
            foreach (var part in title.Split('-', '_', ' ', '.'))
            {
                if (part == token) return true;
            }
            return false;
        }
    }
}
