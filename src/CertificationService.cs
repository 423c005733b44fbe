using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace DiskCloner
{
    /// <summary>Décision avant d'effacer une partition de démarrage.</summary>
    public enum CertificationDecision { Allow, Warn, Block }

    /// <summary>
    /// Certification Secure Boot du chargeur d'un disque. Decision null : la signature n'a pas pu
    /// être établie, l'utilisateur tranche lui-même (UserOverride).
    /// </summary>
    public sealed class CertificationResult
    {
        public CertificationDecision? Decision;
        public string Message = "";
        public bool UserOverride;
    }

    /// <summary>
    /// Avant de formater ou de supprimer la partition système EFI d'un disque : ce que l'on perd
    /// pour Secure Boot (EspGuard). bcdboot ne recrée que EFI\Microsoft\Boot et EFI\Boot\bootx64.efi,
    /// à partir du Windows du disque : un chargeur signé 2011 (accepté par tous les micrologiciels)
    /// que ce Windows ne contient pas, ou les chargeurs d'un autre système, seraient perdus.
    /// </summary>
    public static class CertificationService
    {
        static readonly string[] BootExtensions = { ".efi", ".p7b", ".cer", ".crt", ".der", ".sig" };

        /// <summary>wholeDisk : tout le disque est effacé, son Windows ne pourra pas reconstruire le démarrage.</summary>
        public static Task<CertificationResult> FetchCertificationAsync(DiskInfo disk, bool wholeDisk)
        {
            return Task.Run(delegate { return Fetch(disk, wholeDisk); });
        }

        static CertificationResult Fetch(DiskInfo disk, bool wholeDisk)
        {
            if (disk.PartitionStyle != 2)
                return new CertificationResult { Decision = CertificationDecision.Allow, Message = "Disque MBR : démarrage BIOS, sans chargeur Secure Boot à préserver." };
            Action<string> log = delegate(string s) { };
            BootRepair.MountedWindows esp = null, win = null;
            try
            {
                esp = BootRepair.MountEsp(disk.Number, log);
                if (esp == null)
                    return new CertificationResult { Message = "La partition système EFI de ce disque n'a pas pu être ouverte : la signature de son chargeur n'a pas pu être contrôlée." };
                if (!wholeDisk) win = BootRepair.MountWindows(disk.Number, log);
                return Decide(Path.Combine(esp.Root, "EFI"), win == null ? null : win.Root);
            }
            catch (Exception ex)
            {
                return new CertificationResult { Message = "Contrôle de la signature du chargeur impossible : " + ex.Message };
            }
            finally
            {
                if (win != null) try { BootRepair.ReleaseWindows(win); } catch { }
                if (esp != null) try { BootRepair.ReleaseWindows(esp); } catch { }
            }
        }

        /// <summary>Décision sur le dossier \EFI d'une ESP ; winRoot = Windows qui servira à reconstruire (null : aucun).</summary>
        internal static CertificationResult Decide(string efiRoot, string winRoot)
        {
            CertificationResult r = new CertificationResult();
            string loader = Path.Combine(efiRoot, "Microsoft", "Boot", "bootmgfw.efi");
            if (File.Exists(loader))
            {
                EspSigInfo s = EspGuard.Inspect(loader);
                if (s.Signed && !(s.TrustOk && s.IsMicrosoft))
                {
                    r.Message = "Le chargeur Windows de cette partition est signé « " + s.IssuerName + " », mais Windows n'a pas pu confirmer cette signature : impossible de savoir si le micrologiciel l'accepte.";
                    return r;
                }
                if (s.Signed && s.IssuerName.IndexOf("2023", StringComparison.Ordinal) < 0 && !HasBroadLoader(winRoot))
                {
                    r.Decision = CertificationDecision.Block;
                    r.Message = "Cette partition contient le seul chargeur Windows signé « " + s.IssuerName + " », accepté par tous les micrologiciels Secure Boot. "
                        + (winRoot == null ? "Aucun Windows de ce disque ne pourra le recréer" : "Le Windows de ce disque ne contient qu'un chargeur signé « Windows UEFI CA 2023 »")
                        + " : un PC dont le BIOS n'a pas le certificat 2023 refusera de démarrer (« did not authenticate »).";
                    return r;
                }
            }
            List<string> others = ForeignFiles(efiRoot);
            if (others.Count > 0)
            {
                r.Decision = CertificationDecision.Warn;
                r.Message = "Cette partition contient aussi des fichiers de démarrage que la réparation de Windows (bcdboot) ne recrée pas : "
                    + string.Join(", ", others.GetRange(0, Math.Min(5, others.Count)).ToArray())
                    + (others.Count > 5 ? "…" : "") + ". Ils seraient perdus, et le système qui en dépend ne démarrerait plus.";
                return r;
            }
            r.Decision = CertificationDecision.Allow;
            r.Message = "Le démarrage de cette partition pourra être reconstruit par Windows sans perte pour Secure Boot.";
            return r;
        }

        /// <summary>Chargeurs et certificats hors de EFI\Microsoft et de EFI\Boot\bootx64.efi (chemins relatifs).</summary>
        static List<string> ForeignFiles(string efiRoot)
        {
            List<string> list = new List<string>();
            if (!Directory.Exists(efiRoot)) return list;
            string root = efiRoot.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            foreach (string f in Directory.GetFiles(efiRoot, "*", SearchOption.AllDirectories))
            {
                if (Array.IndexOf(BootExtensions, Path.GetExtension(f).ToLowerInvariant()) < 0) continue;
                string rel = f.Substring(root.Length).Replace('/', '\\');
                if (rel.StartsWith("Microsoft\\", StringComparison.OrdinalIgnoreCase)) continue;
                if (rel.Equals("Boot\\bootx64.efi", StringComparison.OrdinalIgnoreCase)) continue;
                list.Add(rel);
            }
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        /// <summary>Le Windows donné contient-il un chargeur Microsoft signé 2011, à signature valide ?</summary>
        static bool HasBroadLoader(string winRoot)
        {
            if (string.IsNullOrEmpty(winRoot)) return false;
            string dir = Path.Combine(winRoot, "Windows", "Boot", "EFI");
            foreach (string name in new[] { "bootmgfw.efi", "bootmgr.efi" })
            {
                string f = Path.Combine(dir, name);
                if (!File.Exists(f)) continue;
                EspSigInfo s = EspGuard.Inspect(f);
                if (s.Signed && s.TrustOk && s.IsMicrosoft && s.IssuerName.IndexOf("2011", StringComparison.Ordinal) >= 0) return true;
            }
            return false;
        }
    }

    public static partial class BootRepair
    {
        /// <summary>Rend accessible la partition système EFI du disque (lettre temporaire si besoin) ; null s'il n'y en a pas.</summary>
        internal static MountedWindows MountEsp(uint diskNumber, Action<string> log)
        {
            return MountByType(diskNumber, EspGuid, log);
        }
    }
}
