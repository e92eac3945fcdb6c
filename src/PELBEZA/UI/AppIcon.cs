using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace PELBEZA.UI
{
    /// <summary>
    /// The PELBEZA mark for a dialog's taskbar icon, read from Resources\logo.ico beside the
    /// add-in DLL. It is loaded once; if the file is missing the icon stays unset.
    /// </summary>
    internal static class AppIcon
    {
        private static BitmapImage _cached;
        private static bool _attempted;

        public static BitmapImage Source
        {
            get
            {
                // _attempted is set before the load, so a missing or unreadable icon is looked for
                // only once. Later calls return the cached result, null included.
                if (_attempted) return _cached;
                _attempted = true;

                try
                {
                    var dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
                    var ico = Path.Combine(dllDir, "Resources", "logo.ico");
                    _cached = File.Exists(ico) ? new BitmapImage(new Uri(ico)) : null;
                }
                catch
                {
                    _cached = null;
                }

                return _cached;
            }
        }
    }
}
