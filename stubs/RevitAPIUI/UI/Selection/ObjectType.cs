// Stand-in for Revit's API (host not available here): what the user is asked to pick.
namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }
}
