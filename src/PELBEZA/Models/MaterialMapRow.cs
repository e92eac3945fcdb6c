using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    /// <summary>
    /// One Revit material and the code to write for it. A row is a decision the
    /// user can overrule.
    /// </summary>
    public class MaterialMapRow : INotifyPropertyChanged
    {
        private string _code;

        public ElementId MaterialId { get; }
        public string MaterialName { get; }

        /// <summary>Where the code came from, shown so a user can see why a row was resolved the way it was.</summary>
        public string SourceText { get; }

        /// <summary>True when the code came from an alias.</summary>
        public bool WasAliased { get; }

        public string Code
        {
            get => _code;
            set
            {
                // Normalised on every set: null becomes "", and the value is trimmed and
                // upper-cased, so " abc " becomes "ABC". The derived status properties are raised
                // with it.
                _code = (value ?? "").Trim().ToUpperInvariant();
                OnPropertyChanged();
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(NeedsAttention));
            }
        }

        /// <summary>Empty, XXXX or NONE.</summary>
        public bool NeedsAttention => string.IsNullOrWhiteSpace(Code) || Code == "XXXX" || Code == "NONE";

        /// <summary>
        /// Aliased codes show "Mapped" and direct ones "Matched". Any placeholder shows "Needs a
        /// code".
        /// </summary>
        public string StatusText => NeedsAttention ? "Needs a code" : (WasAliased ? "Mapped" : "Matched");

        public MaterialMapRow(Material material, string resolvedCode, bool wasAliased, string sourceText)
        {
            MaterialId = material.Id;
            MaterialName = material.Name ?? "";
            WasAliased = wasAliased;
            SourceText = sourceText;
            // Placeholder codes are stored as empty so the row starts as needing attention. This
            // skips the setter, so resolvedCode is neither trimmed nor upper-cased, and a null
            // stays null.
            _code = resolvedCode == "XXXX" || resolvedCode == "NONE" ? "" : resolvedCode;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
