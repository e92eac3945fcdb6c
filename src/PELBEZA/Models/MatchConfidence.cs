namespace PELBEZA.Models
{
    /// <summary>
    /// How an element or rule was matched: by category, by classification, by keyword, or only
    /// by hand.
    /// </summary>
    public enum MatchConfidence
    {
        Category,
        Classification,
        Keyword,
        Manual
    }
}
