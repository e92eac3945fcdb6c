/*
 * Gives the colour the audit window draws for each severity; Critical and Error share one colour,
 * and any severity not listed falls to the default.
 */
using System.Windows.Media;
using PELBEZA.Models;

namespace PELBEZA.UI
{
    /// <summary>The colour the audit window draws each severity in.</summary>
    public static class AuditSeverityBrushConverter
    {
        public static Color ColorFor(AuditSeverity severity)
        {
            switch (severity)
            {
                case AuditSeverity.Critical:
                case AuditSeverity.Error: return Color.FromRgb(0xF8, 0x51, 0x49);
                case AuditSeverity.Warning: return Color.FromRgb(0xD2, 0x99, 0x22);
                case AuditSeverity.Info: return Color.FromRgb(0x58, 0xA6, 0xFF);
                default: return Color.FromRgb(0x3F, 0xB9, 0x50);
            }
        }
    }
}
