using System;
using System.Collections.Generic;
using System.Text;
using System.Management;
using Microsoft.Win32.SafeHandles;

namespace DiskCloner {

// Reduction de la partition systeme Windows du disque SOURCE quand ses
// partitions ne tiennent pas sur le disque de destination : la partition
// est reduite avant la copie, les partitions qui la suivent sont replacees
// en fin de disque cible, puis la partition source est re-etendue au
// maximum a la fin.
public static class ShrinkClone
{
    /// <summary>
    /// One mebibyte. All placements in this class are rounded to a multiple of it.
    /// </summary>
    const long MiB = 1048576;
    /// <summary>
    /// Caps the combined size of the partitions after the system partition at 16 GiB. Above that,
    /// both analyses refuse and leave the resize to the user.
    /// </summary>
    const long MaxTailBytes = 16L * 1024 * 1024 * 1024;   // plafond de securite pour les partitions DE FIN de disque

    // Plan minimal : la partition CONTENANT LE SYSTEME (detectee via la table
    // MBR/GPT, pas via la lettre C:) est reduite pour tenir sur le disque de
    // destination, independamment des partitions EFI, MSR, BitLocker,
    // recuperation et donnees qui l'entourent. Toutes les partitions situees
    // APRES cette partition sont replacees en fin de disque cible ; celles
    // situees avant restent a leur place d'origine.
    public static ShrinkPlan Analyze(DiskInfo src, long targetBytes)
    {
        ShrinkPlan plan = new ShrinkPlan { DiskNumber = src.Number };
        try
        {
            DiskLayout layout = DiskLayout.ReadFromDisk(src.Number, (long)src.Size, (int)src.LogicalSectorSize);
            // The layout already fits. The plan is returned without Needed being set, so no shrink
            // is attempted.
            if (layout.FitMessage(targetBytes).Length == 0) return plan;   // tient deja
            if (layout.Style == "RAW" || layout.Partitions.Count == 0)
            {
                plan.Error = layout.FitMessage(targetBytes);
                return plan;
            }
            foreach (LayoutPartition lp in layout.Partitions)
                if (lp.IsExtended)
                {
                    plan.Error = "Le disque source utilise des partitions étendues : la réduction automatique n'est pas possible. Réduisez la partition Windows à la main (clic droit sur la partition), ou choisissez un disque plus grand.";
                    return plan;
                }

            // Partition a reduire : la partition de donnees de base (hors
            // recuperation) situee le plus loin sur le disque, jamais une
            // partition EFI/MSR/recuperation.
            LayoutPartition primary = null;
            foreach (LayoutPartition lp in layout.Partitions)
            {
                if (!lp.IsBasicData || lp.IsRecovery) continue;
                // The highest start LBA wins, so on a disk with several data partitions only the
                // last one is shrunk.
                if (primary == null || lp.StartLba > primary.StartLba) primary = lp;  // celle de plus haut LBA
            }
            if (primary == null)
            {
                plan.Error = layout.FitMessage(targetBytes);
                return plan;
            }

            // Toutes les partitions SITUEES APRES elle doivent etre reloguees
            // (celles situees avant sont copiees a leur place d'origine).
            List<LayoutPartition> tails = new List<LayoutPartition>();
            long tailBytes = 0;
            foreach (LayoutPartition lp in layout.Partitions)
                if (lp.StartLba > primary.EndLba) { tails.Add(lp); tailBytes += lp.LengthBytes; }
            // The sort puts tails in disk order. The loop below walks them backwards so that the
            // last one is packed against the end of the target.
            tails.Sort(delegate(LayoutPartition a, LayoutPartition b) { return a.StartLba.CompareTo(b.StartLba); });

            if (tailBytes > MaxTailBytes)
            {
                plan.Error = "Les partitions situées après la partition Windows occupent " + PartitionInfo.FormatBytes((ulong)tailBytes) + " : trop volumineuses pour la réduction automatique. Réduisez la partition Windows à la main, ou choisissez un disque plus grand.";
                return plan;
            }

            long sector = layout.SectorSize;
            // On GPT, the end of the disk holds the backup entry array plus one backup header
            // sector. For example, 32 entry sectors of 512 bytes reserve 33 * 512 = 16896 bytes.
            plan.BackupTailBytes = (layout.Style == "GPT") ? (layout.EntriesSectors + 1) * sector : 0;
            long tailEnd = targetBytes - plan.BackupTailBytes;       // limite utile du disque cible
            // This rounds down, so the usable end never passes the backup area.
            tailEnd = (tailEnd / MiB) * MiB;
            long cursor = tailEnd;
            for (int i = tails.Count - 1; i >= 0; i--)               // replace en partant de la fin
            {
                long len = tails[i].LengthBytes;
                // Each start is rounded down to a MiB. A tail may therefore leave up to 1 MiB
                // unused above it, but never overlaps the next tail or the backup area.
                long newStart = ((cursor - len) / MiB) * MiB;        // aligne au mebioctet en dessous
                plan.Tails.Insert(0, new ShrinkTail { OldStartBytes = tails[i].StartBytes, LengthBytes = len, NewStartBytes = newStart });
                cursor = newStart;
            }

            plan.WinStartBytes = primary.StartBytes;
            plan.OldWinBytes = primary.LengthBytes;
            // la partition systeme reduite s'etend jusqu'a la premiere
            // partition relocalisee : aucun espace non alloue ne reste entre elles.
            plan.NewWinBytes = ((cursor - primary.StartBytes) / MiB) * MiB;

            // trouve la partition source correspondante (celle qui occupe ce
            // meme offset d'apres Windows) et mesure jusqu'ou Windows accepte
            // de la reduire (taille minimale supportee).
            PartitionInfo winp = null;
            foreach (PartitionInfo pi in PartitionService.GetPartitions(src.Number, src.Size))
                if (!pi.IsUnallocated && (long)pi.Offset == primary.StartBytes) { winp = pi; break; }
            if (winp == null)
            {
                plan.Error = "Windows ne rapporte pas la partition principale du disque source : réduction automatique impossible.";
                return plan;
            }
            plan.WinPartNumber = winp.PartitionNumber;
            plan.WinLetter = winp.DriveLetter;
            plan.UsedWinBytes = (long)winp.UsedBytes;
            PartitionSizeInfo si = PartitionResizer.GetSupportedSize(src.Number, winp.PartitionNumber);
            if (!si.Ok)
            {
                plan.Error = "Impossible de déterminer jusqu'où la partition Windows peut être réduite : " + si.Error;
                return plan;
            }
            plan.MinWinBytes = (long)si.Min;

            // The new size must exceed Windows' supported minimum by at least 64 MiB. A target
            // that only just meets the minimum is rejected.
            if (plan.NewWinBytes < plan.MinWinBytes + 64 * MiB)
            {
                plan.Error = "Le disque de destination (" + PartitionInfo.FormatBytes((ulong)targetBytes) + ") est trop petit : la partition Windows ne peut pas être réduite en dessous de " + PartitionInfo.FormatBytes(si.Min) + " (données utilisées et fichiers que Windows ne peut pas déplacer), et il faut lui laisser " + PartitionInfo.FormatBytes((ulong)Math.Max(plan.NewWinBytes, 0)) + " sur cette destination. Libérez de l'espace sur le disque source, ou choisissez un disque plus grand.";
                return plan;
            }
            // The target is too small but a shrink would not reduce the size, so the reason is
            // left to the layout's own fit message.
            if (plan.NewWinBytes >= plan.OldWinBytes)
            {
                plan.Error = layout.FitMessage(targetBytes);
                return plan;
            }

            long free = plan.NewWinBytes - plan.UsedWinBytes;
            // Under 5 GiB of free space is only a warning. Needed is still set below.
            if (free < 5L * 1024 * 1024 * 1024)
                plan.Warning = "Il ne restera que " + PartitionInfo.FormatBytes((ulong)Math.Max(free, 0)) + " libres sur la partition Windows du disque cloné : pensez à libérer de l'espace.";

            plan.Needed = true;
            return plan;
        }
        catch (Exception ex)
        {
            // Any exception cancels the plan, even if earlier steps had filled in sizes.
            plan.Needed = false;
            plan.Error = "Analyse de la réduction impossible : " + ex.Message;
            return plan;
        }
    }

