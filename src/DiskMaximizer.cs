using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;

namespace DiskCloner
{
    /// <summary>
    /// Agrandissement de la partition Windows à la fin du disque.
    /// Les partitions de récupération qui suivent sont déplacées en fin de disque si possible,
    /// sinon supprimées (avec accord), puis la partition est étendue jusqu'à la fin de
    /// l'espace utile.
    /// </summary>
    public static class DiskMaximizer
    {
        // seuil minimal de gain (64 Mio) — évite les opérations inutiles
        private const long MinGainBytes = 64L * 1L << 20;
        private const long MaxMoveBytes = 16L * 1024 * 1024 * 1024;

        public static MaximizePlan Plan(DiskLayout layout, long windowsStartBytes, bool mergeRecovery = false)
        {
            var plan = new MaximizePlan(); plan.MergeRecovery = mergeRecovery; plan.Layout = layout;
            if (layout == null || layout.Style == "RAW" || layout.Partitions.Count == 0)
            { plan.Reason = "La table de partitions de ce disque n'est pas lisible."; return plan; }
            foreach (var p in layout.Partitions)
                if (p.IsExtended)
                { plan.Reason = "Ce disque MBR utilise des partitions étendues : agrandissement automatique non pris en charge."; return plan; }

            // partition Windows = celle repérée à l'offset fourni (sinon, repli :
            // la dernière partition de données non-récupération)
            LayoutPartition win = null;
            foreach (var p in layout.Partitions)
            {
                if (windowsStartBytes >= 0)
                { if (p.StartBytes == windowsStartBytes) { win = p; break; } }
                else if (p.IsBasicData && !IsRecoveryLike(p))
                { if (win == null || p.StartLba > win.StartLba) win = p; }
            }
            if (win == null) { plan.Reason = "Partition Windows introuvable sur ce disque."; return plan; }

            long usableEnd = layout.Style == "GPT" ? (layout.LastUsableLba + 1) * (long)layout.SectorSize : layout.DiskBytes;
            plan.Windows = win;
            plan.UsableEndBytes = usableEnd;

            foreach (var p in layout.Partitions)
            {
                if (p.StartLba <= win.EndLba) continue;
                if (!IsRecoveryLike(p))
                {
                    plan.Reason = "Une partition qui n'est pas de récupération (" + PartitionInfo.FormatBytes((ulong)p.LengthBytes)
                        + (p.Label.Length > 0 ? ", « " + p.Label + " »" : "") + ") se trouve après Windows : elle n'est pas touchée, "
                        + "la partition Windows ne peut donc pas être agrandie automatiquement.";
                    return plan;
                }
                plan.ToRemove.Add(p);
            }

            // agrandissement vers la GAUCHE : déplacer la partition Windows au début
            // du disque libère l'espace non alloué qui la précède,
            // et Windows s'agrandit d'autant.
            var leftPlan = GptFixer.PlanLeftMove(layout, layout.SectorSize, win.StartBytes);
            if (leftPlan.Feasible)
            {
                plan.LeftGapBytes = leftPlan.GapBytes;
                plan.LeftNewStartBytes = leftPlan.NewStartBytes;
            }

            plan.GainBytes = usableEnd - win.EndBytes + plan.LeftGapBytes;
            if (plan.GainBytes < MinGainBytes)
            { plan.GainBytes = 0; plan.Reason = "La partition Windows occupe déjà toute la capacité du disque."; return plan; }

            plan.Applicable = true;
            if (plan.ToRemove.Count > 0 && mergeRecovery) { plan.CanMove = false; plan.MoveReason = "fusion demandée : la récupération sera supprimée"; }
            else if (plan.ToRemove.Count > 0)
            {
                var tp = GptFixer.PlanTailMove(layout, layout.SectorSize, layout.DiskBytes, win.EndBytes, MaxMoveBytes);
                plan.CanMove = tp.Feasible; plan.MoveReason = tp.Reason;
            }
            return plan;
        }

        // ------------------------------------------------- partition de « Récupération » ?

        /// <summary>WinRE : toujours considérée comme partition de récupération.</summary>
        private static bool IsRecoveryLike(LayoutPartition p)
        {
            if (p.IsRecovery) return true;
            return p.IsBasicData && !string.IsNullOrEmpty(p.Label)
                   && RecoveryLabel.IsMatch(p.Label) && p.LengthBytes < 40L * 1024 * 1024 * 1024;
        }
        private static readonly Regex RecoveryLabel = new Regex(
            @"recover|r[ée]cup|restor|restaur|winre|oem|factory|usine|dellsupport|lenovo_part|hp_tools|pbr|sdv|rescue",
            RegexOptions.IgnoreCase);

