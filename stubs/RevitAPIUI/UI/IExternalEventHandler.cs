// Stand-in for Revit's API (host not available here): the work an external event runs inside the host's API context.
namespace Autodesk.Revit.UI
{
    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }
}
