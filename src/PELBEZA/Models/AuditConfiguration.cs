/*
 * Declares shared enums for audit subjects and for wall, placement and slot options, plus a set of
 * string constants for workset mapping kinds.
 */
using System;

namespace PELBEZA.Models
{
    public enum SubjectKind
    {
        Element,
        Type,
        Document,
        Link,
        Datum,
        View,
        Sheet,
        Workset,
        Parameter,
        Ruleset
    }
    /// <summary>
    /// Kept as string constants rather than an enum, so mapping kinds are stored and compared as
    /// these exact texts.
    /// </summary>
    public static class WorksetMapKind
    {
        public const string System = "System type";
        public const string Family = "Family";
        public const string Category = "Category";
    }
    public enum WallElevationMode
    {
        Offsets,
        CreateLevels
    }
    public enum WallEdgeMode
    {
        InnerFaces,
        Centrelines,
        OuterFaces
    }
    public enum StraddleMode
    {
        None,
        Overhang,
        ExtendJoin,
        Refuse
    }
    public enum StrayKind
    {
        None,
        OutsideEnvelope,
        NoLocation,
        OutsideLevelBand
    }
    public enum SkirtingFit
    {
        HostMovesBack,
        RecessIntoWall,
        AsTheSweepWas
    }
    public enum SlotLayout
    {
        OneColumn,
        TwoColumnsAcross,
        TwoColumnsDown
    }
    public enum SlotOccupant
    {
        Free,
        Circuit,
        Spare,
        Space
    }
}
