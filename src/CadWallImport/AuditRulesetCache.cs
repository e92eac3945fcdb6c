using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PELBEZA.Models;
using Alignment;
using App.Resources;
using Autodesk.Revit.DB;

namespace CadWallImport
{
    /// <summary>
    /// Merges published company rules on top of built-in defaults, then lets
    /// project-embedded rules override them (per rule block).
    ///
    ///   Defaults  ->  Company file (published, central)  ->  Project (embedded)
    ///
    /// Per-block override: if the project defines a block it wins for that block
    /// (list blocks only when they hold rows); otherwise the company file's copy of
    /// that block is used; otherwise the default stands.
    /// </summary>
    public static class AuditRulesetCache
    {
        // last successfully loaded company file
        static AuditRuleset _company;
        static string _companyPath;
        static DateTime _companyWriteTime; // UTC write time of the loaded file
        static readonly object _lock = new object();

        // ---------------- company file: load / reload -------------------

        public static string CompanyPath
        {
            get { lock (_lock) return _companyPath ?? StringTable.cv(); }
        }

        public static bool HasCompanyRuleset
        {
            get { lock (_lock) return _company != null; }
        }

        /// <summary>Load the company rules file (explicit path, e.g. after Import or on first run).</summary>
        public static bool TryLoadCompanyFile(string path, out string error)
        {
            error = null;
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) { error = StringTable.StringAt580(); return false; }
                string xml = File.ReadAllText(path);
                var r = RulesetSerializer.Deserialize(xml, out string perr);
                // A parse failure leaves the previously loaded ruleset and the remembered path in
                // place.
                if (r == null) { error = perr ?? StringTable.StringAt581(); return false; }
                lock (_lock)
                {
                    _company = r;
                    _companyPath = path;
                    _companyWriteTime = File.GetLastWriteTimeUtc(path);
                }
                // The path is remembered only after a successful parse, so refreshes never chase a
                // file that failed to load.
                UserSettings.SetValue(StringTable.StringAt582(), path);
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>Create/overwrite the company rules file from the given (or default) ruleset.</summary>
        public static bool TrySaveCompanyFile(AuditRuleset rules, string path, out string error)
        {
            error = null;
            try
            {
                // The cache holds a clone, so the SavedUtc stamp and later edits never reach the
                // caller's object.
                var r = (rules ?? AuditRuleset.Defaults()).Clone();
                r.SavedUtc = DateTime.UtcNow;
                // The file is written before the cache is updated. If the write throws, the cache
                // and the remembered path keep their previous values.
                File.WriteAllText(path, RulesetSerializer.Serialize(r));
                lock (_lock)
                {
                    _company = r;
                    _companyPath = path;
                    _companyWriteTime = File.GetLastWriteTimeUtc(path);
                }
                UserSettings.SetValue(StringTable.StringAt582(), path);
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        /// <summary>Drop any loaded company rules.</summary>
        public static void ClearCompanyRuleset()
        {
            // The remembered path in user settings is left as is, so the next refresh loads that
            // file again if it still exists.
            lock (_lock) { _company = null; _companyPath = null; }
        }

        /// <summary>
        /// Re-read the remembered company file if it changed on disk since we last loaded it.
        /// Cheap to call before any audit or settings load.
        /// </summary>
        public static void RefreshCompanyRuleset()
        {
            try
            {
                string remembered = UserSettings.GetValue(StringTable.StringAt582(), StringTable.cv());
                // With no remembered path, the cache is left untouched.
                if (string.IsNullOrWhiteSpace(remembered)) return;

                DateTime disk;
                lock (_lock)
                {
                    // If the loaded file has vanished, the cache is dropped before the remembered
                    // path is checked. If the remembered file is also gone, no company rules
                    // remain.
                    if (_companyPath != null && !File.Exists(_companyPath))
                    {
                        // loaded file was removed
                        _company = null;
                        _companyPath = null;
                    }
                }

                // Load from the remembered location (authoritative over a stale _companyPath)
                if (!File.Exists(remembered)) return;
                disk = File.GetLastWriteTimeUtc(remembered);

                lock (_lock)
                {
                    // Paths are compared case-insensitively, so a remembered path that differs
                    // from the loaded one only in letter case counts as the same file.
                    bool sameFile = string.Equals(_companyPath, remembered, StringComparison.OrdinalIgnoreCase);
                    // Reload unless this exact file is already loaded with the same write time.
                    // Any difference in time, older or newer, triggers a reload.
                    if (_company != null && sameFile && disk == _companyWriteTime)
                        return; // unchanged
                }

                // The result is ignored. A failed parse keeps whatever ruleset was loaded before,
                // even one from a different path.
                TryLoadCompanyFile(remembered, out _);
            }
            catch { /* best-effort */ }
        }

        // ---------------- merge (defaults + company + project) ----------

        public static AuditRuleset BuildAuditRuleset(Document doc, out MergeReport report)
        {
            report = new MergeReport();
            RefreshCompanyRuleset();
            AuditRuleset company;
            lock (_lock)
            {
                // The merge works on a private clone taken under the lock, so a concurrent reload
                // cannot change it midway. The flag and path read inside the same lock describe
                // that same snapshot.
                company = _company?.Clone();
                report.CompanyFileFound = _company != null;
                report.CompanyPath = _companyPath ?? StringTable.cv();
            }

            AuditRuleset project = null;
            if (doc != null)
            {
                string perr;
                string json = RulesetStorage.ReadRuleset(doc, out perr);
                // Storage and parse errors become warnings rather than failures. The project layer
                // is then treated as absent and company or default rules apply.
                if (!string.IsNullOrEmpty(perr))
                    report.Warnings.Add(StringTable.StringAt583() + perr);
                if (!string.IsNullOrEmpty(json))
                {
                    string derr;
                    project = RulesetSerializer.Deserialize(json, out derr);
                    if (project == null && !string.IsNullOrEmpty(derr))
                        report.Warnings.Add(StringTable.StringAt584() + derr);
                }
            }
            report.ProjectRulesFound = project != null;

            var eff = MergeLayers(AuditRuleset.Defaults(), company, project, report);

            // attach per-block source map for UI / reports
            eff.BlockSource = new Dictionary<string, RuleBlockSource>(report.Blocks, StringComparer.OrdinalIgnoreCase);
            return eff;
        }

        /// <summary>
        /// A block counts as defined only when its layer gives usable content. Checks, ProjectInfo
        /// and WorksetMap need at least one row. Codes needs one rule that is enabled or has format
        /// sections. ModelChecker must be IsSet. Coordinates, Envelope, Naming and Scope win
        /// whenever the object is non-null. Title and Organisation come from the project if
        /// present, else the company, whatever their values.
        /// </summary>
        static AuditRuleset MergeLayers(AuditRuleset dflt, AuditRuleset com, AuditRuleset proj, MergeReport report)
        {
            // Defaults are cloned as the base, so any block that neither layer defines keeps its
            // default value.
            var r = dflt.Clone();

            // -------- Checks (toggles) --------
            AssignBlock(report, StringTable.StringAt464(),
                proj != null && proj.Checks.Count > 0 ? proj.Checks : null,
                com != null  && com.Checks.Count > 0  ? com.Checks  : null,
                list => r.Checks = list.Select(c => new CheckToggle { Key = c.Key, Enabled = c.Enabled, Severity = c.Severity }).ToList());

            // -------- Naming / Workset / Loadable families (CodeRule) --------
            AssignBlock(report, StringTable.StringAt468(),
                proj != null && proj.Codes.Any(c => c.Enabled || c.Format.SectionCount > 0) ? proj.Codes : null,
                com != null && com.Codes.Any(c => c.Enabled || c.Format.SectionCount > 0) ? com.Codes : null,
                list => r.Codes = list.Select(c => c.Clone()).ToList());

            // -------- Project info expected --------
            AssignBlock(report, StringTable.StringAt469(),
                proj != null && proj.ProjectInfo.Count > 0 ? proj.ProjectInfo : null,
                com != null && com.ProjectInfo.Count > 0 ? com.ProjectInfo : null,
                list => r.ProjectInfo = list.Select(e => e.Clone()).ToList());

            // -------- Coordinates --------
            AssignBlock(report, StringTable.StringAt475(), proj?.Coordinates, com?.Coordinates,
                coords => r.Coordinates = coords.Clone());

            // -------- Envelope --------
            AssignBlock(report, StringTable.StringAt510(), proj?.Envelope, com?.Envelope,
                env => r.Envelope = env.Clone());

            // -------- Naming regex --------
            AssignBlock(report, StringTable.StringAt518(), proj?.Naming, com?.Naming,
                nm => r.Naming = nm.Clone());

            // -------- Workset map (project wins only when non-empty) --------
            AssignBlock(report, StringTable.StringAt489(),
                proj != null && proj.WorksetMap != null && proj.WorksetMap.Count > 0 ? proj.WorksetMap : null,
                com != null  && com.WorksetMap != null  && com.WorksetMap.Count > 0  ? com.WorksetMap  : null,
                maps => r.WorksetMap = maps.Select(e => e.Clone()).ToList());

            // -------- In-app Model Checker tool --------
            AssignBlock(report, StringTable.StringAt492(),
                proj != null && proj.ModelChecker != null && proj.ModelChecker.IsSet ? proj.ModelChecker : null,
                com != null  && com.ModelChecker != null  && com.ModelChecker.IsSet  ? com.ModelChecker  : null,
                m => r.ModelChecker = m.Clone());

            // -------- Scope (project files to audit) --------
            AssignBlock(report, StringTable.StringAt528(), proj?.Scope, com?.Scope,
                sc => r.Scope = sc.Clone());

            // -------- meta passthrough --------
            if (proj != null) { r.Title = proj.Title; r.Organisation = proj.Organisation; }
            else if (com != null) { r.Title = com.Title; r.Organisation = com.Organisation; }

            return r;
        }

        /// <summary>List blocks: project wins only if it has rows; else company; else default.</summary>
        static void AssignBlock<T>(MergeReport report, string key,
            List<T> projList, List<T> companyList, Action<List<T>> apply)
        {
            // Each key gets exactly one source entry per merge. The apply callbacks copy elements,
            // so the result does not share rows with either layer.
            if (projList != null) { apply(projList); report.Blocks[key] = RuleBlockSource.Project; return; }
            if (companyList != null) { apply(companyList); report.Blocks[key] = RuleBlockSource.Company; return; }
            report.Blocks[key] = RuleBlockSource.Default;  // keep default already in r
        }

        static void AssignBlock<T>(MergeReport report, string key,
            T projObj, T companyObj, Action<T> apply) where T : class
        {
            if (projObj != null) { apply(projObj); report.Blocks[key] = RuleBlockSource.Project; return; }
            if (companyObj != null) { apply(companyObj); report.Blocks[key] = RuleBlockSource.Company; return; }
            report.Blocks[key] = RuleBlockSource.Default;
        }

        /// <summary>Human‑readable summary of what the active rules are doing for a document.</summary>
        public static string DescribeCompanyRuleset(Document doc)
        {
            RefreshCompanyRuleset();
            // This only checks that a stored project ruleset exists; it does not parse it the way
            // BuildAuditRuleset does.
            bool hasProject = doc != null && RulesetStorage.HasRuleset(doc);
            bool hasCompany; string cp;
            lock (_lock) { hasCompany = _company != null; cp = _companyPath ?? StringTable.cv(); }

            if (hasProject && hasCompany) return StringTable.StringAt585() + Short(cp);
            if (hasProject) return StringTable.StringAt586();
            if (hasCompany) return StringTable.StringAt587() + Short(cp);
            return StringTable.StringAt588();
        }

        static string Short(string path)
        {
            // Falls back to the full path if it cannot be reduced to a file name.
            try { return Path.GetFileName(path); } catch { return path; }
        }
    }
}
