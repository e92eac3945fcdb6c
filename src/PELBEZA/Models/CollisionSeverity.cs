namespace PELBEZA.Models
{
    /// <summary>
    /// How a family type shared with a linked model compares on connectors.
    /// </summary>
    public enum CollisionSeverity
    {
        Match,
        ShapeMismatch,
        SystemMismatch,
        Unknown
    }
}
