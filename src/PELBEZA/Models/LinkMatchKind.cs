namespace PELBEZA.Models
{
    /// <summary>How a link was matched to a file to reload it from.</summary>
    public enum LinkMatchKind
    {
        None,
        SameName,
        OtherRevision,
        Picked
    }
}
