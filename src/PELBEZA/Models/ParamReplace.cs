using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    /// <summary>One row in the preview grid. Notifies so an edited New Value refreshes what the row shows.</summary>
    public sealed class ParamHitRow : INotifyPropertyChanged
    {
        public string ParameterName { get; set; }
        public string ElementName   { get; set; }
        public string CategoryName  { get; set; }
        public ParamOwner Owner     { get; set; }

        /// <summary>How many instances hang off this Element Type — only meaningful when
        /// Owner is the Type.</summary>
        public int AffectedInstances { get; set; }
        public string TargetIdText = "";
        public string ShowIdText   = "";
        public string CurrentValue { get; set; }

        private string _newValue = "";
        /// <summary>
        /// ChangeText and WillChange both read NewValue, so they are raised with it. An equal value
        /// returns early without any event.
        /// </summary>
        public string NewValue { get { return _newValue; } set { if (_newValue == value) return; _newValue = value; Raise(); Raise(nameof(ChangeText)); Raise(nameof(WillChange)); } }

        private bool _include = true;
        /// <summary>
        /// Defaults to true, so every hit starts ticked.
        /// </summary>
        public bool Include { get { return _include; } set { if (_include != value) { _include = value; Raise(); } } }

        private string _status = "";
        public string Status { get { return _status; } set { if (_status != value) { _status = value; Raise(); } } }

        /// <summary>"Instance" or "Type" — plus how many instances a Type change reaches.</summary>
        public string OwnerText
        {
            get
            {
                if (Owner == ParamOwner.Instance) return "Instance";
                // A single instance shows plain "Type". For example, 4 instances give "Type (4
                // instances)".
                return AffectedInstances > 1
                    ? "Type (" + AffectedInstances + " instances)"
                    : "Type";
            }
        }

        public string WhereText  { get { return ParameterName + "  ·  " + ElementName + " (" + CategoryName + ")"; } }
        public string ChangeText { get { return CurrentValue + "   →   " + NewValue; } }
        /// <summary>
        /// String inequality is ordinal. A null CurrentValue against an empty NewValue still counts
        /// as a change.
        /// </summary>
        public bool WillChange   { get { return NewValue != CurrentValue; } }

        /// <summary>True when ticking this row does more than it looks like it does, and the operator
        /// should be told before they tick it.</summary>
        public bool IsWideReaching
        {
            // A type value is shared by all its instances, so more than one means the edit reaches
            // elements beyond this row.
            get { return Owner == ParamOwner.Type && AffectedInstances > 1; }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise([CallerMemberName] string n = null) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n)); }

        public override string ToString()
        {
            return ParameterName + " on " + ElementName + ": " + CurrentValue + " -> " + NewValue;
        }
    }



    /// <summary>
    /// Tally of one bulk write of parameter values.
    /// </summary>
    public sealed class ParamReplaceResult
    {
        public readonly List<string> Failures = new List<string>();
        public readonly List<string> Warnings = new List<string>();

        public int  Written;
        public int  Failed;
        public bool RolledBack;

        public string Summary()
        {
            // A rolled-back run reports only this sentence; its counts are ignored.
            if (RolledBack) return "Nothing was changed — the run was rolled back.";
            // For example, "1 value changed." or "5 values changed, 2 failed, 1 warning."
            string s = Written + " value" + (Written == 1 ? "" : "s") + " changed";
            if (Failed > 0)             s += ", " + Failed + " failed";
            if (Warnings.Count > 0)     s += ", " + Warnings.Count + " warning" + (Warnings.Count == 1 ? "" : "s");
            return s + ".";
        }
    }
}
