// Stand-in for Revit's API (host not available here): a kind of external resource, named by a GUID.
using System;

namespace Autodesk.Revit.DB
{
    public class ExternalResourceType
    {
        public ExternalResourceType(Guid guid) { TypeId = guid; }

        public Guid TypeId { get; }
        public override bool Equals(object obj) => obj is ExternalResourceType other && other.TypeId == TypeId;
        public override int GetHashCode() => TypeId.GetHashCode();
    }
}