        // ------------------------------------------------------- analyse du disque

        private static MaximizePlan Analyze(DiskInfo fresh, int retries, Action<string> log,
            long forceStart, bool merge, out List<PartitionInfo> parts)
        {
            parts = null;
            long windowsStart = -1;
            for (int i = 0; i < retries; i++)
            {
                parts = new List<PartitionInfo>(PartitionService.GetPartitions(fresh.Number, fresh.Size));
                windowsStart = forceStart >= 0 ? forceStart : FindWindowsStart(parts);
                if (windowsStart >= 0) break;
                if (i < retries - 1) System.Threading.Thread.Sleep(1500);
            }
            log("partition Windows repérée à l'offset " + windowsStart + (windowsStart < 0 ? " (repli : dernière partition de données)" : ""));
            var layout = DiskLayout.ReadFromDisk(fresh.Number, (long)fresh.Size, (int)fresh.LogicalSectorSize);
            return Plan(layout, windowsStart, merge);
        }

        public static MaximizePlan Preview(DiskInfo disk, long forceStart = -1, bool mergeRecovery = false)
        {
            DiskInfo fresh = null;
            try { fresh = DiskService.GetDisks().Find(d => d.Number == disk.Number); } catch { }
            if (fresh == null) fresh = disk;

            var plan = new MaximizePlan();
            if (fresh.IsProtected)
            { plan.Reason = "Disque système en cours d'utilisation : pour agrandir la partition Windows, faites un clic droit sur elle > « Étendre cette partition » (procédure officielle de Microsoft, qui conserve la récupération)."; return plan; }
            if (fresh.IsOffline)
            { plan.Reason = "Le disque est hors ligne : mettez-le en ligne d'abord."; return plan; }

            List<PartitionInfo> parts;
            return Analyze(fresh, 1, msg => { }, forceStart, mergeRecovery, out parts);
        }

        // ----------------------------------------- déplacement des partitions de fin

        /// <summary>1 = succès, 0 = non applicable (raison dans msg), 2 = erreur.
        /// Met le disque hors ligne le temps du déplacement.</summary>
        private static int TryMoveTail(DiskInfo fresh, MaximizePlan plan, Action<string> log, out string msg)
        {
            msg = ""; bool offline = false;
            try
            {
                DiskService.SetOffline(fresh.Number, true);
                offline = true;
                log("disque mis hors ligne pour le déplacement des partitions");
                GptFixResult r;
                using (var io = DiskIo.Open(@"\\.\PhysicalDrive" + fresh.Number, write: true, delete: true))
                using (var stream = new DiskStream(io, (long)fresh.Size))
                    r = GptFixer.MoveTailPartitionsToEnd(stream, (long)fresh.Size, (int)fresh.LogicalSectorSize,
                        plan.Windows.EndBytes, MaxMoveBytes);
                msg = r.Message;
                log("déplacement : " + r.Message);
                return r.Applied ? 1 : (r.Failed ? 2 : 0);
            }
            catch (Exception e) { msg = e.Message; return 2; }
            finally
            {
                if (offline)
                {
                    for (int attempt = 1; attempt <= 3; attempt++)
                    { try { DiskService.SetOffline(fresh.Number, false); break; } catch { System.Threading.Thread.Sleep(1500 * attempt); } }
                    try { NativeMethods.RefreshPartitionTable(fresh.Number); } catch { }
                    System.Threading.Thread.Sleep(1500);
                }
            }
        }

        /// <summary>Déplace la partition Windows au début du disque utile.
        /// Le disque est mis hors ligne le temps du travail.
        /// 1 = appliqué, 0 = non applicable, 2 = erreur.</summary>
        private static int TryMoveLeft(DiskInfo fresh, MaximizePlan plan, Action<string> log,
            Action<string, double> progress, out string msg)
        {
            msg = ""; bool offline = false;
            try
            {
                DiskService.SetOffline(fresh.Number, true);
                offline = true;
                log("disque mis hors ligne pour le déplacement de la partition Windows");
                GptFixResult r;
                string diskPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DiskClonerES-moveleft-" + fresh.Number + ".txt");
                using (var io = DiskIo.Open(@"\\.\PhysicalDrive" + fresh.Number, write: true, delete: true))
                using (var stream = new DiskStream(io, (long)fresh.Size))
                    r = GptFixer.MovePartitionLeft(stream, (long)fresh.Size, (int)fresh.LogicalSectorSize,
                        plan.Windows.StartBytes, diskPath, (done, total) =>
                        {
                            if (progress == null || total <= 0) return;
                            double f = Math.Min(1.0, (double)done / total);
                            progress(f < 0.5 ? "Déplacement de la partition Windows (copie vérifiée bloc par bloc)"
                                             : "Contrôle d'intégrité de la copie (SHA-256)", 0.03 + 0.87 * f);
                        });
                msg = r.Message;
                log("déplacement vers la gauche : " + r.Message);
                return r.Applied ? 1 : (r.Failed ? 2 : 0);
            }
            catch (Exception e) { msg = e.Message; return 2; }
            finally
            {
                if (offline)
                {
                    for (int attempt = 1; attempt <= 3; attempt++)
                    { try { DiskService.SetOffline(fresh.Number, false); break; } catch { System.Threading.Thread.Sleep(1500 * attempt); } }
                    try { NativeMethods.RefreshPartitionTable(fresh.Number); } catch { }
                    System.Threading.Thread.Sleep(1500);
                }
            }
        }

