using System.ComponentModel;
using System.Windows.Media.Imaging;
namespace DiskCloner {
    // ==================================================== RECOVERY ITEM : copie temporaire et vignette ==========
    public sealed partial class RcItem {
        /// Extraction du contenu en copie temporaire tentee, et reussie.
        public bool CacheAttempted;
        public bool Cached;
        public BitmapSource Thumb { get; set; }
        /// Previent la liste que toutes les valeurs affichees ont change.
        public void Refresh() { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(string.Empty)); }
    }
}
