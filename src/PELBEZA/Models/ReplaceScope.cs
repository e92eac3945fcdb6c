namespace PELBEZA.Models
{
    /// <summary>
    /// Which elements a find-and-replace run covers.
    /// </summary>
    public enum ReplaceScope
    {
        Selection,
        ActiveView,
        WholeModel
    }
}
