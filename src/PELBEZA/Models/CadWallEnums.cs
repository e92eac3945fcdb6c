using System.Linq;

namespace PELBEZA.Models
{
    /// <summary>
    /// Where a label came from - so the UI can say so plainly.
    /// </summary>
    public enum CadLabelSource
    {
        Detailed,
        Combined,
        MultiLeader,
        LeaderWithText,
        LooseText
    }



}
