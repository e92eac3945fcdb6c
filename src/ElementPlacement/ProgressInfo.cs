/*
 * Labelled progress state. Remaining is Total minus Done, so 10 total and 4 done gives 6.
 */
namespace ElementPlacement
{
    public sealed class ProgressInfo
    {
        public string Label { get; set; }
        public bool IsActive { get; set; }
        public int Total { get; set; }
        public int Done { get; set; }

        public int Remaining => Total - Done;
    }
}
