namespace PELBEZA.Models
{
    /// <summary>What the CAD label elevations are measured from.</summary>
    public enum CadElevationDatum
    {
        InternalOrigin,
        ProjectBasePoint
    }
}
