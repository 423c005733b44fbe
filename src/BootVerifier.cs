/*
 * Checks whether a cloned disk can boot, for either a UEFI/GPT whole disk (Uefi) or a BIOS/MBR
 * active partition (Bios). Each entry point builds a fresh list of VerifyItem results by calling
 * the shared checks in sequence: the partition table or boot sector, the boot loader files, the
 * BCD store, then the Windows system files. The BCD is examined by running bcdedit on the store
 * file and parsing its text output with ParseBcdEnum. Callers then pass the list to HasCritical to
 * decide whether to block, and to Summarize for a readable report.
 */
#pragma warning disable CS0168

using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Management;
using System.Runtime;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Shell;

namespace DiskCloner {
/// <summary>
/// One check result; a failure counts as blocking only when Critical is also set, which lets the
/// same check report a hard error or a mere warning depending on the case.
/// </summary>
public sealed class VerifyItem
{
    /// <summary>
    /// True when the check passed; Summarize counts these for its "ok/total" header.
    /// </summary>
    public bool Ok;
    /// <summary>
    /// Only meaningful when Ok is false: a failed critical item makes HasCritical return true, a
    /// failed non-critical one is shown as a warning.
    /// </summary>
    public bool Critical;
    public string Name = "";
    public string Detail = "";
}

public sealed class BcdSummary
{
    public bool HasBootManager;
    public int  LoaderCount;          // winload.exe / winload.efi
    public int  UnresolvedDevices;    // device/osdevice unknown/inconnu
    /// <summary>
    /// Every "path" value containing "winload", in the order met in the bcdedit output, so its
    /// length always equals LoaderCount.
    /// </summary>
    public List<string> LoaderPaths = new List<string>();
}

/// <summary>
/// Vérification de la cohérence du démarrage APRÈS l'étape BCD, pour la
/// configuration exacte projetée : disque entier (UEFI/GPT) ou partition
/// d'amorçage seule (BIOS). Contrôles non destructifs.
/// </summary>
public static class BootVerifier
{
    /// <summary>
    /// Appends the result to the caller's list and also returns it, so checks can be chained or
    /// adjusted after insertion.
    /// </summary>
    private static VerifyItem Add(List<VerifyItem> l, string name, bool ok, bool critical, string detail)
    {
        VerifyItem v = new VerifyItem { Name = name, Ok = ok, Critical = critical, Detail = detail };
        l.Add(v); return v;
    }

    /// <summary>
    /// Passed items and failed non-critical items are ignored; an empty list yields false.
    /// </summary>
    public static bool HasCritical(List<VerifyItem> items)
    {
        foreach (VerifyItem v in items)
            if (!v.Ok && v.Critical) return true;
        return false;
    }

    /// <summary>
    /// With five items of which four passed, the header reads "4/5"; each line then gets ✓ when
    /// passed, ✗ when failed and critical, ⚠ when failed but non-critical, followed by the detail
    /// after a dash if it is not empty.
    /// </summary>
    public static string Summarize(List<VerifyItem> items)
    {
        int ok = 0;
        foreach (VerifyItem v in items) if (v.Ok) ok++;

        StringBuilder sb = new StringBuilder();
        sb.Append("Vérification finale : " + ok + "/" + items.Count + " contrôles réussis.");
        foreach (VerifyItem v in items)
        {
            sb.Append("\n  " + (v.Ok ? "✓ " : (v.Critical ? "✗ " : "⚠ "))
                      + v.Name + (v.Detail.Length > 0 ? " — " + v.Detail : ""));
        }
        return sb.ToString();
    }

    // ---------------- UEFI / GPT : disque entier ----------------

