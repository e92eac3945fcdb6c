namespace PELBEZA.Models
{
    /// <summary>The mechanical workset packages of the package catalogue.</summary>
    public enum MechanicalPackage
    {
        Core,
        Hvac,
        FireFighting,
        PlumbingCombined,
        PlumbingWaterSupply,
        PlumbingDrainage
    }
}
