// Stand-in for Revit's API (host not available here): the base of piping and mechanical system types.
namespace Autodesk.Revit.DB
{
    public class MEPSystemType : ElementType
    {
        public MEPSystemClassification SystemClassification { get; set; } = MEPSystemClassification.UndefinedSystemClassification;
    }
}