    // Image "compacte" : relocalise les partitions qui suivent Windows
    // juste apres la partition systeme reduite, pour que le fichier image
    // ne contienne QUE les donnees utiles (Windows + espace libre operationnel
    // + partitions situees apres).
    public static ShrinkPlan AnalyzeCompact(DiskInfo src)
    {
        ShrinkPlan plan = new ShrinkPlan { DiskNumber = src.Number };
        try
        {
            DiskLayout layout = DiskLayout.ReadFromDisk(src.Number, (long)src.Size, (int)src.LogicalSectorSize);
            if (layout.Style == "RAW" || layout.Partitions.Count == 0)
            {
                plan.Error = "Ce disque n'a pas de table de partitions lisible : l'image compacte n'est pas possible.";
                return plan;
            }
            foreach (LayoutPartition lp in layout.Partitions)
                if (lp.IsExtended)
                {
                    plan.Error = "Le disque source utilise des partitions étendues : l'image compacte n'est pas possible.";
                    return plan;
                }

            LayoutPartition primary = null;
            foreach (LayoutPartition lp in layout.Partitions)
            {
                if (!lp.IsBasicData || lp.IsRecovery) continue;
                if (primary == null || lp.StartLba > primary.StartLba) primary = lp;
            }
            if (primary == null) { plan.Error = "Aucune partition Windows trouvée sur ce disque."; return plan; }

            List<LayoutPartition> tails = new List<LayoutPartition>();
            long tailBytes = 0;
            foreach (LayoutPartition lp in layout.Partitions)
                if (lp.StartLba > primary.EndLba) { tails.Add(lp); tailBytes += lp.LengthBytes; }
            tails.Sort(delegate(LayoutPartition a, LayoutPartition b) { return a.StartLba.CompareTo(b.StartLba); });
            if (tailBytes > MaxTailBytes)
            {
                plan.Error = "Les partitions situées après Windows sont trop volumineuses pour une image compacte.";
                return plan;
            }

            PartitionInfo winp = null;
            foreach (PartitionInfo pi in PartitionService.GetPartitions(src.Number, src.Size))
                if (!pi.IsUnallocated && (long)pi.Offset == primary.StartBytes) { winp = pi; break; }
            if (winp == null) { plan.Error = "Windows ne rapporte pas la partition principale du disque source."; return plan; }

            PartitionSizeInfo si = PartitionResizer.GetSupportedSize(src.Number, winp.PartitionNumber);
            if (!si.Ok)
            {
                plan.Error = "Impossible de déterminer jusqu'où la partition Windows peut être réduite : " + si.Error;
                return plan;
            }

            // The spare space is the larger of 4 GiB and a tenth of the minimum. A 100 GiB minimum
            // gives 10 GiB spare and a new size of 110 GiB. A 20 GiB minimum gives 4 GiB spare and
            // 24 GiB.
            long spare = Math.Max(4L * 1024 * 1024 * 1024, (long)si.Min / 10);
            long newWin = (((long)si.Min + spare + MiB - 1) / MiB) * MiB;

            plan.DiskNumber = src.Number;
            plan.WinPartNumber = winp.PartitionNumber;
            plan.WinLetter = winp.DriveLetter;
            plan.WinStartBytes = primary.StartBytes;
            plan.OldWinBytes = primary.LengthBytes;
            plan.MinWinBytes = (long)si.Min;
            plan.UsedWinBytes = (long)winp.UsedBytes;

            // gain trop faible (moins de 256 Mo) : pas d'image compacte
            if (newWin >= plan.OldWinBytes - 256L * 1024 * 1024) return plan;

            plan.NewWinBytes = newWin;

            long sector = layout.SectorSize;
            // The end of the reduced partition is rounded up to a MiB and then padded by another
            // MiB. Tails then follow in disk order, each taking its length rounded up to a MiB.
            long cursor = (primary.StartBytes + newWin + MiB - 1) / MiB * MiB; // fin de la partition reduite
            cursor += MiB;                                                     // marge de 1 Mo
            foreach (LayoutPartition lp in tails)
            {
                plan.Tails.Add(new ShrinkTail { OldStartBytes = lp.StartBytes, LengthBytes = lp.LengthBytes, NewStartBytes = cursor });
                cursor += (lp.LengthBytes + MiB - 1) / MiB * MiB;
            }
            long backupEnd = (layout.Style == "GPT") ? (layout.EntriesSectors + 1) * sector : 0;
            // The minimum target includes the GPT backup area after the last tail and is rounded
            // up to a MiB. A smaller target cannot hold this layout.
            plan.CompactMinTarget = (cursor + backupEnd + MiB - 1) / MiB * MiB; // borne dure, juste apres ces relogements
            plan.Needed = true;
            return plan;
        }
        catch (Exception ex)
        {
            plan.Needed = false;
            plan.Error = "Analyse de l'image compacte impossible : " + ex.Message;
            return plan;
        }
    }

