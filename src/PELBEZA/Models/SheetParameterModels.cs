/*
 * Selection models for exporting parameters by category: a category item with its element count,
 * parameter rows with read-only and type flags, and a tab per category. Each tab holds its
 * parameter rows and forwards their selection changes through one SelectionChanged event. The
 * tab's counts are computed on read and are not notified.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Autodesk.Revit.DB;
using ClosedXML.Excel;

namespace PELBEZA.Models
{
    public class SheetCategoryItem : System.ComponentModel.INotifyPropertyChanged
    {
        public string Name { get; set; }
        public Autodesk.Revit.DB.Category Category { get; set; }
        public Autodesk.Revit.DB.BuiltInCategory BuiltInCategory { get; set; }
        public int ElementCount { get; set; }
        /// <summary>
        /// Only a count of exactly one is singular: "1 element", "0 elements", "3 elements".
        /// </summary>
        public string CountText => $"{ElementCount} element{(ElementCount == 1 ? "" : "s")}";

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }

    public class SheetParameterItem : System.ComponentModel.INotifyPropertyChanged
    {
        public string Name { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsTypeParameter { get; set; }
        public string ReadOnlyText => IsReadOnly ? "read-only" : "";

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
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

    public class CategoryExportTab : System.ComponentModel.INotifyPropertyChanged
    {
        public SheetCategoryItem Category { get; set; }
        public string Header => Category?.Name ?? "";
        public ObservableCollection<SheetParameterItem> Parameters { get; } =
            new ObservableCollection<SheetParameterItem>();

        public event Action SelectionChanged;

        /// <summary>
        /// This subscribes only to the rows present at the time of the call, so call it once after
        /// Parameters is filled. Rows added later are not hooked, and a second call adds a second
        /// handler to each row.
        /// </summary>
        public void HookSelectionEvents()
        {
            foreach (var p in Parameters)
                p.PropertyChanged += (s, e) =>
                {
                    // Only IsSelected changes are forwarded, so IsVisible changes do not fire
                    // SelectionChanged.
                    if (e.PropertyName == nameof(SheetParameterItem.IsSelected))
                        SelectionChanged?.Invoke();
                };
        }

        /// <summary>
        /// Both values are recomputed on each read and raise no change notification.
        /// </summary>
        public int SelectedCount => System.Linq.Enumerable.Count(Parameters, p => p.IsSelected);
        public bool HasTypeParameters => System.Linq.Enumerable.Any(Parameters, p => p.IsTypeParameter);

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }
}
