using System;
using System.Collections.Generic;
using System.Linq;

namespace PELBEZA.Models
{
    /// <summary>
    /// Works out a draft format from example codes.
    /// </summary>
    public static class CodeFormatInference
    {
        /// <summary>How many positive examples we need before we agree to suggest a list.</summary>
        const int MinSamplesForVocabulary = 20;

        /// <summary>A list that big is almost never worth typing; past this we stop guessing.</summary>
        const int MaxDistinctForVocabulary = 12;

        /// <summary>The separators tried, in order of preference.</summary>
        static readonly string[] SeparatorCandidates =
            new[] { "-", "_", ".", "/", " " };

        /// <summary>
        /// Builds a draft from one example. <paramref name="extraSamples"/> are accepted codes (valid exports and
        /// sheets) used only to confirm or reject kinds and to spot code lists.
        /// </summary>
        public static CodeFormat Infer(string example, IEnumerable<string> extraSamples = null)
        {
            // Blank input returns a format with "-" and no sections, so callers always get a
            // non-null result.
            CodeFormat f = new CodeFormat { Separator = "-", Example = example };
            if (string.IsNullOrWhiteSpace(example))
                return f;

            // Example keeps the untrimmed text, while inference works on the trimmed copy.
            string v = example.Trim();
            string sep = PickSeparator(v);
            f.Separator = sep;

            // With no separator found, the whole code stays as one section.
            List<string> bits = string.IsNullOrEmpty(sep)
                ? new List<string> { v }
                : v.Split(new[] { sep }, StringSplitOptions.None).ToList();

            // Flag every section for a second look if the example also holds a separator candidate other
            // than the one picked - inference can not tell which of them really separates sections.
            bool odd = SeparatorCandidates.Any(c => c != sep && !string.IsNullOrEmpty(sep) && v.Contains(c));

            for (int i = 0; i < bits.Count; i++)
            {
                // Section numbers are 1-based, to match CodeSection.Index.
                CodeSection s = Describe(bits[i], i + 1);
                if (odd) s.NeedsReview = true;
                f.Sections.Add(s);
            }

            // Vocabularies run after every section is described, because they overwrite Kind and
            // LengthMode.
            if (extraSamples != null)
                ApplyVocabularies(f, extraSamples);

            return f;
        }

        /// <summary>
        /// The separator candidate that splits the code into the most non-empty parts (the earlier one on a tie).
        /// </summary>
        static string PickSeparator(string value)
        {
            string best = null;
            // Starting at 1 means a candidate must yield at least two non-empty parts to win,
            // otherwise null is returned. In "AB-01_X", "-" and "_" both give two parts, so "-"
            // wins as the earlier candidate.
            int bestParts = 1;

            foreach (string c in SeparatorCandidates)
            {
                string[] parts = value.Split(new[] { c }, StringSplitOptions.None);
                // Parts that are blank after trimming are not counted here, though Infer still
                // turns them into sections.
                int nonEmpty = parts.Count(p => p.Trim().Length > 0);
                if (parts.Length >= 2 && nonEmpty > bestParts)
                {
                    bestParts = nonEmpty;
                    best = c;
                }
            }
            return best;
        }

        static CodeSection Describe(string part, int index)
        {
            string p = part ?? "";
            CodeSection s = new CodeSection
            {
                Index = index,
                Name = "Section " + index,
                Example = p,
                Required = true,
                NeedsReview = false
            };

            // An empty part, such as the middle of "A--B", accepts anything and is flagged for
            // review.
            if (p.Length == 0)
            {
                s.Kind = SectionKind.Any;
                s.LengthMode = LengthMode.Any;
                s.NeedsReview = true;
                return s;
            }

            // char.IsDigit and char.IsLetter accept any Unicode digit or letter, not only ASCII.
            bool digits = p.All(char.IsDigit);
            bool letters = p.All(char.IsLetter);

            if (digits)
                s.Kind = SectionKind.Digits;
            else if (letters)
                s.Kind = SectionKind.Letters;
            else if (p.All(char.IsLetterOrDigit))
                s.Kind = SectionKind.AlphaNumeric;
            else
            {
                // punctuation inside one section
                s.Kind = SectionKind.Any;
                s.LengthMode = LengthMode.Any;
                s.NeedsReview = true;
                return s;
            }

            // Start exact rather than a range: it is what the data showed.
            s.LengthMode = LengthMode.Exact;
            s.MinLength = p.Length;
            s.MaxLength = p.Length;
            return s;
        }

        static void ApplyVocabularies(CodeFormat f, IEnumerable<string> extraSamples)
        {
            // Samples are split on the single format separator, so without one there is nothing to
            // compare.
            if (f.SectionCount == 0 || string.IsNullOrEmpty(f.Separator))
                return;

            // Samples with a different section count are dropped rather than compared against the
            // wrong sections.
            var parts = extraSamples
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Select(v => v.Trim().Split(new[] { f.Separator }, StringSplitOptions.None))
                .Where(a => a.Length == f.SectionCount)
                .ToList();

            // Fewer than 20 matching samples is too little to suggest a list.
            if (parts.Count < MinSamplesForVocabulary)
                return;

            for (int i = 0; i < f.SectionCount; i++)
            {
                CodeSection s = f.Sections[i];

                // Long fixed-length numbers are running numbers, not a short list of codes.
                if (s.Kind == SectionKind.Digits && s.LengthMode == LengthMode.Exact && s.MinLength >= 3)
                    continue;

                // Values compare case-insensitively and blank ones are dropped. The first spelling
                // met is kept, and the list is sorted.
                var distinct = parts
                    .Select(a => (a[i] ?? "").Trim())
                    .Where(v => v.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(v => v, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // One to twelve distinct values become a list. For example, 25 samples holding
                // only "A", "B" and "C" in section 2 make that section a three-item list.
                if (distinct.Count == 0 || distinct.Count > MaxDistinctForVocabulary)
                    continue;

                s.Kind = SectionKind.List;
                s.Values = distinct.Select(v => new SegmentValue { Code = v }).ToList();

                // The literal length is no longer the rule - the list is.
                s.LengthMode = LengthMode.Any;
                s.NeedsReview = true;
            }
        }
    }
}
