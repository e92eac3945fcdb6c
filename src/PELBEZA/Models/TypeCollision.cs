using System;
using System.Collections.Generic;
using System.Linq;

namespace PELBEZA.Models
{
    /// <summary>
    /// One family+type shared with a linked model.
    /// </summary>
    public class TypeCollision
    {
        public string FamilyName { get; set; } = "";
        public string TypeName { get; set; } = "";
        public string CategoryName { get; set; } = "";

        public int Instances { get; set; }

        /// <summary>What it looks like on the link's side.</summary>
        public string LinkSignature { get; set; } = "";

        /// <summary>What it looks like on this side.</summary>
        public string HostSignature { get; set; } = "";

        public CollisionSeverity Severity { get; set; } = CollisionSeverity.Unknown;

        /// <summary>True when this model's type could not be read, so its type values were not compared.</summary>
        public bool TypeValuesUnchecked { get; set; }

        /// <summary>
        /// Uses the type name alone when there is no family name.
        /// </summary>
        public string Label => string.IsNullOrEmpty(FamilyName) ? TypeName : $"{FamilyName} : {TypeName}";

        /// <summary>
        /// Only these two severities count as disagreement. Unknown and Match never do.
        /// </summary>
        public bool Disagrees =>
               Severity == CollisionSeverity.SystemMismatch
            || Severity == CollisionSeverity.ShapeMismatch;

        /// <summary>
        /// Type parameter values this model overrides.
        /// </summary>
        public List<string> DifferingTypeValues { get; } = new List<string>();

        public string DisplayText
        {
            get
            {
                // Checked first because there is no placed instance here, so there is no host
                // signature to show.
                if (Severity == CollisionSeverity.Unknown)
                    return $"    {Label} — {Instances:N0} element(s)\n" +
                           $"        this model has the type but nothing placed, so its connectors could not be checked" +
                           $"{TypeValueLines}";

                if (Severity == CollisionSeverity.Match)
                    return $"    {Label} — {Instances:N0} element(s) · connectors agree" +
                           $"{TypeValueLines}";

                // Every other severity shows both signatures, one line for the link and one for
                // this model.
                return $"    {Label} — {Instances:N0} element(s)\n" +
                       $"        link: {LinkSignature}\n" +
                       $"        here: {HostSignature}" +
                       $"{TypeValueLines}";
            }
        }

        /// <summary>Extra lines about the TYPE itself - same connectors, but not the same thing.</summary>
        private string TypeValueLines
        {
            get
            {
                // An unreadable type wins over the differing list, so no partial list is shown.
                if (TypeValuesUnchecked)
                    return "\n        type values could NOT be compared — this model's type could not be read";
                if (DifferingTypeValues.Count == 0) return "";
                // Shows at most 6 values. With 9, six are joined and " (+3 more)" is appended.
                return "\n        type values THIS MODEL overrides: " + string.Join("; ", DifferingTypeValues.Take(6))
                       + (DifferingTypeValues.Count > 6 ? $" (+{DifferingTypeValues.Count - 6} more)" : "");
            }
        }

        public override string ToString() => DisplayText;
    }
}
