using System.Runtime.CompilerServices;

namespace PELBEZA.Models
{
    using System.ComponentModel;
    using Autodesk.Revit.DB;

    /// <summary>
    /// One Revit Level, shown in the wizard's Levels dropdown.
    /// Elevation is stored internally in model feet; <see cref="DisplayText"/> shows metres.
    /// </summary>
    public class LevelItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Exact: the international foot is defined as 0.3048 m.
        /// </summary>
        private const double FeetToMetres = 0.3048;
        private bool _isSelected;

        public ElementId Id { get; set; }
        public string Name { get; set; } = "";

        /// <summary>Elevation in model feet.</summary>
        public double ElevationFeet { get; set; }

        /// <summary>Elevation in metres, for display only.</summary>
        public double ElevationM => ElevationFeet * FeetToMetres;

        /// <summary>
        /// For example, 10 ft shows as "(3.048 m)". The format drops trailing zeros, so 0 ft shows
        /// "(0 m)".
        /// </summary>
        public string DisplayText => $"{Name}   ({ElevationM:0.###} m)";

        public bool IsSelected
        {
            get => _isSelected;
            // CallerMemberName fills in "IsSelected".
            set { _isSelected = value; OnPropertyChanged(); }
        }

        public override string ToString() => DisplayText;

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>
    /// One editable row in the rename-all-levels pass: old name, the proposed new name,
    /// its pieces, and the Include checkbox.
    /// </summary>
    public class LevelNameRow : INotifyPropertyChanged
    {
        private string _name, _building, _levelType, _floorCode, _proposedName, _statusText = "";
        private bool _isIncluded = true;

        public ElementId LevelId { get; set; }

        /// <summary>The level's element id as a plain number.</summary>
        public long LevelIdValue { get; set; }

        public string OriginalName { get; set; }
        public double ElevationMm { get; set; }
        /// <summary>
        /// N0 rounds to whole millimetres and groups digits by the current culture.
        /// </summary>
        public string ElevationText => $"{ElevationMm:N0} mm";
        public int ViewCount { get; set; }

        public string Name        { get => _name;        set { _name = value;        OnPropertyChanged(); } }
        public string Building    { get => _building;    set { _building = value;    OnPropertyChanged(); } }
        public string LevelType   { get => _levelType;   set { _levelType = value;   OnPropertyChanged(); } }
        public string FloorCode   { get => _floorCode;   set { _floorCode = value;   OnPropertyChanged(); } }
        public string ProposedName { get => _proposedName; set { _proposedName = value; OnPropertyChanged(); } }

        /// <summary>Notes on what the engineer still has to decide.</summary>
        public string SeedNote { get; set; }

        public bool IsIncluded { get => _isIncluded; set { _isIncluded = value; OnPropertyChanged(); } }
        public string StatusText { get => _statusText; set { _statusText = value; OnPropertyChanged(); } }

        /// <summary>True when the Name would actually change. A row whose proposed name is
        /// empty or equal to the current name will not be touched.</summary>
        public bool WillChange => !string.IsNullOrWhiteSpace(ProposedName)
            && !string.Equals(ProposedName, Name, System.StringComparison.Ordinal);

        public override string ToString() => Name ?? "";

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string n = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
            // WillChange is derived from these two, so it is raised with them; the other setters
            // leave it alone.
            if (n == nameof(ProposedName) || n == nameof(Name))
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(WillChange)));
        }
    }

    /// <summary>
    /// One row of the Level Code List table - a code and what it means.
    /// </summary>
    public class LevelCodeRow : INotifyPropertyChanged
    {
        private string _code, _meaning;

        public string Code    { get => _code;    set { _code = value;    OnPropertyChanged(); } }
        public string Meaning { get => _meaning; set { _meaning = value; OnPropertyChanged(); } }

        /// <summary>Building / LevelType / FloorCode. Which list a row belongs to.</summary>
        public string Kind { get; set; }

        /// <summary>
        /// A blank meaning shows the code alone.
        /// </summary>
        public string DisplayText => string.IsNullOrWhiteSpace(Meaning) ? Code : $"{Code} — {Meaning}";

        public override string ToString() => DisplayText;

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
