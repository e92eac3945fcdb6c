namespace PELBEZA.Models
{
    /// <summary>How a model check is judged.</summary>
    public enum McRule
    {
        Report,
        FailIfAny,
        PassFailValue
    }
}
