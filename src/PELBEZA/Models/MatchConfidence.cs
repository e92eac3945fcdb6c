namespace PELBEZA.Models
{
    /// <summary>How an element was matched to its target: by classification, category, keyword, or only by hand.</summary>
    public enum MatchConfidence
    {
        Classification,
        Category,
        Keyword,
        Manual
    }
}
