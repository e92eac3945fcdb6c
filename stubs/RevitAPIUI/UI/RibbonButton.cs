// Stand-in for Revit's API (host not available here): a ribbon button with its images.
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    public class RibbonButton : RibbonItem
    {
        public RibbonButton(string name) : base(name) { }
        public ImageSource LargeImage { get; set; }
        public ImageSource Image { get; set; }
    }
}
