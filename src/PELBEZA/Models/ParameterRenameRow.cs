using System;
using Autodesk.Revit.DB;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PELBEZA.Models
{
    /// <summary>
    /// One row in the Rename Parameters tab.
    /// </summary>
    public class ParameterRenameRow : INotifyPropertyChanged
    {
        public ElementId ParameterId { get; set; }
        public string    Guid        { get; set; }
        public bool      IsShared    { get; set; }

        public string KindText { get { return IsShared ? "Shared" : "Project"; } }

        public string SpecName { get; set; }

        public string BoundText { get; set; }

        public bool InSharedFile { get; set; }

        /// <summary>
        /// What this parameter is called before any rename is applied — compared against
        /// <see cref="Name"/> to tell whether the row has a pending change.
        /// </summary>
        public string OriginalName { get; set; }

        private string _name;
        /// <summary>The name it will carry after Apply.</summary>
        public string Name
        {
            get { return _name; }
            // Raises on every set, even of the same name, and refreshes the pending flags.
            set { _name = value; OnPropertyChanged(nameof(Name)); NotifyPending(); }
        }

        /// <summary>True when the typed name differs from the original one.</summary>
        public bool HasPendingChange
        {
            // Ordinal comparison, so a change of case alone counts as pending. A null name and an
            // empty name compare equal.
            get { return !string.Equals(Name ?? "", OriginalName ?? "", StringComparison.Ordinal); }
        }

        public string PendingText
        {
            get
            {
                if (!HasPendingChange) return "";
                string was = "was " + OriginalName;
                // A pending rename that is unticked is flagged as held back, so the grid shows it
                // will not be applied.
                return IsIncluded ? was : was + "   ·  HELD BACK (unticked)";
            }
        }

        /// <summary>Put the name back to what the project has.</summary>
        public void RevertPending()
        {
            // Goes through the Name setter, so the pending text and flag refresh.
            Name = OriginalName;
        }

        private void NotifyPending()
        {
            OnPropertyChanged(nameof(HasPendingChange));
            OnPropertyChanged(nameof(PendingText));
        }

        private bool _isIncluded = true;
        /// <summary>Ticked means <b>apply the typed name</b>; unticking it means <b>leave this one alone</b>.</summary>
        public bool IsIncluded
        {
            get { return _isIncluded; }
            set
            {
                if (_isIncluded == value) return;
                _isIncluded = value;
                OnPropertyChanged(nameof(IsIncluded));
                // PendingText reads IsIncluded, so it must be raised here too.
                OnPropertyChanged(nameof(PendingText));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string n = null) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n)); }
    }
}
