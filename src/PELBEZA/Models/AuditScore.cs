namespace PELBEZA.Models
{
    /// <summary>
    /// The score of an audit: the share of checks that ran with nothing worse than Info, out of
    /// 100, and the findings counted by severity (Error and Critical count as critical).
    /// </summary>
    public class AuditScore
    {
        public int Value { get; set; }
        public int Scored { get; set; }
        public int Clean { get; set; }
        public int Critical { get; set; }
        public int Warning { get; set; }
        public int Info { get; set; }

        public bool HasNothingToScore { get { return Scored == 0; } }

        public string Headline
        {
            get
            {
                if (HasNothingToScore) return "No check ran.";
                return Value + " / 100: " + Clean + " of " + Scored + " checks clean; "
                    + Critical + " critical, " + Warning + " warning, " + Info + " info finding(s).";
            }
        }
    }
}
