namespace PELBEZA.Models
{
    /// <summary>
    /// One point on a label's pointer.
    /// </summary>
    public sealed class CadLabelPoint
    {
        public double X;
        public double Y;

        public CadLabelPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// Up to three decimals with trailing zeros dropped, so (1.5, 2) prints "1.5, 2".
        /// </summary>
        public override string ToString() { return X.ToString("0.###") + ", " + Y.ToString("0.###"); }
    }
}
