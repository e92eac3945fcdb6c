/*
 * Builds a modal one-line text dialog in code and returns the typed text when the user confirms,
 * or null when they cancel or close it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PELBEZA.UI
{
    /// <summary>
    /// Plain WPF text prompt, parented on the caller's window (or, failing that,
    /// screen-centred). Returns the entered text, or null when cancelled.
    /// </summary>
    public static class Prompt
    {
        /// <summary>
        /// A null owner centres the dialog on the screen instead of over the owner. A null initial
        /// value gives an empty box.
        /// </summary>
        public static string ForText(Window owner, string title, string label, string initial)
        {
            Thickness pad = new Thickness(7, 5, 7, 5);
            // One brush is shared by the label text, the typed text and the caret.
            SolidColorBrush fg = new SolidColorBrush(Color.FromRgb(0xEA, 0xEE, 0xF3));

            Window win = new Window
            {
                Title = title,
                Width = 440,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Owner = owner,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromRgb(0x12, 0x16, 0x1C)),
                Icon = AppIcon.Source
            };

            StackPanel root = new StackPanel { Margin = new Thickness(20) };
            root.Children.Add(new TextBlock
            {
                Text = label,
                Foreground = fg,
                FontFamily = new FontFamily("Bahnschrift, Segoe UI"),
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 8)
            });

            TextBox box = new TextBox
            {
                Text = initial ?? "",
                FontSize = 13,
                Padding = pad,
                Background = new SolidColorBrush(Color.FromRgb(0x1D, 0x24, 0x2D)),
                Foreground = fg,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x33, 0x3F)),
                CaretBrush = fg
            };
            root.Children.Add(box);

            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            // IsDefault lets Enter press this button, and IsCancel lets Escape close the dialog
            // without a result.
            Button ok = new Button { Content = "Create", Width = 96, Height = 30, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            Button cancel = new Button { Content = "Cancel", Width = 84, Height = 30, IsCancel = true };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            root.Children.Add(buttons);

            win.Content = root;

            string result = null;
            // The text is captured only on this click. Setting DialogResult also closes the
            // window.
            ok.Click += delegate { result = box.Text; win.DialogResult = true; };

            // The box is focused and its text selected once the window has loaded, so typing
            // replaces the initial value.
            win.Loaded += delegate
            {
                box.Focus();
                box.SelectAll();
            };

            bool? accepted = win.ShowDialog();
            // ShowDialog returns false or null for Cancel, Escape or the title-bar close, and all
            // of these return null here.
            if (accepted != true)
                return null;

            return result;
        }
    }
}
