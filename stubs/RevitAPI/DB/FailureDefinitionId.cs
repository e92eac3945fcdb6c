// Stand-in for Revit's API (host not available here): the id (a GUID) of a kind of failure.
using System;

namespace Autodesk.Revit.DB
{
    public class FailureDefinitionId : IEquatable<FailureDefinitionId>
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }

        public Guid Guid { get; }
        public bool IsValidObject => true;

        public bool Equals(FailureDefinitionId other) => other is not null && other.Guid == Guid;
        public override bool Equals(object obj) => Equals(obj as FailureDefinitionId);
        public override int GetHashCode() => Guid.GetHashCode();
        public override string ToString() => Guid.ToString();

        public static bool operator ==(FailureDefinitionId a, FailureDefinitionId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(FailureDefinitionId a, FailureDefinitionId b) => !(a == b);
    }
}
