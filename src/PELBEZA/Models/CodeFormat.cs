using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PELBEZA.Models
{
    /// <summary>
    /// The outcome of testing one value against a code format: whether it
    /// matches, and if not, what is wrong section by section.
    /// </summary>
    public sealed class CodeMatchResult
    {
        /// <summary>True when nothing at all is wrong.</summary>
        public bool IsMatch { get; internal set; }

        /// <summary>What kind of result this is.</summary>
        public CodeMatchOutcome Outcome { get; internal set; }

        /// <summary>How many sections the standard expects.</summary>
        public int ExpectedSections { get; internal set; }

        /// <summary>How many the value actually has.</summary>
        public int FoundSections { get; internal set; }

        /// <summary>Per-section problems, in order.</summary>
        public List<CodeSectionIssue> Issues { get; internal set; }

        /// <summary>The value that was tested.</summary>
        public string Value { get; internal set; }

        internal CodeMatchResult()
        {
            // Starts empty so Headline can count issues on every outcome without a null check.
            Issues = new List<CodeSectionIssue>();
        }

        /// <summary>
        /// One plain-English line saying what is wrong, ready to show in a
        /// window without further work.
        /// </summary>
        public string Headline
        {
            get
            {
                // WrongValue and WrongShape have no case of their own and fall through to the
                // per-issue text under default.
                switch (Outcome)
                {
                    case CodeMatchOutcome.Match:
                        return "Matches the standard.";
                    case CodeMatchOutcome.NoFormat:
                        return "No format has been set for this code yet.";
                    case CodeMatchOutcome.Empty:
                        return "Blank.";
                    case CodeMatchOutcome.WrongSectionCount:
                        return "Has " + FoundSections + " section"
                               + (FoundSections == 1 ? "" : "s")
                               + ", your standard has " + ExpectedSections + ".";
                    case CodeMatchOutcome.PatternTimeout:
                        return "A pattern took too long to test and was abandoned.";
                    default:
                        if (Issues.Count == 1)
                            return Issues[0].ToString();
                        if (Issues.Count > 1)
                            return Issues.Count + " sections do not match: "
                                   + string.Join("; ", Issues.Select(i => i.ToString()).ToArray());
                        return "Does not match the standard.";
                }
            }
        }
    }

    /// <summary>
    /// A CodeFormat made ready to test values against, quickly.
    ///
    /// The patterns are compiled ONCE here rather than on every value - a
    /// schedule can hold tens of thousands of rows, and building a regex per
    /// row would freeze Revit. Also holds the timeout, so one pathological
    /// pattern cannot hang the whole run.
    /// </summary>
    public sealed class CompiledCodeFormat
    {
        /// <summary>
        /// Passed to every Regex built below, so a match running longer than this throws
        /// RegexMatchTimeoutException instead of blocking.
        /// </summary>
        public static readonly System.TimeSpan PatternTimeout =
            System.TimeSpan.FromMilliseconds(50);

        private readonly CodeFormat _format;
        /// <summary>
        /// Keyed by section Index, not list position. Sections without an entry here are not
        /// pattern-tested.
        /// </summary>
        private readonly Dictionary<int, Regex> _patterns = new Dictionary<int, Regex>();
        private readonly List<CodeSection> _sections;
        private readonly List<string> _errors;

        /// <summary>
        /// Sections are tested in this list's order against the split parts, so the list must
        /// follow the order they are written in. Any entry in errors makes IsValid false.
        /// </summary>
        internal CompiledCodeFormat(CodeFormat format, List<CodeSection> ordered, List<string> errors)
        {
            _format = format;
            _sections = ordered ?? new List<CodeSection>();
            _errors = errors ?? new List<string>();

            foreach (var s in _sections)
            {
                if (s.Kind != SectionKind.Pattern || string.IsNullOrWhiteSpace(s.PatternText))
                    continue;
                // An invalid pattern makes the Regex constructor throw ArgumentException. Catching
                // it here lets the remaining sections still compile.
                try
                {
                    var opts = s.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase;
                    _patterns[s.Index] = new Regex(CodeFormat.Anchor(s.PatternText), opts, PatternTimeout);
                }
                catch (System.ArgumentException)
                {
                    // Left out; the section is then not tested against a pattern.
                }
            }
        }

        /// <summary>
        /// Needs no errors and at least one section. Match and TryRepair both give up early when
        /// this is false.
        /// </summary>
        public bool IsValid { get { return _errors.Count == 0 && _sections.Count > 0; } }
        public List<string> Errors { get { return _errors; } }
        public CodeFormat Format { get { return _format; } }
        public int ExpectedSections { get { return _sections.Count; } }

        // ---------------------------------------------------------------
        // Splitting
        // ---------------------------------------------------------------

        /// <summary>
        /// Splits a value the way the format says it should be written.
        ///
        /// When every gap uses the same separator this is a simple split.
        /// When gaps differ - say "-" after the discipline but "" between the
        /// digits - it walks along looking for each separator in turn, so the
        /// two kinds do not get mixed up.
        /// </summary>
        public List<string> Split(string value)
        {
            var result = new List<string>();
            if (value == null) return result;

            var seps = new List<string>();
            // One separator per gap: n sections give n-1 entries, each looked up by the section's
            // Index.
            for (int i = 0; i < _sections.Count - 1; i++)
                seps.Add(_format.SeparatorAfter(_sections[i].Index));

            var distinct = seps.Distinct().ToList();

            // One separator used everywhere: plain split.
            if (distinct.Count <= 1)
            {
                // With one section there are no gaps, so the format's general separator decides
                // the split, or "-" when that is null.
                var s = distinct.Count == 1 ? distinct[0] : (_format.Separator ?? "-");
                // An empty separator cannot split anything, so the whole value is one part.
                if (string.IsNullOrEmpty(s)) { result.Add(value); return result; }
                // StringSplitOptions.None keeps empty parts, so "M--01" gives three parts with a
                // blank middle. Check reports that blank when the section is required.
                return value.Split(new[] { s }, System.StringSplitOptions.None).ToList();
            }

            // Gaps differ: find each separator in turn.
            int from = 0;
            // A separator that is not found ends the walk, and the rest of the value becomes the
            // last part. With "-" then "/", "M-01/A" gives M, 01, A, but "M-01" gives only M, 01.
            for (int g = 0; g < seps.Count; g++)
            {
                if (seps[g].Length == 0)
                {
                    var sec = _sections[g];
                    if (sec.LengthMode != LengthMode.Exact || from + sec.MinLength > value.Length) break;
                    result.Add(value.Substring(from, sec.MinLength));
                    from += sec.MinLength;
                    continue;
                }
                int idx = value.IndexOf(seps[g], from, System.StringComparison.Ordinal);
                if (idx < 0) break;
                result.Add(value.Substring(from, idx - from));
                from = idx + seps[g].Length;
            }
            result.Add(value.Substring(System.Math.Min(from, value.Length)));
            return result;
        }

        // ---------------------------------------------------------------
        // Testing
        // ---------------------------------------------------------------

        /// <summary>
        /// Tests one value and says, section by section, whether it matches.
        /// </summary>
        public CodeMatchResult Match(string value)
        {
            var res = new CodeMatchResult
            {
                Value = value,
                ExpectedSections = _sections.Count,
            };

            // An invalid format is reported ahead of a blank value, so a blank value under a
            // broken format reads "No format has been set".
            if (!IsValid)         { res.Outcome = CodeMatchOutcome.NoFormat; return res; }
            if (string.IsNullOrWhiteSpace(value)) { res.Outcome = CodeMatchOutcome.Empty; return res; }

            var parts = Split(value);
            res.FoundSections = parts.Count;

            // A missing OPTIONAL section is fine - that is what makes one
            // format able to cover a numbered group and an unnumbered one.
            int required = _sections.Count(s => s.Required);
            // Parts pair with sections by position, so when a value is short the sections left
            // unchecked are always the trailing ones. With four sections of which three are
            // required, three or four parts pass and two or five fail.
            bool countOk = parts.Count == _sections.Count
                        || (parts.Count >= required && parts.Count <= _sections.Count);
            if (!countOk)
            {
                res.Outcome = CodeMatchOutcome.WrongSectionCount;
                return res;
            }

            // Stays true only while every issue comes from a vocabulary list. Any other kind of
            // problem turns the outcome into WrongShape.
            bool vocabOnly = true;
            for (int i = 0; i < parts.Count && i < _sections.Count; i++)
            {
                var issue = Check(_sections[i], parts[i]);
                if (issue == null) continue;
                // Returning here keeps the issues found so far but leaves later sections
                // unchecked. The Headline then shows only the timeout message.
                if (issue.IsTimeout)
                {
                    // One bad pattern must not stop the rest of a run.
                    res.Outcome = CodeMatchOutcome.PatternTimeout;
                    res.Issues.Add(issue);
                    return res;
                }
                if (!issue.IsVocabulary) vocabOnly = false;
                res.Issues.Add(issue);
            }

            if (res.Issues.Count == 0)
            {
                res.IsMatch = true;
                res.Outcome = CodeMatchOutcome.Match;
            }
            else
            {
                res.Outcome = vocabOnly ? CodeMatchOutcome.WrongValue : CodeMatchOutcome.WrongShape;
            }
            return res;
        }

        internal const string VocabProblem = "not one of the allowed values";

        private CodeSectionIssue Check(CodeSection s, string part)
        {
            // A null part is treated as blank.
            var found = part ?? "";
            var cmp = s.MatchCase ? System.StringComparison.Ordinal
                                  : System.StringComparison.OrdinalIgnoreCase;

            // A blank optional section passes before the length rules run, so they never apply to
            // it. Each section yields at most one issue: the first check that fails.
            if (found.Length == 0)
            {
                if (!s.Required) return null;
                return Issue(s, found, "is empty", null);
            }

            // Length, before anything cares what the characters are.
            if (s.LengthMode == LengthMode.Exact && found.Length != s.MinLength)
                return Issue(s, found,
                    "is " + found.Length + " characters, expected " + s.MinLength, null);

            if (s.LengthMode == LengthMode.Range &&
                (found.Length < s.MinLength || found.Length > s.MaxLength))
                return Issue(s, found,
                    "is " + found.Length + " characters, expected "
                    + s.MinLength + " to " + s.MaxLength, null);

            switch (s.Kind)
            {
                case SectionKind.Digits:
                    if (!found.All(char.IsDigit))
                        return Issue(s, found, "should be digits only", null);
                    // A range only means something for a number, so this clause
                    // only runs for digits - not for letters or mixed.
                    int num;
                    // Both bounds are inclusive: with 1 to 99, "00" is reported and "99" passes.
                    if (s.HasValueRange && int.TryParse(found, out num)
                        && (num < s.MinValue || num > s.MaxValue))
                        return Issue(s, found,
                            "is outside " + s.MinValue + " to " + s.MaxValue, null);
                    break;

                case SectionKind.Letters:
                    if (!found.All(char.IsLetter))
                        return Issue(s, found, "should be letters only", null);
                    break;

                case SectionKind.AlphaNumeric:
                    if (!found.All(char.IsLetterOrDigit))
                        return Issue(s, found, "should be letters and digits only", null);
                    break;

                case SectionKind.Literal:
                    // A null literal is compared as an empty string, and the literal itself is
                    // offered as the suggestion.
                    if (!string.Equals(found, s.LiteralValue ?? "", cmp))
                        return Issue(s, found,
                            "should be exactly '" + s.LiteralValue + "'",
                            s.LiteralValue);
                    break;

                case SectionKind.List:
                    // An exact hit under the section's case rule is tried first. Failing that, the
                    // first entry equal when case and surrounding spaces are ignored becomes the
                    // suggestion; when several qualify, list order decides.
                    if (s.HasVocabulary && !s.Values.Any(v => string.Equals((v.Code ?? ""), found, cmp)))
                    {
                        var close = s.Values.FirstOrDefault(v => string.Equals(
                            (v.Code ?? "").Trim(), found.Trim(),
                            System.StringComparison.OrdinalIgnoreCase));
                        var iss = Issue(s, found, VocabProblem, close == null ? null : close.Code);
                        // Lets Match tell a wrong list entry (WrongValue) from a malformed section
                        // (WrongShape).
                        iss.IsVocabulary = true;
                        return iss;
                    }
                    break;

                case SectionKind.Pattern:
                    Regex rx;
                    // The timeout count lives on this instance and is never reset. After three
                    // timeouts, every pattern section passes untested for as long as this compiled
                    // format is used. A pattern section whose regex failed to compile also passes.
                    if (_patterns.TryGetValue(s.Index, out rx) && _timeouts < TimeoutGiveUp)
                    {
                        try
                        {
                            if (!rx.IsMatch(found))
                                return Issue(s, found, "does not match the pattern", null);
                        }
                        catch (RegexMatchTimeoutException)
                        {
                            // A pattern that takes 50 ms to answer is almost always
                            // one that cannot answer at all. After a few of these,
                            // patterns are no longer tested.
                            _timeouts++;
                            var th = Issue(s, found, TimeoutProblem, null);
                            th.IsTimeout = true;
                            return th;
                        }
                    }
                    break;
            }
            return null;
        }

        private const int TimeoutGiveUp = 3;

        private int _timeouts;
        internal const string TimeoutProblem = "the pattern took too long to test";

        /// <summary>
        /// The problem text leads with the value in quotes, for example "'7' is 1 characters,
        /// expected 2".
        /// </summary>
        private static CodeSectionIssue Issue(CodeSection s, string found, string problem, string suggestion)
        {
            return new CodeSectionIssue
            {
                Index = s.Index,
                Name = s.Name,
                Found = found,
                Problem = "'" + found + "' " + problem,
                Suggestion = suggestion,
            };
        }

        // ---------------------------------------------------------------
        // Repairing
        // ---------------------------------------------------------------

        /// <summary>
        /// Repairs a value whose problems are unambiguous, and returns the
        /// fixed value through <paramref name="fixedValue"/>. Returns false
        /// when nothing was changed - either it was already right, or the fix
        /// would need someone to decide something.
        ///
        /// What counts as unambiguous:
        ///   - A wrong entry where a vocabulary is in use, when an entry
        ///     differs from it only in letter case or surrounding spaces.
        ///   - A number gone a digit short, where the section is a fixed
        ///     width: "7" becomes "07".
        ///   - A stray separator at either end.
        /// What is NOT touched: any regular expression - there is no way to
        /// work out what a pattern was meant to accept.
        /// </summary>
        public bool TryRepair(string value, out string fixedValue, out string reason)
        {
            fixedValue = null;
            reason = null;

            if (!IsValid || string.IsNullOrWhiteSpace(value)) return false;

            // Whitespace at the ends is never intentional.
            var trimmed = value.Trim();

            // A value that is just "01-" or "-01" is a half-built tag, not a
            // mark. Keep the stripped form only when removing the separator
            // leaves something that already is a complete, valid tag.
            var sep = _format.Separator ?? "-";
            // Trim removes every character of the separator from both ends, however many times it
            // occurs: with "-", "--M-01-" becomes "M-01". The stripped form is kept only when it
            // matches in full.
            if (!string.IsNullOrEmpty(sep) && (trimmed.StartsWith(sep) || trimmed.EndsWith(sep)))
            {
                var unwrapped = trimmed.Trim(sep.ToCharArray());
                if (Match(unwrapped).IsMatch)
                {
                    fixedValue = unwrapped;
                    reason = "Removed a stray '" + sep + "'.";
                    return true;
                }
                // Otherwise fall through: the per-section fixes below still get
                // their turn.
            }

            var parts = Split(trimmed);
            // The split runs on the value with any stray separator still in it. Only a value with
            // exactly one part per section is repaired, so one that omits optional sections is
            // left alone.
            if (parts.Count != _sections.Count) return false;   // too far off to repair safely

            var list = parts.ToList();
            var reasons = new List<string>();

            for (int i = 0; i < _sections.Count; i++)
            {
                var s = _sections[i];
                var part = list[i] ?? "";

                // A number a digit short of a fixed width: pad it.
                if (s.Kind == SectionKind.Digits
                    && s.LengthMode == LengthMode.Exact
                    && part.Length > 0 && part.Length < s.MinLength
                    && part.All(char.IsDigit))
                {
                    // With a width of 2, "7" becomes "07". The value range is not checked here;
                    // the final Match catches a padded number that is out of range.
                    list[i] = part.PadLeft(s.MinLength, '0');
                    reasons.Add("padded section " + s.Index + " to " + s.MinLength + " digits");
                    // Each section gets at most one fix per run.
                    continue;
                }

                // An entry with a case-insensitive match in the list.
                if (s.Kind == SectionKind.List && s.HasVocabulary)
                {
                    var cmp = System.StringComparison.OrdinalIgnoreCase;
                    if (!s.Values.Any(v => string.Equals(v.Code ?? "", part,
                            s.MatchCase ? System.StringComparison.Ordinal : cmp)))
                    {
                        var hit = s.Values.FirstOrDefault(v =>
                            string.Equals((v.Code ?? "").Trim(), part.Trim(), cmp));
                        if (hit != null)
                        {
                            // The entry's code is used exactly as it is stored in the list.
                            list[i] = hit.Code;
                            reasons.Add("corrected section " + s.Index + " to '" + hit.Code + "'");
                        }
                    }
                }
            }

            // No fix found means false, whether the value was already right or is wrong in a way
            // this cannot repair.
            if (reasons.Count == 0) return false;

            // Rebuild with the format's own separators, then prove it now
            // matches. If it still does not, give up rather than guess more.
            var sb = new System.Text.StringBuilder();
            // Each gap gets its own separator, so mixed separators land back where the format puts
            // them.
            for (int i = 0; i < list.Count; i++)
            {
                sb.Append(list[i]);
                if (i < list.Count - 1) sb.Append(_format.SeparatorAfter(_sections[i].Index));
            }
            var candidate = sb.ToString();
            // Any problem the fixes above did not touch makes this fail, and then every fix is
            // thrown away, not just the unhelpful ones.
            if (!Match(candidate).IsMatch) return false;

            fixedValue = candidate;
            // Only the first reason is spelled out: "padded section 2 to 2 digits" plus one other
            // becomes "Padded section 2 to 2 digits and 1 more."
            reason = char.ToUpperInvariant(reasons[0][0]) + reasons[0].Substring(1)
                   + (reasons.Count > 1 ? " and " + (reasons.Count - 1) + " more" : "") + ".";
            return true;
        }
    }
}
