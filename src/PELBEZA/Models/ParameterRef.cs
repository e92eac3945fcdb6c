/*
 * Describes one chosen parameter by name, optional GUID text, owner and definition details, and
 * turns these into display text. IsSet depends only on Name being non-blank. Clone gives a copy
 * whose category list can be changed without touching the source.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    /// <summary>
    /// One chosen parameter, identified by name and, where it has them, by GUID or definition id.
    /// </summary>
    public class ParameterRef
    {
        public string Name { get; set; }
        public string GuidText { get; set; }
        public bool IsShared { get; set; }
        public ParamOwner Owner { get; set; }

        public long DefinitionIdValue { get; set; }
        public List<string> CategoryNames { get; set; } = new List<string>();
        public string SpecName { get; set; }
        public string StorageTypeName { get; set; }

        public bool IsSet { get { return !string.IsNullOrWhiteSpace(Name); } }
        /// <summary>
        /// A GUID counts only when the parameter is shared and the text parses. Guid_ below skips
        /// the shared check, so it can return a value while HasGuid is false.
        /// </summary>
        public bool HasGuid { get { Guid g; return IsShared && !string.IsNullOrWhiteSpace(GuidText) && Guid.TryParse(GuidText, out g); } }

        public Guid? Guid_
        {
            get
            {
                Guid g;
                return (!string.IsNullOrWhiteSpace(GuidText) && Guid.TryParse(GuidText, out g)) ? g : (Guid?)null;
            }
        }

        /// <summary>
        /// Any owner other than Type shows as instance.
        /// </summary>
        public string OwnerText { get { return Owner == ParamOwner.Type ? "type" : "instance"; } }

        public string DisplayText
        {
            get
            {
                if (!IsSet) return "(not chosen)";
                // For example, Name "Width" with a Type owner, shared, and spec "Length" gives
                // "Width  -  type, shared, Length".
                string text = Name + "  -  " + OwnerText;
                if (IsShared) text += ", shared";
                if (!string.IsNullOrEmpty(SpecName)) text += ", " + SpecName;
                return text;
            }
        }

        public ParameterRef Clone()
        {
            // A null category list in the source becomes an empty list in the copy, so the clone's
            // list is never null.
            return new ParameterRef
            {
                Name = Name,
                GuidText = GuidText,
                IsShared = IsShared,
                Owner = Owner,
                DefinitionIdValue = DefinitionIdValue,
                CategoryNames = CategoryNames == null ? new List<string>() : new List<string>(CategoryNames),
                SpecName = SpecName,
                StorageTypeName = StorageTypeName
            };
        }

        public override string ToString() { return DisplayText; }
    }
}
