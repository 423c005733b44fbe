/*
 * Finds and frees reclaimable disk space. Scan measures a fixed set of folders and the recycle
 * bin: temp folders, CBS logs, error reports, the Windows Update download cache, browser caches
 * and Explorer thumbnails. Each non-empty one becomes a CareItem, and the items are sorted largest
 * first. Clean takes the items the caller selected: it empties the recycle bin through the shell
 * API, and for every other item it deletes the files under its paths one by one, then removes
 * subfolders left empty. Locked files are counted as skipped and do not stop the run. Progress is
 * reported in processed bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace DiskCloner
{
    public static class PcCareCleanup
    {
        /// <summary>
        /// Managed layout of the shell's recycle-bin query structure; Scan sets cbSize to its
        /// marshalled size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SHQUERYRBINFO
        {
            public int cbSize;
            public long i64Size;
            public long i64NumItems;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Auto, EntryPoint = "SHQueryRecycleBin")]
        private static extern int SHQueryRecycleBin(string pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);
        [DllImport("shell32.dll", CharSet = CharSet.Auto, EntryPoint = "SHEmptyRecycleBin")]
        private static extern int SHEmptyRecycleBin(IntPtr hwnd, string pszRootPath, uint dwFlags);
        /// <summary>
        /// OR-ed together in Clean so the bin is emptied with no confirmation dialog, progress
        /// window or sound.
        /// </summary>
        private const uint SHERB_NOCONFIRMATION = 0x00000001;
        private const uint SHERB_NOPROGRESSUI = 0x00000002;
        private const uint SHERB_NOSOUND = 0x00000004;

        // ---------------------------------------------------------------- helpers
        internal static long DirSize(string dir, out int fileCount)
        {
            fileCount = 0;
            long total = 0;
            if (!Directory.Exists(dir)) return 0;
            try
            {
                // The recursive enumeration is lazy, so an access error deep in the tree ends it
                // in the outer catch, and the partial total gathered so far is returned.
                foreach (string f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                {
                    // A file whose length cannot be read adds no bytes and is not counted.
                    try { total += new FileInfo(f).Length; fileCount++; }
                    catch { /* fichier verrouillé */ }
                }
            }
            catch { }
            return total;
        }

        private static void AddFolderItem(List<CareItem> items, string id, string title, string dir,
            string detailSuffix, bool safeByDefault)
        {
            if (!Directory.Exists(dir)) return;
            int n; long size = DirSize(dir, out n);
            // A folder is listed if it has any readable file, even if all are zero bytes. The
            // Detail text has the form "3 fichier(s) — suffix", or just "3 fichier(s)" when the
            // suffix is empty.
            if (size <= 0 && n == 0) return;
            items.Add(new CareItem
            {
                Id = id, Title = title,
                Detail = n + " fichier(s)" + (detailSuffix.Length > 0 ? " — " + detailSuffix : ""),
                Bytes = size, SafeByDefault = safeByDefault, Files = n,
                Paths = new List<string> { dir }
            });
        }

        // --------------------------------------------------------------- analyse
        public static CareScanResult Scan(Action<string> log)
        {
            var r = new CareScanResult();
            // An unexpected exception ends the scan with Error set, and the items found so far are
            // returned unsorted.
            try
            {
                Action<string> lg = log ?? (s => { });
                lg("Fichiers temporaires de l'utilisateur…");
                // The last argument becomes SafeByDefault: true for temp and log folders, false
                // for caches, update downloads and the recycle bin.
                AddFolderItem(r.Items, "temp-user", "Fichiers temporaires (utilisateur)", Path.GetTempPath(),
                    "recréés automatiquement par Windows et les logiciels", true);

                lg("Fichiers temporaires de Windows…");
                string winTemp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
                AddFolderItem(r.Items, "temp-windows", "Fichiers temporaires (Windows)", winTemp,
                    "nécessite les droits administrateur", true);

                lg("Corbeille…");
                try
                {
                    var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO)) };
                    // A null root path queries the bins of all drives. A zero return means
                    // success, and the item is added only when the bin holds bytes.
                    if (SHQueryRecycleBin(null, ref info) == 0 && info.i64Size > 0)
                    {
                        r.Items.Add(new CareItem
                        {
                            Id = "recycle-bin", Title = "Corbeille",
                            Detail = info.i64NumItems + " élément(s)",
                            Bytes = info.i64Size, SafeByDefault = false, IsRecycleBin = true, Files = (int)info.i64NumItems
                        });
                    }
                }
                catch { }

                lg("Journaux et rapports d'erreurs…");
                string winLogs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"Logs\CBS");
                AddFolderItem(r.Items, "logs-cbs", "Anciens journaux Windows (CBS)", winLogs,
                    "diagnostics internes, sans utilité pour vous", true);
                string wer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    @"Microsoft\Windows\WER");
                AddFolderItem(r.Items, "logs-wer", "Anciens rapports d'erreurs Windows", wer,
                    "rapports déjà envoyés ou jamais consultés", true);

                lg("Cache de Windows Update…");
                string wuCache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    @"SoftwareDistribution\Download");
                AddFolderItem(r.Items, "wu-cache", "Cache de Windows Update", wuCache,
                    "re-téléchargé automatiquement si nécessaire", false);

                lg("Cache des navigateurs…");
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // Only the Default profile of Chrome and Edge is measured.
                AddFolderItem(r.Items, "cache-chrome", "Cache de Google Chrome",
                    Path.Combine(local, @"Google\Chrome\User Data\Default\Cache"), "fermez Chrome avant de nettoyer pour tout libérer", false);
                AddFolderItem(r.Items, "cache-chrome-code", "Cache de code de Google Chrome",
                    Path.Combine(local, @"Google\Chrome\User Data\Default\Code Cache"), "fermez Chrome avant de nettoyer pour tout libérer", false);
                AddFolderItem(r.Items, "cache-edge", "Cache de Microsoft Edge",
                    Path.Combine(local, @"Microsoft\Edge\User Data\Default\Cache"), "fermez Edge avant de nettoyer pour tout libérer", false);

                string ffRoot = Path.Combine(roaming, @"Mozilla\Firefox\Profiles");
                try
                {
                    if (Directory.Exists(ffRoot))
                    {
                        foreach (string prof in Directory.GetDirectories(ffRoot))
                        {
                            // Each Firefox profile gets its own item. The id uses the full folder
                            // name and the title the text after the last dot; for example
                            // "a1b2.default-release" gives "Cache de Firefox (default-release)".
                            // Only the cache2 subfolder is measured.
                            AddFolderItem(r.Items, "cache-firefox-" + Path.GetFileName(prof),
                                "Cache de Firefox (" + Path.GetFileName(prof).Split('.').Last() + ")",
                                Path.Combine(prof, "cache2"), "fermez Firefox avant de nettoyer pour tout libérer", false);
                        }
                    }
                }
                catch { }

                lg("Miniatures…");
                string thumbDir = Path.Combine(local, @"Microsoft\Windows\Explorer");
                AddFolderItem(r.Items, "thumbcache", "Cache des miniatures", thumbDir,
                    "certains fichiers restent verrouillés si l'Explorateur les utilise", false);

                r.Items.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
            }
            catch (Exception ex)
            {
                r.Error = ex.Message;
            }
            return r;
        }

        // ---------------------------------------------------------------- nettoyage
        public static CareCleanResult Clean(List<CareItem> selected, Action<string> log, Action<long> progress = null)
        {
            var r = new CareCleanResult();
            Action<string> lg = log ?? (s => { });

            foreach (var it in selected)
            {
                if (it.IsRecycleBin)
                {
                    try
                    {
                        lg("Vidage de la corbeille…");
                        // Uses the size measured during the scan, not a fresh query.
                        long before = it.Bytes;
                        int hr = SHEmptyRecycleBin(IntPtr.Zero, null,
                            SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND);
                        // On success that size counts as freed. Either way it counts as processed,
                        // so progress still moves past the bin.
                        if (hr == 0)
                        {
                            r.FreedBytes += before;
                            r.Notes.Add("Corbeille vidée.");
                        }
                        else r.Notes.Add("Corbeille : déjà vide ou opération refusée.");
                        r.ProcessedBytes += before;
                        if (progress != null) progress(r.ProcessedBytes);
                    }
                    catch (Exception ex) { r.Notes.Add("Corbeille : " + ex.Message); }
                    // Recycle-bin items are never walked as folders.
                    continue;
                }

                foreach (string dir in it.Paths)
                {
                    lg("Nettoyage : " + it.Title + "…");
                    // The same result object is used for every path, so totals and the progress
                    // throttle carry over from folder to folder.
                    CleanDirContents(dir, r, progress);
                }
            }
            return r;
        }

        private static void CleanDirContents(string dir, CareCleanResult res, Action<long> progress)
        {
            if (!Directory.Exists(dir)) return;

            long localBytes; long liveFile;
            // All files in the tree are deleted first and empty subfolders after; the root folder
            // itself is kept.
            foreach (var f in SafeEnumerateFiles(dir))
            {
                // Reset for each file, so a file whose length cannot be read adds nothing to
                // ProcessedBytes.
                localBytes = 0;
                try
                {
                    var fi = new FileInfo(f);
                    liveFile = fi.Length;
                    localBytes = liveFile;
                    // Attributes are cleared first so that read-only files can be deleted.
                    fi.Attributes = FileAttributes.Normal;
                    fi.Delete();
                    res.FreedBytes += liveFile;
                    res.FilesRemoved++;
                }
                catch { res.FilesSkipped++; }
                // A file that was measured but could not be deleted still counts as processed. For
                // example, a locked 4 KB file adds 4 KB processed, 0 freed and one skipped.
                res.ProcessedBytes += localBytes;
                // Progress is reported at most once every 150 ms. LastTick is stored on the
                // result, so the limit also applies across successive folders.
                if (progress != null && (Environment.TickCount - res.LastTick) >= 150)
                {
                    res.LastTick = Environment.TickCount;
                    progress(res.ProcessedBytes);
                }
            }

            // Longest paths come first, so children are handled before their parents. The
            // non-recursive Delete only succeeds on folders that are already empty.
            foreach (var d in SafeEnumerateDirs(dir))
            {
                try { if (IsEmptyDir(d)) Directory.Delete(d, false); } catch { }
            }
        }

        private static bool IsEmptyDir(string d)
        {
            // A folder that cannot be read counts as non-empty and is left alone.
            try { return !Directory.EnumerateFileSystemEntries(d).Any(); } catch { return false; }
        }

        private static IEnumerable<string> SafeEnumerateFiles(string dir)
        {
            var list = new List<string>();
            // The paths are copied into a list inside the try, so enumeration errors surface here
            // and not while deleting. After an error the list holds at most what was read before
            // it.
            try { list.AddRange(Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)); }
            catch { }
            return list;
        }
        private static IEnumerable<string> SafeEnumerateDirs(string dir)
        {
            var list = new List<string>();
            // OrderByDescending buffers the whole enumeration, so any access error leaves the list
            // empty and no folders are removed.
            try { list.AddRange(Directory.EnumerateDirectories(dir, "*", SearchOption.AllDirectories).OrderByDescending(s => s.Length)); }
            catch { }
            return list;
        }
    }
}
