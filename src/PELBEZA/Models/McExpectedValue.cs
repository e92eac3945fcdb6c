namespace PELBEZA.Models
{
    /// <summary>A value a model measurement must equal (or must not equal).</summary>
    public class McExpectedValue
    {
        public double Value { get; set; }
        public bool MustEqual { get; set; } = true;

        public McExpectedValue Clone() { return (McExpectedValue)MemberwiseClone(); }
    }
}
