using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PELBEZA.Models
{
    /// <summary>
    /// One row in the link re-source dialog: an existing link type, the model it
    /// should load from, and - once applied - what happened.
    /// </summary>
    public class LinkReloadRow : INotifyPropertyChanged
    {
        private bool _isSelected;
        private LinkReloadTarget _target;
        private LinkMatchKind _match;

        /// <summary>
        /// Row state for the re-source dialog. The bound properties raise PropertyChanged so the
        /// grid refreshes as Apply fills in results.
        /// </summary>
        public long LinkTypeId { get; set; }
        public string LinkName { get; set; } = "";

        /// <summary>How many instances of it are placed.</summary>
        public int InstanceCount { get; set; }

        /// <summary>Where it currently loads from - for the left column.</summary>
        public string CurrentText { get => _currentText; set { _currentText = value; Raise(); } }
        private string _currentText = "";

        /// <summary>
        /// Status of the row in its own words.
        /// </summary>
        public string StatusText { get => _statusText; set { _statusText = value; Raise(); } }
        private string _statusText = "";

        /// <summary>
        /// Whether the link was loaded when the dialog was opened.
        /// </summary>
        public bool WasLoaded { get; set; }

        /// <summary>
        /// Whether the row is ticked.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            // Raises on every assignment, including when the value has not changed.
            set { _isSelected = value; Raise(); }
        }

        public LinkReloadTarget Target
        {
            get => _target;
            // TargetText and TargetLocation are computed from the target, so they are raised here
            // as well.
            set { _target = value; Raise(); Raise(nameof(TargetText)); Raise(nameof(TargetLocation)); }
        }
        public string TargetText => _target?.Name ?? "";
        /// <summary>
        /// Empty when there is no target.
        /// </summary>
        public string TargetLocation => _target == null ? "" : _target.KindText + " · " + _target.ShortLocation;

        public LinkMatchKind Match
        {
            get => _match;
            // MatchText is computed from the match kind, so it is raised too.
            set { _match = value; Raise(); Raise(nameof(MatchText)); }
        }
        /// <summary>
        /// The fallback shows "No match" only when there is no target. A target with any other
        /// match kind shows blank.
        /// </summary>
        public string MatchText => _match switch
        {
            LinkMatchKind.SameName   => "Same name",
            LinkMatchKind.OtherRevision => "Other revision",
            LinkMatchKind.Picked     => "Picked by you",
            _ => _target == null ? "No match" : "",
        };

        /// <summary>
        /// The current source as separate values, kept next to the display string in CurrentText.
        /// </summary>
        public bool CurrentIsCloud { get; set; }
        public Guid CurrentProjectGuid { get; set; }
        public Guid CurrentModelGuid { get; set; }
        public string CurrentRegion { get; set; } = "";
        public string CurrentPath { get; set; } = "";

        /// <summary>Outcome text. Blank until Apply runs.</summary>
        public string Result { get => _result; set { _result = value; Raise(); } }
        private string _result = "";

        public string Detail { get => _detail; set { _detail = value; Raise(); } }
        private string _detail = "";

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With no argument, the calling property's name is used.
        /// </summary>
        private void Raise([CallerMemberName] string n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        public override string ToString() => LinkName;
    }
}
