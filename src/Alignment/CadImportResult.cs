/*
 * Holds everything one DXF import produces. Loaded and ErrorMessage report whether the import
 * succeeded. The lists and counters collect path segments, level labels, layer names and
 * statistics, which CadReader fills in while it reads.
 */
using System.Collections.Generic;
using App.Resources;
using PELBEZA.Models;

namespace Alignment
{
    public sealed class CadImportResult
    {
        public bool Loaded;

        public string ErrorMessage;

        public readonly List<Geometry2D.PathSegment> Segments = new List<Geometry2D.PathSegment>();

        public readonly List<CadLabel> Labels = new List<CadLabel>();

        public int PolylineCount;

        public int MultiLeaderLabelCount;

        public int LeaderCount;

        public int LooseTextCount;

        public int IncompleteCount;

        public string InsertionUnits = StringTable.cv();

        public string AcadVersion = StringTable.cv();

        public readonly List<CadLayerItem> Layers = new List<CadLayerItem>();

        public readonly List<string> SkippedTexts = new List<string>();

        public override string ToString()
        {
            // When Loaded is false the text is a prefix followed by ErrorMessage. Otherwise it
            // reports the segment and label counts, so an unloaded result never shows counts.
            return !Loaded ? StringTable.CachedString755() + ErrorMessage : Segments.Count.ToString() + StringTable.GetStringAt1505() + Labels.Count.ToString() + StringTable.GetStringAt1506();
        }
    }
}
