using System.Collections.Generic;
using System.Linq;
using PELBEZA.Models;

namespace ElementPlacement
{
    /// <summary>
    /// Represents the complete plan for a re-host operation.
    /// </summary>
    public sealed class RehostPlan
    {
        public PELBEZA.Models.RehostMode Mode { get; set; }

        public double Ratio { get; set; }

        public string Title { get; set; }

        public string Notes { get; set; }

        public System.Collections.Generic.List<ElementSet2> Records { get; private set; }

        public System.Collections.Generic.List<ElementInfo> Sections { get; private set; }

        public System.Collections.Generic.List<PELBEZA.Models.RehostCategoryItem> Categories { get; private set; }

        public int Scanned { get; set; }

        public RehostSummary Options { get; set; }

        public RehostPlan()
        {
            // Private setters mean these lists are created only here, so they are never null.
            Records = new List<ElementSet2>();
            Sections = new List<ElementInfo>();
            Categories = new List<PELBEZA.Models.RehostCategoryItem>();
        }

        /// <summary>
        /// Gets the total number of items across all element sets
        /// </summary>
        public int GetTotalSize
        {
            // Recomputed on every read. An empty Records list gives 0, and a running total past
            // int.MaxValue throws OverflowException.
            get { return Records.Sum(record => record.ItemCount); }
        }

        /// <summary>
        /// Gets a summary string of the re-host operation
        /// </summary>
        public string Describe()
        {
            // The resource format string receives Scanned, total items, record count and section
            // count as {0} to {3}, in that order.
            return string.Format(App.Resources.StringTable.GetString2986(),
                Scanned, GetTotalSize, Records.Count, Sections.Count);
        }
    }
}
