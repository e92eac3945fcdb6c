namespace PELBEZA.Models
{
    /// <summary>The kind of result of testing one value against a code format.</summary>
    public enum CodeMatchOutcome
    {
        Match,
        NoFormat,
        Empty,
        WrongSectionCount,
        WrongShape,
        WrongValue,
        NotInVocabulary,
        PatternTimeout
    }
}
