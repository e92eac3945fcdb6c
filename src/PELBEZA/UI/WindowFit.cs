using System;
using System.Windows;

namespace PELBEZA.UI
{
    /// <summary>
    /// Keeps a dialog on the screen it opened on, so its buttons are reachable.
    /// </summary>
    public static class WindowFit
    {
        const double Margin = 40.0;

        public static void ToScreen(Window w)
        {
            if (w == null) return;
            try
            {
                Rect wa = SystemParameters.WorkArea;
                if (wa.Width <= 0.0 || wa.Height <= 0.0) return;
                // The cap never goes below 320 by 240. For example, a 1366 by 728 work area gives
                // a cap of 1326 by 688.
                double maxW = Math.Max(320.0, wa.Width - Margin);
                double maxH = Math.Max(240.0, wa.Height - Margin);
                w.MaxWidth = maxW;
                w.MaxHeight = maxH;
                // NaN means the size is automatic, as with SizeToContent, so it is left to WPF and
                // the Max caps.
                if (!double.IsNaN(w.Width) && w.Width > maxW) w.Width = maxW;
                if (!double.IsNaN(w.Height) && w.Height > maxH) w.Height = maxH;
                // WPF lets a minimum win over a maximum, so minimums above the cap are lowered
                // too.
                if (!double.IsNaN(w.MinWidth) && w.MinWidth > maxW) w.MinWidth = maxW;
                if (!double.IsNaN(w.MinHeight) && w.MinHeight > maxH) w.MinHeight = maxH;
            }
            catch { /* sizing only - never let a dialog fail over it */ }
        }
    }
}
