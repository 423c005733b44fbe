using System;
using System.Collections.Generic;
using System.IO;

namespace DiskCloner
{
    /// <summary>Reconstruction et vérification du démarrage (bcdboot, EspGuard, BootVerifier).</summary>
    public static partial class BootRepair
    {
        // ------------------------------------------------------------------ réparation

        public static BootRepairResult Repair(uint diskNumber)
        {
            return Run(diskNumber, 0, false, false, null);
        }

        /// <summary>prepare : Windows préparé pour un autre matériel (pilotes de stockage, hibernation).</summary>
        public static BootRepairResult Repair(uint diskNumber, bool prepare)
        {
            return Run(diskNumber, 0, prepare, prepare, null);
        }

        public static BootRepairResult Repair(uint diskNumber, bool prepare, UnattendSettings unattend)
        {
            return Run(diskNumber, 0, prepare, prepare, unattend);
        }

        /// <summary>
        /// Reconstruit le démarrage du disque : mise en ligne, Windows trouvé (ou la partition
        /// donnée), ESP (GPT) ou partition active (MBR) montée, fichiers d'origine de l'ESP mis à
        /// l'abri, bcdboot, contrôle Secure Boot et vérification finale.
        /// </summary>
        public static BootRepairResult Run(uint diskNumber, int windowsPartition, bool prepareHardware,
            bool neutralizeHibernation, UnattendSettings unattend)
        {
            BootRepairResult r = new BootRepairResult();
            List<string> steps = new List<string>();
            Action<string> L = delegate(string s) { steps.Add(s); };
            MountedWindows win = null;
            MountedWindows boot = null;
            try
            {
                string on = BringOnline(diskNumber, true, L);
                if (on.Length > 0) { r.Message = "Le disque n'a pas pu être mis en ligne : " + on; return r; }

                win = windowsPartition > 0 ? MountPartition(diskNumber, (uint)windowsPartition, L) : MountWindows(diskNumber, L);
                if (win == null || !File.Exists(Path.Combine(win.Root, @"Windows\System32\config\SYSTEM")))
                {
                    r.NotApplicable = true;
                    r.Message = "Aucun Windows n'a été trouvé sur ce disque : il n'y a pas de démarrage à reconstruire.";
                    return r;
                }
                L("Windows trouvé sur la partition " + win.PartitionNumber + " (" + win.Root + ")");

                if (neutralizeHibernation)
                {
                    string h = NeutralizeHibernation(win.Root, L);
                    if (h.Length > 0) L(h);
                }
                if (prepareHardware) r.HardwareNote = HardwareReady.Apply(win.Root, L);
                if (unattend != null) r.UnattendNote = UnattendBuilder.Write(win.Root, unattend, L);

                DiskInfo disk = DriveUtils.GetDiskByNumber(diskNumber);
                bool uefi = disk != null && disk.PartitionStyle == 2;
                boot = uefi ? MountByType(diskNumber, EspGuid, L) : MountActive(diskNumber, win, L);
                if (boot == null)
                {
                    r.Message = uefi ? "Ce disque GPT n'a pas de partition système EFI : le démarrage UEFI ne peut pas être reconstruit."
                                     : "Aucune partition de démarrage n'a pu être préparée sur ce disque MBR.";
                    return r;
                }
                string efiRoot = Path.Combine(boot.Root, "EFI");
                r.RequiresArchChange = OtherArchBoot(uefi, boot.Root, win.Root);
                if (r.RequiresArchChange) L("démarrage trouvé dans l'autre architecture : reconstruit en " + (uefi ? "UEFI" : "BIOS/Legacy"));
                EspSnapshot snap = uefi ? EspGuard.Snapshot(efiRoot, L) : null;

                int code; string outp;
                string args = "\"" + Path.Combine(win.Root, "Windows") + "\" /s " + boot.Letter + ": /f " + (uefi ? "UEFI" : "BIOS");
                L("bcdboot " + args);
                if (!RunTool("bcdboot.exe", args, 300000, out code, out outp))
                {
                    r.Message = "bcdboot n'a pas répondu.";
                    EspGuard.Cleanup(snap);
                    return r;
                }
                L("bcdboot → code " + code);
                if (code != 0)
                {
                    r.Message = "bcdboot a refusé de reconstruire le démarrage (code " + code + ") : " + CondenseText(outp);
                    EspGuard.Cleanup(snap);
                    return r;
                }
                if (!uefi) SetActive(diskNumber, boot.PartitionNumber, L);

                string secure = "";
                if (uefi)
                {
                    secure = EspGuard.RestoreAndVerify(snap, efiRoot, L, win.Root);
                    EspGuard.Cleanup(snap);
                }

                string summary;
                bool verified = Verify(diskNumber, uefi, boot.Root, win.Root, L, out summary);
                r.Checks = (secure.Length > 0 ? secure + "\n" : "") + summary;
                r.VerifyFailed = !verified;
                if (uefi) EspGuard.WriteReport(efiRoot, steps, verified ? "démarrage UEFI reconstruit et vérifié" : "vérification incomplète");

                r.Success = verified;
                r.Message = verified
                    ? "Les fichiers de démarrage " + (uefi ? "UEFI" : "BIOS/Legacy") + " ont été reconstruits par Windows (bcdboot) pour le Windows de la partition " + win.PartitionNumber + "."
                    : "Le démarrage a été reconstruit, mais la vérification finale a relevé un problème bloquant.";
                return r;
            }
            catch (Exception ex)
            {
                r.Success = false;
                r.Message = "Réparation du démarrage impossible : " + ex.Message;
                return r;
            }
            finally
            {
                if (boot != null) try { ReleaseWindows(boot); } catch { }
                if (win != null) try { ReleaseWindows(win); } catch { }
                r.Steps = string.Join(" → ", steps.ToArray());
            }
        }