    // Applique la reduction de la partition Windows sur le disque source.
    // Modifie aussi plan.NewWinBytes pour refleter la taille reellement obtenue.
    public static string Apply(ShrinkPlan plan)
    {
        string err = PartitionResizer.Resize(plan.DiskNumber, plan.WinPartNumber, (ulong)plan.NewWinBytes);
        if (err.Length > 0) return "Windows n'a pas pu réduire la partition du disque source : " + err;
        // Applied is set as soon as the resize succeeds. If the read-back below fails,
        // RestoreSource will still re-extend the partition.
        plan.Applied = true;
        PartitionSizeInfo after = PartitionResizer.GetSupportedSize(plan.DiskNumber, plan.WinPartNumber);
        if (!after.Ok) return "La taille de la partition réduite n'a pas pu être relue : " + after.Error;
        long actual = (long)after.Current;
        // Windows may leave the partition up to 1 MiB larger than requested. Anything larger would
        // overlap the first relocated tail.
        if (actual > plan.NewWinBytes + MiB)
            return "Windows n'a réduit la partition que jusqu'à " + PartitionInfo.FormatBytes(after.Current) + " (" + PartitionInfo.FormatBytes((ulong)plan.NewWinBytes) + " nécessaires).";
        // A result at or below the request replaces NewWinBytes, and ForTarget then works from the
        // size actually obtained.
        plan.NewWinBytes = actual;
        return "";
    }

