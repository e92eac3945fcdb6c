namespace WallSplitting
{
    /// <summary>
    /// These are counters for one run. Warnings and Errors are created once, and only their
    /// contents change afterwards.
    /// </summary>
    public class ElementTally{public int CreatedCount{get;set;}public int UpdatedCount{get;set;}public int DeletedCount{get;set;}public int SkippedCount{get;set;}public string Label{get;set;}
        public int TotalCount
        {
            get { return UpdatedCount + DeletedCount + SkippedCount; }
        }
        public System.Collections.Generic.List<string> Warnings { get; } = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> Errors { get; } = new System.Collections.Generic.List<string>();
    }}
