namespace PELBEZA.Models
{
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using Autodesk.Revit.DB;

    /// <summary>
    /// View-model for one row in the Fine Tuning tab.
    ///
    /// One row = one Family Type. <see cref="FamilyName"/> and <see cref="TypeName"/> are
    /// editable; the originals are kept so a pending change can be shown, reverted or accepted.
    /// </summary>
    public class FineTuneRow : INotifyPropertyChanged
    {
        private string _standardCode;
        private string _proposedName;
        private string _familyName;
        private string _typeName;
        private bool _isIncluded = true;

        // ------------------------------------------------------------------
        //  Source identity (never edited)
        // ------------------------------------------------------------------
        public ElementId TypeId { get; set; }
        public string CategoryName { get; set; }
        public bool CanRenameFamily { get; set; }
        public bool IsAnnotation { get; set; }

        /// <summary>True if this symbol is type-parameter-driven.</summary>
        public bool IsPattern { get; set; }

        /// <summary>What kind of row this is; defaults to "System".</summary>
        public string RowKind { get; set; } = "System";

        /// <summary>Property mirror of <see cref="RowKind"/> so a WPF grid can bind it.</summary>
        public string KindText => RowKind;

        /// <summary>Suggested business code for this row.</summary>
        public string DefaultCode { get; set; }

        // ------------------------------------------------------------------
        //  EDITABLE values the grid writes back into.
        // ------------------------------------------------------------------

        /// <summary>The standard code for this row.</summary>
        public string StandardCode
        {
            get => _standardCode;
            set { _standardCode = value; OnPropertyChanged(nameof(StandardCode)); }
        }

        /// <summary>The name proposed for this row.</summary>
        public string ProposedName
        {
            get => _proposedName;
            set { _proposedName = value; OnPropertyChanged(nameof(ProposedName)); }
        }

        /// <summary>Original names; updated when a pending change is accepted.</summary>
        public string OriginalFamilyName { get; set; }
        public string OriginalTypeName { get; set; }

        /// <summary>
        /// The Symbol's Family's name. Only counts as a pending change when
        /// <see cref="CanRenameFamily"/> is set.
        /// </summary>
        public string FamilyName
        {
            get => _familyName;
            set { _familyName = value; OnPropertyChanged(nameof(FamilyName)); NotifyPending(); }
        }

        /// <summary>The Type's name.</summary>
        public string TypeName
        {
            get => _typeName;
            set { _typeName = value; OnPropertyChanged(nameof(TypeName)); NotifyPending(); }
        }

        /// <summary>
        /// Null and empty are treated as the same name. A changed family name only counts when
        /// CanRenameFamily is set.
        /// </summary>
        public bool HasPendingFamilyChange => CanRenameFamily && !string.Equals(FamilyName ?? "", OriginalFamilyName ?? "", System.StringComparison.Ordinal);
        /// <summary>
        /// Compared ordinally, so a change of letter case alone counts as a pending change.
        /// </summary>
        public bool HasPendingTypeChange   => !string.Equals(TypeName ?? "",   OriginalTypeName   ?? "", System.StringComparison.Ordinal);

        public bool HasPendingChange => HasPendingFamilyChange || HasPendingTypeChange;

        public string PendingText
        {
            get
            {
                // For example, a changed family and type give "was Doors  /  Single"; an unticked
                // row gets the HELD BACK suffix added.
                string was;
                if      (HasPendingFamilyChange && HasPendingTypeChange) was = $"was {OriginalFamilyName}  /  {OriginalTypeName}";
                else if (HasPendingFamilyChange)                         was = $"was {OriginalFamilyName}";
                else if (HasPendingTypeChange)                           was = $"was {OriginalTypeName}";
                else                                                     return string.Empty;
                return IsIncluded ? was : $"{was}   ·  HELD BACK (unticked)";
            }
        }

        public void RevertPending()
        {
            // The assignment goes through the property setters, so the pending flags are raised
            // again. Afterwards both names equal the originals and nothing is pending.
            FamilyName = OriginalFamilyName;
            TypeName   = OriginalTypeName;
        }

        public void AcceptPending()
        {
            // The originals are plain auto-properties and raise nothing, so NotifyPending must be
            // called by hand for the pending flags to clear.
            OriginalFamilyName = FamilyName;
            OriginalTypeName   = TypeName;
            NotifyPending();
        }

        private void NotifyPending()
        {
            OnPropertyChanged(nameof(HasPendingFamilyChange));
            OnPropertyChanged(nameof(HasPendingTypeChange));
            OnPropertyChanged(nameof(HasPendingChange));
            OnPropertyChanged(nameof(PendingText));
        }

        /// <summary>
        /// User opt-out checkbox. An unticked row with a pending change is shown as held back.
        /// </summary>
        public bool IsIncluded
        {
            get => _isIncluded;
            set
            {
                // Setting the same value again raises no events.
                if (_isIncluded == value) return;
                _isIncluded = value;
                OnPropertyChanged(nameof(IsIncluded));
                // PendingText is raised because the held-back suffix depends on IsIncluded.
                OnPropertyChanged(nameof(PendingText));
            }
        }

        // ------------------------------------------------------------------
        //  INotifyPropertyChanged
        // ------------------------------------------------------------------
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
