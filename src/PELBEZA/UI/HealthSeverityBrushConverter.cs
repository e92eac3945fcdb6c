/*
 * A WPF value converter that turns a HealthSeverity into a frozen brush, either solid or, in
 * Background mode, the same colour at low opacity; ColorFor and BrushFor can also be called
 * directly.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using PELBEZA.Models;

namespace PELBEZA.UI
{
    /// <summary>
    /// Maps a HealthSeverity to its colour. With Mode "Background" it gives a dim tint of the
    /// same colour for pills and row backgrounds.
    /// </summary>
    public class HealthSeverityBrushConverter : IValueConverter
    {
        public string Mode { get; set; }

        public static Color ColorFor(HealthSeverity severity)
        {
            switch (severity)
            {
                case HealthSeverity.Critical: return Color.FromRgb(0xF8, 0x51, 0x49);
                case HealthSeverity.Warning: return Color.FromRgb(0xD2, 0x99, 0x22);
                case HealthSeverity.Info: return Color.FromRgb(0x58, 0xA6, 0xFF);
                default: return Color.FromRgb(0x3F, 0xB9, 0x50);
            }
        }

        public static Brush BrushFor(HealthSeverity severity)
        {
            var brush = new SolidColorBrush(ColorFor(severity));
            // Freezing makes the brush immutable, so WPF can share it and use it off the thread
            // that made it.
            brush.Freeze();
            return brush;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value that is not a HealthSeverity, null included, is drawn as Info.
            HealthSeverity severity = value is HealthSeverity s ? s : HealthSeverity.Info;
            if (!string.Equals(Mode, "Background", StringComparison.OrdinalIgnoreCase)) return BrushFor(severity);
            Color c = ColorFor(severity);
            // Alpha 0x33 is 51 of 255, so the tint is about one fifth opaque and lets most of the
            // background show through.
            var tint = new SolidColorBrush(Color.FromArgb(0x33, c.R, c.G, c.B));
            tint.Freeze();
            return tint;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
