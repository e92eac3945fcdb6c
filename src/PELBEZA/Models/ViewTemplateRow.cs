using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    /// <summary>
    /// One View Template row shown in the Templates tab — proposed name, scale,
    /// discipline, and observed usage count.
    /// </summary>
    public class ViewTemplateRow : INotifyPropertyChanged
    {
        public ElementId ViewId { get; set; }
        public string OriginalName { get; set; }
        public string ViewTypeName { get; set; }

        // Usage count — number of views using this template.
        public int UsedBy { get; set; }
        /// <summary>
        /// Only zero reads "unused"; any other count, including a negative one, is shown as a
        /// number.
        /// </summary>
        public string UsedByText => UsedBy != 0 ? UsedBy.ToString() : "unused";

        // Scale of the template plus a short token describing where it came from.
        public string Scale       { get; set; }
        public string ScaleSource { get; set; }

        /// <summary>
        /// Combined display: "1:100" or "1:100  (source)" when a source token is known,
        /// the source alone when there is no scale, or "—" when neither is known.
        /// </summary>
        public string ScaleText
        {
            get
            {
                // Scale "1:100" with source "src" shows "1:100  (src)", with two spaces before the
                // bracket.
                if (!string.IsNullOrWhiteSpace(Scale))
                    return Scale + (string.IsNullOrWhiteSpace(ScaleSource) ? "" : "  (" + ScaleSource + ")");
                if (!string.IsNullOrWhiteSpace(ScaleSource)) return ScaleSource;
                return "—";
            }
        }

        // ── Editable name (Fine-Tuning in-page editor) ─────────────────
        private string _name;
        public string Name
        {
            get => _name;
            // Raised through OnPropertyChanged, which also refreshes WillChange.
            set { _name = value; OnPropertyChanged(nameof(Name)); }
        }

        // ── Discipline tag (derived from name prefix — AR-/ST-/EL-/...) ───
        private string _discipline;
        public string Discipline
        {
            get => _discipline;
            set { _discipline = value; OnPropertyChanged(nameof(Discipline)); }
        }

        // ── Proposed renamed name ─────────────────
        private string _proposedName;
        public string ProposedName
        {
            get => _proposedName;
            set { _proposedName = value; OnPropertyChanged(nameof(ProposedName)); }
        }

        /// <summary>
        /// A plain auto-property, so changing it raises no PropertyChanged.
        /// </summary>
        public bool IsManual { get; set; }   // Fine-Tuning grid edit gate

        // ── Include checkbox ───────────────────────────────────────────
        private bool _isIncluded = true;
        public bool IsIncluded
        {
            get => _isIncluded;
            set { _isIncluded = value; OnPropertyChanged(nameof(IsIncluded)); }
        }

        private string _statusText = "";
        public string StatusText
        {
            get => _statusText;
            set { _statusText = value; OnPropertyChanged(nameof(StatusText)); }
        }

        /// <summary>
        /// True when the proposed rename actually differs from the current name, so
        /// no-op rows don't show as "proposed".
        /// </summary>
        public bool WillChange => !string.IsNullOrWhiteSpace(ProposedName)
                                 && !string.Equals(ProposedName, Name, System.StringComparison.Ordinal);

        /// <summary>
        /// A null Name displays as empty text.
        /// </summary>
        public override string ToString() => Name ?? "";

        // ── INotifyPropertyChanged ─────────────────────────────────────
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string n = null)
        {
            // WillChange has no setter, so its notification is raised here after Name or
            // ProposedName changes. The comparison is ordinal, so a case-only edit counts as a
            // change, while a blank ProposedName never does.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
            // Whenever the row's identifying text changes, the change-highlight needs re-evaluation.
            if (n == nameof(ProposedName) || n == nameof(Name))
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(WillChange)));
        }
    }
}
