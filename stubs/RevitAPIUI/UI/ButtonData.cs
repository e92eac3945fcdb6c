// Stand-in for Revit's API (host not available here): the description of a button: text, images, the command it runs.
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    public abstract class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name) { Text = text; }
        public string Text { get; set; }
        public ImageSource LargeImage { get; set; }
        public ImageSource Image { get; set; }
    }
}
