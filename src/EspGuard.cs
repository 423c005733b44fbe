/*
 * Protects the boot files of an EFI system partition around a disk write. Snapshot copies every
 * file under the given EFI folder whose extension is in KeepExtensions into a new folder under the
 * temp path. RestoreAndVerify later runs Restore, PreferBroadlyTrusted and EnsureFallback in that
 * order, then checks the signature of bootmgfw.efi. The EspSnapshot from Snapshot is the shared
 * state: its TempDir, Relative list and Bytes total drive Restore and Cleanup, and
 * RestoreAndVerify edits its Relative list. Signature facts come from Inspect. Cleanup deletes the
 * temp copy that Restore reads, so it must run after any restore.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DiskCloner
{
    /// <summary>
    /// Protection du démarrage Secure Boot d'une machine.
    ///
    /// Le problème en Secure Boot : la partition EFI contient des fichiers SIGNÉS par
    /// Microsoft (bootmgfw.efi, bootmgr.efi). Un bootmgfw.efi signé par
    /// "Windows UEFI CA 2023" peut être refusé par un micrologiciel qui n'approuve pas
    /// encore ce certificat -> l'ordinateur refuse de redémarrer.
    ///
    /// Stratégie :
    /// 1) avant toute écriture : sauvegarde des fichiers de démarrage (chargeurs,
    ///    certificats) déjà présents dans l'EFI;
    /// 2) après écriture : on remet les fichiers d'origine à l'identique s'ils ont été
    ///    modifiés, on préfère un chargeur signé 2011 et on crée un chargeur de secours;
    /// 3) vérification de la signature, journalisée.
    /// </summary>
    public static class EspGuard
    {
        /// <summary>Copie cantonnée dans %TEMP% : extensions utiles pour rebâtir un démarrage sain.</summary>
        private static readonly string[] KeepExtensions = { ".efi", ".p7b", ".cer", ".crt", ".der", ".sig" };

        /// <summary>Taille maximale de la mise en sauvegarde.</summary>
        private const long MaxSnapshotBytes = 512L * 1024 * 1024;   // 512 Mo

        // ------------------------------------------------------------------ API WinVerifyTrust
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            /// <summary>
            /// Size of this struct in bytes, as read by WinVerifyTrust. VerifyTrust fills it from
            /// Marshal.SizeOf, so it stays correct if the layout changes.
            /// </summary>
            public uint cbStruct;
            /// <summary>
            /// Marshals the managed path as a pointer to a null-terminated UTF-16 string, which
            /// matches the struct's Unicode CharSet.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;
            /// <summary>
            /// Left as IntPtr.Zero, so WinVerifyTrust opens the file from pcwszFilePath itself
            /// instead of using an existing handle.
            /// </summary>
            public IntPtr hFile;
            /// <summary>
            /// Left null, so no subject type is forced and WinVerifyTrust determines it from the
            /// file.
            /// </summary>
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Sequential layout keeps the field order and padding of the native structure. Adding,
        /// removing or reordering fields would shift every later offset that WinVerifyTrust reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            /// <summary>
            /// Points to the unmanaged copy of WINTRUST_FILE_INFO. It is valid only because
            /// dwUnionChoice selects the file variant.
            /// </summary>
            public IntPtr pFile;
            public uint dwStateAction;
            /// <summary>
            /// Written by the VERIFY call. Because data is passed by ref, the handle stays in the
            /// struct and the CLOSE call can release it.
            /// </summary>
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
        }

        /// <summary>
        /// Returns 0 only when the file's signature is trusted; any other value is a failure code.
        /// The Guid and struct are passed by reference because the native function takes pointers
        /// to them.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hWnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

        // ------------------------------------------------------------------ sauvegarde / restauration

        /// <summary>
        /// Mise en sauvegarde, dans un dossier temporaire privé, des fichiers du démarrage
        /// (extensions signées, certificats) trouvés dans \\EFI avant toute écriture.
        /// On travaille dans %TEMP% et non dans \\EFI.
        /// </summary>
        public static EspSnapshot Snapshot(string efiRoot, Action<string> log)
        {
            // The empty snapshot is returned on every early exit, so Restore can always be called
            // with the result.
            EspSnapshot s = new EspSnapshot();
            try
            {
                if (!Directory.Exists(efiRoot))
                {
                    log("ESP : dossier \\EFI absent, rien à protéger");
                    return s;
                }
                // A new GUID in "N" format (32 hex digits, no dashes) gives each snapshot its own
                // folder, so two runs never share or overwrite copies.
                s.TempDir = Path.Combine(Path.GetTempPath(), "DiskClonerES", "esp-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(s.TempDir);

                foreach (string file in Directory.GetFiles(efiRoot, "*", SearchOption.AllDirectories))
                {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    // The comparison uses the lower-cased extension, so "BOOTX64.EFI" matches
                    // ".efi". Files with other extensions are not copied.
                    bool interesting = Array.IndexOf(KeepExtensions, ext) >= 0;
                    if (!interesting) continue;
                    try
                    {
                        long len = new FileInfo(file).Length;
                        // Caps the running total at 512 × 1024 × 1024 = 536,870,912 bytes. For
                        // example, with 500 MB already copied, a 20 MB file is skipped because 520
                        // MB exceeds the cap, but a later 5 MB file is still copied.
                        if (s.Bytes + len > MaxSnapshotBytes)
                        {
                            log("ESP : fichier trop volumineux ignoré (" + Path.GetFileName(file) + ")");
                            continue;
                        }
                        // Relies on GetFiles returning paths that start with efiRoot exactly. For
                        // efiRoot "X:\EFI", the file "X:\EFI\Microsoft\Boot\bootmgfw.efi" gives
                        // "Microsoft\Boot\bootmgfw.efi". Restore later joins this relative path to
                        // both the temp folder and efiRoot.
                        string rel = file.Substring(efiRoot.Length).TrimStart('\\');
                        string dest = Path.Combine(s.TempDir, rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        File.Copy(file, dest, true);
                        // The path is recorded only after a successful copy, so Relative never
                        // lists a file that is missing from TempDir.
                        s.Relative.Add(rel);
                        s.Bytes += len;
                    }
                    catch (Exception ex)
                    {
                        // A failure on one file is logged and the loop continues, so one locked or
                        // unreadable file does not stop the rest of the snapshot.
                        log("ESP : " + Path.GetFileName(file) + " non sauvegardé (" + ex.Message + ")");
                    }
                }
                log("ESP : " + s.Relative.Count + " fichier(s) de démarrage d'origine mis à l'abri (" + (s.Bytes / 1024) + " Ko)");
            }
            catch (Exception ex)
            {
                log("ESP : sauvegarde impossible (" + ex.Message + ")");
            }
            return s;
        }

        /// <summary>Restaure à l'identique les fichiers d'origine modifiés après écriture.</summary>
        public static int Restore(EspSnapshot snap, string efiRoot, Action<string> log, out int failed)
        {
            failed = 0;
            int restored = 0;
            // A null or empty snapshot means nothing was saved. The method then returns 0 with
            // failed still 0.
            if (snap == null || snap.Relative.Count == 0 || snap.TempDir.Length == 0) return 0;
            foreach (string rel in snap.Relative)
            {
                string src = Path.Combine(snap.TempDir, rel);   // la copie est dans %TEMP%
                string dst = Path.Combine(efiRoot, rel);         // et on remet dans \EFI
                try
                {
                    // Files whose SHA-256 hash already matches the saved copy are skipped. They
                    // are neither rewritten nor counted as restored.
                    bool sameContent = File.Exists(dst) && Sha256Of(dst) == Sha256Of(src);
                    if (sameContent) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));
                    // Clears read-only and similar attributes because an overwriting File.Copy
                    // fails on a read-only target. The exception raised when the target does not
                    // exist yet is ignored on purpose.
                    try { File.SetAttributes(dst, FileAttributes.Normal); } catch { }
                    File.Copy(src, dst, true);
                    restored++;
                    log("ESP : " + rel + " remis à l'identique de la source");
                }
                catch (Exception ex)
                {
                    // Each file that fails is counted and the loop goes on. The caller gets the
                    // number of failures through the out parameter and the number of files
                    // rewritten as the return value.
                    failed++;
                    log("ESP : " + rel + " NON restauré (" + ex.Message + ")");
                }
            }
            return restored;
        }

        /// <summary>
        /// Garantit un chargeur de secours \EFI\Boot\bootx64.efi.
        /// S'il existe et qu'il est DIFFÉRENT de bootmgfw.efi, il est mis de côté puis
        /// remplacé par une copie binaire de bootmgfw.efi : son sha256 est alors
        /// IDENTIQUE à celui de bootmgfw.efi.
        /// </summary>
        public static string EnsureFallback(string efiRoot, Action<string> log)
        {
            string boot = Path.Combine(efiRoot, "Microsoft", "Boot", "bootmgfw.efi");
            string fallback = Path.Combine(efiRoot, "Boot", "bootx64.efi");
            // Without bootmgfw.efi there is nothing to copy, so the fallback is left untouched.
            if (!File.Exists(boot)) return "chargeur de secours non créé (bootmgfw.efi absent)";
            try
            {
                string bootHash = Sha256Of(boot);

                if (File.Exists(fallback))
                {
                    EspSigInfo info = Inspect(fallback);
                    // Equal hashes mean the fallback is already a byte-for-byte copy, so nothing
                    // is moved or written.
                    if (info.Sha256 == bootHash)
                    {
                        log("ESP : chargeur de secours bootx64.efi déjà identique à bootmgfw.efi (sha256 " + bootHash.Substring(0, 12) + "…)");
                        return "chargeur de secours \\EFI\\Boot\\bootx64.efi déjà identique au chargeur Microsoft";
                    }
                    string bak = fallback + ".avant-clonage.bak";
                    try { File.SetAttributes(fallback, FileAttributes.Normal); } catch { }
                    // Any earlier .avant-clonage.bak is deleted first because File.Move throws
                    // when the destination exists. Only the most recent differing fallback is
                    // kept.
                    try { if (File.Exists(bak)) File.Delete(bak); } catch { }
                    // The different fallback is moved aside rather than deleted, so it can still
                    // be recovered by hand.
                    File.Move(fallback, bak);
                    log("ESP : bootx64.efi existant différent de bootmgfw.efi ("
                        + (info.Signed ? "signataire " + info.IssuerName : "non signé") + ", sha256 "
                        + (info.Sha256.Length >= 12 ? info.Sha256.Substring(0, 12) : info.Sha256) + "…) → mis de côté");
                    Directory.CreateDirectory(Path.GetDirectoryName(fallback));
                    File.Copy(boot, fallback, true);
                    log("ESP : bootx64.efi remplacé par une copie de bootmgfw.efi (sha256 " + bootHash.Substring(0, 12) + "…)");
                    return "chargeur de secours \\EFI\\Boot\\bootx64.efi remplacé par la copie du chargeur Microsoft d'origine (l'ancien était différent)";
                }

                Directory.CreateDirectory(Path.GetDirectoryName(fallback));
                File.Copy(boot, fallback, true);
                log("ESP : chargeur de secours \\EFI\\Boot\\bootx64.efi créé (copie de bootmgfw.efi)");
                return "chargeur de secours \\EFI\\Boot\\bootx64.efi créé";
            }
            catch (Exception ex)
            {
                log("ESP : chargeur de secours impossible (" + ex.Message + ")");
                // Callers receive this text, and RestoreAndVerify appends it to its summary as is.
                return "chargeur de secours non aligné (" + ex.Message + ")";
            }
        }

        /// <summary>
        /// Si bootmgfw.efi est signé par le certificat 2023 (ou n'est pas signé), le
        /// remplace par le chargeur Microsoft signé 2011, à signature valide, de version
        /// la plus récente trouvée dans le Windows installé ou dans l'EFI.
        /// Le fichier d'origine est mis de côté (bootmgfw.efi.2023.bak).
        /// </summary>
        public static string PreferBroadlyTrusted(string efiRoot, string winRoot, Action<string> log)
        {
            string boot = Path.Combine(efiRoot, "Microsoft", "Boot", "bootmgfw.efi");
            try
            {
                // An empty return string tells RestoreAndVerify to add nothing to its summary.
                if (!File.Exists(boot)) return "";
                EspSigInfo info = Inspect(boot);
                // The test looks for "2023" in the issuer name. An unsigned loader fails the next
                // check, so it also goes on to the search for a 2011-signed replacement.
                bool signed2023 = info.Signed && info.IssuerName.IndexOf("2023", StringComparison.Ordinal) >= 0;
                if (info.Signed && !signed2023)
                {
                    log("ESP : chargeur signé « " + info.IssuerName + " » : déjà compatible avec tous les micrologiciels");
                    return "";
                }
                log("ESP : bootmgfw.efi signé « " + info.IssuerName + " » (certificat 2023, absent de nombreux micrologiciels) → recherche d'un chargeur signé 2011");

                var candidates = new List<string>();
                // Without a Windows root, the only candidate is bootmgr.efi on the EFI partition.
                if (!string.IsNullOrEmpty(winRoot))
                {
                    string bootEfiDir = Path.Combine(winRoot, "Windows", "Boot", "EFI");
                    candidates.Add(Path.Combine(bootEfiDir, "bootmgfw.efi"));
                    candidates.Add(Path.Combine(bootEfiDir, "bootmgr.efi"));
                    try
                    {
                        string sxs = Path.Combine(winRoot, "Windows", "WinSxS");
                        int scanned = 0;
                        foreach (string dir in Directory.GetDirectories(sxs, "*boot*"))
                        {
                            // Scans at most 200 matching WinSxS directories. On the 201st, scanned
                            // becomes 201 and the loop stops, which bounds the time spent in that
                            // folder.
                            if (++scanned > 200) break;
                            foreach (string name in new[] { "bootmgfw.efi", "bootmgr.efi" })
                                foreach (string f in Directory.GetFiles(dir, name, SearchOption.AllDirectories))
                                    candidates.Add(f);
                        }
                    }
                    catch { }
                }
                candidates.Add(Path.Combine(efiRoot, "Microsoft", "Boot", "bootmgr.efi"));

                string bestSrc = null;
                Version bestVer = null;
                string bestIssuer = "";
                foreach (string c in candidates)
                {
                    try
                    {
                        // Files under 1,000,000 bytes are not considered, whatever their
                        // signature.
                        if (!File.Exists(c) || new FileInfo(c).Length < 1000000) continue;
                        EspSigInfo ci = Inspect(c);
                        if (!ci.Signed || !ci.TrustOk || !ci.IsMicrosoft) continue;
                        // Keeps only loaders that pass WinVerifyTrust, are signed by a certificate
                        // naming Microsoft, and have an issuer containing "2011".
                        if (ci.IssuerName.IndexOf("2011", StringComparison.Ordinal) < 0) continue;
                        // If the version resource cannot be read, the version stays 0.0. Such a
                        // file can still be chosen when it is the first valid candidate.
                        Version v = new Version(0, 0);
                        try
                        {
                            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(c);
                            v = new Version(fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart, fvi.FilePrivatePart);
                        }
                        catch { }
                        // The null check short-circuits before comparing with a null bestVer. The
                        // comparison is strict, so on a tie the earlier candidate wins: Boot\EFI
                        // first, then WinSxS, then the EFI partition. For example, 10.0.22621.1
                        // beats 10.0.19041.1.
                        if (bestSrc == null || v > bestVer)
                        {
                            bestSrc = c;
                            bestVer = v;
                            bestIssuer = ci.IssuerName;
                        }
                    }
                    catch { }
                }
                if (bestSrc == null)
                {
                    log("ESP : aucun chargeur signé 2011 trouvé dans ce Windows : le chargeur 2023 est conservé");
                    return "⚠ Ce Windows ne contient qu'un chargeur signé « Windows UEFI CA 2023 » : un PC dont le BIOS n'a pas ce certificat (mettre le BIOS à jour) le refusera avec Secure Boot.";
                }
                string bakPath = boot + ".2023.bak";
                try { File.SetAttributes(boot, FileAttributes.Normal); } catch { }
                try { if (File.Exists(bakPath)) File.Delete(bakPath); } catch { }
                // The 2023 loader is moved aside before the copy. Any earlier .2023.bak was
                // deleted just above for the same File.Move reason as in EnsureFallback.
                File.Move(boot, bakPath);
                try { File.Copy(bestSrc, boot, true); }
                catch
                {
                    // If the copy fails, the partial file is removed and the saved loader is moved
                    // back. Rethrowing sends control to the outer catch, which logs the error and
                    // returns an empty string.
                    try { if (File.Exists(boot)) File.Delete(boot); } catch { }
                    File.Move(bakPath, boot);
                    throw;
                }
                // The source path is logged relative to winRoot when it lies under it, otherwise
                // in full.
                log("ESP : bootmgfw.efi remplacé par un chargeur signé « " + bestIssuer + " » (version " + bestVer + ", source " + bestSrc.Substring(winRoot != null && bestSrc.StartsWith(winRoot, StringComparison.OrdinalIgnoreCase) ? winRoot.Length : 0) + ") ; ancien mis de côté (.2023.bak)");
                return "chargeur Windows remplacé par une version signée « " + bestIssuer + " », acceptée par tous les micrologiciels Secure Boot";
            }
            catch (Exception ex)
            {
                log("ESP : choix du chargeur compatible impossible (" + ex.Message + ")");
                return "";
            }
        }

        /// <summary>
        /// Restaure la mise en sauvegarde PUIS vérifie bootmgfw.efi (signature) et les
        /// chargeurs. Retourne un résumé textuel prêt à être affiché.
        /// </summary>
        public static string RestoreAndVerify(EspSnapshot snap, string efiRoot, Action<string> log, string winRoot = null)
        {
            int failed;
            // Restore runs first, so the checks that follow see the saved originals back in place.
            int restored = Restore(snap, efiRoot, log, out failed);
            // Runs before EnsureFallback, so the fallback becomes a copy of whichever bootmgfw.efi
            // is finally kept, 2011-signed if one was found.
            string preferred = PreferBroadlyTrusted(efiRoot, winRoot, log);
            string fallback = EnsureFallback(efiRoot, log);
            // Matches words in EnsureFallback's return text, so those messages must keep "créé" or
            // "remplacé" for this branch to fire.
            if (fallback.IndexOf("créé", StringComparison.Ordinal) >= 0
                || fallback.IndexOf("remplacé", StringComparison.Ordinal) >= 0)
            {
                // Removes bootx64.efi from the snapshot list so that a later Restore with this
                // snapshot does not overwrite the new fallback with the old one.
                if (snap != null)
                    snap.Relative.RemoveAll(r => r.Equals("Boot\\bootx64.efi", StringComparison.OrdinalIgnoreCase));
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("Secure Boot : ");
            if (restored > 0) sb.Append(restored + " fichier(s) de démarrage d'origine remis tels quels (les copies reconstruites par bcdboot auraient pu être refusées par le micrologiciel) ; ");
            else sb.Append("chargeurs d'origine conservés ; ");
            if (preferred.Length > 0) sb.Append(preferred + " ; ");
            sb.Append(fallback + ". ");

            // The final check inspects the bootmgfw.efi left on disk after all three steps, not
            // the one the snapshot recorded.
            string boot = Path.Combine(efiRoot, "Microsoft", "Boot", "bootmgfw.efi");
            if (File.Exists(boot))
            {
                EspSigInfo info = Inspect(boot);
                log("ESP : bootmgfw.efi → signé=" + info.Signed + ", valide=" + info.TrustOk + ", signataire=" + info.IssuerName);
                if (info.Signed && info.TrustOk && info.IsMicrosoft)
                    sb.Append("Contrôle : bootmgfw.efi signé par « " + info.IssuerName + " », signature valide.");
                else if (info.Signed)
                    sb.Append("⚠ Contrôle : bootmgfw.efi signé (" + info.IssuerName + ") mais la signature n'a pas pu être confirmée par Windows.");
                else
                    sb.Append("⚠ Contrôle : bootmgfw.efi n'est PAS signé : Secure Boot le refusera.");
            }
            // Restore failures are reported last, after the signature check.
            if (failed > 0) sb.Append(" ⚠ " + failed + " fichier(s) d'origine n'ont pas pu être restaurés.");
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Journal de démarrage écrit dans Documents\DiskClonerES ; retourne son chemin,
        /// ou une chaîne vide en cas d'échec.
        /// </summary>
        public static string WriteReport(string efiRoot, List<string> steps, string bilan)
        {
            // Any exception, including one from Inspect or from writing the file, makes the method
            // return an empty string instead of a path.
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("Disk Cloner BellaLix.ca - journal de démarrage");
                sb.AppendLine("Date : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine();
                sb.AppendLine("Bilan : " + bilan);
                sb.AppendLine();
                sb.AppendLine("Étapes :");
                foreach (string s in steps)
                    sb.AppendLine("  - " + s);
                sb.AppendLine();
                sb.AppendLine("Chargeurs et signatures de la partition EFI :");
                if (Directory.Exists(efiRoot))
                {
                    // Lists every .efi file on the partition, not only the ones saved in the
                    // snapshot, with its size, signer, trust result and full hash.
                    foreach (string f in Directory.GetFiles(efiRoot, "*.efi", SearchOption.AllDirectories))
                    {
                        EspSigInfo info = Inspect(f);
                        sb.AppendLine("  " + f.Substring(efiRoot.Length).TrimStart('\\') + "  |  " + new FileInfo(f).Length + " octets  |  "
                            + (info.Signed ? "signé par " + info.IssuerName : "NON SIGNÉ") + "  |  " + (info.TrustOk ? "signature valide" : "signature non confirmée") + "  |  sha256 " + info.Sha256);
                    }
                }
                // Journal écrit dans le dossier Documents de l'utilisateur : jamais
                // sur la partition EFI du disque branché.
                string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "DiskClonerES");
                // Creating the folder is a no-op when it already exists.
                Directory.CreateDirectory(logDir);
                // The file name uses the local time to the second, for example
                // "demarrage-20240101-093000.txt".
                string path = Path.Combine(logDir, "demarrage-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
                // UTF8Encoding(true) writes a byte order mark, so editors read the accented French
                // text correctly.
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
                return path;
            }
            catch { return ""; }
        }

        /// <summary>Supprime la copie temporaire des fichiers d'origine.</summary>
        public static void Cleanup(EspSnapshot snap)
        {
            // The whole temp folder is deleted recursively. Errors are ignored, so a locked copy
            // is left behind without any error being raised.
            try { if (snap != null && snap.TempDir.Length > 0 && Directory.Exists(snap.TempDir)) Directory.Delete(snap.TempDir, true); }
            catch { }
        }

        // ------------------------------------------------------------------ signatures

        public static EspSigInfo Inspect(string path)
        {
            EspSigInfo info = new EspSigInfo();
            // The hash is computed apart from the signature check, so an unsigned file still gets
            // a Sha256 value.
            try { info.Sha256 = Sha256Of(path); } catch { }
            try
            {
                // CreateFromSignedFile only extracts the signer certificate and throws when there
                // is no Authenticode signature. That exception marks the file as unsigned here,
                // and trust is checked separately.
                X509Certificate2 cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                info.Signed = true;
                info.Subject = cert.Subject;
                info.Issuer = cert.Issuer;
                // IsMicrosoft is a case-insensitive substring test on the subject or issuer name.
                // It does not check the certificate chain.
                info.IsMicrosoft = cert.Subject.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0
                    || cert.Issuer.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { info.Signed = false; }
            // TrustOk is set only for signed files. Unsigned files keep its default value, false.
            if (info.Signed)
            {
                try { info.TrustOk = VerifyTrust(path); }
                catch { info.TrustOk = false; }
            }
            return info;
        }

        public static string Sha256Of(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] h = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder();
                // Each of the 32 hash bytes becomes two lowercase hex digits, giving a
                // 64-character string. This is why the logs can take the first 12 characters.
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>Vérifie la signature Authenticode via WinVerifyTrust (action générique v2).</summary>
        private static bool VerifyTrust(string path)
        {
            Guid actionId = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO();
            fileInfo.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            fileInfo.pcwszFilePath = path;
            // pFile is an IntPtr in WINTRUST_DATA, so the file info is copied into unmanaged
            // memory, which the finally block frees.
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            try
            {
                // The false argument means no earlier contents are released, which is right
                // because the memory was just allocated.
                Marshal.StructureToPtr(fileInfo, pFile, false);
                WINTRUST_DATA data = new WINTRUST_DATA();
                data.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
                data.dwUIChoice = 2;              // WTD_UI_NONE
                data.fdwRevocationChecks = 0;     // WTD_REVOKE_NONE
                data.dwUnionChoice = 1;           // WTD_CHOICE_FILE
                data.pFile = pFile;
                data.dwStateAction = 1;           // WTD_STATEACTION_VERIFY
                data.dwProvFlags = 0x00001000;    // récupération d'URL depuis le cache uniquement
                // No window handle is passed. The UI is disabled and revocation is not checked, so
                // the call does not wait on network revocation lookups.
                int rc = WinVerifyTrust(IntPtr.Zero, ref actionId, ref data);
                // nettoyage obligatoire de l'état de vérification (action CLOSE)
                data.dwStateAction = 2;           // WTD_STATEACTION_CLOSE
                // The CLOSE call reuses the state handle stored in data by the VERIFY call. Its
                // own return value is ignored; only the VERIFY result decides the outcome.
                WinVerifyTrust(IntPtr.Zero, ref actionId, ref data);
                // Any non-zero code, including untrusted root or a bad digest, counts as not
                // trusted.
                return rc == 0;
            }
            finally { Marshal.FreeHGlobal(pFile); }
        }
    }

    /// <summary>Résultat de la remise en état du flag GPT.</summary>
    public sealed class GptFixResult
    {
        /// <summary>
        /// Applied, Skipped and Failed are separate flags, and nothing in this class makes them
        /// mutually exclusive.
        /// </summary>
        public bool Applied;
        public bool Skipped;
        public bool Failed;
        /// <summary>
        /// Message starts as an empty string, so callers can append it or test its Length without a
        /// null check.
        /// </summary>
        public string Message = "";
    }
}
