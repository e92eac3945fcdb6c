/*
 * Holds small settings objects whose ToString builds display text from table strings, converting
 * values stored in feet to millimetres (times 304.8) for display.
 */
namespace CadWallImport;

using Alignment;
using App.Resources;
using PELBEZA.Models;

public sealed class LevelOffsetSpec
{
    public ReleaseChannel Mode;
    public int Number;
    public double Offset;

    /// <summary>
    /// Only Release mode shows the offset in millimetres, using a table format string; any other
    /// mode returns one fixed table string.
    /// </summary>
    public string DescribeValue()
    {
        if (Mode != ReleaseChannel.Release) return StringTable.CachedString743();
        return StringTable.CachedString744() + (Offset * 304.8).ToString(StringTable.StringAt659()) + StringTable.StringAt644();
    }

    public override string ToString()
    {
        return StringTable.StringAt671() + Number.ToString() + StringTable.D() + DescribeValue();
    }
}

/// <summary>
/// Lengths are stored in feet via Geometry2D.MmToFeet, e.g. 1500 mm for DefaultHeight; DefaultCount
/// is a plain number.
/// </summary>
public sealed class WallDefaults
{
    public double DefaultCount = 3.0;
    public double DefaultHeight = Geometry2D.MmToFeet(1500.0);

    public double DefaultBaseOffset = Geometry2D.MmToFeet(150.0);
    public double DefaultSpacing = Geometry2D.MmToFeet(600.0);
    public double DefaultTopLimit = Geometry2D.MmToFeet(2000.0);

    public override string ToString()
    {
        return StringTable.CachedString745() + DefaultCount.ToString() + StringTable.CachedString746() + (DefaultBaseOffset * 304.8).ToString(StringTable.StringAt659()) + StringTable.StringAt544() + (DefaultSpacing * 304.8).ToString(StringTable.StringAt659()) + StringTable.CachedString747() + (DefaultTopLimit * 304.8).ToString(StringTable.StringAt659()) + StringTable.CachedString748();
    }
}
