using System.Globalization;

namespace WallSplitting
{
    /// <summary>The culture that counts and numbers in messages are formatted with.</summary>
    public static class Culture
    {
        public static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    }
}
