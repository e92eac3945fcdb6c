using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    /// <summary>
    /// One definition of the shared parameter file, flattened with its group name.
    /// </summary>
    public class SharedParamRow
    {
        public string GroupName { get; set; }
        public string Name { get; set; }
        public string TypeName { get; set; }
        public bool AlreadyBound { get; set; }
        public ExternalDefinition Definition { get; set; }
    }
}
