// Stand-in for Revit's API (host not available here): what to do when copied types clash with the types already in the destination.
namespace Autodesk.Revit.DB
{
    public enum DuplicateTypeAction { Abort, UseDestinationTypes }
}
