using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    /// <summary>
    /// Represents a Revit view in the rename list.
    ///
    /// NewName is computed as:
    ///   {MajorAbbr}-{SubMinorAbbr}-{LevelSegment}-{OriginalName}
    /// or, for views dependent on a scope box:
    ///   {MajorAbbr}-{SubMinorAbbr}-{LevelSegment}-{ScopeBoxName}
    ///
    /// The user can override the whole name manually via ManualNewName.
    /// </summary>
    public class ViewItem : INotifyPropertyChanged
    {
        public View RevitView { get; }
        public ElementId ViewId { get; }

        // Per-view type label shown in Column 1 (blue fill) so the user can
        // tell rows apart at a glance when the Views tab is filtered down.
        public string ViewTypeName { get; }

        public string OriginalName { get; }

        // Raw strings from the three rename-group parameters, captured at construction.
        public string MajorGroupRaw    { get; }
        public string MinorGroupRaw    { get; }
        public string SubMinorGroupRaw { get; }

        // ── Abbreviations ──────────────────────────────────────────────
        public string MajorAbbr    { get; set; }   // Major Group without numeric prefix
        public string SubMinorAbbr { get; set; }   // Minor + Sub-Minor groups

        // ── IsDependentWithScopeBox approach ─────────────────────────────────────────
        // For views tied to a scope box, the scope box's name replaces the
        // original view name after the {Major}-{SubMinor}-{Level}- prefix.
        public bool   IsDependentWithScopeBox { get; set; }
        public string ScopeBoxName   { get; set; }

        // ── Include checkbox ───────────────────────────────────────────
        private bool _isIncluded = true;
        public bool IsIncluded
        {
            get => _isIncluded;
            set
            {
                _isIncluded = value;
                OnPropertyChanged(nameof(IsIncluded));
                OnPropertyChanged(nameof(StatusText));
            }
        }

        // ── Level segment (auto from active Level, manual override) ───
        private string _levelSegment;
        public string LevelSegment
        {
            get => _levelSegment;
            set
            {
                _levelSegment = value;
                OnPropertyChanged(nameof(LevelSegment));
                OnPropertyChanged(nameof(NewName));
                OnPropertyChanged(nameof(IsMapped));
                OnPropertyChanged(nameof(StatusText));
            }
        }

        // ── Manual name editing — when non-null this is used as the
        //    target name directly, bypassing the auto-derived
        //    NewName. ───────
        private string _manualNewName;
        public string ManualNewName
        {
            get => _manualNewName;
            set
            {
                // Blank input clears the override to null; other input is stored trimmed, so "  X
                // " and "X" behave the same.
                _manualNewName = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                OnPropertyChanged(nameof(ManualNewName));
                OnPropertyChanged(nameof(NewName));
                OnPropertyChanged(nameof(IsMapped));
                OnPropertyChanged(nameof(StatusText));
            }
        }

        // ── Computed new name ─────────────────────────────────────────
        public string NewName
        {
            get
            {
                // Manual rename wins if the user typed something — useful for
                // cases where the auto-derived name is wrong.
                if (!string.IsNullOrWhiteSpace(_manualNewName))
                    return Sanitize(_manualNewName);

                // All three segments are required. The constructor sets only MajorAbbr, so a
                // caller must assign SubMinorAbbr and LevelSegment before an auto name exists. A
                // manual name is sanitised too, so the stored override can differ from the name
                // applied.
                if (string.IsNullOrWhiteSpace(MajorAbbr) ||
                    string.IsNullOrWhiteSpace(SubMinorAbbr) ||
                    string.IsNullOrWhiteSpace(LevelSegment))
                    return null;

                var parts = $"{MajorAbbr}-{SubMinorAbbr}-{LevelSegment}-";

                // Tested before the prefix check, so a dependent view always gets prefix plus
                // scope box name. A blank ScopeBoxName falls back to the original name.
                if (IsDependentWithScopeBox && !string.IsNullOrWhiteSpace(ScopeBoxName))
                    return Sanitize(parts + ScopeBoxName);

                // If the current OriginalName already defines PELBEZA segments, 
                // do not prepend them again (prevents 
                // double-prepending on QA re-runs).
                if (OriginalName.StartsWith(parts, System.StringComparison.Ordinal))
                    return Sanitize(OriginalName);

                // Prefix "AR-PL-L01-" with original "Floor Plan" gives "AR-PL-L01-Floor Plan". An
                // original that already starts with that exact prefix is only sanitised.
                return Sanitize(parts + OriginalName);
            }
        }

        // Remove restricted Revit naming characters and clean up double spaces
        private static string Sanitize(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            // Each listed character is deleted, not replaced, so "Plan [A]" becomes "Plan A".
            string[] invalid = new[] { "{", "}", "[", "]", "|", ";", "?", "`", "~", "<", ">" };
            foreach (var ch in invalid) name = name.Replace(ch, "");
            while (name.Contains("  ")) name = name.Replace("  ", " ");
            // Spaces are collapsed after the deletions because removing a character between spaces
            // leaves a double space: "A | B" becomes "A  B", then "A B".
            return name.Trim();
        }

        // ── Status helpers ─────────────────────────────────────────────
        public bool IsMapped =>
            !string.IsNullOrWhiteSpace(NewName);

        /// <summary>
        /// Ordinal comparison: any change made by Sanitize keeps the row from reading "Already
        /// Correct".
        /// </summary>
        public bool IsAlreadyCompliant =>
            IsMapped && string.Equals(OriginalName, NewName, System.StringComparison.Ordinal);

        public string StatusText
        {
            get
            {
                if (!IsIncluded) return "Skipped";
                // A non-blank manual name always makes IsMapped true, so "Incomplete" only applies
                // to auto-derived names. A manual name equal to the original still reports
                // "Already Correct".
                if (string.IsNullOrWhiteSpace(_manualNewName) && !IsMapped) return "Incomplete";
                if (IsAlreadyCompliant) return "Already Correct";
                return string.IsNullOrWhiteSpace(_manualNewName) ? "Ready" : "Manual";
            }
        }

        // ── Constructor ────────────────────────────────────────────────
        public ViewItem(View view)
        {
            RevitView    = view;
            ViewId       = view.Id;
            OriginalName = view.Name;
            ViewTypeName = view.ViewType.ToString();

            // Capture the raw string value of each rename-group parameter.
            MajorGroupRaw    = GetParamString(view, "Major Group");
            MinorGroupRaw    = GetParamString(view, "Minor Group");
            SubMinorGroupRaw = GetParamString(view, "Sub-Minor Group");

            MajorAbbr    = StripNumericPrefix(MajorGroupRaw);
        }

        // ── Parameter reader ──────────────────────────────────────────
        private static string GetParamString(View view, string paramName)
        {
            try
            {
                var p = view.LookupParameter(paramName);
                // Returns "" rather than null for missing, unset or non-string parameters, so
                // later string checks never see null.
                return p != null && p.HasValue ? p.AsString()?.Trim() ?? "" : "";
            }
            catch { return ""; }
        }

        // ── Helpers ───────────────────────────────────────────────────

        /// <summary>
        /// Strips a leading numeric segment like "20-" from a Group value
        /// and returns only the meaningful abbreviation part.
        /// e.g. "20-CLASSROOM" → "CLASSROOM"
        ///      "PELBEZA"        → "PELBEZA"
        /// </summary>
        public static string StripNumericPrefix(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            // Only the first '-' counts: "20-A-B" gives "A-B".
            int dash = value.IndexOf('-');
            // dash > 0 needs a non-empty prefix and dash < Length - 1 needs text after it, so "-X"
            // and "20-" come back only trimmed.
            if (dash > 0 && dash < value.Length - 1)
            {
                // Check prefix is numeric
                string prefix = value.Substring(0, dash);
                int dummy;
                // int.TryParse also accepts a leading sign and surrounding spaces, so "+20-X"
                // gives "X", while "A1-X" is kept whole.
                if (int.TryParse(prefix, out dummy))
                    return value.Substring(dash + 1).Trim();
            }
            return value.Trim();
        }

        // ── INotifyPropertyChanged ─────────────────────────────────────
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
