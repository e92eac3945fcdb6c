namespace PELBEZA.Models
{
    /// <summary>The cross-section of a duct or fitting, read from its first connector.</summary>
    public enum DuctShapeKind
    {
        Unknown,
        Round,
        Rectangular,
        Oval
    }
}
