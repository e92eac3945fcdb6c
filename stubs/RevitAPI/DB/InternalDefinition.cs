// Stand-in for Revit's API (host not available here): the definition of a parameter held by the document.
namespace Autodesk.Revit.DB
{
    public class InternalDefinition : Definition
    {
        public BuiltInParameter BuiltInParameter { get; set; } = BuiltInParameter.INVALID;
        /// <summary>The id of the parameter element that stores this definition (a built-in parameter's own id otherwise).</summary>
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
    }
}
