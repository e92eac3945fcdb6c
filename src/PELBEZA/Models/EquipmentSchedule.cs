using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace PELBEZA.Models
{
    /// <summary>
    /// One column of an equipment schedule, after the header has been folded
    /// in. Keeping the whole path + unit together means the preview can show
    /// "Weight · kg" taken from two stacked rows.
    /// </summary>
    public class ScheduleColumn : INotifyPropertyChanged
    {
        /// <summary>
        /// Zero-based. A column with no path is headed by Index + 1, so index 2 reads "Column 3".
        /// </summary>
        public int Index { get; set; }
        public List<string> Path { get; set; } = new List<string>();
        public string Unit { get; set; }
        public ScheduleValueKind Kind { get; set; }
        public int FilledCount { get; set; }

        private string _parameterName;
        public string ParameterName
        {
            get { return _parameterName; }
            // Raises on every set, even when the value is unchanged.
            set { _parameterName = value; OnPropertyChanged(); }
        }

        private bool _isIncluded = true;
        public bool IsIncluded
        {
            get { return _isIncluded; }
            set { _isIncluded = value; OnPropertyChanged(); }
        }

        public string Heading
        {
            get
            {
                // Only the last path entry names the column. Path Mechanical, Weight with unit kg
                // gives "Weight kg", while PathText gives "Mechanical · Weight · kg".
                return (Path.Count > 0 ? Path[Path.Count - 1] : "Column " + (Index + 1))
                       + (string.IsNullOrWhiteSpace(Unit) ? "" : " " + Unit);
            }
        }

        public string PathText
        {
            get { return string.Join(" · ", Path.Concat(
                string.IsNullOrWhiteSpace(Unit) ? Enumerable.Empty<string>() : new[] { Unit })); }
        }

        public string KindText { get { return Kind.ToString(); } }
        public override string ToString()
        {
            return Heading;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null)
        { if (PropertyChanged != null) PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(n)); }
    }

    /// <summary>
    /// One row of the schedule as read from Excel, keyed by column index.
    /// </summary>
    public class ScheduleDataRow
    {
        public string GroupLabel { get; set; }
        public Dictionary<int, string> Values { get; set; } = new Dictionary<int, string>();

        // Where it came from, so a match can be traced back.
        public int SourceRow { get; set; }
        public string Key { get; set; }

        public string Value(int index)
        {
            // A missing column comes back as "", so callers cannot tell an absent cell from a
            // blank one.
            string v; return Values.TryGetValue(index, out v) ? v : "";
        }

        public override string ToString()
        {
            return Key ?? "(row)";
        }
    }

    /// <summary>
    /// A schedule, read but not yet applied.
    /// </summary>
    public class EquipmentScheduleDef
    {
        public string SourceSheet { get; set; }    // which worksheet it was found on
        public string Title { get; set; }          // the schedule's own title, when there is one
        public int HeaderFirstRow { get; set; }
        public int HeaderLastRow { get; set; }     // inclusive
        public int DataFirstRow { get; set; }

        public List<ScheduleColumn> Columns { get; set; } = new List<ScheduleColumn>();
        public List<ScheduleDataRow> Rows { get; set; } = new List<ScheduleDataRow>();

        // The column rows are matched on, when there is one.
        public ScheduleColumn KeyColumn { get; set; }

        public List<string> Warnings { get; set; } = new List<string>();

        /// <summary>
        /// Both rows are inclusive, so a header on rows 3 and 4 gives a depth of 2.
        /// </summary>
        public int HeaderDepth { get { return HeaderLastRow - HeaderFirstRow + 1; } }
        public bool IsUsable { get { return Columns.Count > 0 && Rows.Count > 0; } }
        /// <summary>
        /// An unusable schedule shows "nothing to read" even when it carries warnings.
        /// </summary>
        public string StatusText { get { return IsUsable ? (Warnings.Count > 0 ? Warnings.Count + " warning(s)" : "OK") : "nothing to read"; } }

        public override string ToString()
        {
            // Falls back to the sheet name when there is no title.
            return (Title ?? SourceSheet) + " (" + Columns.Count + " columns, " + Rows.Count + " rows)";
        }
    }

    public class EquipmentScheduleSet
    {
        public string SourceFile { get; set; }
        public List<EquipmentScheduleDef> Schedules { get; set; } = new List<EquipmentScheduleDef>();
        public List<string> Warnings { get; set; } = new List<string>();

        /// <summary>
        /// Only counts schedules, so a set whose schedules are all unusable is not empty.
        /// </summary>
        public bool IsEmpty { get { return Schedules.Count == 0; } }
    }
}
