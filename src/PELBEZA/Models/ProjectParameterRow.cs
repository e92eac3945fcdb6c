/*
 * A bindable row for one project parameter: its definition, binding and categories, plus value
 * counts filled in later. Setting ValuesCounted or any of the three counts raises both its own
 * name and ValuesText, so the summary cell redraws. ValuesText, IsEmpty and the category texts are
 * all derived. ParamValueTallyRow records one distinct value, how many elements hold it, and some
 * sample element ids.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    public class ProjectParameterRow : INotifyPropertyChanged
    {
        public ElementId       DefinitionId    { get; set; }
        public string          Name            { get; set; } = "";
        public string          Kind            { get; set; } = "";
        public string          GroupName       { get; set; } = "";
        public string          SpecName        { get; set; } = "";
        public string          BindingKind     { get; set; } = "";
        public List<string>    CategoryNames   { get; set; } = new List<string>();

        private bool _valuesCounted;
        /// <summary>Has the Values tab been asked to count? Distinguishes "not counted yet" from "counted, and empty".</summary>
        public bool ValuesCounted
        {
            get { return _valuesCounted; }
            // This setter raises even when the value is unchanged, because it has no equality
            // check before raising.
            set { _valuesCounted = value; OnPropertyChanged(nameof(ValuesCounted)); OnPropertyChanged(nameof(ValuesText)); }
        }

        private int _elementsWithValue;
        /// <summary>
        /// Each count is set and raised separately, so between assignments a view may show a mix of
        /// old and new counts.
        /// </summary>
        public  int ElementsWithValue { get { return _elementsWithValue; } set { _elementsWithValue = value; OnPropertyChanged(nameof(ElementsWithValue)); OnPropertyChanged(nameof(ValuesText)); } }

        private int _elementsBlank;
        public  int ElementsBlank { get { return _elementsBlank; } set { _elementsBlank = value; OnPropertyChanged(nameof(ElementsBlank)); OnPropertyChanged(nameof(ValuesText)); } }

        private int _distinctValues;
        public  int DistinctValues { get { return _distinctValues; } set { _distinctValues = value; OnPropertyChanged(nameof(DistinctValues)); OnPropertyChanged(nameof(ValuesText)); } }

        public string CategoriesText
        {
            get
            {
                if (CategoryNames == null || CategoryNames.Count == 0) return "(none)";
                // More than three names collapse to a count, so five categories show "5
                // categories"; three or fewer are joined with commas.
                if (CategoryNames.Count > 3) return CategoryNames.Count + " categories";
                return string.Join(", ", CategoryNames);
            }
        }

        public string CategoriesFull
        {
            // Unlike CategoriesText, this never collapses to a count; it gives every name on its
            // own line.
            get { return (CategoryNames == null || CategoryNames.Count == 0) ? "(none)" : string.Join("\n", CategoryNames); }
        }

        /// <summary>A one-line account of the counted values, or a note that they were not counted yet.</summary>
        public string ValuesText
        {
            get
            {
                if (!ValuesCounted) return "not counted yet";
                // Zero elements with a value takes precedence over the blank count, so a counted
                // parameter with only blanks reads as EMPTY.
                if (ElementsWithValue == 0) return "EMPTY — no element holds a value";
                // For example, 1200 with a value, 3 distinct and 45 blank give "1,200 with a value
                // · 3 distinct · 45 blank"; N0 uses the current culture's group separator.
                return string.Format("{0:N0} with a value · {1:N0} distinct · {2:N0} blank",
                                     ElementsWithValue, DistinctValues, ElementsBlank);
            }
        }

        /// <summary>
        /// Matches the EMPTY wording of ValuesText: true only after counting and when no element
        /// holds a value.
        /// </summary>
        public bool IsEmpty { get { return ValuesCounted && ElementsWithValue == 0; } }

        /// <summary>
        /// Replacing this list raises no notification.
        /// </summary>
        public List<ParamValueTallyRow> Values { get; set; } = new List<ParamValueTallyRow>();

        private bool _isIncluded;
        /// <summary>
        /// Starts unticked, and setting it refreshes no other property.
        /// </summary>
        public  bool IsIncluded { get { return _isIncluded; } set { _isIncluded = value; OnPropertyChanged(nameof(IsIncluded)); } }

        public string      SampleText { get; set; } = "";

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string n = null) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n)); }
    }

    public class ParamValueTallyRow
    {
        public string     Value     { get; set; } = "";
        public int        Count     { get; set; }
        public List<ElementId> SampleIds { get; set; } = new List<ElementId>();

        public string CountText { get { return Count.ToString("N0"); } }
    }
}
