// Stand-in for Revit's API (host not available here): the definition of a parameter held by the document.
namespace Autodesk.Revit.DB
{
    public class InternalDefinition : Definition
    {
        public BuiltInParameter BuiltInParameter { get; set; } = BuiltInParameter.INVALID;
    }
}
