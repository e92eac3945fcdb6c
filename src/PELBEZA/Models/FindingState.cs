namespace PELBEZA.Models
{
    /// <summary>What is wrong with one audited subject. Ok is the default.</summary>
    public enum FindingState
    {
        Ok,
        Empty,
        Malformed,
        NotInVocabulary,
        NotBound,
        Corrupt,
        OutOfTolerance,
        Unmeasurable
    }
}
