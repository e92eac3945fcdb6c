// Stand-in for Revit's API (host not available here): the kinds of file a model refers to.
namespace Autodesk.Revit.DB
{
    public enum ExternalFileReferenceType
    {
        CADLink = 0,
        DWFMarkup = 1,
        Decal = 2,
        RevitLink = 3,
        KeynoteTable = 4,
        AssemblyCodeTable = 5
    }
}
