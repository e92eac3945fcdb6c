/*
 * Two-level selection tree for shared parameter definitions, in which groups hold parameter nodes.
 * Each node reports its selection changes to its group, which refreshes its tri-state value and
 * count text and raises SelectionChanged for listeners outside the tree.
 */
using System;
using System.Collections.ObjectModel;
using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    public class SharedParamNode : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Whoever builds the tree must set this. Without it, toggling this node leaves the group's
        /// SelectionState and CountText stale and raises no SelectionChanged.
        /// </summary>
        internal SharedParamGroupNode Parent;

        public string Name { get; set; }
        public string TypeName { get; set; }
        public bool AlreadyBound { get; set; }
        public ExternalDefinition Definition { get; set; }
        public string BoundText => AlreadyBound ? "• in project" : "";

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Setting the same value is ignored, so the parent is told only about real
                // changes.
                if (_isSelected == value) return;
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
                Parent?.NotifyChildChanged();
            }
        }

        private bool _isVisible = true;
        public bool IsVisible
        {
            get => _isVisible;
            set { _isVisible = value; OnPropertyChanged(nameof(IsVisible)); }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }

    public class SharedParamGroupNode : System.ComponentModel.INotifyPropertyChanged
    {
        public string Name { get; set; }

        public ObservableCollection<SharedParamNode> Children { get; } =
            new ObservableCollection<SharedParamNode>();

        private bool _isExpanded;
        public bool IsExpanded
        {
            get => _isExpanded;
            set { _isExpanded = value; OnPropertyChanged(nameof(IsExpanded)); }
        }

        private bool _isVisible = true;
        public bool IsVisible
        {
            get => _isVisible;
            set { _isVisible = value; OnPropertyChanged(nameof(IsVisible)); }
        }

        public string CountText
        {
            get
            {
                var sel = System.Linq.Enumerable.Count(Children, c => c.IsSelected);
                // Example: 2 of 5 selected gives "2/5 selected", and none selected gives "5
                // params".
                return sel > 0 ? $"{sel}/{Children.Count} selected" : $"{Children.Count} params";
            }
        }

        public bool? SelectionState
        {
            get
            {
                var sel = System.Linq.Enumerable.Count(Children, c => c.IsSelected);
                // This returns false when none is selected (including an empty group), true when
                // all are, and null when the selection is mixed, as a three-state checkbox
                // expects.
                if (sel == 0) return false;
                if (sel == Children.Count) return true;
                return null;
            }
        }

        /// <summary>
        /// Each child that actually changes already notifies this group, so SelectionChanged fires
        /// once per changed child plus once more at the end.
        /// </summary>
        public void SetAll(bool selected)
        {
            foreach (var c in Children) c.IsSelected = selected;
            RaiseSelectionRecomputed();
        }

        internal void NotifyChildChanged() => RaiseSelectionRecomputed();

        private void RaiseSelectionRecomputed()
        {
            OnPropertyChanged(nameof(SelectionState));
            OnPropertyChanged(nameof(CountText));
            SelectionChanged?.Invoke();
        }

        public event Action SelectionChanged;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }
}
