// Stand-in for Revit's API (host not available here): a push button on a ribbon panel that keeps what it is given.
namespace Autodesk.Revit.UI
{
    public class PushButton : RibbonButton
    {
        public PushButton(PushButtonData data) : base(data.Name)
        {
            ItemText = data.Text;
            ToolTip = data.ToolTip;
            LongDescription = data.LongDescription;
            LargeImage = data.LargeImage;
            Image = data.Image;
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
            AvailabilityClassName = data.AvailabilityClassName;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
        public string AvailabilityClassName { get; set; }
    }
}