    // Copie d'un plan sur UNE destination precise : rejoue le calcul de
    // placement avec la taille de cette destination (chaque disque cible peut
    // avoir une taille differente)
    public static ShrinkPlan ForTarget(ShrinkPlan b, long targetBytes)
    {
        // Applied is false on the copy, so RestoreSource returns at once for it. Only the plan
        // passed to Apply re-extends the source.
        ShrinkPlan p = new ShrinkPlan
        {
            Needed = true, DiskNumber = b.DiskNumber, WinPartNumber = b.WinPartNumber, WinLetter = b.WinLetter,
            WinStartBytes = b.WinStartBytes, OldWinBytes = b.OldWinBytes, NewWinBytes = b.NewWinBytes,
            MinWinBytes = b.MinWinBytes, UsedWinBytes = b.UsedWinBytes, BackupTailBytes = b.BackupTailBytes, Applied = false
        };
        // This is the same backward placement as Analyze, redone against this target's size and
        // the stored GPT backup reserve.
        long tailEnd = targetBytes - b.BackupTailBytes;
        tailEnd = (tailEnd / MiB) * MiB;
        long cursor = tailEnd;
        for (int i = b.Tails.Count - 1; i >= 0; i--)
        {
            long newStart = ((cursor - b.Tails[i].LengthBytes) / MiB) * MiB;
            p.Tails.Insert(0, new ShrinkTail { OldStartBytes = b.Tails[i].OldStartBytes, LengthBytes = b.Tails[i].LengthBytes, NewStartBytes = newStart });
            cursor = newStart;
        }
        // The copy keeps Needed true even when too small. Callers must check Error to reject this
        // target.
        if (cursor < b.WinStartBytes + b.NewWinBytes)
            p.Error = "Ce disque (" + PartitionInfo.FormatBytes((ulong)targetBytes) + ") est trop petit pour la partition Windows réduite de la source (" + PartitionInfo.FormatBytes((ulong)b.NewWinBytes) + ") et les partitions de fin de disque.";
        return p;
    }

    // Re-etend la partition Windows du disque source au maximum apres la
    // sauvegarde (jusqu'a 3 essais, avec une attente croissante entre eux).
    public static string RestoreSource(ShrinkPlan plan)
    {
        if (!plan.Applied) return "";
        string lastErr = "";
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            ulong newSize, newOffset;
            lastErr = PartitionResizer.ExtendToMax(plan.DiskNumber, plan.WinPartNumber, out newSize, out newOffset);
            // Applied is cleared only on success, so a later call can try again.
            if (lastErr.Length == 0) { plan.Applied = false; return ""; }
            // Waits 1.5 s, 3 s, then 4.5 s after successive failures, including after the last
            // attempt.
            System.Threading.Thread.Sleep(1500 * attempt);
        }
        return lastErr;
    }

