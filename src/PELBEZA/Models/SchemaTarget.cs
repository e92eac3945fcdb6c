namespace PELBEZA.Models
{
    /// <summary>What a naming schema names: the tool or collection it is bound to.</summary>
    public enum SchemaTarget
    {
        None,
        Unassigned = None,
        Levels,
        Worksets,
        Views,
        ViewTemplates,
        Sheets,
        Annotations,
        Families,
        NewSheet = Families,
        Types,
        NewView = Types,
        Materials,
        ModelFiles
    }
}
