namespace PELBEZA.Models
{
    /// <summary>Which architectural surfaces a rehost scan looks for, in the order of the mode picker.</summary>
    public enum RehostMode
    {
        Ceilings,
        Walls,
        Auto,
        NearestAny
    }
}
