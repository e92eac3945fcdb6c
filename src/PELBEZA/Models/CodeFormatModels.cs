using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PELBEZA.Models
{
    /// <summary>
    /// What one section of a code is allowed to be.
    /// </summary>
    public enum SectionKind
    {
        /// <summary>
        /// Any is the enum's default, so a new section accepts anything until its Kind is set.
        /// </summary>
        Any,          // letters, digits or both
        Digits,       // 0-9 only
        Letters,      // A-Z only
        AlphaNumeric, // A-Z and 0-9 mixed
        Literal,      // must be exactly one specific value
        List,         // must be one of a short list of values
        Pattern       // a regex the whole section must match
    }

    public enum LengthMode
    {
        Any,    // no length check
        /// <summary>
        /// Exact reads MinLength only, and Compile rejects it at 0 or below.
        /// </summary>
        Exact,  // exactly MinLength characters
        /// <summary>
        /// Compile reports an error when MinLength is above MaxLength.
        /// </summary>
        Range   // MinLength to MaxLength inclusive
    }

    /// <summary>
    /// One "part" of a code format - what it holds and how long it must be.
    /// </summary>
    public class CodeSection
    {
        /// <summary>1-based position of the section in the code.</summary>
        public int Index { get; set; }

        public string Name { get; set; }
        public SectionKind Kind { get; set; }

        /// <summary>Used when Kind == Literal.</summary>
        public string LiteralValue { get; set; }

        /// <summary>Used when Kind == Pattern. A whole-section regex, e.g. [A-Z]{2} or BLDG|ZONE1.</summary>
        public string PatternText { get; set; }

        public LengthMode LengthMode { get; set; }
        public int MinLength { get; set; }
        public int MaxLength { get; set; }

        /// <summary>Optional numeric bounds for Digits sections, e.g. HD 1-21.</summary>
        public bool HasValueRange { get; set; }
        /// <summary>
        /// MinValue and MaxValue apply only while HasValueRange is set. Compile rejects a minimum
        /// above the maximum.
        /// </summary>
        public int MinValue { get; set; }
        public int MaxValue { get; set; }

        public bool MatchCase { get; set; }

        /// <summary>
        /// The separator used between THIS section and the next. Blank falls back to the
        /// format's own separator. Lets a format declare mixed separators honestly.
        /// </summary>
        public string SeparatorAfter { get; set; }

        /// <summary>
        /// The allowed codes, when Kind == List.
        /// </summary>
        public List<SegmentValue> Values { get; set; } = new List<SegmentValue>();

        /// <summary>Illustrative only - never a validity rule, never emitted.</summary>
        public string Example { get; set; }

        /// <summary>
        /// Sections are required unless this is turned off, and inferred or imported sections keep
        /// the default.
        /// </summary>
        public bool Required { get; set; } = true;

        /// <summary>Inference could not be sure of this part - review before relying on it.</summary>
        public bool NeedsReview { get; set; }

        /// <summary>
        /// Null and empty Values both mean there is no vocabulary.
        /// </summary>
        public bool HasVocabulary { get { return Values != null && Values.Count > 0; } }

        public string KindText
        {
            get
            {
                switch (Kind)
                {
                    case SectionKind.Digits:       return "Digits";
                    case SectionKind.Letters:      return "Letters";
                    case SectionKind.AlphaNumeric: return "Letters + digits";
                    // A null LiteralValue shows as empty quotes.
                    case SectionKind.Literal:      return "Exactly '" + LiteralValue + "'";
                    case SectionKind.List:         return "From a list";
                    case SectionKind.Pattern:      return "Pattern";
                    default:                       return "Anything";
                }
            }
        }

        public string LengthText
        {
            get
            {
                if (LengthMode == LengthMode.Exact) return MinLength.ToString();
                if (LengthMode == LengthMode.Range) return MinLength + "-" + MaxLength;
                return "any";
            }
        }

        public string ValueCountText
        {
            get { return HasVocabulary ? Values.Count.ToString() : "-"; }
        }

        /// <summary>
        /// A small mask of this section for the overview grid, e.g. three letters become "AAA".
        /// </summary>
        public string MaskPart
        {
            get
            {
                // Any-length sections show two placeholders; otherwise the count is MinLength, at
                // least one. Letters exact 3 gives "AAA", and Digits range 2-4 gives "##".
                int n = LengthMode == PELBEZA.Models.LengthMode.Any ? 2 : Math.Max(1, MinLength);
                switch (Kind)
                {
                    case SectionKind.Digits:       return new string('#', n);
                    case SectionKind.Letters:      return new string('A', n);
                    case SectionKind.AlphaNumeric: return new string('X', n);
                    case SectionKind.Literal:      return LiteralValue ?? "";
                    case SectionKind.List:         return "<list>";
                    case SectionKind.Pattern:      return "<pattern>";
                    default:                       return new string('?', n);
                }
            }
        }

        public override string ToString()
        {
            return Index + ". " + (string.IsNullOrWhiteSpace(Name) ? "Section " + Index : Name);
        }
    }

    /// <summary>
    /// A whole format - for example TMH 1.2 once it has been configured in full.
    /// </summary>
    public class CodeFormat
    {
        public string Key { get; set; }
        public string Title { get; set; }

        /// <summary>What separates one section from the next in a real code - "-" for TMH.</summary>
        public string Separator { get; set; } = "-";

        public List<CodeSection> Sections { get; set; } = new List<CodeSection>();

        /// <summary>A real worked example code, used only to orient the author.</summary>
        public string Example { get; set; }

        /// <summary>
        /// Null Sections counts as zero rather than throwing.
        /// </summary>
        public int SectionCount { get { return Sections == null ? 0 : Sections.Count; } }

        /// <summary>
        /// The separator AFTER a given (1-based) section - its own, else the format default.
        /// </summary>
        public string SeparatorAfter(int index1Based)
        {
            // Looks up by Index, not by list position. A missing section or blank SeparatorAfter
            // falls back to Separator, and then to "-".
            CodeSection s = Sections.FirstOrDefault(x => x.Index == index1Based);
            return s != null && !string.IsNullOrEmpty(s.SeparatorAfter) ? s.SeparatorAfter : (Separator ?? "-");
        }

        public string MaskText
        {
            get
            {
                if (SectionCount == 0) return "";
                var sb = new StringBuilder();
                // Separators go only between sections, so AAA and ## joined by "-" give "AAA-##".
                var ordered = Sections.OrderBy(s => s.Index).ToList();
                for (int i = 0; i < ordered.Count; i++)
                {
                    sb.Append(ordered[i].MaskPart);
                    if (i < ordered.Count - 1)
                        sb.Append(SeparatorAfter(ordered[i].Index));
                }
                return sb.ToString();
            }
        }

        public string PatternText
        {
            get
            {
                if (SectionCount == 0) return "";
                // Every join uses the format-wide Separator padded with spaces, e.g. "Project -
                // Zone - Number".
                return string.Join(" " + (Separator ?? "-") + " ",
                    Sections.OrderBy(s => s.Index).Select(s =>
                        !string.IsNullOrWhiteSpace(s.Name) ? s.Name : ("Section " + s.Index)).ToArray());
            }
        }

        /// <summary>
        /// Converts the built-in pattern (NamingSchema) into the designer's format, so the overview
        /// describes the code that was actually accepted.
        /// </summary>
        public static CodeFormat FromNamingSchema(NamingSchema s)
        {
            // A null schema gives null, not an empty format.
            if (s == null) return null;
            var f = new CodeFormat { Key = s.Key, Title = s.Title,
                                     Separator = string.IsNullOrEmpty(s.Separator) ? "-" : s.Separator,
                                     Example = s.Example };
            foreach (var seg in s.Segments.OrderBy(x => x.Index))
            {
                // Every imported section is flagged for review and keeps LengthMode Any, since no
                // length is set.
                var sec = new CodeSection
                {
                    Index = seg.Index, Name = seg.Name,
                    // Regex patterns like "[A-Z]{2}" and "BLDG|ZONE[1-3]" cannot be expressed as one of the
                    // designer's kinds - they need a review before they can be edited.
                    Kind = seg.HasVocabulary ? SectionKind.List : SectionKind.Any,
                    NeedsReview = true
                };
                // ToList gives the section its own list, so adding or removing values does not
                // change the schema's collection.
                if (seg.Values != null) sec.Values = seg.Values.ToList();
                f.Sections.Add(sec);
            }
            return f;
        }

        /// <summary>Checks the format is complete and consistent enough to enforce.</summary>
        public CompiledCodeFormat Compile(out List<string> errors)
        {
            // All problems are gathered rather than stopping at the first, so the author sees
            // every one at once.
            errors = new List<string>();

            if (SectionCount == 0)
                errors.Add("This format has no sections yet.");

            var ordered = Sections.OrderBy(s => s.Index).ToList();
            for (int i = 0; i < ordered.Count; i++)
            {
                CodeSection s = ordered[i];
                // Messages number sections by sorted position, which can differ from Index when
                // the indexes have gaps.
                string where = "Section " + (i + 1) + (string.IsNullOrWhiteSpace(s.Name) ? "" : " (" + s.Name + ")");

                if (s.Kind == SectionKind.Literal && string.IsNullOrEmpty(s.LiteralValue))
                    errors.Add(where + " is set to an exact value but no value was given.");
                if (s.Kind == SectionKind.List && !s.HasVocabulary)
                    errors.Add(where + " is set to a list but the list is empty.");
                if (s.LengthMode == LengthMode.Exact && s.MinLength <= 0)
                    errors.Add(where + " has an exact length of " + s.MinLength + ".");
                if (s.LengthMode == LengthMode.Range && s.MinLength > s.MaxLength)
                    errors.Add(where + " has a minimum length above its maximum.");
                if (s.HasValueRange && s.MinValue > s.MaxValue)
                    errors.Add(where + " has a minimum value above its maximum.");

                if (s.Kind == SectionKind.Pattern)
                {
                    if (string.IsNullOrWhiteSpace(s.PatternText))
                        errors.Add(where + " is set to a pattern but no pattern was given.");
                    else
                    {
                        // The regex is built only to test that it parses, anchored and with
                        // CompiledCodeFormat's timeout. Only the ArgumentException raised by bad
                        // syntax is caught.
                        try { new Regex(Anchor(s.PatternText), RegexOptions.None, CompiledCodeFormat.PatternTimeout); }
                        catch (ArgumentException ex) { errors.Add(where + " has an invalid pattern: " + ex.Message); }
                    }
                }
            }

            // The result is returned even when errors were found, so callers must check errors
            // before enforcing it.
            return new CompiledCodeFormat(this, ordered, errors);
        }

        internal static string Anchor(string pattern)
        {
            // The pattern is grouped and then anchored, so every alternative has to match the whole
            // section: "[A-Z]{2}" becomes "^(?:[A-Z]{2})$".
            return "^(?:" + (pattern ?? "") + ")$";
        }

        public override string ToString()
        {
            return (Title ?? Key ?? "format") + " (" + SectionCount + " sections)";
        }
    }

    /// <summary>
    /// One thing that is wrong with a code, written so a non-technical person can act on it.
    /// </summary>
    public class CodeSectionIssue
    {
        public int Index { get; set; }
        public string Name { get; set; }

        /// <summary>The exact value that failed, e.g. "B".</summary>
        public string Found { get; set; }

        /// <summary>What is wrong, in plain words.</summary>
        public string Problem { get; set; }

        /// <summary>What to do about it.</summary>
        public string Suggestion { get; set; }

        /// <summary>True when the fix is to EXTEND the list, not to change the code.</summary>
        public bool IsVocabulary { get; set; }

        /// <summary>True when the check never answered (complex pattern).</summary>
        public bool IsTimeout { get; set; }

        public override string ToString()
        {
            return "Section " + Index + (string.IsNullOrWhiteSpace(Name) ? "" : " (" + Name + ")") + ": " + Problem;
        }
    }
}
