// Stand-in for Revit's API (host not available here): an element that stores the definition of a project or shared parameter.
namespace Autodesk.Revit.DB
{
    public class ParameterElement : Element
    {
        private InternalDefinition _definition;
        public InternalDefinition GetDefinition() => _definition ?? (_definition = new InternalDefinition { Name = Name });
        /// <summary>Stand-in only: sets the definition this element stores.</summary>
        public void SetDefinition(InternalDefinition definition) => _definition = definition;
    }
}