        /// <summary>Bouton « Réparer le démarrage » après un déploiement : mise en ligne puis réparation ; erreur ou "".</summary>
        public static string RecoverDeployTarget(uint diskNumber)
        {
            string on = BringOnline(diskNumber, true, null);
            if (on.Length > 0) return on;
            BootRepairResult r = Repair(diskNumber, true);
            return r.Success ? "" : r.Message;
        }

        /// <summary>Le disque ne démarre que dans l'autre mode : aucun BCD du mode voulu, un BCD de l'autre.</summary>
        static bool OtherArchBoot(bool uefi, string bootRoot, string winRoot)
        {
            string uefiBcd = Path.Combine(bootRoot, @"EFI\Microsoft\Boot\BCD");
            string biosBcd = Path.Combine(bootRoot, @"Boot\BCD");
            if (uefi) return !File.Exists(uefiBcd) && (File.Exists(biosBcd) || File.Exists(Path.Combine(winRoot, @"Boot\BCD")));
            return !File.Exists(biosBcd) && (File.Exists(uefiBcd) || File.Exists(Path.Combine(winRoot, @"EFI\Microsoft\Boot\BCD")));
        }

        // ------------------------------------------------------------------ vérification

        /// <summary>Contrôle non destructif du démarrage UEFI du disque (GPT, ESP, BCD, Windows).</summary>
        public static bool VerifyUefiBoot(uint diskNumber, Action<string> log, out string summary)
        {
            if (log == null) log = delegate(string s) { };
            MountedWindows win = null, esp = null;
            try
            {
                win = MountWindows(diskNumber, log);
                if (win == null) { summary = "Aucun Windows n'a été trouvé sur ce disque."; return false; }
                esp = MountByType(diskNumber, EspGuid, log);
                if (esp == null) { summary = "Aucune partition système EFI sur ce disque."; return false; }
                return Verify(diskNumber, true, esp.Root, win.Root, log, out summary);
            }
            finally
            {
                if (esp != null) try { ReleaseWindows(esp); } catch { }
                if (win != null) try { ReleaseWindows(win); } catch { }
            }
        }

        static bool Verify(uint diskNumber, bool uefi, string bootRoot, string winRoot, Action<string> log, out string summary)
        {
            DiskInfo disk = DriveUtils.GetDiskByNumber(diskNumber);
            if (disk == null) { summary = "Disque " + diskNumber + " introuvable pour la vérification."; return false; }
            List<VerifyItem> items = uefi ? BootVerifier.Uefi(disk, bootRoot, winRoot) : BootVerifier.Bios(disk, bootRoot, winRoot);
            summary = BootVerifier.Summarize(items);
            log("vérification : " + (BootVerifier.HasCritical(items) ? "problème bloquant" : "en ordre"));
            return !BootVerifier.HasCritical(items);
        }
    }
}
