using System;
using System.Collections.Generic;
using System.Linq;

namespace PELBEZA.Models
{
    /// <summary>One naming convention read from a schema sheet: segments joined by a separator.</summary>
    public class NamingSchema
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string SourceSheet { get; set; }
        public SchemaTarget Target { get; set; }
        public string Disciplines { get; set; }
        public string Separator { get; set; }
        public string Example { get; set; }

        /// <summary>Sheet name given to this schema by the last export.</summary>
        public string ExportedTab { get; set; }

        public List<NamingSegment> Segments { get; set; } = new List<NamingSegment>();
        public List<string> Warnings { get; set; } = new List<string>();

        public int SegmentCount => Segments.Count;

        /// <summary>Target and disciplines: two schemas with the same key claim the same tool.</summary>
        public string BindingKey => Target + "|" + (Disciplines ?? "").Trim().ToUpperInvariant();

        /// <summary>The segment names in order, e.g. "&lt;Site&gt;-&lt;Level&gt;".</summary>
        public string Pattern => string.Join(Separator ?? "", Segments.Select(s => "<" + s.Name + ">"));

        public string Compose(IEnumerable<string> values)
        {
            return string.Join(Separator ?? "", (values ?? Enumerable.Empty<string>()).Select(v => v ?? ""));
        }

        /// <summary>Splits a name on the separator; true when it gives one part per segment.</summary>
        public bool TryParse(string name, out List<string> values)
        {
            values = new List<string>();
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrEmpty(Separator)) return false;
            values = name.Split(new[] { Separator }, StringSplitOptions.None).ToList();
            return values.Count == Segments.Count;
        }

        /// <summary>The problems of a name against this schema; empty when it conforms.</summary>
        public List<string> Validate(string name)
        {
            var problems = new List<string>();
            if (string.IsNullOrWhiteSpace(name))
            {
                problems.Add("name is empty");
                return problems;
            }
            List<string> parts;
            if (!TryParse(name, out parts))
            {
                problems.Add(parts.Count == 0
                    ? "no separator to split on"
                    : parts.Count + " part(s) on '" + Separator + "', expected " + SegmentCount);
                return problems;
            }
            for (int i = 0; i < Segments.Count; i++)
            {
                var seg = Segments[i];
                if (seg.HasVocabulary && !seg.Accepts(parts[i]))
                    problems.Add("'" + parts[i] + "' is not a listed " + (seg.Name ?? "value"));
            }
            return problems;
        }
    }
}
