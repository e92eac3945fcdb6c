namespace PELBEZA.Models
{
    /// <summary>
    /// The workset packages the worksets window offers for MEP models.
    /// </summary>
    public enum MechanicalPackage
    {
        Core,
        Hvac,
        PlumbingCombined,
        PlumbingWaterSupply,
        PlumbingDrainage,
        FireFighting
    }
}
