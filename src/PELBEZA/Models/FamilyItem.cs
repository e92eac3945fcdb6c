namespace PELBEZA.Models
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using Autodesk.Revit.DB;

    /// <summary>
    /// View-model for one Family row in the Lazy Renamer wizard.
    /// </summary>
    public class FamilyItem : INotifyPropertyChanged
    {
        /// <summary>
        /// The chosen naming category. Null means the row is unmapped, and NewName is then null
        /// too.
        /// </summary>
        private CategoryMapping _selectedCategory;
        private bool _isIncluded = true;

        // ------------------------------------------------------------------
        //  Source data (read-only)
        // ------------------------------------------------------------------
        public Family RevitFamily { get; }
        public ElementId FamilyId { get; }
        public string OriginalName { get; }

        /// <summary>
        /// The loaded family's Type names. Read once when the family is scanned.
        /// </summary>
        public List<string> OriginalTypeNames { get; }

        // ------------------------------------------------------------------
        //  Editable / computed
        // ------------------------------------------------------------------
        public bool IsIncluded
        {
            get => _isIncluded;
            // StatusText is raised as well because its first check reads IsIncluded.
            set { _isIncluded = value; OnPropertyChanged(nameof(IsIncluded)); OnPropertyChanged(nameof(StatusText)); }
        }

        public CategoryMapping SelectedCategory
        {
            get => _selectedCategory;
            // NewName, IsMapped and StatusText are all worked out from the category, so each is
            // raised here or bound cells would go stale.
            set
            {
                _selectedCategory = value;
                OnPropertyChanged(nameof(SelectedCategory));
                OnPropertyChanged(nameof(NewName));
                OnPropertyChanged(nameof(IsMapped));
                OnPropertyChanged(nameof(StatusText));
            }
        }

        public bool IsMapped => SelectedCategory != null;

        /// <summary>
        /// True when the Original Name already exactly matches the computed New Name.
        /// </summary>
        public bool IsAlreadyCompliant => IsMapped && string.Equals(OriginalName, NewName, System.StringComparison.Ordinal);

        /// <summary>
        /// True when the name already is what the renamer would produce; same answer as
        /// <see cref="IsAlreadyCompliant"/>.
        /// </summary>
        public bool IsQaCompliant => IsAlreadyCompliant;

        /// <summary>
        /// True when the ORIGINAL name contains a separator but does not split into the expected
        /// number of segments. The wizard points the user at Fine Tuning for these.
        /// </summary>
        public bool HasInvalidSeparator
        {
            get
            {
                // A name with no hyphen at all is never flagged, however it is formed.
                if (string.IsNullOrEmpty(OriginalName) || !OriginalName.Contains("-")) return false;
                if (IsAlreadyCompliant) return false;
                // For example, "A-B" splits into 2 segments and is flagged; "A-B-C" splits into 3
                // and is not.
                return OriginalName.Split('-').Length != ExpectedSegmentCount;
            }
        }

        public string StatusText
        {
            get
            {
                // Order matters. An excluded row reads "Skipped" even when it is compliant or
                // badly hyphenated, and "Already Correct" wins over the separator warning.
                if (!IsIncluded) return "Skipped";
                if (IsAlreadyCompliant) return "Already Correct";
                if (HasInvalidSeparator) return "⚠ Contains '-' — fix in Fine Tuning first";
                return IsMapped ? "Mapped" : "Unmapped";
            }
        }

        /// <summary>
        /// Produces the new family name: the owner code and the selected category's name, each
        /// followed by a hyphen, put in front of the original name. A name that already starts
        /// with that prefix is returned unchanged. Null while the row is unmapped.
        /// </summary>
        public string NewName
        {
            get
            {
                // The owner code is read again on every get, so a changed code shows up on the
                // next refresh of NewName.
                if (!IsMapped) return null;
                string ownerCode = _ownerCodeProvider();
                // For example, owner code "ABC", category "Door" and original "Single" give
                // "ABC-Door-Single".
                string prefix = ownerCode + "-" + SelectedCategory.CategoryName + "-";
                // Never stack a second owner code on top of one the family already has.
                if (!OriginalName.StartsWith(prefix, System.StringComparison.Ordinal)) return prefix + OriginalName;
                return OriginalName;
            }
        }

        /// <summary>
        /// Returns the owning firm's code. NewName reads this each time it is requested.
        /// </summary>
        private readonly System.Func<string> _ownerCodeProvider;

        /// <summary>
        /// Number of segments a hyphenated name is expected to split into.
        /// </summary>
        private const int ExpectedSegmentCount = 3;

        /// <param name="family">Revit family.</param>
        /// <param name="ownerCodeProvider">Callback returning the owning company's code.</param>
        public FamilyItem(Family family, System.Func<string> ownerCodeProvider)
        {
            // These values are copied once here, so a rename made later in the document does not
            // change them.
            RevitFamily = family;
            FamilyId = family.Id;
            OriginalName = family.Name;

            // Read the Type names up front.
            OriginalTypeNames = new List<string>();
            // Any failure while listing the types leaves OriginalTypeNames empty or partly filled;
            // construction still succeeds.
            try
            {
                foreach (ElementId id in family.GetFamilySymbolIds())
                {
                    try
                    {
                        // Types that come back null, are not FamilySymbols or have an empty name
                        // are left out.
                        if (family.Document.GetElement(id) is FamilySymbol s && !string.IsNullOrEmpty(s.Name)) OriginalTypeNames.Add(s.Name);
                    }
                    catch { /* one Type that will not report */ }
                }
            }
            catch { }

            _ownerCodeProvider = ownerCodeProvider;
        }

        // ------------------------------------------------------------------
        //  INotifyPropertyChanged
        // ------------------------------------------------------------------
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
