namespace ElementPlacement
{
    /// <summary>
    /// The discipline picked for the naming tools: Standard mechanical, StandardAlt electrical,
    /// Extended structural, ExtendedAlt architecture.
    /// </summary>
    public enum OptionKind
    {
        Standard,
        StandardAlt,
        Extended,
        ExtendedAlt
    }
}
