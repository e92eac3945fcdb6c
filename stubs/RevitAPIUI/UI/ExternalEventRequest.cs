// Stand-in for Revit's API (host not available here): the host's answer to a raised external event.
namespace Autodesk.Revit.UI
{
    public enum ExternalEventRequest { Accepted = 0, Pending = 1, Denied = 2, TimedOut = 3 }
}
