// Stand-in for the hidden strings of LicenseValidator (values not in this repo):
// every member the code uses returns its own name.
namespace awa
{
    public static class bsc
    {
        public static string GS() => nameof(GS);
        public static string Oj() => nameof(Oj);
        public static string Ty() => nameof(Ty);
        public static string tE() => nameof(tE);
        public static string tF() => nameof(tF);
        public static string td() => nameof(td);
        public static string te() => nameof(te);
    }
}
