/*
 * Deploys one edition of a WIM, ESD or SWM image onto a whole disk. ListEditions and ParseWimInfo
 * read the editions through dism /Get-WimInfo. Deploy then runs its steps in order: it can check
 * the image's SHA-256 through HashHelper, writes a state file and saves the first MiB of the disk,
 * and repartitions the disk with diskpart unless it is resuming. ApplyImage then runs dism
 * /Apply-Image and turns its percent lines into byte progress. After that, Deploy writes the
 * unattend answers, can register WinRE, and removes the temporary drive letter in its finally
 * block. RestoreDiskStart writes the saved disk head back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DiskCloner
{
    /// <summary>
    /// Déploiement d'une image Windows WIM/ESD (dism.exe /Apply-Image) sur un disque entier :
    /// disque repartitionné en GPT (EFI, MSR, Windows), édition choisie appliquée, réponses
    /// automatiques et environnement de récupération. Les images .esimg passent par ImageEngine.
    /// </summary>
    internal static class ImageService
    {
        /// <summary>Une édition d'une image WIM (dism /Get-WimInfo).</summary>
        internal sealed class Edition
        {
            /// <summary>
            /// Holds the number dism reports. If that number fails to parse, Index stays 0, and
            /// Deploy turns an index of 0 or less into 1.
            /// </summary>
            public int Index;
            public string Name = "";
            public string Description = "";
            public long Bytes;
            /// <summary>
            /// Gives text such as "6 · Pro". Name starts as "", so the text never shows null.
            /// </summary>
            public override string ToString() { return Index + " · " + Name; }
        }

        // Disposition écrite sur le disque : 1 = EFI, 2 = MSR, 3 = Windows.
        const int WindowsPartition = 3;
        /// <summary>
        /// Captures the number just before a percent sign, with either a dot or a comma as the
        /// decimal mark: "45,0 %" gives "45,0".
        /// </summary>
        static readonly Regex PercentRe = new Regex(@"(\d+(?:[.,]\d+)?)\s*%");

        internal static bool IsWim(string path)
        {
            // Only the extension counts, and case is ignored. A null path becomes "", so it
            // returns false.
            string ext = (Path.GetExtension(path ?? "") ?? "").ToLowerInvariant();
            return ext == ".wim" || ext == ".esd" || ext == ".swm";
        }

        /// <summary>
        /// Éditions de l'image (vide pour une image qui n'est pas un WIM). metaPath : fichier
        /// .clonemeta à côté de l'image ; sa ligne « edition=chemin » désigne le WIM qui porte
        /// l'édition à déployer (editionFile), null sinon.
        /// </summary>
        internal static List<Edition> ListEditions(string image, string metaPath, out string error, out string editionFile)
        {
            // Both out values are set first so that every return path leaves them defined.
            error = null;
            editionFile = null;
            var list = new List<Edition>();
            if (metaPath != null && File.Exists(metaPath))
            {
                foreach (string line in File.ReadAllLines(metaPath))
                {
                    // Only "edition=" lines count. Substring(8) skips that prefix. When several
                    // lines point to files that exist, the last one wins.
                    if (!line.StartsWith("edition=", StringComparison.OrdinalIgnoreCase)) continue;
                    string p = line.Substring(8).Trim();
                    // A relative path is resolved against the folder of the .clonemeta file. Lines
                    // whose file does not exist are ignored.
                    if (!Path.IsPathRooted(p)) p = Path.Combine(Path.GetDirectoryName(metaPath), p);
                    if (File.Exists(p)) editionFile = p;
                }
            }
            string wim = editionFile ?? image;
            // A non-WIM image returns an empty list with error still null, so callers see zero
            // editions without an error.
            if (!IsWim(wim)) return list;
            int code; string outp;
            // /English keeps the key names fixed, so ParseWimInfo can match "Index", "Name" and
            // "Size" whatever the system language. The timeout is 120000 ms, which is two minutes.
            if (!BootRepair.RunTool("dism.exe", "/English /Get-WimInfo /WimFile:\"" + wim + "\"", 120000, out code, out outp))
            {
                error = "dism n'a pas répondu à la lecture de l'image.";
                return list;
            }
            if (code != 0)
            {
                error = "Lecture de l'image impossible (dism, code " + code + ") : " + BootRepair.CondenseText(outp);
                return list;
            }
            // On success the list comes only from parsing dism's output. An output with no "Index"
            // line gives an empty list.
            return ParseWimInfo(outp);
        }

        /// <summary>Éditions lues dans la sortie de « dism /English /Get-WimInfo ».</summary>
        internal static List<Edition> ParseWimInfo(string dismOutput)
        {
            var list = new List<Edition>();
            Edition cur = null;
            // Each "Index" line starts a new edition, and the Name, Description and Size lines
            // after it fill that edition until the next Index. Lines before the first Index are
            // skipped because cur is still null. Only the first colon splits key from value, so a
            // value can contain colons.
            foreach (string raw in dismOutput.Replace("\r", "").Split('\n'))
            {
                int colon = raw.IndexOf(':');
                if (colon < 0) continue;
                string key = raw.Substring(0, colon).Trim(), value = raw.Substring(colon + 1).Trim();
                if (key == "Index")
                {
                    cur = new Edition();
                    // If the value does not parse, Index is left at 0.
                    int.TryParse(value, out cur.Index);
                    list.Add(cur);
                }
                else if (cur != null && key == "Name") cur.Name = value;
                else if (cur != null && key == "Description") cur.Description = value;
                else if (cur != null && key == "Size")
                    long.TryParse(Regex.Replace(value, @"[^\d]", ""), out cur.Bytes);
            }
            return list;
        }

        /// <summary>Nombre d'éditions de l'image WIM (0 si illisible).</summary>
        internal static int TryReadEditionCount(string image)
        {
            try
            {
                // No meta file is passed, so the count always comes from the image itself. An
                // error, an exception or a non-WIM image all give 0.
                string err, file;
                List<Edition> l = ListEditions(image, null, out err, out file);
                return err == null ? l.Count : 0;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Applique l'édition <paramref name="index"/> de l'image sur le disque. resume : le disque
        /// porte déjà la disposition d'un déploiement interrompu, seule l'image est réappliquée.
        /// learn83 : l'étiquette du volume Windows prend la forme 8.3 du nom de l'édition.
        /// </summary>
        internal static ImageResult Deploy(uint diskNumber, string image, int index, CancellationToken token,
            CloneProgressState progress, bool hashOk, string editionFile, string labelHint, UnattendSettings unattend,
            bool recovery, bool resume, bool learn83)
        {
            // r is returned on every path. The finally block fills in its timings even after an
            // error or a cancel.
            var r = new ImageResult { EditionAppliedApplicable = true };
            var clock = Stopwatch.StartNew();
            string wim = editionFile ?? image;
            char letter = '\0';
            try
            {
                progress.Phase = ClonePhase.ReadingSourcePartitions;
                if (index <= 0) index = 1;
                // The hash is checked only when the caller allows it, a ".sha256" file sits next
                // to the image and certutil exists. Otherwise the check is skipped without a
                // message. A failed check returns before anything is written to the disk.
                if (hashOk && HashHelper.IsAvailable(wim))
                {
                    string herr = HashHelper.Verify(wim);
                    if (herr.Length > 0) { r.ErrorMessage = herr; return r; }
                }
                token.ThrowIfCancellationRequested();

                // The letter is picked before the disk is touched. '\0' means no letter is free.
                letter = DiskCloner.Repair.RepairWin.FindFreeLetter();
                if (letter == '\0') { r.ErrorMessage = "Aucune lettre de lecteur libre pour monter le disque de destination."; return r; }
                string statePath = progress.StatePath ?? "";
                // On a fresh run this records disk, image and index, then saves the disk's first
                // MiB to statePath + ".bak" before diskpart's clean erases it. A resume skips this
                // step, so the backup taken before the interrupted run is not replaced by the head
                // of the already repartitioned disk.
                if (!resume && statePath.Length > 0)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(statePath));
                    File.WriteAllText(statePath, "disk=" + diskNumber + "\r\nimage=" + image + "\r\nindex=" + index + "\r\n");
                    SaveDiskStart(diskNumber, statePath + ".bak");
                }

                progress.Phase = ClonePhase.PreCloning;
                // With learn83, the label comes from the edition name, which costs a second dism
                // /Get-WimInfo call. Otherwise it comes from labelHint.
                string label = VolumeLabel(learn83 ? EditionName(wim, index) : labelHint, learn83);
                // The resume script only brings the disk online, clears read-only and assigns the
                // letter to partition 3. The fresh script wipes the disk, converts it to GPT and
                // creates a 260 MB FAT32 EFI partition, a 16 MB MSR and an NTFS Windows partition
                // over the rest. The label has had its double quotes removed by VolumeLabel, so it
                // cannot break the quoted label= argument.
                string script = resume
                    ? "select disk " + diskNumber + "\r\nonline disk noerr\r\nattributes disk clear readonly noerr\r\n"
                      + "select partition " + WindowsPartition + "\r\nassign letter=" + letter + " noerr\r\n"
                    : "select disk " + diskNumber + "\r\nonline disk noerr\r\nattributes disk clear readonly noerr\r\n"
                      + "clean\r\nconvert gpt\r\n"
                      + "create partition efi size=260\r\nformat quick fs=fat32 label=\"System\"\r\n"
                      + "create partition msr size=16\r\n"
                      + "create partition primary\r\nformat quick fs=ntfs label=\"" + label + "\"\r\nassign letter=" + letter + "\r\n";
                int code; string outp;
                if (!BootRepair.RunDiskpartScript(script, out code, out outp)) { r.ErrorMessage = "diskpart n'a pas répondu."; return r; }
                if (code != 0) { r.ErrorMessage = "Préparation du disque impossible (diskpart, code " + code + ") : " + BootRepair.CondenseText(outp); return r; }
                string root = letter + @":\";

                progress.Phase = ClonePhase.Cloning;
                // Progress is measured against the size of the image file, not the bytes written
                // to disk. So PlannedBytes, BytesCopied and the average speed are all based on the
                // image file's size.
                long total = new FileInfo(wim).Length;
                progress.PlannedBytes = total;
                string applyErr = ApplyImage(wim, index, root, total, progress, token);
                // Cancellation is checked before applyErr because ApplyImage returns "" after it
                // kills dism on a cancel.
                if (token.IsCancellationRequested) { r.Cancelled = true; r.ErrorMessage = "Déploiement annulé."; return r; }
                if (applyErr.Length > 0) { r.ErrorMessage = applyErr; return r; }
                r.EditionApplied = index;
                // Une image appliquée n'a pas encore de fichiers de démarrage : bcdboot les écrit
                // pour l'architecture du Windows déployé (BootRepair).
                r.EditionNeedsArch = true;

                if (unattend != null) UnattendBuilder.Write(root, unattend, null);
                // A missing Winre.wim or a failure of reagentc only sets RecoveryError. The
                // deployment still ends with Success true.
                if (recovery)
                {
                    string winre = Path.Combine(root, @"Windows\System32\Recovery\Winre.wim");
                    if (!File.Exists(winre))
                        r.RecoveryError = "restaurée indisponible : l'image déployée ne contient pas d'environnement de récupération (Winre.wim).";
                    else if (!BootRepair.RunTool("reagentc.exe", "/setreimage /path \"" + Path.GetDirectoryName(winre) + "\" /target \"" + Path.Combine(root, "Windows") + "\"", 120000, out code, out outp))
                        r.RecoveryError = "reagentc n'a pas répondu.";
                    else if (code != 0)
                        r.RecoveryError = "environnement de récupération non inscrit (reagentc, code " + code + ") : " + BootRepair.CondenseText(outp);
                    else r.RecoveryClaimed = true;
                }

                // Error and cancel paths return before this point. They leave the state file and
                // the disk-head backup in place, which RestoreDiskStart can use.
                if (statePath.Length > 0)
                {
                    try { File.Delete(statePath); File.Delete(statePath + ".bak"); } catch (Exception) { }
                }
                r.Success = true;
                return r;
            }
            catch (OperationCanceledException)
            {
                r.Cancelled = true;
                r.ErrorMessage = "Déploiement annulé.";
                return r;
            }
            catch (Exception ex)
            {
                r.ErrorMessage = "Déploiement impossible : " + ex.Message;
                return r;
            }
            finally
            {
                // Runs on every exit once a letter was picked, including after diskpart failed.
                // The script's result is ignored.
                if (letter != '\0')
                {
                    int c; string o;
                    BootRepair.RunDiskpartScript("select volume " + letter + "\r\nremove letter=" + letter + " noerr\r\n", out c, out o);
                }
                r.ElapsedSeconds = clock.Elapsed.TotalSeconds;
                // The average is MiB divided by seconds, taken from the same estimated
                // BytesCopied. It is 0 when no time has elapsed.
                r.AverageMBs = r.ElapsedSeconds > 0 ? progress.BytesCopied / 1048576.0 / r.ElapsedSeconds : 0;
            }
        }

        // dism /Apply-Image, avancement lu sur sa sortie ; erreur ou "".
        static string ApplyImage(string wim, int index, string root, long total, CloneProgressState progress, CancellationToken token)
        {
            // dism gets its scratch folder under the temporary directory, created here before the
            // call.
            Directory.CreateDirectory(WorkImages.Dir);
            // The output is decoded as code page 850. ApplyDir is the bare root "X:\", without
            // quotes.
            var psi = new ProcessStartInfo("dism.exe",
                "/English /Apply-Image /ImageFile:\"" + wim + "\" /Index:" + index + " /ApplyDir:" + root
                + " /ScratchDir:\"" + WorkImages.Dir + "\"")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.GetEncoding(850)
            };
            var log = new StringBuilder();
            var clock = Stopwatch.StartNew();
            using (Process p = Process.Start(psi))
            {
                // One handler serves both stdout and stderr, and it can run on different threads,
                // which is why log is locked. A null Data marks the end of a stream. A progress
                // line sets BytesCopied to that share of total: 45.0% of a 4 GiB image gives about
                // 1.8 GiB. Other non-blank lines are kept for the error message.
                DataReceivedEventHandler onLine = delegate(object s, DataReceivedEventArgs e)
                {
                    if (e.Data == null) return;
                    double pct = DismPercent(e.Data);
                    if (pct >= 0)
                    {
                        progress.BytesCopied = (long)(total * pct / 100);
                        double sec = clock.Elapsed.TotalSeconds;
                        progress.SpeedMBs = sec > 0 ? progress.BytesCopied / 1048576.0 / sec : 0;
                    }
                    else if (e.Data.Trim().Length > 0) lock (log) log.AppendLine(e.Data);
                };
                p.OutputDataReceived += onLine;
                p.ErrorDataReceived += onLine;
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // Checks for cancellation every 500 ms. On a cancel it kills dism and returns "",
                // and the caller then tells the cancel apart through the token.
                while (!p.WaitForExit(500))
                {
                    if (token.IsCancellationRequested)
                    {
                        try { p.Kill(); } catch (Exception) { }
                        return "";
                    }
                }
                // The wait with no timeout lets the async output handlers finish draining before
                // ExitCode and log are read.
                p.WaitForExit();
                if (p.ExitCode != 0)
                    return "dism n'a pas pu appliquer l'image (code " + p.ExitCode + ") : " + BootRepair.CondenseText(log.ToString());
            }
            // Sets the progress to exactly 100% after a clean exit.
            progress.BytesCopied = total;
            return "";
        }

        /// <summary>Pourcentage d'une ligne d'avancement de dism (« [====  45.0%   ] »), -1 s'il n'y en a pas.</summary>
        internal static double DismPercent(string line)
        {
            // A null line is treated as "". A comma becomes a dot and the number is parsed with
            // the invariant culture, then capped at 100: "[====  45.0%   ]" gives 45.0. The
            // pattern cannot match a minus sign, so -1 cannot be confused with a real value.
            Match m = PercentRe.Match(line ?? "");
            double pct;
            if (!m.Success || !double.TryParse(m.Groups[1].Value.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out pct))
                return -1;
            return Math.Min(100, pct);
        }

        // Protection : le premier Mo du disque (table de partitions) est sauvegardé avant d'être effacé.
        static void SaveDiskStart(uint diskNumber, string path)
        {
            // Reads one MiB from offset 0 and stores only the n bytes actually read.
            byte[] head = new byte[1024 * 1024];
            using (DiskIo io = DiskIo.Open(@"\\.\PhysicalDrive" + diskNumber, true, false))
            {
                int n = io.Read(0, head, 0, head.Length);
                using (FileStream f = File.Create(path)) f.Write(head, 0, n);
            }
        }

        /// <summary>Remet le début du disque sauvegardé par Deploy ; erreur ou "".</summary>
        internal static string RestoreDiskStart(uint diskNumber, string path)
        {
            try
            {
                // Writes back at offset 0 exactly as many bytes as the backup holds. The partition
                // table is then refreshed so the system reads the restored layout. Any exception
                // becomes the returned message.
                byte[] head = File.ReadAllBytes(path);
                using (DiskIo io = DiskIo.Open(@"\\.\PhysicalDrive" + diskNumber, true, true))
                {
                    io.Write(0, head, head.Length);
                    io.Flush();
                }
                NativeMethods.RefreshPartitionTable(diskNumber);
                return "";
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// Returns "" when dism fails or no edition has this index. VolumeLabel then falls back to
        /// "Windows" or "WINDOWS".
        /// </summary>
        static string EditionName(string wim, int index)
        {
            string err, file;
            foreach (Edition e in ListEditions(wim, null, out err, out file))
                if (e.Index == index) return e.Name;
            return "";
        }

        // Étiquette NTFS : 32 caractères au plus ; forme 8.3 (11 caractères, majuscules) si demandée.
        static string VolumeLabel(string hint, bool form83)
        {
            string s = hint ?? "";
            if (s.Length > 0 && !form83 && File.Exists(s)) s = Path.GetFileNameWithoutExtension(s);
            s = Regex.Replace(s, "[\"=\\\\/:*?<>|]", " ").Trim();
            if (s.Length == 0) s = "Windows";
            if (form83) s = Regex.Replace(s.ToUpperInvariant(), "[^A-Z0-9_ ]", "").Trim();
            int max = form83 ? 11 : 32;
            if (s.Length == 0) s = "WINDOWS";
            return s.Length > max ? s.Substring(0, max).Trim() : s;
        }
    }

    /// <summary>Contrôle SHA-256 d'une image (certutil) contre son fichier « .sha256 ».</summary>
    internal static class HashHelper
    {
        /// <summary>
        /// Uses the certutil found in the system directory.
        /// </summary>
        static string CertUtil { get { return Path.Combine(Environment.SystemDirectory, "certutil.exe"); } }

        /// <summary>L'image a une empreinte de référence et certutil est présent.</summary>
        internal static bool IsAvailable(string image)
        {
            return !string.IsNullOrEmpty(image) && File.Exists(image + ".sha256") && File.Exists(CertUtil);
        }

        /// <summary>Empreinte recalculée et comparée ; erreur ou "".</summary>
        internal static string Verify(string image)
        {
            // The reference hash is the first run of 64 hex digits in the .sha256 file.
            Match want = Regex.Match(File.ReadAllText(image + ".sha256"), "[0-9a-fA-F]{64}");
            if (!want.Success) return "Le fichier d'empreinte " + Path.GetFileName(image) + ".sha256 est illisible.";
            int code; string outp;
            // The timeout is 3600000 ms, one hour.
            if (!BootRepair.RunTool(CertUtil, "-hashfile \"" + image + "\" SHA256", 3600000, out code, out outp) || code != 0)
                return "certutil n'a pas pu calculer l'empreinte de l'image.";
            // Spaces are removed first so that a hash printed in spaced groups still forms one
            // 64-hex run. The two hashes are compared without regard to case.
            Match got = Regex.Match(outp.Replace(" ", ""), "[0-9a-fA-F]{64}");
            if (!got.Success || !string.Equals(got.Value, want.Value, StringComparison.OrdinalIgnoreCase))
                return "L'image est altérée : son empreinte SHA-256 ne correspond pas à celle enregistrée. Rien n'a été écrit.";
            return "";
        }
    }

    /// <summary>Dossier de travail de dism pendant un déploiement (%TEMP%\DiskClonerES-images).</summary>
    internal static class WorkImages
    {
        /// <summary>
        /// The folder is ApplyImage's dism scratch directory under the temporary folder.
        /// </summary>
        internal static string Dir { get { return Path.Combine(Path.GetTempPath(), "DiskClonerES-images"); } }

        internal static void Cleanup()
        {
            // Deletes the folder and everything in it, and ignores any error.
            try { if (Directory.Exists(Dir)) Directory.Delete(Dir, true); }
            catch (Exception) { }
        }
    }
}
