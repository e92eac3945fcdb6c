// Stand-in for Revit's API (host not available here): Revit's own kinds of external resource.
using System;

namespace Autodesk.Revit.DB
{
    public static class ExternalResourceTypes
    {
        public static class BuiltInExternalResourceTypes
        {
            public static ExternalResourceType RevitLink { get; } = new ExternalResourceType(new Guid("8b9a1e25-2d4b-4a47-a2b4-5f0a7f6a1001"));
            public static ExternalResourceType CADLink { get; } = new ExternalResourceType(new Guid("8b9a1e25-2d4b-4a47-a2b4-5f0a7f6a1002"));
            public static ExternalResourceType KeynoteTable { get; } = new ExternalResourceType(new Guid("8b9a1e25-2d4b-4a47-a2b4-5f0a7f6a1003"));
            public static ExternalResourceType AssemblyCodeTable { get; } = new ExternalResourceType(new Guid("8b9a1e25-2d4b-4a47-a2b4-5f0a7f6a1004"));
        }
    }
}