    // Superpose sur un CopyPlan la perspective "disque reduit" : le plan est
    // coupe a la fin de la partition Windows reduite, et les partitions de fin
    // sont lues sur le disque SOURCE a leur place d'origine puis ecrites a
    // leur nouvelle place sur la cible.
    public static void AdaptCopyPlan(CopyPlan plan, ShrinkPlan sp, string srcPath)
    {
        plan.ClipTo(sp.HeadEndBytes);
        plan.TailMoves = new List<ShrinkTail>();
        foreach (ShrinkTail t in sp.Tails)
        {
            // Each tail is written at its new offset but read from the source disk at its original
            // offset.
            plan.Extents.Add(new Extent { Offset = t.NewStartBytes, Length = t.LengthBytes, Device = srcPath, DeviceOffset = t.OldStartBytes, FromSourceDisk = true });
            plan.TailMoves.Add(t);
        }
        // A space is inserted only when a note already exists, so a missing or empty note becomes
        // just this sentence.
        plan.Note = (plan.Note ?? "") + (plan.Note != null && plan.Note.Length > 0 ? " " : "") + "Partition Windows réduite pour tenir sur le disque de destination.";
    }
}

// Copie intelligente : lit le bitmap des clusters de chaque volume NTFS et
// en deduit les zones libres les plus longues, qui ne sont pas copiees.
// Les donnees supprimees mais pas ecrasees qui se trouvent dans ces zones
// ne sont donc pas reprises dans la copie.
public static class SmartPlanner
{
    /// <summary>
    /// The minimum is 2 MiB of skip after margins and 4 KiB alignment. Smaller free runs are
    /// copied.
    /// </summary>
    const long MinSkipBytes = 2L * 1024 * 1024;   // un saut doit au moins economiser 2 Mo
    /// <summary>
    /// This many bytes are copied on each side of a free run, even though the bitmap marks them
    /// free.
    /// </summary>
    const long Margin = 64L * 1024;               // marge de securite apres/avant chaque saut

    // Planifie la copie : si live, les bitmaps sont lus sur un instantane
    // Windows de chaque volume ; sinon chaque volume analyse reste verrouille
    // jusqu'a la fin de la copie. En cas d'echec, copie complete.
    public static CopyPlan Build(uint diskNumber, long totalBytes, bool live)
    {
        CopyPlan plan = new CopyPlan(totalBytes);
        List<Extent> skips = new List<Extent>();
        List<SnapshotRange> snapRanges = new List<SnapshotRange>();
        int analysed = 0, copiedFull = 0;
        try
        {
            foreach (PartitionRaw p in ListPartitions(diskNumber))
            {
                bool ok;
                try { ok = live ? TryAnalyseLivePartition(diskNumber, p, plan, skips, snapRanges) : TryAnalysePartition(p, plan, skips); }
                catch (Exception) { ok = false; }
                // An exception inside one partition's analysis only makes that partition a full
                // copy. The rest of the disk is still analysed.
                if (ok) analysed++; else copiedFull++;   // volume non NTFS ou illisible = on copie tout
            }
        }
        catch (Exception)
        {
            // The analysis plan carries the held volume handles and snapshot cleanups. Every
            // fallback to a full copy disposes it, and the success path passes them on through
            // AdoptResources.
            plan.Dispose();
            return CopyPlan.Full(totalBytes, "Analyse du disque impossible : copie complète.");
        }
        if (skips.Count == 0)
        {
            plan.Dispose();
            return CopyPlan.Full(totalBytes, "Aucun espace libre exploitable : copie complète.");
        }
        CopyPlan p2 = CopyPlan.FromSkips(totalBytes, skips, analysed + " volume(s) NTFS analysé(s)" + (live ? " via instantané Windows" : "") + ", " + copiedFull + " partition(s) copiée(s) en entier.");
        // securite : si on ne saute quasiment rien on laisse aussi la copie complete gerer
        if (p2.PlannedBytes > (long)(totalBytes * 0.93))
        {
            plan.Dispose();
            return CopyPlan.Full(totalBytes, "Disque presque plein : copie complète.");
        }
        // Snapshot ranges are assigned after the skips are applied, so the copied parts of each
        // live volume are read from its snapshot.
        foreach (SnapshotRange r in snapRanges) p2.AssignSource(r.Start, r.End, r.Device);
        p2.AdoptResources(plan);
        return p2;
    }

    sealed class SnapshotRange { public long Start, End; public string Device; }

