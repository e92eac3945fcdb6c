namespace PELBEZA.Models
{
    /// <summary>One view or sheet of a browser plan under its three group levels.</summary>
    public class BrowserPlanRow
    {
        public string MajorGroup { get; set; }
        public string MinorGroup { get; set; }
        public string SubMinorGroup { get; set; }
        public string ViewName { get; set; }
    }
}
