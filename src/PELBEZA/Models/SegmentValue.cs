namespace PELBEZA.Models
{
    /// <summary>One allowed value of a naming segment or lookup table: a code and its meaning.</summary>
    public class SegmentValue : LevelCodeRow
    {
    }
}
