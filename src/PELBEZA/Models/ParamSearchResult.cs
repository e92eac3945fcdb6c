using System.Collections.Generic;

namespace PELBEZA.Models
{
    /// <summary>
    /// Hits of one parameter search, with what was scanned and what matched but cannot be written.
    /// </summary>
    public sealed class ParamSearchResult
    {
        public readonly List<ParamHitRow> Hits = new List<ParamHitRow>();
        public readonly List<string> Skipped = new List<string>();

        public int  ElementsScanned;
        public int  TypesScanned;
        public int  ParametersRead;
        public bool Cancelled;
    }
}
