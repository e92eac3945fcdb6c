using System;
using System.Collections.Generic;
using System.Linq;

namespace PELBEZA.Models
{
    /// <summary>One part of a naming schema, with the values it allows (none means free text).</summary>
    public class NamingSegment
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public string Format { get; set; }
        public string LookupHint { get; set; }

        /// <summary>Name of the lookup table the values were taken from, if any.</summary>
        public string LookupTable { get; set; }

        public List<SegmentValue> Values { get; set; } = new List<SegmentValue>();

        public bool HasVocabulary => Values != null && Values.Count > 0;

        /// <summary>True when the value is one of the listed codes (trimmed, case ignored).</summary>
        public bool Accepts(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || !HasVocabulary) return false;
            string v = value.Trim();
            return Values.Any(x => x != null && x.Code != null && string.Equals(x.Code.Trim(), v, StringComparison.OrdinalIgnoreCase));
        }
    }
}
