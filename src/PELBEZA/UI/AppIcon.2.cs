using System;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace PELBEZA.UI
{
    /// <summary>
    /// Lets a window set its own icon instead of leaving it to Revit.
    /// Loads Resources/logo.ico next to this DLL once and caches the result.
    /// </summary>
    internal static class AppIcon
    {
        private static BitmapImage? _cached;
        private static bool _attempted;

        /// <summary>
        /// Null when the .ico could not be read, in which case the window keeps
        /// Revit's icon.
        /// </summary>
        public static BitmapImage? Source
        {
            get
            {
                // After the first attempt the cached result is returned, null included, with no
                // retry.
                if (_attempted)
                    return _cached;
                // Set before loading, so a failed read is not repeated for every window.
                _attempted = true;
                try
                {
                    string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
                    string p = Path.Combine(dir, "Resources", "logo.ico");
                    // A missing file gives null rather than an exception.
                    _cached = File.Exists(p) ? new BitmapImage(new Uri(p)) : null;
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
