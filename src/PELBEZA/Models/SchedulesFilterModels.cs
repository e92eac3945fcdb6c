/*
 * View models for building schedules per category. A tab holds the category's fields, a
 * search-filtered copy of them, sort levels and filter rows, each raising property-change
 * notifications for binding. When field selection changes, RefreshFieldOptions rebuilds the names
 * offered to sort levels and filter rows and moves any of them that point at an unselected field.
 * ScheduleFilterOperators maps display text to the Revit ScheduleFilterType and marks which
 * operators need a value, and filter rows look up their operator by that text.
 * ExistingScheduleItem is a selectable entry holding a schedule's id, name and category.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    /// <summary>
    /// Field keeps the SchedulableField next to its display Name, and only IsSelected notifies.
    /// </summary>
    public class ScheduleFieldItem : System.ComponentModel.INotifyPropertyChanged
    {
        public string Name { get; set; }
        public SchedulableField Field { get; set; }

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

    public class ScheduleFilterRow : System.ComponentModel.INotifyPropertyChanged
    {
        private string _fieldName;
        public string FieldName
        {
            get => _fieldName;
            set { _fieldName = value; OnPropertyChanged(nameof(FieldName)); }
        }

        /// <summary>
        /// A new row starts on the first operator in the table, Equals, with an empty value.
        /// </summary>
        private string _operatorDisplay = ScheduleFilterOperators.All[0].Display;
        public string OperatorDisplay
        {
            get => _operatorDisplay;
            // NeedsValue is derived from OperatorDisplay, so this setter raises NeedsValue too.
            // Without that, anything bound to NeedsValue would not react to a change of operator.
            set { _operatorDisplay = value; OnPropertyChanged(nameof(OperatorDisplay)); OnPropertyChanged(nameof(NeedsValue)); }
        }

        /// <summary>
        /// The operator is looked up by its display text, and text that matches no option counts as
        /// needing a value. Example: "Has A Value" gives false and "Equals" gives true.
        /// </summary>
        public bool NeedsValue =>
            ScheduleFilterOperators.All.FirstOrDefault(o => o.Display == OperatorDisplay)?.NeedsValue ?? true;

        private string _valueText = "";
        public string ValueText
        {
            get => _valueText;
            set { _valueText = value; OnPropertyChanged(nameof(ValueText)); }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }

    /// <summary>
    /// This is one sort or grouping level. Its flags are plain values, and each setter raises its
    /// own notification.
    /// </summary>
    public class ScheduleSortLevel : System.ComponentModel.INotifyPropertyChanged
    {
        private string _fieldName;
        public string FieldName
        {
            get => _fieldName;
            set { _fieldName = value; OnPropertyChanged(nameof(FieldName)); }
        }

        private bool _descending;
        public bool Descending
        {
            get => _descending;
            set { _descending = value; OnPropertyChanged(nameof(Descending)); }
        }

        private bool _showHeader;
        public bool ShowHeader
        {
            get => _showHeader;
            set { _showHeader = value; OnPropertyChanged(nameof(ShowHeader)); }
        }

        private bool _showFooter;
        public bool ShowFooter
        {
            get => _showFooter;
            set { _showFooter = value; OnPropertyChanged(nameof(ShowFooter)); }
        }


        private bool _showBlankLine;
        public bool ShowBlankLine
        {
            get => _showBlankLine;
            set { _showBlankLine = value; OnPropertyChanged(nameof(ShowBlankLine)); }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }

    public class ScheduleFilterOperatorOption
    {
        public string Display { get; set; }
        public ScheduleFilterType Type { get; set; }
        /// <summary>
        /// This defaults to true. Only the operators that test for the presence or absence of a
        /// value set it false.
        /// </summary>
        public bool NeedsValue { get; set; } = true;
    }

    public static class ScheduleFilterOperators
    {
        /// <summary>
        /// Order matters because index 0 is the default operator for new filter rows. Display texts
        /// must stay unique, since rows find their option by text.
        /// </summary>
        public static readonly ScheduleFilterOperatorOption[] All = new[]
        {
            new ScheduleFilterOperatorOption { Display = "Equals",                   Type = ScheduleFilterType.Equal            },
            new ScheduleFilterOperatorOption { Display = "Does Not Equal",           Type = ScheduleFilterType.NotEqual         },
            new ScheduleFilterOperatorOption { Display = "Is Greater Than",          Type = ScheduleFilterType.GreaterThan      },
            new ScheduleFilterOperatorOption { Display = "Is Greater Than Or Equal To", Type = ScheduleFilterType.GreaterThanOrEqual },
            new ScheduleFilterOperatorOption { Display = "Is Less Than",             Type = ScheduleFilterType.LessThan         },
            new ScheduleFilterOperatorOption { Display = "Is Less Than Or Equal To", Type = ScheduleFilterType.LessThanOrEqual    },
            new ScheduleFilterOperatorOption { Display = "Contains",                 Type = ScheduleFilterType.Contains         },
            new ScheduleFilterOperatorOption { Display = "Does Not Contain",         Type = ScheduleFilterType.NotContains      },
            new ScheduleFilterOperatorOption { Display = "Begins With",              Type = ScheduleFilterType.BeginsWith       },
            new ScheduleFilterOperatorOption { Display = "Ends With",                Type = ScheduleFilterType.EndsWith         },
            new ScheduleFilterOperatorOption { Display = "Has A Value",              Type = ScheduleFilterType.HasValue,        NeedsValue = false },
            new ScheduleFilterOperatorOption { Display = "Has No Value",             Type = ScheduleFilterType.HasNoValue,      NeedsValue = false },
        };

        /// <summary>
        /// A fresh array is built on every read, in table order.
        /// </summary>
        public static string[] DisplayNames =>
            System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(All, o => o.Display));
    }

    public class CategoryScheduleTab : System.ComponentModel.INotifyPropertyChanged
    {
        public const int MaxSortLevels = 4;

        public SheetCategoryItem Category { get; set; }

        private string _fieldSearchText = "";
        public string FieldSearchText
        {
            get => _fieldSearchText;
            // Every change to the search text immediately rebuilds FilteredFields.
            set
            {
                _fieldSearchText = value;
                OnPropertyChanged(nameof(FieldSearchText));

                RefreshFilteredFields();
            }
        }

        /// <summary>
        /// Field names are matched by a trimmed, case-insensitive substring test. Blank text shows
        /// every field, and a field with a null Name never matches a non-blank query. Example: "
        /// wid " keeps "Width" and "Overall Width".
        /// </summary>
        public void RefreshFilteredFields()
        {
            string q = (FieldSearchText ?? "").Trim();

            var visible = string.IsNullOrEmpty(q)
                ? System.Linq.Enumerable.ToList(Fields)
                : System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Where(Fields, f =>
                        f.Name?.IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0));

            // The same collection is cleared and refilled instead of being replaced, so bindings
            // to FilteredFields stay attached. FilteredFields stays empty until this runs once
            // after Fields is filled.
            FilteredFields.Clear();
            foreach (var item in visible)
                FilteredFields.Add(item);
        }

        public ObservableCollection<ScheduleFieldItem> Fields { get; } =
            new ObservableCollection<ScheduleFieldItem>();

        public ObservableCollection<ScheduleFieldItem> FilteredFields { get; } =
            new ObservableCollection<ScheduleFieldItem>();

        public ObservableCollection<ScheduleSortLevel> SortLevels { get; } =
            new ObservableCollection<ScheduleSortLevel>();

        public ObservableCollection<string> FieldOptions { get; } =
            new ObservableCollection<string>();

        /// <summary>
        /// Header is empty when no category is set, and it raises no notification when Category
        /// changes.
        /// </summary>
        public string Header => Category?.Name ?? "";

        private string _scheduleName;
        public string ScheduleName
        {
            get => _scheduleName;
            set { _scheduleName = value; OnPropertyChanged(nameof(ScheduleName)); }
        }

        /// <summary>
        /// Itemize starts true and GrandTotal starts false.
        /// </summary>
        private bool _itemize = true;
        public bool Itemize
        {
            get => _itemize;
            set { _itemize = value; OnPropertyChanged(nameof(Itemize)); }
        }

        private bool _grandTotal;
        public bool GrandTotal
        {

            get => _grandTotal;
            set { _grandTotal = value; OnPropertyChanged(nameof(GrandTotal)); }
        }

        /// <summary>
        /// The count is made on each read and is never notified, so a binding to it updates only
        /// when it is read again.
        /// </summary>
        public int SelectedFieldCount =>
            System.Linq.Enumerable.Count(System.Linq.Enumerable.Where(Fields, f => f.IsSelected));

        /// <summary>
        /// Call this after field selection changes. FieldOptions becomes "(none)" followed by the
        /// selected field names in Fields order.
        /// </summary>
        public void RefreshFieldOptions()
        {
            var selected = System.Linq.Enumerable
                .ToList(System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(Fields, f => f.IsSelected),
                    f => f.Name));

            FieldOptions.Clear();
            FieldOptions.Add("(none)");
            foreach (var n in selected) FieldOptions.Add(n);

            // Sort levels and filter rows whose field is null or no longer selected move to the
            // first selected name, or to null when nothing is selected, while "(none)" is left
            // alone. Example: with Width and Height selected, a level on Mark becomes Width.
            foreach (var lvl in SortLevels)
                if (lvl.FieldName != "(none)" && (lvl.FieldName == null || !selected.Contains(lvl.FieldName)))
                    lvl.FieldName = System.Linq.Enumerable.FirstOrDefault(selected);

            foreach (var flt in Filters)
                if (flt.FieldName != "(none)" && (flt.FieldName == null || !selected.Contains(flt.FieldName)))
                    flt.FieldName = System.Linq.Enumerable.FirstOrDefault(selected);
        }

        public ObservableCollection<ScheduleFilterRow> Filters { get; } =
            new ObservableCollection<ScheduleFilterRow>();

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }

    public class ExistingScheduleItem : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Id, Name and CategoryName are plain values, and only IsSelected notifies.
        /// </summary>
        public ElementId Id { get; set; }
        public string Name { get; set; }
        public string CategoryName { get; set; }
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
}