    public static List<VerifyItem> Uefi(DiskInfo disk, string espRoot, string winRoot)
    {
        List<VerifyItem> r = new List<VerifyItem>();

        // 1. GPT présent et intègre
        CheckGpt(r, disk);

        // All three paths are resolved under the mounted EFI system partition, so espRoot must be
        // the root of that partition.
        string bootmgrW = Path.Combine(espRoot, @"EFI\Microsoft\Boot\bootmgfw.efi");
        string bootmgrX = Path.Combine(espRoot, @"EFI\Boot\bootx64.efi");
        string bcdPath  = Path.Combine(espRoot, @"EFI\Microsoft\Boot\BCD");

        // 2. bootmgfw.efi présent, signé, intégral
        if (!File.Exists(bootmgrW))
        {
            Add(r, "Chargeur Windows (bootmgfw.efi)", false, true, "absent de la partition EFI");
        }
        else
        {
            // Passing requires the file to be signed, the signature chain to be trusted and the
            // signer to be Microsoft; a signature that exists but fails one of the other tests is
            // only a warning.
            EspSigInfo s = EspGuard.Inspect(bootmgrW);
            if (s.Signed && s.TrustOk && s.IsMicrosoft)
                Add(r, "Chargeur Windows (bootmgfw.efi)", true, true,
                    "signé « " + s.IssuerName + " », signature valide");
            else if (s.Signed)
                Add(r, "Chargeur Windows (bootmgfw.efi)", false, false,
                    "signé mais signature non confirmée : Secure Boot pourrait le refuser");
            else
                Add(r, "Chargeur Windows (bootmgfw.efi)", false, true,
                    "NON signé : Secure Boot le refusera");
        }

        // 3. bootx64.efi : présent et valide (chargeur de secours)
        if (!File.Exists(bootmgrX))
        {
            Add(r, "Chargeur de secours (bootx64.efi)", false, false,
                "absent : un autre ordinateur pourrait ne pas trouver le disque");
        }
        else
        {
            // When the fallback loader is byte-for-byte identical to bootmgfw.efi (same SHA-256),
            // it passes without looking at its own signature.
            bool same = File.Exists(bootmgrW)
                && EspGuard.Sha256Of(bootmgrX) == EspGuard.Sha256Of(bootmgrW);
            EspSigInfo s = EspGuard.Inspect(bootmgrX);
            // Otherwise the fallback must meet the same three signature conditions as the main
            // loader; either way a failure here is never critical.
            bool ok = same || (s.Signed && s.TrustOk && s.IsMicrosoft);
            Add(r, "Chargeur de secours (bootx64.efi)", ok, false,
                same ? "identique au chargeur Windows"
                     : (s.Signed ? "signé " + s.IssuerName : "non signé"));
        }

        // 3bis. Le chargeur de démarrage est-il signé avec le certificat 2023 ?
        //    Un PC dont le BIOS n'a pas été mis à jour du certificat 2023
        //    refusera un tel chargeur « did not authenticate » ; un chargeur
        //    signé sans ce certificat est accepté par tous les micrologiciels.
        if (File.Exists(bootmgrW))
        {
            EspSigInfo s = EspGuard.Inspect(bootmgrW);
            // The item passes only when the loader is signed and its issuer name does not contain
            // "2023"; an unsigned loader therefore also fails this item, as a non-critical
            // warning.
            bool c2023 = s.Signed && s.IssuerName.IndexOf("2023", StringComparison.Ordinal) < 0;
            Add(r, "Compatibilité Secure Boot", c2023, false,
                c2023
                    ? "chargeur signé « " + s.IssuerName + " » : accepté par tous les micrologiciels"
                    : "chargeur signé « " + s.IssuerName + " » : refusé par les PC dont le BIOS n'a pas le certificat 2023 (« did not authenticate »)");
        }

        // 4. BCD : lisible, gestionnaire de démarrage défini, entrée Windows valide
        CheckBcd(r, bcdPath, true);

        // 5. Windows présent : winload.efi, noyau, pilotes de disque, SYSTEM
        CheckWindows(r, winRoot, true);

        return r;
    }

    // ---------------- BIOS / MBR : partition active ----------------

    public static List<VerifyItem> Bios(DiskInfo disk, string bootRoot, string winRoot)
    {
        List<VerifyItem> r = new List<VerifyItem>();

        // 1. Secteur 0 du disque : le MBR
        CheckMbr(r, disk);

        // 2. Partition active : gestionnaire de démarrage présent
        bool hasMgr = File.Exists(Path.Combine(bootRoot, "bootmgr"));
        Add(r, "Gestionnaire de démarrage (bootmgr)", hasMgr, true,
            hasMgr ? "présent sur la partition active" : "absent de la partition active");

        // 3. BCD : chemin \Boot\BCD en BIOS
        CheckBcd(r, Path.Combine(bootRoot, @"Boot\BCD"), false);

        // 4. Windows
        CheckWindows(r, winRoot, false);

        return r;
    }

    // ---------------- contrôles communs ----------------

