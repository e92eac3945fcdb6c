namespace PELBEZA.Models
{
    /// <summary>The trade whose fixture categories a rehost run ticks; All ticks every category.</summary>
    public enum RehostDiscipline
    {
        Electrical,
        LowCurrent,
        Mechanical,
        All
    }
}