        // ----------------------------------------------------------------- agrandissement

        public static MaximizeResult Run(DiskInfo disk, Action<string> log, bool allowDelete = true,
            long forceStart = -1, bool mergeRecovery = false, Action<string, double> progress = null)
        {
            var result = new MaximizeResult();
            if (log == null) log = s => { };
            try
            {
                if (disk.IsProtected)
                { result.Skipped = true; result.Message = "Disque système en cours d'utilisation : non modifié."; return result; }

                DiskInfo fresh = null;
                try { fresh = DiskService.GetDisks().Find(d => d.Number == disk.Number); } catch { }
                if (fresh == null) fresh = disk;
                if (fresh.IsOffline)
                { result.Skipped = true; result.Message = "Le disque est hors ligne : agrandissement impossible."; return result; }

                List<PartitionInfo> parts;
                var plan = Analyze(fresh, 6, log, forceStart, mergeRecovery, out parts);
                if (!plan.Applicable) { result.Skipped = true; result.Success = plan.Reason.StartsWith("La partition Windows occupe déjà"); result.Message = plan.Reason; return result; }

                result.BeforeBytes = plan.Windows.LengthBytes;

                // ---- Passage 1 : déplacement de la partition Windows au début du disque
                if (plan.LeftGapBytes > 0)
                {
                    if (progress != null) progress("Préparation du déplacement", 0.02);
                    string mErr;
                    int lr = TryMoveLeft(fresh, plan, log, progress, out mErr);
                    if (lr == 2) { result.Message = "La partition Windows n'a pas pu être déplacée vers le début du disque : " + mErr; return result; }
                    if (lr == 1)
                    {
                        result.MovedLeft = true;
                        long newStart = plan.LeftNewStartBytes;
                        if (DiskLayout.ReadFromDisk(fresh.Number, (long)fresh.Size, (int)fresh.LogicalSectorSize).Style == "MBR")
                        {
                            log("MBR : reconstruction du démarrage après déplacement");
                            if (progress != null) progress("Reconstruction du démarrage", 0.92);
                            var br = BootRepair.Repair(fresh.Number);
                            log("démarrage : " + (br.Success ? "reconstruit" : "ÉCHEC : " + br.Message));
                            if (!br.Success) { result.Message = "La partition a été déplacée mais le démarrage n'a pas pu être reconstruit : " + br.Message; return result; }
                        }
                        // le disque a changé : nouveau plan avant de supprimer/étendre
                        plan = Analyze(fresh, 6, log, newStart, mergeRecovery, out parts);
                        if (!plan.Applicable)
                        { result.Success = true; result.Message = "Partition déplacée. " + plan.Reason; return result; }
                    }
                }

                bool moved = false;
                // 1. déplacement des partitions de fin (conservation de la fonctionnalité sans suppression)
                if (plan.ToRemove.Count > 0 && plan.CanMove)
                {
                    string mErr;
                    int mr = TryMoveTail(fresh, plan, log, out mErr);
                    if (mr == 1) { moved = true; result.Moved = plan.ToRemove.Count; }
                    else if (mr == 2) { result.Message = "Les partitions de récupération n'ont pas pu être déplacées : " + mErr; return result; }
                    else log("pas de déplacement : " + mErr);
                }
                // 2. sinon suppression (avec accord explicite)
                if (plan.ToRemove.Count > 0 && !moved)
                {
                    if (!allowDelete)
                    { result.Skipped = true; result.Message = "Les partitions de récupération ne peuvent pas être déplacées (" + (plan.MoveReason.Length > 0 ? plan.MoveReason : "déplacement non applicable") + ") et vous n'avez pas choisi de les supprimer : rien n'a été modifié."; return result; }
                    foreach (var cp in plan.ToRemove)
                    {
                        var live = FindByOffset(parts, cp.StartBytes);
                        if (live == null) { result.Message = "Une partition de récupération n'a pas été reconnue par Windows : rien n'a été supprimé."; return result; }
                        log("suppression de la partition " + live.PartitionNumber + " (" + PartitionInfo.FormatBytes(live.Size) + ")");
                        int code; string output;
                        BootRepair.RunDiskpartScript(
                            "select disk " + fresh.Number + "\r\nselect partition " + live.PartitionNumber + "\r\ndelete partition override\r\n",
                            out code, out output);
                        log("diskpart : " + (output ?? "").Replace("\r", "").Replace("\n", " | "));
                    }
                    // le contenu du disque a changé : on relit la table et on revérifie
                    NativeMethods.RefreshPartitionTable(fresh.Number);
                    System.Threading.Thread.Sleep(1500);
                    var after = DiskLayout.ReadFromDisk(fresh.Number, (long)fresh.Size, (int)fresh.LogicalSectorSize);
                    int stillThere = 0;
                    foreach (var c in plan.ToRemove)
                        foreach (var p in after.Partitions)
                            if (p.StartLba == c.StartLba) stillThere++;
                    result.Removed = plan.ToRemove.Count - stillThere;
                    if (stillThere > 0)
                    {
                        result.Partial = result.Removed > 0;
                        result.Message = "Windows n'a pas pu supprimer " + stillThere + " partition(s) de récupération : la partition Windows n'a pas été agrandie.";
                        return result;
                    }
                }

                // 3. extension jusqu'à la fin de l'espace utile
                if (progress != null) progress("Extension de la partition Windows", 0.96);
                parts = new List<PartitionInfo>(PartitionService.GetPartitions(fresh.Number, fresh.Size));
                var win = FindByOffset(parts, plan.Windows.StartBytes);
                if (win == null)
                {
                    result.Partial = result.Removed > 0;
                    result.Message = "La partition Windows n'est plus reconnue après la suppression : agrandissement annulé."; return result;
                }
                ulong beforeBytes, grownBytes;
                string extErr = PartitionResizer.ExtendToMax(fresh.Number, win.PartitionNumber, out beforeBytes, out grownBytes);
                if (extErr.Length > 0)
                {
                    result.Partial = result.Removed > 0;
                    result.Message = "Les partitions de récupération ont été supprimées, mais Windows a refusé d'agrandir la partition Windows : " + extErr;
                    return result;
                }

                var finalLayout = DiskLayout.ReadFromDisk(fresh.Number, (long)fresh.Size, (int)fresh.LogicalSectorSize);
                var again = Plan(finalLayout, plan.Windows.StartBytes, false);
                result.AfterBytes = (long)grownBytes;
                result.Success = true;
                result.Message = "La partition Windows a été agrandie de "
                    + PartitionInfo.FormatBytes((ulong)result.BeforeBytes) + " à " + PartitionInfo.FormatBytes(grownBytes)
                    + (result.Moved > 0 ? " (" + result.Moved + " partition" + (result.Moved > 1 ? "s" : "") + " de récupération déplacée" + (result.Moved > 1 ? "s" : "") + " en fin de disque, conservée" + (result.Moved > 1 ? "s" : "") + ")" : "")
                    + (result.Removed > 0 ? " (" + result.Removed + " partition" + (result.Removed > 1 ? "s" : "") + " de récupération supprimée" + (result.Removed > 1 ? "s" : "") + ")" : "")
                    + (again.Applicable ? " ; il reste " + PartitionInfo.FormatBytes((ulong)again.GainBytes) + " non alloué." : ".");
                return result;
            }
            catch (Exception e)
            { result.Message = "Agrandissement impossible : " + e.Message; return result; }
        }

        // ----------------------------------------------------------------- recherches

        /// <summary>Offset de la partition montée qui contient Windows\System32, -1 sinon.</summary>
        private static long FindWindowsStart(List<PartitionInfo> parts)
        {
            foreach (var p in parts)
            {
                if (p.IsUnallocated || string.IsNullOrEmpty(p.DriveLetter)) continue;
                try
                {
                    if (System.IO.Directory.Exists(p.DriveLetter.Trim(':') + ":\\Windows\\System32"))
                        return (long)p.Offset;
                }
                catch { }
            }
            return -1;
        }

        private static PartitionInfo FindByOffset(List<PartitionInfo> parts, long offsetBytes)
        {
            foreach (var p in parts)
                if (!p.IsUnallocated && (long)p.Offset == offsetBytes) return p;
            return null;
        }
    }
}
