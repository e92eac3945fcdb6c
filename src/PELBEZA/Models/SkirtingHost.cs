using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PELBEZA.Models
{
    /// <summary>
    /// One host wall as it stood when it was read. Plain data: no element
    /// reference is carried.
    /// </summary>
    public sealed class SkirtingHost
    {
        public ElementId HostId;
        public ElementId TypeId;
        public Curve Curve;
        public bool IsLine;
        public ElementId LevelId;
        public double LevelZ;
        public int WorksetId;
        public ElementId PhaseCreatedId;
        public ElementId PhaseDemolishedId;
        public bool IsGroupMember;
        public bool Pinned;
        public bool Selected;

        /// <summary>Set when the host cannot be read.</summary>
        public string Problem;
        public bool Retypable;
        public List<ElementId> JoinedAtStart = new List<ElementId>();
        public List<ElementId> JoinedAtEnd = new List<ElementId>();

        /// <summary>Face offsets from the wall line; NaN until filled in.</summary>
        public double FaceLeft = double.NaN;
        /// <summary>
        /// NaN compares false with everything, including itself, so test with double.IsNaN before
        /// using either face.
        /// </summary>
        public double FaceRight = double.NaN;

        /// <summary>
        /// Every id starts invalid and the workset at -1, so a field that was never read stays
        /// distinguishable from a real value. Retypable starts true, so a host may be retyped
        /// unless something clears it.
        /// </summary>
        public SkirtingHost()
        {
            HostId = ElementId.InvalidElementId;
            TypeId = ElementId.InvalidElementId;
            LevelId = ElementId.InvalidElementId;
            PhaseCreatedId = ElementId.InvalidElementId;
            PhaseDemolishedId = ElementId.InvalidElementId;
            WorksetId = -1;
            Retypable = true;
        }

        public override string ToString() => "host " + HostId + (Problem != null ? " (" + Problem + ")" : "");
    }
}