    private static void CheckGpt(List<VerifyItem> l, DiskInfo disk)
    {
        try
        {
            // The disk is opened by its number through the \\.\PhysicalDriveN device path, and the
            // stream is bounded by the disk size so the backup GPT at the end can be reached.
            using (DiskIo io = DiskIo.Open(@"\\.\PhysicalDrive" + disk.Number, true, false))
            using (DiskStream ds = new DiskStream(io, (long)disk.Size))
            {
                List<string> issues = GptFixer.ValidateGpt(ds, (long)disk.Size, (int)disk.LogicalSectorSize);
                Add(l, "Table de partitions GPT", issues.Count == 0, true,
                    issues.Count == 0 ? "en-têtes, sauvegarde et partitions cohérents"
                                      : string.Join(" ; ", issues.ToArray()));
            }
        }
        catch (Exception ex)
        {
            // A read error is reported as a non-critical failure, so being unable to open the disk
            // does not by itself block the operation.
            Add(l, "Table de partitions GPT", false, false, "lecture impossible (" + ex.Message + ")");
        }
    }

    private static void CheckMbr(List<VerifyItem> l, DiskInfo disk)
    {
        try
        {
            using (DiskIo io = DiskIo.Open(@"\\.\PhysicalDrive" + disk.Number, true, false))
            {
                // The buffer is at least 512 bytes, and one full logical sector otherwise, for
                // example 4096 bytes on a 4K-native disk.
                byte[] sec = new byte[disk.LogicalSectorSize < 512 ? 512 : (int)disk.LogicalSectorSize];
                io.Read(0L, sec, sec.Length);
                List<string> issues = GptFixer.ValidateMbr(sec);
                Add(l, "Secteur de démarrage MBR", issues.Count == 0, true,
                    issues.Count == 0 ? "signature, code de démarrage et partition active valides"
                                      : string.Join(" ; ", issues.ToArray()));
            }
        }
        catch (Exception ex)
        {
            Add(l, "Secteur de démarrage MBR", false, false, "lecture impossible (" + ex.Message + ")");
        }
    }

    private static void CheckBcd(List<VerifyItem> l, string bcdPath, bool uefi)
    {
        // A store smaller than 1024 bytes is treated the same as a missing one.
        if (!File.Exists(bcdPath) || new FileInfo(bcdPath).Length < 1024)
        {
            Add(l, "Magasin de démarrage (BCD)", false, true, "absent ou vide");
            return;
        }

        int code;
        string txt;
        bool ran = false;
        // Any exception while launching bcdedit is folded into the failure path below with code -1
        // and empty text.
        try { ran = RunBcdedit(bcdPath, out code, out txt); }
        catch { code = -1; txt = ""; }

        // A store that exists but cannot be read is only a warning, unlike a missing store,
        // because its contents are unknown rather than known to be bad.
        if (!ran || code != 0 || txt.Length == 0)
        {
            // BCD présent mais illisible par bcdedit : on n'invente rien.
            Add(l, "Magasin de démarrage (BCD)", false, false,
                "présent mais illisible par bcdedit");
            return;
        }

        BcdSummary s = ParseBcdEnum(txt);

        Add(l, "Magasin de démarrage (BCD)", s.HasBootManager, true,
            s.HasBootManager ? "gestionnaire de démarrage défini"
                             : "gestionnaire de démarrage absent");

        // This passes with any number of loaders; with two, it passes and the extra warning below
        // is added as well.
        Add(l, "Entrée de démarrage Windows", s.LoaderCount >= 1, true,
            s.LoaderCount >= 1
                ? (s.LoaderCount + " entrée (" + string.Join(", ", s.LoaderPaths.ToArray()) + ")")
                : "aucune entrée Windows dans le BCD");

        if (s.LoaderCount > 1)
        {
            Add(l, "Une seule entrée de démarrage", false, false,
                s.LoaderCount + " entrées : Windows demandera de choisir le système");
        }

        // Only device references counted inside the boot manager or loader blocks reach this
        // total; see ParseBcdEnum.
        Add(l, "Références du BCD vers les partitions", s.UnresolvedDevices == 0, true,
            s.UnresolvedDevices == 0
                ? "toutes retrouvées sur ce disque"
                : (s.UnresolvedDevices + " référence(s) introuvable(s) : le démarrage échouerait (écran bleu de récupération)"));
    }

