namespace PELBEZA.Models
{
    /// <summary>
    /// Why an element of the selection is left out of a mirror; None when it is mirrored.
    /// </summary>
    public enum MirrorExcludeReason
    {
        None,
        Locked,
        CannotMirror,
        ViewSpecific,
        LinkedFile,
        GeneratedByParent
    }
}
