namespace PELBEZA.Models
{
    /// <summary>One user workset of the document as WorksetService lists it.</summary>
    public class WorksetRow
    {
        public int WorksetIdValue { get; set; }
        public string Name { get; set; }
        public string OriginalName { get; set; }
        public int ElementCount { get; set; }
        public string Owner { get; set; }
        public bool IsEditable { get; set; }
        public bool IsOpen { get; set; }
    }
}
