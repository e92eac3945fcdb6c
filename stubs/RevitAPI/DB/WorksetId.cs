// Stand-in for Revit's API (host not available here): the id of a workset in a document.
using System;

namespace Autodesk.Revit.DB
{
    public class WorksetId : IEquatable<WorksetId>, IComparable<WorksetId>
    {
        public static WorksetId InvalidWorksetId { get; } = new WorksetId(-1);

        public WorksetId(int id) { IntegerValue = id; }

        public int IntegerValue { get; }

        public bool Equals(WorksetId other) => other is not null && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as WorksetId);
        public override int GetHashCode() => IntegerValue.GetHashCode();
        public int CompareTo(WorksetId other) => other is null ? 1 : IntegerValue.CompareTo(other.IntegerValue);
        public override string ToString() => IntegerValue.ToString();

        public static bool operator ==(WorksetId a, WorksetId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(WorksetId a, WorksetId b) => !(a == b);
    }
}
