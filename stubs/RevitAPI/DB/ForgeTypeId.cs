// Stand-in for Revit's API (host not available here): an identifier of a unit, spec, symbol or parameter group.
using System;

namespace Autodesk.Revit.DB
{
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this(string.Empty) { }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? string.Empty; }

        public string TypeId { get; }
        public bool Empty() => string.IsNullOrEmpty(TypeId);
        public void Clear() { }
        public bool IsValidObject => true;

        /// <summary>The name part of the id, without schema and version ("autodesk.unit.unit:meters-1.0.1" gives "meters").</summary>
        internal string Short
        {
            get
            {
                string s = TypeId;
                int colon = s.LastIndexOf(':');
                if (colon >= 0) s = s.Substring(colon + 1);
                int dash = s.LastIndexOf('-');
                if (dash > 0) s = s.Substring(0, dash);
                return s;
            }
        }

        /// <summary>Compares ids without their version.</summary>
        public bool SameTypeIdAs(ForgeTypeId other) => other != null && Strip(TypeId) == Strip(other.TypeId);
        private static string Strip(string id) { int dash = id.LastIndexOf('-'); return dash > 0 && id.IndexOf(':') < dash ? id.Substring(0, dash) : id; }

        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }
}
