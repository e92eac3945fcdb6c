/*
 * A named, counted entry for a checkable list that starts selected; IsSelected is the only
 * property that raises change notifications.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PELBEZA.Models
{
    public class CheckFilterItem : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// Name and Count raise no notification, so a bound view keeps the old DisplayText if
        /// either changes after binding.
        /// </summary>
        public string DisplayText { get { return Name + "  (" + Count + ")"; } }

        private bool _isSelected = true;
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                // Notification fires on every set, even when the value has not changed.
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string n = null)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(n));
        }
    }
}
