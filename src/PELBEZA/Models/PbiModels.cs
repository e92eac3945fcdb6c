/*
 * Plain property bags for a report export: one row for the checked file and check set, one row per
 * location with optional coordinates and offsets, and the run's metadata. They hold no logic. The
 * nullable numbers let a location leave a coordinate, a comparison or an offset empty.
 */
using System;

namespace PELBEZA.Models
{
    public class PbiFileRow
    {
        public DateTime ReportDateLocal     { get; set; }
        public string   RevitFile           { get; set; }
        public string   CheckSetTitle       { get; set; }
        public string   CheckSetDescription { get; set; }
    }

    public class PbiLocation
    {
        public string  File              { get; set; }
        public string  Role              { get; set; }
        public string  LinkInstanceId    { get; set; }
        public string  LinkName          { get; set; }
        public string  Location          { get; set; }
        public bool    IsCurrent         { get; set; }
        public double? EastWest          { get; set; }
        public double? NorthSouth        { get; set; }
        public double? Elevation         { get; set; }
        public double? AngleToTrueNorth  { get; set; }
        public bool?   MatchesHost       { get; set; }
        public double? OffsetMm          { get; set; }
        public double? RotationOffsetDeg { get; set; }
    }

    public class PbiMeta
    {
        public string   ModelKey     { get; set; }
        public string   ModelTitle   { get; set; }
        public string   AddinVersion { get; set; }
        public string   Ruleset      { get; set; }
        public string   RevitVersion { get; set; }
        /// <summary>
        /// Both UTC and local run times are stored; nothing here keeps the two consistent with each
        /// other.
        /// </summary>
        public DateTime RunAtUtc     { get; set; }
        public DateTime RunAtLocal   { get; set; }
        public bool     Partial      { get; set; }
        public bool     Sample       { get; set; }
    }
}
