/*
 * Builds and shows a modal dark message window in code: an accent bar chosen by the SizeClass
 * level, the message, and, when an exception is passed, an expander holding its full text. The
 * call returns only once the window is closed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Alignment;

namespace PELBEZA.UI
{
    /// <summary>
    /// Plain WPF message box for Notifier's reports: the source as title, the message, and the
    /// exception's type and stack under an expander when there is one.
    /// </summary>
    public static class PelbezaMessageWindow
    {
        public static void Show(SizeClass level, string source, string message, Exception exception)
        {
            SolidColorBrush fg = new SolidColorBrush(Color.FromRgb(0xEA, 0xEE, 0xF3));
            // Large and Medium each get their own accent, and any other level gets the third.
            Color accent = level == SizeClass.Large ? Color.FromRgb(0xE0, 0x5A, 0x4F)
                : level == SizeClass.Medium ? Color.FromRgb(0xE8, 0xB3, 0x3C) : Color.FromRgb(0x4F, 0x9D, 0xE0);

            // A null source or message shows as empty text; the fixed width with SizeToContent on
            // height lets the wrapped message set the height.
            Window win = new Window
            {
                Title = source ?? "",
                Width = 480,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromRgb(0x12, 0x16, 0x1C)),
                Icon = AppIcon.Source
            };

            StackPanel root = new StackPanel { Margin = new Thickness(20) };
            root.Children.Add(new Border { Height = 3, Background = new SolidColorBrush(accent), Margin = new Thickness(0, 0, 0, 12) });
            root.Children.Add(new TextBlock
            {
                Text = message ?? "",
                Foreground = fg,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            });

            if (exception != null)
            {
                // The expander starts collapsed and shows only the exception type;
                // exception.ToString() adds the message and stack trace, which scroll past 240
                // units.
                root.Children.Add(new Expander
                {
                    Header = exception.GetType().Name,
                    Foreground = fg,
                    Margin = new Thickness(0, 12, 0, 0),
                    Content = new TextBox
                    {
                        Text = exception.ToString(),
                        IsReadOnly = true,
                        TextWrapping = TextWrapping.Wrap,
                        MaxHeight = 240,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                    }
                });
            }

            // Being both default and cancel, the OK button answers to Enter and Escape alike.
            Button ok = new Button
            {
                Content = "OK",
                Width = 84,
                Height = 30,
                IsDefault = true,
                IsCancel = true,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            // Setting DialogResult on a window shown with ShowDialog closes it.
            ok.Click += delegate { win.DialogResult = true; };
            root.Children.Add(ok);

            win.Content = root;
            win.ShowDialog();
        }
    }
}
