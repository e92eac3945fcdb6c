using System.Globalization;

namespace PELBEZA.Models
{
    /// <summary>
    /// One ray's verdict: which BIM element serves that direction.
    /// </summary>
    public sealed class RehostCandidate
    {
        public long   TargetElementId { get; set; }
        public long   LinkInstanceId { get; set; }
        public double ProximityFt { get; set; }
        public bool   IsCurrentHost { get; set; }

        /// <summary>
        /// Which ray produced this candidate.
        /// </summary>
        public int    RayIndex { get; set; }

        public bool   NormalKnown { get; set; }
        public double FaceNormalDot { get; set; }       // 1.0 head-on ... 0 edge-on
        public double FaceAreaSqFt { get; set; }

        public override string ToString()
        {
            // ProximityFt is in feet, at 304.8 mm per foot, rounded to whole millimetres with
            // invariant culture. For example, 0.5 ft gives "target 7 @ 152 mm".
            return "target "
                + TargetElementId
                + " @ "
                + (ProximityFt * 304.8).ToString("F0", CultureInfo.InvariantCulture)
                + " mm";
        }
    }

    /// <summary>
    /// The answer the user is asked to approve before anything is changed.
    /// </summary>
    public sealed class RehostChoice
    {
        /// <summary>
        /// When Ok is false, Problem carries the text to show.
        /// </summary>
        public bool   Ok { get; set; }
        public string Problem { get; set; }

        public long   TargetElementId { get; set; }
        public long   LinkInstanceId { get; set; }
        public double ProximityFt { get; set; }
        public bool   AlreadyHosted { get; set; }

        public bool   Ambiguous { get; set; }

        /// <summary>
        /// -1 means no candidate has been picked as winner.
        /// </summary>
        public int    WinnerIndex { get; set; } = -1;
        public bool   Embedded { get; set; }
        public bool   BuriedDeep { get; set; }
        public bool   Flipped { get; set; }

        // Why candidates were refused — so a failure can say what it saw, not
        // just that it saw nothing.
        public int Considered { get; set; }
        /// <summary>
        /// One counter per refusal reason, tallied against Considered.
        /// </summary>
        public int RejectedBadNumber { get; set; }
        public int RejectedTooFar { get; set; }
        public int RejectedBackFace { get; set; }
        public int RejectedWrongSide { get; set; }
    }
}