    sealed class PartitionRaw
    {
        public uint Number;
        public long Offset;
        public long Size;
        public string[] AccessPaths;
    }

    // Volume en service : un instantane Windows est cree, le bitmap est lu
    // dessus, et la plage du volume sera copiee depuis cet instantane.
    // L'instantane est supprime apres la copie.
    const long MinSnapshotPartitionBytes = 4L * 1024 * 1024 * 1024;   // <4 Go : copie directe

    static bool TryAnalyseLivePartition(uint diskNumber, PartitionRaw p, CopyPlan plan, List<Extent> skips, List<SnapshotRange> ranges)
    {
        if (p.Size < MinSnapshotPartitionBytes) return false;   // <4 Go : copie complete
        // Snapshot ranges are cut on 4 KiB boundaries. A partition starting off that grid is
        // copied directly.
        if (p.Offset % 4096 != 0) return false;                 // partition non alignee sur 4 Ko
        if (FindVolumePath(p) == null) return false;            // partition sans volume : pas d'instantane

        // verifie que la partition heberge bien un volume NTFS
        if (!IsNtfsBootSector(@"\\.\PhysicalDrive" + diskNumber, p.Offset)) return false;

        // chemins candidats pour l'instantane : lettres d'abord, puis \\?\Volume{...}
        List<string> accessPaths = new List<string>();
        foreach (string ap in p.AccessPaths)
            if (ap != null && ap.Length == 3 && ap[1] == ':' && ap[2] == '\\') accessPaths.Add(ap);
        foreach (string ap in p.AccessPaths)
            if (ap != null && ap.StartsWith(@"\\?\Volume{", System.StringComparison.OrdinalIgnoreCase)) accessPaths.Add(ap);
        SnapshotInfo snap = null;
        foreach (string ap in accessPaths)
        {
            // The first access path that yields a snapshot is used. The rest are not tried.
            try { snap = SnapshotService.Create(ap); break; }
            catch (Exception) { snap = null; }
        }
        if (snap == null) return false;
        bool keep = false;
        try
        {
            using (SafeFileHandle vol = NativeMethods.OpenVolume(snap.DevicePath))
            {
                NtfsVolumeData nd = NativeMethods.GetNtfsVolumeData(vol);
                if (nd == null) return false;
                // The cluster size must be a power of two between 512 bytes and 2 MiB. Otherwise
                // the bitmap is not trusted.
                if (nd.TotalClusters <= 0 || nd.BytesPerCluster < 512 || nd.BytesPerCluster > 2 * 1024 * 1024 || (nd.BytesPerCluster & (nd.BytesPerCluster - 1)) != 0) return false;
                if (nd.TotalClusters * nd.BytesPerCluster > p.Size) return false;   // volume plus grand que la partition : incoherent
                long bits;
                byte[] bm = NativeMethods.GetVolumeBitmap(vol, nd.TotalClusters, out bits);
                if (bm == null) return false;
                List<Extent> snapSkips = new List<Extent>();
                if (!ComputeSkips(bm, bits, nd.TotalClusters, nd.FreeClusters, nd.BytesPerCluster, nd.MftStartLcn, nd.Mft2StartLcn, p.Offset, p.Size, snapSkips)) return false;
                skips.AddRange(snapSkips);
                // plage propre a CE volume sur l'instantane (fin arrondie au
                // multiple de 4 Ko inferieur)
                long fullEnd = p.Offset + nd.TotalClusters * nd.BytesPerCluster;
                // Rounding down means that any bytes between this 4 KiB boundary and the volume
                // end stay outside the snapshot range.
                fullEnd = (fullEnd / 4096) * 4096;
                ranges.Add(new SnapshotRange { Start = p.Offset, End = fullEnd, Device = snap.DevicePath });
            }
            string snapId = snap.Id;
            // Only the id is captured for the delayed cleanup, which runs after the copy.
            plan.AddCleanup(delegate { SnapshotService.Delete(snapId); });   // nettoyage garanti apres la copie
            keep = true;
            return true;
        }
        finally
        {
            // The snapshot is deleted on every failure path, including exceptions. Keep is set
            // only once its cleanup is registered with the plan.
            if (!keep) SnapshotService.Delete(snap.Id);
        }
    }

