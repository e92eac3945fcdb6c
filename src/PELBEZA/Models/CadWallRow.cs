using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
namespace PELBEZA.Models
{
    /// <summary>
    /// One grid row - either a wall as built, or a run that came out wrong and needs a decision.
    /// </summary>
    public sealed class CadWallRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Feet-to-metres factor. The millimetre helper uses 304.8, which is the same factor times
        /// 1000.
        /// </summary>
        const double FtToM = 0.3048;

        public int RunId;
        public int SegmentIndex;
        public int SegmentCount;

        public bool IsArc;
        public double AX, AY, BX, BY;
        public double MidX, MidY;
        public double RadiusFeet;
        public double LengthFeet;

        public double ThicknessFeet;     // the measured centreline-to-centreline distance
        public double TypeWidthFeet;     // the width the type actually has

        public double TopFeet;
        public double BottomFeet;

        //Wall Behaviour
        public WallElevationMode Mode;   // what will happen to this row
        public double BaseOffsetFeet;
        public double HeightFeet;
        public string BaseLevelName { get; set; }    // CreateLevels: the level the wall is based on
        public string TopLevelName { get; set; }     // CreateLevels: the top level
        public string ConstraintText
        {
            get
            {
                // Level names appear only in CreateLevels mode, and a missing name shows "?".
                if (Mode == WallElevationMode.CreateLevels)
                    return (BaseLevelName ?? "?") + "  →  " + (TopLevelName ?? "?");
                return "offset " + M(BaseOffsetFeet) + " m";
            }
        }

        /// <summary>
        /// Where this wall's label came from.
        /// </summary>
        public string LabelSourceText { get; set; }

        /// <summary>
        /// THIS wall's own facts only ("coincident", "longest arc wins").
        /// </summary>
        public string NoteText { get; set; }

        public string StatusText { get; set; }

        public CadRowTone Tone
        {
            get;
            set;
        }

        /// <summary>
        /// Rows start included. Only Include, SplitStationM and SplitText raise PropertyChanged, so
        /// every other field must be set before the row is bound.
        /// </summary>
        bool _include = true;
        public bool Include
        {
            get { return _include; }
            set
            {
                // A blocked row cannot be turned on - this is what actually decides what gets built.
                bool v = value && !(Tone == CadRowTone.Blocked);
                // Tone is read at assignment time, so set Tone before Include. The notification
                // fires only on a real change.
                if (_include != v) { _include = v; Raise("Include"); }
            }
        }

        public readonly List<long> CreatedIdValues = new List<long>();

        /// <summary>The CAD handles behind this row, for a traceable report.</summary>
        public string SourceHandles = "";

        public event PropertyChangedEventHandler PropertyChanged;

        void Raise(string n)
        {
            var h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(n));
        }

        static string M(double feet) { return (feet * FtToM).ToString("0.###"); }
        static string Mm(double feet) { return (feet * 304.8).ToString("0"); }


        public string RunText
        {
            // SegmentIndex is zero-based. Segment 1 of 3 in run 4 shows "Run 4 (2/3)", and a
            // single segment shows "Run 4".
            get { return SegmentCount <= 1 ? ("Run " + RunId) : ("Run " + RunId + " (" + (SegmentIndex + 1) + "/" + SegmentCount + ")"); }
        }
        public string ShapeText
        {
            // Show the curvature so a coarse estimate is visible and the reader can judge it.
            get { return !IsArc ? "straight" : ("arc " + M(RadiusFeet) + " m"); }
        }
        public string LengthText { get { return M(LengthFeet) + " m"; } }
        public string ThicknessText
        {
            get
            {
                string s = Mm(ThicknessFeet) + " mm";
                // Uses the same 1 mm test as ThicknessMismatch, so keep the two in step. A
                // TypeWidthFeet of 0 or less means there is no type width to compare.
                if (TypeWidthFeet > 0 && Math.Abs(ThicknessFeet - TypeWidthFeet) * 304.8 >= 1.0)
                    return s + "  (type " + Mm(TypeWidthFeet) + ")";
                return s;
            }
        }

        public bool ThicknessMismatch
        {
            // For example, 0.6562 ft (200 mm) against a 0.6890 ft type (210 mm) differs by 10 mm
            // and is flagged.
            get { return TypeWidthFeet > 0 && Math.Abs(ThicknessFeet - TypeWidthFeet) * 304.8 >= 1.0; }
        }

        public string TopText         { get { return M(TopFeet); } }
        public string BottomText      { get { return M(BottomFeet); } }

        public string BaseOffsetText  { get { return M(BaseOffsetFeet) + " m"; } }          // Base offset on every wall, any mode
        public string HeightText      { get { return M(HeightFeet) + " m"; } }

        /// <summary>
        /// Set both bounds before assigning SplitStationM, because it clamps to whatever bounds are
        /// present at that moment.
        /// </summary>
        public double SplitMinM, SplitMaxM;   // bounds for the editable box

        double _splitStationM;
        public double SplitStationM
        {
            get { return _splitStationM; }
            set
            {
                double v = value;
                if (v < SplitMinM) v = SplitMinM;
                if (v > SplitMaxM) v = SplitMaxM;
                // The tolerance avoids re-raising on floating-point noise. SplitText is raised too
                // because it renders this value.
                if (Math.Abs(_splitStationM - v) > 1e-9)
                {
                    _splitStationM = v;
                    Raise("SplitStationM");
                    Raise("SplitText");
                }
            }
        }

        public bool IsSplitEditable { get { return SegmentIndex > 0; } }   // only follow-on segments expose it
        public bool IsSplitReadOnly { get { return !IsSplitEditable; } }

        public string SplitText
        {
            // Rows that cannot be edited show an empty string rather than 0.
            get { return IsSplitEditable ? _splitStationM.ToString("0.###") : ""; }
            set
            {
                if (!IsSplitEditable) return;
                double v;
                // Text that fails to parse in the current culture re-raises SplitText, so the box
                // reverts to the stored value. Parsed values out of range are clamped.
                if (double.TryParse((value ?? "").Trim(), out v)) SplitStationM = v;
                else Raise("SplitText");
            }
        }

        public override string ToString()
        {
            return RunText + "  " + LengthText + "  " + TopText + "/" + BottomText;
        }
    }

}
