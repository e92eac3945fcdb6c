// Stand-in for Revit's API (host not available here): the definition of a parameter held by the document.
namespace Autodesk.Revit.DB
{
    public class InternalDefinition : Definition
    {
        public BuiltInParameter BuiltInParameter { get; set; } = BuiltInParameter.INVALID;
        /// <summary>The id of the parameter: the built-in parameter's, or the ParameterElement's a test sets.</summary>
        public ElementId Id
        {
            get => _id ?? (BuiltInParameter != BuiltInParameter.INVALID ? new ElementId(BuiltInParameter) : ElementId.InvalidElementId);
            set => _id = value;
        }
        private ElementId _id;
    }
}
