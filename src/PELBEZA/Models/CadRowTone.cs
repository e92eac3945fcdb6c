namespace PELBEZA.Models
{
    /// <summary>A CAD wall row's state: ready to build, built with a warning, or not built.</summary>
    public enum CadRowTone
    {
        Ready,
        Warn,
        Blocked
    }
}