    internal static bool IsNtfsBootSector(string diskPath, long partitionOffset)
    {
        try
        {
            byte[] boot = new byte[512];
            using (DiskIo io = DiskIo.Open(diskPath, true, false))
            {
                if (io.Read(partitionOffset, boot, 512) < 512) return false;
            }
            // The NTFS boot sector holds the OEM ID "NTFS" padded with four spaces at byte 3, over
            // 8 bytes.
            return Encoding.ASCII.GetString(boot, 3, 8) == "NTFS    ";
        }
        catch (Exception) { return false; }
    }

    // \\?\Volume{GUID} a partir des chemins d'acces de la partition
    static string FindVolumePath(PartitionRaw p)
    {
        if (p.AccessPaths != null)
            foreach (string ap in p.AccessPaths)
                if (ap != null && ap.StartsWith(@"\\?\Volume{", System.StringComparison.OrdinalIgnoreCase))
                    return ap.TrimEnd('\\');
        return null;
    }

    // Partitions du disque via MSFT_Partition (API de stockage de Windows).
    const string Namespace = @"root\Microsoft\Windows\Storage";

    static List<PartitionRaw> ListPartitions(uint diskNumber)
    {
        List<PartitionRaw> list = new List<PartitionRaw>();
        using (ManagementObjectSearcher s = new ManagementObjectSearcher(Namespace,
            "SELECT * FROM MSFT_Partition WHERE DiskNumber=" + diskNumber))
        using (ManagementObjectCollection col = s.Get())
        {
            foreach (ManagementBaseObject raw in col)
            using (ManagementObject mo = (ManagementObject)raw)
            {
                PartitionRaw p = new PartitionRaw();
                p.Number = Convert.ToUInt32(mo["PartitionNumber"]);
                p.Offset = (long)Convert.ToUInt64(mo["Offset"]);
                p.Size = (long)Convert.ToUInt64(mo["Size"]);
                p.AccessPaths = mo["AccessPaths"] as string[];
                list.Add(p);
            }
        }
        return list;
    }

    static bool TryAnalysePartition(PartitionRaw p, CopyPlan plan, List<Extent> skips)
    {
        string vol = FindVolumePath(p);
        if (vol == null) return false;
        SafeFileHandle h;
        try { h = NativeMethods.OpenVolume(vol); } catch (Exception) { return false; }
        bool keep = false;
        try
        {
            // A volume that cannot be locked is copied in full.
            if (!NativeMethods.LockVolume(h)) return false; // volume en cours d'utilisation : copie complete
            NtfsVolumeData d = NativeMethods.GetNtfsVolumeData(h);
            if (d == null) return false;
            if (d.TotalClusters <= 0 || d.BytesPerCluster < 512 || d.BytesPerCluster > 2 * 1024 * 1024 || (d.BytesPerCluster & (d.BytesPerCluster - 1)) != 0) return false;
            if (d.TotalClusters * d.BytesPerCluster > p.Size) return false; // volume plus grand que la partition : incoherent
            long bits;
            byte[] bm = NativeMethods.GetVolumeBitmap(h, d.TotalClusters, out bits);
            if (bm == null) return false;
            List<Extent> partSkips = new List<Extent>();
            if (!ComputeSkips(bm, bits, d.TotalClusters, d.FreeClusters, d.BytesPerCluster, d.MftStartLcn, d.Mft2StartLcn, p.Offset, p.Size, partSkips)) return false;
            skips.AddRange(partSkips);
            // From here the plan holds the locked handle, and the volume stays locked while the
            // copy runs.
            plan.HoldVolume(h);
            keep = true;
            return true;
        }
        finally
        {
            // Unlock is also called when the lock was never obtained.
            if (!keep) { NativeMethods.UnlockVolume(h); h.Dispose(); }
        }
    }