    internal static void CheckWindows(List<VerifyItem> l, string winRoot, bool uefi)
    {
        string sys32 = Path.Combine(winRoot, @"Windows\System32");

        List<string> missing = new List<string>();
        string[] req = {
            uefi ? "winload.efi" : "winload.exe",
            "ntoskrnl.exe",
            @"config\SYSTEM",
            @"config\SOFTWARE",
            @"drivers\disk.sys",
            @"drivers\ntfs.sys"
        };
        foreach (string rel in req)
        {
            string p = rel.StartsWith("drivers") || rel.StartsWith("config")
                ? Path.Combine(sys32, rel) : Path.Combine(sys32, rel);
            // A zero-length file is reported as missing, the same as an absent one.
            if (!File.Exists(p) || new FileInfo(p).Length == 0) missing.Add(rel);
        }
        Add(l, "Fichiers système de Windows", missing.Count == 0, true,
            missing.Count == 0 ? "chargeur, noyau, ruches du registre et pilotes de disque présents"
                               : "manquants : " + string.Join(", ", missing.ToArray()));

        // La ruche SYSTEM doit avoir une taille plausible.
        string sys = Path.Combine(sys32, @"config\SYSTEM");
        if (File.Exists(sys))
        {
            long n = new FileInfo(sys).Length;
            // The threshold is 262144 bytes; a 300000-byte hive passes and is shown as "292 Ko",
            // by integer division.
            Add(l, "Ruche SYSTEM du registre", n > 256 * 1024, true,
                n > 256 * 1024 ? (n / 1024) + " Ko" : "taille anormale (" + n + " octets) : copie incomplète");
        }
    }

    public static BcdSummary ParseBcdEnum(string output)
    {
        BcdSummary s = new BcdSummary();
        if (output == null) return s;

        // Carriage returns are removed first so blank lines are always "\n\s*\n"; each block then
        // holds one bcdedit entry.
        string[] blocks = Regex.Split(output.Replace("\r", ""), @"\n\s*\n");
        foreach (string b in blocks)
        {
            // A block counts as the boot manager if "{bootmgr}" appears anywhere in it, usually on
            // its identifier line.
            bool isMgr = b.IndexOf("{bootmgr}", StringComparison.OrdinalIgnoreCase) >= 0;
            bool loader = false;
            int unresolved = 0;

            foreach (string raw in b.Split('\n'))
            {
                string line = raw.Trim();
                int sp = line.IndexOfAny(new char[] { ' ', '\t' });
                // Lines with no space or tab, such as the dashed underline beneath each entry
                // title, are skipped.
                if (sp <= 0) continue;
                // The key is the first word, lowercased; the value is the rest of the line with
                // surrounding spaces removed.
                string key = line.Substring(0, sp).ToLowerInvariant();
                string val = line.Substring(sp).Trim();

                if (key == "path" && val.ToLowerInvariant().Contains("winload"))
                {
                    loader = true;
                    s.LoaderCount++;
                    s.LoaderPaths.Add(val);
                }
                else if (key == "device" || key == "osdevice")
                {
                    if (IsUnresolved(val)) unresolved++;
                }
            }

            if (isMgr) s.HasBootManager = true;
            // Unresolved devices in other entries (memory tester, resume, and so on) are
            // discarded, so they never cause a failure.
            if (isMgr || loader) s.UnresolvedDevices += unresolved;
        }
        return s;
    }

    private static bool IsUnresolved(string val)
    {
        string v = val.ToLowerInvariant();
        // Matches values beginning with the English or French word bcdedit prints for an unknown
        // device, an empty "partition=" value, or a partition that resolved to unknown.
        return v == "unknown" || v.StartsWith("unknown") || v.StartsWith("inconnu")
            || v == "partition=" || v.Contains("partition=unknown");
    }

    private static bool RunBcdedit(string bcdPath, out int code, out string output)
    {
        // The defaults are what the caller sees when the process times out.
        code = -1; output = "";
        ProcessStartInfo psi = new ProcessStartInfo("bcdedit.exe",
            "/store \"" + bcdPath + "\" /enum all");
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.CreateNoWindow = true;
        // bcdedit writes its console output in the OEM code page, so decoding with that page keeps
        // accented French words like "inconnu" intact for IsUnresolved.
        psi.StandardOutputEncoding = Encoding.GetEncoding(
            CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
        using (Process p = Process.Start(psi))
        {
            string so = p.StandardOutput.ReadToEnd();
            // Standard error is read and discarded; only standard output is parsed.
            p.StandardError.ReadToEnd();
            // After 30 seconds the process is killed and false is returned, which CheckBcd reports
            // as an unreadable store.
            if (!p.WaitForExit(30000)) { try { p.Kill(); } catch { } return false; }
            code = p.ExitCode;
            output = so;
            return true;
        }
    }
}
}
