namespace PELBEZA.Models
{
    /// <summary>
    /// How a near-miss connector pair is closed: not at all (left to the user), by moving one
    /// element whole, or by stretching the open end of a run.
    /// </summary>
    public enum JoinPlan
    {
        Manual,
        MoveElement,
        StretchEnd
    }
}
