using System;
using System.Windows;
using Alignment;

namespace PELBEZA.UI
{
    /// <summary>
    /// The dialog behind Notifier: shows a report with an icon for its level.
    /// </summary>
    public static class PelbezaMessageWindow
    {
        public static void Show(SizeClass level, string source, string text, Exception exception)
        {
            MessageBoxImage icon = level == SizeClass.Large ? MessageBoxImage.Error
                : level == SizeClass.Medium ? MessageBoxImage.Warning : MessageBoxImage.Information;
            MessageBox.Show(text ?? "", string.IsNullOrEmpty(source) ? "PELBEZA" : source, MessageBoxButton.OK, icon);
        }
    }
}
