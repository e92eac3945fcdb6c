namespace PELBEZA.Models
{
    /// <summary>
    /// How an element compares with its row in a position snapshot.
    /// </summary>
    public enum PositionStatus
    {
        Unchanged,
        Moved,
        LevelChanged,
        Missing
    }
}
