// Stand-in for Revit's API (host not available here): an item on a ribbon panel.
namespace Autodesk.Revit.UI
{
    public class RibbonItem
    {
        public RibbonItem(string name) { Name = name; }
        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
    }
}
