// Stand-in for Revit's API (host not available here): the kinds of category.
namespace Autodesk.Revit.DB
{
    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }
}
