/*
 * Importer code fills the public counters and lists on one instance, and BuildReport turns them
 * into a multi-line text report built from StringTable fragments. AppendCount leaves out any count
 * that is not positive. The face, solid and mesh lines appear only when one of their own counters
 * is positive. ElementIds is held for callers and is not read here.
 */
using System.Collections.Generic;
using System.Text;
using App.Resources;
using Autodesk.Revit.DB;

namespace CadWallImport;

/// <summary>
/// Counters and messages collected while importing one CAD link, with a readable report.
/// </summary>
public sealed class CadImportSummary
{
    public int LinkIndex;
    public bool IsEmpty;
    public int LineCount;
    public int ArcCount;
    public int SkippedArcCount;
    public int UnknownLayerCount;
    public int SkippedPolyCount;
    public int PolyLineCount;
    public int SkippedPolyLineCount;
    public int ErrorCount;
    public int WarningCount;
    public int FatalCount;
    public int FaceCount;
    public int FaceHoleCount;
    public int FaceSkipCount;
    public int SolidCount;
    public int SolidHoleCount;
    public int MeshCount;
    public int MeshHoleCount;
    public int MeshSkipCount;

    public string LayerLabel = string.Empty;
    public readonly List<string> Messages = new();
    public readonly List<ElementId> ElementIds = new();

    /// <summary>
    /// The report has three parts. First comes a header: either the empty-link text, or the link's
    /// position among totalLinks followed by an optional problem line. Next come the per-kind
    /// counts. Last come at most ten messages. The blank lines after the header only separate
    /// sections, and the final TrimEnd removes any trailing one.
    /// </summary>
    public string BuildReport(int totalLinks)
    {
        StringBuilder sb = new StringBuilder();
        if (IsEmpty)
        {
            sb.AppendLine(StringTable.CachedString710());
            sb.AppendLine();
        }
        else
        {
            sb.AppendLine(StringTable.CachedString711() + LinkIndex + StringTable.CachedString712() + totalLinks + StringTable.CachedString713());
            // The problem line appears when any of the three counters is positive. Errors and
            // warnings are always printed in it, even when zero; for example, 0 errors and 2
            // warnings still shows both numbers. The fatal fragment is added only when FatalCount
            // is positive.
            if (ErrorCount > 0 || WarningCount > 0 || FatalCount > 0)
            {
                string fatalPart = FatalCount > 0
                    ? StringTable.CachedString716() + FatalCount + StringTable.CachedString717()
                    : string.Empty;
                sb.AppendLine(StringTable.CachedString714() + ErrorCount + StringTable.CachedString715() + WarningCount
                    + StringTable.StringAt685() + fatalPart + StringTable.StringAt434());
            }
            sb.AppendLine();
        }

        AppendCount(sb, StringTable.CachedString718(), LineCount);
        AppendCount(sb, StringTable.CachedString719(), PolyLineCount);
        AppendCount(sb, StringTable.CachedString720(), SkippedPolyLineCount);
        AppendCount(sb, StringTable.CachedString721(), ArcCount);
        AppendCount(sb, StringTable.CachedString722(), SkippedArcCount);
        AppendCount(sb, StringTable.CachedString723(), UnknownLayerCount);
        // The layer label follows only when some items had an unknown layer and a label was
        // actually set.
        if (UnknownLayerCount > 0 && LayerLabel.Length > 0)
            sb.AppendLine(StringTable.CachedString724() + LayerLabel);
        AppendCount(sb, StringTable.CachedString725(), SkippedPolyCount);

        // For example, FaceCount 3, FaceHoleCount 0 and FaceSkipCount 1 give the face label, the
        // number 3, and only the skip fragment.
        if (FaceCount > 0 || FaceHoleCount > 0 || FaceSkipCount > 0)
        {
            string holePart = FaceHoleCount > 0
                ? StringTable.CachedString727() + FaceHoleCount + StringTable.CachedString728()
                : string.Empty;
            string skipPart = FaceSkipCount > 0
                ? StringTable.StringAt640() + FaceSkipCount + StringTable.CachedString729()
                : string.Empty;
            sb.AppendLine(StringTable.CachedString726() + FaceCount + holePart + skipPart);
        }

        // The solid line always prints SolidCount, even when only SolidHoleCount is positive.
        if (SolidCount > 0 || SolidHoleCount > 0)
        {
            string holePart = SolidHoleCount > 0
                ? StringTable.CachedString727() + SolidHoleCount + StringTable.CachedString732()
                : string.Empty;
            sb.AppendLine(StringTable.CachedString730() + SolidCount + StringTable.CachedString731() + holePart);
        }

        if (MeshCount > 0 || MeshHoleCount > 0 || MeshSkipCount > 0)
        {
            string holePart = MeshHoleCount > 0
                ? StringTable.CachedString727() + MeshHoleCount + StringTable.CachedString732()
                : string.Empty;
            string skipPart = MeshSkipCount > 0
                ? StringTable.StringAt640() + MeshSkipCount + StringTable.CachedString734()
                : string.Empty;
            sb.AppendLine(StringTable.CachedString733() + MeshCount + StringTable.CachedString731() + holePart + skipPart);
        }

        if (Messages.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine(StringTable.CachedString735() + Messages.Count + StringTable.CachedString736());
            // For example, 13 messages give ten message lines plus a remainder line reporting 3
            // more.
            for (int i = 0; i < Messages.Count && i < 10; i++)
                sb.AppendLine(StringTable.CachedString737() + Messages[i]);
            if (Messages.Count > 10)
                sb.AppendLine(StringTable.CachedString738() + (Messages.Count - 10) + StringTable.CachedString739());
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Appends "label, separator, count" as one line, or nothing when count is zero or negative.
    /// </summary>
    private static void AppendCount(StringBuilder sb, string label, int count)
    {
        if (count > 0)
            sb.AppendLine(label + StringTable.Separator() + count);
    }
}
