using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace DiskCloner {
    /// <summary>Résultat de la préparation du démarrage unique vers WinPE.</summary>
    public sealed class PeStageResult {
        public bool Success;
        public string Message = "";
    }

    /// <summary>
    /// Démarrage unique vers l'environnement WinPE de l'application pour cloner le disque de
    /// Windows en cours d'utilisation : l'image WinPE (boot.wim, boot.sdi) est copiée sur le
    /// disque système, une entrée « ramdisk » est créée dans le BCD avec bcdedit (plan de
    /// clonage dans ses options de chargement, relu par PendingPeClone), puis programmée pour
    /// le SEUL prochain démarrage (/bootsequence). Le démarrage par défaut n'est jamais changé.
    /// Tant que l'auto-test sur un magasin BCD de travail (--bcd-selftest) n'a pas réussi sur ce
    /// PC, la préparation reste une simulation : les commandes sont seulement journalisées.
    /// </summary>
    public static class PeBootManager {
        const string Folder = "DiskClonerPE";
        static readonly Regex GuidRe = new Regex(@"\{[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\}");

        static string SelfTestMarker {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DiskClonerES", "bcd-selftest.ok"); }
        }

        /// <summary>Vrai tant que l'auto-test du démarrage spécial n'a pas réussi sur ce PC.</summary>
        public static bool DryRun { get { return !File.Exists(SelfTestMarker); } }

        /// <summary>Prépare le démarrage unique vers WinPE pour ce plan de clonage.</summary>
        public static PeStageResult StageOneTimeBoot(PendingPeClone plan, Action<string> log) {
            PeStageResult r = new PeStageResult();
            string drive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\');
            string wim, sdi;
            if (!FindPeImage(out wim, out sdi)) {
                r.Message = "L'image WinPE de l'application (boot.wim et boot.sdi, dossier PE à côté du programme ou clé WinPE) est introuvable.";
                return r;
            }
            log("image WinPE : " + wim);
            bool dry = DryRun;
            if (dry) log("SIMULATION : les commandes ci-dessous ne sont pas exécutées.");
            string target = Path.Combine(drive + "\\", Folder);
            if (!dry) {
                try {
                    Directory.CreateDirectory(target);
                    File.Copy(wim, Path.Combine(target, "boot.wim"), true);
                    File.Copy(sdi, Path.Combine(target, "boot.sdi"), true);
                } catch (Exception ex) { r.Message = "Copie de l'image WinPE impossible : " + ex.Message; return r; }
            }
            log("copie de l'image vers " + target);
            string opt, entry, err;
            if (!CreateEntry("", drive, Uefi(), plan, dry, log, out opt, out entry, out err)) {
                if (!dry) try { Directory.Delete(target, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                r.Message = "Le démarrage spécial n'a pas pu être programmé : " + err + " (aucune modification laissée).";
                return r;
            }
            r.Success = true;
            r.Message = dry
                ? "Simulation terminée : voici les commandes qui seraient exécutées. Lancez l'auto-test (--bcd-selftest) pour valider ce PC."
                : "Le prochain démarrage (une seule fois) ouvrira l'environnement de clonage ; Windows redémarrera ensuite normalement.";
            return r;
        }

        /// <summary>Retire l'entrée de démarrage spéciale, ses options ramdisk et l'image copiée.</summary>
        public static void CleanupAndRestoreDefault(string entryGuid, Action<string> log) {
            if (string.IsNullOrEmpty(entryGuid)) return;
            int code; string outp;
            Bcd("", "/enum " + entryGuid + " /v", false, log, out code, out outp);
            Match dev = Regex.Match(outp ?? "", @"ramdisk=\[([^\]]+)\]([^,\r\n]+),(\{[0-9a-fA-F\-]{36}\})");
            Bcd("", "/delete " + entryGuid + " /cleanup", false, log, out code, out outp);
            if (dev.Success) {
                Bcd("", "/delete " + dev.Groups[3].Value, false, log, out code, out outp);
                string dir = Path.GetDirectoryName(dev.Groups[1].Value.TrimEnd('\\') + dev.Groups[2].Value.Trim());
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); log("image WinPE retirée : " + dir); }
                catch (IOException ex) { log("image WinPE non retirée : " + ex.Message); }
                catch (UnauthorizedAccessException ex) { log("image WinPE non retirée : " + ex.Message); }
            }
        }

        /// <summary>Remet en ligne le disque cloné ; erreur ou "".</summary>
        public static string SetDiskOnline(uint diskNumber) {
            return BootRepair.BringOnline(diskNumber, true, null);
        }

        /// <summary>
        /// Auto-test : toute la séquence sur un magasin BCD de travail (jamais le vrai), relecture
        /// du plan de clonage depuis l'entrée, démarrage unique, puis nettoyage. Réussi, il lève la simulation.
        /// </summary>
        public static bool SelfTestAgainstScratchStore(string storePath, Action<string> log) {
            string s = "/store \"" + storePath + "\" ";
            int code; string outp;
            try { if (File.Exists(storePath)) File.Delete(storePath); } catch (IOException) { }
            if (!Bcd("", "/createstore \"" + storePath + "\"", false, log, out code, out outp) || code != 0) return Fail(log, "magasin de travail non créé");
            if (!Bcd(s, "/create {bootmgr} /d \"Windows Boot Manager\"", false, log, out code, out outp) || code != 0) return Fail(log, "gestionnaire de démarrage non créé");

            PendingPeClone sample = new PendingPeClone { SourceDisk = 0, DestDisk = 1, SrcSerial = "AUTOTEST-SRC", SrcName = "Disque source", SrcSize = 512UL << 30,
                DstSerial = "AUTOTEST-DST", DstName = "Disque cible", DstSize = 1UL << 40, SmartClone = true };
            string drive = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\');
            string opt, entry, err;
            if (!CreateEntry(s, drive, Uefi(), sample, false, log, out opt, out entry, out err)) return Fail(log, err);

            Bcd(s, "/enum " + entry + " /v", false, log, out code, out outp);
            PendingPeClone back = PendingPeClone.Decode(outp);
            if (back == null || back.DstSize != sample.DstSize || back.SrcSerial != sample.SrcSerial || back.EntryGuid != entry)
                return Fail(log, "le plan de clonage ne se relit pas depuis l'entrée");
            log("plan de clonage relu : disque " + back.SourceDisk + " -> disque " + back.DestDisk);
            Bcd(s, "/enum {bootmgr} /v", false, log, out code, out outp);
            if ((outp ?? "").IndexOf(entry, StringComparison.OrdinalIgnoreCase) < 0) return Fail(log, "démarrage unique non programmé");

            Bcd(s, "/delete " + entry + " /cleanup", false, log, out code, out outp);
            Bcd(s, "/delete " + opt, false, log, out code, out outp);
            Bcd(s, "/enum all /v", false, log, out code, out outp);
            if ((outp ?? "").IndexOf(entry, StringComparison.OrdinalIgnoreCase) >= 0) return Fail(log, "l'entrée n'a pas pu être retirée");
            log("AUTO-TEST RÉUSSI");
            try { Directory.CreateDirectory(Path.GetDirectoryName(SelfTestMarker)); File.WriteAllText(SelfTestMarker, DateTime.Now.ToString("s")); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            return true;
        }

        // ------------------------------------------------------------------ séquence bcdedit

        static bool CreateEntry(string s, string drive, bool uefi, PendingPeClone plan, bool dry, Action<string> log,
            out string opt, out string entry, out string err) {
            opt = dry ? "{options-ramdisk}" : ""; entry = dry ? "{entree-pe}" : ""; err = "";
            int code; string outp;
            if (!Bcd(s, "/create /d \"Disk Cloner PE\" /device", dry, log, out code, out outp) || (!dry && !TryGuid(outp, out opt)))
            { err = "options ramdisk non créées"; return false; }
            string ramdisk = "ramdisk=[" + drive + "]\\" + Folder + "\\boot.wim," + opt;
            string[] optSets = { "ramdisksdidevice partition=" + drive, "ramdisksdipath \\" + Folder + "\\boot.sdi" };
            foreach (string a in optSets)
                if (!Bcd(s, "/set " + opt + " " + a, dry, log, out code, out outp) || (code != 0 && !dry)) { err = "bcdedit /set " + a; Undo(s, opt, "", log); return false; }
            if (!Bcd(s, "/create /d \"Disk Cloner - clonage du disque système\" /application osloader", dry, log, out code, out outp) || (!dry && !TryGuid(outp, out entry)))
            { err = "entrée de démarrage non créée"; Undo(s, opt, "", log); return false; }
            plan.EntryGuid = entry;
            string[] sets = { "device " + ramdisk, "osdevice " + ramdisk,
                "path \\windows\\system32\\boot\\" + (uefi ? "winload.efi" : "winload.exe"), "systemroot \\windows",
                "winpe yes", "detecthal yes", "loadoptions " + plan.Encode() };
            foreach (string a in sets)
                if (!Bcd(s, "/set " + entry + " " + a, dry, log, out code, out outp) || (code != 0 && !dry)) { err = "bcdedit /set " + a.Split(' ')[0]; Undo(s, opt, entry, log); return false; }
            if (!Bcd(s, "/bootsequence " + entry, dry, log, out code, out outp) || (code != 0 && !dry))
            { err = "démarrage unique non programmé"; Undo(s, opt, entry, log); return false; }
            return true;
        }

        static void Undo(string s, string opt, string entry, Action<string> log) {
            int code; string outp;
            if (entry.Length > 0) Bcd(s, "/delete " + entry + " /cleanup", false, log, out code, out outp);
            if (opt.Length > 0) Bcd(s, "/delete " + opt, false, log, out code, out outp);
        }

        static bool Bcd(string store, string args, bool dry, Action<string> log, out int code, out string output) {
            code = 0; output = "";
            log("bcdedit " + store + args);
            if (dry) return true;
            bool ok = BootRepair.RunTool("bcdedit.exe", store + args, 30000, out code, out output);
            if (!ok || code != 0) log("  → " + (ok ? "code " + code + " : " + BootRepair.CondenseText(output) : "sans réponse"));
            return ok;
        }

        static bool TryGuid(string output, out string guid) {
            Match m = GuidRe.Match(output ?? "");
            guid = m.Success ? m.Value.ToLowerInvariant() : "";
            return m.Success;
        }

        static bool Uefi() {
            int code; string outp;
            return BootRepair.RunTool("bcdedit.exe", "/enum {current}", 30000, out code, out outp)
                && (outp ?? "").IndexOf("winload.efi", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static bool Fail(Action<string> log, string why) {
            log("AUTO-TEST ÉCHOUÉ : " + why);
            return false;
        }

        /// <summary>boot.wim et boot.sdi : dossier PE à côté du programme, sinon clé WinPE (\sources, \boot).</summary>
        static bool FindPeImage(out string wim, out string sdi) {
            string app = AppDomain.CurrentDomain.BaseDirectory;
            List<string[]> candidates = new List<string[]> {
                new[] { Path.Combine(app, "PE", "boot.wim"), Path.Combine(app, "PE", "boot.sdi") },
                new[] { Path.Combine(Path.GetPathRoot(app), "sources", "boot.wim"), Path.Combine(Path.GetPathRoot(app), "boot", "boot.sdi") } };
            foreach (string[] c in candidates)
                if (File.Exists(c[0]) && File.Exists(c[1])) { wim = c[0]; sdi = c[1]; return true; }
            wim = sdi = "";
            return false;
        }
    }
}
