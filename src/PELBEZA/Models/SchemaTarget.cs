namespace PELBEZA.Models
{
    /// <summary>What a naming schema names: the tool or collection it is bound to.</summary>
    public enum SchemaTarget
    {
        None,
        Unassigned,
        Levels,
        Worksets,
        Views,
        ViewTemplates,
        Sheets,
        NewView,
        NewSheet,
        Annotations,
        Families,
        Types,
        Materials,
        ModelFiles
    }
}
