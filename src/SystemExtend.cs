using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DiskCloner {
    // ============================================================
    //  Extension de la partition système au-delà de la partition de
    //  récupération (procédure officielle Microsoft, KB5028997) :
    //  reagentc /disable (Winre.wim revient dans Windows), suppression
    //  de la récupération, extension de Windows, recréation d'une
    //  récupération de 996 Mo en fin de disque, reagentc /enable.
    // ============================================================
    public static class SystemExtend {
        public const long RecoveryMb = 996;
        const string RecoveryGuid = "de94bba4-06d1-4d40-a16a-bfd50179d6ac";
        const ulong MinGain = 64UL * 1024 * 1024;

        static bool IsRecovery(PartitionInfo p) {
            return !p.IsUnallocated && (string.Equals((p.GptType ?? "").Trim('{', '}'), RecoveryGuid, StringComparison.OrdinalIgnoreCase) || p.MbrType == 0x27);
        }

        public static SysExtendPlan Plan(List<PartitionInfo> parts, string systemDrive, bool gpt) {
            var plan = new SysExtendPlan { Gpt = gpt };
            if (parts == null) { plan.Reason = "Les partitions de ce disque n'ont pas pu être lues."; return plan; }
            string letter = (systemDrive ?? "").Trim().TrimEnd(':', '\\').ToUpperInvariant();
            List<PartitionInfo> ordered = parts.Where(p => !p.IsUnallocated).OrderBy(p => p.Offset).ToList();
            int w = ordered.FindIndex(p => string.Equals((p.DriveLetter ?? "").Trim().TrimEnd(':'), letter, StringComparison.OrdinalIgnoreCase));
            if (w < 0) { plan.Reason = "La partition système " + letter + ": n'est pas sur ce disque."; return plan; }
            plan.Windows = ordered[w];
            if (w + 1 >= ordered.Count || !IsRecovery(ordered[w + 1])) {
                plan.Reason = "Aucune partition de récupération ne sépare " + letter + ": de l'espace libre : utilisez « Étendre » directement.";
                return plan;
            }
            plan.Recovery = ordered[w + 1];
            plan.RecoveryLock = true;
            plan.Describe(parts);
            ulong diskEnd = 0;
            foreach (PartitionInfo p in parts) diskEnd += p.Size;
            ulong recEnd = plan.Recovery.Offset + plan.Recovery.Size;
            ulong next = w + 2 < ordered.Count ? ordered[w + 2].Offset : diskEnd;
            plan.FreeAfter = next > recEnd ? next - recEnd : 0;
            ulong newRecovery = (ulong)RecoveryMb * 1024 * 1024;
            plan.DropSizeMb = plan.Recovery.Size > newRecovery ? RecoveryMb : 0;
            plan.CanRevertBoneType = plan.DropSizeMb > 0;
            if (plan.FreeAfter + plan.Recovery.Size < newRecovery + MinGain) {
                plan.Reason = "Il n'y a pas d'espace non alloué utile après la partition de récupération.";
                return plan;
            }
            plan.Steps.Add("Désactiver WinRE (reagentc /disable) : Winre.wim est remis dans Windows, en sécurité.");
            plan.Steps.Add("Supprimer la partition de récupération (" + plan.Recovery.SizeFormatted + ").");
            plan.Steps.Add("Étendre " + letter + ": sur l'espace libéré, en gardant " + RecoveryMb + " Mo en fin de disque.");
            plan.Steps.Add("Recréer la partition de récupération (" + RecoveryMb + " Mo) et réactiver WinRE (reagentc /enable).");
            plan.Applicable = true;
            return plan;
        }

        public static SysExtendResult Run(DiskInfo disk, SysExtendPlan plan, bool dry, Action<string> log) {
            var res = new SysExtendResult { DryRun = dry };
            Action<string> L = delegate(string m) { res.Log.Add(m); if (log != null) log(m); };
            if (plan == null || !plan.Applicable) { res.Message = plan == null ? "Aucun plan." : plan.Reason; res.Errors.Add(res.Message); return res; }
            uint n = disk.Number, win = plan.Windows.PartitionNumber;
            int code; string outp;

            if (!Tool(dry, L, "reagentc.exe", "/disable", out code, out outp)) return Fail(res, L, "reagentc ne répond pas : rien n'a été modifié.");
            string backup = plan.WinRe.WimBackup;
            if (!dry && !File.Exists(backup)) {
                Tool(false, L, "reagentc.exe", "/enable", out code, out outp);
                return Fail(res, L, "Winre.wim n'a pas été retrouvé dans Windows après reagentc /disable : la récupération n'a pas été supprimée.");
            }
            L("copie de sécurité de Winre.wim présente (" + backup + ")");

            string del = "select disk " + n + "\r\nselect partition " + plan.Recovery.PartitionNumber + "\r\ndelete partition override\r\n";
            if (!Diskpart(dry, L, "suppression", del, out code) || code != 0) {
                Tool(dry, L, "reagentc.exe", "/enable", out code, out outp);
                return Fail(res, L, "diskpart a refusé de supprimer la partition de récupération : rien d'autre n'a été modifié.");
            }
            res.Changed = !dry;

            ulong before = plan.Windows.Size, after = plan.Windows.Size;
            L("Resize partition " + win + " jusqu'au maximum");
            if (!dry) {
                string err = PartitionResizer.ExtendToMax(n, win, out before, out after);
                if (err.Length > 0) res.Errors.Add("extension refusée par Windows : " + err);
                else {
                    ulong keep = (ulong)SystemExtend.RecoveryMb * 1024 * 1024;
                    err = after > keep ? PartitionResizer.Resize(n, win, after - keep) : "partition trop petite";
                    if (err.Length > 0) res.Errors.Add("place de la récupération non réservée : " + err);
                    else after -= keep;
                }
            }
            res.OsExtended = dry || after > before;
            L("taille après agrandissement : " + PartitionInfo.FormatBytes(after) + " (avant : " + PartitionInfo.FormatBytes(before) + ")");

            string create = "select disk " + n + "\r\ncreate partition primary" + (plan.Gpt ? " id=" + RecoveryGuid : " id=27") + "\r\n"
                + "format quick fs=ntfs label=\"Windows RE tools\"\r\n"
                + (plan.Gpt ? "gpt attributes=0x8000000000000001\r\n" : "");
            if (!Diskpart(dry, L, "recréation", create, out code) || code != 0)
                res.Errors.Add("la partition de récupération n'a pas pu être recréée (diskpart code " + code + ")");
            if (!Tool(dry, L, "reagentc.exe", "/enable", out code, out outp) || code != 0)
                res.Errors.Add("WinRE n'a pas pu être réactivé (reagentc /enable code " + code + ") : relancez « reagentc /enable » en administrateur.");

            res.Success = res.Errors.Count == 0 && res.OsExtended;
            res.ErrorMessage = string.Join("\n", res.Errors.ToArray());
            res.Message = dry ? "Simulation : " + plan.Steps.Count + " étapes vérifiées, aucune modification."
                : res.Success ? "La partition système a été étendue de " + PartitionInfo.FormatBytes(before) + " à " + PartitionInfo.FormatBytes(after) + " ; la récupération a été recréée et WinRE réactivé."
                : "L'extension n'a pas abouti : " + res.ErrorMessage;
            return res;
        }

        static SysExtendResult Fail(SysExtendResult res, Action<string> L, string why) {
            res.Errors.Add(why); res.ErrorMessage = why; res.Message = why;
            L(why);
            return res;
        }

        static bool Tool(bool dry, Action<string> L, string exe, string args, out int code, out string outp) {
            code = 0; outp = "";
            if (dry) { L("simulation : " + exe + " " + args); return true; }
            bool ok = BootRepair.RunTool(exe, args, 300000, out code, out outp);
            L(exe + " " + args + " → " + (ok ? "code " + code : "sans réponse"));
            return ok;
        }

        static bool Diskpart(bool dry, Action<string> L, string what, string script, out int code) {
            code = 0;
            if (dry) { L("diskpart (" + what + ") : simulation"); return true; }
            string outp;
            bool ok = BootRepair.RunDiskpartScript(script, out code, out outp);
            L("diskpart (" + what + ") → " + (ok ? "code " + code : "sans réponse"));
            return ok;
        }
    }
}
