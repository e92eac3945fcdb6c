namespace PELBEZA.Models
{
    /// <summary>
    /// Whether a parameter sits on the element itself or on its type.
    /// </summary>
    public enum ParamOwner
    {
        Instance,
        Type
    }
}
