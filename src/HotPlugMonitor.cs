using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Interop;
using System.Windows.Threading;

namespace DiskCloner {
    // Watches for disks being plugged or unplugged while the app stays open.
    // Two signals are used together because each one alone misses cases :
    // the WM_DEVICECHANGE window message fires promptly but not for every
    // hub topology, and a low-frequency poll catches changes the message
    // skipped. A disk that vanishes is not reported immediately : its id is
    // kept as "suspect" across two scans and only announced missing if a
    // scan still does not see it, so a momentary stack reset (seen with
    // some USB docks) does not trigger a false alert.
    public sealed class HotPlugMonitor {
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVNODES_CHANGED = 0x0007;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        private readonly DispatcherTimer _debounce;
        private readonly DispatcherTimer _poll;
        private readonly DispatcherTimer _recheck;
        private bool _scanning;
        private bool _rescan;
        private readonly HashSet<string> _suspect = new HashSet<string>();
        private List<DiskInfo> _known = new List<DiskInfo>();

        // added : new disks · removed : confirmed missing (after the extra
        // re-check) · disks : the current full list · quiet : true when no
        // disk was added or removed and only the state of a disk changed.
        public event Action<List<DiskInfo>, List<DiskInfo>, List<DiskInfo>, bool> Changed;

        public HotPlugMonitor() {
            _debounce = new DispatcherTimer();
            _debounce.Interval = TimeSpan.FromMilliseconds(1200);
            _debounce.Tick += delegate { _debounce.Stop(); ScanAsync(); };
            _poll = new DispatcherTimer();
            _poll.Interval = TimeSpan.FromSeconds(6);
            _poll.Tick += delegate { ScanAsync(); };
            _recheck = new DispatcherTimer();
            _recheck.Interval = TimeSpan.FromMilliseconds(1500);
            _recheck.Tick += delegate { _recheck.Stop(); ScanAsync(); };
        }

        public void Start(HwndSource source, List<DiskInfo> initial) {
            _known = new List<DiskInfo>(initial);
            if (source != null) source.AddHook(WndProc);
            _poll.Start();
        }

        public void SetKnown(List<DiskInfo> disks) {
            _known = new List<DiskInfo>(disks);
            // Clearing suspects keeps a disk absent from the replaced list from later being
            // reported as removed.
            _suspect.Clear();
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
            if (msg == WM_DEVICECHANGE) {
                int code = wParam.ToInt32();
                if (code == DBT_DEVNODES_CHANGED || code == DBT_DEVICEARRIVAL
                        || code == DBT_DEVICEREMOVECOMPLETE) {
                    // Restarting the timer coalesces a burst of device messages into one scan 1.2
                    // s after the last one.
                    _debounce.Stop();
                    _debounce.Start();
                }
            }
            return IntPtr.Zero;
        }

        private async void ScanAsync() {
            // While a scan is awaiting, further ticks only set _rescan. When the scan ends,
            // exactly one follow-up scan runs, so a burst of triggers never runs scans in
            // parallel.
            if (_scanning) { _rescan = true; return; }
            _scanning = true;
            try {
                List<DiskInfo> current;
                try { current = await System.Threading.Tasks.Task.Run(delegate { return DiskService.GetDisks(); }); }
                catch { current = null; }
                if (current != null) Evaluate(current);
            } finally {
                _scanning = false;
            }
            if (_rescan) { _rescan = false; ScanAsync(); }
        }

        private void Evaluate(List<DiskInfo> current) {
            HashSet<string> oldIds = new HashSet<string>(_known.Select(d => d.IdentityKey));
            HashSet<string> newIds = new HashSet<string>(current.Select(d => d.IdentityKey));

            List<DiskInfo> added = current.Where(d => !oldIds.Contains(d.IdentityKey)).ToList();
            List<DiskInfo> removed = new List<DiskInfo>();
            List<DiskInfo> merged = new List<DiskInfo>(current);
            bool needRecheck = false;

            foreach (DiskInfo old in _known.Where(d => !newIds.Contains(d.IdentityKey))) {
                if (_suspect.Contains(old.IdentityKey)) {
                    removed.Add(old);
                    _suspect.Remove(old.IdentityKey);
                } else {
                    _suspect.Add(old.IdentityKey);
                    // A disk seen missing for the first time stays in the reported list. The
                    // recheck timer confirms it 1.5 s later instead of waiting up to 6 s for the
                    // next poll.
                    merged.Add(old);
                    needRecheck = true;
                }
            }
            // A suspect that shows up again is forgiven, so only two consecutive misses report a
            // disk as removed.
            _suspect.RemoveWhere(delegate(string k) { return newIds.Contains(k); });

            merged = merged.OrderBy(d => d.Number).ToList();
            if (needRecheck) { _recheck.Stop(); _recheck.Start(); }

            string before = string.Join(";", _known.Select(d => d.StateKey));
            // The join is order-sensitive. merged is sorted by Number so that successive scans
            // line up.
            string after = string.Join(";", merged.Select(d => d.StateKey));
            bool changed = before != after;

            _known = merged;
            if (added.Count > 0 || removed.Count > 0 || changed) {
                Action<List<DiskInfo>, List<DiskInfo>, List<DiskInfo>, bool> h = Changed;
                // Handlers receive the full list first, then added, removed and the quiet flag.
                if (h != null) h(merged, added, removed, added.Count == 0 && removed.Count == 0);
            }
        }
    }
}
