/*
 * A bindable row for one workset. Name, IsIncluded, Discipline and ProposedName raise
 * PropertyChanged when set, while the id, original name, count, owner and flags are plain
 * properties, so a bound view will not refresh when those change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PELBEZA.Models
{
    /// <summary>One user workset of the document as WorksetService lists it.</summary>
    public class WorksetRow : INotifyPropertyChanged
    {
        public int WorksetIdValue { get; set; }
        private string _name;
        public string Name
        {
            get => _name;
            // The event fires on every set, even when the new value equals the old one.
            set { _name = value; OnPropertyChanged(); }
        }
        public string OriginalName { get; set; }
        public int ElementCount { get; set; }
        public string Owner { get; set; }
        public bool IsEditable { get; set; }
        public bool IsOpen { get; set; }

        private bool _isIncluded;
        public bool IsIncluded
        {
            get => _isIncluded;
            set { _isIncluded = value; OnPropertyChanged(); }
        }

        private string _discipline;
        public string Discipline
        {
            get => _discipline;
            set { _discipline = value; OnPropertyChanged(); }
        }

        private string _proposedName;
        public string ProposedName
        {
            get => _proposedName;
            set { _proposedName = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills n with the calling property's name, so each setter announces
        /// itself without naming it.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string n = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }
    }
}
