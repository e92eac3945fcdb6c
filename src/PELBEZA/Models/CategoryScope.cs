namespace PELBEZA.Models
{
    /// <summary>One category in an audit scope: the BuiltInCategory name and its display name.</summary>
    public class CategoryScope
    {
        public string BuiltInCategory { get; set; }
        public string Display { get; set; }

        public override string ToString() { return Display ?? BuiltInCategory ?? ""; }
    }
}
