// Stand-in for Revit's API (host not available here): the faces of a host element (none without geometry).
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public static class HostObjectUtils
    {
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType shellLayerType) => new List<Reference>();
        public static IList<Reference> GetTopFaces(HostObject hostObject) => new List<Reference>();
        public static IList<Reference> GetBottomFaces(HostObject hostObject) => new List<Reference>();
    }
}
