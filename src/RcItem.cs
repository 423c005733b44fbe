/*
 * View model for one recovery result row, wrapping a file-system candidate with display strings,
 * status brushes, a size and an exportable flag.
 */
using System.ComponentModel;
using System.Windows.Media;
using System.Security.Principal;
using Microsoft.Win32;
using System.Media;
using DiskCloner.Recovery;
namespace DiskCloner {
    // ==================================================== RECOVERY ITEM ==========
    public sealed class RcItem : INotifyPropertyChanged {
        public FsCandidate Cand;
        private bool _sel;
        public bool Selected { get { return _sel; }
            // Only Selected raises PropertyChanged, and only when the value actually changes. The
            // other properties notify nothing, so later changes to them are not reported to
            // bindings.
            set { if (_sel != value) { _sel = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Selected")); } } }
        public string Name { get; set; }
        public string Folder { get; set; }
        public string SizeText { get; set; }
        public string TypeText { get; set; }
        public string StatusText { get; set; }
        public Brush StatusFg { get; set; }
        public Brush StatusBg { get; set; }
        public string DateText { get; set; }
        public long Size;
        public bool Exportable;
        public event PropertyChangedEventHandler PropertyChanged;
        /// V6.1: subscribers hold a strong ref to this VM, drop them on prepare rebuild.
        public void ResetHandlers() { PropertyChanged = null; }
    }
}
