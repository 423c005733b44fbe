using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace DiskCloner {
    // Reads the embedded emblem and logo PNGs straight from the assembly
    // without any file on disk. Each decoded bitmap is frozen so it can be
    // shared by every window.
    internal static class IconData {
        private static BitmapImage _emblem;
        private static BitmapImage _logo;

        public static BitmapImage GetBitmap() {
            // Loaded on first request and kept for the life of the process. The lazy check takes
            // no lock.
            if (_emblem == null) _emblem = Load("DiskCloner.emblem.png");
            return _emblem;
        }

        public static BitmapImage GetLogo() {
            if (_logo == null) _logo = Load("DiskCloner.logo.png");
            return _logo;
        }

        private static BitmapImage Load(string resourceName) {
            BitmapImage bi = new BitmapImage();
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)) {
                bi.BeginInit();
                // OnLoad decodes the whole stream inside EndInit, which is why the stream can be
                // disposed right after.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = s;
                bi.EndInit();
            }
            bi.Freeze();
            return bi;
        }
    }
}