    // Calcule les sauts (zones a ne PAS copier) d'un volume a partir de son
    // bitmap. Retourne false si le bitmap est douteux : premier cluster ou
    // clusters MFT/MFT2 non marques occupes, ou decompte de clusters libres
    // trop different de la valeur du volume. Dans ce cas la partition est
    // copiee en entier.
    internal static bool ComputeSkips(byte[] bm, long bits, long totalClusters, long freeClusters, int bytesPerCluster, long mftLcn, long mft2Lcn, long partitionOffset, long partitionSize, List<Extent> skips)
    {
        // Only clusters present in both the bitmap and the volume's count are examined.
        long total = Math.Min(bits, totalClusters);
        if (total <= 0) return false;
        // Cluster 0 holds the boot sector. If it is free in the bitmap, the bitmap is rejected.
        if (!IsSet(bm, total, 0)) return false;    // le boot est toujours alloue
        if (mftLcn > 0 && mftLcn < total && !IsSet(bm, total, mftLcn)) return false; // incoherent : copie complete
        if (mft2Lcn > 0 && mft2Lcn < total && !IsSet(bm, total, mft2Lcn)) return false;
        long free = CountZeros(bm, total);
        // The larger of 64 clusters and 1/5000 of the volume. 100,000,000 clusters allow a
        // difference of 20,000.
        long tol = Math.Max(64, totalClusters / 5000);  // tolerance : ~0,02 % du volume
        if (Math.Abs(free - freeClusters) > tol) return false; // bitmap incoherent : copie complete
        // With 4 KiB clusters this is 512 + 2 = 514 clusters. The two extra clusters leave room
        // for the margins.
        long minClusters = MinSkipBytes / bytesPerCluster + 2;
        foreach (long[] run in FindFreeRuns(bm, total, minClusters))
        {
            // Run [1000, 2000) on 4 KiB clusters at offset 1 MiB: s = 1048576 + 4096000 + 65536 =
            // 5210112 and e = 9175040. Both are already 4 KiB multiples, giving a skip of 3964928
            // bytes.
            long s = partitionOffset + run[0] * bytesPerCluster + Margin;
            long e = partitionOffset + run[1] * bytesPerCluster - Margin;
            // aligne unbuffered : debut vers le haut, fin vers le bas (reste dans la partition)
            s = (s + 4096 - 1) / 4096 * 4096;
            e = (e / 4096) * 4096;
            // A skip that would leave the partition after rounding is dropped.
            if (s < partitionOffset || e > partitionOffset + partitionSize) continue;
            if (e - s < MinSkipBytes) continue;
            skips.Add(new Extent { Offset = s, Length = e - s });
        }
        return true;
    }

    // Vrai si le cluster est marque occupe (hors limites : considere occupe).
    internal static bool IsSet(byte[] bm, long limit, long cluster)
    {
        if (cluster < 0 || cluster >= limit) return true;
        // Bits are read least significant first: cluster 10 is bit 2 of byte 1.
        return (bm[cluster >> 3] & (1 << (int)(cluster & 7))) != 0;
    }

    // Decompte des bits a 0 (clusters libres) dans un bitmap NTFS.
    internal static long CountZeros(byte[] bm, long limit)
    {
        long ones = 0;
        // Whole bytes are counted first. The remaining bits of a partial last byte are counted one
        // by one.
        long bytes = limit >> 3;
        for (long i = 0; i < bytes; i++)
        {
            byte b = bm[i];
            if (b == 0) continue;
            if (b == 0xFF) { ones += 8; continue; }
            while (b != 0) { ones += (b & 1); b >>= 1; }
        }
        for (long i = bytes << 3; i < limit; i++)
            if ((bm[i >> 3] & (1 << (int)(i & 7))) != 0) ones++;
        return limit - ones;
    }

    // Zones libres contigues (en clusters) de longueur >= minClusters.
    internal static List<long[]> FindFreeRuns(byte[] bm, long limit, long minClusters)
    {
        List<long[]> runs = new List<long[]>();
        long runStart = -1;
        long cl = 0;
        while (cl < limit)
        {
            // Aligned bytes that are entirely free or entirely used are handled 8 clusters at a
            // time.
            if ((cl & 7) == 0 && cl + 8 <= limit)
            {
                byte b = bm[cl >> 3];
                if (b == 0) { if (runStart < 0) runStart = cl; cl += 8; continue; }
                if (b == 0xFF) { CloseRun(runs, ref runStart, cl, minClusters); cl += 8; continue; }
            }
            bool used = (bm[cl >> 3] & (1 << (int)(cl & 7))) != 0;
            if (used) CloseRun(runs, ref runStart, cl, minClusters);
            else if (runStart < 0) runStart = cl;
            cl++;
        }
        // The end is exclusive, so a run that reaches the last cluster is closed at the limit.
        CloseRun(runs, ref runStart, limit, minClusters);
        return runs;
    }

    static void CloseRun(List<long[]> runs, ref long runStart, long end, long minClusters)
    {
        // A runStart of -1 means no run is open. Runs are stored as [start, end) in clusters.
        if (runStart >= 0 && end - runStart >= minClusters) runs.Add(new long[] { runStart, end });
        runStart = -1;
    }
}
}
