/*
 * Declares a ten-member Grade enum in which each base name is followed by its Lower variant.
 */
namespace WallSplitting
{
    public enum Grade
    {
        Alpha,
        AlphaLower,
        Beta,
        BetaLower,
        Gamma,
        GammaLower,
        Delta,
        DeltaLower,
        Epsilon,
        EpsilonLower
    }
}
